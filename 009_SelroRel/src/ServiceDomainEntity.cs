/*
 * Represents one service domain: its deployed applications (held as children of the base entity),
 * its hosts and intermediaries, and a dictionary of mediated endpoints keyed by intermediary-given
 * id. BuildDictionaryOfMediatedEndpointsDB fills that dictionary from loaded endpoints, and the
 * endpoint lookups and AllMediatedEndpoints read from it, so they find nothing until it has run.
 * Host membership comes either from AssociateHosts, which scans SoaBrowser.AllHosts, or from
 * AddHost and RemoveHost. Verification methods report inconsistencies through OutputLog, and
 * saving a new domain takes a fresh id from SoaBrowser.
 */
using System.Data;

namespace SelroRel 
{
    public class ServiceDomainEntity : SoaEntity, IComparable
    {
        /// <summary>
        /// Includes dummy intermediaries; Intermediaries filters them out, while ApiGateways does
        /// not.
        /// </summary>
        private List<IntermediaryEntity> m_intermediaries = new List<IntermediaryEntity>();


        /// <summary>
        /// Keyed by IntermediaryGivenId; after a build it holds only this domain's endpoints that
        /// are not named direct_endpoint.
        /// </summary>
        private Dictionary<string, EndpointDB> m_allMediatedEndpointsDB = new Dictionary<string, EndpointDB>(); //Mediated endpoints Dctnry used when importing data from SoaScape.xml
        public Dictionary<string, EndpointDB> DictionaryOfEndpoints { get { return m_allMediatedEndpointsDB; } }
        /// <summary>
        /// Entries displaced by a later endpoint with the same id on the same intermediary; null
        /// until the dictionary is first built.
        /// </summary>
        private List<EndpointDB> m_duplicatedEndpoints;
        public List<EndpointDB> DuplicatedEndpoints { get { return m_duplicatedEndpoints; } }
        private List<EndpointDB> m_allMedEndpointsDB;
        /// <summary>
        /// Lazily cached snapshot of the dictionary's values. It is cleared only by
        /// BuildDictionaryOfMediatedEndpointsDB, so changes made through DictionaryOfEndpoints
        /// after the first read are not reflected.
        /// </summary>
        public List<EndpointDB> AllMediatedEndpoints { get { if (m_allMedEndpointsDB == null) 
                    m_allMedEndpointsDB = m_allMediatedEndpointsDB.Values.ToList(); 
                return m_allMedEndpointsDB; } } //list from SoaScape.xml

        /// <summary>
        /// Every child is cast to ApplEntity; a child of any other type makes Cast throw
        /// InvalidCastException.
        /// </summary>
        public List<ApplEntity> DeployedApplications { get { return (m_children.Cast<ApplEntity>()).ToList(); } }
        private List<HostEntity> m_hosts = new List<HostEntity>();
        public List<HostEntity> Hosts { get { return m_hosts; } }
        public List<IntermediaryEntity> Intermediaries { get { return m_intermediaries.FindAll(i => !i.IsDummy); } }
        public List<IntermediaryEntity> ApiGateways { get { return m_intermediaries.FindAll(i => i.IsApiGateway == true); } }

        /// <summary>
        /// Hosts of non-dummy intermediaries that have one; a host shared by two intermediaries
        /// appears twice.
        /// </summary>
        public List<HostEntity> AllInfraHosts { get { return Intermediaries.FindAll(im => im.Host != null).ConvertAll(i => i.Host).ToList(); } }
        public List<AddressEntity> AllInfraAddresses 
        { 
            get 
            {
                List<AddressEntity> ret = new List<AddressEntity>();
                foreach (HostEntity host in AllInfraHosts)
                {
                    ret.AddRange(host.Addresses);
                }
                return ret; 
            } 
        }
        /// <summary>
        /// Same addresses as AllInfraAddresses, returned as strings.
        /// </summary>
        public List<string> AllInfraAddressesStr
        {
            get
            {
                List<AddressEntity> ret = new List<AddressEntity>();
                foreach (HostEntity host in AllInfraHosts)
                {
                    ret.AddRange(host.Addresses);
                }
                return ret.ConvertAll(a => a.Address);
            }
        }

        /// <summary>
        /// Flattens the services of every deployed application, keeping duplicates.
        /// </summary>
        public override List<ServiceEntity> DeployedServices 
        { 
            get 
            {
                List<ServiceEntity> ret = new List<ServiceEntity>();
                foreach (ApplEntity appl in m_children.Cast<ApplEntity>().ToList())
                {
                    ret.AddRange(appl.DeployedServices);
                }
                return ret;
            } 
        }

        public ServiceDomainEntity()
        {
        }
        public RegistryReconciler Reconciler { get { return m_reconciler; } }
        private RegistryReconciler m_reconciler;
        /// <summary>
        /// Replaces any existing reconciler with a new one bound to this domain.
        /// </summary>
        public void AcquireNewReconciler() 
        { 
            m_reconciler = new RegistryReconciler(this); 
        }
        /// <summary>
        /// Keeps the name and alias equal.
        /// </summary>
        public void ChangeName(string newName)
        {
            e_name = newName;
            m_alias = newName;
        }
        public List<ApplEntity> DeployedProviders { get { return DeployedApplications.FindAll(a => a.HasServices); } }
        public List<ApplEntity> DeployedConsumers { get { return DeployedApplications.FindAll(a => a.IsConsumer); } }

        /// <summary>
        /// Rebuilds the list from scratch, so hosts added with AddHost whose ServiceDomain is not
        /// this domain are dropped.
        /// </summary>
        public void AssociateHosts()
        {
            m_hosts = new List<HostEntity>();
            foreach (HostEntity host in SoaBrowser.AllHosts)
            {
                if (host.ServiceDomain == this)
                    m_hosts.Add(host);
            }
        }
        public void AddHost(HostEntity host)
        {
            if (!m_hosts.Contains(host))
                m_hosts.Add(host);
        }

        public void AddIntermediary(IntermediaryEntity intermediary)
        {
            m_intermediaries.Add(intermediary);
        }
        public void RemoveHost(HostEntity host)
        {
            if (m_hosts.Contains(host))
                m_hosts.Remove(host);
        }

        public void RemoveIntermediary(IntermediaryEntity intermediary)
        {
            if (m_intermediaries.Contains(intermediary))
                m_intermediaries.Remove(intermediary);
        }
        /// <summary>
        /// Uses only the current m_hosts, so the result depends on AssociateHosts or AddHost having
        /// run.
        /// </summary>
        public List<HostEntity> GetHostsWithMultipleApps()
        {
            return m_hosts.FindAll(h => h.Applications.Count > 1);
        }
        /// <summary>
        /// Maps each deployed application through OriginAppl twice and keeps distinct results, so
        /// several deployments resolving to one application yield a single entry.
        /// </summary>
        public List<ApplEntity> GetApplicationsDeployed()
        {
            List<ApplEntity> allApplsDeployed = new List<ApplEntity>();
            foreach (ApplEntity depl in m_children.Cast<ApplEntity>().ToList())
            {
                ApplEntity appl = depl.OriginAppl.OriginAppl;

                if (!allApplsDeployed.Contains(appl))
                    allApplsDeployed.Add(appl);
            }
            return allApplsDeployed;
        }
        /// <summary>
        /// Concatenates Services of each result of GetApplicationsDeployed, with no deduplication
        /// across applications.
        /// </summary>
        public List<ServiceEntity> GetServicesDeployed ()
        {
            List<ServiceEntity> ret = new List<ServiceEntity>();
            foreach (ApplEntity appl in GetApplicationsDeployed())
            {
                ret.AddRange(appl.Services);
            }

            return ret;
        }
        /// <summary>
        /// Maps each service of the application's deployments in this domain through OriginService
        /// twice; Distinct then removes repeats using the services' equality.
        /// </summary>
        public List<ServiceEntity> GetServicesDeployedOf(ApplEntity appl)
        {
            List<ServiceEntity> ret = new List<ServiceEntity>();
            foreach (ApplEntity deply in appl.DeployedInDomain(this))
            {
                foreach (ServiceEntity deplS in deply.Services)
                {
                    ret.Add(deplS.OriginService.OriginService);
                }
            }


            return ret.Distinct().ToList(); ;
        }
        /// <summary>
        /// Same mapping and deduplication as GetServicesDeployedOf, applied to consumed services.
        /// </summary>
        public List<ServiceEntity> GetServicesUsedBy(ApplEntity appl)
        {
            List<ServiceEntity> ret = new List<ServiceEntity>();
            foreach (ApplEntity deply in appl.DeployedInDomain(this))
            {
                foreach (ServiceEntity deplS in deply.ConsumedServices)
                {
                    ret.Add(deplS.OriginService.OriginService);
                }
            }
            return ret.Distinct().ToList(); ;
        }

        /// <summary>
        /// Returns null when the id is absent.
        /// </summary>
        public EndpointDB EndpointWithId(string intermediaryGivenId)
        {
            EndpointDB endpoint = null;
            m_allMediatedEndpointsDB.TryGetValue(intermediaryGivenId, out endpoint);
            
            return endpoint;
        }

        /// <summary>
        /// Linear scan returning the first match in dictionary enumeration order, or null.
        /// </summary>
        public EndpointDB EndpointWithRegistryUrl(string registryUrl)
        {
            foreach (EndpointDB endpoint in m_allMediatedEndpointsDB.Values)
            {
                if (endpoint.UrlRegistryFolder.Equals(registryUrl))
                    return endpoint;
            }

            return null;
        }

        /// <summary>
        /// Only deployment-realm applications are accepted; any other realm throws before anything
        /// is added.
        /// </summary>
        public void AddDeployedApplication(ApplEntity appl)
        {
            if (appl.EntityRealm != Realm.Deployment)
                throw new Exception("Adding application from the wrong realm");
            AddChild(appl);
        }
        //Service domain must be set
        public void BuildDictionaryOfMediatedEndpointsDB(List<EndpointDB> dbEndpoints)
        {
            // Resetting the cached list makes AllMediatedEndpoints rebuild from the new
            // dictionary.
            m_allMediatedEndpointsDB = new Dictionary<string, EndpointDB>();
            m_allMedEndpointsDB = null;
            m_duplicatedEndpoints = new List<EndpointDB>();
            foreach (EndpointDB endpoint in dbEndpoints)
            {
                // Endpoints of other domains, and those named direct_endpoint, are left out.
                if (this != endpoint.ServiceDomain || endpoint.IntermediaryGivenName.Equals("direct_endpoint"))
                    continue;

                if (!m_allMediatedEndpointsDB.ContainsKey(endpoint.IntermediaryGivenId))
                    m_allMediatedEndpointsDB.Add(endpoint.IntermediaryGivenId, endpoint);
                else
                {
                    // On an id collision, the same object is logged and ignored. An endpoint on a
                    // different intermediary is logged as critical, and the first entry is kept.
                    // On the same intermediary the later endpoint replaces the earlier one, which
                    // is recorded as a duplicate. Example: endpoints x then x2, both with id A on
                    // intermediary I, leave x2 in the dictionary and x in the duplicates list.
                    EndpointDB dup = m_allMediatedEndpointsDB[endpoint.IntermediaryGivenId];

                    if (endpoint == dup)
                    {
                        OutputLog.LOG("Endpoint already in the dictionary (BuildDictionaryOfMediatedEndpointsDB)", OutputLog.LOG_TYPE.ERROR);
                        continue;
                    }
                    else if (endpoint.Intermediary != dup.Intermediary) 
                    {
                        OutputLog.LOG($"Duplicated Endpoint ID {endpoint.IntermediaryGivenId} between {endpoint.Intermediary.Name} and {dup.Intermediary.Name}!", 
                            OutputLog.LOG_TYPE.CRITICAL);
                        continue;
                    }
                    m_allMediatedEndpointsDB[endpoint.IntermediaryGivenId] = endpoint;
                    m_duplicatedEndpoints.Add(dup);
                }
            }

            // Reports the count and each displaced entry at error level.
            if (m_duplicatedEndpoints.Count > 0)
            {
                OutputLog.LOG("Duplicated Endpoints found in " + Name + ": " + m_duplicatedEndpoints.Count.ToString(), OutputLog.LOG_TYPE.ERROR);
                foreach (EndpointDB endpoint in m_duplicatedEndpoints)
                {
                    OutputLog.LOG("  >>Duplicated Endpoint " + endpoint.LongName, OutputLog.LOG_TYPE.ERROR);
                }
            }

                
        }


        /// <summary>
        /// Returns only a header line, since findings go to OutputLog. For each deployed service it
        /// warns when a mediated endpoint's Infrastructure flag differs from the service's, and
        /// logs an error when the service has no direct endpoint.
        /// </summary>
        public List<string> VerifyEndpointsAndConsumers()
        {
            List<string> ret = new List<string>();

            ret.Add("Verfying Endpoints and (the deployment level) consumer-provider relationships in " + Name);

            foreach (ApplEntity depl in m_children)
            {
                foreach (ServiceEntity deplProv in depl.Services)
                {
                    bool directEndpointFound = false;
                    foreach (EndpointEntity dplEp in deplProv.Endpoints)
                    {
                        if (dplEp.IsDirectEndpoint)
                            directEndpointFound = true;
                        else
                        {
                            if (deplProv.Infrastructure != dplEp.Infrastructure)
                                OutputLog.LOG("-- Inconsistent infrastructure flags -- " + deplProv.VerboseName + 
                                    " (= " + deplProv.Infrastructure.ToString() + ") endpoint: " + dplEp.IntermediaryGivenName + 
                                    " (= " + dplEp.Infrastructure.ToString() +
                                    "  flags: " + (dplEp.Flags & EndpointEntity.Markings.AllInfraButTunnel).ToString() + ")",
                                    OutputLog.LOG_TYPE.WARNING);
                        }
                    }
                    if (!directEndpointFound)
                        OutputLog.LOG("-- Deployed Service " + deplProv.VerboseName + " has no direct endpoint!", OutputLog.LOG_TYPE.ERROR);

                }
            }

            return ret;
        }

        public List<string> VerifyDeploymentInfo()
        {
                      
            List<string> ret = new List<string>();

            // After the header, collects the messages from TraverseRuntimeInfo(true) for each
            // deployed application.
            ret.Add("Verfying the database against the registry from the perspective of applications deployed in " + Name);
            foreach (ApplEntity depl in m_children)
            {
                ret.AddRange(depl.TraverseRuntimeInfo(true));
            }

            return ret;
        }
        //for when we have and provide runtime info
        Dictionary<string, ApplEntity> m_deployedApplsByAddress = new Dictionary<string, ApplEntity>();

        /// <summary>
        /// When the address map has any entry it alone is consulted, and a miss returns null. When
        /// the map is empty, children are scanned and the first whose HostAddress equals the
        /// address is returned.
        /// </summary>
        public ApplEntity DeplApplicationsWithAddress(string address)
        {
            ApplEntity ret = null;
            if (m_deployedApplsByAddress.Count > 0)
            {
                m_deployedApplsByAddress.TryGetValue(address, out ret);
                return ret;
            }
            else
            {
                foreach (ApplEntity appl in m_children)
                {
                    if (appl.HostAddress.Equals(address))
                        return appl;
                }
            }
            return null;


        }
        /// <summary>
        /// Exact string match on ProtectedEndpoint; returns every matching endpoint, possibly none.
        /// </summary>
        public List<EndpointEntity> EndpointsWithProtectedEP(string address)
        {
            List<EndpointEntity> ret = new List<EndpointEntity>();
            foreach (EndpointDB endpoint in m_allMediatedEndpointsDB.Values)
            {
                if (endpoint.ProtectedEndpoint.Equals(address))
                    ret.Add(endpoint);
            }
            return ret;
        }
        /// <summary>
        /// Matches ProtectedEndpointButHost exactly instead of the full protected endpoint.
        /// </summary>
        public List<EndpointEntity> EndpointsWithServiceLocation(string serviceLocation)
        {
            List<EndpointEntity> ret = new List<EndpointEntity>();
            foreach (EndpointDB endpoint in m_allMediatedEndpointsDB.Values)
            {
                if (endpoint.ProtectedEndpointButHost.Equals(serviceLocation))
                    ret.Add(endpoint);
            }
            return ret;
        }

        /// <summary>
        /// First endpoint with an equal resolution path in dictionary order, or null.
        /// </summary>
        public EndpointEntity EndpointWithResolutionPath(string resolutionPath)
        {
            foreach (EndpointDB endpoint in m_allMediatedEndpointsDB.Values)
            {
                if (endpoint.ResolutionPath.Equals(resolutionPath))
                    return endpoint;
            }
            return null;
        }

        /// <summary>
        /// Returns at once while m_deleting is set, so SoaBrowser.DeleteServiceDomain is not
        /// entered again for this domain.
        /// </summary>
        public override void Delete()
        {
            if (m_deleting == true)
                return;
            SoaBrowser.DeleteServiceDomain(this);
        }
        /// <summary>
        /// Assigns and writes the next id from SoaBrowser before saving; returns -1 if the save
        /// reports failure, though the new id stays assigned.
        /// </summary>
        public long SaveNewToDbRow(DataRow row)
        {
            e_id = SoaBrowser.NextServiceDomainId();
            row["id"] = e_id;
            if (SaveToDbRow(row))
                return e_id;
            else
                return -1;
        }
        /// <summary>
        /// Organization is always written as 0 before the base class writes its own columns.
        /// </summary>
        public bool SaveToDbRow(DataRow row)
        {
            row["Organization"] = 0;

            return base.SaveToDbRow(row);
        }

    }
}
