/*
 * Holds the service-landscape model as static in-memory lists and moves it between those lists and
 * a database file. LoadDB resets the model and reads each table in a fixed order. For each table
 * it records the highest id so the Next*Id counters continue above it, builds one entity per row,
 * and links that entity by database id to entities loaded earlier. Steps that would form a cycle
 * between tables wait until every table has been read. Add*, Create* and Delete* methods keep the
 * lists in step with edits. The Verify* and Detect* methods walk the loaded lists to report, and
 * sometimes repair, inconsistencies.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Linq;

using SoaScapeSec;
using BRIVANIX;
using ApiUseInfo;
using PluginHandler;


namespace SelroRel
{
    /// <summary>
    /// Static, so the loaded model lives once per process and every caller shares it. No member
    /// takes a lock, so loading and editing are expected to run on one thread, and a LoadDB run
    /// replaces the lists that other code may still be reading.
    /// </summary>
    public static class SoaBrowser
    {
        /// <summary>
        /// Endpoint rows whose intermediary name equals this value are direct endpoints.
        /// loadEndpoints and DeleteEndpoint both use this test to choose between c_directEps and
        /// c_mediatedEps, so the two must stay consistent.
        /// </summary>
        public const string DirectEndpointName = "direct_endpoint";
        /// <summary>
        /// AddServiceDomain creates one intermediary with this name in every new domain.
        /// AddIntermediary lets this name repeat across domains while all other names must be
        /// unique. GetIntermediariesFor hides it and DummyIntermediaryFor returns it.
        /// </summary>
        public const string DummyIntermediaryName = "no_intermediary";
        public const string DEF_TXT = "";
        public const int DEF_NUM = -13021980;

        /// <summary>
        /// Stays 0 until LoadDB runs. LoadDB then sets it to the leading dot-separated part of the
        /// current product version, so "4.2.1" gives 4.
        /// </summary>
        private static int c_majorVersion = 0;

        public static int MajorVersion { get { return c_majorVersion; } }
        #region ContentsAccess

        /// <summary>
        /// Linear scan with exact, case-sensitive string.Equals that returns the first domain with
        /// that name, or null. AddServiceDomain relies on the null result to reject duplicate
        /// names.
        /// </summary>
        public static ServiceDomainEntity GetServiceDomain(string domainName)
        {
            foreach(ServiceDomainEntity domain in c_serviceDomains)
            {
                if (domain.Name.Equals(domainName))
                    return domain;
            }

            return null;
        }

        /// <summary>
        /// Read by ProcessRuntimeUseDelete and ProcessDeployedApplicationDelete, which index it by
        /// service domain. It must already hold an entry for that domain before either method runs,
        /// because the Dictionary indexer throws KeyNotFoundException for a missing key.
        /// </summary>
        public static Dictionary<ServiceDomainEntity, List<EndpointPolicy>> PoliciesDictionary { get; set; }

        /// <summary>
        /// List.Find returns the first organization whose name matches exactly, or null when none
        /// does.
        /// </summary>
        public static OrgEntity GetOrganization(string orgName)
        {
            return c_organizations.Find(delegate (OrgEntity org) { return org.Name.Equals(orgName); });
        }

        public static HostingEntity GetHostingEnv(string hostingName)
        {
            return c_hostingEnvs.Find(delegate (HostingEntity env) { return env.Name.Equals(hostingName); });
        }

        /// <summary>
        /// Returns the first organization flagged as home, or null if none is flagged. The
        /// internal/external business-unit split and verifyBusinessUnits both depend on this flag.
        /// </summary>
        public static OrgEntity HomeOrganization
        {
            get { return c_organizations.Find(delegate (OrgEntity o) { return o.IsHomeOrganization; }); }
        }

        /// <summary>
        /// Returns the first hosting environment flagged as default, or null. VerifyHostEnvs
        /// creates one when this is null and then attaches every host that has no environment to
        /// it.
        /// </summary>
        public static HostingEntity DefaultHostingEnv
        {
            get { return c_hostingEnvs.Find(delegate (HostingEntity h) { return h.IsDefault; }); }
        }

        /// <summary>
        /// Both names must match, so the same business-unit name can appear under different
        /// organizations without ambiguity. Each unit must have an Organization set, or the lambda
        /// throws.
        /// </summary>
        public static BusinessUnitEntity GetBusinessUnit(string buName, string orgName)
        {
            return c_businessUnits.Find(bu => bu.Organization.Name.Equals(orgName) && bu.Name.Equals(buName));
        }

        public static Security Secure { get { return c_security; } }

        public static string LastError { get { return c_lastError; } }

        /// <summary>
        /// Rebuilt from c_dbFileName on every read. SetDbName, LoadDB and LoadHousekeepingFromDB
        /// therefore change which file later UtilDB connections open.
        /// </summary>
        public static string ConnectionString { get { return ("Data Source=" + c_dbFileName + ";Version=3;"); } }
        public static string DatabaseName { get { return c_dbFileName; } }

        public static List<OrgEntity> AllOrganizations { get { return c_organizations; } }
        public static List<IntermediaryEntity> AllIntermediaries { get { return c_intermediaries; } }
        public static List<HostEntity> AllHosts { get { return c_hosts;  } }
        public static List<HostingEntity> AllHostingEnvs { get { return c_hostingEnvs; } }
        public static List<AddressEntity> AllAddresses { get { return c_addresses; } }
        public static List<PolicyKey> AllPolicyKeys { get { return c_policyKeys; } }
        public static List<BusinessUnitEntity> AllBusinessUnits { get { return c_businessUnits; } }
        /// <summary>
        /// FindAll builds a new list on every call, so changing the result does not touch the
        /// model. A business unit without an Organization makes the filter throw.
        /// </summary>
        public static List<BusinessUnitEntity> AllInternalBusinessUnits { get { return c_businessUnits.FindAll(delegate (BusinessUnitEntity bu) { return bu.Organization.IsHomeOrganization; }); } }
        /// <summary>
        /// The complement of AllInternalBusinessUnits: units whose organization is not the home
        /// one. It is also a fresh list on every call.
        /// </summary>
        public static List<BusinessUnitEntity> AllExternalBusinessUnits { get { return c_businessUnits.FindAll(delegate (BusinessUnitEntity bu) { return !bu.Organization.IsHomeOrganization; }); } }
        public static List<AdministratorEntity> AllAdministrators { get { return c_administrators; } }
        public static List<ApplEntity> AllApplications { get { return c_applications; } }
        public static List<ApplEntity> AllApplVersions { get { return c_applicationVersions; } }
        public static List<ApplEntity> AllDeployedApplications { get { return c_deployedApplications; } }
        public static List<CompositeApplEntity> AllComposites { get { return c_compositeApps; } } 
        public static List<ServiceEntity> AllServices { get { return c_services; } }
        public static List<ServiceEntity> AllServiceVersions { get { return c_serviceVersions; } }
        public static List<ServiceEntity> AllDeployedServices { get { return c_deployedServices; } }
        public static List<EndpointDB> AllMediatedEndpointsDB { get { return c_mediatedEps; } }
        public static List<EndpointDB> AllDirectEndpointsDB { get { return c_directEps; } }
        public static List<ServiceDomainEntity> AllServiceDomains { get { return c_serviceDomains; } }
        /// <summary>
        /// The first registry in the list is treated as the current one. The result is null when no
        /// registry was loaded or added, and AddIntermediary then passes that null to the
        /// constructor of a registry-using intermediary.
        /// </summary>
        public static RegistryEntity CurrentRegistryEntity { get {
                if (c_registryEntities.Count == 0)
                    return null;
                else
                    return c_registryEntities.First ();
            } }
        public static List<LinkEntity> AllDesignTimeLinks { get { return c_designTimeLinks; } }
        public static List<LinkEntity> AllRuntimeLinks { get { return c_runtimeLinks; } }
        public static List<ConnectorEntity> AllConnectors { get { return c_connectors; } }
        public static List<ConnectorEntity> AllDeployedConnectors { get { return c_deployedConnectors; } }
        #endregion
        #region IdManagement
        /// <summary>
        /// Each Next*Id increments its counter before returning it. After InitializeModel (counter
        /// -1) the first id is 0. After a load the counter holds the table's highest id, so a table
        /// whose largest id is 41 hands out 42 next. Before either has run, the counter is -1000
        /// and the first call returns -999.
        /// </summary>
        public static int NextHousekeepingId() { c_lastHousekeepingId++; return c_lastHousekeepingId; }
        public static int NextRegistryId() { c_lastRegistryId++; return c_lastRegistryId; }
        public static int NextServiceDomainId() { c_lastServiceDomainId++; return c_lastServiceDomainId; }
        public static int NextOrganizationId() { c_lastOrganizationId++; return c_lastOrganizationId; }
        public static int NextBusinessUnitId() { c_lastBusinessUnitId++; return c_lastBusinessUnitId; }
        public static int NextHostingEnvId() { c_lastHostingEnvId++; return c_lastHostingEnvId; }
        public static int NextAdministratorId() { c_lastAdministratorId++; return c_lastAdministratorId; }
        public static int NextApplicationId() { c_lastApplicationId++; return c_lastApplicationId; }
        public static int NextApplicationVersionId() { c_lastApplicationVersionId++; return c_lastApplicationVersionId; }
        public static int NextDeployedApplicationId() { c_lastDeployedApplicationId++; return c_lastDeployedApplicationId; }
        public static int NextCompositeId() { c_lastCompositeId++; return c_lastCompositeId; }
        public static int NextEndpointId() { c_lastEndpointId++; return c_lastEndpointId; }
        public static int NextServiceId() { c_lastServiceId++; return c_lastServiceId; }
        public static int NextServiceVersionId() { c_lastServiceVersionId++; return c_lastServiceVersionId; }
        public static int NextDeployedServiceId() { c_lastDeployedServiceId++; return c_lastDeployedServiceId; }
        public static int NextConnectorId() { c_lastConnectorId++; return c_lastConnectorId; }
        public static int NextDeployedConnectorId() { c_lastDeployedConnectorId++; return c_lastDeployedConnectorId; }
        public static int NextRuntimeUseId() { c_lastRuntimeUseId++; return c_lastRuntimeUseId; }
        public static int NextDesignTimeUseId() { c_lastDesignTimeUseId++; return c_lastDesignTimeUseId; }
        /// <summary>
        /// These guarded counters also throw when the new value is negative. That happens if they
        /// are used before InitializeModel or a load has reset them from -1000, or after
        /// getCurrentMaxIdFromDB returned -10000 for a failed query (the next id is then -9999). It
        /// also happens when an increment past int.MaxValue wraps around in the default unchecked
        /// context.
        /// </summary>
        public static int NextHostId() { c_lastHostId++; if (c_lastHostId < 0) throw new Exception("NextHostId negative! (" + c_lastHostId + ")"); return c_lastHostId; }
        public static int NextIntermediaryId() { c_lastIntermediaryId++; if (c_lastIntermediaryId < 0) throw new Exception("NextIntermediaryId negative! (" + c_lastIntermediaryId + ")"); return c_lastIntermediaryId; }
        public static int NextAddressId() { c_lastAddressId++; if (c_lastAddressId < 0) throw new Exception("NextAddressId negative! (" + c_lastAddressId + ")"); return c_lastAddressId; }
        public static int NextPolicyKeyId() { c_lastPolicyKeyId++; if (c_lastPolicyKeyId < 0) throw new Exception("NextPolicyKeyId negative! (" + c_lastPolicyKeyId + ")"); return c_lastPolicyKeyId; }
        public static int NextApplication2PolicyKeyId() { c_lastAppl2PolicyKeyId++; if (c_lastAppl2PolicyKeyId < 0) throw new Exception("c_lastAppl2PolicyKeyId negative! (" + c_lastAppl2PolicyKeyId + ")"); return c_lastAppl2PolicyKeyId; }
        public static int NextDeployedApp2PolicyKeyId() { c_lastDeployedAppl2PolicyKeyId++; if (c_lastDeployedAppl2PolicyKeyId < 0) throw new Exception("NextDeployedApp2PolicyKeyId negative! (" + c_lastDeployedAppl2PolicyKeyId + ")"); return c_lastDeployedAppl2PolicyKeyId; }
        public static int NextHost2AddressId() { c_lastHost2AddressId++; if (c_lastHost2AddressId < 0) throw new Exception("NextHost2AddressId negative! (" + c_lastHost2AddressId + ")"); return c_lastHost2AddressId; }
        public static int NextDeployedApp2HostId() { c_lastDeployedApp2HostId++; if (c_lastDeployedApp2HostId < 0) throw new Exception("NextDeployedApp2HostId negative! (" + c_lastDeployedApp2HostId + ")"); return c_lastDeployedApp2HostId; }
        public static int NextIntermediary2HostId() { c_lastIntermediary2HostId++; if (c_lastIntermediary2HostId < 0) throw new Exception("NextIntermediary2HostId negative! (" + c_lastIntermediary2HostId + ")"); return c_lastIntermediary2HostId; }
        public static int NextAppl2CompositeId() { c_lastAppl2CompositeId++; if (c_lastAppl2CompositeId < 0) throw new Exception("NextAppl2CompositeId negative! (" + c_lastAppl2CompositeId + ")"); return c_lastAppl2CompositeId; }
        public static int NextDeplAppl2ConnectorId() { c_lastDeployedApp2ConnectorId++; if (c_lastDeployedApp2ConnectorId < 0) throw new Exception("NextDeplAppl2ConnectorId negative! (" + c_lastDeployedApp2ConnectorId + ")"); return c_lastDeployedApp2ConnectorId; }
        public static int NextApplVer2ConnectorId() { c_lastApplVersion2ConnectorId++; if (c_lastApplVersion2ConnectorId < 0) throw new Exception("NextApplVer2ConnectorId negative! (" + c_lastApplVersion2ConnectorId + ")"); return c_lastApplVersion2ConnectorId; }

        #endregion

        /// <summary>
        /// Returns a new list of names in the same order as c_serviceDomains.
        /// </summary>
        public static List<string> AllServiceDomainNames()
        {
            List<string> names = new List<string>();
            foreach (ServiceDomainEntity domain in c_serviceDomains)
                names.Add(domain.Name);
            return names;
        }

        /// <summary>
        /// Initializes the model
        /// </summary>
        public static void InitializeModel()
        {
            // Assigns new list instances instead of clearing the old ones, so lists handed out
            // earlier through the All* properties keep their previous entries. c_lastError,
            // c_dbFileName, c_majorVersion, PoliciesDictionary and the LastDbId dictionaries are
            // left untouched.
            c_security = new Security();

            c_serviceDomains = new List<ServiceDomainEntity>();
            c_registryEntities = new List<RegistryEntity>();
            c_intermediaries = new List<IntermediaryEntity>();

            c_hosts = new List<HostEntity>();
            c_hostingEnvs = new List<HostingEntity>();
            c_addresses = new List<AddressEntity>();
            c_policyKeys = new List<PolicyKey>();

            c_organizations = new List<OrgEntity>();
            c_businessUnits = new List<BusinessUnitEntity>();
            c_administrators = new List<AdministratorEntity>();
            c_applications = new List<ApplEntity>();
            c_applicationVersions = new List<ApplEntity>();
            c_deployedApplications = new List<ApplEntity>();
            c_compositeApps = new List<CompositeApplEntity>();
            c_services = new List<ServiceEntity>();
            c_serviceVersions = new List<ServiceEntity>();
            c_deployedServices = new List<ServiceEntity>();
            
            c_connectors = new List<ConnectorEntity>();
            c_deployedConnectors = new List<ConnectorEntity>();
            
            c_mediatedEps = new List<EndpointDB>();
            c_directEps = new List<EndpointDB>();
            
            c_designTimeLinks = new List<LinkEntity>();
            c_runtimeLinks = new List<LinkEntity>();


            // Starting each counter at -1 makes the first id handed out for an empty model 0. Every
            // counter is reset here.
            c_lastServiceDomainId = -1;
            c_lastOrganizationId = -1;
            c_lastRegistryId = -1;
            c_lastAdministratorId = -1;
            c_lastHousekeepingId = -1;
            c_lastBusinessUnitId = -1;
            c_lastApplicationId = -1;
            c_lastApplicationVersionId = -1;
            c_lastDeployedApplicationId = -1;
            c_lastCompositeId = -1;
            c_lastEndpointId = -1;
            c_lastServiceId = -1;
            c_lastServiceVersionId = -1;
            c_lastDeployedServiceId = -1;
            c_lastRuntimeUseId = -1;
            c_lastDesignTimeUseId = -1;
            c_lastDeployedConnectorId = -1;
            c_lastConnectorId = -1;
            c_lastHostingEnvId = -1;
            c_lastHostId = -1;
            c_lastIntermediaryId = -1;
            c_lastAddressId = -1;
            c_lastPolicyKeyId = -1;

            c_lastHost2AddressId = -1;
            c_lastAppl2PolicyKeyId = -1;
            c_lastDeployedApp2HostId = -1;
            c_lastIntermediary2HostId = -1;
            c_lastDeployedAppl2PolicyKeyId = -1;
            c_lastAppl2CompositeId = -1;
            c_lastApplVersion2ConnectorId = -1;
            c_lastDeployedApp2ConnectorId = -1;

        }

        /// <summary>
        /// Changes the names of all the resources/applications/services to be used to be anonymous.
        /// </summary>
        public static void Anonymize()
        {
            // Organizations are numbered from 0 and every other category from 1. Each category has
            // its own counter, so the first business unit and the first application both receive
            // 1. Entity.Anonymize gets the running index as its only input.
            int i = 0;
            foreach (OrgEntity entity in c_organizations)
            {
                entity.Anonymize(i);
                i++;
            }

            // Resetting i before each list gives every category its own 1-based numbering.
            i = 1;
            foreach (BusinessUnitEntity entity in c_businessUnits)
            {
                entity.Anonymize(i);
                i++;
            }

            i = 1;
            foreach (ApplEntity entity in c_applications)
            {
                entity.Anonymize(i);
                i++;
            }

            i = 1;
            foreach (ApplEntity entity in c_applicationVersions)
            {
                entity.Anonymize(i);
                i++;
            }

            i = 1;
            foreach (ApplEntity entity in c_deployedApplications)
            {
                entity.Anonymize(i);
                i++;
            }

            i = 1;
            foreach (ServiceEntity entity in c_services)
            {
                entity.Anonymize(i);
                i++;
            }

            i = 1;
            foreach (ServiceEntity entity in c_serviceVersions)
            {
                entity.Anonymize(i);
                i++;
            }

            i = 1;
            foreach (ServiceEntity entity in c_deployedServices)
            {
                entity.Anonymize(i);
                i++;
            }

            i = 1;
            foreach (HostEntity entity in c_hosts)
            {
                entity.Anonymize(i);
                i++;
            }

            // Endpoints are reached through each domain's deployed services rather than
            // c_mediatedEps. Because i is reset for every service, numbering restarts at 1 per
            // service, and endpoints of different services can get the same number.
            i = 1;
            foreach (ServiceDomainEntity domain in c_serviceDomains)
            {
                foreach(ServiceEntity entity in domain.DeployedServices)
                {
                    i = 1;
                    foreach (EndpointEntity eps in entity.MediatedEndpts)
                    {
                        eps.Anonymize(i);
                        i++;
                    }
                }
            }

            i = 1;
            foreach (IntermediaryEntity entity in c_intermediaries)
            {
                entity.Anonymize(i);
                i++;
            }

            i = 1;
            foreach (AddressEntity entity in c_addresses)
            {
                entity.Anonymize(i);
                i++;
            }

            i = 1;
            foreach (AdministratorEntity entity in c_administrators)
            {
                entity.Anonymize(i);
                i++;
            }
        }

        /// <summary>
        /// At the time of writing this, it was an observation of a problem with databases created by loading in the XML definitions
        /// When this is fixed, this method is obsolete
        /// </summary>
        public static void SetValuesForUpgrade()
        {
            // Only delegates to CheckEnsureUuids, so its count of repaired entities is not passed
            // on.
            CheckEnsureUuids();

        }
        /// <summary>
        /// Gives a uuid to every entity whose Uuid is null, empty or whitespace and returns how
        /// many it assigned. Two organizations and one host without uuids give 3. The lists walked
        /// are organizations, business units, composites, outline and deployed applications,
        /// outline and deployed services, hosts, mediated and direct endpoints, intermediaries,
        /// outline and deployed connectors, and hosting environments.
        /// </summary>
        public static int CheckEnsureUuids ()
        {
            int result = 0;
                foreach (OrgEntity entity in c_organizations)
                {
                    if (string.IsNullOrWhiteSpace(entity.Uuid) )
                    {
                        entity.SetUuid();
                        result++;
                    }
                }

                foreach (BusinessUnitEntity entity in c_businessUnits)
                {
                    if (string.IsNullOrWhiteSpace(entity.Uuid))
                    {
                        entity.SetUuid();
                        result++;
                    }
                }
                                
                foreach (CompositeApplEntity entity in c_compositeApps)
                {
                    if (string.IsNullOrWhiteSpace(entity.Uuid))
                    {
                        entity.SetUuid();
                        result++;
                    }
                }

                foreach (ApplEntity entity in c_applications)
                {
                    if (string.IsNullOrWhiteSpace(entity.Uuid))
                    {
                        entity.SetUuid();
                        result++;
                    }
                }

                foreach (ApplEntity entity in c_deployedApplications)
                {
                    if (string.IsNullOrWhiteSpace(entity.Uuid))
                    {
                        entity.SetUuid();
                        result++;
                    }
                }

                foreach (ServiceEntity entity in c_services)
                {
                    if (string.IsNullOrWhiteSpace(entity.Uuid))
                    {
                        entity.SetUuid();
                        result++;
                    }
                }

                foreach (ServiceEntity entity in c_deployedServices)
                {
                    if (string.IsNullOrWhiteSpace(entity.Uuid))
                    {
                        entity.SetUuid();
                        result++;
                    }
                }

                foreach (HostEntity entity in c_hosts)
                {
                    if (string.IsNullOrWhiteSpace(entity.Uuid))
                    {
                        entity.SetUuid();
                        result++;
                    }
                }

            // c_mediatedEps holds EndpointDB items; foreach converts each one to EndpointEntity so
            // the same Uuid/SetUuid members can be used.
            foreach (EndpointEntity entity in c_mediatedEps)
            {
                if (string.IsNullOrWhiteSpace(entity.Uuid))
                {
                    entity.SetUuid();
                    result++;
                }
            }

            foreach (EndpointEntity entity in c_directEps)
            {
                if (string.IsNullOrWhiteSpace(entity.Uuid))

                {
                    entity.SetUuid();
                    result++;
                }
            }


            foreach (IntermediaryEntity entity in c_intermediaries)
                {
                    if (string.IsNullOrWhiteSpace(entity.Uuid))

                {
                    entity.SetUuid();
                    result++;
                }
            }

                foreach (ConnectorEntity entity in c_connectors)
                {
                    if (string.IsNullOrWhiteSpace(entity.Uuid))

                    {
                        entity.SetUuid();
                        result++;
                    }
                }

                foreach (ConnectorEntity entity in c_deployedConnectors)
                {
                    if (string.IsNullOrWhiteSpace(entity.Uuid))

                    {
                        entity.SetUuid();
                        result++;
                    }
                }

            foreach (HostingEntity entity in c_hostingEnvs)
            {
                if (string.IsNullOrWhiteSpace(entity.Uuid))
                {
                    entity.SetUuid();
                    result++;
                }
            }
            return result;

        }

        /// <summary>
        /// A somewhat clumsy way to sanitize all entities in the model
        /// </summary>
        public static void AnonymizeInfra()
        {

            // Uses the same numbering as Anonymize but only for deployment-side and infrastructure
            // lists. Organizations, business units, outline applications and outline services keep
            // their names.
            int i = 1;
            foreach (ApplEntity entity in c_applicationVersions)
            {
                entity.Anonymize(i);
                i++;
            }

            i = 1;
            foreach (ApplEntity entity in c_deployedApplications)
            {
                entity.Anonymize(i);
                i++;
            }

            i = 1;
            foreach (ServiceEntity entity in c_serviceVersions)
            {
                entity.Anonymize(i);
                i++;
            }

            i = 1;
            foreach (ServiceEntity entity in c_deployedServices)
            {
                entity.Anonymize(i);
                i++;
            }

            i = 1;
            foreach (HostEntity entity in c_hosts)
            {
                entity.Anonymize(i);
                i++;
            }

            // As in Anonymize, the endpoint index restarts at 1 for every deployed service in
            // every domain.
            i = 1;
            foreach (ServiceDomainEntity domain in c_serviceDomains)
            {
                foreach (ServiceEntity entity in domain.DeployedServices)
                {
                    i = 1;
                    foreach (EndpointEntity eps in entity.MediatedEndpts)
                    {
                        eps.Anonymize(i);
                        i++;
                    }
                }
            }

            i = 1;
            foreach (IntermediaryEntity entity in c_intermediaries)
            {
                entity.Anonymize(i);
                i++;
            }

            i = 1;
            foreach (AddressEntity entity in c_addresses)
            {
                entity.Anonymize(i);
                i++;
            }

            i = 1;
            foreach (AdministratorEntity entity in c_administrators)
            {
                entity.Anonymize(i);
                i++;
            }
        }

        /// <summary>
        /// Just sets the database name, something maybe useful in the future
        /// </summary>
        /// <param name="dbFileName"></param>
        /// <returns></returns>
        public static bool SetDbName(string dbFileName)
        {
            // The name is stored before it is checked, so ConnectionString points at it even when
            // the method returns false. A null argument throws at the Length check. The result is
            // true only for a non-empty name of a file that exists.
            c_dbFileName = dbFileName;
            if (c_dbFileName.Length == 0) 
                return false;

            if (!File.Exists(c_dbFileName)) 
                return false;
            return true;
        }

        /// <summary>
        /// Loads only the housekeeping information from the given database
        /// </summary>
        /// <param name="dbFileName"></param>
        /// <returns></returns>
        public static bool LoadHousekeepingFromDB (string dbFileName)
        {
            // A blank name returns false without touching c_lastError. A missing file sets
            // c_lastError and keeps the previous file name.
            if (string.IsNullOrWhiteSpace(dbFileName))
                return false;

            if (!File.Exists(dbFileName))
            {
                c_lastError = "Database file does not exist: " + dbFileName;
                return false;
            }

            // The stored file name changes only after both checks pass. No other model list is
            // reset, so this reads just the Housekeeping row and leaves any loaded entities as
            // they are.
            c_dbFileName = dbFileName;

            // The finally block disposes the connection whether loadHousekeepingInfo returns or
            // throws.
            UtilDB dbUtil = new UtilDB(ConnectionString);
            try
            {
                // ApplEntity.InitializeAddOnProperties is called before any row is read, the same
                // order LoadDB uses.
                ApplEntity.InitializeAddOnProperties();
                return loadHousekeepingInfo(dbUtil);

            }
            finally
            {
                dbUtil.Dispose();
                dbUtil = null;
            }

        }

        /// <summary>
        /// This task is dumped into this class because is shared between Browser and Deploy ..
        /// </summary>
        /// <param name="dbFileName"></param>
        /// <returns></returns>
        public static bool LoadDB(string dbFileName = null)
        {
            // Convert.ToInt32 throws FormatException if the leading version part is not numeric,
            // and this runs before any file check.
            c_majorVersion = Convert.ToInt32(Housekeeping.CurrentProductVersion().Split('.')[0]);

            // A null or empty argument keeps the file name set by an earlier SetDbName or load.
            if (dbFileName != null && dbFileName.Length > 0) 
                c_dbFileName = dbFileName;

            if (c_dbFileName.Length == 0) 
                return false;

            if (!File.Exists(c_dbFileName)) 
            {
                c_lastError = "Database file does not exist: " + c_dbFileName;
                return false;
            }
            
            OutputLog.LOG("Loading database from: " + c_dbFileName, OutputLog.LOG_TYPE.INFO);

            // The connection is created and InitializeModel runs only after the file is known to
            // exist, so a missing file leaves the current model untouched.
            UtilDB dbUtil = new UtilDB(ConnectionString);

            InitializeModel();
            ApplEntity.InitializeAddOnProperties();

            // Any loader that returns false ends the load with the model partly filled, because
            // InitializeModel has already cleared it. Exceptions from the loaders are not caught
            // here and pass to the caller after the finally block disposes the connection.
            try
            {
                if (!loadHousekeepingInfo(dbUtil)) return false;

                // Registries come before intermediaries because linkIntermediaries looks them up.
                if (!loadRegistries(dbUtil)) return false;

                // Organizations must exist before business units, which linkBusinessUnits attaches
                // to them.
                if (!loadOrganizations(dbUtil)) return false;

                // Service domains are needed by the intermediary, address, policy-key,
                // deployed-application, endpoint and deployed-connector linkers that follow.
                if (!loadServiceDomains(dbUtil)) return false;

                if (!loadIntermediaries(dbUtil)) return false;

                // Hosting environments must precede hosts because linkHosts adds each host to its
                // environment.
                if (!loadHostingEnvs (dbUtil)) return false;

                if (!loadHosts(dbUtil)) return false;

                if (!loadAddresses(dbUtil)) return false;

                if (!loadPolicyKeys(dbUtil)) return false;

                // Business units must exist before applications, composites and administrators,
                // which all link to them by business-unit id.
                if (!loadBusinessUnits(dbUtil)) return false;
                
                if (!loadApplications(dbUtil)) return false;

                if (!loadComposites(dbUtil)) return false;

                // Services link to outline applications loaded just before them.
                if (!loadServices(dbUtil)) return false;
                

                if (!loadConnectors(dbUtil)) return false;
                

                if (!loadAdministrators(dbUtil)) return false;

                // Application versions link to outline applications. Service versions come next
                // because they link to both services and application versions.
                if (!loadApplicationVersions(dbUtil)) return false;

                if (!loadServiceVersions(dbUtil)) return false;

                // Deployed applications need application versions and service domains. Deployed
                // services then need service versions and deployed applications, and endpoints
                // need deployed services, intermediaries and domains.
                if (!loadDeployedApplications(dbUtil)) return false;

                if (!loadDeployedServices(dbUtil)) return false;

                if (!loadEndpoints(dbUtil)) return false;

                if (!loadDeployedConnectors(dbUtil)) return false;

                // Design-time uses link service versions to application versions. Runtime uses
                // then link endpoints to deployed applications, so both must come after those
                // lists.
                if (!loadDesignTimeUses(dbUtil)) return false;

                if (!loadRunTimeUses(dbUtil)) return false;

                // The pivot tables come last because each row pairs two entities from lists that
                // are already loaded.
                if (!loadHost2Address(dbUtil)) return false;

                if (!loadAppl2PolicyKey(dbUtil) ) return false;

                if (!loadDeplAppl2PolicyKey(dbUtil)) return false;

                if (!loadIntermediary2Host(dbUtil)) return false;

                if (!loadDeplApplication2Host(dbUtil)) return false;
                
                if (!loadApplication2Composite(dbUtil)) return false;
                
                if (!loadApplVersion2Connector(dbUtil)) return false;
                
                // This is the one step whose failure does not abort the load.
                // loadDeployedApplication2Connector puts the collected association errors in
                // c_lastError, which is shown as critical before processing continues.
                if (!loadDeployedApplication2Connector(dbUtil)) OutputLog.LOG_NOTIFY(SoaBrowser.LastError, OutputLog.LOG_TYPE.CRITICAL);
                
            }
            finally
            {
                // The connection is released before the post-load steps below, which work only on
                // the in-memory lists.
                dbUtil.Dispose();
                dbUtil = null;
            }

            // Unlike the loaders above, exceptions from the post-load processing are caught,
            // logged and reported as false.
            try
            {
                // Just fresh start, quite clean up list of administrators
                AdministratorEntity.RebuildListsOfAdministrators();
                // This must follow loadHost2Address, because that pivot is what gives each address
                // its host. Any address still without a host is dropped here.
                purgeAddresses();

                foreach (ServiceDomainEntity domain in c_serviceDomains )
                {
                    // Extracted from loadHosts(DB) and placed here to break ties, in load sequence, between Address, Host and ServiceDomain construction
                    // As it is here, it can stay in order no. 4 as it was in load order, but the ties must be broken to make it possible
                    // The above 3 procedures are now only loaded, not processed.
                    domain.AssociateHosts();
                }

                foreach (ServiceDomainEntity domain in c_serviceDomains)
                {
                    // Extracted from loadEndpoints DB and placed here to break ties, in load sequence, between Endpoint, Intermediary, ServiceDomain construction
                    // As it is here, it can stay in order no. 8 as it was in load order, but the ties must be broken to make it possible
                    // Endpoints are loaded (order 8) but not processed.
                    domain.BuildDictionaryOfMediatedEndpointsDB(c_mediatedEps); 
                }

                // Similar, loadIntermediaries is order 2 and initialize in 19
                foreach (IntermediaryEntity intrm in c_intermediaries)
                    intrm.InitializeAfterLoad(); 
                               
                // similar, loadEndpoints is order 8 and is initialized in 29
                foreach (EndpointDB entity in c_mediatedEps)
                    entity.UpdateFromParent();

                //Defences, when the DB for some reasons could not be restored correctly
                verifyBusinessUnits();

                //Construct pending/unprocessed reconcilers on demand
                foreach (ServiceDomainEntity domain in c_serviceDomains)
                    domain.AcquireNewReconciler();

                return true;
            }
            catch (Exception e)
            {
                OutputLog.PROCESS_EXCEPTION("Database processing", e );
                return false;
            }

        }

        /// <summary>
        /// Clears the Infrastructure flag on every business unit that is not both in the home
        /// organization and named with a leading '~', and logs each correction. "~Platform" in the
        /// home organization keeps its flag, while "Platform" loses it. For a home-organization
        /// unit with an empty name, Name[0] throws.
        /// </summary>
        private static void verifyBusinessUnits()
        {
            foreach (BusinessUnitEntity bu in c_businessUnits)
                if ( !bu.Organization.IsHomeOrganization || bu.Name[0] != '~')
                    if (bu.Infrastructure) { bu.Infrastructure = false; OutputLog.LOG("Corrected business unit: " + bu.VerboseName, OutputLog.LOG_TYPE.ERROR); }
        }
        /// <summary>
        /// True only when at least one organization exists and the first one is exactly OrgEntity.
        /// The GetType comparison is exact, so a subclass instance in first position gives false.
        /// After InitializeModel the result is false until an organization is loaded or added.
        /// </summary>
        public static bool IsLoaded()
        {
            if (c_organizations == null)
                return false; 
            return (c_organizations.Count > 0 && c_organizations[0].GetType() == typeof(OrgEntity));
        }
        #region Helpers
        /// <summary>
        /// The new host gets a uuid and is registered both in the global host list and in the
        /// domain's own host list, but has no address yet. GetOrCreateHost attaches one right after
        /// calling this.
        /// </summary>
        public static HostEntity CreateHost(ServiceDomainEntity dom)
        {
            HostEntity host = new HostEntity(dom);
            host.SetUuid();
            c_hosts.Add(host);
            dom.AddHost(host);
            return host;
        }

        /// <summary>
        /// Removes the host from the global list and from its domain, if it has one. Addresses
        /// remain in c_addresses, and purgeAddresses or VerifyHostsAndAddresses later treat them as
        /// hostless.
        /// </summary>
        public static void DeleteHost(HostEntity host)
        {
            c_hosts.Remove(host);
            if (host.ServiceDomain != null) host.ServiceDomain.RemoveHost (host);
        }

        /// <summary>
        /// Removes the address from the global list only.
        /// </summary>
        public static void DeleteAddress(AddressEntity adr)
        {
            c_addresses.Remove(adr);
        }

        /// <summary>
        /// Removes the key from the global list only, so references held by applications or domains
        /// are not changed here.
        /// </summary>
        public static void DeletePolicyKey(PolicyKey key)
        {
            c_policyKeys.Remove(key);
        }

        /// <summary>
        /// Trims the address, then looks for the first host in the domain that already has a
        /// matching address. If none exists, it creates a host, logs the reason at error level, and
        /// attaches a reused or new address. The out address is the matching address in both cases,
        /// and a non-null comment is appended to it. A null addressString throws at Trim.
        /// </summary>
        public static HostEntity GetOrCreateHost(ServiceDomainEntity dom, string addressString, string createRationale, out AddressEntity address, string addressComment = null)
        {
            string message = "";
            address = null;

            string addrString = addressString.Trim();
            HostEntity targetHost = dom.Hosts.Find(delegate (HostEntity aHost) { return aHost.MatchingAddress(addrString) != null; });

            if (targetHost == null)
            {
                targetHost = CreateHost(dom);
                OutputLog.LOG("Host added due to " + createRationale + ": " + addrString + " (Domain: " + dom.Name + ")", OutputLog.LOG_TYPE.ERROR);

                // getOrCreateAddress can return an address that is already in c_addresses but not
                // on any host, so a hostless address from an earlier step gets attached here
                // rather than duplicated.
                address = getOrCreateAddress(dom, addrString);
                targetHost.AddAddress(address, out message);
            }
            else
            {
                address = targetHost.MatchingAddress(addrString);
            }

            if (addressComment != null)
                address.AppendComment(addressComment);

            return targetHost;
        }

        /// <summary>
        /// Matches the exact, case-sensitive address text among the domain's addresses, including
        /// ones not attached to a host. A new address is added to the global list and is not yet
        /// attached to any host.
        /// </summary>
        private static AddressEntity getOrCreateAddress(ServiceDomainEntity dom, string addrString)
        {
            foreach (AddressEntity addr in GetAddressesFor (dom))
                if (addr.Address.Equals(addrString))
                    return addr;

            AddressEntity newAddr = new AddressEntity (dom, addrString, null);
            c_addresses.Add(newAddr);
            return newAddr;
        }

        /// <summary>
        /// IP-range keys are looked up per service domain; keys of any other kind are global. In
        /// both cases the identification is compared case-insensitively, so "AbC" and "abc" of the
        /// same kind give one key. A new key receives the domain only for IpRange, which matches
        /// linkPolicyKeys treating a negative domain id as a global key.
        /// </summary>
        public static PolicyKey GetOrCreatePolicyKey(AccessRestriction res, ServiceDomainEntity dom)
        {
            PolicyKey pk = null;

            if (res.Type == RestrictionType.IpRange)
                pk = AllPolicyKeys.Find(delegate(PolicyKey k) { return k.Kind == res.Type && k.Identification.Equals(res.Key, StringComparison.OrdinalIgnoreCase) && k.ServiceDomain == dom; });
            else
                pk = AllPolicyKeys.Find(delegate(PolicyKey k) { return k.Kind == res.Type && k.Identification.Equals(res.Key, StringComparison.OrdinalIgnoreCase); });

            if (pk == null)
            {
                pk = new PolicyKey(res, res.Type == RestrictionType.IpRange ? dom : null);
                c_policyKeys.Add(pk);
            }

            return pk;
        }

        #endregion


        #region DB_LOAD
        /// <summary>
        /// The pattern shared by every table loader: first store the table's highest id so the
        /// matching Next*Id continues above it, then read all rows, build one entity per row and
        /// fill it with LoadFromDB. A failed select returns false without setting c_lastError.
        /// </summary>
        private static bool loadOrganizations(UtilDB dbUtil)
        {
            c_lastOrganizationId = getCurrentMaxIdFromDB(dbUtil, "Organization");

            if (!dbUtil.Load("Select * FROM Organization", "")) return false;
            c_organizations = new List<OrgEntity>(dbUtil.DataSet.Tables[0].Rows.Count);
            int i = 0;
            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                OrgEntity organizationLoaded = new OrgEntity();
                c_organizations.Add(organizationLoaded);
                organizationLoaded.LoadFromDB(dataRow);
                i++;
            }
            return true;
        }

        /// <summary>
        /// Same pattern for service domains. Their hosts, intermediaries, deployed applications and
        /// endpoints are attached later by the linkers and post-load steps.
        /// </summary>
        private static bool loadServiceDomains(UtilDB dbUtil)
        {
            c_lastServiceDomainId = getCurrentMaxIdFromDB(dbUtil, "ServiceDomain");

            if (!dbUtil.Load("Select * FROM ServiceDomain", "")) return false;
            c_serviceDomains = new List<ServiceDomainEntity>(dbUtil.DataSet.Tables[0].Rows.Count);
            int i = 0;
            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                ServiceDomainEntity entity = new ServiceDomainEntity();
                c_serviceDomains.Add(entity);
                entity.LoadFromDB(dataRow);
                i++;
            }
            return true;
        }


        /// <summary>
        /// The registry list is rebuilt from the table. A failed select copies the database error
        /// into LastError so LoadDB's caller can report it.
        /// </summary>
        private static bool loadRegistries (UtilDB dbUtil)
        {
            getCurrentMaxIdFromDB(dbUtil, "RuntimeRegistry");       // This seemingly weird call is to establish table existence .. 

            if (!dbUtil.Load("Select * FROM RuntimeRegistry", "")) { c_lastError = dbUtil.LastError; return false; }
            c_registryEntities = new List<RegistryEntity>(dbUtil.DataSet.Tables[0].Rows.Count);

            int i = 0;
            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                RegistryEntity registry = new RegistryEntity ();
                registry.LoadFromDB(dataRow);
                c_registryEntities.Add(registry);
                i++;
            }
            return true;
        }

        /// <summary>
        /// An empty table counts as success and leaves Housekeeping unchanged. Otherwise only the
        /// first row is read, and the result is Housekeeping.LoadFromDB's.
        /// </summary>
        private static bool loadHousekeepingInfo(UtilDB dbUtil)
        {
            getCurrentMaxIdFromDB(dbUtil, "Housekeeping");     // This seemingly weird call is to establish table existence .. 

            if (!dbUtil.Load("Select * FROM Housekeeping", "")) { c_lastError = dbUtil.LastError; return false; }
            if (dbUtil.DataSet.Tables[0].Rows.Count < 1)
                return true;

            return Housekeeping.LoadFromDB(dbUtil.DataSet.Tables[0].Rows[0]);
        }

        /// <summary>
        /// Intermediaries are linked right away, which needs service domains and registries already
        /// loaded. A failed select records the database error in LastError.
        /// </summary>
        private static bool loadIntermediaries(UtilDB dbUtil)
        {
            c_lastIntermediaryId = getCurrentMaxIdFromDB(dbUtil, "Intermediary");
            if (!dbUtil.Load("Select * FROM Intermediary", "")) { c_lastError = dbUtil.LastError;  return false; }
            c_intermediaries = new List<IntermediaryEntity>(dbUtil.DataSet.Tables[0].Rows.Count);
            int i = 0;
            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                IntermediaryEntity entity = new IntermediaryEntity();
                entity.LoadFromDB(dataRow);
                c_intermediaries.Add(entity);
                i++;
            }

            linkIntermediaries();
            //intermediaries are not fully initialized here .. see: IntermediaryEntity.InitializeAfterLoad();
            return true;
        }

        /// <summary>
        /// Hosts are stored in the Server table. At this point they are linked only to their
        /// hosting environment. Their domain and addresses come from AssociateHosts and
        /// loadHost2Address.
        /// </summary>
        private static bool loadHosts(UtilDB dbUtil)
        {
            c_lastHostId = getCurrentMaxIdFromDB(dbUtil, "Server");
            if (!dbUtil.Load("Select * FROM Server", "")) return false;

            c_hosts = new List<HostEntity>(dbUtil.DataSet.Tables[0].Rows.Count);
            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                HostEntity entity = new HostEntity ();
                entity.LoadFromDB(dataRow);
                c_hosts.Add(entity);
            }

            linkHosts();
            //hosts are not fully initialized here .. see: c_serviceDomains[x].AssociateHosts()
            return true;
        }

        /// <summary>
        /// Addresses are linked only to their service domain here. The host side is filled in later
        /// from the ServerAddress pivot table.
        /// </summary>
        private static bool loadAddresses(UtilDB dbUtil)
        {
            c_lastAddressId = getCurrentMaxIdFromDB(dbUtil, "Address");
            if (!dbUtil.Load("Select * FROM Address", "")) return false;
            c_addresses = new List<AddressEntity>(dbUtil.DataSet.Tables[0].Rows.Count);

            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                AddressEntity entity = new AddressEntity();
                entity.LoadFromDB(dataRow);
                c_addresses.Add(entity);
            }

            linkAddresses();

            return true;
        }

        /// <summary>
        /// Keys are linked to a domain, or left global, by linkPolicyKeys right after loading.
        /// </summary>
        private static bool loadPolicyKeys(UtilDB dbUtil)
        {
            c_lastPolicyKeyId = getCurrentMaxIdFromDB(dbUtil, "PolicyKey");
            if (!dbUtil.Load("Select * FROM PolicyKey", "")) return false;
            c_policyKeys = new List<PolicyKey>(dbUtil.DataSet.Tables[0].Rows.Count);

            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                PolicyKey entity = new PolicyKey();
                entity.LoadFromDB(dataRow);
                c_policyKeys.Add(entity);
            }

            linkPolicyKeys();
            
            return true;
        }

        /// <summary>
        /// Business units are sorted after linking, so the list follows the entities' own
        /// comparison order rather than database row order. The same applies to the later loaders
        /// that sort.
        /// </summary>
        private static bool loadBusinessUnits(UtilDB dbUtil)
        {
            c_lastBusinessUnitId = getCurrentMaxIdFromDB(dbUtil, "BusinessUnit");

            if (!dbUtil.Load("Select * FROM BusinessUnit", "")) return false;
            c_businessUnits = new List<BusinessUnitEntity>(dbUtil.DataSet.Tables[0].Rows.Count);
            int i = 0;
            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                BusinessUnitEntity entity = new BusinessUnitEntity();
                c_businessUnits.Add(entity);
                entity.LoadFromDB(dataRow);
                i++;
            }
            linkBusinessUnits();
            c_businessUnits.Sort();
            return true;
        }

        /// <summary>
        /// Administrators link to business units through an optional BusinessUnit id and are then
        /// sorted.
        /// </summary>
        private static bool loadAdministrators(UtilDB dbUtil)
        {
            c_lastAdministratorId = getCurrentMaxIdFromDB(dbUtil, "Administrator");

            if (!dbUtil.Load("Select * FROM Administrator", "")) return false;
            c_administrators = new List<AdministratorEntity>(dbUtil.DataSet.Tables[0].Rows.Count);
            int i = 0;
            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                AdministratorEntity entity = new AdministratorEntity();
                c_administrators.Add(entity);
                entity.LoadFromDB(dataRow);
                i++;
            }
            linkAdministrators();
            c_administrators.Sort();
            return true;
        }

        /// <summary>
        /// Composites link to their business unit. Their member applications come later from the
        /// ApplicationApplComposite pivot.
        /// </summary>
        private static bool loadComposites(UtilDB dbUtil)
        {
            c_lastCompositeId = getCurrentMaxIdFromDB(dbUtil, "ApplComposite");
            if (!dbUtil.Load("Select * FROM ApplComposite", "")) return false;
            c_compositeApps = new List<CompositeApplEntity>(dbUtil.DataSet.Tables[0].Rows.Count);
            int i = 0;
            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                CompositeApplEntity entity = new CompositeApplEntity();
                c_compositeApps.Add(entity);
                entity.LoadFromDB(dataRow);
                i++;
            }
            linkComposites();
            c_compositeApps.Sort();
            return true;
        }

        /// <summary>
        /// ApplEntity is used for all three realms. The constructor's realm and the target list
        /// decide which one, here Outline for c_applications.
        /// </summary>
        private static bool loadApplications(UtilDB dbUtil)
        {
            c_lastApplicationId = getCurrentMaxIdFromDB(dbUtil, "Application");
            if (!dbUtil.Load("Select * FROM Application", "")) return false;
            c_applications = new List<ApplEntity>(dbUtil.DataSet.Tables[0].Rows.Count);
            int i = 0;
            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                ApplEntity entity = new ApplEntity (Realm.Outline);
                c_applications.Add(entity);
                entity.LoadFromDB(dataRow);
                i++;
            }
            linkApplications();
            c_applications.Sort();

            return true;
        }

        /// <summary>
        /// Outline services link to outline applications, which are therefore loaded first.
        /// </summary>
        private static bool loadServices(UtilDB dbUtil)
        {
            c_lastServiceId = getCurrentMaxIdFromDB(dbUtil, "Service");

            if (!dbUtil.Load("Select * FROM Service", "")) return false;
            c_services = new List<ServiceEntity>(dbUtil.DataSet.Tables[0].Rows.Count);
            int i = 0;
            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                ServiceEntity entity = new ServiceEntity (Realm.Outline);
                c_services.Add(entity);
                entity.LoadFromDB(dataRow);
                i++;
            }
            linkServices();
            c_services.Sort();
            return true;
        }
        
        /// <summary>
        /// Realization-realm ApplEntity objects make up the application versions.
        /// </summary>
        private static bool loadApplicationVersions(UtilDB dbUtil)
        {
            c_lastApplicationVersionId = getCurrentMaxIdFromDB(dbUtil, "ApplicationVersion");
            if (!dbUtil.Load("Select * FROM ApplicationVersion", "")) return false;
            c_applicationVersions = new List<ApplEntity>(dbUtil.DataSet.Tables[0].Rows.Count);
            int i = 0;
            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                ApplEntity entity = new ApplEntity(Realm.Realization);
                c_applicationVersions.Add(entity);
                entity.LoadFromDB(dataRow);
                i++;
            }
            linkApplicationVersions();
            c_applicationVersions.Sort();
            return true;
        }

        /// <summary>
        /// Service versions are linked to both an outline service and an application version.
        /// </summary>
        private static bool loadServiceVersions(UtilDB dbUtil)
        {
            c_lastServiceVersionId = getCurrentMaxIdFromDB(dbUtil, "ServiceVersion");

            if (!dbUtil.Load("Select * FROM ServiceVersion", "")) return false;
            c_serviceVersions = new List<ServiceEntity>(dbUtil.DataSet.Tables[0].Rows.Count);
            int i = 0;
            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                ServiceEntity entity = new ServiceEntity(Realm.Realization);
                c_serviceVersions.Add(entity);
                entity.LoadFromDB(dataRow);
                i++;
            }
            linkServiceVersions();
            c_serviceVersions.Sort();
            return true;
        }

        /// <summary>
        /// Deployment-realm applications. CheckIsIgnoringConsume runs only for rows whose e_xml has
        /// content.
        /// </summary>
        private static bool loadDeployedApplications(UtilDB dbUtil)
        { 
            c_lastDeployedApplicationId = getCurrentMaxIdFromDB(dbUtil, "DeployedApplication");
            if (!dbUtil.Load("Select * FROM DeployedApplication", "")) return false;
            c_deployedApplications = new List<ApplEntity>(dbUtil.DataSet.Tables[0].Rows.Count);
            int i = 0;
            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                ApplEntity entity = new ApplEntity(Realm.Deployment);
                c_deployedApplications.Add(entity);
                entity.LoadFromDB(dataRow);
                if (!string.IsNullOrWhiteSpace(entity.e_xml)) entity.CheckIsIgnoringConsume(null);
                i++;
            }
            linkDeployedApplications();
            c_deployedApplications.Sort();
            return true;
        }

        /// <summary>
        /// Deployed services link to a service version and a deployed application, both loaded
        /// earlier.
        /// </summary>
        private static bool loadDeployedServices(UtilDB dbUtil)
        {
            c_lastDeployedServiceId = getCurrentMaxIdFromDB(dbUtil, "DeployedService");

            if (!dbUtil.Load("Select * FROM DeployedService", "")) return false;
            c_deployedServices = new List<ServiceEntity>(dbUtil.DataSet.Tables[0].Rows.Count);
            int i = 0;
            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                ServiceEntity entity = new ServiceEntity(Realm.Deployment);
                c_deployedServices.Add(entity);
                entity.LoadFromDB(dataRow);
                i++;
            }
            linkDeployedServices();
            c_deployedServices.Sort();
            return true;
        }

        /// <summary>
        /// One pass splits rows into two arrays sized to the row count, using the direct-endpoint
        /// name, and counts fill each array. Five rows with two direct ones give nMep 3 and nDep 2.
        /// The filled parts are then copied into fresh lists. A row with a null intermediary name
        /// throws at Equals.
        /// </summary>
        private static bool loadEndpoints(UtilDB dbUtil)
        {
            c_lastEndpointId = getCurrentMaxIdFromDB(dbUtil, "Endpoint");

            if (!dbUtil.Load("Select * FROM Endpoint", "")) return false;
            int nrOfRows = dbUtil.DataSet.Tables[0].Rows.Count;
            EndpointDB[] mep = new EndpointDB[nrOfRows];
            EndpointDB[] dep = new EndpointDB[nrOfRows];
            int nMep = 0;
            int nDep = 0;
            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                EndpointDB entity = new EndpointDB ();
                entity.LoadFromDB(dataRow);

                if (!entity.IntermediaryGivenName.Equals(DirectEndpointName))
                {
                    mep[nMep++] = entity;
                }
                else
                {
                    dep[nDep++] = entity;
                }
            } 
            
            c_directEps = new List<EndpointDB>();
            for(int i=0; i<nDep; i++)
                c_directEps.Add (dep[i]);
            
            c_mediatedEps = new List<EndpointDB>();
            for (int i = 0; i < nMep; i++)
                c_mediatedEps.Add(mep[i]);

            // Both lists are linked to deployed services, intermediaries and domains. The domain
            // dictionary of mediated endpoints is built after the load ends.
            linkEndpoints(c_mediatedEps);
            linkEndpoints(c_directEps);

            //The service domain dictionary (of mediated endpoints) is not yet linked at this stage, it is done in order 29
            return true;
        }

        /// <summary>
        /// Design-time uses are LinkEntity objects in the Realization realm.
        /// </summary>
        private static bool loadDesignTimeUses(UtilDB dbUtil)
        {
            c_lastDesignTimeUseId = getCurrentMaxIdFromDB(dbUtil, "DesignTimeServiceUse");

            if (!dbUtil.Load("Select * FROM DesignTimeServiceUse", "")) return false;
            c_designTimeLinks = new List<LinkEntity>(dbUtil.DataSet.Tables[0].Rows.Count);
            int i = 0;
            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                LinkEntity entity = new LinkEntity(Realm.Realization);
                c_designTimeLinks.Add(entity);
                entity.LoadFromDB(dataRow);
                i++;
            }
            linkDesignTimeUses();
            return true;
        }

        /// <summary>
        /// Runtime uses are LinkEntity objects in the Deployment realm and are linked to endpoints
        /// from both endpoint lists.
        /// </summary>
        private static bool loadRunTimeUses(UtilDB dbUtil)
        {
            c_lastRuntimeUseId = getCurrentMaxIdFromDB(dbUtil, "RuntimeServiceUse");

            if (!dbUtil.Load("Select * FROM RuntimeServiceUse", "")) return false;
            c_runtimeLinks = new List<LinkEntity>(dbUtil.DataSet.Tables[0].Rows.Count);
            int i = 0;
            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                LinkEntity entity = new LinkEntity(Realm.Deployment);
                c_runtimeLinks.Add(entity);
                entity.LoadFromDB(dataRow);
                i++;
            }
            linkRunTimeUses();
            return true;
        }

        /// <summary>
        /// Each connector is constructed as ConnType.NONE with an empty name before LoadFromDB
        /// reads its row. Outline connectors are not linked to anything here.
        /// </summary>
        private static bool loadConnectors(UtilDB dbUtil)
        {
            c_lastConnectorId = getCurrentMaxIdFromDB(dbUtil, "Connector");
            if (!dbUtil.Load("Select * FROM Connector", "")) return false;
            c_connectors = new List<ConnectorEntity>(dbUtil.DataSet.Tables[0].Rows.Count);
            int i = 0;

            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                ConnectorEntity entity = new ConnectorEntity(ConnType.NONE, "");
                c_connectors.Add(entity);
                entity.LoadFromDB(dataRow);
                i++;
            }
            c_connectors.Sort();
            return true;
        }

        /// <summary>
        /// Deployed connectors are linked to their connector, intermediary and domain.
        /// </summary>
        private static bool loadDeployedConnectors(UtilDB dbUtil)
        {
            c_lastDeployedConnectorId = getCurrentMaxIdFromDB(dbUtil, "DeployedConnector");

            if (!dbUtil.Load("Select * FROM DeployedConnector", "")) return false;
            c_deployedConnectors = new List<ConnectorEntity>(dbUtil.DataSet.Tables[0].Rows.Count);
            int i = 0;
            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                ConnectorEntity entity = new ConnectorEntity(Realm.Deployment);
                c_deployedConnectors.Add(entity);
                entity.LoadFromDB(dataRow);
                i++;
            }
            linkDeployedConnectors();
            c_deployedConnectors.Sort();
            return true;
        }

        /// <summary>
        /// Hosting environments come from the InfrastructureDomain table and have no links of their
        /// own. Hosts attach to them in linkHosts.
        /// </summary>
        private static bool loadHostingEnvs (UtilDB dbUtil)
        {
            c_lastHostingEnvId = getCurrentMaxIdFromDB(dbUtil, "InfrastructureDomain");

            if (!dbUtil.Load("Select * FROM InfrastructureDomain", "")) return false;
            c_hostingEnvs = new List<HostingEntity>(dbUtil.DataSet.Tables[0].Rows.Count);
            int i = 0;
            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                HostingEntity entity = new HostingEntity ();
                c_hostingEnvs.Add(entity);
                entity.LoadFromDB(dataRow);
                i++;
            }
            c_hostingEnvs.Sort();
            return true;
        }


        #region PivotLoad
        /// <summary>
        /// Every pivot loader uses &amp;= so each row is still attempted after a failure. The
        /// result is false if any row failed: true, false, true ends as false.
        /// </summary>
        private static bool loadApplication2Composite(UtilDB dbUtil)
        {
            c_lastAppl2CompositeId = getCurrentMaxIdFromDB(dbUtil, "ApplicationApplComposite");

            if (!dbUtil.Load("Select * FROM ApplicationApplComposite", "")) return false;
            bool loadOK = true;

            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                PivotDbTableEntry entity = new PivotDbTableEntry();
                entity.LoadFromDB(dataRow);
                loadOK &= entity.AssociateAppl2Composite(c_applications, c_compositeApps);
            }
            return loadOK;
        }

        /// <summary>
        /// Associates intermediaries with hosts through the IntermediaryServer pivot, using the
        /// same all-rows-attempted rule.
        /// </summary>
        private static bool loadIntermediary2Host(UtilDB dbUtil)
        {
            c_lastIntermediary2HostId = getCurrentMaxIdFromDB(dbUtil, "IntermediaryServer");

            if (!dbUtil.Load("Select * FROM IntermediaryServer", "")) return false;
            bool loadOK = true;
            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                PivotDbTableEntry entity = new PivotDbTableEntry();
                entity.LoadFromDB(dataRow);
                loadOK &= entity.AssociateIntermediary2Host(c_intermediaries, c_hosts);
            }
            return loadOK;
        }

        /// <summary>
        /// This pivot is the only source of the address-to-host link. Addresses left without a row
        /// here are removed by purgeAddresses.
        /// </summary>
        private static bool loadHost2Address(UtilDB dbUtil)
        {
            c_lastHost2AddressId = getCurrentMaxIdFromDB(dbUtil, "ServerAddress");

            if (!dbUtil.Load("Select * FROM ServerAddress", "")) return false;

            bool loadOK = true;
            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                PivotDbTableEntry entity = new PivotDbTableEntry();
                entity.LoadFromDB(dataRow);
                loadOK &= entity.AssociateHost2Address(c_hosts, c_addresses);
            }
            return loadOK;
        }

        /// <summary>
        /// The realm argument tells the pivot entry which application list the ids refer to:
        /// outline applications here and deployed applications in the next loader.
        /// </summary>
        private static bool loadAppl2PolicyKey(UtilDB dbUtil)
        {
            c_lastAppl2PolicyKeyId = getCurrentMaxIdFromDB(dbUtil, "ApplicationPolicyKey");

            if (!dbUtil.Load("Select * FROM ApplicationPolicyKey", "")) return false;
            bool loadOK = true;

            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                PivotDbTableEntry entity = new PivotDbTableEntry();
                entity.LoadFromDB(dataRow);
                loadOK &= entity.AssociateAppl2PolicyKey(c_applications, c_policyKeys, Realm.Outline);
            }
            return loadOK;
        }

        private static bool loadDeplAppl2PolicyKey(UtilDB dbUtil)
        {
            c_lastDeployedAppl2PolicyKeyId = getCurrentMaxIdFromDB(dbUtil, "DeployedApplicationPolicyKey");

            if (!dbUtil.Load("Select * FROM DeployedApplicationPolicyKey", "")) return false;
            bool loadOK = true;

            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                PivotDbTableEntry entity = new PivotDbTableEntry();
                entity.LoadFromDB(dataRow);
                loadOK &= entity.AssociateDeployedAppl2PolicyKey(c_deployedApplications, c_policyKeys, Realm.Deployment);
            }
            return loadOK;
        }

        private static bool loadDeplApplication2Host(UtilDB dbUtil)
        {
            c_lastDeployedApp2HostId = getCurrentMaxIdFromDB(dbUtil, "DeployedApplicationServer");

            if (!dbUtil.Load("Select * FROM DeployedApplicationServer", "")) return false;
            bool loadOK = true;

            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                PivotDbTableEntry entity = new PivotDbTableEntry();
                entity.LoadFromDB(dataRow);
                loadOK &= entity.AssociateDeployedApp2Host(c_deployedApplications, c_hosts);
            }
            return loadOK;
        }

        private static bool loadApplVersion2Connector(UtilDB dbUtil)
        {
            c_lastApplVersion2ConnectorId = getCurrentMaxIdFromDB(dbUtil, "ApplicationVersionConnector");

            if (!dbUtil.Load("Select * FROM ApplicationVersionConnector", "")) return false;

            bool loadOK = true;
            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                PivotDbTableEntry entity = new PivotDbTableEntry();
                entity.LoadFromDB(dataRow);
                // Field<int> throws if applRole is null. An undefined role is logged and marks the
                // load as failed, but the association is still tried with the cast value.
                int role = dataRow.Field<int>("applRole");
                if (!Enum.IsDefined(typeof(ApplRole), role))
                {
                    OutputLog.LOG("Application role in connector: " + role + " found in database not known.", OutputLog.LOG_TYPE.ERROR);
                    loadOK = false;
                }
                loadOK &= entity.AssociateApplVer2Connector(c_applicationVersions, c_connectors, (ApplRole)role);
            }
            return loadOK;
        }

        /// <summary>
        /// Collects each failed association's LastError and joins them into c_lastError. LoadDB
        /// only logs that text and does not abort. A row with an unknown role lowers loadOK without
        /// adding to the list of failures.
        /// </summary>
        private static bool loadDeployedApplication2Connector(UtilDB dbUtil)
        {
            c_lastDeployedApp2ConnectorId = getCurrentMaxIdFromDB(dbUtil, "DeployedApplicationConnector");

            if (!dbUtil.Load("Select * FROM DeployedApplicationConnector", "")) return false;
            
            bool loadOK = true;
            List<string> failures = new List<string>();

            foreach (DataRow dataRow in dbUtil.DataSet.Tables[0].Rows)
            {
                PivotDbTableEntry entity = new PivotDbTableEntry();
                entity.LoadFromDB(dataRow);
                int role = dataRow.Field<int>("applRole");
                if (!Enum.IsDefined(typeof(ApplRole), role))
                {
                    OutputLog.LOG("Application role in connector: " + role + " found in database not known.", OutputLog.LOG_TYPE.ERROR);    // just log it and refuse to link
                    loadOK = false;
                }

                bool loaded = entity.AssociateDeplAppl2Connector(c_deployedApplications, c_deployedConnectors, (ApplRole)role);
                if (!loaded)
                    failures.Add(entity.LastError);
                loadOK &= loaded;
            }

            if (!loadOK)
                c_lastError = "Errors associating deployed applications with data connectors\r\n" + string.Join(", ", failures);
            return loadOK;
        }

        #endregion
        #endregion
        #region linking_methods
        /// <summary>
        /// Each linker resolves LinksDB ids by linear search and stops at the first match. An
        /// entity with no matching parent stays unlinked without any message. linkAdministrators is
        /// the only linker that checks for a missing key; the others index LinksDB directly.
        /// </summary>
        private static void linkIntermediaries()
        {
            foreach (IntermediaryEntity entity in c_intermediaries)
            {
                int domainIdDB = entity.LinksDB["ServiceDomain"];
                foreach (ServiceDomainEntity domain in c_serviceDomains)
                {
                    if (domain.IdDB == domainIdDB)
                    {
                        entity.ServiceDomain = domain;
                        domain.AddIntermediary (entity );
                        break;
                    }
                }

                // The registry link is set in both directions, just like the domain link above.
                int registryIdDb = entity.LinksDB["RuntimeRegistry"];
                foreach (RegistryEntity registry in c_registryEntities)
                    if (registry.IdDB == registryIdDb )
                    {
                        entity.Registry = registry;
                        registry.AddIntermediary (entity);
                        break;
                    }
            }
        }

        private static void linkAddresses()
        {

            foreach (AddressEntity entity in c_addresses)
            {
                int domainIdDB = entity.LinksDB["ServiceDomain"];
                foreach (ServiceDomainEntity domain in c_serviceDomains)
                {
                    if (domain.IdDB == domainIdDB)
                    {
                        entity.ServiceDomain = domain;
                        //The other way round (addresses->host) happens dynamically in  Host.AddAddress
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A negative domain id marks a global key, which gets a null domain. This matches
        /// GetOrCreatePolicyKey, where only IP-range keys belong to a domain.
        /// </summary>
        private static void linkPolicyKeys()
        {
            // See: ServiceDomainEntity.AddPolicyKeyEntity
            foreach (PolicyKey entity in c_policyKeys)
            {
                int domainIdDB = entity.LinksDB["ServiceDomain"];
                if (domainIdDB < 0)
                {
                    entity.ServiceDomain = null;
                    continue;
                }

                foreach (ServiceDomainEntity domain in c_serviceDomains)
                {
                    if (domain.IdDB == domainIdDB)
                    {
                        entity.ServiceDomain = domain;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Only the organization's AddBusinessUnit call is made here.
        /// </summary>
        private static void linkBusinessUnits()
        {
            foreach (BusinessUnitEntity entity in c_businessUnits)
            {
                int organizationIdDB = entity.LinksDB["Organization"];
                foreach (OrgEntity organization in c_organizations)
                {
                    if (organization.IdDB == organizationIdDB)
                    {
                        organization.AddBusinessUnit(entity);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Hosts are attached to their hosting environment only. Service-domain ownership is set
        /// later by each domain's AssociateHosts.
        /// </summary>
        private static void linkHosts()
        {
            foreach (HostEntity entity in c_hosts)
            {
                int hostEnvIdDB = entity.LinksDB["InfrastructureDomain"];
                foreach (HostingEntity hostEnv in c_hostingEnvs)
                {
                    if (hostEnv.IdDB == hostEnvIdDB)
                    {
                        hostEnv.AddHost(entity);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Administrators without a BusinessUnit entry are skipped rather than treated as an error.
        /// </summary>
        private static void linkAdministrators()
        {
            foreach (AdministratorEntity entity in c_administrators)
            {
                int businessUnitIdDB;
                if (!entity.LinksDB.TryGetValue("BusinessUnit", out businessUnitIdDB))
                    continue;

                foreach (BusinessUnitEntity businessUnit in c_businessUnits)
                {
                    if (businessUnit.IdDB == businessUnitIdDB)
                    {
                        businessUnit.AddAdministrator(entity);
                        break;
                    }
                }
            }

        }

        private static void linkApplications()
        {
            foreach (ApplEntity entity in c_applications)
            {
                int businessUnitIdDB = entity.LinksDB["BusinessUnit"];
                foreach (BusinessUnitEntity businessUnit in c_businessUnits)
                {
                    if (businessUnit.IdDB == businessUnitIdDB)
                    {
                        businessUnit.AddApplication(entity);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Outline services are attached to the outline application whose id matches their
        /// Application link.
        /// </summary>
        private static void linkServices()
        {
            foreach (ServiceEntity entity in c_services)
            {
                int applIdDB = entity.LinksDB["Application"];
                foreach (ApplEntity appl in c_applications)
                {
                    if (appl.IdDB == applIdDB)
                    {
                        appl.AddService(entity);
                        break;
                    }
                }
            }
        }

        private static void linkApplicationVersions()
        {
            foreach (ApplEntity entity in c_applicationVersions)
            {
                int applIdDB = entity.LinksDB["Application"];
                foreach (ApplEntity appl in c_applications)
                {
                    if (appl.IdDB == applIdDB)
                    {
                        appl.AddApplicationVersion(entity);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Each service version is attached both to its outline service and to the application
        /// version that provides it. Either lookup can miss on its own without affecting the other.
        /// </summary>
        private static void linkServiceVersions()
        {
            foreach (ServiceEntity entity in c_serviceVersions)
            {
                int serviceIdDB = entity.LinksDB["Service"];
                foreach (ServiceEntity service in c_services)
                {
                    if (service.IdDB == serviceIdDB)
                    {
                        service.AddServiceVersion (entity);
                        break;
                    }
                }

                int applVersionIdDB = entity.LinksDB["ApplicationVersion"];
                foreach (ApplEntity applVersion in c_applicationVersions)
                {
                    if (applVersion.IdDB == applVersionIdDB)
                    {
                        applVersion.AddService(entity);
                        break;
                    }
                }

            }
        }

        /// <summary>
        /// Each deployed application is attached to its application version and to its service
        /// domain. A missing domain shows a blocking message box, once for each such application,
        /// while the load is still running.
        /// </summary>
        private static void linkDeployedApplications()
        {
            foreach (ApplEntity entity in c_deployedApplications)
            {
                int applVersionIdDB = entity.LinksDB["ApplicationVersion"];
                foreach (ApplEntity applVersion in c_applicationVersions)
                {
                    if (applVersion.IdDB == applVersionIdDB)
                    {
                        applVersion.AddDeployedApplication(entity);
                        break;
                    }
                }

                int domIdDB = entity.LinksDB["ServiceDomain"];
                bool elementAdded = false; //safety feature
                foreach (ServiceDomainEntity domain in c_serviceDomains)
                {
                    if (domain.IdDB == domIdDB)
                    {
                        domain.AddDeployedApplication(entity);
                        elementAdded = true;
                        break;
                    }
                }
                if (!elementAdded)
                    System.Windows.Forms.MessageBox.Show("Deployed application without a service domain!");
            }
        }

        /// <summary>
        /// Composites are connected through SetBusinessUnit on the composite rather than through a
        /// call on the business unit.
        /// </summary>
        private static void linkComposites()
        {
            foreach (CompositeApplEntity entity in c_compositeApps)
            {
                int businessUnitIdDB = entity.LinksDB["BusinessUnit"];
                foreach (BusinessUnitEntity businessUnit in c_businessUnits)
                {
                    if (businessUnit.IdDB == businessUnitIdDB)
                    {
                        entity.SetBusinessUnit(businessUnit);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Deployed services get two parents: the service version they realize and the deployed
        /// application that runs them.
        /// </summary>
        private static void linkDeployedServices()
        {
            foreach (ServiceEntity entity in c_deployedServices)
            {
                int serviceVersionIdDB = entity.LinksDB["ServiceVersion"];
                foreach (ServiceEntity service in c_serviceVersions)
                {
                    if (service.IdDB == serviceVersionIdDB)
                    {
                        service.AddDeployedService(entity);
                        break;
                    }
                }

                int deployedApplIdDB = entity.LinksDB["DeployedApplication"];
                foreach (ApplEntity deployedAppl in c_deployedApplications)
                {
                    if (deployedAppl.IdDB == deployedApplIdDB)
                    {
                        deployedAppl.AddService(entity);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// When the owning deployed service is found, a SOAP endpoint takes the service's target
        /// namespace and definition name, but only where the service's value is not blank.
        /// Otherwise the endpoint keeps the values read from its own row.
        /// </summary>
        private static void linkEndpoints(List<EndpointDB> endpoints)
        {
            foreach (EndpointDB entity in endpoints)
            {
                int deployedServiceIdDB = entity.LinksDB["DeployedService"];
                foreach (ServiceEntity service in c_deployedServices)
                {
                    if (service.IdDB == deployedServiceIdDB)
                    {
                        service.AddEndpoint(entity);

                        if (entity.IsSoap && !string.IsNullOrWhiteSpace(service.TargetNamespace))
                            entity.TargetNamespace = service.TargetNamespace;

                        if (entity.IsSoap && !string.IsNullOrWhiteSpace(service.DefinitionName))
                            entity.DefinitionName = service.DefinitionName;

                        break;
                    }
                }
                
                int intermediateIdDB = entity.LinksDB["Intermediary"];
                foreach (IntermediaryEntity intermediary in c_intermediaries)
                {
                    if (intermediary.IdDB == intermediateIdDB)
                    {
                        entity.Intermediary = intermediary;
                        break;
                    }
                }
                
                int domainIdDB = entity.LinksDB["ServiceDomain"];
                foreach (ServiceDomainEntity domain in c_serviceDomains)
                {
                    if (domain.IdDB == domainIdDB)
                    {
                        entity.ServiceDomain = domain;
                        break;
                    }
                }
            }
        }

        private static void linkDesignTimeUses()
        { 
            foreach (LinkEntity entity in c_designTimeLinks)
            {
                int serviceIdDB = entity.LinksDB["ServiceVersion"];
                foreach (ServiceEntity service in c_serviceVersions)
                {
                    if (service.IdDB == serviceIdDB)
                    {
                        service.AddDesignTimeConsumer(entity);
                        entity.ConsumedService = service;
                        break;
                    }
                }

                int applIdDB = entity.LinksDB["ApplicationVersion"];
                foreach (ApplEntity appl in c_applicationVersions)
                {
                    if (appl.IdDB == applIdDB)
                    {
                        appl.AddConsumedServiceVersion(entity);
                        entity.Consumer = appl;
                        break;
                    }
                }

            }
        }

        /// <summary>
        /// The endpoint is looked up in the mediated list first and then in the direct list. If it
        /// is in neither, ConsumedEndpoint stays null, and VerifyRuntimeLinksAndRemoveIllegal later
        /// reports the link as orphaned.
        /// </summary>
        private static void linkRunTimeUses()
        {
            foreach (LinkEntity entity in c_runtimeLinks)
            {
                int endpointId = entity.LinksDB["Endpoint"];
                EndpointDB endpoint = c_mediatedEps.Find(delegate(EndpointDB endpoint) { return endpoint.IdDB == endpointId; });
                if (endpoint != null)
                {
                    endpoint.AddRuntimeConsumer(entity);
                    entity.ConsumedEndpoint = endpoint;
                }
                else
                {
                    endpoint = c_directEps.Find(delegate (EndpointDB endpoint) { return endpoint.IdDB == endpointId; });
                    if (endpoint != null)
                    {
                        endpoint.AddRuntimeConsumer(entity);
                        entity.ConsumedEndpoint = endpoint;
                    }
                }

                int applId = entity.LinksDB["DeployedApplication"];
                ApplEntity appl = c_deployedApplications.Find(delegate (ApplEntity application) { return application.IdDB == applId;  });
                if (appl != null)
                {
                    appl.AddConsumedEndpoint(entity);
                    entity.Consumer = appl;
                }
            }
        }

        /// <summary>
        /// Deployed connectors resolve their connector, intermediary and domain independently, so
        /// each link can be set or missing on its own.
        /// </summary>
        private static void linkDeployedConnectors()
        {
            foreach (ConnectorEntity entity in c_deployedConnectors)
            {
                int connectorIdDB = entity.LinksDB["Connector"];
                foreach (ConnectorEntity connector in c_connectors)
                {
                    if (connector.IdDB == connectorIdDB)
                    {
                        connector.AddDeployedConnector(entity);
                        break;
                    }
                }

                int intermediateIdDB = entity.LinksDB["Intermediary"];
                foreach (IntermediaryEntity intermediary in c_intermediaries)
                {
                    if (intermediary.IdDB == intermediateIdDB)
                    {
                        entity.Intermediary = intermediary;
                        break;
                    }
                }

                int domainIdDB = entity.LinksDB["ServiceDomain"];
                foreach (ServiceDomainEntity domain in c_serviceDomains)
                {
                    if (domain.IdDB == domainIdDB)
                    {
                        entity.SetServiceDomain (domain);
                        break;
                    }
                }
            }
        }

        #endregion linking methods

        /// <summary>
        /// Each step resets the table's counter to -1 so the next id is 0. The first failing table
        /// stops the method, leaving earlier tables empty, later ones intact and only some counters
        /// reset. The in-memory lists are not cleared.
        /// </summary>
        public static bool EraseAllRecords (UtilDB dbUtil)
        {
            // First empty relations, this prevents corruption of the database if the program is terminated in the middle of the process ..
            if (!dbUtil.EraseAllRecords("ApplicationApplComposite")) return false;
            c_lastAppl2CompositeId = -1;

            if (!dbUtil.EraseAllRecords("ApplicationVersionConnector")) return false;
            c_lastApplVersion2ConnectorId = -1;

            if (!dbUtil.EraseAllRecords("DeployedApplicationConnector")) return false;
            c_lastDeployedApp2ConnectorId = -1;

            if (!dbUtil.EraseAllRecords("RuntimeServiceUse")) return false;
            c_lastRuntimeUseId = -1;

            if (!dbUtil.EraseAllRecords("DesignTimeServiceUse")) return false;
            c_lastDesignTimeUseId = -1;

            if (!dbUtil.EraseAllRecords("DeployedConnector")) return false;
            c_lastDeployedConnectorId = -1;

            if (!dbUtil.EraseAllRecords("Connector")) return false;
            c_lastConnectorId = -1;

            if (!dbUtil.EraseAllRecords("Endpoint")) return false;
            c_lastEndpointId = -1;

            if (!dbUtil.EraseAllRecords("DeployedService")) return false;
            c_lastDeployedServiceId = -1;

            if (!dbUtil.EraseAllRecords("DeployedApplication")) return false;
            c_lastDeployedApplicationId = -1;

            if (!dbUtil.EraseAllRecords("ServiceVersion")) return false;
            c_lastServiceVersionId = -1;

            if (!dbUtil.EraseAllRecords("ApplicationVersion")) return false;
            c_lastApplicationVersionId = -1;

            if (!dbUtil.EraseAllRecords("Service")) return false;
            c_lastServiceId = -1;

            if (!dbUtil.EraseAllRecords("Application")) return false;
            c_lastApplicationId = -1;

            if (!dbUtil.EraseAllRecords("ApplComposite")) return false;
            c_lastCompositeId = -1;

            if (!dbUtil.EraseAllRecords("BusinessUnit")) return false;
            c_lastBusinessUnitId = -1;

            if (!dbUtil.EraseAllRecords("ServiceDomain")) return false;
            c_lastServiceDomainId = -1;

            if (!dbUtil.EraseAllRecords("Organization")) return false;
            c_lastOrganizationId = -1;

            if (!dbUtil.EraseAllRecords("RuntimeRegistry")) return false;
            c_lastRegistryId = -1;

            if (!dbUtil.EraseAllRecords("Administrator")) return false;
            c_lastAdministratorId = -1;

            if (!dbUtil.EraseAllRecords("InfrastructureDomain")) return false;
            c_lastHostingEnvId = -1;

            if (!dbUtil.EraseAllRecords("Housekeeping")) return false;
            c_lastHousekeepingId = -1;

            if (!dbUtil.EraseAllRecords("IntermediaryServer")) return false;
            c_lastIntermediary2HostId = -1;

            if (!dbUtil.EraseAllRecords("DeployedApplicationServer")) return false;
            c_lastDeployedApp2HostId = -1;

            if (!dbUtil.EraseAllRecords("ServerAddress")) return false;
            c_lastHost2AddressId = -1;

            if (!dbUtil.EraseAllRecords("Address")) return false;
            c_lastAddressId = -1;

            if (!dbUtil.EraseAllRecords("ApplicationPolicyKey")) return false;
            c_lastAppl2PolicyKeyId = -1;

            if (!dbUtil.EraseAllRecords("DeployedApplicationPolicyKey")) return false;
            c_lastDeployedAppl2PolicyKeyId = -1;

            if (!dbUtil.EraseAllRecords("PolicyKey")) return false;
            c_lastPolicyKeyId = -1;

            if (!dbUtil.EraseAllRecords("Intermediary")) return false;
            c_lastIntermediaryId = -1;

            if (!dbUtil.EraseAllRecords("Server")) return false;
            c_lastHostId = -1;

            return true;
        }

        /// <summary>
        /// Finds current max value of an ID
        /// </summary>
        /// <param name="tableName">name of table whichs id has to be checked</param>
        /// <param name="dbUtil">db connection</param>
        /// <returns>current max id, -1 if table is empty</returns>
        private static int getCurrentMaxIdFromDB(UtilDB dbUtil, string tableName)
        {
            // A failed query sets LastError and returns -10000, which makes the guarded Next*Id
            // counters throw. An empty table yields NULL for MAX and returns -1, so the next id is
            // 0. Otherwise the value must be a long and is narrowed to int.
            if (!dbUtil.Load("select MAX(id) FROM " + tableName, "")) { c_lastError = dbUtil.LastError; return -10000; }
            if (dbUtil.DataSet.Tables[0].Rows[0].IsNull(0))
                return -1;

            return (int)dbUtil.DataSet.Tables[0].Rows[0].Field<long>("MAX(id)");
        }

        /// <summary>
        /// Builds the host addresses of deployed applications and assigns hosts to applications lacking one
        /// </summary>
        public static void ProcessHostAddresses()
        {
            // BuildHostAddresses must run first, so that each deployed application's host
            // reference exists before MergeHosts uses it to assign hosts.
            BuildHostAddresses();
            MergeHosts();
        }

        /// <summary>
        /// Opens the Verify_all log and runs the database checks, which can show a dialog and purge
        /// entities. It then runs the deployment, endpoint and deployed-application XML checks. It
        /// returns the total number of messages. changesApplied is true if the database checks
        /// attempted recovery or the XML check needs a save.
        /// </summary>
        public static int VerifyAll (bool tryCorrect, out bool changesApplied)
        {
            int result = 0;

            OutputLog.OPEN_LOG("Verify_all");
            OutputLog.LOG_TIME("", OutputLog.LOG_TYPE.ERROR);
            OutputLog.LOG_TIME("Database Verify Start", OutputLog.LOG_TYPE.ERROR);
            
            List<string> errs = VerifyDB (tryCorrect, out bool recoveryAttempted);


            changesApplied = recoveryAttempted;
            result += errs.Count;
            foreach (string s in errs) OutputLog.LOG (s, OutputLog.LOG_TYPE.ERROR);
            OutputLog.LOG_TIME("Database Verify End", OutputLog.LOG_TYPE.ERROR);

            // Deployment messages are written at INFO level, plus one ERROR line that points the
            // reader to the Verify_all file.
            errs = VerifyDeploymentInfo();
            if (errs.Count > 0)
            {
                result += errs.Count;
                OutputLog.LOG("Deployment releated errors/discrepancies found, check the latest \"Verify_all\" file!", OutputLog.LOG_TYPE.ERROR );
                foreach (string s in errs)
                    OutputLog.LOG(s, OutputLog.LOG_TYPE.INFO);
            }

            errs = VerifyEndpointsAndConsumers();
            result += errs.Count;
            foreach (string s in errs) OutputLog.LOG(s, OutputLog.LOG_TYPE.ERROR);

            errs = VerifyDeployedAppsXML(out bool needsCorrection);
            result += errs.Count;
            changesApplied |= needsCorrection;
            foreach (string s in errs) OutputLog.LOG(s, OutputLog.LOG_TYPE.ERROR);

            OutputLog.CLOSE_LOG();

            return result;
        }

        /// <summary>
        /// Same as VerifyAll without VerifyDB, so changesApplied can only come from the XML check.
        /// Deployment messages are written both at INFO inside the if and again at ERROR right
        /// after it.
        /// </summary>
        public static int VerifyRuntime (out bool changesApplied)
        {
            int result = 0;

            OutputLog.OPEN_LOG("Verify_runtime");
            OutputLog.LOG_TIME("", OutputLog.LOG_TYPE.ERROR);
            OutputLog.LOG_TIME("Database Verify Start", OutputLog.LOG_TYPE.ERROR);

            changesApplied = false;

            List<string> errs = VerifyDeploymentInfo();
            if (errs.Count > 0)
            {
                result += errs.Count;
                OutputLog.LOG("Deployment releated errors/discrepancies found, check the latest \"Verify_runtime\" file!", OutputLog.LOG_TYPE.ERROR);
                foreach (string s in errs)
                    OutputLog.LOG(s, OutputLog.LOG_TYPE.INFO);
            }
            foreach (string s in errs) OutputLog.LOG(s, OutputLog.LOG_TYPE.ERROR);

            errs = VerifyEndpointsAndConsumers();
            result += errs.Count;
            foreach (string s in errs) OutputLog.LOG(s, OutputLog.LOG_TYPE.ERROR);

            errs = VerifyDeployedAppsXML(out bool needsCorrection);
            result += errs.Count;
            changesApplied |= needsCorrection;
            foreach (string s in errs) OutputLog.LOG(s, OutputLog.LOG_TYPE.ERROR);

            OutputLog.CLOSE_LOG();

            return result;
        }

        /// <summary>
        /// Walks each domain's deployed applications against that domain's mediated endpoints. The
        /// returned list stays empty; the result is saveNeeded, true when any application's
        /// VerifyRebuildIgnoringConsume returns true.
        /// </summary>
        private static List<string> VerifyDeployedAppsXML (out bool saveNeeded)
        {
            List<string> result = new List<string>();
            bool needToSave = false;
            
            foreach(ServiceDomainEntity domain in AllServiceDomains )
            {
                List<EndpointDB> mediatedEndpoints = domain.AllMediatedEndpoints;
                foreach (ApplEntity appl in domain.DeployedApplications )
                {
                    List<string> fails;
                    needToSave |= appl.VerifyRebuildIgnoringConsume (mediatedEndpoints, out fails);
                }
            }

            saveNeeded = needToSave;

            return result;
        }

        /// <summary>
        /// Only deployed applications that have no host but do have a host address from their
        /// services are handled. An empty host reference is logged and skipped. Otherwise a host is
        /// found or created for the address and the application is offered to it. A message is
        /// logged as a warning on success or as the reason on failure.
        /// </summary>
        private static void MergeHosts()
        {
            //Traverse all deployed applications in directory
            foreach (ServiceDomainEntity domain in c_serviceDomains)
            {
                foreach (ApplEntity appl in domain.DeployedApplications)
                {
                    if (appl.Host == null && appl.HasHostAddressFromService)
                    {
                        string address = appl.GetHostReference();
                        if (address.Length == 0)
                        {
                            OutputLog.LOG("Application :" + appl.VerboseName + " has services but the protected endpoints appear incomplete", OutputLog.LOG_TYPE.ERROR);
                            continue;
                        }

                        AddressEntity newAddress;
                        HostEntity host = GetOrCreateHost(domain, address, "deployment of application " + appl.VerboseName + " providing services with address " + address, out newAddress);
                        bool addedWithNoWarning = host.TryAddApplicationClean(appl, out bool infraTransit, out string message);    // message contains warnings/errors

                        if (message.Length > 0)
                            if (addedWithNoWarning)
                                OutputLog.LOG("Application " + appl.VerboseName + " assigned to host " + host.VerboseNameInDomain + " with warning: " + message, OutputLog.LOG_TYPE.ERROR);
                            else
                                OutputLog.LOG("Unable to assign application " + appl.VerboseName + " to host " + host.VerboseNameInDomain + " Reason: " + message, OutputLog.LOG_TYPE.ERROR);

                    }
                }
            }

        }

        /// <summary>
        /// Address entities created with no host during database load are removed, see SoaBrowser.LoadDB
        /// </summary>
        private static void purgeAddresses ()
        {
            // Collects first and removes afterwards, because removing from c_addresses while
            // enumerating it would throw. Hostless addresses "a" and "b" in domain D are reported
            // as "a(D), b(D)". An address without a service domain throws while the message is
            // built.
            List<AddressEntity> badAddrs = new List<AddressEntity>();
            foreach (AddressEntity entity in c_addresses)
            {
                if (entity.Host == null)
                    badAddrs.Add(entity);
            }

            if (badAddrs.Count > 0)
            {
                string msg = badAddrs [0].Address + "(" + badAddrs [0].ServiceDomain.Name + ")";
                c_addresses.Remove(badAddrs[0]);
                for (int i=1; i<badAddrs.Count; i++)
                {
                    msg += ", " + badAddrs[i].Address + "(" + badAddrs[i].ServiceDomain.Name + ")";
                    c_addresses.Remove(badAddrs[i]);
                }
                OutputLog.LOG(" Database inconsitency: some addresses are not linked to a host!\r\nSuperfluous Addresses: " + msg + "\r\n removed from the list of addresses. \r\n\r\nRemedy: Save the deployment info and restart the program!", OutputLog.LOG_TYPE.ERROR);
            }
        }

        /// <summary>
        /// In case of critital inconsistencies found in the database, host and addres objects can be removed as last resort
        /// </summary>
        /// <param name="erroneusAddrs"></param>
        /// <param name="erroneusHosts"></param>
        public static void purgeAddressesAndHosts(List<AddressEntity> erroneusAddrs, List<HostEntity> erroneusHosts)
        {
            // Hosts are deleted before addresses. What each Delete detaches is up to the entities.
            foreach (HostEntity host in erroneusHosts)
                host.Delete();

            foreach (AddressEntity addr in erroneusAddrs)
                addr.Delete();
        }

        #region VERIFICATION

        /// <summary>
        /// Runs the checks in a fixed order and collects their messages. Host, connector and
        /// design-time-completeness checks correct regardless of tryCorrect. The host/address step
        /// asks the user instead: on Yes it purges the offending entities and adds every message a
        /// second time with "(possibly corrected)".
        /// </summary>
        public static List<string> VerifyDB(bool tryCorrect, out bool recoveryAttempted)
        {
            recoveryAttempted = false;
            List<string> result = new List<string>();
            result.AddRange(VerifyDeployedServices()); // deployed services out of sync
            result.AddRange(VerifyServiceNamesUnique());
            result.AddRange(VerifyApplNamesUnique());
            result.AddRange(VerifyDeployedApplsUnique());
            bool corrected;
            result.AddRange(VerifyHostEnvs(out corrected));
            recoveryAttempted |= corrected; 
            result.AddRange(VerifyConnectors(out corrected));
            recoveryAttempted |= corrected; 
            result.AddRange(VerifyCompositesRemoveObsolete(tryCorrect, out corrected));
            recoveryAttempted |= corrected; 
            result.AddRange(VerifyRuntimeLinksAndRemoveIllegal(tryCorrect, out corrected));
            recoveryAttempted |= corrected; 
            result.AddRange(VerifyDesignLinksAndRemoveIllegal(tryCorrect, out corrected));
            recoveryAttempted |= corrected;
            result.AddRange(VerifyDesignTimeLinksComplete(out corrected));
            recoveryAttempted |= corrected;
            result.AddRange(VerifyDeployedAppsHosts());
            bool hasErrorsInHostsAddrs;
            List<AddressEntity> erroneusAddrs = new List<AddressEntity>();
            List<HostEntity> erroneusHosts = new List<HostEntity>();
            List<string> hostsAddersVerification = VerifyHostsAndAddresses(out erroneusAddrs, out erroneusHosts);
            result.AddRange(hostsAddersVerification);
            hasErrorsInHostsAddrs = erroneusAddrs.Count > 0 || erroneusHosts.Count > 0;
            if (hasErrorsInHostsAddrs)
            {
                string str = "";
                foreach(string elm in hostsAddersVerification)
                    str += elm + "\r\n";
                if (System.Windows.Forms.MessageBox.Show("Critical inconsistencies in the database: \r\n"+ str+"\r\nAttempt to recover?", "Restart required", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                {
                    purgeAddressesAndHosts(erroneusAddrs, erroneusHosts);
                    recoveryAttempted = true;
                    foreach (string msg in hostsAddersVerification)
                        result.Add(msg + " (possibly corrected)");
                }
            }
            result.AddRange(VerifyPolicyKeysUnique());
            return result;
        }

        /// <summary>
        /// Certificate and IP-range keys are checked separately, so the same name in both kinds is
        /// not a duplicate. Names are compared case-insensitively: "CertA" and "certa" are reported
        /// as "certa".
        /// </summary>
        public static List<string> VerifyPolicyKeysUnique()
        {
            List<string> result = new List<string>();

            List<PolicyKey> certificates = c_policyKeys.FindAll(delegate (PolicyKey c) { return c.Kind == RestrictionType.Certificate; });
            List<PolicyKey> networks = c_policyKeys.FindAll(delegate (PolicyKey c) { return c.Kind == RestrictionType.IpRange; });

            List<string> certDupes = getDuplicateVerboseNames(certificates);
            if (certDupes.Count > 0) result.Add("Certificate name(s) not unique: " + String.Join(", ", certDupes));

            List<string> netsDupes = getDuplicateVerboseNames(networks);
            if (netsDupes.Count > 0) result.Add("Network address-range(s) not unique: " + String.Join(", ", netsDupes));

            return result;
        }

        /// <summary>
        /// Compares the services of each outline application pair by pair, case-sensitively. A name
        /// appearing three times yields three messages, one for each pair (0,1), (0,2) and (1,2).
        /// </summary>
        public static List<string> VerifyServiceNamesUnique()
        {
            List<string> res = new List<string>();
            foreach (ApplEntity appl in c_applications)
            {
                if (appl.Services.Count > 1)
                {
                    int n = appl.Services.Count;
                    for (int i = 0; i < n - 1; i++)
                    {
                        string nm = appl.Services[i].Name;
                        for (int j = i + 1; j < n; j++)
                            if (nm.Equals(appl.Services[j].Name))
                                res.Add("Application : " + appl.VerboseName + " has more than one service with the name: " + nm);
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// The same pairwise, case-sensitive check for application names within each business unit,
        /// with one message per equal pair.
        /// </summary>
        public static List<string> VerifyApplNamesUnique()
        {
            List<string> res = new List<string>();
            foreach (BusinessUnitEntity bu in c_businessUnits)
            {
                if (bu.Applications.Count > 1)
                {
                    int n = bu.Applications.Count;
                    for (int i = 0; i < n - 1; i++)
                    {
                        string nm = bu.Applications[i].Name;
                        for (int j = i + 1; j < n; j++)
                            if (nm.Equals(bu.Applications[j].Name))
                                res.Add("Busines unit : " + bu.Name + " has more than one application with the name: " + nm);
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// For each application version and domain it counts pairs of deployments with the same
        /// DeploymentName. Any number of such pairs produces a single message for that version and
        /// domain.
        /// </summary>
        public static List<string> VerifyDeployedApplsUnique()
        {
            List<string> res = new List<string>();
            foreach (ApplEntity appl in c_applicationVersions)
                foreach (ServiceDomainEntity domain in c_serviceDomains)
                {
                    List<ApplEntity> applsInDomain = appl.DeployedInDomain(domain);
                    int n = applsInDomain.Count;
                    if (n > 1)
                    {
                        int ndupe = 0;
                        for (int i = 0; i < n - 1; i++)
                        {
                            for (int j = i + 1; j < n; j++)
                                if (applsInDomain[i].DeploymentName.Equals(applsInDomain[j].DeploymentName))
                                    ndupe += 1;
                        }

                        if (ndupe > 0)
                            res.Add("Application : " + appl.VerboseName + " has multiple deployments in: '" + domain.Name + "' without a proper name");
                    }
                }

            return res;
        }

        /// <summary>
        /// Reports non-infrastructure applications deployed on infrastructure hosts
        /// </summary>
        /// <returns></returns>
        public static List<string> VerifyDeployedAppsHosts()
        {
            // Skips applications with no host. Otherwise it reports a non-infrastructure
            // application on an infrastructure host, judged by the outline application's
            // Infrastructure flag.
            List<string> res = new List<string>();
            foreach (ApplEntity appl in c_deployedApplications)
                if (appl.Host != null && appl.Host.IsInfrastructureHost && ! appl.Application.Infrastructure)
                {
                    res.Add("Application : " + appl.VerboseName + " is deployed on infrastructure host: '" + appl.Host.VerboseNameInDomain) ;
                }

            return res;
        }

        /// <summary>
        /// Each address must belong to exactly one host; zero or several hosts put it on the error
        /// list. Each host needs a domain, at least one address, and addresses from its own domain.
        /// A host without a domain skips the later host checks. Contains keeps each entity on an
        /// error list only once.
        /// </summary>
        public static List<string> VerifyHostsAndAddresses (out List<AddressEntity> erroneusAddrs, out List<HostEntity> erroneusHosts)
        {
            List<string> res = new List<string>();
            erroneusAddrs = new List<AddressEntity>();
            erroneusHosts = new List<HostEntity>();
            foreach (AddressEntity address in c_addresses)
            {
                List<HostEntity> hosts = c_hosts.FindAll(delegate (HostEntity h) { return h.Addresses.Find(delegate (AddressEntity a) { return a == address; }) != null; });
                if (hosts.Count != 1)
                {
                    if (hosts.Count == 0)
                    {
                        res.Add("Address '" + address.Address + "' of '" + address.ServiceDomain.Name + "' has no associated host!");
                        if (erroneusAddrs != null && ! erroneusAddrs.Contains(address))
                            erroneusAddrs.Add(address);
                    }
                    else
                    {
                        string msg = hosts [0].Name + "(" + hosts [0].ServiceDomain.Name + ")";
                        for (int i = 1; i < hosts.Count; i++)
                            msg += ", " + hosts[i].Name + "(" + hosts[i].ServiceDomain.Name + ")";
                        res.Add("Address '" + address.Address + "' of '" + address.ServiceDomain.Name + "' is associated with more than one host: " + msg);
                        if (erroneusAddrs != null && !erroneusAddrs.Contains(address))
                            erroneusAddrs.Add(address);
                    }
                }
            }

            foreach (HostEntity entity in c_hosts)
            {
                if (entity.ServiceDomain == null)
                {
                    res.Add("Host '" + entity.Name + "' has no associated Service Domain!");
                    if (erroneusHosts != null && !erroneusHosts.Contains(entity))
                        erroneusHosts.Add(entity);
                    continue;
                }
                if (entity.Addresses.Count == 0)
                {
                    res.Add("Host '" + entity.Name + "' in '" + entity.ServiceDomain.Name + "' has no associated address");
                    if (erroneusHosts != null && !erroneusHosts.Contains(entity))
                        erroneusHosts.Add(entity);
                    continue;
                }

                foreach (AddressEntity address in entity.Addresses)
                {
                    if (entity.ServiceDomain != address.ServiceDomain)
                    {
                        res.Add("Host '" + entity.Name + "' belongs to '" + entity.ServiceDomain.Name + "' while its address + '" + address.Address + "' belongs to '" + address.ServiceDomain?.ToString() + "'");
                        if (erroneusHosts != null && !erroneusHosts.Contains(entity))
                            erroneusHosts.Add(entity);
                    }
                }
            }
            // Address duplicates are found by case-insensitive VerboseName2, like policy keys, and
            // are only reported; they are not added to the error lists.
            List<string> addrDupes = getDuplicateVerboseNames(c_addresses);
            if (addrDupes.Count > 0) res.Add("Network address(es) not unique: " + String.Join(", ", addrDupes));
            return res;
        }

        /// <summary>
        /// Creates a default environment when none is flagged, then attaches every host that lacks
        /// an environment to it. Only the first ten host names are listed: twelve such hosts give
        /// ten names followed by " ... ]" and the count 12.
        /// </summary>
        public static List<string> VerifyHostEnvs(out bool corrected)
        {
            List<string> res = new List<string>();
            corrected = false;
            HostingEntity defaultEnv = SoaBrowser.DefaultHostingEnv;
            if (defaultEnv == null)
            {
                defaultEnv = SoaBrowser.AddHostingEnv("Default Hosting (rename)", HostingEntity.Env.OnPremises, true);
                res.Add("Default Hosting Environment created");
                corrected = true;
            }
            int n = 0;
            List<string> names = new List<string>();
            foreach (HostEntity host in c_hosts)
            {
                if (host.HostingEnv == null)
                {
                    corrected = true;
                    if (n < 10)
                        names.Add(host.ServiceDomain.Name + ":" + host.Name);
                    defaultEnv.AddHost(host);
                    n++;
                }
            }
            if (n > 0)
            {
                string str = " [" + String.Join(", ", names) + (n > 10 ? " ... ]" : "]");
                res.Add("Number of hosts FORCIBLY associated with the default hosting: " + n + str);
            }
            return res;
        }

        /// <summary>
        /// A connector whose VerifyAndCorrect returns false contributes its messages and sets
        /// corrected.
        /// </summary>
        public static List<string> VerifyConnectors(out bool corrected)
        {
            List<string> res = new List<string>();
            corrected = false;
            foreach (ConnectorEntity conn in c_connectors)
            {
                List<string> msgs;
                if (!conn.VerifyAndCorrect(out msgs))
                {
                    corrected = true;
                    res.AddRange(msgs);
                }
            }

            return res;
        }

        /// <summary>
        /// Composites with no applications are collected first, then either removed from the list
        /// (tryCorrect) or only reported. The list is re-sorted in both cases.
        /// </summary>
        public static List<string> VerifyCompositesRemoveObsolete(bool tryCorrect, out bool corrected)
        {
            List<string> res = new List<string>();
            corrected = false;
            List<CompositeApplEntity> obsolete = new List<CompositeApplEntity>();
            foreach (CompositeApplEntity comp in c_compositeApps)
            {
                if (comp.Applications.Count == 0)
                    obsolete.Add(comp);
            }

            foreach (CompositeApplEntity comp in obsolete)
            {
                string msg = "Composite Application Component " + comp.VerboseName + " has no Applications";
                if (tryCorrect)
                {
                    res.Add(msg + "; removed.");
                    c_compositeApps.Remove(comp);
                    corrected = true;
                }
                else
                    res.Add(msg + "!");
            }

            c_compositeApps.Sort();
            return res;
        }


        /// <summary>
        /// In dispute situation, if you remove a line in the db, the line which is known by the XML and you attempt to reload the same XML, 
        /// the program will brutally fail 
        /// </summary>
        /// <param name="tryCorrect"></param>
        /// <param name="corrected"></param>
        /// <returns></returns>
        public static List<string> VerifyRuntimeLinksAndRemoveIllegal(bool tryCorrect, out bool corrected)
        {
            // Works on a copy. Orphans are always dropped from the copy, so the later checks can
            // dereference both ends. The copy replaces c_runtimeLinks only when something was
            // corrected, which needs tryCorrect.
            List<string> message = new List<string>();
            corrected = false;
            List<LinkEntity> lks = c_runtimeLinks.ToList();
            List<LinkEntity> orphans = lks.FindAll(delegate (LinkEntity l) { return l.ConsumedEndpoint == null || l.Consumer == null; });
            foreach (LinkEntity lnk in orphans)
            {
                string msg1 = lnk.ConsumedEndpoint == null ? " Missing Endpoint!" : " Endpoint OK ";
                string msg2 = lnk.Consumer == null ? "-- Missing Consuming Application!" : "-- Consumer OK ";
                message.Add("Orphaned Runtime use Link; db Id=" + lnk.IdDB + msg1 + msg2);
                lks.Remove(lnk);
                if (tryCorrect)
                {
                    corrected = true;
                }
            }

            // Links without a source policy are only logged and stay in place.
            foreach(LinkEntity link in lks.FindAll (delegate (LinkEntity l) { return l.RelationSourcePolicy == SourcePolicy.None; }))
            {
                OutputLog.LOG("No source for the consuming relationship! CONSUMER: " + link.Consumer.VerboseTreeNameInDomain + " ENDPOINT: " +  link.ConsumedEndpoint.VerboseName,OutputLog.LOG_TYPE.ERROR);
            }

            // A link whose endpoint is provided by the consuming application itself gets a
            // LastError. With tryCorrect it is also deleted and dropped from the copy.
            foreach (LinkEntity link in lks.FindAll(delegate (LinkEntity l) { return l.ConsumedEndpoint.ProvidingApplication == l.Consumer; }))
            {
                link.LastError = "Runtime self consuming relationship, CONSUMER: " + link.Consumer.VerboseTreeNameInDomain;
                message.Add("ENDPOINT: " + link.ConsumedEndpoint.VerboseName + " -> " + link.LastError);
                if (tryCorrect)
                {
                    link.Delete();
                    lks.Remove(link);
                    corrected = true;
                }
            }

            foreach (LinkEntity lnk in lks )
            {
                EndpointEntity ep = lnk.ConsumedEndpoint;

                // This passes if any link in the endpoint's ConsumedBy points back at the
                // endpoint, not necessarily lnk itself.
                if (ep.ConsumedBy.Find (delegate (LinkEntity ll) { return ll.ConsumedEndpoint == ep; }) == null)
                {
                    message.Add("Endpoint: " + ep.VerboseName + " not associated with the referring Link! App: " + lnk.Consumer.VerboseName);
                }
            }

            if (corrected)
            {
                c_runtimeLinks = lks.ToList();
            }

            // Links whose two sides share the same origin-of-origin are flagged, with the message
            // describing them as versions of the same application. They are logged only and never
            // removed.
            foreach (LinkEntity link in lks.FindAll(delegate (LinkEntity l) { return l.ConsumedEndpoint.ProvidingApplication.Origin.Origin == l.Consumer.Origin.Origin; }))
            {
                link.LastError = "Runtime consuming relationship between versions of the same application, CONSUMER: " + link.Consumer.VerboseName2InDomain;
                OutputLog.LOG("ENDPOINT: " + link.ConsumedEndpoint.VerboseName + " -> " + link.LastError,OutputLog.LOG_TYPE.ERROR);
            }

            return message;
        }


        /// <summary>
        /// For every runtime link, the consuming application's origin must be among the consumers
        /// of the consumed service's origin service. If it is not, the missing design-time use is
        /// created right away, whatever tryCorrect says.
        /// </summary>
        public static List<string> VerifyDesignTimeLinksComplete (out bool corrected)
        {
            List<string> msgs = new List<string>();
            corrected = false;

            foreach (LinkEntity lnk in c_runtimeLinks.ToList())
            {
                ServiceEntity origin = lnk.ConsumedService.OriginService;
                if (!origin.ConsumedByApplications.Contains(lnk.Consumer.OriginAppl))
                {
                    msgs.Add("Missing the DESIGN TIME counterpart of the RUNTIME consuming relation! ENDPOINT: " + lnk.ConsumedEndpoint.VerboseName + " CONSUMER: " + lnk.Consumer.VerboseName2InDomain);
                    AddDesignTimeUse(lnk.Consumer.OriginAppl, origin);
                    corrected = true;
                }
            }

            return msgs;
        }

        /// <summary>
        /// Finds the services of the given realm that have no consumers
        /// </summary>
        /// <param name="realm"></param>
        /// <returns></returns>
        public static List<ServiceEntity> DetectUnconsumedServices (Realm realm)
        {
            // Only Outline, Realization and Deployment pick a list. Any other realm leaves source
            // null, and FindAll then throws.
            List<ServiceEntity> source = null;
            switch (realm)
            {
                case Realm.Outline:
                    source = c_services;
                    break;
                case Realm.Realization:
                    source =c_serviceVersions;
                    break;
                case Realm.Deployment:
                    source = c_deployedServices;
                    break;
            }

            return source.FindAll (delegate (ServiceEntity s) { return s.ConsumedBy.Count == 0;	});
        }


        /// <summary>
        /// Finds design time links that have no runtime counterpart
        /// </summary>
        /// <returns></returns>
        public static List<LinkEntity> DetectPureDesignLinks()
        {
            // A design link is included when its service version has no deployments. It is also
            // included when no runtime link has that service as origin and the link's consumer as
            // the consumer's origin. With no runtime consumers, LastError notes the
            // mediated-endpoint count, for example "has 2 mediated endpoints".
            List<LinkEntity> res = new List<LinkEntity>();

            foreach (LinkEntity dsLink in c_designTimeLinks )
            {
                ServiceEntity srv = dsLink.ConsumedService;
                if (srv.DeployedServices.Count == 0)
                {
                    res.Add(dsLink);
                    dsLink.LastError = "Service providing application version is not deployed.";
                }
                else
                {
                    int nUse = 0;
                    int nProtectedEp = 0;
                    foreach (ServiceEntity dpSrv in srv.DeployedServices)
                    {
                        nUse += dpSrv.ConsumedBy.Count;
                        nProtectedEp += dpSrv.Endpoints.FindAll (delegate (EndpointEntity e) { return ! e.IsDirectEndpoint;}).Count;
                    }

					if (nUse == 0)
					{
						dsLink.LastError = "Service consuming application version is not deployed. ";
						dsLink.LastError += nProtectedEp == 0 ? " The consumed service has no mediated endpoints."
													: " The consumed service has " + nProtectedEp + " mediated endpoints";

					}

                    if (c_runtimeLinks.Find(delegate (LinkEntity aLink) { return aLink.ConsumedService.Origin == srv && aLink.Consumer.Origin == dsLink.Consumer;	}) == null)
                        res.Add(dsLink);
                }
            }
            return res;
        }

        /// <summary>
        /// Selects runtime links whose consumed endpoint is a direct endpoint.
        /// </summary>
        public static List<LinkEntity> DetectRuntimeDirectLinks()
        {
            List<LinkEntity> res = new List<LinkEntity>();

            foreach (LinkEntity rLink in c_runtimeLinks)
            {
                if (rLink.ConsumedEndpoint.IsDirectEndpoint ) res.Add(rLink);
            }

            return res;
        }



        /// <summary>
        /// Works on a copy without orphans. With tryCorrect the copy replaces c_designTimeLinks
        /// before the self-consuming pass, so self-consuming links stay in the global list even
        /// though they are dropped from the copy. Only orphan messages are returned; the other
        /// findings go to the log.
        /// </summary>
        public static List<string> VerifyDesignLinksAndRemoveIllegal (bool tryCorrect, out bool corrected)
        {
            List<string> message = new List<string>();
            corrected = false;
            List<LinkEntity> lks = c_designTimeLinks.ToList();
            List<LinkEntity> orphans = lks.FindAll(delegate (LinkEntity l) { return l.ConsumedService == null || l.Consumer == null; });
            foreach (LinkEntity lnk in orphans)
            {
                string msg1 = lnk.ConsumedService == null ? " Missing Service!" : " Service OK ";
                string msg2 = lnk.Consumer == null ? "-- Missing Consuming Application!" : "-- Consumer OK ";
                message.Add("Orphaned Design time use Link; db Id=" + lnk.IdDB + msg1 + msg2);
                lks.Remove(lnk);
                if (tryCorrect)
                {
                    corrected = true;
                }
            }

            if (tryCorrect)
            {
                c_designTimeLinks = lks.ToList();
            }

            foreach (LinkEntity link in lks.FindAll(delegate (LinkEntity l) { return l.ConsumedService.ApplicationVersion == l.Consumer; }))
            {
                link.LastError = "Design-time self consuming relationship! CONSUMER: " + link.Consumer.VerboseName + " SERVICE: " + link.ConsumedService.Name;
                OutputLog.LOG(link.LastError, OutputLog.LOG_TYPE.INFO);
                lks.Remove(link);
            }

            foreach (LinkEntity link in lks.FindAll(delegate (LinkEntity l) { return l.ConsumedService.Application == l.Consumer.Origin; }))
            {
                link.LastError = "Design-time consuming relationship between versions of the same application! CONSUMER: " + link.Consumer.VerboseName + " SERVICE: " + link.ConsumedService.Name;
                OutputLog.LOG(link.LastError, OutputLog.LOG_TYPE.ERROR);
            }
            return message;
        }



        /// <summary>
        /// For every deployment of each application version, compares the service counts and checks
        /// that each deployed service's origin is among the version's services.
        /// </summary>
        public static List<string> VerifyDeployedServices()
        {
            List<string> result = new List<string>();
            foreach (ApplEntity appl in c_applicationVersions)
            {
                foreach (ApplEntity deployedAppl in appl.Originated)
                {
                    if (appl.ServiceVersions.Count != deployedAppl.DeployedServices.Count)
                        result.Add("Application version: " + appl.AsString() + " has " + appl.ServiceVersions.Count + " services, while " + deployedAppl.AsString() + " has " + deployedAppl.DeployedServices.Count + ".");

                    foreach (ServiceEntity srv in deployedAppl.DeployedServices)
                    {
                        if (! appl.Services.Contains<SoaEntity>(srv.Origin))
                            result.Add("The deployed service " + srv.Name + " of " + deployedAppl.AsString() + " does not exist in the application version" + appl.AsString());
                    }
                }

            }

            return result;
        }



        /// <summary>
        /// For each service version it lists other versions of the same outline service with an
        /// equal Version string. Two "1.0" versions of one service therefore produce two messages,
        /// one from each side.
        /// </summary>
        public static List<string> VerifyServiceVersions()
        {
            List<string> result = new List<string>();
            foreach (ApplEntity appl in c_applicationVersions)
            {
                foreach (ServiceEntity serviceVersion in appl.ServiceVersions)
                {
                    List<ServiceEntity> dupes = c_serviceVersions.FindAll(delegate (ServiceEntity sv) { return sv != serviceVersion && sv.Origin == serviceVersion.Origin && sv.Version.Equals(serviceVersion.Version); });

                    if (dupes.Count > 0)
                    {
                        string msg = "Service " + serviceVersion.NameAndVersion + " provided by " + serviceVersion.Parent.VerboseName + " has duplicates in Applications: {";
                        foreach (ServiceEntity dupe in dupes)
                            msg += " " + dupe.Parent.VerboseName;
                        msg += " }";
                        result.Add(msg);
                    }
                }
            }

            return result;
        }
        #endregion

        /// <summary>
        /// Returns a list of names appearing at least twice among the entities passed as parameter
        /// </summary>
        /// <param name="entities"></param>
        /// <returns></returns>
        private static List<string> getDuplicateVerboseNames(IEnumerable<Entity> entities)
        {
            // Groups by the lower-cased VerboseName2 and returns the keys seen more than once, so
            // the names come back lower-cased. Typed lists such as List<PolicyKey> can be passed
            // because IEnumerable<T> is covariant.
            return entities.GroupBy(x => x.VerboseName2.ToLower())
              .Where(g => g.Count() > 1)
              .ToList()
              .ConvertAll (delegate (IGrouping<string, Entity> d) { return d.Key; });
        }

        /// <summary>
        /// Traverses the runtime information of all deployed applications to rebuild their host addresses
        /// </summary>
        public static void BuildHostAddresses ()
        {
            // Passes false to TraverseRuntimeInfo for every deployed application.
            // ProcessHostAddresses runs this before MergeHosts.
            foreach(ApplEntity appl in c_deployedApplications)
                appl.TraverseRuntimeInfo(false);
         }

        /// <summary>
        /// Verify the conformance of all loaded deployment info,
        /// Bacially: "for each endpoint, are all relevant deployed services represented ?"
        ///           "for each deployed service, are all relevant deployed applications represented ?"
        /// </summary>
        /// <returns></returns>
        public static List<string> VerifyDeploymentInfo()
        {
            // Concatenates each domain's own deployment check in list order.
            List<string> result = new List<string>();

            foreach (ServiceDomainEntity domain in c_serviceDomains)
                result.AddRange(domain.VerifyDeploymentInfo());

            return result;
        }

        /// <summary>
        /// Verify the endpoints and their consumers in all service domains
        /// </summary>
        /// <returns></returns>
        public static List<string> VerifyEndpointsAndConsumers()
        {
            // Concatenates each domain's endpoint and consumer check in list order.
            List<string> result = new List<string>();

            foreach (ServiceDomainEntity domain in c_serviceDomains)
                result.AddRange(domain.VerifyEndpointsAndConsumers());

            return result;
        }

        #region SEARCH

        /// <summary>
        /// Searches outline services only, with exact, case-sensitive names.
        /// </summary>
        public static List<ServiceEntity> ServicesWithName(string name)
        {
            List<ServiceEntity> res = new List<ServiceEntity>();
            foreach (ServiceEntity service in c_services)
            {
                if (service.Name.Equals(name))
                    res.Add(service);
            }

            return res;
        }

        /// <summary>
        /// Searches deployed services with exact namespace equality. A deployed service with a null
        /// TargetNamespace makes Equals throw.
        /// </summary>
        public static List<ServiceEntity> DeplServicesWithNamespace(string targetNs)
        {
            List<ServiceEntity> res = new List<ServiceEntity>();
            foreach (ServiceEntity service in c_deployedServices)
            {
                if (service.TargetNamespace.Equals(targetNs))
                    res.Add(service);
            }

            return res;
        }

        public static List<EndpointEntity> EndpointsWithProtectedEP(string address)
        {
            List<EndpointEntity> res = new List<EndpointEntity>();
            foreach (ServiceDomainEntity dom in c_serviceDomains)
            {
                res.AddRange (dom.EndpointsWithProtectedEP(address));
            }

            return res;
        }

        /// <summary>
        /// Collects matches from every domain in list order.
        /// </summary>
        public static List<EndpointEntity> EndpointsWithServiceLocation(string serviceLocation)
        {
            List<EndpointEntity> res = new List<EndpointEntity>();
            foreach (ServiceDomainEntity dom in c_serviceDomains)
            {
                res.AddRange(dom.EndpointsWithServiceLocation(serviceLocation));
            }

            return res;
        }

        /// <summary>
        /// Each domain returns at most one endpoint for the path, so the result has at most one
        /// entry per domain.
        /// </summary>
        public static List<EndpointEntity> EndpointsWithResolutionPath(string resolutionPath)
        {
            List<EndpointEntity> res = new List<EndpointEntity>();
            foreach (ServiceDomainEntity dom in c_serviceDomains)
            {
                EndpointEntity r =  dom.EndpointWithResolutionPath(resolutionPath);
                if (r != null)
                    res.Add(r);
            }

            return res;
        }

        /// <summary>
        /// Find all hosts for a service domain
        /// </summary>
        /// <param name="dom"></param>
        /// <returns></returns>
        public static List<HostEntity> GetHostsFor(ServiceDomainEntity dom)
        {
            // Filters the global host list by domain reference rather than reading the domain's
            // own host list.
            return c_hosts.FindAll(delegate (HostEntity host) { return host.ServiceDomain == dom; });
        }

        /// <summary>
        /// Includes addresses that are not attached to any host. getOrCreateAddress relies on this
        /// to reuse them.
        /// </summary>
        public static List<AddressEntity> GetAddressesFor(ServiceDomainEntity dom)
        {
            return c_addresses.FindAll(delegate (AddressEntity addr) { return addr.ServiceDomain == dom; });
        }

        /// <summary>
        /// Passing null returns the global keys, which linkPolicyKeys and GetOrCreatePolicyKey
        /// leave without a domain.
        /// </summary>
        public static List<PolicyKey> GetPolicyKeysFor(ServiceDomainEntity dom)
        {
            return c_policyKeys.FindAll(delegate (PolicyKey key) { return key.ServiceDomain == dom; });
        }

        /// <summary>
        /// Find all intermediaries for a service domain
        /// </summary>
        /// <param name="dom">domain</param>
        /// <returns>list of all</returns>
        public static List<IntermediaryEntity> GetIntermediariesFor(ServiceDomainEntity dom)
        {
            // Leaves out the domain's dummy intermediary, which DummyIntermediaryFor returns
            // instead.
            return c_intermediaries.FindAll(delegate (IntermediaryEntity inter) { return inter.ServiceDomain == dom && ! inter.Name.Equals(DummyIntermediaryName); });
        }

        /// <summary>
        /// Returns the first intermediary in the domain with the dummy name, or null if there is
        /// none.
        /// </summary>
        public static IntermediaryEntity DummyIntermediaryFor (ServiceDomainEntity domain)
        {
            foreach (IntermediaryEntity inter in c_intermediaries)
                if (inter.ServiceDomain == domain && inter.Name.Equals(DummyIntermediaryName))
                    return inter;
            return null;
        }

        #endregion SEARCH

        #region ADD
        public static IntermediaryEntity AddIntermediary(string name, ServiceDomainEntity dom, string typeName, string dirName = "")
        {
            // Names must be unique across all domains, compared case-sensitively, except the dummy
            // name, which AddServiceDomain repeats once per domain. A clash sets LastError and
            // returns null.
            if (! name.Equals (DummyIntermediaryName) && c_intermediaries.Find(delegate (IntermediaryEntity i) { return i.Name.Equals(name); }) != null)
            {
                c_lastError = "Intermediary with the name " + name + "already exists!";
                return null;
            }


            IntermediaryEntity inter;
            // A registry-using type needs a directory name and is tied to CurrentRegistryEntity.
            // The dummy intermediary never takes this path, whatever its type.
            if (IntermediaryEntity.IsUsingRegistry (typeName)  && !name.Equals(DummyIntermediaryName))
            {
                if (string.IsNullOrWhiteSpace(dirName))
                {
                    c_lastError = "The directory name is required for API intermediaries";
                    return null;
                }
                inter = new IntermediaryEntity(name, dom, CurrentRegistryEntity, typeName, dirName, "", "");
            }
            else
                inter = new IntermediaryEntity(name, dom, typeName, "", "");

            inter.SetUuid();

            c_intermediaries.Add(inter);
            return inter;
        }

        /// <summary>
        /// The registry is added as given, without a uuid or id.
        /// </summary>
        public static RegistryEntity AddRegistryEntity(string name, string type, string url, string url2, string user,  string securityDomain)
        {
            RegistryEntity registryEntity = new RegistryEntity(name, type, url, url2, user, securityDomain);
            c_registryEntities.Add(registryEntity);
            return registryEntity;
        }

     

        /// <summary>
        /// Each add re-sorts the list so it stays in the entities' comparison order, matching the
        /// order the loaders leave. The other Add* methods that sort do the same.
        /// </summary>
        public static OrgEntity AddOrganization(string orgName)
        {
            OrgEntity org = new OrgEntity(orgName);
            org.SetUuid();
            c_organizations.Add(org);

            // Re-sort
            c_organizations.Sort();

            return org;
        }

        /// <summary>
        /// Several environments can be flagged as default. DefaultHostingEnv then returns the first
        /// in sorted order.
        /// </summary>
        public static HostingEntity AddHostingEnv(string name, HostingEntity.Env kind, bool isDefault = false)
        {
            HostingEntity hostingEntity = new HostingEntity(name, kind, isDefault);
            hostingEntity.SetUuid();

            c_hostingEnvs.Add(hostingEntity);

            // Re-sort
            c_hostingEnvs.Sort();

            return hostingEntity;
        }

        /// <summary>
        /// The generic and infrastructure flags are set before the unit is attached to its
        /// organization and added to the list.
        /// </summary>
        public static BusinessUnitEntity AddBusinessUnit(OrgEntity organization, string buName, bool generic = false, bool infra = false)
        {
            BusinessUnitEntity bu = new BusinessUnitEntity(buName);
            bu.SetUuid();
            bu.Generic = generic;
            bu.Infrastructure = infra;
            organization.AddBusinessUnit(bu);
            c_businessUnits.Add(bu);

            c_businessUnits.Sort();

            return bu;
        }

        /// <summary>
        /// The administrator is attached to the business unit before it is added and sorted. No
        /// uuid is assigned here.
        /// </summary>
        public static AdministratorEntity AddAdministrator(BusinessUnitEntity businessUnit, string adminName)
        {
            AdministratorEntity admin = new AdministratorEntity(adminName);
            businessUnit.AddAdministrator(admin);
            c_administrators.Add(admin);

            c_administrators.Sort();

            return admin;
        }

        /// <summary>
        /// Without an application the composite starts empty. SetBaseProperties runs after it is in
        /// the list and before the re-sort.
        /// </summary>
        public static CompositeApplEntity AddCompositeAppl(string name, string description, BusinessUnitEntity businessUnit, ApplEntity application = null)
        {
            CompositeApplEntity composite = application == null ? new CompositeApplEntity() : new CompositeApplEntity(application);
            composite.SetUuid();

            c_compositeApps.Add(composite);
            composite.SetBaseProperties(name, businessUnit, description);

            c_compositeApps.Sort();

            return composite;
        }

        /// <summary>
        /// The infra flag must match the business unit's Infrastructure flag. Adding an application
        /// with infra true to a normal unit logs a critical error and returns null.
        /// </summary>
        public static ApplEntity AddApplication(BusinessUnitEntity businessUnit, string applName, bool infra = false)
        {
            if (infra != businessUnit.Infrastructure)
            {
                OutputLog.LOG ("Internal error: Cannot add to Infrastructure!!", OutputLog.LOG_TYPE.CRITICAL);
                return null;
            }

            ApplEntity appl = new ApplEntity(Realm.Outline, applName);
            appl.SetUuid();
            businessUnit.AddApplication(appl);
            c_applications.Add(appl);

            c_applications.Sort();

            return appl;
        }

        /// <summary>
        /// A name that already exists sets LastError and returns null. A new domain gets its
        /// reconciler first and is put in the list before its dummy intermediary is created,
        /// because AddIntermediary needs a domain.
        /// </summary>
        public static ServiceDomainEntity AddServiceDomain(string domainName)
        {
            ServiceDomainEntity domain = GetServiceDomain(domainName);
            if (domain != null)
            {
                c_lastError = "Service Domain " + domainName + "already exists!";
                return null;
            }

            domain = new ServiceDomainEntity();
            domain.ChangeName(domainName);
            domain.AcquireNewReconciler();

            c_serviceDomains.Add(domain);

            // Create dummy intermediary as there must always exist one even if it is not used from the start
            AddIntermediary(DummyIntermediaryName, domain, "WSGateway" );

            return domain;
        }

        /// <summary>
        /// Checks the infra flag against the outline application's business unit. The new version
        /// gets its version string but no uuid here.
        /// </summary>
        public static ApplEntity AddApplicationVersion (ApplEntity outlineAppl, string version, bool infra = false)
        {
            if (infra != outlineAppl.BusinessUnit.Infrastructure)
            {
                OutputLog.LOG("Internal error: Cannot add to Infrastructure!!", OutputLog.LOG_TYPE.CRITICAL);
                return null;
            }

            ApplEntity appl = new ApplEntity(Realm.Realization);
            appl.Version = version;

            outlineAppl.AddApplicationVersion(appl);
            c_applicationVersions.Add(appl);

            // Re-sort
            c_applicationVersions.Sort();

            return appl;
        }

        /// <summary>
        /// Besides registering the deployment with its version and domain, this creates one
        /// deployed service per service version of that version, each with its own direct endpoint.
        /// A version with three service versions gives three deployed services and three direct
        /// endpoints.
        /// </summary>
        public static ApplEntity AddDeployedApplication(ApplEntity applVersion, ServiceDomainEntity dom, string alias = "", bool infra = false)
        {
            if (infra != applVersion.BusinessUnit.Infrastructure)
            {
                OutputLog.LOG("Internal error: Cannot add to Infrastructure!!", OutputLog.LOG_TYPE.CRITICAL);
                return null;
            }

            ApplEntity deployedAppl = new ApplEntity(Realm.Deployment, alias);
            deployedAppl.SetUuid();

            c_deployedApplications.Add(deployedAppl);
            applVersion.AddDeployedApplication(deployedAppl);
            dom.AddDeployedApplication(deployedAppl);

            // Re-sort
            c_deployedApplications.Sort();

            List<ServiceEntity> deployedServices = new List<ServiceEntity>();
            // Add deployed services
            foreach (ServiceEntity serviceVersion in applVersion.ServiceVersions)
            {
                ServiceEntity deployedService = createDeployedService(deployedAppl, serviceVersion);
                deployedServices.Add(deployedService);
            }

            c_deployedServices.AddRange(deployedServices);

            // Re-sort
            c_deployedServices.Sort();

            return deployedAppl;
        }

        /// <summary>
        /// Returns false unless a deployed application moves to an application version. For each
        /// deployed service it spawns a new service version from the current one, attaches it to
        /// the new application version, and moves the deployed service over. The old service
        /// versions stay with the old application version.
        /// </summary>
        public static bool MoveDeployedApplication (ApplEntity applToMove, ApplEntity newApplVersion)
        {
            if (applToMove.EntityRealm != Realm.Deployment)
                return false;

            if (newApplVersion.EntityRealm != Realm.Realization)
                return false;

            applToMove.OriginAppl.RemoveOriginated (applToMove);
            newApplVersion.AddDeployedApplication(applToMove);


            List<ServiceEntity> newSrvVersions = new List<ServiceEntity>();
            foreach (ServiceEntity deployedService in applToMove.Services)
            {
                ServiceEntity newServiceVersion = deployedService.OriginService.Spawn();
                newSrvVersions.Add(newServiceVersion);
                newApplVersion.AddService(newServiceVersion);
                deployedService.OriginService.RemoveOriginated(deployedService);
                newServiceVersion.AddDeployedService(deployedService);
            }

            c_serviceVersions.AddRange(newSrvVersions);

            // Re-sort
            c_serviceVersions.Sort();

            return true;
        }

        /// <summary>
        /// An outline service gets a uuid and is attached to its outline application.
        /// </summary>
        public static ServiceEntity AddService(ApplEntity outlineAppl, string serviceName)
        {
            ServiceEntity entity = new ServiceEntity(Realm.Outline, serviceName);
            entity.SetUuid();
            outlineAppl.AddService(entity);
            c_services.Add(entity);

            c_services.Sort();

            return entity;
        }

        /// <summary>
        /// Every existing deployment of the application version also gets a new deployed service
        /// with a direct endpoint for this service version. An application version deployed twice
        /// therefore adds two deployed services.
        /// </summary>
        public static ServiceEntity AddServiceVersion(ServiceEntity outlineService, ApplEntity applVersion, string version)
        {
            ServiceEntity entity = new ServiceEntity(Realm.Realization);
            entity.Version = version;
            outlineService.AddServiceVersion(entity);
            applVersion.AddService(entity);

            // Add deployed services
            List<ServiceEntity> deployedServices = new List<ServiceEntity>();
            foreach (ApplEntity deployedAppl in applVersion.Originated)
            {
                ServiceEntity deployedService = createDeployedService(deployedAppl, entity);
                deployedServices.Add(deployedService);
            }

            c_deployedServices.AddRange(deployedServices);

            // Re-sort
            c_deployedServices.Sort();

            c_serviceVersions.Add(entity);

            // Re-sort
            c_serviceVersions.Sort();

            return entity;
        }

        /// <summary>
        /// The same as the single-version overload, but the service version is shared by every
        /// listed application version, and every deployment of each of them gets a deployed
        /// service.
        /// </summary>
        public static ServiceEntity AddServiceVersion(ServiceEntity outlineService, List<ApplEntity> applVersions, string version)
        {
            ServiceEntity entity = new ServiceEntity(Realm.Realization);
            entity.Version = version;
            outlineService.AddServiceVersion(entity);

            // Add deployed services
            List<ServiceEntity> deployedServices = new List<ServiceEntity>();
            foreach (ApplEntity applVersion in applVersions)
            {
                applVersion.AddService(entity);

                foreach (ApplEntity deployedAppl in applVersion.Originated)
                {
                    ServiceEntity deployedService = createDeployedService(deployedAppl, entity);
                    deployedServices.Add(deployedService);
                }
            }

            c_deployedServices.AddRange(deployedServices);

            // Re-sort
            c_deployedServices.Sort();

            c_serviceVersions.Add(entity);

            // Re-sort
            c_serviceVersions.Sort();

            return entity;
        }

        /// <summary>
        /// Creates the deployed service, attaches it to the deployed application and its service
        /// version, and adds a direct endpoint to c_directEps. The deployed service itself is not
        /// put in c_deployedServices; each caller adds the returned services in bulk.
        /// </summary>
        private static ServiceEntity createDeployedService(ApplEntity deployedApp, ServiceEntity serviceVersion)
        {
            ServiceDomainEntity dom = deployedApp.ServiceDomain;
            ServiceEntity deployedService = new ServiceEntity(Realm.Deployment);
            deployedService.SetUuid();
            deployedApp.AddService(deployedService);

            DummyIntermediaryFor(dom);

            EndpointDB ep = EndpointDB.NewDirectEndpointFor (deployedService);
            c_directEps.Add(ep);

            serviceVersion.AddDeployedService(deployedService);

            return deployedService;
        }

        /// <summary>
        /// Converts a registry endpoint to database format and adds it to the mediated endpoints
        /// </summary>
        /// <param name="endpoint"></param>
        /// <param name="deployedService"></param>
        /// <returns></returns>
        public static EndpointDB AddEndpointFromRegistry(EndpointRegistry endpoint, ServiceEntity deployedService)
        {
            // The domain's dictionary of mediated endpoints is rebuilt from the whole list after
            // every add, so each call walks all mediated endpoints.
            EndpointDB dbEP = endpoint.SpawnEndpointDB(deployedService);
            dbEP.SetUuid();
            
            c_mediatedEps.Add(dbEP); 

            deployedService.ServiceDomain.BuildDictionaryOfMediatedEndpointsDB(c_mediatedEps);

            return dbEP;
        }

        public static ConnectorEntity AddConnector(string name, ConnType connType)
        {
            ConnectorEntity connector = new ConnectorEntity(connType, name);
            connector.SetUuid();
            c_connectors.Add(connector);
            return connector;
        }

        /// <summary>
        /// The deployed connector gets a uuid, goes into the global list and is registered with its
        /// origin connector. The intermediary argument may be null.
        /// </summary>
        public static ConnectorEntity AddDeployedConnector(ConnectorEntity origin, ServiceDomainEntity dom, IntermediaryEntity im = null)
        {
            ConnectorEntity connector = new ConnectorEntity(origin, dom, im);
            connector.SetUuid();

            c_deployedConnectors.Add(connector);

            origin.AddDeployedConnector(connector);

            return connector;
        }

        /// <summary>
        /// Both ends must be in the Realization realm; anything else throws before a link is
        /// created.
        /// </summary>
        public static LinkEntity AddDesignTimeUse(ApplEntity applVersion, ServiceEntity srvVersion)
        {
            if (applVersion.EntityRealm != Realm.Realization || srvVersion.EntityRealm != Realm.Realization)
                throw new Exception("If the LinkEntity constructor is invoked with a service parameter, both entities must be in the Realization realm");

            LinkEntity designTimeUse = new LinkEntity (applVersion, srvVersion);
            c_designTimeLinks.Add(designTimeUse);
            return designTimeUse;
        }

        /// <summary>
        /// Also creates the design-time counterpart when the consuming version does not yet consume
        /// the origin service, which keeps VerifyDesignTimeLinksComplete satisfied. Any exception
        /// is logged and null is returned.
        /// </summary>
        public static LinkEntity AddRuntimeUse(ApplEntity deployedAppl, EndpointDB ep, SourcePolicy sourcePolicy, SourceLog sourceLog)
        {
            try
            {
                LinkEntity runtimeUse = new LinkEntity(deployedAppl, ep, sourcePolicy, sourceLog);
                c_runtimeLinks.Add(runtimeUse);

                // Make sure we have a design time use relationship as well
                ApplEntity applVersion = deployedAppl.OriginAppl;
                ServiceEntity srv = ep.Parent.OriginService;

                if (!applVersion.ConsumedServices.Contains(srv))
                    AddDesignTimeUse(applVersion, srv);

                return runtimeUse;
            }
            catch (Exception e)
            {
                OutputLog.PROCESS_EXCEPTION ("INTERNAL ERROR in SoaBrowser.AddRuntimeUse", e);
                return null;
            }
        }

        /// <summary>
        /// Removes the intermediary from the list of intermediaries
        /// </summary>
        /// <param name="anIntermediary"></param>
        public static void DeleteIntermediary(IntermediaryEntity anIntermediary)
        {
            c_intermediaries.Remove(anIntermediary);
        }

        /// <summary>
        /// Chooses the list by realm. An application with any other realm is left where it is.
        /// </summary>
        public static void DeleteApplEntity(ApplEntity anAppl)
        {
            switch (anAppl.EntityRealm)
            {
                case Realm.Outline:
                    c_applications.Remove(anAppl);
                    break;
                case Realm.Realization:
                    c_applicationVersions.Remove(anAppl);
                    break;
                case Realm.Deployment:
                    c_deployedApplications.Remove(anAppl);
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Notifies the endpoint policy that the consuming relationship is deleted
        /// Returns the PROVIDING endpoint (which is always in a service domain)
        /// </summary>
        /// <param name="link"></param>
        /// <returns></returns>
        public static EndpointEntity ProcessRuntimeUseDelete(LinkEntity link)
        {
            // Only runtime links are accepted. The endpoint may be an EndpointRegistry itself or
            // an EndpointDB with an attached registry endpoint. The exact GetType test sends any
            // other type, including subclasses, to the EndpointDB cast. The endpoint is returned
            // whether or not a policy was found.
            if (link.EntityRealm != Realm.Deployment)
                throw new Exception("Wrong realm for the Link entity! in ApiRegistry: ProcessRuntimeUseDelete");

            EndpointEntity endpoint = link.ConsumedEndpoint;
            if (endpoint == null)
                return null;

            ServiceDomainEntity dom = endpoint.ServiceDomain;
 
            EndpointRegistry epr = endpoint.GetType() == typeof(EndpointRegistry) ? (EndpointRegistry)endpoint: ((EndpointDB)endpoint).AttachedEndpointRegistry;
            EndpointPolicy policy = PoliciesDictionary [dom].Find (delegate (EndpointPolicy p ) {  return p.Endpoint == epr;	});

			if (policy != null)
				policy.NotifyRuntimeUseDeleted (link);

            return endpoint;
        }


        /// <summary>
        /// Notifies all endpoint policies of the domain that the consuming relationships of the deployed application are deleted
        /// Returns the endpoints whose policies were affected
        /// </summary>
        /// <param name="appl"></param>
        public static List<EndpointEntity> ProcessDeployedApplicationDelete(ApplEntity appl)
        {
            // Offers the deletion to every policy of the application's domain and returns the
            // endpoints whose policy reported being affected.
            if (appl.EntityRealm != Realm.Deployment)
                throw new Exception("Wrong realm for the Link entity! in ApiRegistry: ProcessDeployedApplicationDelete");

            ServiceDomainEntity domain = appl.ServiceDomain;

            List<EndpointEntity> res = new List<EndpointEntity>();
            foreach (EndpointPolicy policy in PoliciesDictionary[domain])
            {
                if (policy.NotifyConsumingRelDeleted(appl))
                    res.Add(policy.Endpoint);
            }

            return res;
        }

        /// <summary>
        /// Chooses the list by realm, like DeleteApplEntity.
        /// </summary>
        public static void DeleteServiceEntity(ServiceEntity aService)
        {
            switch (aService.EntityRealm)
            {
                case Realm.Outline:
                    c_services.Remove(aService);
                    break;
                case Realm.Realization:
                    c_serviceVersions.Remove(aService);
                    break;
                case Realm.Deployment:
                    c_deployedServices.Remove(aService);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Direct endpoints are only removed from their list. Removing a mediated endpoint also
        /// rebuilds the domain's endpoint dictionary, keeping it in step with c_mediatedEps.
        /// </summary>
        public static void DeleteEndpoint(EndpointDB endpoint, ServiceDomainEntity dom)
        {
            if (endpoint.IntermediaryGivenName.Equals(DirectEndpointName))
            {
                c_directEps.Remove(endpoint);
                return;
            }

            c_mediatedEps.Remove(endpoint);
            dom.BuildDictionaryOfMediatedEndpointsDB(c_mediatedEps);
        }

        public static void DeleteRuntimeUse(LinkEntity runtimeUse)
        {
            c_runtimeLinks.Remove(runtimeUse);
        }

        public static void DeleteDesignTimeUse(LinkEntity designTimeUse)
        {
            c_designTimeLinks.Remove(designTimeUse);
        }

        public static void DeleteOrganization(OrgEntity anOrganization)
        {
            c_organizations.Remove(anOrganization);
        }

        public static void DeleteHostingEnv(HostingEntity hosting)
        {
            c_hostingEnvs.Remove(hosting);
        }


        public static void DeleteServiceDomain(ServiceDomainEntity aDomain)
        {
            c_serviceDomains.Remove(aDomain);
        }

        public static void DeleteBusinessUnit(BusinessUnitEntity aBusinessUnit)
        {
            c_businessUnits.Remove(aBusinessUnit);
        }
        public static void DeleteAdministrator(AdministratorEntity anAdmin)
        {
            c_administrators.Remove(anAdmin);
        }

        public static void DeleteCompositeApplication(CompositeApplEntity aComposite)
        {
            c_compositeApps.Remove(aComposite);
        }

        /// <summary>
        /// Only outline-side connectors (Realization realm) may be removed here; any other realm
        /// throws.
        /// </summary>
        public static void DeleteConnector(ConnectorEntity aConnector)
        {
            if (aConnector.EntityRealm != Realm.Realization)
                throw new Exception("Wrong realm " + aConnector.EntityRealm);
            c_connectors.Remove(aConnector);
        }

        /// <summary>
        /// Only Deployment-realm connectors are accepted; any other realm throws.
        /// </summary>
        public static void DeleteDeployedConnector(ConnectorEntity aDeployedConnector)
        {
            if (aDeployedConnector.EntityRealm != Realm.Deployment)
                throw new Exception("Wrong realm " + aDeployedConnector.EntityRealm);
            c_deployedConnectors.Remove(aDeployedConnector);
        }



        /// <summary>
        /// Gives each type and realm a block of consecutive ids laid out one after another, in the
        /// order the dictionaries enumerate. Each block's size is its counter plus 1. With
        /// organization counter 2 and administrator counter 4, organizations start at 1 and
        /// administrators at 4, and the next block at 9. An empty table (counter -1) adds nothing.
        /// </summary>
        private static void initializeLastIdDicts()
        {
            c_lastIdDictOutline = new Dictionary<Type, int>();
            c_lastIdDictRealization = new Dictionary<Type, int>();
            c_lastIdDictDeployment = new Dictionary<Type, int>();

            Dictionary<Type, int> globalIdDict = new Dictionary<Type, int>
            {
                {typeof(OrgEntity), c_lastOrganizationId},
                {typeof(AdministratorEntity), c_lastAdministratorId},
                {typeof(BusinessUnitEntity), c_lastBusinessUnitId},
                {typeof(CompositeApplEntity), c_lastCompositeId},
                {typeof(EndpointEntity), c_lastEndpointId},
                {typeof(HostEntity), c_lastHostId},
                {typeof(ApplEntity), c_lastApplicationId},
                {typeof(ServiceEntity), c_lastServiceId},
                {typeof(ConnectorEntity), c_lastConnectorId}
            };

            Dictionary<Type, int> realizationDict = new Dictionary<Type, int>
            {
                {typeof(ApplEntity), c_lastApplicationVersionId},
                {typeof(ServiceEntity), c_lastServiceVersionId},
                {typeof(ConnectorEntity), c_lastConnectorId},
                {typeof(LinkEntity), c_lastDesignTimeUseId}
            };

            Dictionary<Type, int> deploymentDict = new Dictionary<Type, int>
            {
                {typeof(ApplEntity), c_lastDeployedApplicationId},
                {typeof(ServiceEntity), c_lastDeployedServiceId},
                {typeof(ConnectorEntity), c_lastDeployedConnectorId},
                {typeof(HostingEntity), c_lastHostingEnvId},
                {typeof(LinkEntity), c_lastRuntimeUseId}
            };

            int startID = 1;
            foreach (KeyValuePair<Type, int> kVP in globalIdDict)
            {
                c_lastIdDictOutline.Add (kVP.Key, startID);
                startID = startID + kVP.Value + 1;
            }

            foreach (KeyValuePair<Type, int> kVP in realizationDict)
            {
                c_lastIdDictRealization.Add(kVP.Key, startID);
                startID = startID + kVP.Value + 1;
            }

            foreach (KeyValuePair<Type, int> kVP in deploymentDict)
            {
                c_lastIdDictDeployment.Add(kVP.Key, startID);
                startID = startID + kVP.Value + 1;
            }

            // The first value after the last block. It is only computed here.
            c_highestUniqueId = startID;
        }

        /// <summary>
        /// Computes the blocks on first use and never recomputes them, since nothing resets the
        /// dictionaries. A type that is not in the realm's dictionary, or a subclass type, throws
        /// KeyNotFoundException.
        /// </summary>
        public static int LastDbId(Type entityType, Realm  realm = Realm.Outline)
        {
            if (c_lastIdDictOutline == null)
                initializeLastIdDicts();

            switch (realm)
            {
                case Realm.Outline:
                    return c_lastIdDictOutline[entityType];
                case Realm.Realization:
                    return c_lastIdDictRealization[entityType];
                case Realm.Deployment:
                    return c_lastIdDictDeployment[entityType];
                default:
                    return c_lastIdDictOutline[entityType];
            }
        }

        /// <summary>
        /// Stays 0 until LastDbId has been called at least once.
        /// </summary>
        public static int HighestUniqueId()
        {
            return c_highestUniqueId;
        }
        #endregion

        #region VARIABLES

        public static bool IsRegistryLoaded { get; set; } = false;  // This is a historical artifact, now it is defaulted to be false .. 

        /// <summary>
        /// InitializeModel replaces this instance, and Secure returns whichever instance is
        /// current.
        /// </summary>
        private static Security c_security = new Security();

        private static List<ServiceDomainEntity> c_serviceDomains = new List<ServiceDomainEntity>();
        private static List <RegistryEntity> c_registryEntities = new List<RegistryEntity> ();
        private static List<IntermediaryEntity> c_intermediaries = new List<IntermediaryEntity>();

        private static List<HostEntity> c_hosts = new List<HostEntity>();
        private static List<AddressEntity> c_addresses = new List<AddressEntity>();
        private static List<PolicyKey> c_policyKeys = new List<PolicyKey> ();

        private static List<OrgEntity> c_organizations = new List<OrgEntity>();
        private static List<BusinessUnitEntity> c_businessUnits = new List<BusinessUnitEntity>();
        private static List<AdministratorEntity> c_administrators = new List<AdministratorEntity> ();
        private static List<ApplEntity> c_applications = new List<ApplEntity>();
        private static List<ApplEntity> c_applicationVersions = new List<ApplEntity>();
        private static List<ApplEntity> c_deployedApplications = new List<ApplEntity>();
        private static List<CompositeApplEntity> c_compositeApps = new List<CompositeApplEntity>();

        private static List<ServiceEntity> c_services = new List<ServiceEntity>();
        private static List<ServiceEntity> c_serviceVersions = new List<ServiceEntity>();
        private static List<ServiceEntity> c_deployedServices = new List<ServiceEntity>();

        private static List<EndpointDB> c_mediatedEps = new List<EndpointDB>();
        private static List<EndpointDB> c_directEps = new List<EndpointDB>();

        private static List<LinkEntity> c_designTimeLinks = new List<LinkEntity>();
        private static List<LinkEntity> c_runtimeLinks = new List<LinkEntity>();

        private static List<ConnectorEntity> c_connectors = new List<ConnectorEntity>();
        private static List<ConnectorEntity> c_deployedConnectors = new List<ConnectorEntity>();

        private static List<HostingEntity> c_hostingEnvs = new List<HostingEntity>();

        /// <summary>
        /// Only some failure paths set this and nothing clears it, so it may still hold a message
        /// from an earlier operation.
        /// </summary>
        private static string c_lastError = "";
        /// <summary>
        /// Set by SetDbName, LoadDB and LoadHousekeepingFromDB, and read by ConnectionString and
        /// DatabaseName.
        /// </summary>
        private static string c_dbFileName = "";

        /// <summary>
        /// Counters start at -1000 until InitializeModel or a loader resets them. Until then
        /// Next*Id returns values below zero, and the guarded ones throw.
        /// </summary>
        private static int c_lastServiceDomainId = -1000;
        private static int c_lastOrganizationId = -1000;
        private static int c_lastRegistryId = -1000;
        private static int c_lastAdministratorId = -1000;
        private static int c_lastHousekeepingId = -1000;
        private static int c_lastBusinessUnitId = -1000;
        private static int c_lastApplicationId = -1000;
        private static int c_lastApplicationVersionId = -1000;
        private static int c_lastDeployedApplicationId = -1000;
        private static int c_lastCompositeId = -1000;
        private static int c_lastEndpointId = -1000;
        private static int c_lastServiceId = -1000;
        private static int c_lastServiceVersionId = -1000;
        private static int c_lastDeployedServiceId = -1000;
        private static int c_lastRuntimeUseId = -1000;
        private static int c_lastDesignTimeUseId = -1000;
        private static int c_lastHostId = -1000;
        private static int c_lastIntermediaryId = -1000;
        private static int c_lastAddressId = -1000;
        private static int c_lastPolicyKeyId = -1000;


        private static int c_lastHost2AddressId = -1000;
        private static int c_lastAppl2PolicyKeyId = -1000;
        private static int c_lastDeployedAppl2PolicyKeyId = -1000;
        private static int c_lastDeployedApp2HostId = -1000;
        private static int c_lastIntermediary2HostId = -1000;
        private static int c_lastAppl2CompositeId = -1000;
        private static int c_lastConnectorId = -1000;
        private static int c_lastDeployedConnectorId = -1000;
        private static int c_lastApplVersion2ConnectorId = -1000;
        private static int c_lastDeployedApp2ConnectorId = -1000;

        private static int c_lastHostingEnvId = -1000;

        /// <summary>
        /// Null until LastDbId first builds them, and then kept for the life of the process.
        /// </summary>
        private static Dictionary<Type, int> c_lastIdDictOutline = null;
        private static Dictionary<Type, int> c_lastIdDictRealization = null;
        private static Dictionary<Type, int> c_lastIdDictDeployment = null;

        private static int c_highestUniqueId = 0;

        #endregion

    }

}
