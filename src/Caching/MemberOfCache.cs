/*
 * A Sitecore cache that maps a key to the list of roles it belongs to. Its name is prefixed so
 * that several instances can coexist. GetParentRoles returns null while the cache is disabled.
 */
using System.Collections.Generic;
using System.Linq;
using Sitecore.Diagnostics;
using LightLDAP.Configurations;
using LightLDAP.Data;

namespace LightLDAP.Caching
{
    public class MemberOfCache : Sitecore.Caching.CustomCache
    {
        /// <summary>
        /// For example, name "x" gives the cache name "memberOf : x".
        /// </summary>
        public MemberOfCache(string name, long maxSize)
            : base(string.Join(" : ", "memberOf", name), maxSize)
        {
        }
        public void SetParentRoles(string name, UniqueList roles)
        {
            Assert.ArgumentNotNull(roles, "roles");
            base.SetObject(name, roles);
        }

        public IEnumerable<string> GetParentRoles(string key)
        {
            Assert.ArgumentNotNullOrEmpty(key, "key");
            if (Enabled)
                return (IEnumerable<string>)InnerCache[key];
            else
                return null;
        }
    }
}
