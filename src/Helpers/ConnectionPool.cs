/*
 * Creates a new LDAP connection to a server path. It uses Negotiate authentication and LDAP
 * version 3, does not chase referrals, and signs and seals traffic. Every call returns a fresh
 * connection, which the caller owns and must dispose.
 */
using Sitecore.Diagnostics;
using System.DirectoryServices.Protocols;
using System.Net;

namespace LightLDAP.Helpers
{

    public class ConnectionPool
    {

        public static LdapConnection GetConnection(string path, string user, string password)
        {
            Assert.ArgumentNotNull(path, "path");

            // The user and password are wrapped unchanged into a NetworkCredential, even when they
            // are null.
            return GetConnection(path, new NetworkCredential(user, password));
        }

        public static LdapConnection GetConnection(string path, NetworkCredential credential)
        {
            var connection = new LdapConnection(new LdapDirectoryIdentifier(path), credential, AuthType.Negotiate);

            connection.SessionOptions.ProtocolVersion = 3;
            connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
            connection.SessionOptions.Sealing = true;
            connection.SessionOptions.Signing = true;

            return connection;
        }
        
    }
}
