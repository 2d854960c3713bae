// Stand-in for the Windows directory client's LDAP plumbing: shared connections, paths, the
// schema that types values, value conversion and ADSI error codes, over Novell.Directory.Ldap.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Novell.Directory.Ldap;
using Novell.Directory.Ldap.Asn1;

namespace System.DirectoryServices
{
    /// <summary>
    /// One bound connection per server and account, shared by every entry and searcher.
    /// </summary>
    internal sealed class LdapSession
    {
        private static readonly Dictionary<string, LdapSession> Sessions = new Dictionary<string, LdapSession>();
        private readonly object sync = new object();
        private LdapConnection connection;

        private LdapSession(string server, string user, string password)
        {
            Server = server;
            User = user;
            Password = password;
        }

        public string Server { get; }
        public string User { get; }
        public string Password { get; }

        public static LdapSession Get(string server, string user, string password)
        {
            var key = server + "\n" + user + "\n" + password;
            lock (Sessions)
            {
                if (!Sessions.TryGetValue(key, out var session))
                    Sessions[key] = session = new LdapSession(server, user, password);
                return session;
            }
        }

        /// <summary>
        /// Opens a new connection to "host[:port]" and binds with the account, or anonymously
        /// without one.
        /// </summary>
        public static LdapConnection Open(string server, string user, string password)
        {
            var connection = new LdapConnection();
            var parts = server.Split(':');
            try
            {
                connection.Connect(parts[0], parts.Length > 1 ? int.Parse(parts[1]) : 389);
                // Their finalizers would write to a socket already closed at exit; closing is explicit.
                GC.SuppressFinalize(connection);
                GC.SuppressFinalize(typeof(LdapConnection).GetField("conn", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(connection));
                // The account is bound with a simple bind of the name and password as given,
                // unlike DirectoryEntry in .NET, which by default binds with Negotiate
                // (AuthenticationTypes.Secure).
                if (!string.IsNullOrEmpty(user))
                    connection.Bind(3, user, password ?? string.Empty);
            }
            catch (LdapException ex)
            {
                throw Errors.From(ex);
            }
            return connection;
        }

        /// <summary>
        /// Runs an operation on the shared connection, reconnecting once when the connection was
        /// lost; LDAP errors come out as DirectoryServicesCOMException.
        /// </summary>
        public T Run<T>(Func<LdapConnection, T> operation)
        {
            lock (sync)
            {
                for (var attempt = 0; ; attempt++)
                {
                    if (connection == null || !connection.Connected)
                        connection = Open(Server, User, Password);
                    try
                    {
                        return operation(connection);
                    }
                    catch (LdapException ex) when (attempt == 0 && (ex.ResultCode == LdapException.CONNECT_ERROR || ex.ResultCode == LdapException.SERVER_DOWN))
                    {
                        connection = null;
                    }
                    catch (LdapException ex)
                    {
                        throw Errors.From(ex);
                    }
                }
            }
        }

        public void Run(Action<LdapConnection> operation)
        {
            Run(c => { operation(c); return true; });
        }

        /// <summary>
        /// A subtree, one-level or base search that follows paged results when pageSize is set and
        /// asks for server-side sorting when sortKey is set. Referrals are skipped.
        /// </summary>
        public List<LdapEntry> Search(string baseDn, int scope, string filter, string[] attributes, int pageSize, string sortKey, bool sortDescending, int sizeLimit, int serverTimeLimit, int clientTimeLimit)
        {
            return Run(c =>
            {
                var entries = new List<LdapEntry>();
                var cookie = new sbyte[0];
                do
                {
                    var controls = new List<LdapControl>();
                    if (pageSize > 0)
                        controls.Add(PagedControl(pageSize, cookie));
                    if (!string.IsNullOrEmpty(sortKey))
                        controls.Add(SortControl(sortKey, sortDescending));
                    // ReferralFollowing is off, unlike DirectorySearcher in .NET, whose
                    // ReferralChasing defaults to External and so follows referrals to other
                    // directories.
                    var constraints = new LdapSearchConstraints { MaxResults = sizeLimit, ReferralFollowing = false, BatchSize = 0, ServerTimeLimit = serverTimeLimit, TimeLimit = clientTimeLimit };
                    if (controls.Count > 0)
                        constraints.setControls(controls.ToArray());
                    var results = c.Search(baseDn, scope, filter, attributes, false, constraints);
                    while (results.hasMore())
                    {
                        try
                        {
                            entries.Add(results.next());
                        }
                        catch (LdapReferralException)
                        {
                        }
                        if (sizeLimit > 0 && entries.Count >= sizeLimit)
                            return entries;
                    }
                    cookie = pageSize > 0 ? PagedCookie(results.ResponseControls) : new sbyte[0];
                }
                while (cookie.Length > 0);
                return entries;
            });
        }

        public LdapEntry Read(string dn, string[] attributes)
        {
            return Search(dn, LdapConnection.SCOPE_BASE, "(objectClass=*)", attributes, 0, null, false, 0, 0, 0).FirstOrDefault();
        }

        private const string PagedOid = "1.2.840.113556.1.4.319";

        private static LdapControl PagedControl(int pageSize, sbyte[] cookie)
        {
            var value = new Asn1Sequence();
            value.add(new Asn1Integer(pageSize));
            value.add(new Asn1OctetString(cookie));
            return new LdapControl(PagedOid, false, value.getEncoding(new LBEREncoder()));
        }

        /// <summary>
        /// The server-side sort control of RFC 2891 for one key; reverseOrder is sent only when
        /// descending.
        /// </summary>
        private static LdapControl SortControl(string sortKey, bool descending)
        {
            var key = new Asn1Sequence();
            key.add(new Asn1OctetString(sortKey));
            if (descending)
                key.add(new Asn1Tagged(new Asn1Identifier(Asn1Identifier.CONTEXT, false, 1), new Asn1Boolean(true), false));
            var value = new Asn1SequenceOf();
            value.add(key);
            return new LdapControl("1.2.840.113556.1.4.473", false, value.getEncoding(new LBEREncoder()));
        }

        private static sbyte[] PagedCookie(LdapControl[] controls)
        {
            var control = controls?.FirstOrDefault(x => x.ID == PagedOid);
            if (control == null)
                return new sbyte[0];
            var value = (Asn1Sequence)new LBERDecoder().decode(control.getValue());
            return ((Asn1OctetString)value.get_Renamed(1)).byteValue();
        }
    }

    /// <summary>
    /// "LDAP://server/DN" split into its parts.
    /// </summary>
    internal static class LdapPath
    {
        public const string Prefix = "LDAP://";

        public static string Server(string path)
        {
            var rest = path.Substring(Prefix.Length);
            var slash = rest.IndexOf('/');
            return slash < 0 ? rest : rest.Substring(0, slash);
        }

        public static string Dn(string path)
        {
            var rest = path.Substring(Prefix.Length);
            var slash = rest.IndexOf('/');
            return slash < 0 ? string.Empty : rest.Substring(slash + 1);
        }

        public static string Make(string server, string dn)
        {
            return Prefix + server + "/" + dn;
        }

        /// <summary>
        /// Index of the comma that ends the first RDN, skipping escaped commas; -1 for none.
        /// </summary>
        public static int FirstRdnEnd(string dn)
        {
            for (var i = 0; i < dn.Length; i++)
            {
                if (dn[i] == '\\')
                    i++;
                else if (dn[i] == ',')
                    return i;
            }
            return -1;
        }
    }

    /// <summary>
    /// The attribute syntaxes of one directory, read once from its schema naming context, and the
    /// conversion of raw values to the types Windows hands out.
    /// </summary>
    internal sealed class LdapSchema
    {
        private static readonly Dictionary<string, LdapSchema> Schemas = new Dictionary<string, LdapSchema>();
        private readonly Dictionary<string, KeyValuePair<string, bool>> attributes = new Dictionary<string, KeyValuePair<string, bool>>(StringComparer.OrdinalIgnoreCase);

        private LdapSchema(LdapSession session)
        {
            var rootDse = session.Read(string.Empty, new[] { "schemaNamingContext" });
            var schemaDn = rootDse.getAttribute("schemaNamingContext").StringValue;
            foreach (var entry in session.Search(schemaDn, LdapConnection.SCOPE_ONE, "(objectClass=attributeSchema)", new[] { "lDAPDisplayName", "attributeSyntax", "isSingleValued" }, 500, null, false, 0, 0, 0))
            {
                var single = entry.getAttribute("isSingleValued")?.StringValue == "TRUE";
                attributes[entry.getAttribute("lDAPDisplayName").StringValue] = new KeyValuePair<string, bool>(entry.getAttribute("attributeSyntax").StringValue, single);
            }
        }

        public static LdapSchema Get(LdapSession session)
        {
            lock (Schemas)
            {
                if (!Schemas.TryGetValue(session.Server, out var schema))
                    Schemas[session.Server] = schema = new LdapSchema(session);
                return schema;
            }
        }

        /// <summary>
        /// Null when the schema has no such attribute.
        /// </summary>
        public bool? IsSingleValued(string name)
        {
            return attributes.TryGetValue(name, out var attribute) ? attribute.Value : (bool?)null;
        }

        /// <summary>
        /// The values of an attribute typed by its syntax; a ranged name ("member;range=0-*") is
        /// typed by its base name.
        /// </summary>
        public object[] Values(LdapAttribute attribute)
        {
            var baseName = attribute.Name.Split(';')[0];
            attributes.TryGetValue(baseName, out var definition);
            var raw = attribute.ByteValueArray;
            var values = new object[raw.Length];
            for (var i = 0; i < raw.Length; i++)
                values[i] = Convert(definition.Key, Bytes(raw[i]));
            return values;
        }

        private static object Convert(string syntax, byte[] value)
        {
            switch (syntax)
            {
                case "2.5.5.10":
                case "2.5.5.17":
                    return value;
            }
            var text = Encoding.UTF8.GetString(value);
            switch (syntax)
            {
                case "2.5.5.9":
                    return int.Parse(text, CultureInfo.InvariantCulture);
                case "2.5.5.16":
                    return long.Parse(text, CultureInfo.InvariantCulture);
                case "2.5.5.8":
                    return text == "TRUE";
                case "2.5.5.11":
                    return DateTime.ParseExact(text, new[] { "yyyyMMddHHmmss.0Z", "yyyyMMddHHmmss'Z'", "yyMMddHHmmss'Z'" }, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                default:
                    return text;
            }
        }

        /// <summary>
        /// A value as the directory stores it: text for numbers, flags and names, raw bytes for
        /// binary values, generalized time for dates.
        /// </summary>
        public static LdapAttribute ToAttribute(string name, IEnumerable<object> values)
        {
            var attribute = new LdapAttribute(name);
            foreach (var value in values)
            {
                if (value is byte[] bytes)
                    attribute.addValue(SBytes(bytes));
                else if (value is bool flag)
                    attribute.addValue(flag ? "TRUE" : "FALSE");
                else if (value is DateTime date)
                    attribute.addValue(date.ToUniversalTime().ToString("yyyyMMddHHmmss.0Z", CultureInfo.InvariantCulture));
                else if (value != null)
                    attribute.addValue(System.Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            return attribute;
        }

        public static byte[] Bytes(sbyte[] value)
        {
            var bytes = new byte[value.Length];
            Buffer.BlockCopy(value, 0, bytes, 0, value.Length);
            return bytes;
        }

        public static sbyte[] SBytes(byte[] value)
        {
            var bytes = new sbyte[value.Length];
            Buffer.BlockCopy(value, 0, bytes, 0, value.Length);
            return bytes;
        }
    }

    /// <summary>
    /// LDAP result codes as the ADSI error codes Windows reports.
    /// </summary>
    internal static class Errors
    {
        public static DirectoryServicesCOMException From(LdapException ex)
        {
            int code;
            switch (ex.ResultCode)
            {
                case LdapException.ENTRY_ALREADY_EXISTS: code = unchecked((int)0x80071392); break;
                case LdapException.NAMING_VIOLATION: code = unchecked((int)0x80072037); break;
                case LdapException.NO_SUCH_OBJECT: code = unchecked((int)0x80072030); break;
                case LdapException.UNWILLING_TO_PERFORM: code = unchecked((int)0x80072035); break;
                case LdapException.INVALID_CREDENTIALS: code = unchecked((int)0x8007052E); break;
                case LdapException.INSUFFICIENT_ACCESS_RIGHTS: code = unchecked((int)0x80070005); break;
                case LdapException.CONSTRAINT_VIOLATION: code = unchecked((int)0x8007202F); break;
                case LdapException.ATTRIBUTE_OR_VALUE_EXISTS: code = unchecked((int)0x8007200D); break;
                case LdapException.NO_SUCH_ATTRIBUTE: code = unchecked((int)0x8007200A); break;
                case LdapException.CONNECT_ERROR:
                case LdapException.SERVER_DOWN: code = unchecked((int)0x8007203A); break;
                default: code = unchecked((int)0x80072020); break;
            }
            var message = string.IsNullOrEmpty(ex.LdapErrorMessage) ? ex.Message : ex.Message + ": " + ex.LdapErrorMessage;
            return new DirectoryServicesCOMException(message, code, ex);
        }
    }
}
