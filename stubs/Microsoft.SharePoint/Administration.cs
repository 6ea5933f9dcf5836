// Stand-in for SharePoint 2010's farm administration (Microsoft.SharePoint.Administration): not
// SharePoint, only the types and members this project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public class SPPersistedObject
    {
        /// <summary>
        /// Each object gets a fresh Guid, so ids change from run to run; SharePoint's persisted
        /// objects keep the id stored in the configuration database.
        /// </summary>
        public SPPersistedObject() { Id = Guid.NewGuid(); Properties = new Hashtable(); }

        public Guid Id { get; private set; }
        public Hashtable Properties { get; private set; }
        /// <summary>
        /// Does nothing here; SharePoint's Update writes the object to the configuration database.
        /// </summary>
        public virtual void Update() { }
    }

    /// <summary>
    /// The farm. Its property bag is kept in the file named by the appSetting FarmPropertiesFile
    /// (relative to the application's folder), loaded on first use and saved by Update; without
    /// that setting it lives in memory only.
    /// </summary>
    public class SPFarm : SPPersistedObject
    {
        private static readonly Lazy<SPFarm> LocalFarm = new Lazy<SPFarm>(Load);

        public static SPFarm Local { get { return LocalFarm.Value; } }

        /// <summary>
        /// Each call gives a new, empty collection, so GetValue&lt;T&gt; gives null; SharePoint's
        /// lists the farm's services.
        /// </summary>
        public SPServiceCollection Services { get { return new SPServiceCollection(); } }

        private static string PropertiesFile
        {
            get
            {
                string setting = ConfigurationManager.AppSettings["FarmPropertiesFile"];
                return string.IsNullOrEmpty(setting) ? null : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, setting);
            }
        }

        private static SPFarm Load()
        {
            SPFarm farm = new SPFarm();
            string file = PropertiesFile;
            if (file != null && File.Exists(file))
                foreach (XElement property in XElement.Load(file).Elements("Property"))
                    farm.Properties[(string)property.Attribute("Key")] = (string)property.Attribute("Value");
            return farm;
        }

        public override void Update()
        {
            string file = PropertiesFile;
            if (file == null) return;
            XElement root = new XElement("Properties");
            foreach (DictionaryEntry entry in Properties)
                root.Add(new XElement("Property", new XAttribute("Key", entry.Key), new XAttribute("Value", Convert.ToString(entry.Value, CultureInfo.InvariantCulture))));
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            root.Save(file);
        }
    }

    public class SPServer : SPPersistedObject
    {
        private static readonly SPServer LocalServer = new SPServer(Environment.MachineName);

        internal SPServer(string address) { Address = address; }

        public static SPServer Local { get { return LocalServer; } }
        public string Address { get; private set; }
    }

    public class SPService : SPPersistedObject
    {
    }

    public class SPServiceCollection : List<SPService>
    {
        public T GetValue<T>() where T : SPService { return (T)Find(s => s is T); }
    }

    public class SPWebService : SPService
    {
        /// <summary>
        /// Empty here, so no web.config changes; SharePoint's applies its web applications' pending
        /// modifications to their web.config files.
        /// </summary>
        public void ApplyWebConfigModifications() { }
    }

    public class SPWebConfigModification
    {
        public enum SPWebConfigModificationType { EnsureChildNode = 0, EnsureAttribute = 1, EnsureSection = 2 }

        public string Name { get; set; }
        public string Path { get; set; }
        public string Value { get; set; }
        public string Owner { get; set; }
        public uint Sequence { get; set; }
        public SPWebConfigModificationType Type { get; set; }
    }

    public class SPOutboundMailServiceInstance
    {
        /// <summary>The outbound SMTP server: the host of the application's system.net/mailSettings/smtp.</summary>
        public SPServer Server { get { return new SPServer(SPOutboundMail.Settings.Network.Host); } }
    }

    public class SPWebApplication : SPPersistedObject
    {
        public SPWebApplication()
        {
            WebConfigModifications = new Collection<SPWebConfigModification>();
            Sites = new List<SPSite>();
            OutboundMailSenderAddress = SPOutboundMail.Settings.From;
            OutboundMailCodePage = 65001;
        }

        public Collection<SPWebConfigModification> WebConfigModifications { get; private set; }
        public List<SPSite> Sites { get; private set; }
        public SPOutboundMailServiceInstance OutboundMailServiceInstance { get { return new SPOutboundMailServiceInstance(); } }
        public string OutboundMailSenderAddress { get; set; }
        public int OutboundMailCodePage { get; set; }
    }

    /// <summary>One web application a site collection, made when first asked for.</summary>
    internal class SPWebApplicationCollection
    {
        private readonly Dictionary<Guid, SPWebApplication> _apps = new Dictionary<Guid, SPWebApplication>();

        internal SPWebApplication GetOrAdd(Guid siteId)
        {
            lock (_apps)
            {
                SPWebApplication app;
                if (!_apps.TryGetValue(siteId, out app)) _apps[siteId] = app = new SPWebApplication();
                return app;
            }
        }
    }

    public class SPAdministrationWebApplication : SPWebApplication
    {
        private static readonly SPAdministrationWebApplication LocalApp = new SPAdministrationWebApplication();

        /// <summary>Central Administration: one site collection on the farm's own port, as SharePoint sets it up.</summary>
        private SPAdministrationWebApplication()
        {
            Sites.Add(SPSite.Create("http://" + Environment.MachineName.ToLowerInvariant() + ":2010", "Central Administration"));
        }

        public static SPAdministrationWebApplication Local { get { return LocalApp; } }
    }

    public enum TraceSeverity { None = 0, Unexpected = 10, Monitorable = 15, High = 20, Medium = 50, Verbose = 100, VerboseEx = 200 }

    public enum EventSeverity { None = 0, ErrorCritical = 1, Error = 2, Warning = 3, Information = 4, Verbose = 5 }

    public class SPDiagnosticsCategory
    {
        public SPDiagnosticsCategory(string name, TraceSeverity traceDefault, EventSeverity eventDefault, uint messageId, uint categoryId)
        {
            // Only the name is kept, unlike SharePoint's category, which keeps its default
            // severities and ids.
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class SPDiagnosticsArea
    {
        public SPDiagnosticsArea(string name, IEnumerable<SPDiagnosticsCategory> categories)
        {
            Name = name;
            Categories = new SPDiagnosticsCategoryCollection(categories);
        }

        public string Name { get; private set; }
        public SPDiagnosticsCategoryCollection Categories { get; private set; }
    }

    public class SPDiagnosticsCategoryCollection : List<SPDiagnosticsCategory>
    {
        public SPDiagnosticsCategoryCollection(IEnumerable<SPDiagnosticsCategory> categories) : base(categories) { }
        public SPDiagnosticsCategory this[string name] { get { return Find(c => c.Name == name); } }
    }

    public class SPDiagnosticsAreaCollection : List<SPDiagnosticsArea>
    {
        public SPDiagnosticsAreaCollection(IEnumerable<SPDiagnosticsArea> areas) : base(areas) { }
        public SPDiagnosticsArea this[string name] { get { return Find(a => a.Name == name); } }
    }

    /// <summary>Writes trace lines to standard error, in place of the farm's ULS log.</summary>
    public class SPDiagnosticsServiceBase : SPService
    {
        private SPDiagnosticsAreaCollection _areas;

        protected SPDiagnosticsServiceBase(string name, SPFarm farm) { }

        protected virtual IEnumerable<SPDiagnosticsArea> ProvideAreas() { return new SPDiagnosticsArea[0]; }

        public SPDiagnosticsAreaCollection Areas { get { return _areas ?? (_areas = new SPDiagnosticsAreaCollection(ProvideAreas())); } }

        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
        {
            // Prints every line whatever its severity and drops the id; SharePoint's writes to the
            // ULS log only what the category's level lets through.
            Console.Error.WriteLine("{0} {1}: {2}", severity, category == null ? "" : category.Name, data == null || data.Length == 0 ? output : string.Format(output, data));
        }
    }
}
