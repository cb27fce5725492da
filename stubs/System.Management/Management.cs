// Stand-in for System.Management (WMI): only the members that HyperVMgr calls, served by the
// in-memory Hyper-V host in Host.cs. Not the framework's code.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
    public class ConnectionOptions { }
    public class ObjectGetOptions { }
    public class EnumerationOptions { }
    public class InvokeMethodOptions { }

    public enum TextFormat { CimDtd20 }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementScope
    {
        public ManagementScope(string path) : this(path, null) { }
        public ManagementScope(string path, ConnectionOptions options) { }
        /// <summary>
        /// Connect does nothing here and never fails, and every scope sees the same in-memory host.
        /// The framework's Connect binds to the named namespace and throws when it cannot.
        /// </summary>
        public void Connect() { }
    }

    public class ManagementPath
    {
        public ManagementPath(string path) { Path = path; }
        public string Path { get; set; }
        public override string ToString() { return Path; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query) { QueryString = query; }
        internal string QueryString;
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string query) : base(query) { }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal string ClassName;
        internal Dictionary<string, object> Properties;

        internal ManagementBaseObject(string className, IDictionary<string, object> properties)
        {
            ClassName = className;
            Properties = new Dictionary<string, object>(properties ?? new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase);
        }

        internal virtual void Load() { }

        public object this[string name]
        {
            get { return GetPropertyValue(name); }
            set { Load(); Properties[name] = value; }
        }

        public object GetPropertyValue(string name)
        {
            Load();
            object value;
            return Properties.TryGetValue(name, out value) ? value : null;
        }

        public string GetText(TextFormat format)
        {
            Load();
            return Host.ToText(ClassName, Properties).ToString(SaveOptions.DisableFormatting);
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementObject(string path) : base(null, null) { Path = new ManagementPath(path); Properties = null; }

        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : this(path.Path) { Scope = scope; }

        internal ManagementObject(Host.Instance instance) : base(instance.ClassName, instance.Properties) { Path = new ManagementPath(instance.Path); }

        public ManagementScope Scope { get; set; }
        public ManagementPath Path { get; set; }

        internal override void Load()
        {
            if (Properties == null)
            {
                Get();
            }
        }

        public void Get()
        {
            Host.Instance instance = Host.Find(Path.Path);
            if (instance == null)
            {
                throw new ManagementException("Not found: " + Path.Path);
            }
            ClassName = instance.ClassName;
            Properties = new Dictionary<string, object>(instance.Properties, StringComparer.OrdinalIgnoreCase);
        }

        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            return GetRelated(relatedClass, null, null, null, null, null, false, null);
        }

        public ManagementObjectCollection GetRelated(string relatedClass, string relationshipClass, string relationshipQualifier,
            string relatedQualifier, string relatedRole, string thisRole, bool classDefinitionsOnly, EnumerationOptions options)
        {
            // Qualifiers, roles, classDefinitionsOnly and options are ignored here. The framework
            // uses them to filter the results and can return class definitions instead of
            // instances.
            return new ManagementObjectCollection(Host.Related(Path.Path, relatedClass, relationshipClass));
        }

        public ManagementObjectCollection GetRelationships(string relationshipClass)
        {
            return new ManagementObjectCollection(Host.Relationships(Path.Path, relationshipClass));
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // Any method name gives an empty parameter object that takes any property here. The
            // framework's object holds the method's defined inputs and rejects properties it does
            // not define.
            return new ManagementBaseObject("__PARAMETERS", null);
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            return Host.Invoke(Host.Find(Path.Path), methodName, inParameters);
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : base(path) { }
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(scope, path, options) { }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Host.Instances(Path.Path));
        }

        public ManagementObject CreateInstance()
        {
            ManagementObject instance = new ManagementObject(Path.Path);
            instance.ClassName = Path.Path;
            instance.Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            return instance;
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(IEnumerable<Host.Instance> instances)
        {
            objects = instances.Select(instance => new ManagementObject(instance)).ToList();
        }

        public int Count { get { return objects.Count; } }

        public IEnumerator GetEnumerator() { return objects.GetEnumerator(); }

        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { this.query = query; }

        /// <summary>
        /// The scope given to the constructor is ignored, so the query always runs against the one
        /// in-memory host.
        /// </summary>
        public ManagementObjectCollection Get() { return new ManagementObjectCollection(Host.Query(query.QueryString)); }

        public void Dispose() { }
    }
}
