// Stand-in for System.DirectoryServices.ActiveDirectory against the directory stand-in (see
// DirectoryStore). Not Microsoft's code; only the members the project calls.
using System.Collections;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using StandIn;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType
    {
        DirectoryServer = 2
    }

    public class DirectoryContext
    {
        public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
        {
            Name = name;
            UserName = username;
            Password = password;
        }

        public string Name { get; private set; }

        public string UserName { get; private set; }

        internal string Password { get; private set; }
    }

    public class Domain
    {
        public string Name { get; private set; }

        public DomainController PdcRoleOwner { get; private set; }

        /// <summary>
        /// The domain of the stand-in; its controller is this machine.
        /// </summary>
        public static Domain GetCurrentDomain()
        {
            var name = DirectoryStore.DomainName(DirectoryStore.Load());
            // PdcRoleOwner is always this machine's host name joined to the domain name, whereas
            // the library locates the domain's actual PDC role owner.
            return new Domain { Name = name, PdcRoleOwner = new DomainController { Name = Dns.GetHostName() + "." + name } };
        }
    }

    public class DomainController
    {
        public string Name { get; internal set; }
    }

    public enum ActiveDirectorySyntax
    {
        CaseExactString, CaseIgnoreString, NumericString, DirectoryString, OctetString, SecurityDescriptor,
        Int, Int64, Bool, Oid, GeneralizedTime, UtcTime, DN, DNWithBinary, DNWithString, Enumeration,
        IA5String, PrintableString, Sid, AccessPointDN, ORName, PresentationAddress, ReplicaLink
    }

    public class ActiveDirectorySchema
    {
        private readonly XDocument _doc;

        private ActiveDirectorySchema(XDocument doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Binds to the server named by the context with its credentials.
        /// </summary>
        public static ActiveDirectorySchema GetSchema(DirectoryContext context)
        {
            var doc = DirectoryStore.Load();
            DirectoryStore.CheckServer(doc, context.Name);
            DirectoryStore.CheckCredentials(doc, context.UserName, context.Password);
            return new ActiveDirectorySchema(doc);
        }

        public static ActiveDirectorySchema GetCurrentSchema()
        {
            return new ActiveDirectorySchema(DirectoryStore.Load());
        }

        public ActiveDirectorySchemaClass FindClass(string ldapDisplayName)
        {
            var cls = _doc.Root.Element("schema").Elements("class").FirstOrDefault(c => (string)c.Attribute("name") == ldapDisplayName);
            if (cls == null)
                throw new ActiveDirectoryObjectNotFoundException("The class was not found: " + ldapDisplayName);
            return new ActiveDirectorySchemaClass(cls);
        }
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message) : base(message)
        {
        }
    }

    public class ActiveDirectorySchemaClass
    {
        private readonly XElement _class;

        internal ActiveDirectorySchemaClass(XElement cls)
        {
            _class = cls;
        }

        public ReadOnlyActiveDirectorySchemaPropertyCollection GetAllProperties()
        {
            // Returns only the property elements stored under this class. The library's
            // GetAllProperties also gathers the mandatory and optional properties inherited from
            // superclasses and auxiliary classes.
            return new ReadOnlyActiveDirectorySchemaPropertyCollection(_class.Elements("property").Select(p => new ActiveDirectorySchemaProperty
            {
                Name = (string)p.Attribute("name"),
                CommonName = (string)p.Attribute("cn"),
                Syntax = (ActiveDirectorySyntax)Enum.Parse(typeof(ActiveDirectorySyntax), (string)p.Attribute("syntax")),
                IsSingleValued = (string)p.Attribute("single") == "true"
            }).ToArray());
        }
    }

    public class ReadOnlyActiveDirectorySchemaPropertyCollection : ReadOnlyCollectionBase
    {
        internal ReadOnlyActiveDirectorySchemaPropertyCollection(ActiveDirectorySchemaProperty[] items)
        {
            InnerList.AddRange(items);
        }
    }

    public class ActiveDirectorySchemaProperty
    {
        public string Name { get; internal set; }

        public string CommonName { get; internal set; }

        public ActiveDirectorySyntax Syntax { get; internal set; }

        public bool IsSingleValued { get; internal set; }
    }
}
