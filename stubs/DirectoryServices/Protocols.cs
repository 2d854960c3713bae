// Stand-in for System.DirectoryServices.Protocols: an LDAP connection that runs an asynchronous
// search (such as one with the change notification control) and hands its entries to a callback
// as partial results, over Novell.Directory.Ldap.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Novell.Directory.Ldap;

namespace System.DirectoryServices.Protocols
{
    public enum AuthType
    {
        Basic = 1,
        Negotiate = 2
    }

    public enum ReferralChasingOptions
    {
        None = 0
    }

    public enum PartialResultProcessing
    {
        ReturnPartialResultsAndNotifyCallback = 2
    }

    public enum SearchScope
    {
        Subtree = 2
    }

    public class LdapDirectoryIdentifier
    {
        public LdapDirectoryIdentifier(string server)
        {
            Servers = new[] { server };
        }

        public string[] Servers { get; }
    }

    /// <summary>
    /// ProtocolVersion, ReferralChasing, Signing and Sealing are only stored in this stub and never
    /// reach the connection, unlike System.DirectoryServices.Protocols, where setting them changes
    /// the LDAP session.
    /// </summary>
    public class LdapSessionOptions
    {
        public int ProtocolVersion { get; set; } = 3;
        public ReferralChasingOptions ReferralChasing { get; set; }
        public bool Signing { get; set; }
        public bool Sealing { get; set; }
    }

    public class DirectoryControl
    {
        public DirectoryControl(string type, byte[] value, bool isCritical)
        {
            Type = type;
            Value = value;
            IsCritical = isCritical;
        }

        public string Type { get; }
        public byte[] Value { get; }
        public bool IsCritical { get; set; }
    }

    /// <summary>
    /// Asks the server to report each change to an entry under the search base.
    /// </summary>
    public class DirectoryNotificationControl : DirectoryControl
    {
        public DirectoryNotificationControl()
            : base("1.2.840.113556.1.4.528", null, true)
        {
        }
    }

    /// <summary>
    /// Asks the server to include deleted entries.
    /// </summary>
    public class ShowDeletedControl : DirectoryControl
    {
        public ShowDeletedControl()
            : base("1.2.840.113556.1.4.417", null, true)
        {
        }
    }

    public class DirectoryControlCollection : Collection<DirectoryControl>
    {
    }

    public class SearchRequest
    {
        public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
        {
            DistinguishedName = distinguishedName;
            Filter = ldapFilter;
            Scope = searchScope;
            Attributes = attributeList;
        }

        public string DistinguishedName { get; set; }
        public string Filter { get; set; }
        public SearchScope Scope { get; set; }
        public string[] Attributes { get; }
        public DirectoryControlCollection Controls { get; } = new DirectoryControlCollection();
    }

    /// <summary>
    /// A value is a string when its bytes are valid UTF-8, else a byte array.
    /// </summary>
    public class DirectoryAttribute : ReadOnlyCollectionBase
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);

        internal DirectoryAttribute(string name, IEnumerable<byte[]> values)
        {
            Name = name;
            InnerList.AddRange(values.ToList());
        }

        public string Name { get; }

        public object this[int index]
        {
            get
            {
                var bytes = (byte[])InnerList[index];
                try
                {
                    return Utf8.GetString(bytes);
                }
                catch (ArgumentException)
                {
                    return bytes;
                }
            }
        }

        public object[] GetValues(Type valuesType)
        {
            if (valuesType == typeof(byte[]))
                return InnerList.Cast<byte[]>().Select(b => (object)b.Clone()).ToArray();
            if (valuesType == typeof(string))
                return InnerList.Cast<byte[]>().Select(b => (object)Utf8.GetString(b)).ToArray();
            throw new ArgumentException("Only string and byte[] values are supported.", nameof(valuesType));
        }
    }

    public class SearchResultAttributeCollection : DictionaryBase
    {
        internal void Add(DirectoryAttribute attribute)
        {
            Dictionary[attribute.Name.ToLowerInvariant()] = attribute;
        }

        /// <summary>
        /// Null when the entry has no such attribute.
        /// </summary>
        public DirectoryAttribute this[string attributeName] => (DirectoryAttribute)Dictionary[attributeName.ToLowerInvariant()];

        public bool Contains(string attributeName) => Dictionary.Contains(attributeName.ToLowerInvariant());
    }

    public class SearchResultEntry
    {
        internal SearchResultEntry(LdapEntry entry)
        {
            DistinguishedName = entry.DN;
            Attributes = new SearchResultAttributeCollection();
            foreach (LdapAttribute attribute in entry.getAttributeSet())
                Attributes.Add(new DirectoryAttribute(attribute.Name, attribute.ByteValueArray.Select(LdapSchema.Bytes)));
        }

        public string DistinguishedName { get; }

        public SearchResultAttributeCollection Attributes { get; }
    }

    public class PartialResultsCollection : ReadOnlyCollectionBase
    {
        internal PartialResultsCollection(IEnumerable<SearchResultEntry> entries)
        {
            InnerList.AddRange(entries.ToList());
        }
    }

    public class LdapException : Exception
    {
        public LdapException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Runs one asynchronous search: pending entries wait for GetPartialResults, and the callback
    /// hears of each batch and, once, of the end.
    /// </summary>
    internal sealed class LdapAsyncResult : IAsyncResult
    {
        private readonly ManualResetEvent done = new ManualResetEvent(false);
        private readonly List<SearchResultEntry> pending = new List<SearchResultEntry>();

        public LdapAsyncResult(object state)
        {
            AsyncState = state;
        }

        public object AsyncState { get; }
        public WaitHandle AsyncWaitHandle => done;
        public bool CompletedSynchronously => false;
        public bool IsCompleted { get; private set; }
        internal volatile bool Aborted;

        internal void Add(SearchResultEntry entry)
        {
            lock (pending)
                pending.Add(entry);
        }

        internal List<SearchResultEntry> Take()
        {
            lock (pending)
            {
                var taken = pending.ToList();
                pending.Clear();
                return taken;
            }
        }

        internal void Complete()
        {
            IsCompleted = true;
            done.Set();
        }
    }

    public class LdapConnection : IDisposable
    {
        private readonly string server;
        private readonly NetworkCredential credential;
        private Novell.Directory.Ldap.LdapConnection connection;

        /// <summary>
        /// The authType is ignored: Bind always makes a simple bind, as "Domain\User" when a domain
        /// is given, unlike .NET, where AuthType.Negotiate binds through Kerberos or NTLM.
        /// </summary>
        public LdapConnection(LdapDirectoryIdentifier identifier, NetworkCredential credential, AuthType authType)
        {
            server = identifier.Servers[0];
            this.credential = credential;
        }

        public bool AutoBind { get; set; } = true;
        public LdapSessionOptions SessionOptions { get; } = new LdapSessionOptions();

        /// <summary>
        /// Connects and binds with the credential given; a lost connection is opened again.
        /// </summary>
        public void Bind()
        {
            lock (this)
            {
                try
                {
                    connection?.Disconnect();
                }
                catch (Novell.Directory.Ldap.LdapException)
                {
                }
                var user = credential?.UserName;
                if (!string.IsNullOrEmpty(credential?.Domain))
                    user = credential.Domain + "\\" + user;
                try
                {
                    connection = LdapSession.Open(server, user, credential?.Password);
                }
                catch (DirectoryServicesCOMException ex)
                {
                    throw new LdapException(ex.Message, ex);
                }
            }
        }

        public IAsyncResult BeginSendRequest(SearchRequest request, TimeSpan requestTimeout, PartialResultProcessing partialMode, AsyncCallback callback, object state)
        {
            if (connection == null || !connection.Connected)
            {
                if (!AutoBind)
                    throw new InvalidOperationException("The connection is not bound.");
                Bind();
            }
            var constraints = new LdapSearchConstraints { MaxResults = 0, ReferralFollowing = false, BatchSize = 1 };
            constraints.setControls(request.Controls.Select(c => new LdapControl(c.Type, c.IsCritical, c.Value == null ? null : LdapSchema.SBytes(c.Value))).ToArray());
            LdapSearchQueue queue;
            try
            {
                queue = connection.Search(request.DistinguishedName, (int)request.Scope, request.Filter, request.Attributes, false, (LdapSearchQueue)null, constraints);
            }
            catch (Novell.Directory.Ldap.LdapException ex)
            {
                throw new LdapException(ex.Message, ex);
            }
            var result = new LdapAsyncResult(state);
            var deadline = DateTime.UtcNow + requestTimeout;
            var thread = new Thread(() => Receive(queue, result, deadline, callback)) { IsBackground = true, Name = "LDAP async search" };
            thread.Start();
            return result;
        }

        private void Receive(LdapSearchQueue queue, LdapAsyncResult result, DateTime deadline, AsyncCallback callback)
        {
            try
            {
                while (!result.Aborted && DateTime.UtcNow < deadline)
                {
                    if (!queue.isResponseReceived())
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                    var message = queue.getResponse();
                    if (message is LdapSearchResult found)
                    {
                        result.Add(new SearchResultEntry(found.Entry));
                        callback?.Invoke(result);
                    }
                    else if (message is LdapResponse || message == null)
                    {
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            if (!result.Aborted)
            {
                try
                {
                    connection?.Abandon(queue);
                }
                catch (Exception)
                {
                }
            }
            result.Complete();
            if (!result.Aborted)
                callback?.Invoke(result);
        }

        public PartialResultsCollection GetPartialResults(IAsyncResult asyncResult)
        {
            return new PartialResultsCollection(((LdapAsyncResult)asyncResult).Take());
        }

        /// <summary>
        /// Abort only sets a flag in this stub: the receiving thread stops at its next poll, up to
        /// 100 ms later, skips abandoning the search and calls no callback; in .NET, Abort abandons
        /// the request on the server.
        /// </summary>
        public void Abort(IAsyncResult asyncResult)
        {
            ((LdapAsyncResult)asyncResult).Aborted = true;
        }

        public void Dispose()
        {
            try
            {
                connection?.Disconnect();
            }
            catch (Novell.Directory.Ldap.LdapException)
            {
            }
        }
    }
}
