/*
 * Models a service at three realms that form a chain: an Outline service originates Realization
 * entries (service versions), and each of those originates Deployment entries (deployed services),
 * which own endpoints as their children. Many properties are resolved by walking this chain: Name
 * and Application come from the Outline entry, Version from the Realization entry, and consumer,
 * endpoint and resolution-path queries gather results downward through the originated entries.
 * Static members lazily build the column names, headers, writability flags and cell types of the
 * type grids from the current list of service domains. Instance members load and save database
 * rows per realm, check renames and property changes for mismatches, and move or delete a service
 * together with the entries that hang off it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace SelroRel
{
    /// <summary>
    /// Sorting through IComparable orders services by their owning application first and then by
    /// name (see CompareTo).
    /// </summary>
    public class ServiceEntity : SoaEntity, IComparable
    {
        /// <summary>
        /// Eight base column keys of the type grid; the Deployment list below is the same with
        /// "paths" appended, giving nine, and both line up position by position with the header
        /// lists further down.
        /// </summary>
        static List<string> c_specialGridColNamesBase = new List<string>() {NameProp
                                                                           ,"version","appl", BuProp, ExtProp, "description", UrlProp, "admins"};
        static List<string> c_specialGridColNamesDepl = new List<string>() {NameProp
                                                                           ,"version","appl", BuProp, ExtProp, "description", UrlProp, "admins","paths" };
        /// <summary>
        /// Filled by initspecialGrid with the eight base keys followed by one "d_" and one "p_" key
        /// per service domain; a count of zero is what every lazy accessor uses as the "not yet
        /// initialized" test.
        /// </summary>
        static List<string> c_specialGridColNames = new List<string>();
                          
        /// <summary>
        /// Static field initializers run in textual order, so the base list already exists here and
        /// this evaluates to 8, the index where the per-domain "d_" columns start.
        /// </summary>
        static int         c_specialGridIdxDom = c_specialGridColNamesBase.Count;
        /// <summary>
        /// Set by initspecialGrid to 8 plus the number of domains, the index where the "p_" columns
        /// begin; with three domains that is 11.
        /// </summary>
        static int         c_specialGridIdxPaths = 0;

        /// <summary>
        /// Display headers for the eight base columns, in the same order as
        /// c_specialGridColNamesBase.
        /// </summary>
        static List<string> c_specialGridHeadersBase = new List<string>() {"Name"
                                                                          ,"Version","Application(version)","Owner", "EXT", "Description", "Link", "Administrators" };
        static List<string> c_specialGridHeadersDepl = new List<string>() {"Name"
                                                                          ,"Version","Application(version)","Owner", "EXT", "Description", "Link", "Administrators","URL's" };
        static List<string> c_specialGridHeaders = new List<string>();

        /// <summary>
        /// Keyed by realm; after initspecialGrid, Realization and Outline share one list instance
        /// while Deployment has its own.
        /// </summary>
        static Dictionary<Realm, List<bool>>           c_specialGridColWritable = new Dictionary<Realm, List<bool>>();
        static Dictionary<Realm, List<GridCellCode>>   c_specialGridColTypes = new Dictionary<Realm, List<GridCellCode>>();
        /// <summary>
        /// For a deployed service the title carries the domain of its parent application, for
        /// example "Deployed Service {DomainName}"; other realms show only the class name from
        /// EntityClassName.
        /// </summary>
        public override string OwnGridTitle { get { if(m_realm == Realm.Deployment)  {    return EntityClassName + " {" + ServiceDomain.Name + "}";     }
                                                    else  {    return EntityClassName;       } } }

        /// <summary>
        /// Image indexes are plain static values assigned from outside; the instance properties
        /// below pick the "Ext" pair whenever the service's application is external.
        /// </summary>
        public static int ImageIdx { get; set; }  // static image IDs for the solutionBroser Tree
        public static int SelectedImageIdx { get; set; }
        public static int ImageIdxExt { get; set; }  // static image IDs for the solutionBroser Tree
        public static int SelectedImageIdxExt { get; set; }

        public override int ImageIndex { get { if (!IsExternal) return ImageIdx; else return ImageIdxExt; } }
        public override int SelectedImageIndex { get { if (!IsExternal) return SelectedImageIdx; else return SelectedImageIdxExt; } }

        /// <summary>
        /// Rebuilds the domain-dependent grid layout from SoaBrowser.AllServiceDomains. With
        /// domains A and B the keys become the eight base keys, then d_A, d_B, p_A, p_B (twelve in
        /// all), and the headers end with "A", "B", "URL's A", "URL's B".
        /// </summary>
        private static void initspecialGrid()
        {
            // Computed from the base count and the current domain count before the lists are
            // rebuilt, so it matches the layout built below.
            c_specialGridIdxPaths = c_specialGridIdxDom + SoaBrowser.AllServiceDomains.Count;
            // New list objects replace the old ones instead of clearing them, so lists already
            // handed out by earlier accessor calls keep their previous content.
            c_specialGridColNames = new List<string>();
            c_specialGridHeaders = new List<string>();
            c_specialGridColNames.AddRange(c_specialGridColNamesBase);
            c_specialGridHeaders.AddRange(c_specialGridHeadersBase);
            // Two separate passes keep every domain check column ahead of every URL column rather
            // than interleaving them per domain.
            foreach(ServiceDomainEntity dom in SoaBrowser.AllServiceDomains)       {
                c_specialGridColNames.Add("d_" + dom.Name); 
                c_specialGridHeaders.Add(dom.Name);
            }
            foreach(ServiceDomainEntity dom in SoaBrowser.AllServiceDomains)  {
                c_specialGridColNames.Add("p_" + dom.Name); 
                c_specialGridHeaders.Add("URL's " + dom.Name);
            }

            c_specialGridColWritable = new Dictionary<Realm, List<bool>>();
            c_specialGridColTypes = new Dictionary<Realm, List<GridCellCode>>();

            // deployed service grid columns types:
            c_specialGridColTypes[Realm.Deployment] = new List<GridCellCode>() {GridCellCode.Text, GridCellCode.Text, GridCellCode.Text ,GridCellCode.Text
                                                                               ,GridCellCode.Check, GridCellCode.LargeText, GridCellCode.Link, GridCellCode.LargeText
                                                                               ,GridCellCode.LargeText};  /* 9 */

            // Eight base types, then n Check cells for the "d_" columns and n LargeText cells for
            // the "p_" columns, giving 8 + 2n entries to match c_specialGridColNames; with two
            // domains that is 12.
            List<GridCellCode> specialGridColTypesNOD = new List<GridCellCode>() {GridCellCode.Text, GridCellCode.Text, GridCellCode.Text ,GridCellCode.Text
                                                                                 ,GridCellCode.Check, GridCellCode.LargeText, GridCellCode.Link, GridCellCode.LargeText };          /* 8 */
            specialGridColTypesNOD.AddRange(Enumerable.Repeat(GridCellCode.Check, SoaBrowser.AllServiceDomains.Count));                   // n
            specialGridColTypesNOD.AddRange(Enumerable.Repeat(GridCellCode.LargeText, SoaBrowser.AllServiceDomains.Count));               // n

            // The same list object serves both realms, so a change made through one realm's entry
            // is visible through the other.
            c_specialGridColTypes[Realm.Realization] = specialGridColTypesNOD;
            c_specialGridColTypes[Realm.Outline]     = specialGridColTypesNOD;

            // Every Deployment column is read-only; the list is sized from the fixed nine-key
            // Deployment name list.
            List<bool> tmpBool = new List<bool>();
            tmpBool.AddRange(Enumerable.Repeat(false, c_specialGridColNamesDepl.Count));
            c_specialGridColWritable[Realm.Deployment] = tmpBool;

            // A fresh list here keeps the Deployment flags separate from the Realization and
            // Outline flags, which again share one instance.
            tmpBool = new List<bool>();
            tmpBool.AddRange(Enumerable.Repeat(false, c_specialGridColNames.Count));
            c_specialGridColWritable[Realm.Realization] = tmpBool;
            c_specialGridColWritable[Realm.Outline]     = tmpBool;
        }
        /// <summary>
        /// Initializes lazily, then pairs names, headers, writability and types for the realm:
        /// Realization and Outline get the domain-extended layout, Deployment the fixed nine-column
        /// layout.
        /// </summary>
        public static GridDefinition TypeGridDefinition(Realm realm)
        {
            if (c_specialGridColNames.Count == 0) initspecialGrid();
            switch (realm) {
                case Realm.Realization:
                case Realm.Outline:
                    return new GridDefinition(c_specialGridColNames, c_specialGridHeaders
                        , c_specialGridColWritable[realm], c_specialGridColTypes[realm]);
                case Realm.Deployment:
                    return new GridDefinition(c_specialGridColNamesDepl, c_specialGridHeadersDepl
                        , c_specialGridColWritable[realm], c_specialGridColTypes[realm]);
            }
            // Reached only for realm values outside the switch; the assertion only acts in debug
            // builds, after which the general layout is requested with that realm as dictionary
            // key.
            System.Diagnostics.Debug.Assert(false, "ServiceEntity.cs: unexpected realm: " + realm.ToString());
            return new GridDefinition(c_specialGridColNames, c_specialGridHeaders
                , c_specialGridColWritable[realm], c_specialGridColTypes[realm]);
        }
        /// <summary>
        /// Instance shortcut that selects the type layout for this entity's own realm.
        /// </summary>
        public override GridDefinition EntityGridDefinition() { return TypeGridDefinition(this.m_realm); }

        /// <summary>
        /// Does not call initspecialGrid, so for non-Deployment realms the result reflects whatever
        /// c_specialGridColNames currently holds, which is 0 until another accessor has initialized
        /// it; Deployment always yields 9.
        /// </summary>
        public static int GridColSpecialBaseCount(Realm realm)
        {
            switch (realm) {
                case Realm.Deployment:
                    return c_specialGridColNamesDepl.Count;
            }
            return c_specialGridColNames.Count;
        }
        /// <summary>
        /// Returns the shared static list itself, not a copy, so any change a caller makes to it
        /// alters the layout seen by every later caller.
        /// </summary>
        public static List<string> GridColumnNamesSpecial(Realm realm) {
            if (c_specialGridColNames.Count == 0) initspecialGrid();
            switch (realm)  {
                case Realm.Deployment:  return c_specialGridColNamesDepl;
            }
            return  c_specialGridColNames;
        }
        /// <summary>
        /// Builds a new all-false list on each call, sized to the realm's column count: 9 for
        /// Deployment, 8 + 2n otherwise.
        /// </summary>
        public static List<bool> GridColumnWritableSpecial(Realm realm) {
            if (c_specialGridColNames.Count == 0) initspecialGrid();
            List<bool> tmpBool = new List<bool>();
            switch (realm) {
                case Realm.Deployment:
                    tmpBool.AddRange(Enumerable.Repeat(false, c_specialGridColNamesDepl.Count));
                    break;

                case Realm.Realization: case Realm.Outline: default:
                    tmpBool.AddRange(Enumerable.Repeat(false, c_specialGridColNames.Count));
                    break;

            }
            return tmpBool;
        }

        /// <summary>
        /// Builds a fresh list on each call from the domain count at call time instead of returning
        /// the cached c_specialGridColTypes entry; the layout is the same, 9 entries for Deployment
        /// and 8 + 2n for the other realms.
        /// </summary>
        public static List<GridCellCode> GridColumnTypesSpecial(Realm realm)
        {
            if (c_specialGridColNames.Count == 0) initspecialGrid();

            List<GridCellCode> specialGridColTypes;
            switch (realm)   {
                case Realm.Deployment:
                    // deployed service grid columns types:
                    specialGridColTypes = new List<GridCellCode>() {GridCellCode.Text, GridCellCode.Text, GridCellCode.Text ,GridCellCode.Text
                                                                   ,GridCellCode.Check, GridCellCode.LargeText, GridCellCode.Link, GridCellCode.LargeText
                                                                   ,GridCellCode.LargeText};  /* 9 */
                    break;
                case Realm.Realization: case Realm.Outline: default:
                    // Application  non deployment grid columns types:
                    specialGridColTypes = new List<GridCellCode>() {GridCellCode.Text, GridCellCode.Text, GridCellCode.Text ,GridCellCode.Text
                                                                   ,GridCellCode.Check, GridCellCode.LargeText, GridCellCode.Link, GridCellCode.LargeText};
                    specialGridColTypes.AddRange(Enumerable.Repeat(GridCellCode.Check, SoaBrowser.AllServiceDomains.Count));  // n
                    specialGridColTypes.AddRange(Enumerable.Repeat(GridCellCode.LargeText, SoaBrowser.AllServiceDomains.Count));  // n
                    break;
            }
            return specialGridColTypes;
        }

        /// <summary>
        /// Like GridColumnNamesSpecial, this hands out the shared static header list itself rather
        /// than a copy.
        /// </summary>
        public static List<string> GridHeadersSpecial(Realm realm) {
            if (c_specialGridColNames.Count == 0) initspecialGrid(); 
            switch (realm)  {
                case Realm.Deployment:  return c_specialGridHeadersDepl;
            }
            return  c_specialGridHeaders;
        }

        /// <summary>
        /// Six columns of the plain service grid; writability and cell types below are derived from
        /// this count, and GridHeaders supplies six headers in the same order.
        /// </summary>
        private static List<string> c_gridColNames = new List<string>()    {"Name", "Version", "deploymentAlias", BuProp, "host", "sourceServerEndpoint" };
        public  static List<string> GridColumnNames { get { return c_gridColNames; } }
        /// <summary>
        /// Each access creates a new list, so callers may modify the result without touching the
        /// column definition.
        /// </summary>
        public  static List<bool>   GridColumnWritable { get { return Enumerable.Repeat(false,c_gridColNames.Count).ToList(); } }
        public  static List<GridCellCode> GridColumnTypes { get { return Enumerable.Repeat(GridCellCode.Text, c_gridColNames.Count).ToList(); } }
        public  static List<string>       GridHeaders     { get { return new List<string>() { "Name", "Version", "Deployed as (alias)", "Business Unit", "Host", "Source: Protected Endpoint"}; } }

        /// <summary>
        /// Headers per realm: five common ones, Realization adds Version, and Deployment adds
        /// Version plus the protected endpoint and the two WSDL fields, nine in all.
        /// </summary>
        List<string> ownGridHeaders { get {
                switch (m_realm) {
                    case Realm.Realization:
                        return new List<string>() { "Name", "Business Unit",  "Link to Additional Info", "Description", "External", "Version" };
                    case Realm.Deployment:
                        return new List<string>() { "Name", "Business Unit", "Link to Additional Info", "Description", "External", "Version"
                                                   ,"Protected Endpoint", "Target Namespace", "Definition Name" };
                    default:
                        return new List<string>() { "Name", "Business Unit",  "Link to Additional Info", "Description", "External" };
                }
        } }

        /// <summary>
        /// Shared message tail for the Deployment-only accessors; with the property name in front
        /// it reads, for example, "ProtectedEndpoint allowed only in Deployment, wrong realm:
        /// Outline".
        /// </summary>
        const string c_deplOnly = " allowed only in Deployment, wrong realm: ";
        string e_targetNamespace = "";
        string e_definitionName = "";
        string m_protectedEndpoint = "";
        /// <summary>
        /// Filled together with m_protectedEndpoint by UpdateFromEndpoint through
        /// NetUtil.GetCleanUriString.
        /// </summary>
        string m_protectedEndpointClean = "";
        string m_protectedEndpointHost = "";
        int    m_protectedEndpointPort = 443;
        string m_WSDL = "";

        public override bool IsService { get { return true; } }
        /// <summary>
        /// The base id comes from SoaBrowser per entity type and realm, so versions and deployments
        /// are numbered separately from outline services.
        /// </summary>
        public override int IdBase { get { return SoaBrowser.LastDbId(typeof(ServiceEntity), m_realm); } }
        public override bool IsOutlineRealmOnly { get { return false; } }
        /// <summary>
        /// External and infrastructure status are not stored on the service but read from the
        /// application that Application resolves to.
        /// </summary>
        public override bool IsExternal { get { return Application.IsExternal; } }
        public override bool Infrastructure { get { return Application.Infrastructure; } }
        /// <summary>
        /// External services are named "EXT." + organization ~ application ~ service, internal ones
        /// business unit ~ application ~ service, each part passed through UtilString.AsFileName;
        /// for example "Sales~Crm~Orders" if those names pass through unchanged.
        /// </summary>
        public override string UniqueFileName { get { return IsExternal ? ("EXT." + UtilString.AsFileName(Application.Organization.Name) + "~"
                                                                                   + UtilString.AsFileName(Application.Name) + "~"
                                                                                   + UtilString.AsFileName(Name))
                                                                        : (UtilString.AsFileName(Application.BusinessUnit.Name) + "~"
                                                                                   + UtilString.AsFileName(Application.Name) + "~"
                                                                                   + UtilString.AsFileName(Name)); } }  // instance's xml file name
        /// <summary>
        /// For Outline this is the parent application; for other realms it recurses through the
        /// origin, Deployment to Realization to Outline, so it resolves to the Outline service's
        /// parent. Service follows the same chain and ends at the Outline service.
        /// </summary>
        public override ApplEntity Application { get { return (m_realm == Realm.Outline ? Parent : OriginService.Application); } }
        public        ServiceEntity Service    { get { return (m_realm == Realm.Outline ? this   : OriginService.Service); } }

        public          List<AdministratorEntity> Administrators { get { return Application.Administrators; } }

        /// <summary>
        /// Both return m_parent, like Parent, but first check the realm, so a deployed service's
        /// parent is reached as DeployedApplication and a version's parent as ApplicationVersion.
        /// </summary>
        public ApplEntity DeployedApplication    { get { if (m_realm != Realm.Deployment) throw new Exception("Wrong realm! Not a Deployed Service"); return ((ApplEntity)m_parent); } }
        public new ApplEntity ApplicationVersion { get { if (m_realm != Realm.Realization) throw new Exception("Wrong realm! Not a Service Version"); return ((ApplEntity)m_parent); } }

        /// <summary>
        /// Only Outline entries store a name in e_name; versions and deployments read it through
        /// their origin, so renaming the Outline service renames every level at once.
        /// </summary>
        public override string Name { get { return (m_realm == Realm.Outline ? e_name : m_origin.Name); } }
        public ApplEntity Parent { get { return (ApplEntity)m_parent; } }
        public override SoaEntity Origin { get { return m_origin; } }
        public ServiceEntity OriginService  { get { return (ServiceEntity)m_origin; } }

        /// <summary>
        /// Defined only for Outline, where the originated entries are the versions; any other realm
        /// throws.
        /// </summary>
        public override List<ServiceEntity> ServiceVersions
        {
            get {
                if (m_realm != Realm.Outline)   throw new Exception("Not implemented");
                return m_originated.Cast<ServiceEntity>().ToList();
            }
        }

        /// <summary>
        /// A version returns its originated deployments and a deployment returns itself; an Outline
        /// service flattens the deployments of all its versions, so versions with 3 and 1
        /// deployments give 4.
        /// </summary>
        public override List<ServiceEntity> DeployedServices
        {
            get {
                switch (m_realm) {
                    case Realm.Realization:
                        return m_originated.Cast<ServiceEntity>().ToList();
                    case Realm.Deployment:
                        return new List<ServiceEntity>() { this };
                    default:
                        List<ServiceEntity> deployed = new List<ServiceEntity>();
                        foreach (ServiceEntity avs in m_originated.Cast<ServiceEntity>())
                            deployed.AddRange(avs.DeployedServices);
                        return deployed;
                }
            }
        }
        /// <summary>
        /// A new list on each call; the cast expects every originated entry to be a ServiceEntity.
        /// </summary>
        public List<ServiceEntity> Originated               { get { return m_originated.Cast<ServiceEntity>().ToList(); } }

        /// <summary>
        /// Taken from the parent application's domain.
        /// </summary>
        public ServiceDomainEntity ServiceDomain { get { return ((ApplEntity)m_parent).ServiceDomain; } }

        /// <summary>
        /// These four accessors throw outside Deployment; the values are set by UpdateFromEndpoint
        /// or keep their field initializers.
        /// </summary>
        public string ProtectedEndpoint              { get { if(m_realm != Realm.Deployment) throw new Exception("ProtectedEndpoint"     + c_deplOnly + m_realm.ToString()); return m_protectedEndpoint; } }
        public string CleanProtectedEndpoint         { get { if(m_realm != Realm.Deployment) throw new Exception("CleanProtectedEndpoint" + c_deplOnly + m_realm.ToString()); return m_protectedEndpointClean; } }
        public string HostProtectedEndpoint          { get { if(m_realm != Realm.Deployment) throw new Exception("HostProtectedEndpoint"  + c_deplOnly + m_realm.ToString()); return m_protectedEndpointHost; } }
        public int    PortProtectedEndpoint          { get { if(m_realm != Realm.Deployment) throw new Exception("PortProtectedEndpoint"  + c_deplOnly + m_realm.ToString()); return m_protectedEndpointPort; } }

        public string DefinitionName      { get { return e_definitionName; } set { e_definitionName = value; } }
        public string TargetNamespace     { get { return e_targetNamespace; } set { e_targetNamespace = value; } }

        /// <summary>
        /// Realization holds the version, Deployment reads it from its version entry, and Outline
        /// reports an empty string; only a Realization entry accepts a new value, other realms
        /// throw.
        /// </summary>
        public string Version { get {
                switch (m_realm) {
                    case Realm.Realization: return m_version;
                    case Realm.Deployment:  return Origin.Version; 
                } return ""; } set {
                if (m_realm != Realm.Realization) throw new Exception("Service not in Realization Realm: " + VerboseName);
                m_version = value;
        }
        }

        /// <summary>
        /// Design-time consumer links, filled by AddDesignTimeConsumer; only Realization entries
        /// accept them.
        /// </summary>
        private List<LinkEntity> m_consumedBy = new List<LinkEntity>();
        /// <summary>
        /// Outline gathers the links of all versions, Realization returns a copy of its own list,
        /// and Deployment gathers the links of its endpoints; a realm value outside these three
        /// leaves the result null.
        /// </summary>
        public override List<LinkEntity> ConsumedBy
        {
            get {
                List<LinkEntity> retValue = null;
                switch (m_realm) {
                    case Realm.Outline:
                        retValue = new List<LinkEntity>();   
                        foreach (ServiceEntity service in Originated) retValue.AddRange(service.ConsumedBy);
                        break;
                    case Realm.Realization:
                        retValue = m_consumedBy.ToList();
                        break;
                    case Realm.Deployment:
                        retValue = new List<LinkEntity>(); 
                        foreach (EndpointEntity ep in Endpoints) retValue.AddRange(ep.ConsumedBy);
                        break;
                }
                return retValue;
            } 
        }

        /// <summary>
        /// Realization adds one entry per link, so a consumer linked twice appears twice;
        /// Deployment deduplicates across endpoints; Outline maps each version's consumers to
        /// OriginAppl and deduplicates, so consumers sharing an OriginAppl count once.
        /// </summary>
        public override List<ApplEntity> ConsumedByApplications
        {
            get
            {
                List<ApplEntity> retValue = new List<ApplEntity>();
                switch (m_realm) {
                    case Realm.Realization:
                        foreach (LinkEntity sc in m_consumedBy) retValue.Add(sc.Consumer);
                        break;
                    case Realm.Deployment:
                        foreach (EndpointEntity ep in Endpoints){
                            foreach (ApplEntity cap in ep.ConsumedByApplications) if(!retValue.Contains(cap)) retValue.Add(cap);
                        }
                        break;
                    default:
                        foreach (ServiceEntity s in m_originated) {
                            foreach (ApplEntity sc in s.ConsumedByApplications) if (!retValue.Contains(sc.OriginAppl)) retValue.Add(sc.OriginAppl);
                        }
                        break;
                }
                return retValue;
            }
        }
        /// <summary>
        /// Endpoints belong only to deployed services as children; other realms collect them
        /// recursively through their originated entries, Outline via versions via deployments.
        /// </summary>
        public List<EndpointEntity> Endpoints {
            get {
                if (m_realm == Realm.Deployment) {
                    // While Delete runs, a deployed service reports no endpoints, so anything that
                    // reaches Endpoints during deletion does not walk the children being removed.
                    if (m_deleting) return new List<EndpointEntity>();
                    return m_children.Cast<EndpointEntity>().ToList();
                }
                List<EndpointEntity> retValue = new List<EndpointEntity>();
                foreach (ServiceEntity s in Originated)  retValue.AddRange(s.Endpoints);
                return retValue;
            }
        }
        /// <summary>
        /// Endpoints whose intermediary given name is "direct_endpoint" are not mediated and are
        /// excluded; the DB variant applies the same filter and casts each result to EndpointDB.
        /// </summary>
        public List<EndpointEntity> MediatedEndpts                  { get { return Endpoints.Where(ep => ep.IntermediaryGivenName != "direct_endpoint").ToList(); } }
        public List<EndpointDB>     MediatedEndptsDB                { get { return Endpoints.Where(ep => ep.IntermediaryGivenName != "direct_endpoint").Cast<EndpointDB>().ToList(); } }
        public bool                 HasMediatedEndpoints            { get { return MediatedEndpts.Count > 0; } }

        /// <summary>
        /// EntityClassOriginName is always "Service", while EntityClassName differs by realm.
        /// </summary>
        public override string EntityClassOriginName { get { return "Service"; } }
        public override string EntityClassName { get {
                switch (m_realm) {
                    case Realm.Realization: return "Service Version";
                    case Realm.Deployment: return "Deployed Service";
                }
                return "Service"; } }

        /// <summary>
        /// Reads IsExternal of the direct parent, which for versions and deployments is the version
        /// or deployed application rather than the Outline application.
        /// </summary>
        public override string OwnGridIndicator { get { return Parent.IsExternal ? "(external)" : ""; } }

        /// <summary>
        /// Construction always needs a realm; the parameterless constructor throws with the
        /// ConstructorException message.
        /// </summary>
        public ServiceEntity() { throw new Exception(ConstructorException); }
        public ServiceEntity(Realm realm) { m_realm = realm; }

        /// <summary>
        /// The given name is kept in m_alias for every realm but becomes e_name only for Outline,
        /// because other realms read Name through their origin.
        /// </summary>
        public ServiceEntity(Realm realm, string name)
        {
            m_realm = realm;
            m_alias = name;
            if (realm == Realm.Outline) e_name = name;
        }

        /// <summary>
        /// Renames only Outline services. A clash elsewhere in the business unit is only logged, a
        /// clash within the same application or an infrastructure service rejects the rename with
        /// m_lastError set, and a successful rename clears m_lastError and pushes the name to
        /// endpoints.
        /// </summary>
        public override bool Rename(string newName)
        {
            if (EntityRealm != Realm.Outline)    throw new Exception("Wrong EntityRealm for Rename: " + EntityRealm.ToString());

            if (Application.BusinessUnit.ServicesWithName(newName).Count > 0)
                OutputLog.LOG("Rename WARNING! The owning BusinessUnit " + Application.BusinessUnit.Name + " already has a Service with the name " + newName , OutputLog.LOG_TYPE.ERROR);
            // The entry itself is excluded, so renaming a service to its current name passes this
            // check.
            if (Application.Services.Find(s => s != this && s.Name.Equals(newName))                                != null)      {
                m_lastError = "The owning Application " + Application.Name + " already owns a Service with the name " + newName;
                return false;
            }

            if (Infrastructure == true)                  {
                m_lastError = "Cannot rename an Infrastructure Service!";
                return false;
            }
            e_name = newName;
            m_lastError = "";
            // Runs after e_name is updated so endpoints receive the new name.
            updateMediatedEndpoints();
            return true;
        }

        /// <summary>
        /// A deployed service writes the name to all its endpoints, direct ones included; for other
        /// realms only the non-direct endpoints of every deployment reached through
        /// DeployedServices are updated.
        /// </summary>
        private void updateMediatedEndpoints()
        {
            if (EntityRealm == Realm.Deployment)   {
                foreach (EndpointEntity ep in Endpoints) { ep.ServiceNameByUser = e_name; }
                return;
            }
            foreach (ServiceEntity svc in DeployedServices)   {
                foreach (EndpointEntity ep in svc.Endpoints)  {
                    if (!ep.IsDirectEndpoint) { ep.ServiceNameByUser = e_name; }
                }
            }
        }

        /// <summary>
        /// Goes through the Version setter, which throws outside Realization, so true is returned
        /// only when the value was stored.
        /// </summary>
        public override bool ChangeVersion(string newVersion) { Version = newVersion; return true; }

        /// <summary>
        /// Null sorts before any service, comparing with a non-service throws, and services compare
        /// by owning application first and then by name using the culture-sensitive string
        /// comparison.
        /// </summary>
        public override int CompareTo(object obj) {
            if (obj == null)            return  1;
            ServiceEntity other = obj as ServiceEntity;
            if (other == null)          throw new ArgumentException("Sorting: another object to comapare is not a ServiceEntity");
            int retValue = this.Application.CompareTo(other.Application);
            if (retValue != 0) return retValue;
            return Name.CompareTo(other.Name);
        }

        public override List<AdministratorEntity> GetOwnContacts()   { return Application.GetOwnContacts(); }
        public override string GetOwnContactsInfo()                   { return "the service " + VerboseName; } 
        public override string GetHostingEnvName()                                        { return Parent.GetHostingEnvName(); }
        public override string GetHostingEnvName(ServiceDomainEntity dom)                 { return Parent.GetHostingEnvName(dom); }

        /// <summary>
        /// Builds a display name relative to the context entity. A version "2.0" shows "v: 2.0"
        /// among services and "Orders (v: 2.0)" inside an application; a deployment shown under an
        /// Outline service gives "v: 2.0", plus " &lt;Dom&gt;" when showDomainIfDeployment is set.
        /// </summary>
        public override string NameInContext(SoaEntity contextEntity, bool showDomainIfDeployment, bool addOwner = false)
        {
            // Exact runtime types are compared, so subclasses of ApplEntity or ServiceEntity fall
            // through to the general "of Parent" branches.
            Type ceT = contextEntity.GetType();
            switch (m_realm) {
                case Realm.Outline:
                    if (ceT == typeof(ApplEntity)) return e_name;
                    else                           return e_name + " of " + Parent.Name;
                case Realm.Realization:
                    string partInBrackets = " (v: " + Version + ")";
                    if (ceT == typeof(ServiceEntity)) return "v: " + Version;
                    if (ceT == typeof(ApplEntity))    return Name + partInBrackets;
                    else                              return e_name + partInBrackets + " of " + Parent.Name;
                case Realm.Deployment:
                    string nameWithVersion = "v: " + Version;
                    // The domain suffix appears only when the context is not itself in the
                    // Deployment realm; inside a deployment context it stays empty.
                    string domPostflix = contextEntity.EntityRealm != Realm.Deployment ? 
                                                              (" <" + ServiceDomain.Name + ">") : "";
                    if (showDomainIfDeployment) nameWithVersion += domPostflix;
                    if (ceT == typeof(ServiceEntity)) {
                        // When the context is a non-Outline service, only the domain suffix is
                        // returned, which is an empty string if the context is deployed.
                        if (contextEntity.EntityRealm != Realm.Outline) return domPostflix;
                        else                                            return nameWithVersion;
                    }
                    if (ceT == typeof(ApplEntity))    return Name + " " + nameWithVersion;
                    else                              return Name + "(" + nameWithVersion + ") of " + Parent.Name;
            }
            return "";
        }

        /// <summary>
        /// Replaces identifying text with placeholders: idx 42 gives "Service 0042". Outline
        /// entries trace the old and new name first, and WSDL names become fixed placeholders only
        /// when they were non-blank, so empty ones stay empty.
        /// </summary>
        public void Anonymize(int idx)
        {
            string anonsrv = "Service " + idx.ToString("0000");
            if(m_realm == Realm.Outline) OutputLog.TRACE(e_name + "\t" + anonsrv);
            if(m_realm != Realm.Outline) {
                e_definitionName = string.IsNullOrWhiteSpace(e_definitionName) ? "" : "aWSDL_definitionName";
                e_targetNamespace = string.IsNullOrWhiteSpace(e_targetNamespace) ? "" : "aWSDL_targetNamespace";
            }
            e_name = anonsrv;
            e_xml = "";
            e_sourceURL = "";
            e_description = "...";
        }

        /// <summary>
        /// Collects administrators of every consuming application and removes repeats with Distinct
        /// under default equality.
        /// </summary>
        public override List<AdministratorEntity> GetConsumersContacts()
        {
            List<AdministratorEntity> retValue = new List<AdministratorEntity>();
            foreach (ApplEntity cons in ConsumedByApplications) { retValue.AddRange(cons.Administrators); }
            return retValue.Distinct().ToList();
        }
        public override string GetConsumersContactsInfo() { return "applications that consume the service: " + VerboseName; } 

        /// <summary>
        /// Walks dependents recursively: each consuming agent not equal to startAgent and not in
        /// doNotPropagate is added to agents and asked for its own dependents. Because agents
        /// doubles as the visited set, each agent is expanded once; the service joins services when
        /// at least one agent passed the filters, even if already visited.
        /// </summary>
        public void BuildDependOnThisLists(List<AgentEntity> aggregates,  List<AgentEntity> agents, List<ServiceEntity> services
                                          , AgentEntity startAgent, List<AgentEntity> doNotPropagate)
        {
            bool servProcessed = false;
            foreach(AgentEntity aggr in ConsumingAgents(aggregates))  {
                if (startAgent == null || aggr != startAgent) {
                    if (doNotPropagate == null || !doNotPropagate.Contains(aggr)) {// usualy it is null        
                        servProcessed = true;
                        if (!agents.Contains(aggr))         {
                            agents.Add(aggr);
                            aggr.DependentApps(aggregates, agents, services, startAgent, doNotPropagate);
                        } 
                    }
                }
            }
            if (servProcessed) services.Add(this);
        }
        /// <summary>
        /// First collects consuming applications per realm, then, if aggregates are given, replaces
        /// members by their aggregate. Consumers X and Y with aggregate G holding X and Z give [G,
        /// Y]; if G also holds this service's parent, X is dropped without adding G.
        /// </summary>
        public List<AgentEntity> ConsumingAgents(List<AgentEntity> aggregates)
        {
            List<ApplEntity> tmpAppls = new List<ApplEntity>();
            switch (m_realm) {
                case Realm.Realization:
                    foreach (LinkEntity sc in m_consumedBy) tmpAppls.Add(sc.Consumer);
                    break;
                case Realm.Deployment:
                    foreach (EndpointEntity ep in Endpoints){
                        foreach (ApplEntity cap in ep.ConsumedByApplications) if(!tmpAppls.Contains(cap)) tmpAppls.Add(cap);
                    }
                    break;
                case Realm.Outline: 
                    foreach (ServiceEntity s in m_originated) {
                        // Outline asks each version with the same aggregates, so results may
                        // already be aggregates; each is then mapped to its OriginAppl and
                        // deduplicated.
                        foreach (ApplEntity sc in s.ConsumingAgents(aggregates)) if(!tmpAppls.Contains(sc.OriginAppl)) tmpAppls.Add(sc.OriginAppl);
                    }
                    break;
            }
            if(aggregates.Count == 0)
                {
                // With no aggregates the consuming applications are returned as agents unchanged,
                // apart from Distinct.
                return tmpAppls.Distinct().Cast<AgentEntity>().ToList();
            }
            else
            {
                List<AgentEntity> retValue = new List<AgentEntity>();
                List<ApplEntity> appls = new List<ApplEntity>();
                foreach(AgentEntity aggr in aggregates)
                {
                    // For a deployed service only the aggregate's applications in this service's
                    // domain count; other realms use all of the aggregate's applications.
                    appls = m_realm == Realm.Deployment ? aggr.ApplicationsInDomain(this.ServiceDomain): 
                                                          aggr.Applications;

                    foreach(ApplEntity tmpAppl in appls)
                    {
                        if(tmpAppls.Contains(tmpAppl))
                        {
                            if(!appls.Contains(this.Parent)) retValue.Add(aggr);
                            // Removing the matched consumer keeps it from also being appended as a
                            // single application below or being matched by a later aggregate.
                            tmpAppls.Remove(tmpAppl);
                        }
                    }
                }
                // Consumers covered by no aggregate are appended individually.
                retValue.AddRange(tmpAppls);
                return retValue.Distinct().ToList();
            }
        }
        /// <summary>
        /// Applications consuming this service, optionally restricted to one domain. A deployment
        /// in another domain yields nothing; versions map each matching deployment's consumers to
        /// OriginAppl; Outline descends two levels, passes dom on and maps through Application.
        /// </summary>
        public List<ApplEntity> ConsumingApps(ServiceDomainEntity dom = null)
        {
            List<ApplEntity> retValue = new List<ApplEntity>();
            switch (m_realm) {
                case Realm.Deployment:
                    if (dom != null && dom != ServiceDomain) break;
                    foreach (EndpointEntity ep in Endpoints){
                        foreach (ApplEntity cap in ep.ConsumedByApplications) { if(!retValue.Contains(cap)) retValue.Add(cap); }
                    }
                break;
                case Realm.Realization:
                    foreach (ServiceEntity ssc in m_originated) {
                        if(dom != null && dom != ssc.ServiceDomain) continue;
                        retValue.AddRange(ssc.ConsumingApps().ConvertAll(a => a.OriginAppl));
                    }
                    break;

                case Realm.Outline:
                    foreach (ServiceEntity s in m_originated) {
                        foreach (ServiceEntity ss in s.Originated) {
                            retValue.AddRange(ss.ConsumingApps(dom).ConvertAll(a => a.Application));
                        }
                    }
                    break;
            }
            return retValue.Distinct().ToList();
        }
        /// <summary>
        /// Copies WSDL definition name and target namespace from an endpoint. A version copies them
        /// and repeats the update on each deployment; a deployment also writes them back to its
        /// version and sets its protected endpoint; Outline throws. The result is always true
        /// otherwise.
        /// </summary>
        public    bool     UpdateFromEndpoint(EndpointEntity ep)
        {
            bool retValue = true;
            switch(m_realm)      {
                case Realm.Outline:
                    throw new Exception("Internal Error: cannot update an Outline Service from an EndpointEntity");
                case Realm.Realization:
                    e_definitionName  = ep.DefinitionName;
                    e_targetNamespace = ep.TargetNamespace;
                    foreach(ServiceEntity deplSvc in DeployedServices)
                        deplSvc.UpdateFromEndpoint(ep);
                    break;
                case Realm.Deployment:
                    e_definitionName = ep.DefinitionName;
                    e_targetNamespace = ep.TargetNamespace;

                    // Keeps the version's WSDL names equal to the deployment's; when the call came
                    // from the version itself, the same values are written again.
                    OriginService.TargetNamespace = e_targetNamespace;
                    OriginService.DefinitionName = e_definitionName;

                    EndpointEntity originatingEp = ep;
                    // Follows CascadedTo to the last endpoint of the chain: A cascaded to B
                    // cascaded to C ends at C, and that endpoint supplies the protected endpoint.
                    if (ep.CascadedTo != null)
                        for (originatingEp = ep.CascadedTo; originatingEp.CascadedTo != null; originatingEp = originatingEp.CascadedTo);                    

                    // Gateway endpoints leave the protected endpoint unchanged.
                    if(!originatingEp.IsGatewayEndpoint)   {
                        m_protectedEndpoint = originatingEp.ProtectedEndpoint;
                        // An empty or unparsable URL only logs an error; host and port come out
                        // into locals and are not kept.
                        if (!NetUtil.GetCleanUriString(m_protectedEndpoint, out m_protectedEndpointClean, out string host, out int port))
                            OutputLog.LOG("Incorrect or empty url \"" + m_protectedEndpoint + "\" (Setting ProtectedEndpoint of deployed service " + VerboseName + ")", OutputLog.LOG_TYPE.ERROR);
                    }
                    break;
            }
            return  retValue;
        }

        /// <summary>
        /// Creates a same-realm copy through UpdateFromSibling and registers it with the same
        /// origin, making it a sibling of this entry; SpawnReplica makes the same copy without
        /// registering it.
        /// </summary>
        public ServiceEntity Spawn()
        {  
            ServiceEntity retValue = new ServiceEntity(m_realm);
            retValue.UpdateFromSibling(this);
            OriginService.AddOriginated(retValue);
            return  retValue;
        }

        public ServiceEntity SpawnReplica()   
        {
            ServiceEntity retValue = new ServiceEntity(m_realm);
            retValue.UpdateFromSibling(this);
            return  retValue;
        }

        /// <summary>
        /// Detaches from the current parent before the target application adds the service.
        /// </summary>
        internal void SwitchParent(ApplEntity target) { m_parent = null;  target.AddService(this); } // has to be in the same realm!

        /// <summary>
        /// Moves an Outline service with at most one version to another Outline application. It
        /// checks cross-business-unit name clashes, picks a target version and, for each
        /// deployment, the target deployment in the same domain, then delegates to
        /// Application.MoveService.
        /// </summary>
        public bool MoveTo(ApplEntity target, out string errText)
        {
            errText = "";
            if( this.m_realm != Realm.Outline || 
                target.EntityRealm!= Realm.Outline) { errText = "Cannot move between versions or deployed entities";  return  false; }
            if(ServiceVersions.Count > 1)           { errText = "Moving of a service with more than one version is not allowed"; return false;}

                // Within the same business unit no name check is made here; across units any
                // service of that name in the target unit blocks the move.
                if(this.Application.BusinessUnit != target.BusinessUnit){
                foreach(ApplEntity appl in target.BusinessUnit.Applications){
                    if(appl.Services.Find(s => s.Name.Equals(e_name)) != null) {
                        errText = "The owning Business Unit of the application " + target.VerboseName + " already has a service with the name " + e_name;
                        return false;
                    }
                }
            }
            ServiceEntity         srvVersion   = ServiceVersions.Count > 0 ? ServiceVersions[0] : null;
            ApplEntity            verOfTarget  = null;
            Dictionary<ServiceEntity, ApplEntity> depServiceToTargetAppl = new Dictionary<ServiceEntity, ApplEntity>();
            List<ServiceEntity>   deployments  = new List<ServiceEntity>();
            string errt;

            if(srvVersion != null){
                // A service that has a version needs at least one version of the target
                // application to attach it to.
                if(target.Originated.Count == 0) { 
                    errText = "The move target application has no versions implemented vhile the service to be moved, does";
                    return false;
                }
                List<ApplEntity> tgetVersns = new List<ApplEntity>();
                // The deployments list gets at most one deployment per domain; a second deployment
                // in one domain stops the move.
                if(srvVersion.DeployedServices.Count > 0)  {
                    foreach(ServiceDomainEntity dom in SoaBrowser.AllServiceDomains){
                        List<ServiceEntity> srvDeployments = srvVersion.DeployedServices.FindAll(s => s.ServiceDomain == dom);
                        if(srvDeployments.Count > 0)   {
                            if(srvDeployments.Count > 1) { errText = "Cannot move. The service is deployed more than once in the domain " + dom.Name; return false; }
                          deployments.Add(srvDeployments[0]);
                        }
                    }
                    // Deployments are found by walking AllServiceDomains, so the counts differ if
                    // some deployment's domain is not in that list.
                    if(deployments.Count != srvVersion.DeployedServices.Count) {
                        errText =  "INTERNAL ERROR! Cannot move. Inconsistent deployments of the service version" + srvVersion.VerboseName; return false; }

                    // A target version qualifies only when it is deployed exactly once in every
                    // domain where the service is deployed.
                    foreach(ApplEntity tgtVer in target.Originated)   {
                        bool target2sOK = true;
                        foreach(ServiceEntity dpSrv in deployments){
                            if(tgtVer.DeployedInDomain(dpSrv.ServiceDomain).Count != 1) {
                                target2sOK = false;
                            }
                        }
                        if (target2sOK) tgetVersns.Add(tgtVer);
                    }
                    if(tgetVersns.Count == 0) { errText = "The move target application does not have all needed deployments or it is deployed more than once is a domain"; return false; }
                }
                else tgetVersns = target.Originated;

                // Prefers the target version whose Version equals the service's: with service
                // version "2.0" and eligible target versions "1.0" and "2.0", "2.0" is chosen;
                // with no match, the first eligible one is used.
                if (tgetVersns.Count > 0) { verOfTarget = tgetVersns.Find(a => a.Version == srvVersion.Version); }
                if (verOfTarget == null) verOfTarget = tgetVersns[0];
                // The filter above guarantees exactly one target deployment per domain here;
                // without deployments the map stays empty.
                foreach(ServiceEntity d in deployments) { depServiceToTargetAppl[d] = verOfTarget.DeployedInDomain(d.ServiceDomain)[0];}
            }

            bool moved = Application.MoveService(this, target, verOfTarget, depServiceToTargetAppl, out errt);
            errText = errt;
            return moved;
        }
        /// <summary>
        /// Copies realm-specific content from another entry of the same realm: Outline takes name,
        /// description and xml, Realization description, version and xml, Deployment xml and the
        /// two WSDL names. Mixed realms throw.
        /// </summary>
        public void UpdateFromSibling(ServiceEntity sibling)
        {
            if(this.m_realm != sibling.EntityRealm) throw new Exception("Internal Error: UpdateFromSibling - sibling is from another realm!");
            switch(m_realm) {
                case Realm.Outline:
                    this.e_name             = sibling.e_name;
                    this.e_description      = sibling.Description;
                    this.e_xml              = sibling.e_xml;
                break;
                case Realm.Realization:
                    this.e_description      = sibling.Description;
                    this.m_version          = sibling.Version;
                    this.e_xml              = sibling.e_xml;
                    break;
                case Realm.Deployment:
                    this.e_xml              = sibling.e_xml;
                    e_targetNamespace    = sibling.TargetNamespace;
                    e_definitionName     = sibling.DefinitionName;
                break;
             }
        }

        /// <summary>
        /// The base class loads the common columns; versions also read version, WSDL and both WSDL
        /// names, while deployments read the WSDL names only if the table has those columns. Null
        /// WSDL names become empty strings.
        /// </summary>
        internal bool LoadFromDB(System.Data.DataRow row)
        {
            bool retValue = false;
            switch (m_realm)
            {
                case Realm.Outline:
                    retValue = base.LoadFromDB(row);
                    break;

                case Realm.Realization:
                    retValue = base.LoadFromDB(row);
                    m_version = row.Field<string>("version");
                    m_WSDL    = row.Field<string>("WSDL");
                    e_definitionName   = row.Field<string>("definitionName");
                    e_targetNamespace  = row.Field<string>("targetNamespace");
                    if (e_targetNamespace == null)  e_targetNamespace = "";
                    if (e_definitionName == null)   e_definitionName = "";
                    break;

                case Realm.Deployment:
                    retValue = base.LoadFromDB(row);           
                    e_definitionName   = row.Table.Columns.Contains("definitionName") ? row.Field<string>("definitionName") : "";
                    e_targetNamespace  = row.Table.Columns.Contains("targetNamespace") ? row.Field<string>("targetNamespace") : "";
                    if (e_targetNamespace == null) e_targetNamespace = "";
                    if (e_definitionName == null)  e_definitionName = "";
                    break;
            }
            return  retValue;
        }

        /// <summary>
        /// Draws a new id from the realm's own sequence, writes it into the row's "id" column and
        /// fills the rest through SaveToDbRow, returning the id or -1 if that fails.
        /// </summary>
        public long SaveNewToDbRow(System.Data.DataRow row)
        {
            switch (m_realm)  {
                case Realm.Outline: e_id = SoaBrowser.NextServiceId();           break;
                case Realm.Realization: e_id = SoaBrowser.NextServiceVersionId();  break;
                case Realm.Deployment:   e_id = SoaBrowser.NextDeployedServiceId(); break;
            }

            row["id"] = e_id;

            if(SaveToDbRow(row)) return e_id;
            else                 return -1;
        }

        /// <summary>
        /// Outline writes its own link columns and then the base columns, while Realization and
        /// Deployment write every column themselves without the base call; the result is always
        /// true.
        /// </summary>
        internal bool SaveToDbRow(System.Data.DataRow row)
        {
            switch (m_realm)  {
                case Realm.Outline:
                    // External status of the parent application is stored as 1 or 0.
                    row["external"]                 = Parent.IsExternal ? 1 : 0;
                    row["type"]                     = "";
                    row["Application"]              = Parent.IdDB;
                    row["uuidExt"]                  = e_uuid;
                    base.SaveToDbRow(row);
                    break;
    
                case Realm.Realization:
                    row["xml"]                      = e_xml;
                    row["sourceURL"]                = e_sourceURL;
                    row["description"]              = e_description;
                    row["version"]                  = m_version;
                    // The WSDL columns are written for versions only when the table has them; the
                    // Deployment branch writes them unconditionally.
                    if(row.Table.Columns.Contains("definitionName"))     row["definitionName"] = e_definitionName;
                    if(row.Table.Columns.Contains("targetNameSpace"))    row["targetNameSpace"] = e_targetNamespace;
                    row["Service"]                  = Origin.IdDB;
                    row["WSDL"]                     = m_WSDL;
                    row["ApplicationVersion"]       = Parent.IdDB;
                    // Interface and data definition versions are always stored as
                    // SoaBrowser.DEF_NUM.
                    row["InterfaceVersion"]         = SoaBrowser.DEF_NUM;
                    row["DataDefinitionVersion"]    = SoaBrowser.DEF_NUM;
                    break;

                case Realm.Deployment:
                    row["xml"]                      = e_xml;
                    row["sourceURL"]                = e_sourceURL;
                    row["description"]              = e_description;

                    row["definitionName"]           = e_definitionName;
                    row["targetNameSpace"]          = e_targetNamespace;
                    row["ServiceVersion"]           = Origin.IdDB;
                    row["DeployedApplication"]      = Parent.IdDB;
                    row["uuidExt"]                  = e_uuid;
                    break;
            }
            return true;
        }

        /// <summary>
        /// Versions and deployments defer to their origin, so the check always runs at Outline
        /// level, within the parent application and excluding this service.
        /// </summary>
        public bool MayChangeNameTo(string newName) {
            if (m_realm != Realm.Outline) return OriginService.MayChangeNameTo(newName);
            return (Parent.Services.Find(s => s != this && s.Name == newName) == null);
        }

        /// <summary>
        /// Returns rejection text when the name is taken; otherwise stores the name and returns
        /// mismatch findings, so an empty string means the change was made and nothing disagrees.
        /// </summary>
        public string ChangeName(string newName)  {
            if (m_realm != Realm.Outline) return OriginService.ChangeName(newName);
            if (!MayChangeNameTo(newName)) return "Service name change REJECTED! Service '" + newName + "' already exists! in '" + Parent.Name + "'";
            e_name = newName;
            return ChangeNameFindings(newName);
        }

        /// <summary>
        /// Lists mediated SOAP endpoints across every deployment of every version whose ServiceName
        /// differs from the new name; non-SOAP endpoints and SOAP ones with an empty ServiceName
        /// are never reported.
        /// </summary>
        public string ChangeNameFindings(string newName)  {
            if (m_realm != Realm.Outline) return OriginService.ChangeNameFindings(newName);

            // checks now backward :
            string retValue = "";
            foreach(ServiceEntity sv in ServiceVersions){
                foreach(ServiceEntity ds in sv.DeployedServices){
                    foreach(EndpointEntity ep in ds.MediatedEndpts){
                        if(ep.IsSoap && string.IsNullOrEmpty(ep.ServiceName))  continue;
                        if(ep.IsSoap && !newName.Equals(ep.ServiceName)) { 
                            retValue += "endpoint " + ep.IntermediaryGivenName +  " in: " + ds.ServiceDomain.Name + "; "; 
                        }
                    }
                }
            }
            if (retValue.Length > 0) {
                // With findings the text reads, for example, "Service name change from: 'Orders'
                // to: 'Orders2' causes mismatch with: endpoint gw1 in: Dom; ".
                retValue = "Service name change from: '" + Name + "' to: '" + newName + "' causes mismatch with: "  + retValue;
            }
            return retValue;
        }

        /// <summary>
        /// Sets a property by name through reflection on a deployed service, then reports
        /// mismatches; propName must name a public settable property of ServiceEntity that takes a
        /// string.
        /// </summary>
        public string ChangeProperty(EndpointEntity originatingEndpoint, string newValue, string propName)
        {
            if(m_realm != Realm.Deployment) throw new Exception("Property change in ServiceEntity allowed only in the Deployment Realm");
            PropertyInfo propInfo = typeof(ServiceEntity).GetProperty(propName);
            propInfo.SetValue(this, newValue);
            return ChangePropertyFindings(originatingEndpoint, newValue, propName);
        }

        /// <summary>
        /// Compares the named property on the other deployments of the same version, and the
        /// same-named EndpointEntity property on this service's mediated endpoints except the
        /// originating one; each differing one is listed, prefixed with " - Change causes mismatch
        /// with: ".
        /// </summary>
        public string ChangePropertyFindings(EndpointEntity originatingEndpoint, string newValue, string propName)
        {
            if(m_realm != Realm.Deployment) throw new Exception("Property change in ServiceEntity allowed only in the Deployment Realm");
            string retValue = "";
            PropertyInfo propInfo    = typeof(ServiceEntity).GetProperty(propName);
            PropertyInfo propInfoEp  = typeof(EndpointEntity).GetProperty(propName);

            // Origin.DeployedServices includes this service, so it is skipped explicitly.
            foreach(ServiceEntity svc in this.Origin.DeployedServices){
                if(svc == this) continue;
                if(!propInfo.GetValue(svc).Equals(newValue)) retValue += "deployed service in " + svc.ServiceDomain.Name + "; ";
            }

            foreach(EndpointEntity ep in this.MediatedEndpts){
                if(ep == originatingEndpoint)   continue;
                if(!propInfoEp.GetValue(ep).Equals(newValue))   retValue += "endpoint " + ep.IntermediaryGivenName +  " in: " + ServiceDomain.Name + "; ";
            }
            if (retValue.Length > 0) retValue = " - Change causes mismatch with: " + retValue;
            return retValue;
        }

        /// <summary>
        /// Accepts only the next realm down: Outline takes Realization entries, Realization takes
        /// Deployment entries, and a deployed service accepts nothing.
        /// </summary>
        public void AddServiceVersion(ServiceEntity svcVersion)
        {
            switch(this.m_realm)
            {
                case Realm.Outline:
                    if(svcVersion.EntityRealm != Realm.Realization) throw new Exception("Adding version from the wrong realm"); break;
                case Realm.Realization:
                    if(svcVersion.EntityRealm != Realm.Deployment)  throw new Exception("Adding version from the wrong realm"); break;
                case Realm.Deployment: throw new Exception("Cannot add version to a deployed service");
            }
            AddOriginated(svcVersion);
        }

        /// <summary>
        /// Only a version may take a deployed service, and only one from the Deployment realm;
        /// other combinations throw.
        /// </summary>
        public void AddDeployedService(ServiceEntity deployedSvc)
        {
            switch(this.m_realm)
            {
                case Realm.Outline: throw new Exception("Adding version from the wrong realm");
                case Realm.Realization: if(deployedSvc.EntityRealm != Realm.Deployment) throw new Exception("Adding version from the wrong realm"); break;
                case Realm.Deployment: throw new Exception("Cannot add version to a deployed service");
            }
            AddOriginated(deployedSvc);
        }

        /// <summary>
        /// Each tuple holds column key, header text and the DataGridView cell type used for it.
        /// </summary>
        static Tuple<string, string, Type> c_protectedEpTuple = new Tuple<string, string, Type>("protectedEp", "Protected Endpoint", typeof(DataGridViewTextBoxCell));
        static Tuple<string, string, Type> c_targetTuple      = new Tuple<string, string, Type>("targetNs", "Target Namespace",   typeof(DataGridViewTextBoxCell));
        static Tuple<string, string, Type> c_defNameTuple     = new Tuple<string, string, Type>("defName", "Definition Name",     typeof(DataGridViewTextBoxCell));

        static List<Tuple<string, string, Type>> c_propGridSetupOutline = new List<Tuple<string, string, Type>>() {  
                                                                                                            Entity.GridNameTuple
                                                                                                          , Entity.GridBuTuple
                                                                                                          , Entity.GridUrlTuple   , Entity.GridDescTuple  };
        static List<Tuple<string, string, Type>> c_propGridSetupReal = new List<Tuple<string, string, Type>>() {  
                                                                                                            Entity.GridNameTuple
                                                                                                          , Entity.GridBuTuple
                                                                                                          , Entity.GridUrlTuple          , Entity.GridDescTuple       , Entity.GridVersionTuple  };
        static List<Tuple<string, string, Type>> c_propGridSetupDepl = new List<Tuple<string, string, Type>>() {  
                                                                                                            Entity.GridNameTuple
                                                                                                          ,Entity.GridBuTuple          , Entity.GridUrlTuple          , Entity.GridDescTuple       , Entity.GridVersionTuple
                                                                                                          ,c_protectedEpTuple  };
        static List<Tuple<string, string, Type>> c_propGridSetupDepl2 = new List<Tuple<string, string, Type>>() {  
                                                                                                            Entity.GridNameTuple
                                                                                                          ,Entity.GridBuTuple          , Entity.GridUrlTuple          , Entity.GridDescTuple         , Entity.GridVersionTuple
                                                                                                          ,c_protectedEpTuple          , c_targetTuple                , c_defNameTuple                     };
        /// <summary>
        /// Outline shows four rows and Realization five; the default branch shows the WSDL rows
        /// only when at least one of them is non-blank, the same test PopulateOwnDataGrid uses, so
        /// setup and filled rows stay aligned.
        /// </summary>
        internal override List<Tuple<string, string, Type>> PropertyGridSetup()
        {
            switch (m_realm) {
                case Realm.Outline:
                    return c_propGridSetupOutline;
                case Realm.Realization:
                    return c_propGridSetupReal;
                default:
                    if (string.IsNullOrWhiteSpace(e_targetNamespace) && string.IsNullOrWhiteSpace(e_definitionName))
                      return  c_propGridSetupDepl;              
                        return c_propGridSetupDepl2;              
            }
        }
        /// <summary>
        /// Fills the property grid in the row order defined by PropertyGridSetup. Infrastructure
        /// services are never editable; business unit, protected endpoint and WSDL rows are always
        /// read-only. Any exception is passed to PROCESS_EXCEPTION and the method returns false.
        /// </summary>
        public override bool PopulateOwnDataGrid(DataGridView grid, int startRow = 0, bool allowEdit = true)
        {
            bool edit = allowEdit && !Infrastructure;
            try {
                // The entity is stored in the grid's Tag before the rows are rebuilt.
                grid.Tag = this;
                grid.Rows.Clear();

                PopulateGridPropertyNames(grid, startRow);
                int row = startRow;
                SetTextOwnGrid(grid,row++, Name            , edit       , false);
                SetTextOwnGrid(grid, row++, Parent.BusinessUnit.Name, false            , false);
                SetTextOwnGrid(grid, row++, e_sourceURL    , edit       , false);
                SetTextOwnGrid(grid, row++, e_description  , edit       , false);
                // Outline entries have no version row, matching c_propGridSetupOutline.
                if (m_realm == Realm.Realization) {
                    SetTextOwnGrid(grid, row++, Version, edit       , false);
                }
                else
                if (m_realm == Realm.Deployment)  {
                    SetTextOwnGrid(grid, row++, Version              , edit       , false);
                    SetTextOwnGrid(grid, row++, ProtectedEndpoint    , false      , false);
                    // The two WSDL rows are added only when at least one value is non-blank,
                    // keeping the row count equal to the chosen property grid setup.
                    if (!string.IsNullOrWhiteSpace(e_targetNamespace) || !string.IsNullOrWhiteSpace(e_definitionName))  {
                        SetTextOwnGrid(grid, row++, e_targetNamespace , false      , false);
                        SetTextOwnGrid(grid, row++, e_definitionName  , false      , false);
                    }
                }
                grid.ClearSelection();
                return true;
            }
            catch (Exception e) {
                PROCESS_EXCEPTION("Internal Error in ServiceEntity.PopulateOwnDataGrid, Service: " + Name, e);
                return false;
            }
        }
        /// <summary>
        /// Key and header pairs for the own grid: five common entries, Version for every
        /// non-Outline realm, and for Deployment the three endpoint and WSDL entries, added whether
        /// or not they have values.
        /// </summary>
        internal override List<Tuple<string, string>> ownGridSetup()
        {
            List<Tuple<string, string>> setup = new List<Tuple<string, string>>() {
                                                   Tuple.Create<string,string>(NameProp,  "Name")
                                                 , Tuple.Create<string,string>(BuProp,    "Business Unit")
                                                 , Tuple.Create<string,string>(UrlProp,   "Link to Additional Info")
                                                 , Tuple.Create<string,string>("description", "Description")
                                                 , Tuple.Create<string,string>(ExtProp, "External") } ;

            if (m_realm != Realm.Outline)  {
                setup.Add(Tuple.Create<string, string>("version", "Version"));
            }
            if (m_realm == Realm.Deployment)         {
                setup.Add(Tuple.Create<string, string>("protectedEp", "Protected Endpoint"));
                setup.Add(Tuple.Create<string, string>("targetNs",    "Target Namespace"));
                setup.Add(Tuple.Create<string, string>("defName",     "Definition Name"));
            }
            return setup;
        }

        /// <summary>
        /// Joins the resolution paths of endpoints in one domain as "&lt;intermediary&gt;path".
        /// With paths "/a" via gw1 and "/b" via gw2 and delimiter ", " the result is
        /// "&lt;gw1&gt;/a, &lt;gw2&gt;/b". A deployed service always uses its own domain; other
        /// realms with dom null match only endpoints whose domain is null.
        /// </summary>
        public string GetResolutionPathsList(string delimiter, ServiceDomainEntity dom = null) {
            string retValue = "";
            if(EntityRealm == Realm.Deployment) dom = ServiceDomain;
            List<EndpointEntity> endpts = Endpoints.FindAll(e => e.ServiceDomain == dom && !string.IsNullOrWhiteSpace(e.ResolutionPath));
            if(endpts.Count == 0) return "";
            // Sorting uses EndpointEntity's own comparison, so the order of the joined list is
            // decided there.
            endpts.Sort();
            retValue = "<" + endpts[0].Intermediary.Name +  ">" + endpts[0].ResolutionPath;
            if(endpts.Count > 1){
                for(int i=1; i < endpts.Count; i++)
                    retValue += delimiter + "<" + endpts[i].Intermediary.Name +  ">" + endpts[i].ResolutionPath;
            }
            return retValue;
        }
        /// <summary>
        /// Only versions hold design-time links, so other realms throw.
        /// </summary>
        public override void RemoveConsume(LinkEntity link)
        {
            if(m_realm != Realm.Realization) throw new Exception("Wrong Realm in the method: ServiceEntity.RemoveConsume. Realm: " + m_realm.ToString());
            m_consumedBy.Remove(link);
        }
        /// <summary>
        /// The m_deleting flag makes repeated calls return at once. The service detaches from its
        /// parent and origin, deletes children, originated entries and links, then drops its lists
        /// and tells SoaBrowser; Endpoints reports nothing while this runs.
        /// </summary>
        public override void Delete() {
            if (m_deleting) return; m_deleting = true;
            Parent.RemoveChild(this);
            if(EntityRealm != Realm.Outline) Origin.RemoveOriginated(this);
            // Each loop walks a ToList copy, so deletions that change the collections during the
            // loop do not disturb the iteration.
            foreach (SoaEntity child in m_children.ToList()) { child.Delete(); }
            foreach (SoaEntity original in m_originated.ToList()) { original.Delete(); }
            foreach (LinkEntity consumed in m_consumedBy.ToList()) { consumed.Delete(); }
            m_consumedBy = null;
            m_children = null;
            m_originated = null;
            SoaBrowser.DeleteServiceEntity(this);
        }

        /// <summary>
        /// Endpoints are children of deployed services only; adding or removing one elsewhere
        /// throws.
        /// </summary>
        public void AddEndpoint(EndpointDB endpoint)
        {
            if(m_realm != Realm.Deployment) throw new Exception("Adding endpoint to a service with the wrong realm");
            AddChild(endpoint);
        }

        public void DeleteEndpoint(EndpointDB endpoint)
        {
            if(m_realm != Realm.Deployment) throw new Exception("Deleting endpoint from a service with the wrong realm");
            RemoveChild(endpoint);
        }

        /// <summary>
        /// Both service and link must be in Realization; the link also gets a back reference to
        /// this service.
        /// </summary>
        public void  AddDesignTimeConsumer(LinkEntity link)
        {
            if(m_realm != Realm.Realization) throw new Exception("Adding design time consumer in the wrong realm: " + m_realm.ToString());
            if(link.EntityRealm != Realm.Realization) throw new Exception("Adding design time consumer with the wrong link realm: " + link.EntityRealm.ToString());
            m_consumedBy.Add(link);
            link.ConsumedService = this;
        }

        /// <summary>
        /// Collects every reason an endpoint cannot join this deployed service instead of stopping
        /// at the first. A blank protected endpoint, namespace or definition name on the service
        /// accepts any value; the name must equal the endpoint's ChosenServiceName. True means no
        /// reasons.
        /// </summary>
        public bool CanAddEndpoint(EndpointEntity endpoint, bool ignoreAddress, out List<string> retValue)
        {
            if(m_realm != Realm.Deployment) throw new Exception("Adding endpoint to a service with the wrong realm");
            retValue = new List<string>();
            if(ServiceDomain != endpoint.ServiceDomain) retValue.Add("Wrong Service Domain: '" + ServiceDomain.Name + "'!");
            if(!ignoreAddress && this.ProtectedEndpoint.Length > 0 && !this.ProtectedEndpoint.Equals(endpoint.ProtectedEndpoint)) retValue.Add("Protected endpoints not equal!");
            if(!this.Name.Equals(endpoint.ChosenServiceName)) retValue.Add("Service name is not equal to: " + Name + "!");
            if(endpoint.IsSoap){
                if(this.TargetNamespace.Length > 0 && !this.TargetNamespace.Equals(endpoint.TargetNamespace)) retValue.Add("Service has different Target Namespace: " + TargetNamespace);
                if(this.DefinitionName.Length > 0  && !this.DefinitionName.Equals(endpoint.DefinitionName))   retValue.Add("Service has different WSDL definition name: " + DefinitionName);
            }
            return retValue.Count == 0;
        }

        /// <summary>
        /// Searches downward through versions and deployments and matches the exact path on
        /// mediated endpoints of a deployed service.
        /// </summary>
        public bool HasResolutionPath(string resPath){
            switch(m_realm){
                case Realm.Outline:        foreach(ServiceEntity svc in ServiceVersions) if(svc.HasResolutionPath(resPath))  return true; break;
                case Realm.Realization:    foreach(ServiceEntity svc in DeployedServices) if(svc.HasResolutionPath(resPath))  return true; break;
                case Realm.Deployment:     foreach(EndpointEntity ep in MediatedEndpts)   if(ep.ResolutionPath.Equals(resPath)) return true; break;
            }
            return  false;
        }

        /// <summary>
        /// Outline gives "Orders &lt;-- parent", other realms add the version, as in "Orders(2.0)
        /// &lt;-- parent", with the parent's own verbose name; ToString and ArchiName reuse these
        /// formats.
        /// </summary>
        public override string VerboseName { get { return m_realm == Realm.Outline ? (Name + " <-- " + Parent.VerboseName) : (Name + "(" + Version + ") <-- " + Parent.VerboseName); } }
        public string VerboseNameInDomain  { get { return m_realm == Realm.Outline ? (Name + " <-- " + Parent.VerboseNameInDomain) : (Name + "(" + Version + ") <-- " + Parent.VerboseNameInDomain); } }
        public override string ArchiName   { get { return NameAndVersion; } }
        public string NameAndVersion       { get { return m_realm == Realm.Outline ? Name : (Name + "(" + Version + ")"); } }
        public override string ToString()  { return VerboseName; }
        /// <summary>
        /// Image keys depend on whether the direct parent application is external.
        /// </summary>
        public override string DisplayImageKey() { return Parent.IsExternal ? ("service_external")  : ("service"); }
        public string DisplayConsumeImageKey() { return Parent.IsExternal ? ("ep-cons_ext") : ("ep-cons"); }

    }
}
