/*
 * Models one intermediary in a service domain: an API gateway, message broker or FTP server. Its
 * configuration lives in an XML document whose root element carries a type attribute and whose
 * first child element is named after that type. Under that element sit the directory name and
 * groups of endpoint or consumer entries. The constructors and LoadFromDB build or load that XML
 * text and parse it with readXml, and they must do so before any reader or writer of the XML runs.
 * The readers parse entries into tuples, and some of them cache the result. The Replace and add
 * methods edit the parsed document in memory, and SaveToDbRow writes it back to the row. Other
 * steps tie the intermediary to a host and an infrastructure application, build exception routings
 * from registry endpoints, and keep a static per-domain list of intermediary host addresses.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace SelroRel
{
    public class IntermediaryEntity : SoaEntity, IComparable
    {
        /// <summary>
        /// Shared by all instances and keyed by domain. RefreshHostAddressesInDomain replaces a
        /// domain's list, and IsIntermediaryHostAddress reads it.
        /// </summary>
        private static Dictionary<ServiceDomainEntity, List<string>> c_intermediaryHostAdresses = new Dictionary<ServiceDomainEntity, List<string>>();

        private static List<string> c_gridColNamesBase = new List<string>(new string[] {
            "name", "type", "dir" });

        /// <summary>
        /// Static initializers run in textual order, so this reads the list declared just above and
        /// gets the value 3.
        /// </summary>
        private static int c_gridIdxDom = c_gridColNamesBase.Count;

        private static List<string> c_gridHeaders = new List<string>(new string[] {
             "Name", "Type", "Registry Directory" });
        ///<summary>
        /// For gateways only (not for MB, FTP server)
        ///</summary>

        public const string SpecialConsumersKey1 = "ignoredConsumers";
        /// <summary>
        /// Each Key1/Key2 pair names a group element under the type element (Key1) and the element
        /// used for each entry inside it (Key2). For example, ReplaceUserDefinedRouting writes
        /// userDefinedHttpRouting containing one endpoint1 element per endpoint.
        /// </summary>
        public const string SpecialConsumersKey2 = "consumer";
        public const string SpecialEndpointsKey1 = "ignoredEndpoints";
        public const string SpecialEndpointsKey2 = "endpoint";
        public const string UserDefinedRouting1 = "userDefinedHttpRouting";
        public const string UserDefinedRouting2 = "endpoint1";

        /// <summary>
        /// ReplaceInferredEnabled writes the InferredEnable group. GetInferredRoutingTuples and
        /// ReplaceInferredRoutings read and write the InferredProtectedUrl group.
        /// </summary>
        public const string InferredEnable1 = "InferredEnable";
        public const string InferredEnable2 = "endpoint2";
        public const string InferredProtectedUrl1 = "InferredProtectedUrl";
        public const string InferredProtectedUrl2 = "endpoint3";

        public const string DirXmlNodeName = "directoryName";

        /// <summary>
        /// These strings serve three roles: the root type attribute, the name of the type element,
        /// and the keys of c_allowedTypes.
        /// </summary>
        public const string API_GATEWAY = "WSGateway";
        public const string MSG_BROKER = "MessageBroker";
        public const string FTP_SERVER = "FTPServer";

        /// <summary>
        /// Overwritten by each GetInitialIntermediaryXml call. LoadFromDB falls back to it when a
        /// row holds no XML.
        /// </summary>
        public static string InitialXmlString = "";
        internal string e_product = "";
        private string m_registryTreeUrl = "";
        private RegistryEntity m_registry;
        private HostEntity m_host;
        private XmlDocument m_XmlDoc;
        private string m_type = "";
        private BusinessUnitEntity m_surrogateBusinessUnit;
        private ApplEntity m_infraComponent;
        private List<string> m_intermediaryHostAdresses = new List<string>();
        /// <summary>
        /// Holds special or user-routing entries from the XML that no endpoint in the domain
        /// matched. GetSpecialEndpoints and GetEpsWithUsersRouting fill it,
        /// InvalidateSpecialEndpoints resets it, and GetSpecialEndpointsErr returns it.
        /// </summary>
        private List<Tuple<string, string, string, string, bool>> m_epsDisappeared = new List<Tuple<string, string, string, string, bool>>();
        private List<EndpointDB> m_endpoints;
        private List<EndpointEntity> m_specialEndpoints;
        private List<Tuple<string, string, string, string, bool>> m_specialEndpointTuples;

        private List<EndpointEntity> m_epsWithUserDefRouting;

        private List<Tuple<string, string>> m_specialConsumerTuples;
        private Dictionary<string, string> m_specialConsumers;
        /// <summary>
        /// Keyed by IntermediaryGivenId, holding the first endpoint seen for each id; later ones go
        /// to m_duplicateEndpoints, keyed by IntermediaryIdDB.
        /// </summary>
        private Dictionary<string, EndpointDB> m_allMediatedEndpointsDB = new Dictionary<string, EndpointDB>();
        /// <summary>
        /// A lazily built list snapshot of the dictionary values. It is reset to null whenever the
        /// dictionary is rebuilt.
        /// </summary>
        private List<EndpointDB> m_allMedEndpointsDB;
        private Dictionary<int, EndpointDB> m_duplicateEndpoints;

        /// <summary>
        /// Compares case-insensitively. The domain must already have an entry from
        /// RefreshHostAddressesInDomain, otherwise the dictionary indexer throws
        /// KeyNotFoundException.
        /// </summary>
        public static bool IsIntermediaryHostAddress(ServiceDomainEntity dom, string adr)
        {
            return (c_intermediaryHostAdresses[dom].Find(s => s.Equals(adr, StringComparison.OrdinalIgnoreCase)) != null);
        }

        /// <summary>
        /// Returns exactly the three types registered in c_allowedTypes.
        /// </summary>
        public static List<string> IntermediaryTypes => c_allowedTypes.Keys.ToList();

        public bool IsApiGateway
        {
            get
            {
                // An intermediary named no_intermediary is never reported as a gateway, even when
                // its type is WSGateway. IsMessageBroker applies no such name check.
                return (m_type.Equals(API_GATEWAY) && !Name.Equals("no_intermediary"));
            }
        }

        public bool IsMessageBroker
        {
            get
            {
                return (m_type.Equals(MSG_BROKER));
            }
        }

        public bool IsDummy
        {
            get
            {
                return Name.Equals("no_intermediary");
            }
        }


        /// <summary>
        /// Always produces WSGateway XML with empty ignoredEndpoints and ignoredConsumers groups. A
        /// null subdirectory gives an empty directoryName. As a side effect the result is stored in
        /// the static InitialXmlString.
        /// </summary>
        public static string GetInitialIntermediaryXml(string regSubdir = null)
        {
            string str1 = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Intermediary type=\"WSGateway\"><WSGateway><directoryName>";
            string str2 = "</directoryName><ignoredEndpoints /><ignoredConsumers /></WSGateway></Intermediary>";
            InitialXmlString = regSubdir == null ? str1 + str2 : str1 + regSubdir + str2;
            return InitialXmlString;
        }

        /// <summary>
        /// Only the API gateway type uses a registry. The instance overload below applies the same
        /// test to this object's parsed type.
        /// </summary>
        public static bool IsUsingRegistry(string intermediaryType)
        {
            return (intermediaryType.Equals(API_GATEWAY));
        }

        public bool IsUsingRegistry()
        {
            return (m_type.Equals(API_GATEWAY));
        }

        /// <summary>
        /// Maps each allowed type to the group elements created empty in its initial XML. Gateways
        /// get ignoredEndpoints and ignoredConsumers; the other two types get none.
        /// </summary>
        private static Dictionary<string, List<string>> c_allowedTypes =
            new KeyValuePair<string, List<string>>[]
            {
                new KeyValuePair<string,List<string>>(API_GATEWAY, new List<string>(new string[]{SpecialEndpointsKey1, SpecialConsumersKey1 })),
                new KeyValuePair<string,List<string>>(MSG_BROKER, new List<string>()),
                new KeyValuePair<string,List<string>>(FTP_SERVER, new List<string>())
           }.ToDictionary(p => p.Key, p => p.Value);

        /// <summary>
        /// An unknown type throws before anything is built. Example: type MessageBroker with
        /// dirName d yields &lt;Intermediary
        /// type="MessageBroker"&gt;&lt;MessageBroker&gt;&lt;directoryName&gt;d&lt;/directoryName&gt;&lt;/MessageBroker&gt;&lt;/Intermediary&gt;.
        /// </summary>
        public static string InitialTypeXmlString(string type, string dirName = "")
        {
            List<string> lstNames;
            if (!c_allowedTypes.TryGetValue(type, out lstNames))
                throw new Exception("Unknown Intermediary Type: " + type);

            StringBuilder sb =
                new StringBuilder(
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?><Intermediary type=\"" + type + "\">");
            sb.Append("<" + type + ">");
            sb.Append("<directoryName>");
            sb.Append(dirName);
            sb.Append("</directoryName>");
            foreach (string s in lstNames)
            {
                sb.Append("<" + s + "/>");
            }
            sb.Append("</" + type + ">");
            sb.Append("</Intermediary>");
            return sb.ToString();
        }

        public string Product => e_product;

        public ApplEntity InfraComponent => m_infraComponent;

        public string RegistryTreeUrl => m_registryTreeUrl;

        public Dictionary<string, EndpointDB> DictionaryOfEndpointsDB => m_allMediatedEndpointsDB;

        /// <summary>
        /// Built once from the dictionary values. Changes to the dictionary show up only after
        /// BuildDictionaryOfMediatedEndpointsDB resets this cache.
        /// </summary>
        public List<EndpointDB> AllMediatedEndpoints
        {
            get
            {
                if (m_allMedEndpointsDB == null)
                    m_allMedEndpointsDB = m_allMediatedEndpointsDB.Values.ToList();
                return m_allMedEndpointsDB;
            }
        }

        /// <summary>
        /// Filters the domain's mediated endpoints on every access and returns a new list each
        /// time.
        /// </summary>
        public List<EndpointDB> EndpointsDB => ServiceDomain.AllMediatedEndpoints.FindAll(e => e.Intermediary == this);

        public ServiceDomainEntity ServiceDomain
        {
            get { return m_serviceDomain; }
            // The setter only changes the reference. Registration with the domain happens in the
            // constructors through AddIntermediary.
            set { m_serviceDomain = value; }
        }

        public RegistryEntity Registry
        {
            get { return m_registry; }
            set { m_registry = value; }
        }

        public HostEntity Host => m_host;

        public GatewayExceptions Exceptions { get; private set; }

        public XmlDocument XmlDefinition => m_XmlDoc;

        public string IntermediaryType => m_type;

        /// <summary>
        /// Leaves the XML unparsed until LoadFromDB calls readXml.
        /// </summary>
        public IntermediaryEntity()
        {
            m_realm = Realm.Deployment;
        }

        /// <summary>
        /// Builds the type-specific XML first, so an unknown type throws before the object
        /// registers with the registry or the domain. regEntity is dereferenced, so it must not be
        /// null. readXml runs last, after both registrations.
        /// </summary>
        public IntermediaryEntity(string name, ServiceDomainEntity dom,
                                  RegistryEntity regEntity, string type, string dirName, string desc = "", string url = "")

        {
            m_serviceDomain = dom;
            m_realm = Realm.Deployment;
            e_name = name;
            e_description = desc;
            e_sourceURL = url;
            e_xml = InitialTypeXmlString(type, dirName);
            m_registry = regEntity;
            regEntity.AddIntermediary(this);

            m_serviceDomain.AddIntermediary(this);

            readXml();
        }

        /// <summary>
        /// Creates an intermediary with no registry and an empty directory name.
        /// </summary>
        public IntermediaryEntity(string name, ServiceDomainEntity dom,
                                  string type, string desc = "", string url = "")
        {
            m_realm = Realm.Deployment;
            e_name = name;
            e_description = desc;
            e_sourceURL = url;
            e_xml = InitialTypeXmlString(type);
            m_serviceDomain = dom;
            m_serviceDomain.AddIntermediary(this);
            m_registry = null;

            readXml();
        }

        public void InitializeAfterLoad()
        {
            // The no_intermediary placeholder gets no infrastructure component.
            if (Name.Equals("no_intermediary"))
                return;
            initializeInstance();
        }

        /// <summary>
        /// Requires a host. Without one, only gateways log an error, and nothing is created.
        /// Otherwise it finds or creates an infrastructure application named after the intermediary
        /// in the home organization's infrastructure business unit, plus a version named &lt;&gt;.
        /// It then uses that version's first deployed instance, so repeated calls reuse the same
        /// component.
        /// </summary>
        private void initializeInstance()
        {
            //making an infrastructure component

            if (Host == null)
            {
                if (IsApiGateway)
                {
                    OutputLog.LOG_NOTIFY("No Host assigned to " + Name + ".\r\nAssign a host and restart!",
                        OutputLog.LOG_TYPE.ERROR);
                }

                return;
            }

            m_surrogateBusinessUnit = SoaBrowser.HomeOrganization.InfrastructureBusinessUnit;

            ApplEntity appl;
            ApplEntity applVersion;

            ApplEntity foundAppl = m_surrogateBusinessUnit.Applications.Find(appl => appl.Alias.Equals(Name));
            if (foundAppl == null)
            {
                appl = SoaBrowser.AddApplication(m_surrogateBusinessUnit, Name, true);
                appl.Infrastructure = true;

                applVersion = SoaBrowser.AddApplicationVersion(appl, "<>", true);
            }
            else
            {
                appl = foundAppl;
                // Reuses the first existing version rather than creating another one.
                if (appl.Originated.Count > 0)
                    applVersion = appl.Originated[0];
                else
                    applVersion = SoaBrowser.AddApplicationVersion(appl, "<>", true);
            }

            if (applVersion.Originated.Count > 0) // normal case
                m_infraComponent = applVersion.Originated[0];
            // A component deployed on a different host is deleted and rebuilt on the current host
            // below.
            if (m_infraComponent != null && m_infraComponent.Host != Host)
            {
                m_infraComponent.Delete();
                m_infraComponent = null;
            }
            if (m_infraComponent == null)
            {
                m_infraComponent = SoaBrowser.AddDeployedApplication(applVersion, ServiceDomain, Name, true);
                m_infraComponent.SetHost(Host, true);
            }
        }

        /// <summary>
        /// Each call replaces Exceptions with a new GatewayExceptions, so earlier routings are
        /// dropped. Exceptions stays null until this runs, and GetUserResolvedRoutings and
        /// PreparePolicyRouting dereference it.
        /// </summary>
        public void SetExceptions(List<EndpointRegistry> endpointsInDomain)
        {
            Exceptions = new GatewayExceptions(this);

            // user defined exceptions
            List<EndpointRegistry> lstMyEps = endpointsInDomain.FindAll(e => e.Intermediary == this);
            List<Tuple<string, string, string, string, string>> usrTuples = GetUserRoutingTuples();

            foreach (Tuple<string, string, string, string, string> tp in usrTuples)
            {
                // Tuples with no matching endpoint are logged by getEndpointFromTuples and then
                // skipped.
                EndpointRegistry ep = getEndpointFromTuples(lstMyEps, tp);
                if (ep != null)
                {
                    Exceptions.AddUserDefinedRouting(ep, tp);
                }

            }

            // Inferred routings are added after the user-defined ones, into the same Exceptions
            // object.
            List<Tuple<string, string, string, string, string>> infTuples = GetInferredRoutingTuples();
            foreach (Tuple<string, string, string, string, string> a in infTuples)
            {
                EndpointRegistry ep = getEndpointFromTuples(lstMyEps, a);
                if (ep != null)
                {
                    Exceptions.AddInferredRouting(ep, a);
                }
            }
        }

        /// <summary>
        /// Returns the endpoints that have user routings, minus those in toRemove. It returns null,
        /// not an empty list, when there are no user routings.
        /// </summary>
        public List<EndpointRegistry> GetUserResolvedRoutings(List<EndpointRegistry> toRemove)
        {
            if (Exceptions.UsersHttpRoutings.Count > 0)
            {
                List<EndpointRegistry> lst = Exceptions.UsersHttpRoutings.Keys.ToList();
                foreach (EndpointRegistry e in toRemove)
                    lst.Remove(e);
                return lst;
            }
            return null;
        }

        /// <summary>
        /// Returns the first endpoint whose IntermediaryGivenId equals tp.Item2 ignoring case,
        /// provided tp.Item1 equals this intermediary's name ignoring case. Tuples from getTuples
        /// always carry this Name as Item1.
        /// </summary>
        private EndpointRegistry getEndpointFromTuples(List<EndpointRegistry> myEndpoints,
                                                       Tuple<string, string, string, string, string> tp)
        {
            EndpointRegistry ep = myEndpoints.Find(e => Name.Equals(tp.Item1, StringComparison.OrdinalIgnoreCase)
                                                        && e.IntermediaryGivenId.Equals(tp.Item2, StringComparison.OrdinalIgnoreCase));
            if (ep == null)
            {
                OutputLog.LOG("Review user defined routings! The endpoint " + tp.Item1 + ":" + tp.Item2 + " >> " + tp.Item3 + " is deleted in the gateway.", OutputLog.LOG_TYPE.ERROR);
            }
            return ep;
        }

        /// <summary>
        /// Rebuilds the dictionaries from scratch, keeping only this intermediary's endpoints that
        /// are not direct_endpoint. Example: ids A, A, B give a dictionary holding the first A and
        /// B, and the second A goes into the duplicates. Dictionary.Add throws if two duplicates
        /// share an IntermediaryIdDB.
        /// </summary>
        public void BuildDictionaryOfMediatedEndpointsDB(List<EndpointDB> dbEndpoints)
        {
            m_allMediatedEndpointsDB = new Dictionary<string, EndpointDB>();
            m_allMedEndpointsDB = null;
            m_duplicateEndpoints = new Dictionary<int, EndpointDB>();

            foreach (EndpointDB e in dbEndpoints.FindAll(ep => !ep.IntermediaryGivenName.Equals("direct_endpoint") && ep.Intermediary == this))
            {
                if (m_allMediatedEndpointsDB.ContainsKey(e.IntermediaryGivenId))
                {
                    m_duplicateEndpoints.Add(e.IntermediaryIdDB, e);
                }
                else
                {
                    m_allMediatedEndpointsDB.Add(e.IntermediaryGivenId, e);
                }

            }

        }

        /// <summary>
        /// Always returns true. Any failure in initializeInstance surfaces as an exception or a log
        /// message.
        /// </summary>
        public bool InitializeInfrastructureService()
        {
            initializeInstance();
            return true;
        }

        /// <summary>
        /// Requires m_infraComponent, which initializeInstance creates only when a host is set.
        /// First it looks for an existing database endpoint with the same intermediary and
        /// resolution path. Only when none is found does it create a service named after the
        /// endpoint. Either way the registry endpoint ends up attached to a database endpoint.
        /// </summary>
        public bool AddInfraServiceFromRegistry(EndpointRegistry ep, out string err)
        {
            EndpointDB entryRecord = null;
            err = "";
            if (ep.IsAttached)
            {
                err =
                    "Cannot add Infra/Routing service - try deleting the endpoint from the database and reload the API Registry";
                return false;
            }
            if (ep.Intermediary != this)
            {
                err = "AddInfraServiceFromRegistry of " + Name + "invoked with wrong Intermediary (" +
                      ep.Intermediary.Name + ")";
                return false;
            }
            foreach (ServiceEntity s in m_infraComponent.DeployedServices)
            {
                // Find returns only the first mediated endpoint of each service that uses this
                // intermediary, and only that one is compared by resolution path.
                EndpointEntity ep2 = s.MediatedEndpts.Find(e => ep.Intermediary == e.Intermediary);
                if (ep2 != null && ep.ResolutionPath.Equals(ep2.ResolutionPath))
                {
                    entryRecord = ep2 as EndpointDB;
                    if (entryRecord != null)
                        break;
                    // A matching endpoint that is not an EndpointDB aborts with an exception
                    // instead of creating a second service.
                    throw new Exception("Wrong type in AddInfraServiceFromRegistry");
                }
            }
            if (entryRecord == null)
            {
                if (string.IsNullOrWhiteSpace(ep.Name))
                {
                    err = "Endpoint has no name";
                    return false;
                }

                ServiceEntity s1 = addInfraService(ep.Name);
                entryRecord = SoaBrowser.AddEndpointFromRegistry(ep, s1);
            }
            ep.AttachToEndpointDB(entryRecord);
            return true;
        }

        /// <summary>
        /// Creates the service and a &lt;&gt; version originating from the infrastructure
        /// application. It returns the deployed service whose origin is that version, or null if
        /// Find matches none.
        /// </summary>
        private ServiceEntity addInfraService(string name)
        {
            ServiceEntity service = SoaBrowser.AddService(m_infraComponent.Application, name);
            ServiceEntity apiGatewayService = SoaBrowser.AddServiceVersion(service, m_infraComponent.OriginAppl, "<>");
            return m_infraComponent.DeployedServices.Find(s => s.Origin == apiGatewayService);
        }

        public void SetProduct(string product)
        {
            e_product = product;
        }

        public void SetRegistryTreeUrl(string href)
        {
            m_registryTreeUrl = href;
        }

        public override void Delete()
        {
            // The m_deleting flag stops re-entry, so the removals and
            // SoaBrowser.DeleteIntermediary run at most once per object.
            if (m_deleting)
                return;
            m_deleting = true;
            // m_registry is null for intermediaries built without a registry, so the registry
            // link is removed only when one is set.
            m_registry?.RemoveIntermediary(this);
            m_serviceDomain.RemoveIntermediary(this);
            m_registry = null;
            m_serviceDomain = null;
            SoaBrowser.DeleteIntermediary(this);
        }

        /// <summary>
        /// Parses ignoredConsumers into (first child text, reason) pairs and caches the list until
        /// ResetSpecialConsumers. Every entry must carry a reason attribute and a child node;
        /// otherwise the unguarded dereference throws.
        /// </summary>
        public List<Tuple<string, string>> GetSpecialConsumerTuples()
        {
            if (m_specialConsumerTuples != null)
                return m_specialConsumerTuples;

            m_specialConsumerTuples = new List<Tuple<string, string>>();
            XmlDocument dom = m_XmlDoc;
            if (dom == null)
                return m_specialConsumerTuples;
            XmlNode node1 = dom.DocumentElement.ChildNodes[0].SelectSingleNode(SpecialConsumersKey1);
            if (node1 == null)
                return m_specialConsumerTuples;
            foreach (XmlNode c in node1.ChildNodes)
            {
                string reason = c.Attributes["reason"].Value;
                XmlNode node2 = c.ChildNodes[0];
                m_specialConsumerTuples.Add(new Tuple<string, string>(node2.InnerText, reason));
            }
            return m_specialConsumerTuples;
        }

        /// <summary>
        /// Both consumer caches must be cleared together, because the dictionary is built from the
        /// tuple list.
        /// </summary>
        public void ResetSpecialConsumers()
        {
            m_specialConsumers = null;
            m_specialConsumerTuples = null;
        }

        /// <summary>
        /// Builds the address-to-reason dictionary from the cached tuples. A consumer address
        /// listed twice makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public Dictionary<string, string> GetSpecialConsumerIpAddrs()
        {
            if (m_specialConsumers != null)
                return m_specialConsumers;

            m_specialConsumers = new Dictionary<string, string>();
            foreach (Tuple<string, string> tp in GetSpecialConsumerTuples())
            {
                m_specialConsumers.Add(tp.Item1, tp.Item2);
            }
            return m_specialConsumers;
        }

        /// <summary>
        /// Clears the special endpoint caches and the disappeared list, so the next calls re-parse
        /// the XML and report afresh.
        /// </summary>
        public void InvalidateSpecialEndpoints()
        {
            m_specialEndpoints = null;
            m_specialEndpointTuples = null;
            m_epsDisappeared = new List<Tuple<string, string, string, string, bool>>();
        }

        public List<EndpointEntity> GetSpecialEndpoints(List<EndpointRegistry> epInDomain)
        {
            // Only a non-empty cache is reused; an empty result is recomputed on every call.
            if (m_specialEndpoints != null && m_specialEndpoints.Count > 0)
                return m_specialEndpoints;

            m_specialEndpoints = new List<EndpointEntity>();

            if (m_epsDisappeared == null)
                m_epsDisappeared = new List<Tuple<string, string, string, string, bool>>();

            var tmpDisappeared = new List<Tuple<string, string, string, string, bool>>();

            if (m_endpoints == null)
                m_endpoints = EndpointsDB;

            // A null epInDomain leaves the result empty and records nothing as disappeared.
            if (epInDomain != null)
                foreach (Tuple<string, string, string, string, bool> entry in GetSpecialEndpointTuples())
                {
                    // The match on id (Item2) and resolution path (Item3) uses case-sensitive
                    // ordinal equality.
                    EndpointRegistry rep = epInDomain.Find(
                        e => e.IntermediaryGivenId.Equals(entry.Item2) && e.ResolutionPath.Equals(entry.Item3));

                    if (rep != null)
                    {
                        m_specialEndpoints.Add(rep);
                    }
                    else
                        tmpDisappeared.Add(entry);
                }


            if (tmpDisappeared.Count > 0)
            {
                foreach (Tuple<string, string, string, string, bool> tp in tmpDisappeared)
                {
                    // An entry is added only when no disappeared entry with the same id is already
                    // present, so repeated calls do not stack up copies.
                    if (
                        m_epsDisappeared.Find(tt => tt.Item2.Equals(tp.Item2)) == null)
                    {
                        m_epsDisappeared.Add(tp);
                    }
                }
            }
            return m_specialEndpoints;
        }

        /// <summary>
        /// Works like GetSpecialEndpoints but over the userDefinedHttpRouting entries. The cache is
        /// again reused only when non-empty.
        /// </summary>
        public List<EndpointEntity> GetEpsWithUsersRouting(List<EndpointRegistry> epInDomain)
        {
            if (m_epsWithUserDefRouting != null && m_epsWithUserDefRouting.Count > 0)
                return m_epsWithUserDefRouting;
            m_epsWithUserDefRouting = new List<EndpointEntity>();

            if (m_epsDisappeared == null)
                m_epsDisappeared = new List<Tuple<string, string, string, string, bool>>();

            if (m_endpoints == null)
                m_endpoints = EndpointsDB;

            if (epInDomain != null)
                foreach (Tuple<string, string, string, string, string> entry in GetUserRoutingTuples())
                {
                    EndpointRegistry rep = epInDomain.Find(
                        e => e.IntermediaryGivenId.Equals(entry.Item2) && e.ResolutionPath.Equals(entry.Item3));

                    if (rep != null)
                    {
                        m_epsWithUserDefRouting.Add(rep);
                    }
                    else
                    {
                        // The five-string routing tuple is narrowed to the disappeared tuple
                        // shape: the protected endpoint becomes Item4, and the bool is set to
                        // true. The append has no duplicate check.
                        Tuple<string, string, string, string, bool> tpNew =
                            Tuple.Create(entry.Item1, entry.Item2, entry.Item3, entry.Item4, true);

                        m_epsDisappeared.Add(tpNew);
                    }
                }
            return m_epsWithUserDefRouting;
        }

        /// <summary>
        /// Parses ignoredEndpoints into (Name, id, resolution path, reason, auto) tuples and caches
        /// them until InvalidateSpecialEndpoints. Entries without a child node are skipped, and a
        /// missing reason or path becomes an empty string.
        /// </summary>
        public List<Tuple<string, string, string, string, bool>> GetSpecialEndpointTuples()
        {
            if (m_specialEndpointTuples != null)
                return m_specialEndpointTuples;

            m_specialEndpointTuples = new List<Tuple<string, string, string, string, bool>>();
            XmlDocument dom = m_XmlDoc;
            if (dom == null || dom.DocumentElement == null)
                return m_specialEndpointTuples;

            XmlNode node1 = dom.DocumentElement.ChildNodes[0].SelectSingleNode(SpecialEndpointsKey1);
            if (node1 == null)
                return m_specialEndpointTuples;
            foreach (XmlNode c in node1.ChildNodes)
            {
                XmlNode node2 = c.ChildNodes[0];
                if (node2 != null)
                {
                    XmlAttribute attr = c.Attributes["reason"];
                    string reason = (attr != null) == true ? attr.Value : "";
                    string epId = node2.InnerText;

                    attr = c.Attributes["resolutionPath"];
                    string endpointPath = (attr != null) == true ? attr.Value : "";

                    attr = c.Attributes["auto"];
                    // When there is no auto attribute, the value comes from the reason: a reason
                    // starting with Added b gives false, anything else (including an empty reason)
                    // gives true. An auto value that bool.TryParse rejects, such as yes, becomes
                    // false.
                    string autoString = attr != null ? attr.Value : reason.StartsWith("Added b", StringComparison.Ordinal) ? "false" : "true";

                    bool auto;
                    if (!bool.TryParse(autoString, out auto))
                        auto = false;

                    m_specialEndpointTuples.Add(Tuple.Create(Name, epId, endpointPath, reason, auto));
                }
            }
            return m_specialEndpointTuples;
        }

        public List<Tuple<string, string, string, string, string>> GetUserRoutingTuples()
        {
            return getTuples(UserDefinedRouting1);
        }

        public List<Tuple<string, string, string, string, string>> GetInferredRoutingTuples()
        {
            return getTuples(InferredProtectedUrl1);
        }

        /// <summary>
        /// Re-parses the XML on every call, with no caching. Each tuple is (Name, id, resolution
        /// path, reason, text of the first child), where the fifth item is the protected URL or
        /// enabled value.
        /// </summary>
        private List<Tuple<string, string, string, string, string>> getTuples(string elt1)
        {
            var lst = new List<Tuple<string, string, string, string, string>>();
            XmlDocument dom = m_XmlDoc;
            if (dom == null || dom.DocumentElement == null)
                return lst;

            XmlNode node1 = dom.DocumentElement.ChildNodes[0].SelectSingleNode(elt1);
            if (node1 == null)
                return lst;
            foreach (XmlNode c in node1.ChildNodes)
            {
                XmlNode node2 = c.ChildNodes[0];
                if (node2 != null)
                {
                    XmlAttribute attr = c.Attributes["reason"];
                    string reason = (attr != null) == true ? attr.Value : "";
                    string protectedEndpoint = node2.InnerText;
                    attr = c.Attributes["resolutionPath"];
                    string endpointPath = (attr != null) == true ? attr.Value : "";
                    attr = c.Attributes["id"];
                    // An entry without an id attribute is logged and skipped, and the rest of the
                    // group is still read.
                    if (attr == null)
                    {
                        OutputLog.LOG("error in definition - missing Id", OutputLog.LOG_TYPE.ERROR);
                        continue;
                    }
                    string id = attr.Value;
                    lst.Add(Tuple.Create(Name, id, endpointPath, reason, protectedEndpoint));
                }
            }

            return lst;
        }

        /// <summary>
        /// Returns the live list, so callers see later additions and can modify it.
        /// </summary>
        public List<Tuple<string, string, string, string, bool>> GetSpecialEndpointsErr()
        {
            return m_epsDisappeared;
        }
        public bool AddSpecialEndpoint(IntermediaryEntity intermediary, EndpointEntity ep, string ratio, bool auto = false)
        {
            return true;
        }

        /// <summary>
        /// Maps tuple Item4 to reason, Item3 to resolutionPath and Item2 to id. Item5 is written
        /// separately as the child element's text. The date uses the current culture's short
        /// format.
        /// </summary>
        private void setXmlAttributes(XmlElement elt, Tuple<string, string, string, string, string> tp)
        {
            setXmlStrAttribute(elt, "reason", tp.Item4);
            setXmlStrAttribute(elt, "resolutionPath", tp.Item3);
            setXmlStrAttribute(elt, "id", tp.Item2);
            setXmlStrAttribute(elt, "date", DateTime.Today.ToShortDateString());
        }

        private void setXmlAttributes(XmlElement elt, EndpointRegistry ep, string reason)
        {
            setXmlStrAttribute(elt, "reason", reason);
            setXmlStrAttribute(elt, "resolutionPath", ep.ResolutionPath);
            setXmlStrAttribute(elt, "id", ep.IntermediaryGivenId);
            setXmlStrAttribute(elt, "date", DateTime.Today.ToShortDateString());
        }

        /// <summary>
        /// Attributes are created from XmlDefinition so that they belong to the same document as
        /// the element.
        /// </summary>
        private void setXmlStrAttribute(XmlElement elt, string name, string value)
        {
            XmlAttribute xmlat = XmlDefinition.CreateAttribute(name);
            xmlat.Value = value;
            elt.Attributes.Append(xmlat);
        }

        /// <summary>
        /// Exceptions must be set first. The group is rewritten, with an empty reason, only when
        /// ValidateAndCorrect reports a correction. The change is made in memory only; dbNeedsSave
        /// tells the caller to persist it.
        /// </summary>
        public void PreparePolicyRouting(out bool dbNeedsSave)
        {
            Exceptions.PrepareForPolicyInferred();
            bool shouldSave = Exceptions.ValidateAndCorrect();
            if (shouldSave)
                ReplaceUserDefinedRouting(Exceptions.UsersHttpRoutings.Keys.ToList(), "");
            dbNeedsSave = shouldSave;
            //  **** no DB writes
        }

        public void PersistPolicyRoutings(string reason)
        {
            // called after database is written!
            // ***** Executed as policy driven - not user driven
            ReplaceUserDefinedRouting(Exceptions.UsersHttpRoutings.Keys.ToList(), "");
        }

        public bool ReplaceUserDefinedRouting(List<EndpointRegistry> eps, string reason)
        {
            // Each entry's child element is named by UrlProp and holds the endpoint's
            // ProtectedEndpoint.
            return replaceGroup(UserDefinedRouting1, UserDefinedRouting2, eps, reason, UrlProp);
        }

        public bool ReplaceInferredRoutings(IEnumerable<Tuple<string, string, string, string, string>> tuples)
        {
            return replaceGroupFromTuples(InferredProtectedUrl1, InferredProtectedUrl2, UrlProp, tuples);
        }

        public bool ReplaceInferredEnabled(IEnumerable<Tuple<string, string, string, string, string>> tuples)
        {
            return replaceGroupFromTuples(InferredEnable1, InferredEnable2, "enabled", tuples);
        }

        /// <summary>
        /// Rewrites one group under the type element: it creates the group if absent, otherwise
        /// empties it, then appends one elt2Name entry per endpoint. Any subNode other than UrlProp
        /// or enabled yields an empty child element. An exception is logged and returns false,
        /// possibly after the group has already been emptied.
        /// </summary>
        private bool replaceGroup(string elt1Name, string elt2Name, List<EndpointRegistry> eps, string reason,
                                  string subNode)
        {
            try
            {
                XmlNode child2;
                XmlNode rootNode = XmlDefinition.DocumentElement.ChildNodes[0];

                XmlNode node1 = rootNode.SelectSingleNode(elt1Name);
                if (node1 == null)
                {
                    node1 = XmlDefinition.CreateElement(elt1Name);
                    rootNode.AppendChild(node1);
                }
                else
                {
                    //remove all children
                    node1.RemoveAll();
                }

                foreach (EndpointRegistry ep in eps)
                {
                    XmlElement xmlEp = XmlDefinition.CreateElement(elt2Name);
                    setXmlAttributes(xmlEp, ep, reason);

                    child2 = XmlDefinition.CreateElement(subNode);

                    if (subNode == UrlProp)
                        child2.InnerText = ep.ProtectedEndpoint;
                    else if (subNode == "enabled")
                        child2.InnerText = ep.Enabled;

                    xmlEp.AppendChild(child2);
                    node1.AppendChild(xmlEp);
                }
            }
            catch (Exception e)
            {
                OutputLog.PROCESS_EXCEPTION("Error in replaceRouting", e, false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same rewrite as replaceGroup, but driven by tuples. Tuple Item5 becomes the child's text
        /// whatever subNode is.
        /// </summary>
        private bool replaceGroupFromTuples(string elt1Name, string elt2Name, string subNode,
            IEnumerable<Tuple<string, string, string, string, string>> tuples)
        {
            try
            {
                XmlNode child2;
                XmlNode rootNode = XmlDefinition.DocumentElement.ChildNodes[0];

                XmlNode node1 = rootNode.SelectSingleNode(elt1Name);
                if (node1 == null)
                {
                    node1 = XmlDefinition.CreateElement(elt1Name);
                    rootNode.AppendChild(node1);
                }
                else
                {
                    //remove all children
                    node1.RemoveAll();
                }

                foreach (Tuple<string, string, string, string, string> tp in tuples)
                {
                    XmlElement xmlEp = XmlDefinition.CreateElement(elt2Name);
                    setXmlAttributes(xmlEp, tp);

                    child2 = XmlDefinition.CreateElement(subNode);

                    child2.InnerText = tp.Item5;

                    xmlEp.AppendChild(child2);
                    node1.AppendChild(xmlEp);
                }
            }
            catch (Exception e)
            {
                OutputLog.PROCESS_EXCEPTION("Error in replaceRouting", e, false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Appends a key2 entry with a reason attribute and an id child to the key1 group. A
        /// duplicate id, or a group missing from the XML, raises an exception that is caught,
        /// logged, and turned into a false result.
        /// </summary>
        private bool addSpecialNode(string key1, string key2, string value, string reason)
        {
            try
            {
                XmlDocument dom = XmlDefinition;

                XmlNode matNode = dom.DocumentElement.ChildNodes[0].SelectSingleNode(key1);

                // Existing entries must each have an id child; one without it also ends in the
                // catch and a false result.
                foreach (XmlNode firstChild in matNode.SelectNodes(key2))
                {
                    XmlNode node = firstChild.SelectSingleNode("id");
                    if (node.InnerText.Equals(value))
                        throw new Exception("Node already on the list of 'Specials'! ");
                }

                XmlElement xmlElt = dom.CreateElement(key2);
                XmlNode xmlNode = dom.CreateElement("id");
                xmlNode.InnerText = value;
                XmlAttribute xmlAtribute = dom.CreateAttribute("reason");
                xmlAtribute.Value = reason;
                xmlElt.Attributes.Append(xmlAtribute);
                xmlElt.AppendChild(xmlNode);
                matNode.AppendChild(xmlElt);
                return true;
            }
            catch (Exception e)
            {
                OutputLog.PROCESS_EXCEPTION("Error adding " + key1 + "/" + key2 + "/" + value, e, false);
                return false;
            }
        }

        /// <summary>
        /// Same as the overload above, but copies each (name, value) pair in attributes onto the
        /// new entry instead of a single reason.
        /// </summary>
        private bool addSpecialNode(string key1, string key2, string value,
                                    List<Tuple<string, string>> attributes)
        {
            try
            {
                XmlDocument dom = XmlDefinition;

                XmlNode matNode = dom.DocumentElement.ChildNodes[0].SelectSingleNode(key1);

                foreach (XmlNode firstChild in matNode.SelectNodes(key2))
                {
                    XmlNode node = firstChild.SelectSingleNode("id");
                    if (node.InnerText.Equals(value))
                        throw new Exception("Node already on the list of 'Specials'! ");
                }

                XmlElement xmlElt = dom.CreateElement(key2);
                XmlNode xmlNode = dom.CreateElement("id");
                xmlNode.InnerText = value;
                foreach (Tuple<string, string> tp in attributes)
                {
                    XmlAttribute xmlAtribute = dom.CreateAttribute(tp.Item1);
                    xmlAtribute.Value = tp.Item2;
                    xmlElt.Attributes.Append(xmlAtribute);
                }

                xmlElt.AppendChild(xmlNode);
                matNode.AppendChild(xmlElt);
                return true;
            }
            catch (Exception e)
            {
                OutputLog.PROCESS_EXCEPTION("Error adding Special Node " + key1 + "/" + key2 + "/" + value, e, false);
                return false;
            }
        }

        /// <summary>
        /// The placeholder is skipped. Example: idx 7 renames to Intermediary 07. The directory
        /// name is read from the current XML before e_xml is replaced by fresh WSGateway XML, which
        /// drops all groups and resets the type. The new XML is then re-parsed.
        /// </summary>
        public void Anonymize(int idx)
        {
            if (e_name.Equals("no_intermediary"))
                return;
            string tmp = "Intermediary " + idx.ToString("00");
            OutputLog.TRACE(e_name + "\t" + tmp);
            e_name = tmp;
            e_xml = GetInitialIntermediaryXml(GetMonitorDirectoryName());
            readXml();
            e_sourceURL = "";
            e_description = "...";
        }

        /// <summary>
        /// Returns an empty string when no document is loaded or the directoryName node is missing.
        /// </summary>
        public string GetMonitorDirectoryName()
        {
            if (m_XmlDoc == null || m_XmlDoc.DocumentElement == null)
                return "";

            var dirNode = m_XmlDoc.DocumentElement.ChildNodes[0].SelectSingleNode(DirXmlNodeName);
            if (dirNode == null)
                return "";

            return dirNode.InnerText;
        }

        /// <summary>
        /// Changes only the in-memory XML, which SaveToDbRow persists later. Returns false when
        /// there is no document or no directoryName node.
        /// </summary>
        public bool SetMonitorDirectoryName(string dirName)
        {
            if (m_XmlDoc == null)
                return false;

            var dirNode = m_XmlDoc.DocumentElement.ChildNodes[0].SelectSingleNode(DirXmlNodeName);
            if (dirNode == null)
                return false;

            dirNode.InnerText = dirName;
            return true;
        }

        /// <summary>
        /// The HashSet removes duplicate providers; the order of the returned list is not
        /// guaranteed.
        /// </summary>
        public List<ApplEntity> GetAllProviders()
        {
            HashSet<ApplEntity> provs = new HashSet<ApplEntity>();
            foreach (EndpointDB ep in EndpointsDB)
                provs.Add(ep.ProvidingApplication);
            return provs.ToList<ApplEntity>();
        }

        public List<ApplEntity> GetAllConsumers()
        {
            HashSet<ApplEntity> cons = new HashSet<ApplEntity>();
            foreach (EndpointDB ep in EndpointsDB)
            {
                foreach (ApplEntity appl in ep.ConsumedByApplications)
                    cons.Add(appl);
            }
            return cons.ToList<ApplEntity>();
        }

        /// <summary>
        /// Every endpoint must have a providing application, because it is dereferenced without a
        /// check.
        /// </summary>
        public List<AdministratorEntity> GetAllProviderAdmins()
        {
            HashSet<AdministratorEntity> adms = new HashSet<AdministratorEntity>();
            foreach (EndpointDB ep in EndpointsDB)
            {
                foreach (AdministratorEntity adm in ep.ProvidingApplication.Administrators)
                    adms.Add(adm);
            }
            return adms.ToList<AdministratorEntity>();
        }

        public List<AdministratorEntity> GetAllConsumerAdmins()
        {
            HashSet<AdministratorEntity> adms = new HashSet<AdministratorEntity>();
            foreach (EndpointDB ep in EndpointsDB)
            {
                foreach (ApplEntity a in ep.ConsumedByApplications)
                {
                    foreach (AdministratorEntity adm in a.Administrators)
                        adms.Add(adm);
                }
            }
            return adms.ToList<AdministratorEntity>();
        }

        /// <summary>
        /// The product column is optional. Blank XML is replaced by InitialXmlString, the text left
        /// by the last GetInitialIntermediaryXml call. The result is readXml's parse outcome.
        /// </summary>
        public bool LoadFromDB(DataRow row)
        {
            if (!base.LoadFromDB(row))
                return false;
            if (row.Table.Columns.Contains("product"))
                e_product = row.Field<string>("product");
            if (e_xml == null || e_xml.Trim().Length == 0)
                e_xml = InitialXmlString;
            return readXml();
        }

        /// <summary>
        /// Replaces m_XmlDoc and m_type. The root type attribute must equal the name of the first
        /// child element. For example, type WSGateway with a MessageBroker child is reported in a
        /// message box and returns false. Malformed XML or a missing type attribute is caught and
        /// also returns false.
        /// </summary>
        private bool readXml()
        {
            try
            {
                m_XmlDoc = new XmlDocument();
                m_XmlDoc.LoadXml(e_xml);

                XmlNode baseDoc = m_XmlDoc.DocumentElement.ChildNodes[0];
                m_type = m_XmlDoc.DocumentElement.Attributes["type"].Value;
                XmlNamespaceManager xnsman = new XmlNamespaceManager(m_XmlDoc.NameTable);

                if (!m_type.Equals(baseDoc.Name))
                {
                    PROCESS_ERROR(
                        "XML definition of the intermediary " + Name + " has no correct type: " + m_type + " <> " +
                        baseDoc.Name, true);
                    MessageBox.Show(m_lastError, "Edit this intermediary before attempting registry load",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                PROCESS_EXCEPTION("Error reading XML definition of the interemediary " + Name, ex);
                return false;
            }
        }

        /// <summary>
        /// A host that already has deployed applications is refused and the host stays unchanged. A
        /// host without addresses is still assigned and marked as infrastructure, but the domain's
        /// address list is not refreshed.
        /// </summary>
        public void SetHost(HostEntity host)
        {
            if (host.DeployedApplications.Count > 0)
            {
                MessageBox.Show(
                    "Host: " + host.VerboseName + " has deployed applications and cannot be used as a host for the intermediary: " +
                    Name, "TalbeTo Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            m_host = host;
            host.IsInfrastructureHost = true;
            if (host.Addresses.Count == 0)
            {
                MessageBox.Show(
                    "Host: " + host.VerboseName + " hosting intermediary: " + Name + " has no addresses assigned!",
                    "TalbeTo Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            RefreshHostAddressesInDomain(m_serviceDomain);
        }

        /// <summary>
        /// Collects every address of every intermediary host in the domain, keeping duplicates, and
        /// replaces the domain's entry in the static map.
        /// </summary>
        public static void RefreshHostAddressesInDomain(ServiceDomainEntity dom)
        {
            List<string> lstHostAdr = new List<string>();
            foreach (IntermediaryEntity i in SoaBrowser.GetIntermediariesFor(dom))
            {
                if (i.Host != null)
                    foreach (AddressEntity adr in i.Host.Addresses)
                        lstHostAdr.Add(adr.Address);
            }
            c_intermediaryHostAdresses[dom] = lstHostAdr;
        }

        /// <summary>
        /// Takes a new id before saving. A failed save returns -1, although e_id keeps the new id.
        /// </summary>
        public long SaveNewToDbRow(DataRow row)
        {
            e_id = SoaBrowser.NextIntermediaryId();
            row["id"] = e_id;
            if (SaveToDbRow(row))
                return e_id;
            return -1;
        }

        /// <summary>
        /// A missing registry is written as DEF_NUM. e_xml is refreshed from m_XmlDoc, so in-memory
        /// XML edits reach the row here.
        /// </summary>
        public bool SaveToDbRow(DataRow row)
        {
            row["ServiceDomain"] = m_serviceDomain.IdDB;
            row["RuntimeRegistry"] = m_registry == null ? SoaBrowser.DEF_NUM : m_registry.IdDB;
            row["InfrastructureDomain"] = SoaBrowser.DEF_NUM;
            row["uuidExt"] = e_uuid;
            if (row.Table.Columns.Contains("product"))
                row["product"] = e_product;
            if (m_XmlDoc != null)
                e_xml = m_XmlDoc.InnerXml;
            return base.SaveToDbRow(row);
        }

        /// <summary>
        /// Column 0 shows the labels and stores each property key in the cell Tag. The grid gets
        /// startRow plus five rows.
        /// </summary>
        internal override void PopulateGridPropertyNames(DataGridView grid, int startRow = 0)
        {
            grid.Columns[1].HeaderText = OwnGridTitle;
            grid.Columns[0].HeaderText = OwnGridIndicator;

            List<Tuple<string, string>> nameValuePairs = ownGridSetup();
            grid.RowCount = nameValuePairs.Count + startRow;

            for (int i = 0; i < nameValuePairs.Count; i++)
            {
                ((DataGridViewTextBoxCell)grid.Rows[startRow + i].Cells[0]).Value = nameValuePairs[i].Item2;
                ((DataGridViewTextBoxCell)grid.Rows[startRow + i].Cells[0]).Tag = nameValuePairs[i].Item1;
                grid.Rows[startRow + i].Cells[0].ReadOnly = true;
            }
        }

        /// <summary>
        /// Clears the grid, writes the labels, then fills column 1 in the row order of
        /// ownGridSetup. The type row is always read-only. Errors are logged and return false.
        /// </summary>
        public override bool PopulateOwnDataGrid(DataGridView grid, int startRow = 0, bool allowEdit = true)
        {
            try
            {
                grid.Rows.Clear();
                grid.Tag = this;
                PopulateGridPropertyNames(grid, startRow);
                cleanupOwnDataGrid(grid, startRow);

                int rw = startRow;
                grid.Rows[rw].Cells[1].ReadOnly = true;
                ((DataGridViewTextBoxCell)grid.Rows[rw++].Cells[1]).Value = m_type;
                grid.Rows[rw].Cells[1].ReadOnly = !allowEdit;
                ((DataGridViewTextBoxCell)grid.Rows[rw++].Cells[1]).Value = Name;
                grid.Rows[startRow + 3].Cells[1].ReadOnly = true;
                ((DataGridViewTextBoxCell)grid.Rows[rw++].Cells[1]).Value = Product;
                grid.Rows[rw].Cells[1].ReadOnly = !allowEdit;
                ((DataGridViewTextBoxCell)grid.Rows[rw++].Cells[1]).Value = e_sourceURL;
                grid.Rows[startRow + 2].Cells[1].ReadOnly = !allowEdit;
                ((DataGridViewTextBoxCell)grid.Rows[rw++].Cells[1]).Value = e_description;
                grid.ClearSelection();
                return true;
            }
            catch (Exception ex)
            {
                PROCESS_EXCEPTION("Internal Error in OrgEntity.PopulateOwnDataGrid, Service: " + Name, ex);
                return false;
            }
        }

        /// <summary>
        /// Five (property key, label) pairs. Their order must match the value rows that
        /// PopulateOwnDataGrid writes.
        /// </summary>
        internal override List<Tuple<string, string>> ownGridSetup()
        {
            return new List<Tuple<string, string>>()
            {
                Tuple.Create<string, string>(KindProp ,"Kind"), 
                Tuple.Create<string, string>(NameProp, "Name"),
                Tuple.Create<string, string>("product", "Product"),
                Tuple.Create<string, string>(UrlProp, "Link to Additional Info"),
                Tuple.Create<string, string>(DescProp, "Description")
            };
        }

        /// <summary>
        /// The inner exception message is appended directly, with no separator. Example: message A
        /// with inner B gives " ERROR: AB". The combined text is stored in m_lastError and logged
        /// on two lines.
        /// </summary>
        public void PROCESS_EXCEPTION_EXT(string context, Exception ex)
        {
            string exmsg = " ERROR: " + ex.Message +
                           (ex.InnerException != null ? ex.InnerException.Message : "");
            m_lastError = context + exmsg;
            OutputLog.LOG(context, OutputLog.LOG_TYPE.ERROR);
            OutputLog.LOG("  >>   " + exmsg, OutputLog.LOG_TYPE.ERROR);
        }
    }
}
