// Stand-in for System.DirectoryServices against the directory stand-in (see DirectoryStore).
// Not Microsoft's code; only the members the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml.Linq;
using StandIn;

namespace System.DirectoryServices
{
    /// <summary>
    /// An object of the directory, bound on first use as ADSI does: "LDAP://host/DN",
    /// "LDAP://DN", "LDAP://host" (the domain root) or "LDAP://[host/]RootDSE".
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        private readonly string _host;
        private readonly string _password;
        private string _dn;
        private string _schemaClass;
        private readonly Dictionary<string, object> _changes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private ActiveDirectorySecurity _security;

        public DirectoryEntry(string path) : this(path, null, null)
        {
        }

        public DirectoryEntry(string path, string username, string password)
        {
            Path = path;
            Username = username;
            _password = password;
            var rest = path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? path.Substring(7) : path;
            var slash = rest.IndexOf('/');
            if (slash >= 0)
            {
                _host = rest.Substring(0, slash);
                _dn = rest.Substring(slash + 1);
            }
            else if (rest.Contains("=") || rest.Equals("RootDSE", StringComparison.OrdinalIgnoreCase))
                _dn = rest;
            else
                _host = rest;
        }

        private DirectoryEntry(string host, string dn, string username, string password, string schemaClass)
            : this("LDAP://" + (string.IsNullOrEmpty(host) ? string.Empty : host + "/") + dn, username, password)
        {
            _schemaClass = schemaClass;
        }

        public string Path { get; private set; }

        public string Username { get; set; }

        /// <summary>
        /// The relative name, e.g. "CN=jdoe".
        /// </summary>
        public string Name
        {
            get { return _dn.Split(',')[0]; }
        }

        internal string Dn { get { return _dn; } }

        internal bool IsRootDse { get { return "RootDSE".Equals(_dn, StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Checks the server and the credentials, then that the object exists.
        /// </summary>
        internal XDocument Bind()
        {
            var doc = DirectoryStore.Load();
            DirectoryStore.CheckServer(doc, _host);
            DirectoryStore.CheckCredentials(doc, Username, _password);
            if (string.IsNullOrEmpty(_dn))
                _dn = DirectoryStore.DomainDn(doc);
            if (!IsRootDse && _schemaClass == null && DirectoryStore.Find(doc, _dn) == null)
                throw new COMException("There is no such object on the server.", DirectoryStore.NoSuchObject);
            return doc;
        }

        internal DirectoryEntry Related(string dn, string schemaClass)
        {
            return new DirectoryEntry(_host, dn, Username, _password, schemaClass);
        }

        public PropertyCollection Properties
        {
            get { return new PropertyCollection(this); }
        }

        internal object Read(string name)
        {
            object changed;
            if (_changes.TryGetValue(name, out changed))
                return changed;
            var doc = Bind();
            if (IsRootDse)
                return name.Equals("defaultNamingContext", StringComparison.OrdinalIgnoreCase) ? DirectoryStore.DomainDn(doc) : null;
            var entry = DirectoryStore.Find(doc, _dn);
            if (entry == null)
                return null;
            var values = DirectoryStore.Values(entry, name, _host).Select(t => DirectoryStore.ToValue(doc, name, t)).ToArray();
            return values.Length == 0 ? null : values.Length == 1 ? values[0] : values;
        }

        internal void Write(string name, object value)
        {
            _changes[name] = value;
        }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(this); }
        }

        public DirectoryEntry Parent
        {
            get { return Related(DirectoryStore.Parent(_dn), null); }
        }

        public ActiveDirectorySecurity ObjectSecurity
        {
            // Starts with an empty rule list rather than the object's stored descriptor, unlike
            // the library, which reads the existing security descriptor from the server.
            // CommitChanges only appends the added rules as ace elements.
            get { return _security ?? (_security = new ActiveDirectorySecurity()); }
            set { _security = value; }
        }

        /// <summary>
        /// Creates the object when it is new (a new user gets userAccountControl 0x222, disabled
        /// with no password), then writes the pending attributes and access rules.
        /// </summary>
        public void CommitChanges()
        {
            var doc = Bind();
            var entry = DirectoryStore.Find(doc, _dn);
            if (_schemaClass != null)
            {
                if (entry != null)
                    throw new COMException("The object already exists.", DirectoryStore.AlreadyExists);
                if (DirectoryStore.Find(doc, DirectoryStore.Parent(_dn)) == null)
                    throw new COMException("There is no such object on the server.", DirectoryStore.NoSuchObject);
                entry = new XElement("entry", new XAttribute("dn", _dn),
                    new XAttribute("class", _schemaClass == "user" ? "top person organizationalPerson user" : "top " + _schemaClass));
                DirectoryStore.SetValues(entry, "cn", new[] { _dn.Substring(3, _dn.IndexOf(',') - 3) });
                DirectoryStore.SetValues(entry, "name", new[] { _dn.Substring(3, _dn.IndexOf(',') - 3) });
                if (_schemaClass == "user")
                {
                    DirectoryStore.SetValues(entry, "userAccountControl", new[] { "546" });
                    DirectoryStore.SetValues(entry, "pwdLastSet", new[] { "0" });
                }
                doc.Root.Add(entry);
                _schemaClass = null;
            }
            foreach (var change in _changes)
            {
                var texts = DirectoryStore.ToTexts(doc, change.Key, change.Value);
                if (change.Key.Equals("pwdLastSet", StringComparison.OrdinalIgnoreCase) && texts.SequenceEqual(new[] { "-1" }))
                    texts = new List<string> { DateTime.UtcNow.ToFileTimeUtc().ToString(CultureInfo.InvariantCulture) };
                DirectoryStore.SetValues(entry, change.Key, texts);
            }
            if (_security != null)
                foreach (var rule in _security.Rules)
                    entry.Add(new XElement("ace", new XAttribute("sid", rule.IdentityReference.Value),
                        new XAttribute("type", rule.AccessControlType), new XAttribute("right", rule.ObjectType)));
            _changes.Clear();
            _security = null;
            DirectoryStore.Save(doc);
        }

        /// <summary>
        /// Only "SetPassword" is served; it takes effect at once, as in ADSI. The domain's policy
        /// refuses an empty password.
        /// </summary>
        public object Invoke(string methodName, params object[] args)
        {
            // Any other method name throws NotSupportedException here, whereas the library invokes
            // the named method on the underlying ADSI object.
            if (methodName != "SetPassword")
                throw new NotSupportedException(methodName);
            var doc = Bind();
            var entry = DirectoryStore.Find(doc, _dn);
            if (entry == null)
                throw new COMException("There is no such object on the server.", DirectoryStore.NoSuchObject);
            // The COMException is thrown directly here. The library's Invoke calls the ADSI method
            // through reflection, so a failure there reaches the caller wrapped in a
            // TargetInvocationException.
            if (string.IsNullOrEmpty((string)args[0]))
                throw new COMException("The password does not meet the password policy requirements.", DirectoryStore.PasswordPolicy);
            entry.SetAttributeValue("password", (string)args[0]);
            DirectoryStore.Save(doc);
            return null;
        }

        /// <summary>
        /// Close and Dispose do nothing in this stub, while the library's versions release the
        /// bound ADSI object.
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
        private readonly DirectoryEntry _parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            _parent = parent;
        }

        /// <summary>
        /// The new object exists only after its CommitChanges.
        /// </summary>
        public DirectoryEntry Add(string name, string schemaClassName)
        {
            _parent.Bind();
            return _parent.Related(name + "," + _parent.Dn, schemaClassName);
        }

        /// <summary>
        /// An existing child; a missing one fails as the server does.
        /// </summary>
        public DirectoryEntry Find(string name, string schemaClassName)
        {
            // schemaClassName is ignored, so a child of any class is returned. The library passes
            // the class to ADSI, and a child of another class is not found.
            var child = _parent.Related(name + "," + _parent.Dn, null);
            child.Bind();
            return child;
        }
    }

    public class PropertyCollection
    {
        private readonly DirectoryEntry _entry;

        internal PropertyCollection(DirectoryEntry entry)
        {
            _entry = entry;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get { return new PropertyValueCollection(_entry, propertyName); }
        }
    }

    public class PropertyValueCollection
    {
        private readonly DirectoryEntry _entry;
        private readonly string _name;

        internal PropertyValueCollection(DirectoryEntry entry, string name)
        {
            _entry = entry;
            _name = name;
        }

        /// <summary>
        /// Null when unset, the value when single, an object[] when several.
        /// </summary>
        public object Value
        {
            get { return _entry.Read(_name); }
            set { _entry.Write(_name, value); }
        }
    }

    public class DirectorySearcher
    {
        private readonly DirectoryEntry _root;

        public DirectorySearcher(DirectoryEntry searchRoot, string filter)
        {
            _root = searchRoot;
            Filter = filter;
            PropertiesToLoad = new StringCollection();
        }

        public string Filter { get; set; }

        public StringCollection PropertiesToLoad { get; private set; }

        /// <summary>
        /// PageSize is never read, so FindAll returns every match at once. The library pages with
        /// it and, when it is 0, stops at the server's size limit.
        /// </summary>
        public int PageSize { get; set; }

        /// <summary>
        /// Subtree search under the root.
        /// </summary>
        public SearchResultCollection FindAll()
        {
            var doc = _root.Bind();
            var root = _root.Dn;
            var filter = Filter ?? "(objectClass=*)";
            var found = doc.Root.Elements("entry")
                .Where(e => DirectoryStore.Same(e.Attribute("dn").Value, root) || e.Attribute("dn").Value.EndsWith("," + root, StringComparison.OrdinalIgnoreCase))
                .Where(e => LdapFilter.Matches(filter, e))
                .Select(e => new SearchResult(_root.Related(e.Attribute("dn").Value, null)))
                .ToList();
            return new SearchResultCollection(found);
        }
    }

    public class SearchResult
    {
        private readonly DirectoryEntry _entry;

        internal SearchResult(DirectoryEntry entry)
        {
            _entry = entry;
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return _entry;
        }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private readonly List<SearchResult> _results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            _results = results;
        }

        public int Count
        {
            get { return _results.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return _results.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// LDAP filters as the project writes them: and, or, not (also the loose "(!a=b)"),
    /// equality and '*' wildcards; objectClass matches any of the entry's classes.
    /// </summary>
    internal static class LdapFilter
    {
        public static bool Matches(string filter, XElement entry)
        {
            var pos = 0;
            return Parse(filter.Trim(), ref pos, entry);
        }

        private static bool Parse(string f, ref int pos, XElement entry)
        {
            if (f[pos] != '(')
                return Compare(f.Substring(pos), entry);
            pos++;
            var op = f[pos];
            bool result;
            if (op == '&' || op == '|')
            {
                pos++;
                var parts = new List<bool>();
                while (f[pos] == '(')
                    parts.Add(Parse(f, ref pos, entry));
                result = op == '&' ? parts.All(p => p) : parts.Any(p => p);
            }
            else if (op == '!' && f[pos + 1] == '(')
            {
                pos++;
                result = !Parse(f, ref pos, entry);
            }
            else
            {
                var end = f.IndexOf(')', pos);
                var item = f.Substring(pos, end - pos);
                // The loose form "(!a=b)" is accepted here as negation, whereas the library
                // rejects it as an invalid search filter, because LDAP requires the negated item
                // in its own parentheses.
                result = item.StartsWith("!") ? !Compare(item.Substring(1), entry) : Compare(item, entry);
                pos = end;
            }
            pos++;
            return result;
        }

        private static bool Compare(string item, XElement entry)
        {
            var eq = item.IndexOf('=');
            var name = item.Substring(0, eq);
            var pattern = "^" + System.Text.RegularExpressions.Regex.Escape(item.Substring(eq + 1)).Replace("\\*", ".*") + "$";
            var values = name.Equals("objectClass", StringComparison.OrdinalIgnoreCase)
                ? DirectoryStore.Classes(entry)
                : DirectoryStore.Values(entry, name, null);
            return values.Any(v => System.Text.RegularExpressions.Regex.IsMatch(v, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        }
    }

    public enum ActiveDirectoryRights
    {
        ExtendedRight = 256
    }

    /// <summary>
    /// An allow or deny entry for one extended right.
    /// </summary>
    public class ActiveDirectoryAccessRule
    {
        /// <summary>
        /// adRights is dropped, so every rule here is written as an extended right on objectType.
        /// The library keeps the given rights on the rule.
        /// </summary>
        public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type, Guid objectType)
        {
            IdentityReference = identity;
            AccessControlType = type;
            ObjectType = objectType;
        }

        public IdentityReference IdentityReference { get; private set; }

        public AccessControlType AccessControlType { get; private set; }

        public Guid ObjectType { get; private set; }
    }

    public class ActiveDirectorySecurity
    {
        internal readonly List<ActiveDirectoryAccessRule> Rules = new List<ActiveDirectoryAccessRule>();

        public void AddAccessRule(ActiveDirectoryAccessRule rule)
        {
            Rules.Add(rule);
        }
    }
}
