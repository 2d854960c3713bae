/*
 * A generic Sitecore cache keyed by SecurityIdentifier that maps a SID to a role name. Unlike the
 * other caches, it uses its name exactly as given, with no prefix. Contains is derived from
 * GetObject, so a disabled cache reports every SID as absent.
 */
using System.Web.Security;
using System;
using Sitecore.Diagnostics;
using LightLDAP.Configurations;
using System.Security.Principal;

namespace LightLDAP.Caching
{
    public class RolesCache : Sitecore.Caching.Generics.CustomCache<SecurityIdentifier>
    {
        public RolesCache(string name, long maxSize)
            : base(name, maxSize)
        {
        }
        public String GetObject(SecurityIdentifier key)
        {
            Assert.ArgumentNotNull(key, "key");
            if (Enabled)
                return InnerCache[key] as String;
            else
                return null;
        }
        public bool Contains(SecurityIdentifier key)
        {
            Assert.ArgumentNotNull(key, "key");
            return (GetObject(key) != null);
        }
        public void SetObject(SecurityIdentifier key, String roleName)
        {
            Assert.ArgumentNotNull(key, "key");
            Assert.ArgumentNotNull(roleName, "roleName");
            base.SetObject(key, roleName);
        }
    }
}
