// Stand-in for WMI on the Exchange host (System.Management): the remote machine's service manager
// (Win32_Service rows) and installer (Win32_Product.Install), kept in wmi.xml under
// STANDIN_DATA. A plain stand-in: it records states and installs, it starts no process. Not
// Microsoft's code; only the members the project calls.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using StandIn;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Default = 0,
        Anonymous = 1,
        Identify = 2,
        Impersonate = 3,
        Delegate = 4
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    /// <summary>
    /// "\\host\root\cimv2"; only this machine answers.
    /// </summary>
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            Path = path;
            Options = new ConnectionOptions();
        }

        public string Path { get; private set; }

        public ConnectionOptions Options { get; set; }

        internal string Host
        {
            get { return Path.TrimStart('\\').Split('\\')[0]; }
        }

        public void Connect()
        {
            // Only this machine answers, and ConnectionOptions are never read, so Username,
            // Password and Impersonation have no effect; WMI connects to any reachable host with
            // the given credentials.
            if (!StandInData.IsThisMachine(Host))
                throw new COMException("The RPC server is unavailable.", unchecked((int)0x800706BA));
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string queryString) : base(queryString)
        {
        }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    /// <summary>
    /// "select * from Class [where Prop = 'value']" over the rows of the store.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ManagementScope _scope;
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope;
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            _scope.Connect();
            // Only "select * from Class" with at most one equality test on a quoted value is
            // understood; full WQL also takes property lists, other operators and combined
            // conditions.
            var match = Regex.Match(_query.QueryString, @"^select \* from (\w+)(?: where (\w+) = '((?:\\.|[^'])*)')?$", RegexOptions.IgnoreCase);
            var value = Regex.Unescape(match.Groups[3].Value);
            var rows = WmiStore.Load().Root.Elements(match.Groups[1].Value)
                .Where(r => !match.Groups[2].Success || r.Attributes().Any(a => string.Equals(a.Name.LocalName, match.Groups[2].Value, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(a.Value, value, StringComparison.OrdinalIgnoreCase)))
                .Select(r => new ManagementObject(match.Groups[1].Value, (string)r.Attribute("Name")))
                .ToList();
            return new ManagementObjectCollection(rows);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            _items = items;
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        protected readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // A name the object lacks throws KeyNotFoundException when read and is simply added
            // when set; System.Management throws ManagementException for a property the object
            // does not have.
            get { return Values[propertyName]; }
            set { Values[propertyName] = value; }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(Values); }
        }

        public void Dispose()
        {
        }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> _values;

        internal PropertyDataCollection(Dictionary<string, object> values)
        {
            _values = values;
        }

        public PropertyData this[string propertyName]
        {
            get { return new PropertyData(_values[propertyName]); }
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    /// <summary>
    /// A row read when found; Win32_Service.StartService and the class method
    /// Win32_Product.Install change the store.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        private readonly string _class;

        internal ManagementObject(string className, string name)
        {
            _class = className;
            var row = WmiStore.Row(WmiStore.Load(), className, name);
            if (row != null)
                foreach (var attribute in row.Attributes())
                    Values[attribute.Name.LocalName] = attribute.Value;
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            var result = new ManagementBaseObject();
            var doc = WmiStore.Load();
            if (_class == "Win32_Service" && methodName == "StartService")
            {
                var row = WmiStore.Row(doc, _class, (string)Values["Name"]);
                result["ReturnValue"] = (string)row.Attribute("State") == "Running" ? 10u : 0u;
                row.SetAttributeValue("State", "Running");
            }
            else if (_class == "Win32_Product" && methodName == "Install")
            {
                // A known package registers its service, stopped; the log names the package.
                var package = Path.GetFileName(((string)inParameters["PackageLocation"]).Replace('\\', '/'));
                var known = doc.Root.Elements("package").FirstOrDefault(p => string.Equals((string)p.Attribute("Name"), package, StringComparison.OrdinalIgnoreCase));
                result["ReturnValue"] = known == null ? 1620u : 0u;
                if (known != null && WmiStore.Row(doc, "Win32_Service", (string)known.Attribute("Service")) == null)
                    doc.Root.Add(new XElement("Win32_Service", new XAttribute("Name", (string)known.Attribute("Service")), new XAttribute("State", "Stopped")));
            }
            else
                throw new ManagementException("Method not found: " + methodName);
            WmiStore.Save(doc);
            return result;
        }
    }

    /// <summary>
    /// A class of the host, for its static methods (Win32_Product.Install).
    /// </summary>
    public class ManagementClass : ManagementObject
    {
        private readonly ManagementScope _scope;

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(path.Path, null)
        {
            _scope = scope;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            _scope.Connect();
            // The returned object defines no parameters, so any name can be set on it; in
            // System.Management it carries only the method's declared in-parameters.
            return new ManagementBaseObject();
        }
    }

    public class ObjectGetOptions
    {
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}

namespace StandIn
{
    using System;

    internal static class WmiStore
    {
        public static XDocument Load()
        {
            return StandInData.Load("wmi.xml");
        }

        public static void Save(XDocument doc)
        {
            StandInData.Save("wmi.xml", doc);
        }

        public static XElement Row(XDocument doc, string className, string name)
        {
            return doc.Root.Elements(className).FirstOrDefault(r => string.Equals((string)r.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
