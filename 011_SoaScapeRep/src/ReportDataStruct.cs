/*
 * Exports report data from the model loaded into SoaBrowser as files under a fixed data root:
 * per-application dependency model JSON plus an entity hierarchy tree, per-application property
 * JSON plus one property table, and plain-text descriptions. Each public Write method first
 * ensures a database is loaded, then opens a named log in the logging directory. It writes an
 * outline set for all applications into "<root>/<kind>/_outline" and then per-service-domain sets
 * into "<root>/<kind>/<domain name>". Shared static display flags are switched on for the run and
 * restored in a finally block, which also closes the log.
 */
using System.IO;
using SelroRel;
using BRIVANIX;
using System;
using System.Collections.Generic;
using System.Linq;
using ArchiMateExchange;

namespace SoaScapeRep
{
    /// <summary>
    /// Turns the loaded model into report files; every output path is derived from the data root
    /// captured by the constructor.
    /// </summary>
    public class ReportDataStruct : ReportUtilCommon
    {
        #region Declarations

        /// <summary>
        /// Names of the per-report-kind subfolders under the data root, combined with either
        /// OUTLINE_DIR or a service domain name.
        /// </summary>
        private const string DEPENDENCIES_DIR = "dependencies";
        private const string DESCRIPTIONS_DIR = "descriptions";
        private const string PROPERTIES_DIR = "properties";
        private const string OUTLINE_DIR = "_outline";
        #endregion Declarations
        /// <summary>
        /// Fails fast when the root folder is missing; the directory is not created here, so
        /// callers must create it beforehand.
        /// </summary>
        public ReportDataStruct(string outputRoot) : base()
        {
            if (!Directory.Exists(outputRoot))
            {
                throw new Exception("Data folder path: \"" + outputRoot +
                        "\" does not exist!");
            }
            m_dataRoot = outputRoot;
        }

        #region Dependencies

        /// <summary>
        /// Returns false only when no database can be loaded or an output directory cannot be
        /// obtained; exceptions thrown while writing are logged and the method still returns true.
        /// </summary>
        public bool WriteDependencies(string dbPath = null, bool stopOnError = false)
        {
            if (!checkSoaScapeDB(dbPath))
                return false;

            // The engine flag is static, so its previous value is kept and restored in finally,
            // even on the early returns inside try.
            var displMod = DisplayModel.UsingBuiltInEngine;
            DisplayModel.UsingBuiltInEngine = true;
            try
            {
                var dir = getLoggingDirectory();
                OutputLog.OPEN_LOG("reportDependenciesLog", dir);

                // Create App Org dependencies for Outline
                DirectoryInfo dirInfo = getOutlineOutputDir(DEPENDENCIES_DIR);

                // Returning here still runs the finally block, so the engine flag is restored and
                // the log is closed.
                if (dirInfo == null) {
                    return false;
                }
                else
                {
                    OutputLog.LOG("Writing Applications dependencies (OUTLINE level)", OutputLog.LOG_TYPE.INFO);
                    // Cast throws InvalidCastException if any application is not an AgentEntity,
                    // which the catch below logs, ending the run.
                    List<AgentEntity> agents = SoaBrowser.AllApplications.Cast<AgentEntity>().ToList();
                    writeAllDependencies(agents, dirInfo, Realm.Outline);

                    // A null domain makes the tree builder use outline mode, listing every
                    // application instead of the domain deployments.
                    writeEntitiesTree(null, dirInfo);
                }

                // Create domain dependencies
                foreach (var sd in SoaBrowser.AllServiceDomains)
                {
                    // Each domain gets its own folder named after the domain; one failure aborts
                    // all remaining domains.
                    dirInfo = getDomainOutputDir(DEPENDENCIES_DIR, sd.Name);
                    if (dirInfo == null) { 
                        return false;
                    }

                    OutputLog.LOG("Writing Applications dependencies for the Service Domain '" + sd.Name + "'", OutputLog.LOG_TYPE.INFO);
                    List<AgentEntity> agents = sd.DeployedApplications.Cast<AgentEntity>().ToList();
                    writeAllDependencies(agents, dirInfo, Realm.Deployment, domain: sd);

                    writeEntitiesTree(sd, dirInfo);
                }
            } catch(Exception ex) {
                OutputLog.PROCESS_EXCEPTION("Writing failed", ex);
            } finally {
                DisplayModel.UsingBuiltInEngine = displMod;
                OutputLog.CLOSE_LOG();
            }
            return true;
        }

        /// <summary>
        /// Builds a tree of root, organisations, business units, then applications or composites
        /// with their service and connector branches, and saves it as SoaEntitiesHierarchy.JSON.
        /// With a domain, the root text becomes e.g. "Appl. Components &amp; Services (Sales)" and
        /// applications are replaced by their deployments in that domain.
        /// </summary>
        private bool writeEntitiesTree(ServiceDomainEntity dom, DirectoryInfo dirInfo)
        {
            string prefix = "Appl. Components & Services";
            WebExchangeObject root = new WebExchangeObject(dom == null ? prefix : prefix + " (" + dom.Name + ")");
            try
            {
                foreach (OrgEntity org in SoaBrowser.AllOrganizations)
                {
                    var orgob = addExchangeObject(org, root, WebExchangeObject.ChildRelation.Composition);
                    foreach (BusinessUnitEntity bu in org.BusinessUnits)
                    {
                        var bunit = addExchangeObject(bu, orgob, WebExchangeObject.ChildRelation.Composition);
                        List<AgentEntity> agents = new List<AgentEntity>();
                        foreach (var appl in bu.Applications) {
                            // Applications without a composite, or whose composite is redundant,
                            // are listed individually; otherwise their composite stands in for
                            // them.
                            if (appl.Composite == null || appl.Composite.IsRedundant) {
                                if (dom == null)
                                    agents.Add(appl);
                                else
                                    foreach (var ap2 in appl.DeployedInDomain(dom))
                                        agents.Add(ap2);
                            } else {
                                // Several members of one composite would otherwise add that
                                // composite once each; the Contains check keeps a single entry.
                                if (!agents.Contains(appl.Composite))
                                    agents.Add(appl.Composite);
                            }
                        }
                        // Sorting relies on the ordering defined for AgentEntity, so the output
                        // order follows that comparison rather than model order.
                        agents.Sort();
                        
                        foreach (var agent in agents)
                        {
                            // An exact type test, so only objects whose runtime type is exactly
                            // CompositeApplEntity are expanded into their member applications.
                            if (agent.GetType() == typeof(CompositeApplEntity))
                            {
                                var comp = agent as CompositeApplEntity;
                                var cob = addExchangeObject(comp, bunit, WebExchangeObject.ChildRelation.Composition);
                                foreach (var appl in comp.Applications)
                                {
                                    if (dom == null)
                                        addApplBranch(appl, cob, dom);
                                    else
                                        foreach (var ap2 in appl.DeployedInDomain(dom))
                                            addApplBranch(ap2, cob, dom);
                                }
                            }
                            else
                                addApplBranch(agent, bunit, dom);
                        }
                    }
                }
            } catch(Exception ex) {
                // A failure is only logged; the partially built tree is still serialized and
                // written below.
                OutputLog.PROCESS_EXCEPTION("Writing of the Hierarchy tree failed", ex);
            }

            string path = dirInfo.FullName;
            // Paths are built with the platform separator, so a trailing one is added only when
            // missing, to avoid a doubled separator.
            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                path += Path.DirectorySeparatorChar;
            path += "SoaEntitiesHierarchy.JSON";
            File.WriteAllText(path, root.SerializeJSON());
            OutputLog.LOG("JSON file written: " + path, OutputLog.LOG_TYPE.INFO);

            return true;
        }

        /// <summary>
        /// The relation is passed both to the new node and to AddChild, so the node and its parent
        /// link carry the same relation.
        /// </summary>
        private WebExchangeObject addExchangeObject(SoaEntity entity, WebExchangeObject parent, WebExchangeObject.ChildRelation relationToParent,
                string textToShow = null)
        {
            var obj = new WebExchangeObject(entity, relationToParent, textToShow);
            parent.AddChild(obj, relationToParent);
            return obj;
        }
        /// <summary>
        /// Each application node receives three kinds of child branches in a fixed order: provided
        /// services, consumed services, then connectors.
        /// </summary>
        private void addApplBranch(AgentEntity agent, WebExchangeObject parent, ServiceDomainEntity dom)
        {
            var appobj = addExchangeObject(agent, parent, WebExchangeObject.ChildRelation.Composition);
            providersBranch(appobj, agent, dom);
            consumersBranch(appobj, agent, dom);
            connectorsBranch(appobj, agent, dom);
        }
        /// <summary>
        /// Lists services the agent provides (only those in the domain when one is given), each
        /// with its consuming applications as Serving children; those consumers are not filtered by
        /// domain here.
        /// </summary>
        private void providersBranch(WebExchangeObject parent, AgentEntity agent, ServiceDomainEntity dom = null)
        {
            var services = dom == null ? agent.Services : agent.ServicesInDomain(dom);
            foreach (var service in services)
            {
                var sobj = addExchangeObject(service, parent, WebExchangeObject.ChildRelation.Realization);
                foreach (var appl in service.ConsumedByApplications)
                {
                    addExchangeObject(appl, sobj, WebExchangeObject.ChildRelation.Serving);
                }
            }
        }
        private void consumersBranch(WebExchangeObject parent, AgentEntity agent, ServiceDomainEntity dom = null)
        {
            // Consumed services become ServedBy children labelled with the provider, e.g. service
            // "Orders" from "Shop" reads "Orders --{Shop}".
            var services = (dom == null) ? agent.ConsumedServices : agent.ServicesConsumedInDomain(dom);
            foreach (var service in services)
            {
                string txt = service.Name + " --{" + service.Application.VerboseName2InDomain + '}';
                addExchangeObject(service, parent, WebExchangeObject.ChildRelation.ServedBy, textToShow: txt);
            }
        }
        /// <summary>
        /// For each connector, asks the agent which applications it reaches through it and with
        /// which roles, then adds one branch node with those applications beneath it.
        /// </summary>
        private void connectorsBranch(WebExchangeObject parent, AgentEntity agent, ServiceDomainEntity dom = null)
        {
            var cons = agent.Connectors;
            foreach (var con in cons)
            {
                WebExchangeObject branch = null;
                bool composite = (con.Type == ConnType.CompositionSoa || con.Type == ConnType.CompositionInfra);

                List<ApplRole> roles;
                // Outline versus deployment realm follows from whether a domain was given,
                // matching how the other branches filter.
                Realm realm = (dom == null) ? Realm.Outline : Realm.Deployment;
                var opCon = agent.GetAllNonApiConnected(con, out roles, realm, dom);
                // Connectors that lead to no roles add no node at all.
                if (roles.Count == 0)
                    continue;

                // With one role the branch node is the connector itself, labelled e.g. "Client of
                // 'Bus'" for a composite connector or just "'Bus'" otherwise.
                if (roles.Count == 1)
                {
                    string txt = composite
                        ? roles[0].ToString() + " of '" + con.Name + "'"
                        : "'" + con.Name + "'";
                    branch = addExchangeObject(con, parent, WebExchangeObject.ChildRelation.Serving, txt);
                }
                else
                {
                    // With several roles the branch node represents the agent, labelled e.g.
                    // "Client & Server of 'Bus'" when composite or "(count=2)" otherwise.
                    string txt;
                    if (composite)
                    {
                        txt = string.Join(" & ", roles.ConvertAll((t) => (t.ToString()))) + " of '" + con.Name + "'";
                    }
                    else
                        txt = "(count=" + roles.Count.ToString() + ")";
                    branch = addExchangeObject(agent, parent, WebExchangeObject.ChildRelation.Serving, txt);
                }

                foreach (var pair in opCon)
                {
                    // Each connected entity becomes a child; for composite connectors its role is
                    // prefixed, e.g. "(Server) Shop".
                    string txt = composite ? '(' + pair.Item2.ToString() + ") " + pair.Item1.VerboseName2InDomain : pair.Item1.VerboseName2InDomain;
                    addExchangeObject(pair.Item1, branch, WebExchangeObject.ChildRelation.Serving, txt);
                }
            }
        }

        #endregion Dependencies

        /// <summary>
        /// An already loaded model is reused and dbPath is ignored. When nothing is loaded and
        /// dbPath is null, this fails and copies SoaBrowser.LastError into LastError.
        /// </summary>
        private bool checkSoaScapeDB(string dbPath)
        {
            bool justLoaded = false;
            // We assume that when it was loaded, it has all the data we need, so
            // we do not load more.
            if (!SoaBrowser.IsLoaded())
            { // when not loaded - load from previously set dB
                if (dbPath != null)
                    justLoaded = SoaBrowser.LoadDB(dbPath);

                if (!justLoaded)
                {
                    LastError = SoaBrowser.LastError;
                    return false;
                }
            }
            return true;
        }
        #region Properties

        /// <summary>
        /// Same flow as WriteDependencies, but per-domain folders are written only when
        /// writeDomainDirs is true, and only the per-application files are produced there.
        /// </summary>
        public bool WriteProperties(string dbPath = null, bool stopOnError = false, bool writeDomainDirs = false)
        {
            if (!checkSoaScapeDB(dbPath))
                return false;

            // Add-on properties are forced on so the extra columns appear in the output; the
            // previous static value is restored in finally.
            bool displayAddOn = ApplEntity.DisplayAddOnProperties;
            ApplEntity.DisplayAddOnProperties = true;
            try
            {
                var dir = getLoggingDirectory();
                OutputLog.OPEN_LOG("reportPropertiesLog", dir);


                // Create App Org properties
                DirectoryInfo dirInfo = getOutlineOutputDir(PROPERTIES_DIR);
                
                if (dirInfo == null) {
                    return false;
                }
                else {
                    OutputLog.LOG("Writing Applications properties (OUTLINE level)", OutputLog.LOG_TYPE.INFO);
                    List<AgentEntity> agents = SoaBrowser.AllApplications.Cast<AgentEntity>().ToList();

                    // As a PropertyTable
                    writeAllPropertiesFile(agents, dirInfo);

                    // As an array in each file
                    writeAllProperties(agents, dirInfo);
                }

                // Create domain properties
                if (writeDomainDirs) {
                    foreach (var sd in SoaBrowser.AllServiceDomains) {
                        dirInfo = getDomainOutputDir(PROPERTIES_DIR, sd.Name);
                        if (dirInfo == null) {
                            return false;
                        }

                        OutputLog.LOG("Writing Applications properties for the Service Domain '" + sd.Name + "'", OutputLog.LOG_TYPE.INFO);
                        List<AgentEntity> agents = sd.DeployedApplications.Cast<AgentEntity>().ToList();
                        writeAllProperties(agents, dirInfo);
                        
                    }
                }
            } catch(Exception ex) {
                OutputLog.PROCESS_EXCEPTION("Writing properties failed", ex);
            } finally {
                ApplEntity.DisplayAddOnProperties = displayAddOn;
                OutputLog.CLOSE_LOG();
            }
            return true;
        }
        #endregion Properties

        #region Core
        /// <summary>
        /// Builds a separate model anchored on each single agent and writes it to
        /// "&lt;UniqueFileName&gt;.JSON". A build failure is logged with the builder error and
        /// skipped, so the method always returns true.
        /// </summary>
        private bool writeAllDependencies(List<AgentEntity> agents, DirectoryInfo dirInfo, Realm realm, ServiceDomainEntity domain=null)
        {
            string path = dirInfo.FullName;
            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                path += Path.DirectorySeparatorChar;

            foreach (AgentEntity agent in agents)
            {
                ModelBuilder mb = new ModelBuilder(new List<AgentEntity>() { agent }, realm, domain: domain);
                if (mb.CreateModelsForAnchors(true, true, null, true)) {
                    // Only the combined (DETAIL) form of the built model JSON is written.
                    var text = mb.ModelJSON[(int)DEP_DIRECTION.DEP_COMBINED];
                    string fpath = path + agent.UniqueFileName + @".JSON";
                    File.WriteAllText(fpath, text);
                    if (DEBUG)
                        OutputLog.LOG("JSON file written: " + fpath, OutputLog.LOG_TYPE.INFO);
                } else
                    OutputLog.LOG("-- " + agent.VerboseName2 + " >> JSON dependencies file not written. " + mb.LastError, OutputLog.LOG_TYPE.INFO);
            }
            return true;
        }
        /// <summary>
        /// Writes one JSON property array per agent. Headers come from the first agent, so every
        /// agent's property list must be in the same order and at least as long.
        /// </summary>
        private bool writeAllProperties(List<AgentEntity> agents, DirectoryInfo dirInfo)
        {
            string path = dirInfo.FullName;
            // The empty check comes before agents[0] is read, which would otherwise throw on an
            // empty list.
            if (agents.Count == 0)
                return true;
            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                path += Path.DirectorySeparatorChar;

            List<string> headers = agents[0].PropertyNames();

            foreach (AgentEntity agent in agents)
            {
                string text = WebExchangeProperty.SerializeArrayJSON(agentPropertyArray(headers, agent));
                string fpath = path + agent.UniqueFileName + @".JSON";
                File.WriteAllText(fpath, text);
                if (DEBUG)
                    OutputLog.LOG("JSON file written: " + fpath, OutputLog.LOG_TYPE.INFO);
            }
            return true;
        }
        /// <summary>
        /// Writes every agent's extended property array into one PropTable.JSON as an outer JSON
        /// array, e.g. "[", row1, ",", row2, "]". Empty values are kept, so each row has one entry
        /// per header.
        /// </summary>
        private bool writeAllPropertiesFile(List<AgentEntity> agents, DirectoryInfo dirInfo)
        {
            string path = dirInfo.FullName;
            if (agents.Count == 0)
                return true;
            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                path += Path.DirectorySeparatorChar;

            List<string> headers = agents[0].PropertyNamesExt();

            string fpath = path + "PropTable.JSON";
            // StreamWriter with only a path overwrites any existing file, and the using block
            // flushes and closes it even if serialization throws.
            using (StreamWriter writer = new StreamWriter(fpath))
            {
                writer.WriteLine("[");
                var first = true;
                foreach (AgentEntity agent in agents)
                {
                    string text = WebExchangeProperty.SerializeArrayJSON(agentPropertyArray(headers, agent, false, true));
                    // The first flag puts a comma only between rows, never before the first or
                    // after the last, keeping the array valid JSON.
                    if (first)
                        first = false;
                    else
                        writer.WriteLine(",");
                    writer.Write(text);
                }
                writer.WriteLine("]");
                if (DEBUG)
                    OutputLog.LOG("JSON file written: " + fpath, OutputLog.LOG_TYPE.INFO);
            }
            return true;
        }

        /// <summary>
        /// Pairs each header with the property at the same index. Ids count only kept entries:
        /// values "a", " ", "c" with ignoreEmpty give ids 1 and 2 for the first and third headers.
        /// </summary>
        private WebExchangeProperty[] agentPropertyArray(List<string> headers, AgentEntity agent,
                bool ignoreEmpty = true, bool extended = false)
        {
            var count = headers.Count;
            List<WebExchangeProperty> data = new List<WebExchangeProperty>();
            var props = extended ? agent.PropertyListExt() : agent.PropertyList();
            int id = 1;
            // The loop is bounded by the header count, so a property list shorter than the headers
            // throws ArgumentOutOfRangeException.
            for (int i = 0; i < count; i++)
            {
                if (!ignoreEmpty || !string.IsNullOrWhiteSpace(props[i]))
                    data.Add(new WebExchangeProperty((id++).ToString(), headers[i], props[i]));
            }
            return data.ToArray();
        }
        #endregion Core

        #region Descriptions

        /// <summary>
        /// Unlike the other writers this one toggles no static display flag; otherwise it has the
        /// same load, log, outline and optional domain steps.
        /// </summary>
        public bool WriteDescriptions(string dbPath = null, bool stopOnError = false, bool writeDomainDirs = false)
        {
            if (!checkSoaScapeDB(dbPath))
                return false;

            try
            {
                var dir = getLoggingDirectory();
                OutputLog.OPEN_LOG("reportDescriptionsLog", dir);

                // Create App Org descriptions
                DirectoryInfo dirInfo = getOutlineOutputDir(DESCRIPTIONS_DIR);

                if (dirInfo == null) {
                    return false;
                }
                else
                {
                    OutputLog.LOG("Writing Applications descriptions (OUTLINE level)", OutputLog.LOG_TYPE.INFO);
                    List<AgentEntity> agents = SoaBrowser.AllApplications.Cast<AgentEntity>().ToList();
                    writeAllDescriptions(agents, dirInfo);
                }

                // Create domain descriptions
                if (writeDomainDirs) {
                    foreach (var sd in SoaBrowser.AllServiceDomains) {
                        dirInfo = getDomainOutputDir(DESCRIPTIONS_DIR, sd.Name);
                        if (dirInfo == null) {
                            return false;
                        }

                        OutputLog.LOG("Writing Applications descriptions for the Service Domain '" + sd.Name + "'", OutputLog.LOG_TYPE.INFO);
                        List<AgentEntity> agents = sd.DeployedApplications.Cast<AgentEntity>().ToList();
                        writeAllDescriptions(agents, dirInfo);
                    }
                }
            } catch(Exception ex) {
                OutputLog.PROCESS_EXCEPTION("Writing properties failed", ex);
            } finally {
                OutputLog.CLOSE_LOG();
            }
            return true;
        }
        /// <summary>
        /// Writes each agent's description unchanged to "&lt;UniqueFileName&gt;.txt", replacing any
        /// file of that name.
        /// </summary>
        private bool writeAllDescriptions(List<AgentEntity> agents, DirectoryInfo dirInfo)
        {
            string path = dirInfo.FullName;
            if (agents.Count == 0)
                return true;
            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                path += Path.DirectorySeparatorChar;

            foreach (AgentEntity agent in agents)
            {
                string fpath = path + agent.UniqueFileName + @".txt";
                File.WriteAllText(fpath, agent.Description);
                if (DEBUG)
                    OutputLog.LOG("Text file written: " + fpath, OutputLog.LOG_TYPE.INFO);
            }
            return true;
        }
        #endregion Descriptions

        #region SubDirs

        /// <summary>
        /// Resolves "&lt;root&gt;/&lt;dataDir&gt;/_outline"; callers treat a null result from
        /// getOrCreateDirectory as failure and stop.
        /// </summary>
        public DirectoryInfo getOutlineOutputDir(string dataDir)
        {
            return getOrCreateDirectory(Path.Combine(m_dataRoot, dataDir, OUTLINE_DIR),
                    "Could not get output directory for public reports");
        }

        /// <summary>
        /// The domain name is used directly as a folder name, so two domains with the same name
        /// share one folder and overwrite each other's files.
        /// </summary>
        public DirectoryInfo getDomainOutputDir(string dataDir, string serviceDomainName)
        {
            return getOrCreateDirectory(Path.Combine(m_dataRoot, dataDir, serviceDomainName),
                    "Could not get output directory for public reports");
        }
        #endregion SubDirs
    }
}
