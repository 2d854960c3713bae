// Stand-in for System.DirectoryServices.ActiveDirectory: the schema of a directory server, read
// from its schema naming context, answering whether an attribute is single-valued.
namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType
    {
        /// <summary>
        /// The only member, with its .NET value; .NET also has Domain, Forest, ConfigurationSet and
        /// ApplicationPartition.
        /// </summary>
        DirectoryServer = 2
    }

    public class DirectoryContext
    {
        /// <summary>
        /// contextType is ignored and not kept, whereas the .NET class exposes it as ContextType.
        /// </summary>
        public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
        {
            Name = name;
            UserName = username;
            Password = password;
        }

        public string Name { get; }
        public string UserName { get; }
        public string Password { get; }
    }

    public class ActiveDirectorySchema
    {
        private readonly LdapSchema schema;

        private ActiveDirectorySchema(LdapSchema schema)
        {
            this.schema = schema;
        }

        /// <summary>
        /// The schema of the server the context names ("host." or "host:port").
        /// </summary>
        public static ActiveDirectorySchema GetSchema(DirectoryContext context)
        {
            var server = context.Name.TrimEnd('.');
            return new ActiveDirectorySchema(LdapSchema.Get(LdapSession.Get(server, context.UserName, context.Password)));
        }

        public ActiveDirectorySchemaProperty FindProperty(string ldapDisplayName)
        {
            var single = schema.IsSingleValued(ldapDisplayName);
            if (single == null)
                throw new ActiveDirectoryObjectNotFoundException("The attribute " + ldapDisplayName + " is not in the schema.");
            return new ActiveDirectorySchemaProperty(single.Value);
        }
    }

    public class ActiveDirectorySchemaProperty
    {
        internal ActiveDirectorySchemaProperty(bool isSingleValued)
        {
            IsSingleValued = isSingleValued;
        }

        public bool IsSingleValued { get; }
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message)
            : base(message)
        {
        }
    }
}
