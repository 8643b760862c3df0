// Stand-in for System.Management under Mono, whose own one implements nothing: the WMI service of a
// Windows host, answered from an XML repository (the folder in WMI_REPOSITORY, one file a namespace,
// one element an instance) with the members that WMIService calls. Real WQL evaluation of
// SELECT ... FROM ... [WHERE ...]; StartService and StopService change a Win32_Service instance in
// memory for the rest of the process.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Default,
        Anonymous,
        Identify,
        Impersonate,
        Delegate
    }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; private set; }
    }

    public class ManagementScope
    {
        // one repository file a namespace, loaded once a process, so that method calls stay in effect
        internal static readonly Dictionary<string, XDocument> s_namespaces = new Dictionary<string, XDocument>();
        private readonly string m_path;
        private XDocument m_namespace;

        public ManagementScope() : this(@"\\.\root\cimv2", null) { }

        /// <summary>
        /// The options are not used here, so Username and Password play no part; System.Management
        /// uses them to authenticate the connection to a remote host.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
            m_path = path;
        }

        public bool IsConnected
        {
            get { return m_namespace != null; }
        }

        /// <summary>"\\host\root\ccm\Policy\Machine" is ccm/Policy/Machine.xml; the host is not looked at.</summary>
        public void Connect()
        {
            int i = m_path.IndexOf(@"\root\", StringComparison.OrdinalIgnoreCase);
            string file = i < 0 ? "" : Path.Combine(Environment.GetEnvironmentVariable("WMI_REPOSITORY") ?? "",
                m_path.Substring(i + 6).Replace('\\', '/') + ".xml");
            lock (s_namespaces)
            {
                if (!s_namespaces.TryGetValue(file, out m_namespace))
                {
                    if (!File.Exists(file))
                        throw new ManagementException("Invalid namespace");
                    m_namespace = s_namespaces[file] = XDocument.Load(file);
                }
            }
        }

        internal IEnumerable<XElement> instances(string className)
        {
            if (!IsConnected)
                Connect();
            return m_namespace.Root.Elements().Where(e => e.Name.LocalName.Equals(className, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class ManagementObjectSearcher
    {
        private static readonly Regex s_token = new Regex(@"\G\s*(""(?:[^""\\]|\\.)*""|<>|[=(),*]|[^\s=(),*<>""]+)");
        private static readonly Regex s_query = new Regex(@"^SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+))?$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private readonly ManagementScope m_scope;
        private readonly ObjectQuery m_query;
        private List<string> m_tokens;
        private int m_next;

        public ManagementObjectSearcher() : this(new ManagementScope(), new ObjectQuery("")) { }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            m_scope = scope;
            m_query = query;
        }

        /// <summary>
        /// Returns a List of ManagementObject, where System.Management's Get returns a
        /// ManagementObjectCollection.
        /// </summary>
        public List<ManagementObject> Get()
        {
            Match m = s_query.Match(m_query.QueryString.Trim());
            if (!m.Success)
                throw new ManagementException("Invalid query");
            string[] selected = m.Groups[1].Value.Trim() == "*" ? null
                : m.Groups[1].Value.Split(',').Select(p => p.Trim()).ToArray();
            Func<XElement, bool> where = e => true;
            if (m.Groups[3].Success)
            {
                MatchCollection tokens = s_token.Matches(m.Groups[3].Value);
                Match last = tokens.Count > 0 ? tokens[tokens.Count - 1] : null;
                if (m.Groups[3].Value.Substring(last == null ? 0 : last.Index + last.Length).Trim() != "")
                    throw new ManagementException("Invalid query");
                m_tokens = tokens.Cast<Match>().Select(t => t.Groups[1].Value).ToList();
                m_next = 0;
                where = parseOr();
                if (m_next != m_tokens.Count)
                    throw new ManagementException("Invalid query");
            }
            lock (ManagementScope.s_namespaces)
            {
                return m_scope.instances(m.Groups[2].Value).Where(where).Select(e => new ManagementObject(e, selected)).ToList();
            }
        }

        private string token()
        {
            if (m_next >= m_tokens.Count)
                throw new ManagementException("Invalid query");
            return m_tokens[m_next++];
        }

        private bool nextIs(string keyword)
        {
            if (m_next < m_tokens.Count && m_tokens[m_next].Equals(keyword, StringComparison.OrdinalIgnoreCase))
            {
                m_next++;
                return true;
            }
            return false;
        }

        private Func<XElement, bool> parseOr()
        {
            Func<XElement, bool> left = parseAnd();
            while (nextIs("OR"))
            {
                Func<XElement, bool> l = left, r = parseAnd();
                left = e => l(e) || r(e);
            }
            return left;
        }

        private Func<XElement, bool> parseAnd()
        {
            Func<XElement, bool> left = parseComparison();
            while (nextIs("AND"))
            {
                Func<XElement, bool> l = left, r = parseComparison();
                left = e => l(e) && r(e);
            }
            return left;
        }

        /// <summary>( expression ) or property = / &lt;&gt; literal; a null property matches nothing</summary>
        private Func<XElement, bool> parseComparison()
        {
            if (nextIs("("))
            {
                Func<XElement, bool> inner = parseOr();
                if (token() != ")")
                    throw new ManagementException("Invalid query");
                return inner;
            }
            string property = token(), op = token(), literal = token();
            // Only = and <> are accepted, joined by AND, OR and parentheses; WQL in
            // System.Management also has !=, <, >, <=, >=, LIKE and IS NULL, which this stub
            // rejects as "Invalid query".
            if ((op != "=" && op != "<>") || !Regex.IsMatch(property, @"^\w+$"))
                throw new ManagementException("Invalid query");
            if (literal.StartsWith("\""))
                literal = Regex.Replace(literal.Substring(1, literal.Length - 2), @"\\(.)", "$1");
            return e =>
            {
                string value = ManagementBaseObject.value(e, property) as string;
                decimal a, b;
                bool equal = (Decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out a)
                    && Decimal.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out b)) ? a == b
                    : String.Equals(value, literal, StringComparison.OrdinalIgnoreCase);
                return value != null && equal == (op == "=");
            };
        }
    }

    public class ManagementBaseObject
    {
        protected readonly XElement m_instance;
        private readonly string[] m_selected;

        internal ManagementBaseObject(XElement instance, string[] selected)
        {
            m_instance = instance;
            m_selected = selected;
        }

        /// <summary>Not found for a property that was not selected or that the class does not have.</summary>
        public object this[string propertyName]
        {
            get
            {
                lock (ManagementScope.s_namespaces)
                {
                    IEnumerable<XElement> classInstances = m_instance.Parent == null ? new[] { m_instance } : m_instance.Parent.Elements(m_instance.Name);
                    if ((m_selected != null && !m_selected.Contains(propertyName, StringComparer.OrdinalIgnoreCase))
                        || !classInstances.Any(e => value(e, propertyName) != null))
                        throw new ManagementException("Not found");
                    return value(m_instance, propertyName);
                }
            }
        }

        /// <summary>a scalar property is an attribute, an array property repeated child elements</summary>
        internal static object value(XElement instance, string propertyName)
        {
            XAttribute attribute = instance.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(propertyName, StringComparison.OrdinalIgnoreCase));
            if (attribute != null)
                return attribute.Value;
            string[] items = instance.Elements().Where(e => e.Name.LocalName.Equals(propertyName, StringComparison.OrdinalIgnoreCase)).Select(e => e.Value).ToArray();
            return items.Length > 0 ? items : null;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(XElement instance, string[] selected) : base(instance, selected) { }

        /// <summary>StartService and StopService of Win32_Service, with its return codes in ReturnValue.</summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            if (!m_instance.Name.LocalName.Equals("Win32_Service", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Not supported");
            int returnValue;
            lock (ManagementScope.s_namespaces)
            {
                string state = (string)value(m_instance, "State");
                if (methodName == "StartService")
                    returnValue = "Disabled".Equals(value(m_instance, "StartMode")) ? 14 : state == "Running" ? 10 : 0;
                else if (methodName == "StopService")
                    returnValue = state == "Stopped" ? 5 : 0;
                else
                    throw new ManagementException("Method not found");
                if (returnValue == 0)
                {
                    m_instance.SetAttributeValue("State", methodName == "StartService" ? "Running" : "Stopped");
                    m_instance.SetAttributeValue("Started", methodName == "StartService" ? "True" : "False");
                }
            }
            // ReturnValue is stored as an attribute, so the indexer reads it back as a string such
            // as "10", where System.Management gives a uint.
            return new ManagementBaseObject(new XElement("__PARAMETERS", new XAttribute("ReturnValue", returnValue)), null);
        }
    }
}
