// A plain stand-in for WMI (System.Management). Real WMI needs a Windows host; under Mono every
// System.Management call throws NotImplementedException. This library answers the project's WQL
// queries from a data file that describes one machine instead of asking the operating system.
//
// The data file is wmi.json next to this assembly, unless the environment variable WMI_DATA_FILE
// names another file. The variable and the file are read again at each query, so a test can switch
// machines between calls. The file format is described on the class WmiData below.
//
// Only the types and members the project calls are here. Queries understood (keywords in any case):
//   SELECT * FROM <class>
//   SELECT * FROM <class> WHERE <property>=<value>          value: a number, 'quoted' or "quoted"
//   ASSOCIATORS OF {<class>.DeviceID='<id>'} WHERE AssocClass=<association class>
// The scope (namespace) is ignored: class names are unique in the file. An unknown class gives an
// empty collection.

using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    /// <summary>The WMI namespace to search. Ignored: every class is looked up by name alone.</summary>
    public class ManagementScope
    {
        public ManagementScope(string path) { }

        /// <summary>Nothing to connect to.</summary>
        public void Connect() { }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query) { QueryString = query; }

        public string QueryString { get; set; }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string query) : base(query) { }
    }

    public abstract class ManagementOptions
    {
        public static readonly TimeSpan InfiniteTimeout = TimeSpan.MaxValue;

        /// <summary>Kept but unused: answers come from a file at once.</summary>
        public TimeSpan Timeout { get; set; } = InfiniteTimeout;
    }

    public class EnumerationOptions : ManagementOptions
    {
        public bool Rewindable { get; set; } = true;

        public bool ReturnImmediately { get; set; } = true;
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher() : this(new ManagementScope(@"root\cimv2"), new ObjectQuery(""), new EnumerationOptions()) { }

        public ManagementObjectSearcher(string query) : this(new ManagementScope(@"root\cimv2"), new ObjectQuery(query), new EnumerationOptions()) { }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
            Scope = scope;
            Query = query;
            Options = options ?? new EnumerationOptions();
        }

        public ManagementScope Scope { get; set; }

        public ObjectQuery Query { get; set; }

        public EnumerationOptions Options { get; set; }

        /// <summary>Runs the query against the data file, read afresh.</summary>
        public ManagementObjectCollection Get() => new ManagementObjectCollection(WmiData.Run(Query?.QueryString ?? ""));

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }

        public IEnumerator<ManagementObject> GetEnumerator() => objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ManagementObject
    {
        internal ManagementObject(PropertyDataCollection properties) { Properties = properties; }

        public PropertyDataCollection Properties { get; }

        /// <summary>Throws like the indexer when the object has no such property.</summary>
        public object GetPropertyValue(string propertyName) => Properties[propertyName].Value;
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }

        public string Name { get; }

        /// <summary>Typed as in WMI: string, bool, byte, ushort, uint, ulong, ..., byte[] or null.</summary>
        public object Value { get; }
    }

    /// <summary>The properties of one object, in file order. Names are matched ignoring case.</summary>
    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> properties;

        internal PropertyDataCollection(List<PropertyData> properties) { this.properties = properties; }

        public PropertyData this[string propertyName] =>
            Find(propertyName) ?? throw new ArgumentException("Not found: the object has no property " + propertyName, nameof(propertyName));

        internal PropertyData Find(string name) =>
            properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public IEnumerator<PropertyData> GetEnumerator() => properties.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Reads the data file and answers queries. The file is one JSON object:
    ///   "classes": class name → list of objects; each object maps property name → value, where a
    ///     JSON string is a string, true/false a boolean, null a null, and anything else a two-item
    ///     array [cimType, value] with cimType one of uint8 sint8 uint16 sint16 uint32 sint32
    ///     uint64 sint64 real32 real64 uint8[] (the last as a list of numbers or a base64 string).
    ///   "associations": list of {"assoc": class, "antecedent": [class, DeviceID],
    ///     "dependent": [class, DeviceID]}; ASSOCIATORS OF either end returns the other end.
    /// </summary>
    internal static class WmiData
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;

        private static readonly Regex SelectPattern =
            new Regex(@"^\s*select\s+\*\s+from\s+(\w+)(?:\s+where\s+(\w+)\s*=\s*(.*?))?\s*$", Options);

        private static readonly Regex AssociatorsPattern =
            new Regex(@"^\s*associators\s+of\s*\{\s*(\w+)\.\w+\s*=\s*'(.*)'\s*\}\s*where\s+assocclass\s*=\s*(\w+)\s*$", Options);

        internal static string DataFile()
        {
            string named = Environment.GetEnvironmentVariable("WMI_DATA_FILE");
            if (!string.IsNullOrEmpty(named))
                return Path.GetFullPath(named);

            string location = typeof(WmiData).Assembly.Location;
            if (!string.IsNullOrEmpty(location))
            {
                string nextToAssembly = Path.Combine(Path.GetDirectoryName(location), "wmi.json");
                if (File.Exists(nextToAssembly))
                    return nextToAssembly;
            }
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi.json");
        }

        internal static List<ManagementObject> Run(string query)
        {
            string file = DataFile();
            if (!File.Exists(file))
                throw new FileNotFoundException("WMI stand-in: data file not found: " + file + " (WMI_DATA_FILE can name another)", file);
            JObject data = JObject.Parse(File.ReadAllText(file));

            Match select = SelectPattern.Match(query);
            if (select.Success)
            {
                List<ManagementObject> objects = Objects(data, select.Groups[1].Value);
                if (!select.Groups[2].Success)
                    return objects;
                string property = select.Groups[2].Value, wanted = Unquote(select.Groups[3].Value);
                return objects.Where(o => string.Equals(Text(o.Properties.Find(property)?.Value), wanted, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            Match associators = AssociatorsPattern.Match(query);
            if (associators.Success)
            {
                string className = associators.Groups[1].Value, id = associators.Groups[2].Value, assoc = associators.Groups[3].Value;
                var found = new List<ManagementObject>();
                foreach (JObject link in (data["associations"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    if (!string.Equals((string)link["assoc"], assoc, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var antecedent = (JArray)link["antecedent"];
                    var dependent = (JArray)link["dependent"];
                    JArray other = IsEnd(antecedent, className, id) ? dependent : IsEnd(dependent, className, id) ? antecedent : null;
                    ManagementObject target = other == null ? null
                        : Objects(data, (string)other[0]).FirstOrDefault(o => Text(o.Properties.Find("DeviceID")?.Value) == (string)other[1]);
                    if (target != null)
                        found.Add(target);
                }
                return found;
            }

            throw new ArgumentException("WMI stand-in: query not understood: " + query, nameof(query));
        }

        // The id is taken as written; a WQL-escaped id (\\ for \) matches too.
        private static bool IsEnd(JArray end, string className, string id) =>
            string.Equals((string)end[0], className, StringComparison.OrdinalIgnoreCase)
            && ((string)end[1] == id || (string)end[1] == id.Replace(@"\\", @"\"));

        private static List<ManagementObject> Objects(JObject data, string className)
        {
            JProperty cls = (data["classes"] as JObject)?.Properties()
                .FirstOrDefault(p => string.Equals(p.Name, className, StringComparison.OrdinalIgnoreCase));
            if (!(cls?.Value is JArray list))
                return new List<ManagementObject>();
            return list.OfType<JObject>()
                .Select(o => new ManagementObject(new PropertyDataCollection(
                    o.Properties().Select(p => new PropertyData(p.Name, Value(p.Value, cls.Name + "." + p.Name))).ToList())))
                .ToList();
        }

        private static object Value(JToken token, string where)
        {
            switch (token.Type)
            {
                case JTokenType.Null: return null;
                case JTokenType.String: return (string)token;
                case JTokenType.Boolean: return (bool)token;
            }
            if (token is JArray pair && pair.Count == 2 && pair[0].Type == JTokenType.String)
            {
                JToken v = pair[1];
                if (v.Type == JTokenType.Null)
                    return null;
                switch ((string)pair[0])
                {
                    case "string": return (string)v;
                    case "boolean": return (bool)v;
                    case "uint8": return (byte)v;
                    case "sint8": return (sbyte)v;
                    case "uint16": return (ushort)v;
                    case "sint16": return (short)v;
                    case "uint32": return (uint)v;
                    case "sint32": return (int)v;
                    case "uint64": return (ulong)v;
                    case "sint64": return (long)v;
                    case "real32": return (float)v;
                    case "real64": return (double)v;
                    case "uint8[]": return v.Type == JTokenType.String ? Convert.FromBase64String((string)v) : v.Select(b => (byte)b).ToArray();
                }
            }
            throw new FormatException("WMI stand-in: " + where + " must be a string, true/false, null or [cimType, value], e.g. [\"uint32\", 3]; got " + token.ToString(Newtonsoft.Json.Formatting.None));
        }

        private static string Unquote(string s) =>
            s.Length >= 2 && (s[0] == '\'' || s[0] == '"') && s[s.Length - 1] == s[0] ? s.Substring(1, s.Length - 2) : s;

        private static string Text(object value) => value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
