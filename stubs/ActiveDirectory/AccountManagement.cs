// Stand-in for System.DirectoryServices.AccountManagement against the directory stand-in (see
// DirectoryStore). Not Microsoft's code; only the members the project calls.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using StandIn;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain = 1
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Binds at once to the named domain or controller; explicit credentials are checked.
    /// </summary>
    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name) : this(contextType, name, null, null)
        {
        }

        public PrincipalContext(ContextType contextType, string name, string userName, string password)
        {
            var doc = DirectoryStore.Load();
            if (!DirectoryStore.IsThisController(doc, name))
                throw new PrincipalServerDownException("The server could not be contacted.");
            DirectoryStore.CheckCredentials(doc, userName, password);
        }

        /// <summary>
        /// Does nothing in this stub, whereas the library's Dispose releases the context's
        /// directory connections.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public abstract class Principal
    {
        internal string Dn { get; set; }

        internal static XElement Find(XDocument doc, string identity, string objectClass)
        {
            var entry = DirectoryStore.FindAccount(doc, identity);
            if (entry == null)
                entry = doc.Root.Elements("entry").FirstOrDefault(e => DirectoryStore.Same(DirectoryStore.Value(e, "cn"), identity));
            return entry != null && DirectoryStore.Classes(entry).Contains(objectClass) ? entry : null;
        }
    }

    public class UserPrincipal : Principal
    {
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            var entry = Find(DirectoryStore.Load(), identityValue, "user");
            return entry == null ? null : new UserPrincipal { Dn = entry.Attribute("dn").Value };
        }

        public bool IsMemberOf(GroupPrincipal group)
        {
            var entry = DirectoryStore.Find(DirectoryStore.Load(), group.Dn);
            return entry != null && DirectoryStore.Values(entry, "member", null).Any(m => DirectoryStore.Same(m, Dn));
        }
    }

    /// <summary>
    /// A group found in the directory, or a new one that Save creates under CN=Users.
    /// </summary>
    public class GroupPrincipal : Principal
    {
        private readonly string _name;

        public GroupPrincipal(PrincipalContext context, string samAccountName)
        {
            _name = samAccountName;
            Members = new PrincipalCollection();
        }

        /// <summary>
        /// Starts empty even for a group found in the directory, unlike the library, where Members
        /// lists the group's current members. Save here only unions the added principals into the
        /// stored member values and never removes any.
        /// </summary>
        public PrincipalCollection Members { get; private set; }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            var entry = Find(DirectoryStore.Load(), identityValue, "group");
            return entry == null ? null : new GroupPrincipal(context, identityValue) { Dn = entry.Attribute("dn").Value };
        }

        public void Save()
        {
            var doc = DirectoryStore.Load();
            if (Dn == null)
            {
                Dn = "CN=" + _name + ",CN=Users," + DirectoryStore.DomainDn(doc);
                var created = new XElement("entry", new XAttribute("dn", Dn), new XAttribute("class", "top group"));
                DirectoryStore.SetValues(created, "cn", new[] { _name });
                DirectoryStore.SetValues(created, "sAMAccountName", new[] { _name });
                doc.Root.Add(created);
            }
            var entry = DirectoryStore.Find(doc, Dn);
            var members = DirectoryStore.Values(entry, "member", null);
            DirectoryStore.SetValues(entry, "member", members.Union(Members.Items.Select(m => m.Dn), StringComparer.OrdinalIgnoreCase));
            DirectoryStore.Save(doc);
        }
    }

    public class PrincipalCollection
    {
        internal readonly List<Principal> Items = new List<Principal>();

        public void Add(Principal principal)
        {
            Items.Add(principal);
        }
    }
}
