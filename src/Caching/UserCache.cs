/*
 * A Sitecore cache of UserDefinition objects keyed by name, with "user : " put in front of its
 * name. GetObject returns null while the cache is disabled, and Contains only tests that result,
 * so it answers false then as well. Null or empty keys fail the assertions.
 */
using System.Web.Security;
using Sitecore.Diagnostics;
using LightLDAP.Configurations;
using LightLDAP.Data;
using Sitecore.Caching;
using System.Linq;

namespace LightLDAP.Caching
{
    public class UserCache : Sitecore.Caching.CustomCache
    {
        public UserCache(string name, long maxSize)
            : base(string.Join(" : ", "user", name), maxSize)
        {
        }
        public UserDefinition GetObject(string key)
        {
            Assert.ArgumentNotNullOrEmpty(key, "key");
            if (Enabled)
                return ((UserDefinition)InnerCache[key]);
            else
                return null;
        }
        public bool Contains(string key)
        {
            Assert.ArgumentNotNullOrEmpty(key, "key");
            return (GetObject(key) != null);
        }
        public void SetObject(string key, UserDefinition user)
        {
            Assert.ArgumentNotNullOrEmpty(key, "key");
            Assert.ArgumentNotNull(user, "user");
            base.SetObject(key, user);
        }
    }
}
