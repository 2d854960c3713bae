/*
 * Holds the member list of each role key in a Sitecore cache named "members : " plus the given
 * name. Lists are stored as UniqueList, so the cache can size them, and they are read back as
 * string sequences. Reads return null while the cache is disabled.
 */
using System.Collections.Generic;
using System.Linq;
using LightLDAP.Configurations;
using Sitecore.Diagnostics;
using LightLDAP.Data;

namespace LightLDAP.Caching
{
    public class MembersCache : Sitecore.Caching.CustomCache
    {
        public MembersCache(string name, long maxSize)
            : base(string.Join(" : ", "members", name), maxSize)
        {
        }
        public IEnumerable<string> GetMembers(string key)
        {
            Assert.ArgumentNotNullOrEmpty(key, "key");
            if (Enabled)
                return (IEnumerable<string>)InnerCache[key];
            else
                return null;
        }

        public void SetMembers(string name, UniqueList members)
        {
            Assert.ArgumentNotNull(members, "members");
            base.SetObject(name, members);
        }
    }
}
