// Stand-in for an Active Directory domain controller: the directory is kept in directory.xml
// under STANDIN_DATA. Not Microsoft's code; it serves the calls the project makes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace StandIn
{
    /// <summary>
    /// Reads and writes the directory file. Every call loads the file afresh, so several
    /// processes (the service host, the tool, the tests) see one directory.
    /// </summary>
    internal static class DirectoryStore
    {
        public const int ServerDown = unchecked((int)0x8007203A);
        public const int NoSuchObject = unchecked((int)0x80072030);
        public const int BadLogon = unchecked((int)0x8007052E);
        public const int AlreadyExists = unchecked((int)0x80071392);
        public const int BadAttribute = unchecked((int)0x8007200A);
        public const int BadSyntax = unchecked((int)0x8007200B);
        public const int PasswordPolicy = unchecked((int)0x800708C5);

        public static XDocument Load()
        {
            return StandInData.Load("directory.xml");
        }

        public static void Save(XDocument doc)
        {
            StandInData.Save("directory.xml", doc);
        }

        public static string DomainName(XDocument doc)
        {
            return (string)doc.Root.Attribute("domain");
        }

        public static string DomainDn(XDocument doc)
        {
            return string.Join(",", DomainName(doc).Split('.').Select(p => "DC=" + p));
        }

        /// <summary>
        /// The domain controller is this machine: loopback, its host name (alone or with the
        /// domain), its own addresses, and the domain's DNS or short name.
        /// </summary>
        public static bool IsThisController(XDocument doc, string host)
        {
            if (string.IsNullOrEmpty(host))
                return true;
            var domain = DomainName(doc);
            return host.Equals(domain, StringComparison.OrdinalIgnoreCase)
                || host.Equals(domain.Split('.')[0], StringComparison.OrdinalIgnoreCase)
                || StandInData.IsThisMachine(host);
        }

        public static void CheckServer(XDocument doc, string host)
        {
            if (!IsThisController(doc, host))
                throw new COMException("The server is not operational.", ServerDown);
        }

        /// <summary>
        /// A null user name binds as the current identity; otherwise the account (plain,
        /// DOMAIN\name or name@domain) must exist with that password.
        /// </summary>
        public static void CheckCredentials(XDocument doc, string username, string password)
        {
            if (username == null)
                return;
            var account = FindAccount(doc, username);
            if (account == null || (string)account.Attribute("password") != password)
                throw new COMException("The user name or password is incorrect.", BadLogon);
        }

        public static XElement FindAccount(XDocument doc, string identity)
        {
            var name = identity;
            if (name.Contains("\\")) name = name.Substring(name.IndexOf('\\') + 1);
            if (name.Contains("@")) name = name.Substring(0, name.IndexOf('@'));
            return doc.Root.Elements("entry").FirstOrDefault(e =>
                Same(e.Attribute("dn").Value, identity) || Same(Value(e, "sAMAccountName"), name)
                || Same(Value(e, "cn"), identity) || Same(Value(e, "userPrincipalName"), identity));
        }

        public static XElement Find(XDocument doc, string dn)
        {
            return doc.Root.Elements("entry").FirstOrDefault(e => Same(e.Attribute("dn").Value, dn));
        }

        public static bool Same(string a, string b)
        {
            return a != null && b != null && string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string dn)
        {
            return string.Join(",", dn.Split(',').Select(p => p.Trim()));
        }

        public static string Parent(string dn)
        {
            var comma = dn.IndexOf(',');
            return comma < 0 ? null : dn.Substring(comma + 1);
        }

        public static IEnumerable<string> Classes(XElement entry)
        {
            return ((string)entry.Attribute("class") ?? string.Empty).Split(' ');
        }

        /// <summary>
        /// The stored texts of an attribute, as read through the given controller: values tagged
        /// with that host win over untagged ones, since some attributes (lastLogon) are per
        /// controller.
        /// </summary>
        public static List<string> Values(XElement entry, string name, string host)
        {
            var all = entry.Elements("attr").Where(a => Same((string)a.Attribute("name"), name)).ToList();
            var own = all.Where(a => host != null && Same((string)a.Attribute("host"), host)).ToList();
            return (own.Count > 0 ? own : all.Where(a => a.Attribute("host") == null)).Select(a => a.Value).ToList();
        }

        public static string Value(XElement entry, string name)
        {
            return Values(entry, name, null).FirstOrDefault();
        }

        public static void SetValues(XElement entry, string name, IEnumerable<string> values)
        {
            entry.Elements("attr").Where(a => Same((string)a.Attribute("name"), name) && a.Attribute("host") == null).Remove();
            foreach (var v in values)
                entry.Add(new XElement("attr", new XAttribute("name", name), v));
        }

        public static XElement SchemaAttribute(XDocument doc, string name)
        {
            return doc.Root.Element("schema").Descendants("property").FirstOrDefault(p => Same((string)p.Attribute("name"), name));
        }

        /// <summary>
        /// Turns a stored text into the value ADSI hands back for the attribute's syntax.
        /// </summary>
        public static object ToValue(XDocument doc, string name, string text)
        {
            var schema = SchemaAttribute(doc, name);
            switch (schema == null ? null : (string)schema.Attribute("syntax"))
            {
                case "Int": return int.Parse(text, CultureInfo.InvariantCulture);
                case "Bool": return bool.Parse(text);
                case "Int64": return new ActiveDs.__ComObject(long.Parse(text, CultureInfo.InvariantCulture));
                case "GeneralizedTime":
                case "UtcTime": return DateTime.ParseExact(text, "yyyyMMddHHmmss.0Z", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                default: return text;
            }
        }

        /// <summary>
        /// Turns a written value into stored text, refusing what the syntax does not allow, as
        /// the directory does.
        /// </summary>
        public static List<string> ToTexts(XDocument doc, string name, object value)
        {
            var schema = SchemaAttribute(doc, name);
            if (schema == null)
                throw new COMException("The specified directory service attribute or value does not exist.", BadAttribute);
            var values = value is object[] ? (object[])value : value == null ? new object[0] : new[] { value };
            // In this stub, several values for a single-valued attribute fail with the
            // invalid-syntax code. A real directory reports this as a constraint violation, with
            // that error's own code.
            if (values.Length > 1 && (string)schema.Attribute("single") == "true")
                throw new COMException("A constraint violation occurred.", BadSyntax);
            return values.Select(v => ToText((string)schema.Attribute("syntax"), v)).ToList();
        }

        private static string ToText(string syntax, object v)
        {
            var text = Convert.ToString(v, CultureInfo.InvariantCulture);
            long l;
            int i;
            bool b;
            DateTime d;
            switch (syntax)
            {
                case "Int":
                    if (v is int || int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) return text;
                    break;
                case "Int64":
                    if (v is ActiveDs.__ComObject) return ((ActiveDs.__ComObject)v).Value.ToString(CultureInfo.InvariantCulture);
                    if (v is long || v is int || long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return text;
                    break;
                case "Bool":
                    if (v is bool || bool.TryParse(text, out b)) return text.ToUpperInvariant();
                    break;
                case "GeneralizedTime":
                case "UtcTime":
                    if (v is DateTime) return ((DateTime)v).ToUniversalTime().ToString("yyyyMMddHHmmss.0Z", CultureInfo.InvariantCulture);
                    if (DateTime.TryParseExact(text, "yyyyMMddHHmmss.0Z", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return text;
                    break;
                case "DN":
                    // Here any text with an equals sign passes as a DN, while a real directory
                    // also requires the named object to exist.
                    if (text.Contains("=")) return text;
                    break;
                default:
                    // Only strings pass for any syntax not listed above, so this stub refuses a
                    // byte array written to an octet-string attribute, which a real directory
                    // stores.
                    if (v is string) return text;
                    break;
            }
            throw new COMException("The attribute syntax specified to the directory service is invalid.", BadSyntax);
        }
    }
}
