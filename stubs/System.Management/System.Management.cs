// A plain stand-in for WMI (System.Management), so that BTSZap runs where there is no WMI service:
// it is no part of Windows and holds only the members that BTSZap calls. Its repository is
// wmi.xml in the current folder: <namespace path="..."> elements (paths matched without regard
// to case), each holding instances as elements named by their class, with their properties as
// attributes. Methods return 0: Uninstall removes the instance, and Create adds a process with
// a new ProcessId. Changes are saved to wmi.xml.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementPath
    {
        internal readonly string path;

        public ManagementPath(string path)
        {
            this.path = path;
        }
    }

    public class ManagementScope
    {
        internal readonly string path;

        public ManagementScope(string path)
        {
            this.path = path;
        }
    }

    public class ObjectGetOptions
    {
    }

    public class EnumerationOptions
    {
        public bool ReturnImmediately { get; set; }
    }

    /// <summary>
    /// wmi.xml, as read when an object or a query needs it.
    /// </summary>
    internal class Repository
    {
        private const string FileName = "wmi.xml";
        private readonly XDocument doc = XDocument.Load(FileName);

        internal XElement Namespace(string path)
        {
            return doc.Root.Elements("namespace").First(n => string.Equals((string)n.Attribute("path"), path, StringComparison.OrdinalIgnoreCase));
        }

        internal void Save()
        {
            doc.Save(FileName);
        }
    }

    public class ManagementBaseObject
    {
        internal readonly XElement element;

        internal ManagementBaseObject(XElement element)
        {
            this.element = element;
        }

        public object this[string propertyName]
        {
            get { return (string)element.Attribute(propertyName); }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly Repository repository;
        private readonly XElement space;

        internal ManagementObject(Repository repository, string scope, XElement element) : base(element)
        {
            this.repository = repository;
            space = repository.Namespace(scope);
        }

        /// <summary>
        /// Out parameters are handed back in args, and the return value is a boxed uint.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            switch (methodName)
            {
                case "Uninstall":
                    element.Remove();
                    break;
                case "Create":
                    // Win32_Process.Create(CommandLine, CurrentDirectory, ProcessStartupInformation, out ProcessId)
                    uint processId = space.Elements(element.Name).Select(p => (uint)p.Attribute("ProcessId")).DefaultIfEmpty(0u).Max() + 1;
                    space.Add(new XElement(element.Name, new XAttribute("CommandLine", args[0]), new XAttribute("ProcessId", processId)));
                    args[3] = processId;
                    break;
            }
            repository.Save();
            return 0u;
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
            : base(new Repository(), scope.path, new XElement(path.path))
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count
        {
            get { return objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    /// <summary>
    /// WQL: select * from Class, optionally where P=value AND ..., with values in single or double
    /// quotes (backslash escapes) or bare, compared without regard to case.
    /// </summary>
    public class ManagementObjectSearcher
    {
        private static readonly Regex Select = new Regex(@"^\s*select\s+\*\s+from\s+(\w+)(?:\s+where\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Condition = new Regex(@"\G\s*(\w+)\s*=\s*('(?:[^'\\]|\\.)*'|""(?:[^""\\]|\\.)*""|[\w.]+)\s*(?:AND\b|$)", RegexOptions.IgnoreCase);

        private readonly string scope;
        private readonly string query;

        public ManagementObjectSearcher(string scope, string queryString) : this(scope, queryString, null)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString, EnumerationOptions options)
        {
            this.scope = scope;
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match select = Select.Match(query);
            if (!select.Success)
            {
                throw new ArgumentException("Invalid query: " + query);
            }
            Dictionary<string, string> conditions = new Dictionary<string, string>();
            string where = select.Groups[2].Value;
            for (int position = 0; position < where.Length;)
            {
                Match condition = Condition.Match(where, position);
                if (!condition.Success)
                {
                    throw new ArgumentException("Invalid query: " + query);
                }
                string value = condition.Groups[2].Value;
                if (value[0] == '\'' || value[0] == '"')
                {
                    value = Regex.Replace(value.Substring(1, value.Length - 2), @"\\(.)", "$1");
                }
                conditions[condition.Groups[1].Value] = value;
                position = condition.Index + condition.Length;
            }
            Repository repository = new Repository();
            return new ManagementObjectCollection(repository.Namespace(scope).Elements(select.Groups[1].Value)
                .Where(instance => conditions.All(c => string.Equals((string)instance.Attribute(c.Key), c.Value, StringComparison.OrdinalIgnoreCase)))
                .Select(instance => new ManagementObject(repository, scope, instance)).ToList());
        }
    }
}
