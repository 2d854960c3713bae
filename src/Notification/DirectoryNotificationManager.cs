/*
 * Hands out one shared change-notification provider for each combination of server, GetDC result,
 * attribute map name and user. The provider is created and bound on first request and then cached
 * in a static table. Creation runs under a lock with a second lookup inside it, so concurrent
 * first requests build only one provider. When the application domain unloads, every cached
 * provider is disposed and the table is cleared.
 */
using LightLDAP.Configurations;
using LightLDAP.Data;
using LightLDAP.Helpers;
using LightLDAP.Utility;
using Sitecore.Diagnostics;
using Sitecore.StringExtensions;
using System;
using System.Collections;

namespace LightLDAP.Notification
{
    public class DirectoryNotificationManager
    {

        private static readonly object lockObject = new object();
        private static readonly Hashtable providers = new Hashtable();

        static DirectoryNotificationManager()
        {
            AppDomain.CurrentDomain.DomainUnload += DomainUnload;
        }
        

        public static DirectoryNotificationProvider GetProvider(string path, string user, string password, string attributeMapName)
        {
            Assert.ArgumentNotNullOrEmpty(path, "path");
            Assert.ArgumentNotNullOrEmpty(attributeMapName, "attributeMapName");

            string dc = LDAPPathUtil.GetDC(path);
            // When GetDC finds nothing in the path, the method returns null and nothing is cached.
            if (string.IsNullOrEmpty(dc))
            {
                return null;
            }

            // Server and user are lower-cased and the parts are joined with no separator. For
            // example, if GetServer returns "DC1", GetDC returns "X", the map name is "cn" and the
            // user is "Admin", the key is "dc1Xcnadmin".
            var key = string.Join(string.Empty, new[] { LDAPPathUtil.GetServer(path).ToLower(), dc, attributeMapName, (user ?? string.Empty).ToLower() });
            
            if (providers.Contains(key))
            {
                return (DirectoryNotificationProvider)providers[key];
            }

            lock (lockObject)
            {
                if (providers.Contains(key))
                {
                    return (DirectoryNotificationProvider)providers[key];
                }

                try
                {
                    var newProvider = new DirectoryNotificationProvider(ConnectionPool.GetConnection(LDAPPathUtil.GetServer(path), user, password), LDAPPathUtil.GetDC(path), attributeMapName);
                    newProvider.Bind();

                    providers.Add(key, newProvider);

                    return newProvider;
                }
                catch (Exception)
                {
                    // A failed connect or bind is not cached, so a later call with the same key
                    // tries again.
                    Log.Warn("Notification control is not allowed or the server is unavailable.", new object());
                    
                    return null;
                }
            }
        }


        private static void DomainUnload(object sender, EventArgs e)
        {
            lock (lockObject)
            {
                foreach (DirectoryNotificationProvider provider in providers.Values)
                {
                    provider.Dispose();
                }

                providers.Clear();
            }
        }

    }
}
