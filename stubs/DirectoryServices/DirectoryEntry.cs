// Stand-in for System.DirectoryServices.DirectoryEntry, DirectoryEntries, PropertyCollection and
// PropertyValueCollection: an entry bound over LDAP, its values typed by the schema, changes kept
// until CommitChanges, and the ADSI verbs Add, Remove, Create and Delete.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    /// <summary>
    /// Only three flags, with their .NET values; the .NET enum has others, such as None and
    /// Encryption.
    /// </summary>
    [Flags]
    public enum AuthenticationTypes
    {
        Secure = 1,
        Signing = 64,
        Sealing = 128
    }

    public class DirectoryEntry : IDisposable
    {
        private PropertyCollection properties;
        private bool isNew;

        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
        {
            Path = path;
            Username = username;
            Password = password;
            AuthenticationType = authenticationType;
        }

        /// <summary>
        /// Path, Username, Password and AuthenticationType are read-only here, whereas .NET lets
        /// them be set after construction.
        /// </summary>
        public string Path { get; }
        public string Username { get; }
        public string Password { get; }
        public AuthenticationTypes AuthenticationType { get; }

        /// <summary>
        /// AuthenticationType takes no part in this bind, unlike .NET, where it picks the bind
        /// method and signing or sealing.
        /// </summary>
        internal LdapSession Session => LdapSession.Get(LdapPath.Server(Path), Username, Password);

        internal string Dn => LdapPath.Dn(Path);

        /// <summary>
        /// The relative name, such as "CN=jdoe".
        /// </summary>
        public string Name
        {
            get
            {
                var dn = Dn;
                var end = LdapPath.FirstRdnEnd(dn);
                return end < 0 ? dn : dn.Substring(0, end);
            }
        }

        /// <summary>
        /// Binds and reads the entry; a wrong path or password fails here.
        /// </summary>
        public object NativeObject
        {
            get
            {
                if (Session.Read(Dn, new[] { "objectClass" }) == null)
                    throw new DirectoryServicesCOMException("There is no such object on the server.", unchecked((int)0x80072030), null);
                // Returns the entry itself, where .NET returns the native ADSI COM object.
                return this;
            }
        }

        public DirectoryEntry Parent
        {
            get
            {
                var dn = Dn;
                var end = LdapPath.FirstRdnEnd(dn);
                return Child(end < 0 ? string.Empty : dn.Substring(end + 1));
            }
        }

        public DirectoryEntries Children => new DirectoryEntries(this);

        public PropertyCollection Properties
        {
            get
            {
                if (properties == null)
                {
                    properties = new PropertyCollection(this);
                    if (!isNew)
                        Load(new[] { "*" });
                }
                return properties;
            }
        }

        internal DirectoryEntry Child(string dn)
        {
            return new DirectoryEntry(LdapPath.Make(LdapPath.Server(Path), dn), Username, Password, AuthenticationType);
        }

        /// <summary>
        /// Reads the named attributes, constructed ones such as tokenGroups included, into the
        /// property cache.
        /// </summary>
        public void RefreshCache(string[] propertyNames)
        {
            if (properties == null)
                properties = new PropertyCollection(this);
            Load(propertyNames);
        }

        private void Load(string[] names)
        {
            var entry = Session.Read(Dn, names);
            if (entry == null)
                throw new DirectoryServicesCOMException("There is no such object on the server.", unchecked((int)0x80072030), null);
            var schema = LdapSchema.Get(Session);
            foreach (LdapAttribute attribute in entry.getAttributeSet())
                properties.Load(attribute.Name, schema.Values(attribute));
        }

        /// <summary>
        /// The value of a property, an array for several values, null for none.
        /// </summary>
        public object InvokeGet(string propertyName)
        {
            var values = Properties[propertyName];
            // An unset property gives null here; in .NET, InvokeGet throws a COMException when the
            // property is not in the cache.
            return values.Count == 0 ? null : values.Count == 1 ? values[0] : values.Cast<object>().ToArray();
        }

        public void InvokeSet(string propertyName, params object[] args)
        {
            var values = Properties[propertyName];
            values.Clear();
            values.AddRange(args.SelectMany(a => a is object[] list ? list : new[] { a }).Where(a => a != null).ToArray());
        }

        /// <summary>
        /// The ADSI verbs the callers use: Add and Remove a member of a group by its path, Create an
        /// uncommitted child of a class with a relative name, Delete a child. Failures come wrapped in
        /// TargetInvocationException as ADSI calls do.
        /// </summary>
        public object Invoke(string methodName, params object[] args)
        {
            try
            {
                // Only these four verbs are known, and any other name throws
                // NotSupportedException, wrapped like the rest; .NET passes any method to the
                // native ADSI object, and its Create returns that object rather than a
                // DirectoryEntry.
                switch (methodName)
                {
                    case "Add":
                    case "Remove":
                        var member = LdapSchema.ToAttribute("member", new object[] { LdapPath.Dn((string)args[0]) });
                        Session.Run(c => c.Modify(Dn, new LdapModification(methodName == "Add" ? LdapModification.ADD : LdapModification.DELETE, member)));
                        return null;
                    case "Create":
                        var child = Child((string)args[1] + "," + Dn);
                        child.isNew = true;
                        child.properties = new PropertyCollection(child);
                        child.properties["objectClass"].Add(args[0]);
                        return child;
                    case "Delete":
                        Session.Run(c => c.Delete((string)args[1] + "," + Dn));
                        return null;
                    default:
                        throw new NotSupportedException(methodName);
                }
            }
            catch (Exception ex)
            {
                throw new TargetInvocationException(ex);
            }
        }

        /// <summary>
        /// Adds a new entry with its values, or writes the changed attributes of an existing one
        /// (an attribute left empty is removed).
        /// </summary>
        public void CommitChanges()
        {
            if (properties == null)
                return;
            var changed = properties.Changed.ToList();
            if (isNew)
            {
                var set = new LdapAttributeSet();
                foreach (var values in changed.Where(v => v.Count > 0))
                    set.Add(LdapSchema.ToAttribute(values.PropertyName, values.Cast<object>()));
                Session.Run(c => c.Add(new LdapEntry(Dn, set)));
                isNew = false;
                properties = null;
                return;
            }
            if (changed.Count == 0)
                return;
            var modifications = changed.Select(v => new LdapModification(LdapModification.REPLACE, LdapSchema.ToAttribute(v.PropertyName, v.Cast<object>()))).ToArray();
            Session.Run(c => c.Modify(Dn, modifications));
            properties = null;
        }

        /// <summary>
        /// Close and Dispose do nothing here; in .NET they release the underlying ADSI object.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    public class DirectoryEntries
    {
        private readonly DirectoryEntry parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            this.parent = parent;
        }

        /// <summary>
        /// Deletes the child from the directory at once.
        /// </summary>
        public void Remove(DirectoryEntry entry)
        {
            parent.Session.Run(c => c.Delete(entry.Dn));
        }
    }

    public class PropertyCollection : IDictionary
    {
        private readonly DirectoryEntry entry;
        private readonly Dictionary<string, PropertyValueCollection> values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection(DirectoryEntry entry)
        {
            this.entry = entry;
        }

        /// <summary>
        /// The values of a property; a property the entry does not have comes back empty.
        /// </summary>
        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                if (!values.TryGetValue(propertyName, out var collection))
                    values[propertyName] = collection = new PropertyValueCollection(propertyName);
                return collection;
            }
        }

        internal IEnumerable<PropertyValueCollection> Changed => values.Values.Where(v => v.Changed);

        internal void Load(string name, object[] loaded)
        {
            values[name] = new PropertyValueCollection(name, loaded);
        }

        private IEnumerable<PropertyValueCollection> Present => values.Values.Where(v => v.Count > 0);

        public bool Contains(string propertyName) => values.TryGetValue(propertyName, out var v) && v.Count > 0;
        public int Count => Present.Count();
        public ICollection PropertyNames => Present.Select(v => v.PropertyName).ToList();
        public ICollection Values => Present.ToList();

        object IDictionary.this[object key] { get => this[(string)key]; set => throw new NotSupportedException(); }
        ICollection IDictionary.Keys => PropertyNames;
        bool IDictionary.IsReadOnly => true;
        bool IDictionary.IsFixedSize => true;
        object ICollection.SyncRoot => this;
        bool ICollection.IsSynchronized => false;
        bool IDictionary.Contains(object key) => Contains((string)key);
        void IDictionary.Add(object key, object value) => throw new NotSupportedException();
        void IDictionary.Clear() => throw new NotSupportedException();
        void IDictionary.Remove(object key) => throw new NotSupportedException();
        void ICollection.CopyTo(Array array, int index) => Present.ToArray().CopyTo(array, index);
        IDictionaryEnumerator IDictionary.GetEnumerator() => Present.ToDictionary(v => (object)v.PropertyName, v => (object)v).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Present.GetEnumerator();
    }

    public class PropertyValueCollection : CollectionBase
    {
        private bool loading;

        internal PropertyValueCollection(string propertyName, object[] loaded = null)
        {
            PropertyName = propertyName;
            if (loaded != null)
            {
                loading = true;
                InnerList.AddRange(loaded);
                loading = false;
            }
        }

        public string PropertyName { get; }

        internal bool Changed { get; private set; }

        /// <summary>
        /// Null for no value, the value itself for one, an array for several; setting null
        /// removes every value.
        /// </summary>
        public object Value
        {
            get => Count == 0 ? null : Count == 1 ? List[0] : InnerList.ToArray();
            set
            {
                Clear();
                if (value is object[] array)
                    AddRange(array);
                else if (value != null)
                    Add(value);
                Changed = true;
            }
        }

        public object this[int index]
        {
            get => List[index];
            set => List[index] = value;
        }

        public int Add(object value) => List.Add(value);

        public void AddRange(object[] value)
        {
            foreach (var item in value)
                Add(item);
        }

        public bool Contains(object value) => List.Contains(value);
        public int IndexOf(object value) => List.IndexOf(value);
        public void CopyTo(object[] array, int index) => List.CopyTo(array, index);

        protected override void OnClearComplete() => Changed = true;
        protected override void OnInsertComplete(int index, object value) => Changed |= !loading;
        protected override void OnRemoveComplete(int index, object value) => Changed = true;
        protected override void OnSetComplete(int index, object oldValue, object newValue) => Changed = true;
    }
}
