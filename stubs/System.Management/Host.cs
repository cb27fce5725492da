// Stand-in for a Hyper-V host behind WMI: one in-memory host for the whole process, seen alike from
// root\virtualization and root\virtualization\v2. Instances, associations, WQL and the CIM-DTD 2.0
// text form live here; the methods are in Methods.cs.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    internal static partial class Host
    {
        internal class Instance
        {
            public string ClassName;
            public string Path;
            public string[] Ends = new string[0];
            public Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            public object this[string name]
            {
                get { object value; return Properties.TryGetValue(name, out value) ? value : null; }
                set { Properties[name] = value; }
            }
        }

        const string VhdSubType = "Microsoft:Hyper-V:Virtual Hard Disk";
        const string DisketteController = "Microsoft Virtual Diskette Controller";

        static readonly object Sync = new object();
        static readonly List<Instance> All = new List<Instance>();
        static int lastId;

        static Host()
        {
            Add("Msvm_ComputerSystem", "Name", Environment.MachineName, "ElementName", Environment.MachineName, "EnabledState", (ushort)2);
            Add("Msvm_VirtualSystemManagementService", "Name", "vmms");
            AddPool((ushort)31, VhdSubType, null, "Msvm_StorageAllocationSettingData");
            AddPool((ushort)1, null, DisketteController, "Msvm_ResourceAllocationSettingData");
        }

        static void AddPool(ushort type, string subType, string otherType, string templateClass)
        {
            Instance pool = Add("Msvm_ResourcePool", "ResourceType", type, "ResourceSubType", subType, "OtherResourceType", otherType);
            Instance capabilities = Add("Msvm_AllocationCapabilities", "ResourceType", type);
            Link("Msvm_ElementCapabilities", "ManagedElement", pool, "Capabilities", capabilities);
            string[] roles = { "Default", "Minimum", "Maximum", "Increment" };
            for (ushort role = 0; role < roles.Length; role++)
            {
                Instance template = Add(templateClass, "InstanceID", "Microsoft:Definition\\" + roles[role],
                    "ResourceType", type, "ResourceSubType", subType, "OtherResourceType", otherType);
                Link("Msvm_SettingsDefineCapabilities", "GroupComponent", capabilities, "PartComponent", template).Properties["ValueRole"] = role;
            }
        }

        internal static Instance Add(string className, params object[] nameValues)
        {
            // Paths here carry a running counter as their only key and always name
            // root\virtualization. Real WMI paths are built from the namespace and the class's key
            // property values. The counter starts again in each process.
            Instance instance = new Instance { ClassName = className, Path = string.Format(CultureInfo.InvariantCulture, "\\\\.\\root\\virtualization:{0}.Id=\"{1}\"", className, ++lastId) };
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                instance[(string)nameValues[i]] = nameValues[i + 1];
            }
            All.Add(instance);
            return instance;
        }

        internal static Instance Link(string className, string role, Instance one, string otherRole, Instance other)
        {
            Instance association = Add(className, role, one.Path, otherRole, other.Path);
            association.Ends = new[] { role, otherRole };
            return association;
        }

        static bool Is(Instance instance, string className)
        {
            // Class names must match exactly here, so a query or instance list for a base class
            // returns nothing for derived classes, whereas real WMI also returns instances of
            // classes derived from the one named.
            return className == null || string.Equals(instance.ClassName, className, StringComparison.OrdinalIgnoreCase);
        }

        internal static Instance Find(string path)
        {
            lock (Sync)
            {
                return All.FirstOrDefault(instance => instance.Path == path);
            }
        }

        internal static List<Instance> Instances(string className)
        {
            lock (Sync)
            {
                return All.Where(instance => Is(instance, className)).ToList();
            }
        }

        internal static List<Instance> Relationships(string path, string associationClass)
        {
            lock (Sync)
            {
                return All.Where(a => Is(a, associationClass) && a.Ends.Any(end => (string)a[end] == path)).ToList();
            }
        }

        internal static List<Instance> Related(string path, string relatedClass, string associationClass)
        {
            lock (Sync)
            {
                return Relationships(path, associationClass)
                    .SelectMany(a => a.Ends.Select(end => (string)a[end]).Where(end => end != path))
                    .Select(Find).Where(instance => instance != null && Is(instance, relatedClass)).ToList();
            }
        }

        static readonly Regex Select = new Regex(@"^\s*select\s+\*\s+from\s+(\w+)(?:\s+where\s+(.*?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex Condition = new Regex(@"\G\s*(\w+)\s*=\s*(?:'((?:\\.|[^'\\])*)'|""((?:\\.|[^""\\])*)""|([^\s'""]+))\s*(and\b|$)", RegexOptions.IgnoreCase);

        /// <summary>WQL: SELECT * FROM class, optionally WHERE prop = value joined by AND.</summary>
        internal static List<Instance> Query(string wql)
        {
            // Only SELECT * with property = value tests joined by AND is parsed here, and anything
            // else throws ManagementException. Real WQL also accepts property lists, OR, LIKE and
            // other comparison operators.
            Match select = Select.Match(wql);
            if (!select.Success)
            {
                throw new ManagementException("Invalid query: " + wql);
            }
            List<KeyValuePair<string, string>> conditions = new List<KeyValuePair<string, string>>();
            string where = select.Groups[2].Value;
            int at = 0;
            for (Match m; at < where.Length && (m = Condition.Match(where, at)).Success; at += m.Length)
            {
                string quoted = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : null;
                string value = quoted != null ? Regex.Replace(quoted, @"\\(.)", "$1")
                    : m.Groups[4].Value.Equals("null", StringComparison.OrdinalIgnoreCase) ? null : m.Groups[4].Value;
                conditions.Add(new KeyValuePair<string, string>(m.Groups[1].Value, value));
            }
            if (at < where.Length)
            {
                throw new ManagementException("Invalid query: " + wql);
            }
            return Instances(select.Groups[1].Value).Where(instance => conditions.All(c =>
                c.Value == null ? instance[c.Key] == null
                : instance[c.Key] != null && string.Equals(Convert.ToString(instance[c.Key], CultureInfo.InvariantCulture), c.Value, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        static readonly Type[] CimTypes = { typeof(bool), typeof(string), typeof(ushort), typeof(uint), typeof(ulong), typeof(int), typeof(long) };
        static readonly string[] CimNames = { "boolean", "string", "uint16", "uint32", "uint64", "sint32", "sint64" };

        static string CimText(object value)
        {
            return value is bool ? ((bool)value ? "TRUE" : "FALSE") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>The CIM-DTD 2.0 form of an instance, null properties left out.</summary>
        internal static XElement ToText(string className, IDictionary<string, object> properties)
        {
            XElement instance = new XElement("INSTANCE", new XAttribute("CLASSNAME", className));
            foreach (KeyValuePair<string, object> property in properties.Where(p => p.Value != null))
            {
                Array array = property.Value as Array;
                Type type = array != null ? array.GetType().GetElementType() : property.Value.GetType();
                string cimType = CimNames[Math.Max(0, Array.IndexOf(CimTypes, type))];
                instance.Add(array == null
                    ? new XElement("PROPERTY", new XAttribute("NAME", property.Key), new XAttribute("TYPE", cimType), new XElement("VALUE", CimText(property.Value)))
                    : new XElement("PROPERTY.ARRAY", new XAttribute("NAME", property.Key), new XAttribute("TYPE", cimType),
                        new XElement("VALUE.ARRAY", array.Cast<object>().Select(v => new XElement("VALUE", CimText(v))))));
            }
            return instance;
        }

        /// <summary>Reads an INSTANCE element back, each value in the CIM type it names.</summary>
        internal static ManagementBaseObject FromText(XElement instance)
        {
            Dictionary<string, object> properties = new Dictionary<string, object>();
            foreach (XElement property in instance.Elements())
            {
                Type type = CimTypes[Math.Max(0, Array.IndexOf(CimNames, (string)property.Attribute("TYPE")))];
                object[] values = property.Descendants("VALUE").Select(v => type == typeof(bool)
                    ? v.Value.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    : Convert.ChangeType(v.Value, type, CultureInfo.InvariantCulture)).ToArray();
                if (property.Name == "PROPERTY")
                {
                    properties[(string)property.Attribute("NAME")] = values[0];
                }
                else
                {
                    Array array = Array.CreateInstance(type, values.Length);
                    Array.Copy(values, array, values.Length);
                    properties[(string)property.Attribute("NAME")] = array;
                }
            }
            return new ManagementBaseObject((string)instance.Attribute("CLASSNAME"), properties);
        }
    }
}
