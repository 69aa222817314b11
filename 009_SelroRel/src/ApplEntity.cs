using BRIVANIX;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;

namespace SelroRel
{
    /// <summary>
    /// An application in its three realms: Outline (table Application, child of its business
    /// unit), Realization = version (table ApplicationVersion, originated from the Outline) and
    /// Deployment (table DeployedApplication, originated from a version and child of its service
    /// domain). The services of the same realm are its children. Versions and deployments take
    /// name, owner and administrators from their Outline application.
    /// </summary>
    public class ApplEntity : ComponentEntity, IComparable
    {
        #region add-on (portfolio) properties
        private static XmlSchema c_addOnPropertiesSchema;
        private static Dictionary<string, string> c_mergeProperties = new Dictionary<string, string>();
        private static List<string> c_addOnPropNamesPurged = new List<string>();
        private static List<string> c_addOnPropHeadersPurged = new List<string>();
        private const string c_addOnRoot = "Application";

        public static XmlSchema AddOnPropertiesSchema { get { return c_addOnPropertiesSchema; } }
        public static bool HasAddOnProperties { get { return c_addOnPropertiesSchema != null && c_addOnPropNamesPurged.Count > 0; } }
        public static bool DisplayAddOnProperties { get; set; }
        /// <summary>
        /// Spreadsheet column (element) names of the add-on properties, without the columns merged
        /// into name, business unit and description; AddOnPropHeadersPurged holds their titles in
        /// the same order.
        /// </summary>
        public static List<string> AddOnPropNamesPurged { get { return c_addOnPropNamesPurged; } }
        public static List<string> AddOnPropHeadersPurged { get { return c_addOnPropHeadersPurged; } }
        /// <summary>
        /// ArchiMate property names, index-matched with ArchiProperties.
        /// </summary>
        public static List<string> ArchiPropertiesNames { get { return c_addOnPropHeadersPurged; } }
        /// <summary>
        /// "soascape:Name", "soascape:BusinessUnit" and "soascape:Description" mapped to the
        /// spreadsheet column names; a key the schema does not define is missing.
        /// </summary>
        public static Dictionary<string, string> MergeProperties { get { return c_mergeProperties; } }

        public static void InitializeAddOnProperties()
        {
            c_addOnPropertiesSchema = null;
            c_mergeProperties = new Dictionary<string, string>();
            c_addOnPropNamesPurged = new List<string>();
            c_addOnPropHeadersPurged = new List<string>();
        }

        /// <summary>
        /// Takes the property columns and the merge fields from an enriched schema. The state is
        /// replaced only when the schema yields properties.
        /// </summary>
        public static bool ProcessPropertySchema(XmlSchema schema)
        {
            if (schema == null) return false;
            Dictionary<string, string> properties = new Dictionary<string, string>();
            Dictionary<string, string> merge = new Dictionary<string, string>();
            ExcelReconciler.ExtractPropertyInfoFromSchema(schema, properties, merge);
            if (properties.Count == 0) return false;

            c_addOnPropertiesSchema = schema;
            c_mergeProperties = merge;
            c_addOnPropNamesPurged = new List<string>();
            c_addOnPropHeadersPurged = new List<string>();
            foreach (KeyValuePair<string, string> prop in properties) {
                if (merge.ContainsValue(prop.Key)) continue;
                c_addOnPropNamesPurged.Add(prop.Key);
                c_addOnPropHeadersPurged.Add(prop.Value);
            }
            return true;
        }

        /// <summary>
        /// The schema text as stored in Housekeeping.portfolioSchema; empty means no add-on
        /// properties.
        /// </summary>
        public static bool ProcessPropertySchema(string schemaString)
        {
            if (string.IsNullOrWhiteSpace(schemaString)) return false;
            try {
                // the text saved by Housekeeping starts with a byte-order mark
                return ProcessPropertySchema(ExcelReconciler.LoadXMLSchema(schemaString.TrimStart('\uFEFF')));
            }
            catch (Exception ex) {
                OutputLog.PROCESS_EXCEPTION("--Error reading the portfolio (add-on properties) schema", ex, false);
                return false;
            }
        }

        public bool SetAddOnPropertiesXml(XmlDocument doc) { return RewriteXmlString(doc); }

        /// <summary>
        /// Writes every add-on property into the xml, with the current values (also those changed
        /// through ReplaceAddonPropertyValue), adding an empty element for each one missing.
        /// </summary>
        public void EnsureAddOnProperties()
        {
            try {
                string[] values = m_addOnPropertiesArray ?? addOnPropertiesArray();
                XmlDocument doc = new XmlDocument();
                if (!string.IsNullOrWhiteSpace(e_xml)) doc.LoadXml(e_xml);
                if (doc.DocumentElement == null) doc.AppendChild(doc.CreateElement(c_addOnRoot));

                for (int i = 0; i < c_addOnPropNamesPurged.Count; i++) {
                    string name = c_addOnPropNamesPurged[i];
                    XmlNode node = null;
                    foreach (XmlNode n in doc.DocumentElement.ChildNodes)
                        if (n.NodeType == XmlNodeType.Element && (n.LocalName == name || n.Name == name)) { node = n; break; }
                    if (node == null) node = doc.DocumentElement.AppendChild(doc.CreateElement(name));
                    if (values != null && i < values.Length) node.InnerText = values[i] ?? "";
                }
                RewriteXmlString(doc);
            }
            catch (Exception ex) {
                PROCESS_EXCEPTION("Internal Error in ApplEntity.EnsureAddOnProperties, Application: " + Name, ex);
            }
        }
        #endregion

        private List<AdministratorEntity> m_administrators = new List<AdministratorEntity>();
        private List<PolicyKey> m_policyKeys = new List<PolicyKey>();
        private List<ConnectorEntity> m_connectors = new List<ConnectorEntity>();
        private List<LinkEntity> m_consumes = new List<LinkEntity>();     // design-time (Realization) or runtime (Deployment) uses
        private CompositeApplEntity m_composite;
        private HostEntity m_host;
        private string m_hostAddress = "";
        private string m_hostReference = "";
        private List<Tuple<string, string, string>> m_ignoredConsumes = new List<Tuple<string, string, string>>();

        private const string c_ignoredConsumesKey = "ignoredConsumes";
        private const string c_ignoredConsumeKey = "consume";

        public ApplEntity(Realm realm) { m_realm = realm; }
        /// <summary>
        /// The name of an Outline application, the alias of a deployment.
        /// </summary>
        public ApplEntity(Realm realm, string name)
        {
            m_realm = realm;
            m_alias = name;
            if (realm != Realm.Realization) e_name = name;
        }

        #region realms
        public ApplEntity OriginAppl { get { return (ApplEntity)m_origin; } }
        public new List<ApplEntity> Originated { get { return m_originated.Cast<ApplEntity>().ToList(); } }
        /// <summary>
        /// The Outline application, whatever the realm.
        /// </summary>
        public override ApplEntity Application {
            get {
                switch (m_realm) {
                    case Realm.Realization: return OriginAppl;
                    case Realm.Deployment: return OriginAppl.OriginAppl;
                }
                return this;
            }
        }
        public override List<ApplEntity> Applications { get { return new List<ApplEntity>() { Application }; } }
        public CompositeApplEntity Composite { get { return m_realm == Realm.Outline ? m_composite : Application.Composite; } }

        public void AddApplicationVersion(ApplEntity applVersion)
        {
            if (m_realm != Realm.Outline || applVersion.EntityRealm != Realm.Realization)
                throw new Exception("Adding application version from the wrong realm: " + applVersion.EntityRealm.ToString() + " to " + m_realm.ToString());
            AddOriginated(applVersion);
            applVersion.BusinessUnit = BusinessUnit;
        }

        public void AddDeployedApplication(ApplEntity deployedAppl)
        {
            if (m_realm != Realm.Realization || deployedAppl.EntityRealm != Realm.Deployment)
                throw new Exception("Adding deployed application from the wrong realm: " + deployedAppl.EntityRealm.ToString() + " to " + m_realm.ToString());
            AddOriginated(deployedAppl);
            deployedAppl.BusinessUnit = BusinessUnit;
        }

        /// <summary>
        /// The deployments of this application (all its versions for an Outline) in the domain.
        /// </summary>
        public List<ApplEntity> DeployedInDomain(ServiceDomainEntity dom)
        {
            switch (m_realm) {
                case Realm.Outline:
                    List<ApplEntity> deployed = new List<ApplEntity>();
                    foreach (ApplEntity version in Originated) deployed.AddRange(version.DeployedInDomain(dom));
                    return deployed;
                case Realm.Realization:
                    return Originated.FindAll(d => d.ServiceDomain == dom);
                default:
                    return ServiceDomain == dom ? new List<ApplEntity>() { this } : new List<ApplEntity>();
            }
        }
        public override bool IsDeployedInDomain(ServiceDomainEntity dom) { return DeployedInDomain(dom).Count > 0; }
        #endregion

        #region ownership
        /// <summary>
        /// Set by the business unit on the Outline application and handed down to its versions
        /// and deployments.
        /// </summary>
        public new BusinessUnitEntity BusinessUnit {
            get { return base.BusinessUnit; }
            internal set {
                base.BusinessUnit = value;
                foreach (ApplEntity originated in Originated) originated.BusinessUnit = value;
            }
        }
        public override AgentEntity BusinessOwner { get { return BusinessUnit; } }
        public override OrgEntity Organization { get { return BusinessUnit?.Organization; } }
        public override ServiceDomainEntity ServiceDomain { get { return m_serviceDomain; } }
        public override bool IsExternal { get { return BusinessUnit.IsExternal; } }
        public override bool Generic {
            get { return m_realm == Realm.Outline ? base.Generic : Application.Generic; }
            set { base.Generic = value; }
        }
        public override bool Infrastructure {
            get { return m_realm == Realm.Outline ? base.Infrastructure : Application.Infrastructure; }
            set { base.Infrastructure = value; }
        }
        public bool IsApplicationGroup { get { return Generic; } }

        /// <summary>
        /// Moves the application to another business unit without touching its composite.
        /// </summary>
        public void MoveToDirect(BusinessUnitEntity newOwner)
        {
            if (m_realm != Realm.Outline) { Application.MoveToDirect(newOwner); return; }
            if (newOwner == BusinessUnit) return;
            newOwner.AddApplication(this);
        }

        public bool AttachToComposite(CompositeApplEntity composite)
        {
            if (m_realm != Realm.Outline) return Application.AttachToComposite(composite);
            if (m_composite == composite) return true;
            try {
                if (m_composite != null) DettachFromComposite();
                composite.Attach(this);
                m_composite = composite;
                return true;
            }
            catch (Exception ex) {
                PROCESS_ERROR("Cannot attach " + VerboseName + " to the composite " + composite.Name + ": " + ex.Message);
                return false;
            }
        }

        public void DettachFromComposite()
        {
            if (m_realm != Realm.Outline) { Application.DettachFromComposite(); return; }
            if (m_composite == null) return;
            m_composite.Dettach(this);
            m_composite = null;
        }

        public List<AdministratorEntity> Administrators { get { return m_realm == Realm.Outline ? m_administrators : Application.Administrators; } }
        public void AddAdminstrator(AdministratorEntity admin)
        {
            if (!m_administrators.Contains(admin)) m_administrators.Add(admin);
        }
        public void RemoveAdminstrator(AdministratorEntity admin) { m_administrators.Remove(admin); }
        public void RemoveAllAdmins() { m_administrators.Clear(); }

        public override List<AdministratorEntity> GetOwnContacts() { return Administrators.ToList(); }
        public override string GetOwnContactsInfo() { return "the application " + VerboseName; }
        public override List<AdministratorEntity> GetConsumersContacts()
        {
            List<AdministratorEntity> admins = new List<AdministratorEntity>();
            foreach (ApplEntity cons in ConsumedByApplications) admins.AddRange(cons.Administrators);
            return admins.Distinct().ToList();
        }
        public override string GetConsumersContactsInfo() { return "applications that consume services of the application: " + VerboseName; }

        public void AddPolicyKey(PolicyKey key)
        {
            if (!m_policyKeys.Contains(key)) m_policyKeys.Add(key);
        }
        public void RemovePolicyKey(PolicyKey key) { m_policyKeys.Remove(key); }

        /// <summary>
        /// What an access policy matches a deployment against: the IP addresses of its host, and
        /// the access restrictions (policy keys) of the deployment and of its application.
        /// </summary>
        public UseMatchProps ApiUseArguments {
            get {
                UseMatchProps args = new UseMatchProps();
                if (Host != null) args.IpAddresses.AddRange(Host.IpAddresses.ConvertAll(a => a.Address));
                List<PolicyKey> keys = m_policyKeys.ToList();
                if (m_realm != Realm.Outline) keys.AddRange(Application.m_policyKeys);
                foreach (PolicyKey key in keys.Distinct()) {
                    switch (key.Kind) {
                        case ApiUseInfo.RestrictionType.Ip: args.IpAddresses.Add(key.Identification); break;
                        case ApiUseInfo.RestrictionType.IpRange: args.IpRanges.Add(key.Identification); break;
                        case ApiUseInfo.RestrictionType.Certificate: args.Certificates.Add(key.Identification); break;
                        default: args.OtherKeys.Add(key); break;
                    }
                }
                return args;
            }
        }
        #endregion

        #region services
        public void AddService(ServiceEntity service)
        {
            if (service.EntityRealm != m_realm)
                throw new Exception("Adding service from the wrong realm: " + service.EntityRealm.ToString() + " to the application realm " + m_realm.ToString());
            AddChild(service);
        }

        /// <summary>
        /// Own services, in the application's realm.
        /// </summary>
        public override List<ServiceEntity> Services { get { return m_children.Cast<ServiceEntity>().ToList(); } }
        public override bool HasServices { get { return m_children.Count > 0; } }
        public override List<ServiceEntity> ServiceVersions {
            get {
                switch (m_realm) {
                    case Realm.Outline:
                        List<ServiceEntity> versions = new List<ServiceEntity>();
                        foreach (ApplEntity version in Originated) versions.AddRange(version.Services);
                        return versions;
                    case Realm.Realization:
                        return Services;
                    default:
                        return Services.ConvertAll(s => s.OriginService);
                }
            }
        }
        public override List<ServiceEntity> DeployedServices {
            get {
                if (m_realm == Realm.Deployment) return Services;
                List<ServiceEntity> deployed = new List<ServiceEntity>();
                foreach (ApplEntity originated in Originated) deployed.AddRange(originated.DeployedServices);
                return deployed;
            }
        }
        public override List<ServiceEntity> ServicesInDomain(ServiceDomainEntity dom)
        {
            List<ServiceEntity> services = new List<ServiceEntity>();
            foreach (ApplEntity deployed in DeployedInDomain(dom)) services.AddRange(deployed.Services);
            return services;
        }
        public override List<LinkEntity> ConsumedBy {
            get {
                List<LinkEntity> links = new List<LinkEntity>();
                foreach (ServiceEntity service in Services) links.AddRange(service.ConsumedBy);
                return links;
            }
        }
        public override List<ApplEntity> ConsumedByApplications {
            get {
                List<ApplEntity> consumers = new List<ApplEntity>();
                foreach (ServiceEntity service in Services) consumers.AddRange(service.ConsumedByApplications);
                return consumers.Distinct().ToList();
            }
        }

        /// <summary>
        /// Moves an Outline service of this application, with its version and deployments, to
        /// the target application, its version and the deployments the caller paired up.
        /// </summary>
        public bool MoveService(ServiceEntity service, ApplEntity target, ApplEntity targetVersion, Dictionary<ServiceEntity, ApplEntity> depServiceToTargetAppl, out string errText)
        {
            errText = "";
            if (m_realm != Realm.Outline || target.EntityRealm != Realm.Outline || service.Parent != this) {
                errText = "Internal error: the service " + service.Name + " cannot be moved from " + VerboseName + " to " + target.VerboseName;
                return false;
            }
            ServiceEntity srvVersion = service.ServiceVersions.Count > 0 ? service.ServiceVersions[0] : null;
            if (srvVersion != null && targetVersion == null) {
                errText = "No version of " + target.VerboseName + " to move the service version " + srvVersion.NameAndVersion + " to";
                return false;
            }
            try {
                RemoveChild(service);
                target.AddService(service);
                if (srvVersion != null) {
                    srvVersion.Parent.RemoveChild(srvVersion);
                    targetVersion.AddService(srvVersion);
                }
                foreach (KeyValuePair<ServiceEntity, ApplEntity> pair in depServiceToTargetAppl) {
                    pair.Key.Parent.RemoveChild(pair.Key);
                    pair.Value.AddService(pair.Key);
                }
                return true;
            }
            catch (Exception ex) {
                PROCESS_EXCEPTION("Internal Error in ApplEntity.MoveService, Service: " + service.Name, ex);
                errText = m_lastError;
                return false;
            }
        }
        #endregion

        #region consumption
        public void AddConsumedServiceVersion(LinkEntity link)
        {
            if (m_realm != Realm.Realization) throw new Exception("Adding design time use in the wrong realm: " + m_realm.ToString());
            if (!m_consumes.Contains(link)) m_consumes.Add(link);
        }
        public void AddConsumedEndpoint(LinkEntity link)
        {
            if (m_realm != Realm.Deployment) throw new Exception("Adding runtime use in the wrong realm: " + m_realm.ToString());
            if (!m_consumes.Contains(link)) m_consumes.Add(link);
        }
        public override void RemoveConsume(LinkEntity link) { m_consumes.Remove(link); }

        public override List<LinkEntity> LinksAsConsumer()
        {
            if (m_realm != Realm.Outline) return m_consumes.ToList();
            List<LinkEntity> links = new List<LinkEntity>();
            foreach (ApplEntity version in Originated) links.AddRange(version.LinksAsConsumer());
            return links;
        }
        public override List<LinkEntity> LinksAsConsumerInDomain(ServiceDomainEntity dom)
        {
            List<LinkEntity> links = new List<LinkEntity>();
            foreach (ApplEntity deployed in DeployedInDomain(dom)) links.AddRange(deployed.m_consumes);
            return links;
        }
        public bool IsConsumer { get { return LinksAsConsumer().Count > 0; } }
        public List<EndpointEntity> ConsumedEndpoints {
            get {
                if (m_realm != Realm.Deployment) return new List<EndpointEntity>();
                return m_consumes.ConvertAll(l => l.ConsumedEndpoint);
            }
        }

        /// <summary>
        /// Realization: the consumed service versions; Deployment: the consumed deployed services;
        /// Outline: the consumed (Outline) services of all its versions.
        /// </summary>
        public override List<ServiceEntity> ConsumedServices {
            get {
                if (m_realm != Realm.Outline) return m_consumes.ConvertAll(l => l.ConsumedService).Distinct().ToList();
                List<ServiceEntity> services = new List<ServiceEntity>();
                foreach (ApplEntity version in Originated) services.AddRange(version.ConsumedServices.ConvertAll(s => s.Service));
                return services.Distinct().ToList();
            }
        }
        public override List<ServiceEntity> ServicesConsumedInDomain(ServiceDomainEntity dom)
        {
            List<ServiceEntity> services = new List<ServiceEntity>();
            foreach (ApplEntity deployed in DeployedInDomain(dom)) services.AddRange(deployed.ConsumedServices);
            return services.Distinct().ToList();
        }
        public override bool IsServiceConsumerInDomain(ServiceDomainEntity dom) { return ServicesConsumedInDomain(dom).Count > 0; }
        public override bool HasDependencies() { return ConsumedServices.Count > 0 || Connectors.Count > 0; }
        public override bool HasDependencies(ServiceDomainEntity dom) { return ServicesConsumedInDomain(dom).Count > 0 || ConnectorsInDomain(dom).Count > 0; }

        /// <summary>
        /// A deployment's uses that are not to be made from the access policies, kept in its xml:
        /// Item1 the intermediary name, Item2 the id the intermediary gives the endpoint, Item3
        /// the resolution path.
        /// </summary>
        public List<Tuple<string, string, string>> GetIgnoredConsumes() { return m_ignoredConsumes; }

        /// <summary>
        /// Reads the ignored uses from the xml; with endpoints given, only those whose endpoint is
        /// among them are kept.
        /// </summary>
        public bool CheckIsIgnoringConsume(List<EndpointDB> endpoints)
        {
            m_ignoredConsumes = readIgnoredConsumes();
            if (endpoints != null)
                m_ignoredConsumes = m_ignoredConsumes.FindAll(t => findIgnoredEndpoint(endpoints, t) != null);
            return m_ignoredConsumes.Count > 0;
        }

        /// <summary>
        /// Matches the ignored uses with the endpoints: a vanished endpoint is dropped and
        /// reported, a changed resolution path is taken over. Returns true when the xml was
        /// rebuilt, i.e. needs saving.
        /// </summary>
        public bool VerifyRebuildIgnoringConsume(List<EndpointDB> endpoints, out List<string> fails)
        {
            fails = new List<string>();
            if (m_realm != Realm.Deployment) return false;
            List<Tuple<string, string, string>> current = readIgnoredConsumes();
            List<Tuple<string, string, string>> rebuilt = new List<Tuple<string, string, string>>();
            bool changed = false;
            foreach (Tuple<string, string, string> t in current) {
                EndpointDB ep = findIgnoredEndpoint(endpoints, t);
                if (ep == null) {
                    fails.Add("Ignored use by " + VerboseName + " of the endpoint " + t.Item2 + " (" + t.Item3 + ") of " + t.Item1 + ": endpoint not found, removed");
                    changed = true;
                    continue;
                }
                if (!ep.ResolutionPath.Equals(t.Item3)) changed = true;
                rebuilt.Add(new Tuple<string, string, string>(ep.Intermediary.Name, ep.IntermediaryGivenId, ep.ResolutionPath));
            }
            m_ignoredConsumes = rebuilt;
            foreach (string s in fails) OutputLog.LOG(s, OutputLog.LOG_TYPE.ERROR);
            if (!changed) return false;
            return writeIgnoredConsumes();
        }

        private static EndpointDB findIgnoredEndpoint(List<EndpointDB> endpoints, Tuple<string, string, string> t)
        {
            return endpoints.Find(e => e.Intermediary != null && e.Intermediary.Name.Equals(t.Item1, StringComparison.OrdinalIgnoreCase)
                                       && e.IntermediaryGivenId.Equals(t.Item2, StringComparison.OrdinalIgnoreCase));
        }

        private List<Tuple<string, string, string>> readIgnoredConsumes()
        {
            List<Tuple<string, string, string>> list = new List<Tuple<string, string, string>>();
            if (string.IsNullOrWhiteSpace(e_xml)) return list;
            try {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(e_xml);
                XmlNode ignored = doc.DocumentElement?.SelectSingleNode(c_ignoredConsumesKey);
                if (ignored == null) return list;
                foreach (XmlNode c in ignored.SelectNodes(c_ignoredConsumeKey))
                    list.Add(new Tuple<string, string, string>(c.Attributes["intermediary"]?.Value ?? "", c.Attributes["id"]?.Value ?? "", c.Attributes["path"]?.Value ?? ""));
            }
            catch (Exception ex) {
                PROCESS_EXCEPTION("Error reading the ignored uses of " + VerboseName, ex);
            }
            return list;
        }

        private bool writeIgnoredConsumes()
        {
            try {
                XmlDocument doc = new XmlDocument();
                if (!string.IsNullOrWhiteSpace(e_xml)) doc.LoadXml(e_xml);
                if (doc.DocumentElement == null) doc.AppendChild(doc.CreateElement("DeployedApplication"));
                XmlNode ignored = doc.DocumentElement.SelectSingleNode(c_ignoredConsumesKey);
                if (ignored == null) ignored = doc.DocumentElement.AppendChild(doc.CreateElement(c_ignoredConsumesKey));
                ignored.RemoveAll();
                foreach (Tuple<string, string, string> t in m_ignoredConsumes) {
                    XmlElement c = doc.CreateElement(c_ignoredConsumeKey);
                    c.SetAttribute("intermediary", t.Item1);
                    c.SetAttribute("id", t.Item2);
                    c.SetAttribute("path", t.Item3);
                    ignored.AppendChild(c);
                }
                return RewriteXmlString(doc);
            }
            catch (Exception ex) {
                PROCESS_EXCEPTION("Error writing the ignored uses of " + VerboseName, ex);
                return false;
            }
        }
        #endregion

        #region connectors
        public void AddConnector(ConnectorEntity connector)
        {
            if (!m_connectors.Contains(connector)) m_connectors.Add(connector);
        }
        public bool RemoveConnector(ConnectorEntity connector) { return m_connectors.Remove(connector); }

        /// <summary>
        /// A deployment knows its deployed connectors; a version finds the connectors that list
        /// it; an Outline application has those of its versions.
        /// </summary>
        public override List<ConnectorEntity> Connectors {
            get {
                switch (m_realm) {
                    case Realm.Deployment:
                        return m_connectors.ToList();
                    case Realm.Realization:
                        return SoaBrowser.AllConnectors.FindAll(c => c.GetAllConnectedApps().Exists(t => t.Item1 == this));
                    default:
                        List<ConnectorEntity> conns = new List<ConnectorEntity>();
                        foreach (ApplEntity version in Originated) conns.AddRange(version.Connectors);
                        return conns.Distinct().ToList();
                }
            }
        }

        public override List<Tuple<ApplEntity, ApplRole>> GetAllNonApiConnected(ConnectorEntity conn, out List<ApplRole> paramAppl, Realm realm, ServiceDomainEntity dom = null)
        {
            if (m_realm != Realm.Outline) return conn.GetAllConnected2App(this, out paramAppl);
            if (realm != Realm.Outline) return base.GetAllNonApiConnected(conn, out paramAppl, realm, dom);
            // Outline view: the connections of the versions, by their Outline applications
            List<Tuple<ApplEntity, ApplRole>> connected = new List<Tuple<ApplEntity, ApplRole>>();
            foreach (Tuple<ApplEntity, ApplRole> t in base.GetAllNonApiConnected(conn, out paramAppl, Realm.Realization, dom)) {
                if (t.Item1.Application != this && connected.Find(c => c.Item1 == t.Item1.Application) == null)
                    connected.Add(new Tuple<ApplEntity, ApplRole>(t.Item1.Application, t.Item2));
            }
            return connected;
        }

        /// <summary>
        /// The applications sharing a connector with this one, in its realm.
        /// </summary>
        public List<ApplEntity> ConnectedApps()
        {
            List<ApplEntity> apps = new List<ApplEntity>();
            if (m_realm == Realm.Outline) {
                foreach (ApplEntity version in Originated) apps.AddRange(version.ConnectedApps().ConvertAll(a => a.Application));
            }
            else {
                foreach (ConnectorEntity conn in Connectors)
                    apps.AddRange(conn.GetAllConnectedApps().ConvertAll(t => t.Item1));
            }
            return apps.Distinct().Where(a => a != this).ToList();
        }
        #endregion

        #region deployment
        public HostEntity Host { get { return m_host; } }
        /// <summary>
        /// The host address (as in ProtectedEndpointHost) taken from the endpoints of the deployed
        /// services by TraverseRuntimeInfo; empty when unknown.
        /// </summary>
        public string HostAddress { get { return m_hostAddress; } }
        public bool HasHostAddressFromService { get { return !string.IsNullOrEmpty(m_hostAddress); } }
        public string GetHostReference() { return m_hostReference; }

        public string DeploymentName { get { return string.IsNullOrWhiteSpace(m_alias) ? Name : m_alias; } }

        /// <summary>
        /// Only the application side; the host keeps its list (HostEntity.AddDeployedApplication).
        /// An infrastructure host takes only infrastructure applications.
        /// </summary>
        public bool SetHost(HostEntity host, bool infra = false)
        {
            m_lastError = "";
            if (m_realm != Realm.Deployment) {
                m_lastError = "Only a deployed application can have a host: " + VerboseName;
                return false;
            }
            if (host.IsInfrastructureHost && !infra) {
                m_lastError = "Cannot deploy the application " + VerboseName + " on the infrastructure host " + host.VerboseNameInDomain;
                return false;
            }
            m_host = host;
            return true;
        }
        public bool RemoveHost()
        {
            m_host = null;
            return true;
        }

        /// <summary>
        /// Rebuilds the host address from the protected endpoints behind the mediated endpoints of
        /// the deployed services. With verify, the inconsistencies found are returned.
        /// </summary>
        public List<string> TraverseRuntimeInfo(bool verify)
        {
            List<string> findings = new List<string>();
            if (m_realm != Realm.Deployment) return findings;
            List<Tuple<string, string>> hosts = new List<Tuple<string, string>>();
            foreach (ServiceEntity service in Services) {
                foreach (EndpointEntity ep in service.MediatedEndpts) {
                    EndpointEntity origin = ep;
                    while (origin.CascadedTo != null) origin = origin.CascadedTo;
                    if (origin.IsGatewayEndpoint || string.IsNullOrWhiteSpace(origin.ProtectedEndpointHost)) continue;
                    if (hosts.Find(h => h.Item1.Equals(origin.ProtectedEndpointHost, StringComparison.OrdinalIgnoreCase)) == null)
                        hosts.Add(new Tuple<string, string>(origin.ProtectedEndpointHost, origin.HostReference));
                }
            }
            m_hostAddress = hosts.Count > 0 ? hosts[0].Item1 : "";
            m_hostReference = hosts.Count > 0 ? hosts[0].Item2 : "";
            if (!verify) return findings;

            if (hosts.Count > 1)
                findings.Add("Deployed application " + VerboseName + " provides services on different hosts: " + string.Join(", ", hosts.ConvertAll(h => h.Item1)));
            if (m_host != null && m_hostReference.Length > 0 && m_host.MatchingAddress(m_hostReference) == null)
                findings.Add("Deployed application " + VerboseName + ": the host address of its services " + m_hostAddress + " is not an address of its host " + m_host.VerboseNameInDomain);
            foreach (ServiceEntity service in Services) {
                if (!service.HasMediatedEndpoints)
                    findings.Add("Deployed service " + service.VerboseName + " has no mediated endpoint");
            }
            return findings;
        }

        public override string GetHostingEnvName()
        {
            if (m_realm == Realm.Deployment) return m_host?.HostingEnv?.Name ?? "N/A";
            return hostingEnvNames(m_realm == Realm.Realization ? Originated : Originated.SelectMany(v => v.Originated).ToList());
        }
        public override string GetHostingEnvName(ServiceDomainEntity dom) { return hostingEnvNames(DeployedInDomain(dom)); }
        private static string hostingEnvNames(List<ApplEntity> deployed)
        {
            List<string> names = deployed.FindAll(d => d.m_host?.HostingEnv != null).ConvertAll(d => d.m_host.HostingEnv.Name).Distinct().ToList();
            return names.Count > 0 ? string.Join(", ", names) : "N/A";
        }
        #endregion

        #region names
        public override string Name { get { return m_realm == Realm.Outline ? e_name : OriginAppl.Name; } }
        public override string Version {
            get {
                switch (m_realm) {
                    case Realm.Realization: return m_version;
                    case Realm.Deployment: return OriginAppl.Version;
                }
                return "";
            }
            set {
                if (m_realm != Realm.Realization) throw new Exception("Application not in Realization Realm: " + VerboseName);
                m_version = value;
            }
        }
        public override int SortSequence { get { return 1000; } }
        public override int IdBase { get { return SoaBrowser.LastDbId(typeof(ApplEntity), m_realm); } }
        public override string UniqueFileName {
            get {
                string name = !IsExternal ? UtilString.AsFileName(BusinessUnit.Name) + "~" + UtilString.AsFileName(Name)
                                          : "EXT." + UtilString.AsFileName(Organization.Name) + "~" + UtilString.AsFileName(Name);
                switch (m_realm) {
                    case Realm.Realization: return name + "~" + UtilString.AsFileName(Version);
                    case Realm.Deployment: return name + "~" + UtilString.AsFileName(Version) + "~" + UtilString.AsFileName(ServiceDomain.Name) + "~" + UtilString.AsFileName(m_alias);
                }
                return name;
            }
        }
        public override string EntityClassName {
            get {
                switch (m_realm) {
                    case Realm.Realization: return "Application Version";
                    case Realm.Deployment: return "Deployed Application";
                }
                return "Application";
            }
        }

        /// <summary>
        /// Name, "Name(version)", or for a deployment "Name(version)[alias]" when the alias differs.
        /// </summary>
        public string VerboseNameInDomain {
            get {
                switch (m_realm) {
                    case Realm.Realization: return Name + "(" + Version + ")";
                    case Realm.Deployment:
                        return Name + "(" + Version + ")" + (string.IsNullOrWhiteSpace(m_alias) || m_alias.Equals(Name) ? "" : "[" + m_alias + "]");
                }
                return Name;
            }
        }
        public override string VerboseName { get { return VerboseNameInDomain + (m_realm == Realm.Deployment ? " {" + ServiceDomain?.Name + "}" : ""); } }
        public string VerboseName2InDomain { get { return (BusinessUnit != null ? BusinessUnit.Name + "::" : "") + VerboseNameInDomain; } }
        public override string VerboseName2 { get { return VerboseName2InDomain + (m_realm == Realm.Deployment ? " {" + ServiceDomain?.Name + "}" : ""); } }
        public string VerboseNameInDomainExtended { get { return VerboseName2InDomain + (m_host != null ? " @" + m_host.VerboseNameInDomain : ""); } }
        public string VerboseTreeNameInDomain { get { return m_realm == Realm.Deployment ? DeploymentName + " (" + Version + ")" : VerboseNameInDomain; } }
        public override string DisplayName2 { get { return VerboseName2InDomain; } }
        public string AsString() { return EntityClassName + " " + VerboseName + " (id " + e_id + ")"; }
        public override string ToString() { return VerboseName; }

        /// <summary>
        /// Orders by business unit and name only, without the sort sequence of the agent kinds.
        /// </summary>
        public static int CompareAppsOnly(ApplEntity a, ApplEntity b) { return string.Compare(a.VerboseName2, b.VerboseName2, StringComparison.Ordinal); }

        public void Anonymize(int idx)
        {
            switch (m_realm) {
                case Realm.Outline:
                    string anon = "Application " + idx.ToString("0000");
                    OutputLog.TRACE(e_name + "\t" + anon);
                    e_name = anon;
                    m_alias = anon;
                    e_xml = "";
                    break;
                case Realm.Deployment:
                    if (!string.IsNullOrWhiteSpace(m_alias)) m_alias = "Deployment " + idx.ToString("0000");
                    break;
            }
            e_sourceURL = "";
            e_description = "...";
        }
        #endregion

        #region delete
        public override void Delete()
        {
            if (m_deleting) return;
            m_deleting = true;
            foreach (PolicyKey key in m_policyKeys.ToList()) key.RemoveApplication(this);
            switch (m_realm) {
                case Realm.Outline:
                    foreach (ApplEntity version in Originated) version.Delete();
                    foreach (ServiceEntity service in Services) service.Delete();
                    DettachFromComposite();
                    foreach (AdministratorEntity admin in SoaBrowser.AllAdministrators.ToList()) admin.RemoveDeletedApplication(this);
                    m_administrators.Clear();
                    break;
                case Realm.Realization:
                    foreach (ApplEntity deployed in Originated) deployed.Delete();
                    foreach (ServiceEntity service in Services) service.Delete();
                    foreach (LinkEntity link in m_consumes.ToList()) link.Delete();
                    OriginAppl.RemoveOriginated(this);
                    break;
                case Realm.Deployment:
                    if (SoaBrowser.IsRegistryLoaded) SoaBrowser.ProcessDeployedApplicationDelete(this);
                    foreach (ServiceEntity service in Services) service.Delete();
                    foreach (LinkEntity link in m_consumes.ToList()) link.Delete();
                    foreach (ConnectorEntity conn in m_connectors.ToList()) conn.DiscardApplication(this);
                    if (m_host != null) m_host.RemoveDeployedApplication(this);
                    OriginAppl.RemoveOriginated(this);
                    break;
            }
            if (m_parent != null) m_parent.RemoveChild(this);
            SoaBrowser.DeleteApplEntity(this);
        }
        #endregion

        #region persistence
        internal new bool LoadFromDB(DataRow row)
        {
            bool ok = base.LoadFromDB(row);
            switch (m_realm) {
                case Realm.Outline:
                    if (row.Table.Columns.Contains("generic") && !(row["generic"] is DBNull)) {
                        Tags tags = (Tags)Convert.ToInt32(row["generic"]);
                        Generic = (tags & Tags.Generic) != 0;
                        Infrastructure = (tags & Tags.Infra) != 0;
                    }
                    break;
                case Realm.Realization:
                    m_version = row.Field<string>("version") ?? "";
                    break;
            }
            return ok;
        }

        public long SaveNewToDbRow(DataRow row)
        {
            switch (m_realm) {
                case Realm.Outline: e_id = SoaBrowser.NextApplicationId(); break;
                case Realm.Realization: e_id = SoaBrowser.NextApplicationVersionId(); break;
                case Realm.Deployment: e_id = SoaBrowser.NextDeployedApplicationId(); break;
            }
            row["id"] = e_id;
            return SaveToDbRow(row) ? e_id : -1;
        }

        internal new bool SaveToDbRow(DataRow row)
        {
            base.SaveToDbRow(row);
            switch (m_realm) {
                case Realm.Outline:
                    row["BusinessUnit"] = BusinessUnit.IdDB;
                    row["generic"] = (int)((Generic ? Tags.Generic : 0) | (Infrastructure ? Tags.Infra : 0));
                    row["uuidExt"] = e_uuid;
                    break;
                case Realm.Realization:
                    row[NameProp] = Name;
                    row["version"] = m_version;
                    row["Application"] = OriginAppl.IdDB;
                    break;
                case Realm.Deployment:
                    row[NameProp] = m_alias.Trim();
                    row["ApplicationVersion"] = OriginAppl.IdDB;
                    row["ServiceDomain"] = ServiceDomain.IdDB;
                    row["uuidExt"] = e_uuid;
                    break;
            }
            return true;
        }
        #endregion

        #region grids and spreadsheet
        public override List<string> PropertyList() { return new List<string>() { Name, BusinessUnit?.Name ?? "", Description }; }
        public override List<string> PropertyNamesExt(Realm realm = Realm.Outline)
        {
            List<string> names = PropertyNamesDef;
            if (DisplayAddOnProperties) {
                names = names.ToList();
                names.AddRange(c_addOnPropHeadersPurged);
            }
            return names;
        }
        public override List<string> PropertyListExt(Realm realm = Realm.Outline, string delimiter = ", ", string ownership = ":")
        {
            List<string> list = PropertyList();
            if (!DisplayAddOnProperties) return list;
            string[] addOns = Application.addOnPropertiesArray();
            list.AddRange(addOns ?? Enumerable.Repeat("", c_addOnPropHeadersPurged.Count).ToArray());
            return list;
        }

        public override bool PopulateDataGridRow(DataGridViewRow row, int startColumn = 0)
        {
            try {
                row.Tag = this;
                int colNo = startColumn;
                row.Cells[colNo++].Value = VerboseNameInDomain;
                row.Cells[colNo++].Value = BusinessUnit?.Name ?? "";
                row.Cells[colNo++].Value = Description;
                if (DisplayAddOnProperties) {
                    string[] addOns = Application.addOnPropertiesArray();
                    if (addOns == null) return true;
                    for (int j = 0; j < addOns.Length && colNo + j < row.Cells.Count; ++j)
                        row.Cells[colNo + j].Value = addOns[j];
                }
                return true;
            }
            catch (Exception ex) {
                OutputLog.PROCESS_EXCEPTION("--Internal Error in ApplEntity.PopulateDataGridRow, row: " + row.DataGridView?.Name, ex, false);
                return false;
            }
        }

        /// <summary>
        /// Property keys and titles of the own grid, in the row order PopulateOwnDataGrid2 fills.
        /// </summary>
        public List<Tuple<string, string>> OwnGridSetup { get { return ownGridSetup(); } }
        internal override List<Tuple<string, string>> ownGridSetup()
        {
            List<Tuple<string, string>> setup = new List<Tuple<string, string>>() {
                                                   Tuple.Create(NameProp, "Name")
                                                 , Tuple.Create(BuProp, "Business Unit") };
            if (m_realm != Realm.Outline) setup.Add(Tuple.Create("version", "Version"));
            if (m_realm == Realm.Deployment) {
                setup.Add(Tuple.Create(AliasProp, "Deployed as (alias)"));
                setup.Add(Tuple.Create("domain", "Service Domain"));
                setup.Add(Tuple.Create("host", "Host"));
            }
            setup.Add(Tuple.Create(UrlProp, "Link to Additional Info"));
            setup.Add(Tuple.Create("description", "Description"));
            return setup;
        }

        public override bool PopulateOwnDataGrid(DataGridView grid, int startRow = 0, bool allowEdit = true)
        {
            try {
                grid.Tag = this;
                grid.Rows.Clear();
                PopulateGridPropertyNames(grid, startRow);
                bool ok = PopulateOwnDataGrid2(grid, startRow, allowEdit);
                grid.ClearSelection();
                return ok;
            }
            catch (Exception ex) {
                PROCESS_EXCEPTION("Internal Error in ApplEntity.PopulateOwnDataGrid, Application: " + Name, ex);
                return false;
            }
        }

        /// <summary>
        /// Fills the value column of rows that already exist, from startRow on, in the order of
        /// OwnGridSetup. Infrastructure applications are read-only.
        /// </summary>
        public bool PopulateOwnDataGrid2(DataGridView grid, int startRow, bool allowEdit)
        {
            bool edit = allowEdit && !Infrastructure;
            try {
                int row = startRow;
                SetTextOwnGrid(grid, row++, Name, edit && m_realm == Realm.Outline);
                SetTextOwnGrid(grid, row++, BusinessUnit?.Name ?? "", false);
                if (m_realm != Realm.Outline) SetTextOwnGrid(grid, row++, Version, false);
                if (m_realm == Realm.Deployment) {
                    SetTextOwnGrid(grid, row++, m_alias, edit);
                    SetTextOwnGrid(grid, row++, ServiceDomain?.Name ?? "", false);
                    SetTextOwnGrid(grid, row++, m_host?.VerboseNameInDomain ?? "", false);
                }
                SetTextOwnGrid(grid, row++, e_sourceURL, edit);
                SetTextOwnGrid(grid, row++, e_description, edit);
                return true;
            }
            catch (Exception ex) {
                PROCESS_EXCEPTION("Internal Error in ApplEntity.PopulateOwnDataGrid2, Application: " + Name, ex);
                return false;
            }
        }
        #endregion
    }
}
