/*
 * Abstract base for organisation, business-unit and application agents, where nearly every
 * relationship query (services, consumers, connectors, domain deployments, dependency graphs) is
 * answered by aggregating over the Applications list a subclass supplies. Outside-facing results
 * such as exposed services, consumed services and consumer links leave out traffic between the
 * agent's own applications. AgentFindArgs turns an agent into a type, name and keyed qualifiers
 * that can go to JSON, and GetAgent turns those back into a live agent through SoaBrowser lookups.
 * AgentsSelection keeps a named set of such records and resolves them on demand, caching the
 * agents it finds.
 */
using BRIVANIX;using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SelroRel
{
  /// <summary>
  /// Subclasses must override Applications, and also BusinessOwner, Organization and ServiceDomain
  /// wherever AgentFindArgs reads them, because the base getters throw.
  /// </summary>
  public abstract class AgentEntity : SoaEntity, IComparable
  {
    /// <summary>
    /// Each member name must equal a subclass name, since AgentFindArgs parses the runtime class
    /// name into this enum and CheckTypesEnum looks the names up as types.
    /// </summary>
    public enum AgentType
    { OrgEntity = 1, BusinessUnitEntity = 2, CompositeApplEntity = 3, ApplEntity = 4 };

    /// <summary>
    /// Internal column keys, matched index by index with c_gridColHeaders.
    /// </summary>
    protected static List<string> c_gridColNames = new List<string> { "name", "bu", "description" };
    protected static List<string> c_gridColHeaders = new List<string> { "Name", "Business Unit", "Description" };
    /// <summary>
    /// Returns the shared static list itself, so a caller that edits it changes the headers for
    /// every agent.
    /// </summary>
    public static List<string> PropertyNamesDef {
      get { return c_gridColHeaders; }
    }

    protected AgentEntity() : base() { }
    /// <summary>
    /// The base throws at runtime, so any agent type that reaches this getter has to override it.
    /// </summary>
    public virtual AgentEntity BusinessOwner {
      get {
        throw new Exception("Missing implementation in the subclass " + GetType()?.ToString());
      }
    }

    public virtual List<ApplEntity> Applications {
      get { throw new Exception("Missing implementation in the subclass " + GetType()?.ToString()); }
    }
    public virtual OrgEntity Organization {
      get { throw new Exception("Missing implementation in the subclass " + GetType()?.ToString()); }
    }
    public virtual ServiceDomainEntity ServiceDomain {
      get { throw new Exception("Missing implementation in the subclass " + GetType()?.ToString()); }
    }

    /// <summary>
    /// ORs across every application without stopping early, and is false when Applications is
    /// empty.
    /// </summary>
    public virtual bool HasServices {
      get {
        bool bRet = false;
        foreach (ApplEntity app in Applications) { bRet |= app.HasServices; }
        return bRet;
      }
    }

    /// <summary>
    /// Only links whose consumer is outside this agent's own applications are kept, so calls
    /// between sibling applications are dropped; Distinct then removes links reached through more
    /// than one application.
    /// </summary>
    public override List<LinkEntity> ConsumedBy {
      get {
        List<ApplEntity> allApps = Applications;
        return externalConsumerLinks(allApps).Distinct().ToList();
      }
    }

    /// <summary>
    /// The Contains test on allApps is what separates internal consumers from external ones.
    /// </summary>
    private List<LinkEntity> externalConsumerLinks(List<ApplEntity> allApps) {
      List<LinkEntity> links = new List<LinkEntity>();
      foreach (ApplEntity appl in allApps) {
        foreach (LinkEntity link in appl.ConsumedBy) {
          if (!allApps.Contains(link.Consumer)) { links.Add(link); }
        }
      }
      return links;
    }

    /// <summary>
    /// Only services used from outside count here; AllServices includes internal-only ones as well.
    /// </summary>
    public virtual List<ServiceEntity> Services { get { return ExposedServices(); } }
    public virtual List<ServiceEntity> AllServices {
      get {
        List<ServiceEntity> services = new List<ServiceEntity>();
        foreach (ApplEntity app in Applications) { services.AddRange(app.Services); }
        return services;
      }
    }

    /// <summary>
    /// A service counts as exposed if at least one consuming link comes from an application outside
    /// this agent. With apps A and B, a service of A used only by B is left out; if C also uses it,
    /// it is included.
    /// </summary>
    public virtual List<ServiceEntity> ExposedServices() {
      List<ServiceEntity> services = new List<ServiceEntity>();
      List<ApplEntity> allApps = Applications;
      foreach (ApplEntity app in Applications) {
        foreach (ServiceEntity service in app.Services) {
          if (service.ConsumedBy.Find(l => { return (!allApps.Contains(l.Consumer.Application)); }) != null) { services.Add(service); }
        }
      }
      return services;
    }

    /// <summary>
    /// Services the agent's applications consume from providers outside the agent, with duplicates
    /// removed, since several applications may consume the same service.
    /// </summary>
    public virtual List<ServiceEntity> ConsumedServices {
      get {
        List<ServiceEntity> services = new List<ServiceEntity>();
        List<ApplEntity> allApps = Applications;
        foreach (ApplEntity app in allApps) {
          foreach (ServiceEntity service in app.ConsumedServices) {
            if (!allApps.Contains(service.Application)) { services.Add(service); }
          }
        }
        return services.Distinct().ToList();
      }
    }

    /// <summary>
    /// Connectors that several applications share appear once.
    /// </summary>
    public virtual List<ConnectorEntity> Connectors {
      get {
        List<ConnectorEntity> conns = new List<ConnectorEntity>();
        foreach (ApplEntity app in Applications) { conns.AddRange(app.Connectors); }
        return conns.Distinct().ToList();
      }
    }

    /// <summary>
    /// Orders by SortSequence descending, because the other agent's value minus this one's is used.
    /// For sequences 3 and 1 this gives 1 − 3 = −2, so the 3 sorts first. Ties fall back to
    /// ascending VerboseName2, and a null object sorts before any agent.
    /// </summary>
    public override int CompareTo(object obj) {
      if (obj == null) { return 1; }
      if (obj is AgentEntity otherAgent) {
        int nCmp = otherAgent.SortSequence - SortSequence;
        if (nCmp == 0) { return VerboseName2.CompareTo(otherAgent.VerboseName2); }
        return nCmp;
      } else { throw new ArgumentException("Sorting: another object to comapare is not an AgentEntity"); }
    }

    /// <summary>
    /// apps always starts with this agent, and the method always returns true. noCircular passes
    /// this agent as the stop point, so services it provides itself are never followed. Agents in
    /// doNotPropagate are recorded but not expanded.
    /// </summary>
    public virtual bool BuildDependencyLists(List<AgentEntity> aggregates, out List<AgentEntity> apps, out List<ServiceEntity> services, bool noCircular = false, List<AgentEntity> doNotPropagate = null) {
      apps = new List<AgentEntity>();
      services = new List<ServiceEntity>();
      apps.Add(this);
      serviceDependencies(aggregates, apps, services, noCircular ? this : null, doNotPropagate);
      return true;
    }
    /// <summary>
    /// Depth-first walk over consumed services, sharing the applications and services lists across
    /// the whole recursion. Recursion only happens when a provider is added for the first time,
    /// which ends the walk on cyclic graphs.
    /// </summary>
    private void serviceDependencies(List<AgentEntity> aggregates, List<AgentEntity> applications, List<ServiceEntity> services, 
                                                                                                                            AgentEntity startApp, List<AgentEntity> doNotPropagate) {
      foreach (ServiceEntity svc in ConsumedServices) {
        AgentEntity parent = svc.Parent;
        // aggregates must not be null; an empty list means providers are used as they are.
        if (aggregates.Count > 0) {
          // When a provider belongs to an aggregate, the aggregate stands in for it, so recursion
          // then follows the aggregate's outside-consumed services instead of the single
          // application's.
          AgentEntity agg = aggregates.Find(a => a.Applications.Contains(svc.Parent));
          if (agg != null) parent = agg;
        }
        // With noCircular set, services supplied by the starting agent are skipped, so the walk
        // cannot loop back to its origin.
        if (startApp == null || parent != startApp) {
          if (!services.Contains(svc)) {
            services.Add(svc);
            // A service whose provider is already listed is still recorded, but that provider is
            // not walked again.
            if (!applications.Contains(parent)) {
              applications.Add(parent);
              if (doNotPropagate == null || !doNotPropagate.Contains(parent)) { parent.serviceDependencies(aggregates, applications, services, startApp, doNotPropagate); }
            }
          }
        }
      }
    }

    /// <summary>
    /// Mirrors BuildDependencyLists in the opposite direction, collecting the agents that consume
    /// this agent's services.
    /// </summary>
    public virtual bool BuildDependOnThisLists(List<AgentEntity> aggregates, out List<AgentEntity> apps, out List<ServiceEntity> services, 
                                                                                                  bool noCircular = false, List<AgentEntity> doNotPropagate = null) {
      apps = new List<AgentEntity>();
      services = new List<ServiceEntity>();
      apps.Add(this);
      // Returns false with apps holding only this agent and services empty when none of its
      // applications has services.
      if (!HasServices) { return false; } // no services exposed
      DependentApps(aggregates, apps, services, noCircular ? this : null, doNotPropagate);
      return true;
    }

    /// <summary>
    /// Each exposed service adds its own consumers into the shared lists, so all of them build one
    /// combined result.
    /// </summary>
    public virtual void DependentApps(List<AgentEntity> aggregates, List<AgentEntity> applications, List<ServiceEntity> services, AgentEntity startApp, List<AgentEntity> doNotPropagate) {
      foreach (ServiceEntity svc in Services) { svc.BuildDependOnThisLists(aggregates, applications, services, startApp, doNotPropagate); }
    }

    public virtual List<string> PropertyNames() {
      return PropertyNamesDef;
    }
    /// <summary>
    /// The values line up with the three headers, so the base class puts the name in both the Name
    /// and the Business Unit columns.
    /// </summary>
    public virtual List<string> PropertyList() {
      return new List<string> { e_name, e_name, e_description };
    }
    public virtual List<string> PropertyNamesExt(Realm realm = Realm.Outline) {
      return PropertyNamesDef;
    }
    /// <summary>
    /// Ignores realm, delimiter and ownership, and returns the same three values as PropertyList.
    /// </summary>
    public override List<string> PropertyListExt(Realm realm = Realm.Outline, string delimiter = ", ", string ownership = ":") {
      return new List<string> { e_name, e_name, e_description };
    }

    /// <summary>
    /// True if any application reports dependencies; an agent with no applications has none.
    /// </summary>
    public virtual bool HasDependencies() {
      bool bRet = false;
      foreach (ApplEntity app in Applications) { bRet |= app.HasDependencies(); }
      return bRet;
    }

    public virtual bool HasDependencies(ServiceDomainEntity dom) {
      bool bRet = false;
      foreach (ApplEntity app in Applications) { bRet |= app.HasDependencies(dom); }
      return bRet;
    }

    /// <summary>
    /// Joins each application's links without removing duplicates.
    /// </summary>
    public virtual List<LinkEntity> LinksAsConsumer() {
      List<LinkEntity> links = new List<LinkEntity>();
      foreach (ApplEntity app in Applications) { links.AddRange(app.LinksAsConsumer()); }
      return links;
    }

    public virtual List<LinkEntity> LinksAsConsumerInDomain(ServiceDomainEntity dom) {
      List<LinkEntity> links = new List<LinkEntity>();
      foreach (ApplEntity app in Applications) { links.AddRange(app.LinksAsConsumerInDomain(dom)); }
      return links;
    }

    /// <summary>
    /// Works on the applications deployed in the domain, and drops services whose provider is one
    /// of those same deployments. Unlike ConsumedServices, duplicates are kept.
    /// </summary>
    public virtual List<ServiceEntity> ServicesConsumedInDomain(ServiceDomainEntity dom) {
      List<ServiceEntity> services = new List<ServiceEntity>();
      List<ApplEntity> allApps = ApplicationsInDomain(dom);
      foreach (ApplEntity app in allApps) {
        foreach (ServiceEntity service in app.ServicesConsumedInDomain(dom)) {
          if (!allApps.Contains(service.Parent)) { services.Add(service); }
        }
      }
      return services;
    }

    public virtual List<ServiceEntity> ServicesInDomain(ServiceDomainEntity dom) {
      List<ServiceEntity> services = new List<ServiceEntity>();
      foreach (ApplEntity app in ApplicationsInDomain(dom)) { services.AddRange(app.ServicesInDomain(dom)); }
      return services;
    }

    /// <summary>
    /// Every application can add several deployments in the domain, and all of them are kept.
    /// </summary>
    public virtual List<ApplEntity> ApplicationsInDomain(ServiceDomainEntity dom) {
      List<ApplEntity> deployed = new List<ApplEntity>();
      foreach (ApplEntity app in Applications) { deployed.AddRange(app.DeployedInDomain(dom)); }
      return deployed;
    }

    /// <summary>
    /// Builds the full deduplicated connector list only to test whether it is empty.
    /// </summary>
    public virtual bool HasDataConnectors() {
      return (Connectors.Count > 0);
    }

    /// <summary>
    /// Stops at the first deployment in the domain that has any connector.
    /// </summary>
    public virtual bool HasDataConnectorsInDomain(ServiceDomainEntity dom) {
      foreach (ApplEntity owner in Applications) {
        foreach (ApplEntity app in owner.DeployedInDomain(dom)) {
          if (app.Connectors.Count > 0) { return true; }
        }
      }
      return false;
    }

    public virtual List<ConnectorEntity> ConnectorsInDomain(ServiceDomainEntity dom) {
      List<ConnectorEntity> conns = new List<ConnectorEntity>();
      foreach (ApplEntity owner in Applications) {
        foreach (ApplEntity app in owner.DeployedInDomain(dom)) { conns.AddRange(app.Connectors); }
      }
      return conns.Distinct().ToList();
    }

    /// <summary>
    /// Uses exposed services, so an agent whose services are consumed only internally is not a
    /// provider.
    /// </summary>
    public virtual bool IsServiceProvider() {
      return (Services.Count > 0);
    }

    public virtual bool IsServiceProviderInDomain(ServiceDomainEntity dom) {
      return (ServicesInDomain(dom).Count > 0);
    }

    public virtual bool IsServiceConsumer() {
      return (ConsumedServices.Count > 0);
    }
    public virtual bool IsServiceConsumerInDomain(ServiceDomainEntity dom) {
      foreach (ApplEntity owner in Applications) { if (owner.IsServiceConsumerInDomain(dom)) { return true; } }
      return false;
    }

    /// <summary>
    /// True when the agent consumes an outside service or exposes one to outside consumers.
    /// </summary>
    public virtual bool HasServiceConnections() {
      return (ConsumedServices.Count + Services.Count) > 0;
    }
    public virtual bool HasServiceConnectionsInDomain(ServiceDomainEntity dom) {
      return (IsServiceProviderInDomain(dom) || IsServiceConsumerInDomain(dom));
    }

    /// <summary>
    /// Finds applications outside this agent that share a connector with it, other than through an
    /// API, with their roles. The realm chooses which of the agent's applications to search:
    /// Realization uses the originated versions, Deployment uses the deployments in dom, and any
    /// other realm uses Applications.
    /// </summary>
    public virtual List<Tuple<ApplEntity, ApplRole>> GetAllNonApiConnected(ConnectorEntity conn, out List<ApplRole> paramAppl, Realm realm, ServiceDomainEntity dom = null) {
      List<ApplEntity> applications;
      ConnectorEntity connector = conn;
      paramAppl = new List<ApplRole>();
      List<Tuple<ApplEntity, ApplRole>> connected = new List<Tuple<ApplEntity, ApplRole>>();
      switch (realm) {
        case Realm.Realization:
          applications = new List<ApplEntity>();
          foreach (ApplEntity app in Applications) { applications.AddRange(app.Originated); }
          break;
        case Realm.Deployment:
          applications = ApplicationsInDomain(dom);
          // In Deployment, a connector that is not already deployment-level is swapped for its
          // deployment in dom, which can be null.
          connector = conn.EntityRealm == Realm.Deployment ? conn : conn.DeployedInDomain(dom);
          break;
        default:
          applications = Applications; break;
      }
      // A missing connector or an empty application set gives empty results; paramAppl is already
      // empty.
      if (connector == null || applications.Count == 0) { return connected; }
      foreach (ApplEntity app in applications) {
        // The roles each application returns are thrown away; paramAppl is rebuilt below from the
        // filtered entries.
        if (app.Connectors.Contains(connector)) { connected.AddRange(app.GetAllNonApiConnected(connector, out List<ApplRole> roles, realm, dom)); }
      }
      List<Tuple<ApplEntity, ApplRole>> clean = new List<Tuple<ApplEntity, ApplRole>>();
      foreach(Tuple<ApplEntity,ApplRole> entry in connected) { 
        // Drops this agent's own applications and keeps only the first entry for each application.
        // From (B,r1),(C,r2),(C,r3) with own apps {A,B}, the result is [(C,r2)] and paramAppl is
        // [r2].
        if (!applications.Contains(entry.Item1) && clean.Find(t => t.Item1 == entry.Item1) == null) {
          clean.Add(entry);
          paramAppl.Add(entry.Item2);
        }
      }
      // Several applications can share a role, so roles are deduplicated after the application
      // filter.
      paramAppl = paramAppl.Distinct().ToList();
      return clean;
    }

    /// <summary>
    /// The JSON holds only the find record, not the agent; GetAgent rebuilds the agent from it.
    /// </summary>
    public virtual string SerializedFindArgs() {
      return JsonSerializer.Serialize(new AgentFindArgs(this));
    }
    /// <summary>
    /// Checks that each value in the AgentType is a known entity
    /// </summary>
    /// <param name="missing"></param>
    /// <returns></returns>
    public static bool CheckTypesEnum(out string missing) {
      missing = "";
      foreach (string val in Enum.GetNames(typeof(AgentType))) {
        // Each AgentType name must equal a class name in the SelroRel namespace. Type.GetType
        // without an assembly name searches only the calling assembly and the core library, so
        // classes elsewhere are reported as missing. Missing names are returned one per line.
        if (Type.GetType("SelroRel." + val) == null) { missing += val + "\n"; }
      }
      // True when every enum name resolved to a type.
      return string.IsNullOrWhiteSpace(missing);
    }

    /// <summary>
    /// Building a record for an agent whose class is not an AgentType name throws out of this
    /// method.
    /// </summary>
    public static string SerializedFindArgsList(List<AgentEntity> agents) {
      return JsonSerializer.Serialize(agents.ConvertAll<AgentFindArgs>(a => new AgentFindArgs(a)));
    }

    public static string SerializedAgentsSelection(string name, string description, List<AgentEntity> agents) {
      return JsonSerializer.Serialize(new AgentsSelection(name, description, agents));
    }

    /// <summary>
    /// Bad JSON is logged and returns null instead of throwing.
    /// </summary>
    public static AgentsSelection GetAgentsSelection(string jsonString) {
      try { return JsonSerializer.Deserialize<AgentsSelection>(jsonString); }
      catch (Exception ex) { OutputLog.PROCESS_EXCEPTION("Error deserializing Agents Selection: "+jsonString, ex, false); }
      return null;
    }

    /// <summary>
    /// Dispatches on EntityType and reads qualifiers by key. A missing key or a failed lookup
    /// throws inside the try, is logged, and returns null. An unknown type or an unparseable realm
    /// also gives null.
    /// </summary>
    public static AgentEntity GetAgent(AgentFindArgs args) {
      AgentEntity entity = null;
      try {
        switch (args.EntityType) {
          case AgentType.BusinessUnitEntity: entity = SoaBrowser.GetBusinessUnit(args.Name, args.Parameters[AgentFindArgs.p_Org]); break;
          case AgentType.OrgEntity: entity = SoaBrowser.GetOrganization(args.Name); break;
          case AgentType.ApplEntity:
            // The realm text is matched case-insensitively, as written by the constructor from the
            // realm's ToString.
            if (Enum.TryParse(args.Parameters[AgentFindArgs.p_Realm], true, out Realm realm)) {
              BusinessUnitEntity bu = SoaBrowser.GetBusinessUnit(args.Parameters[AgentFindArgs.p_BU], args.Parameters[AgentFindArgs.p_Org]);
              if (bu != null) {
                switch (realm) {
                  case Realm.Outline: entity = bu.ApplicationWithName(args.Name); break;
                  // Realization copies are told apart by an exact, case-sensitive match on name
                  // and version.
                  case Realm.Realization: entity = bu.Applications.Find(a => a.Name.Equals(args.Name) && a.Version.Equals(args.Parameters[AgentFindArgs.p_Version])); break;
                  case Realm.Deployment:
                    ServiceDomainEntity dom = SoaBrowser.GetServiceDomain(args.Parameters[AgentFindArgs.p_Domain]);
                    // A deployment is identified by name, alias and version among the business
                    // unit's deployments in that domain.
                    if (dom != null) { entity = bu.DeployedAppsInDomain(dom, Realm.Deployment).Find(a => a.Name.Equals(args.Name) && a.Alias.Equals(args.Parameters[SoaEntity.AliasProp])&&
                                                                                                                           a.Version.Equals(args.Parameters[AgentFindArgs.p_Version])); } break;
                }
              }
            }
            break;
          case AgentType.CompositeApplEntity:
            BusinessUnitEntity businessUnit = SoaBrowser.GetBusinessUnit(args.Parameters[AgentFindArgs.p_BU], args.Parameters[AgentFindArgs.p_Org]);
            // Finds the first composite with the name whose business unit is the same object as
            // the one looked up.
            entity = SoaBrowser.AllComposites.Find(c => c.Name.Equals(args.Name) && c.BusinessUnit == businessUnit);
            break;
        }
      } catch (Exception ex) { OutputLog.PROCESS_EXCEPTION("Error Finding Agent: " + args.EntityType.ToString() + "::" + args.Name, ex, false); }
      return entity;
    }
    /// <summary>
    /// Entries that do not resolve are dropped without notice. JSON null gives an empty list, and
    /// because GetAgent catches its own errors, only a deserialization failure reaches the catch.
    /// </summary>
    public static List<AgentEntity> GetAgents(string jsonString) {
      List<AgentEntity> list = new List<AgentEntity>();
      try {
        List<AgentFindArgs> args = JsonSerializer.Deserialize<List<AgentFindArgs>>(jsonString);
        if (args == null) { return list; }
        foreach (AgentFindArgs arg in args) {
          AgentEntity an = GetAgent(arg);
          if (an != null) { list.Add(an); }
        }
      }
      catch (Exception ex) { OutputLog.PROCESS_EXCEPTION("Error deserializing Agent Find Arguments: " + jsonString, ex, false); }
      return list;
    }
  }

    /// <summary>
    /// Serializable locator for an agent: its type, its name, and the qualifiers needed to find it
    /// again.
    /// </summary>
    public class AgentFindArgs
    {
        public string Name { get; set; }
        public AgentEntity.AgentType EntityType { get; set; }
        public Dictionary<string,string> Parameters { get; set; }
        /// <summary>
        /// Creates the find parameters based on class AgentType enumeration and all testable qualifiers...
        /// </summary>
        /// <param name="agent">the object from which the find parameters are to be modeled</param>
        public AgentFindArgs(AgentEntity agent) {
            Name = agent.Name;
            // The runtime class name is parsed case-insensitively into AgentType; any agent whose
            // class is not named in the enum makes the constructor throw.
            string val = agent.GetType().Name;
            if (!Enum.TryParse(val, true, out AgentEntity.AgentType ent)) { throw new Exception("Internal error in AgentFindArgs constructor, agent class =" + val); }
            EntityType = ent;
            Parameters = new Dictionary<string, string>();
            // Organisations need no qualifiers; business units add Org; composites add Org and BU;
            // applications add Org, BU and Realm, plus Version for Realization and Version, Domain
            // and Alias for Deployment.
            switch (EntityType) {
                case AgentEntity.AgentType.BusinessUnitEntity: Parameters.Add(p_Org, agent.Organization.Name); break;
                case AgentEntity.AgentType.ApplEntity:
                    Parameters.Add(p_Org, agent.Organization.Name);
                    Parameters.Add(p_BU, agent.BusinessOwner.Name);
                    Parameters.Add(p_Realm, agent.EntityRealm.ToString());
                    switch (agent.EntityRealm) {
                        case Realm.Realization: Parameters.Add(p_Version, agent.Version); break;
                        case Realm.Deployment:
                            Parameters.Add(p_Version, agent.Version);
                            Parameters.Add(p_Domain, agent.ServiceDomain.Name);
                            Parameters.Add(p_Alias, agent.Alias);
                            break;
                    }
                    break;
                case AgentEntity.AgentType.CompositeApplEntity:
                    Parameters.Add(p_Org, agent.Organization.Name);
                    Parameters.Add(p_BU, agent.BusinessOwner.Name);
                    break;
            }
        }
        #region find parameters
        /// <summary>
        /// Dictionary keys are case-sensitive, so writers and readers must use these exact strings.
        /// </summary>
        public const string p_Org = "Org";
        public const string p_BU = "BU";
        public const string p_Realm = "Realm";
        public const string p_Version = "version";
        public const string p_Alias = "alias";
        public const string p_Domain = "Domain";
        #endregion
        /// <summary>
        /// Used by JsonSerializer; Parameters stays null until the JSON fills it.
        /// </summary>
        public AgentFindArgs(){  }

        /// <summary>
        /// Readable form for logs. A Realization application named X in organisation O and unit U
        /// gives "ApplEntity::X[&lt;&lt;O&lt;&lt;U(2)]" for version 2, while an organisation gives
        /// only "OrgEntity::X".
        /// </summary>
        override public string ToString() {
            string sRet = EntityType.ToString() + "::" + Name;
            switch (EntityType) {
                case AgentEntity.AgentType.BusinessUnitEntity: sRet += "[<<" + Parameters[p_Org] + "]"; break;
                case AgentEntity.AgentType.ApplEntity:
                    sRet += "[<<" + Parameters[p_Org] + "<<" + Parameters[p_BU];
                    // Realm text that cannot be parsed is treated as Outline, which adds no
                    // version.
                    if (!Enum.TryParse(Parameters[p_Realm], true, out Realm realm)) { realm = Realm.Outline; }
                    switch (realm) {
                        case Realm.Realization: sRet += "(" + Parameters[p_Version] + ")]"; break;
                        case Realm.Deployment: sRet += "(" + Parameters[p_Version] + ") - " + Parameters[p_Domain] + "]"; break;
                    }
                    break;
                case AgentEntity.AgentType.CompositeApplEntity: sRet += "[<<" + Parameters[p_Org] + "<<" + Parameters[p_BU] + "]"; break;
            }
            return sRet;
        }
    }

    /// <summary>
    /// Named, serializable group of agents. Only Name, Description and Entities are public
    /// properties, so a deserialized instance starts with no cached agents and resolves them on
    /// first use.
    /// </summary>
    public class AgentsSelection {
        public string Name { get; set; }
        public string Description { get; set; }
        public List<AgentFindArgs> Entities { get; set; }
        private List<AgentEntity> m_agents = new List<AgentEntity>();
        private string m_missing = "";
        public AgentsSelection() { }

        public AgentsSelection(string name, string description, List<AgentEntity> agents) {
            Name = name;
            Description = description;
            // Keeps the caller's list object, so later changes to that list show up in GetAgents.
            m_agents = agents;
            Entities = new List<AgentFindArgs>();
            foreach (AgentEntity agent in agents) { Entities.Add(new AgentFindArgs(agent)); }
        }

        /// <summary>
        /// If the cache holds agents, a copy is returned together with the missing text from the
        /// earlier resolve. Otherwise each entry is resolved, and unresolved ones are added as
        /// "type::" followed by ToString, which repeats the type, e.g. "OrgEntity::OrgEntity::X".
        /// </summary>
        public List<AgentEntity> GetAgents(out string missing) {
            missing = m_missing;
            // Returns a copy so callers cannot change the cache; if nothing resolved, the cache
            // stays empty and the next call tries again.
            if (m_agents.Count > 0) { return m_agents.ToList(); }
            m_missing = "";
            foreach (AgentFindArgs arg in Entities) {
                AgentEntity agent = AgentEntity.GetAgent(arg);
                if (agent != null) { m_agents.Add(agent); } else { missing += arg.EntityType.ToString() + "::" + arg.ToString() + "\n"; }
            }
            m_missing = missing;
            return m_agents.ToList();
        }
    }
}
