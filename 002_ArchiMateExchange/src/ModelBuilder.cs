/*
 * Builds dependency views around one or more anchor agents and turns each view into a solved
 * DisplayModel plus its JSON. The constructor checks the anchors against the realm and, for
 * Deployment, the service domain. CreateModelsForAnchors then fills the agent, service and
 * connector lists and builds the downstream, upstream and combined views. The same index of
 * AllAgents, AllServices, AllConnectors, ModelJSON and m_models refers to one view. GetModel,
 * ResizeSymbols, RepositionModel and ResizeModel act on a view only after it has been built.
 * Solver timings go to a static ring buffer that all instances share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIVANIX;
using Newtonsoft.Json;
using System.Diagnostics;
using SelroRel;

namespace ArchiMateExchange
{
    public class ModelBuilder
    {
        /// <summary>
        /// After construction this holds the caller's own list, so later changes the caller makes
        /// to it are seen here; anchor flags, ordering and JSON titles all come from it.
        /// </summary>
        public List<AgentEntity> Anchors { get; } = new List<AgentEntity>();
        public Realm Realm { get; private set; }
        public ServiceDomainEntity ServiceDomain { get; private set; }
        public List<AgentEntity>[] AllAgents { get; } = new List<AgentEntity>[3];
        public List<ServiceEntity>[] AllServices { get; } = new List<ServiceEntity>[3];
        public List<ConnectorEntity>[] AllConnectors { get; } = new List<ConnectorEntity>[3];
        public string[] ModelJSON { get; } = new string[3]; // 0 - downstream, 1 - upstream, 2 - combined
        /// <summary>
        /// Solved model per view. An entry stays null until BuildModelAndJson succeeds for that
        /// index, and a failed build stores null over any earlier model.
        /// </summary>
        DisplayModel[] m_models = new DisplayModel[3];
        /// <summary>
        /// Set only when solving fails or CreateModelsForAnchors finds nothing to show; a later
        /// success does not clear it.
        /// </summary>
        public string LastError { get; private set; }

        const int c_maxMeasurements = 10;
        /// <summary>
        /// Next slot to write in Measurements; static, so every ModelBuilder shares it.
        /// </summary>
        static int c_lastMeasurementIdx = 0;
        public static string[] Measurements = Enumerable.Repeat(string.Empty, c_maxMeasurements).ToArray();
        /// <summary>
        /// Ring buffer write: when the index reaches 10 it wraps to slot 0, so the eleventh
        /// measurement overwrites the first and only the last ten are kept.
        /// </summary>
        public static void AddMeasurement(string measurement)
        {
            if (c_lastMeasurementIdx >= c_maxMeasurements)
            {
                c_lastMeasurementIdx = 0;
            }
            Measurements[c_lastMeasurementIdx++] = measurement;
        }
        /// <summary>
        /// When true, buildModel times each Solve call and records the result through
        /// AddMeasurement.
        /// </summary>
        public static bool MeasurePerformance = false;

        /// <summary>
        /// Rejects an empty anchor list. In Deployment a domain is required, and only anchors whose
        /// exact runtime type is ApplEntity are checked for realm and domain; other anchor types
        /// pass unchecked. In every other realm each anchor must belong to the requested realm. Any
        /// failure throws before a property is set.
        /// </summary>
        public ModelBuilder(List<AgentEntity> anchors, Realm realm = Realm.Outline, ServiceDomainEntity domain = null)
        {
            if (anchors.Count == 0)
            {
                throw new Exception("Anchors empty");
            }
            if (realm == Realm.Deployment)
            {
                if (domain == null)
                {
                    throw new Exception("Service Domain not specified for a runtime environment");
                }
                foreach (var anchor in anchors)
                {
                    if (anchor.GetType() == typeof(ApplEntity))
                    {
                        if (anchor.EntityRealm != realm)
                        {
                            throw new Exception("Incorrect Realm: " + anchor.VerboseName);
                        }
                        if (anchor.ServiceDomain != domain)
                        {
                            throw new Exception("Incorrect Service Domain: " + anchor.VerboseName);
                        }
                    }
                }
            }
            else
            {
                foreach (var anchor in anchors)
                {
                    if (anchor.EntityRealm != realm)
                    {
                        throw new Exception("Incorrect Realm: " + anchor.VerboseName);
                    }
                }
            }
            Anchors = anchors;
            Realm = realm;
            ServiceDomain = domain;
        }

        public DisplayModel GetModel(int dependencyIndex)
        {
            return m_models[dependencyIndex];
        }

        /// <summary>
        /// Reads the first helper of the solved model as its boundary; the model for this index
        /// must already exist.
        /// </summary>
        public Boundary GetBoundary(int dependencyIndex)
        {
            return m_models[dependencyIndex].Helpers[0];
        }

        /// <summary>
        /// Reorders apps in place so anchors come first and the rest follow sorted. With no current
        /// anchor, all anchors go to the front in Anchors order, even ones that were not in apps.
        /// With several anchors the current one leads and the others follow. Example: Anchors
        /// [A,B,C], current B and apps [X,C,A,B,Y] give [B,A,C,X,Y] if X sorts before Y. With one
        /// anchor only currentAnchor is moved to the front.
        /// </summary>
        public void SortApplicationList(List<AgentEntity> apps, AgentEntity currentAnchor)
        {
            if (Anchors.Count == 0)
            {
                apps.Sort();
            }
            else if (currentAnchor == null)
            {
                apps.RemoveAll((a) => Anchors.Contains(a));
                apps.Sort();
                apps.InsertRange(0, Anchors);
            }
            else
            {
                if (Anchors.Count == 1)
                {
                    apps.Remove(currentAnchor);
                    apps.Sort();
                    apps.Insert(0, currentAnchor);
                }
                else
                {
                    var anchorsWithoutCurrent = Anchors.ToList();
                    anchorsWithoutCurrent.Remove(currentAnchor);
                    apps.RemoveAll((a) => Anchors.Contains(a));
                    apps.Sort();
                    apps.InsertRange(0, anchorsWithoutCurrent);
                    apps.Insert(0, currentAnchor);
                }
            }
        }

        /// <summary>
        /// Adds every anchor to the view's agent list when dependency discovery did not, then sorts
        /// services and agents so the model receives them in sorted order.
        /// </summary>
        private void completeDependencies(int depIdx) {
            AllServices[depIdx].Sort();
            foreach (var anchor in Anchors) {
                if (!AllAgents[depIdx].Contains(anchor)) {
                    AllAgents[depIdx].Add(anchor);
                }
            }
            AllAgents[depIdx].Sort();
        }
        
        /// <summary>
        /// Combined view: the union of downstream and upstream agents and services, with duplicates
        /// removed, then sorted. Both service lists must exist. Connectors come from index 0 only,
        /// which CreateModelsForAnchors has already copied into index 1.
        /// </summary>
        private void buildCombinedLists()
        {
            var tmp = new List<AgentEntity>();
            if(AllAgents[0] != null) tmp.AddRange(AllAgents[0]);
            if(AllAgents[1] != null) tmp.AddRange(AllAgents[1]);
            AllAgents[2] = (from e in tmp select e).Distinct().ToList();

            var tmpS = new List<ServiceEntity>();
            tmpS.AddRange(AllServices[0]);
            tmpS.AddRange(AllServices[1]);
            AllServices[2] = (from e in tmpS select e).Distinct().ToList();

            AllAgents[2].Sort();
            AllServices[2].Sort();
            AllConnectors[2] = AllConnectors[0].ToList();
        }

        public bool BuildModelAndJson(int depIdx)
        {
            // The combined index sets neither flag. Arguments to buildModel are positional, so its
            // first flag parameter receives the downstream flag. Solve therefore gets the
            // downstream flag first, the same order RepositionModel uses.
            bool keepAnchorsUp = depIdx == (int)DEP_DIRECTION.DEP_UPSTREAM;
            bool keepAnchorsDown = depIdx == (int)DEP_DIRECTION.DEP_DOWNSTREAM;

            m_models[depIdx] = buildModel(
                AllAgents[depIdx],
                AllServices[depIdx],
                AllConnectors[depIdx],
                keepAnchorsDown,
                keepAnchorsUp
                );

            // buildModel has already set LastError, and the null now stored in m_models marks this
            // view as unbuilt.
            if (m_models[depIdx] == null)
            {
                return false;
            }

            var list = new List<DisplayModel>()
            {
                m_models[depIdx]
            };

            // JSON title: the anchor names joined by " & ", for example "A & B" for two anchors,
            // or the single anchor's name.
            string anchors = (Anchors.Count > 1) ? string.Join(" & ", Anchors.ConvertAll((a) => { return a.Name; })) : Anchors[0].Name;

            ModelJSON[depIdx] = DisplayModel.SerializeModel(anchors, list);
            return true;
        }

        /// <summary>
        /// Creates a fresh bird's-eye model in this builder's realm and domain. It adds agents,
        /// flagging external ones and anchors, then services and connectors, and then solves.
        /// Returns null with LastError set if Solve fails, so callers must check the result.
        /// </summary>
        private DisplayModel buildModel(List<AgentEntity> agents, List<ServiceEntity> svcs, List<ConnectorEntity> conns, bool keepAnchorsUp = false, bool keepAnchorsDown = false)
        {
            Stopwatch sw = null;

            DisplayModel model = new DisplayModel(Realm, ServiceDomain);
            model.Mode = DISPLAY_MODE.DM_BIRDSEYE;

            foreach (var agent in agents)
            {
                var node = model.AddAgent(agent);
                if (agent.IsExternal)
                {
                    node.SetExternal(true);
                }
                if (Anchors.Contains(agent))
                {
                    node.SetAnchor(true);
                }
            }
            foreach (var svc in svcs)
            {
                model.AddService(svc);
            }
            foreach (var conn in conns)
            {
                model.AddConnector(conn);
            }
            // Only the Solve call is timed; adding nodes is not included.
            if (MeasurePerformance)
            {
                sw = Stopwatch.StartNew();
            }
            bool solved = model.Solve(keepAnchorsUp, keepAnchorsDown, true);
            if (sw != null) {
                sw.Stop();
                // Each entry records the wall-clock time and which solver engine was active.
                AddMeasurement(DateTime.Now.ToLongTimeString() + "Solver " + (DisplayModel.UsingBuiltInEngine ? "C#" : "C++") + ";  ms: " + sw.ElapsedMilliseconds.ToString());
            }
            if (!solved)
            {
                LastError = "Unable to generate 3D model. Error: " + model.LastError;
                return null;
            }
            
            return model;
        }

        /// <summary>
        /// Scales symbols relative to the current boundary. Example: boundary X 100 and Y 200 give
        /// dX 2 and dY 2. With factor 1, subnode distances become half the standard values, the
        /// model is re-solved, and its space is resized by 2 in surface and 2 in height. The
        /// boundary is read before the re-solve. A factor of 0 yields infinite floats rather than
        /// an exception.
        /// </summary>
        public bool ResizeSymbols(int depIdx, float factor)
        {
            Boundary bnd = GetBoundary(depIdx);

            float dY = bnd.Y / 100f;
            float dX = bnd.X / 50f;
            float scale = factor / dX;

            m_models[depIdx].SetSubnodeDistances(DisplayModel.StdSubNodeDistance * scale, DisplayModel.StdSubNodeDistanceConn * scale);
            RepositionModel(depIdx);

            return ResizeModel(depIdx, dX / factor, dY / factor);
        }

        /// <summary>
        /// Re-solves the existing model with the same anchor flags used to build it, then
        /// regenerates its JSON. Returns true whatever Solve reports, and the model for depIdx must
        /// already exist.
        /// </summary>
        public bool RepositionModel(int depIdx)
        {
            bool keepAnchorsUp = depIdx == (int)DEP_DIRECTION.DEP_UPSTREAM;
            bool keepAnchorsDown = depIdx == (int)DEP_DIRECTION.DEP_DOWNSTREAM;

            m_models[depIdx].Solve(keepAnchorsDown, keepAnchorsUp, true);

            var list = new List<DisplayModel>()
            {
                m_models[depIdx]
            };

            string anchors = (Anchors.Count > 1) ? string.Join(" & ", Anchors.ConvertAll((a) => { return a.Name; })) : Anchors[0].Name;

            ModelJSON[depIdx] = DisplayModel.SerializeModel(anchors, list);
            return true;
        }

        /// <summary>
        /// Does not re-solve: it scales the solved model's space and regenerates the JSON. Returns
        /// false only when no model exists for the index.
        /// </summary>
        public bool ResizeModel(int dependencyIndex, float surfaceResize, float heightResize)
        {
            if (m_models[dependencyIndex] == null)
            {
                return false;
            }

            m_models[dependencyIndex].ResizeSpace(surfaceResize, heightResize);

            var list = new List<DisplayModel>() { m_models[dependencyIndex] };

            string anchors = (Anchors.Count > 1) ? string.Join(" & ", Anchors.ConvertAll((a) => { return a.Name; })) : Anchors[0].Name;

            ModelJSON[dependencyIndex] = DisplayModel.SerializeModel(anchors, list);
            
            return true;
        }

        /// <summary>
        /// Multiplies the model's current distances, so repeated calls compound: factors of 2 and
        /// then 2 give four times the original. It neither solves nor rewrites ModelJSON;
        /// RepositionModel does both.
        /// </summary>
        public void ResizeSubnodeDistances(int dependencyIndex, float subnodeF, float subnodeConnF)
        {
            float defSubNodeD = m_models[dependencyIndex].SubNodeDistance * subnodeF;
            float defSubNodeDC = m_models[dependencyIndex].SubNodeDistanceConn * subnodeConnF;

            m_models[dependencyIndex].SetSubnodeDistances(defSubNodeD, defSubNodeDC);
        }

        /// <summary>
        /// Recomputes all three views from scratch. For each anchor it collects downstream data
        /// (what the anchor consumes) into index 0 and upstream data (what consumes the anchor)
        /// into index 1. Shallow mode uses direct relations only; deep mode uses the anchor's own
        /// list builders. It then deduplicates, builds the directional models that have services,
        /// and builds the combined view. With buildDisplayModel false only the lists are filled.
        /// </summary>
        public bool CreateModelsForAnchors(bool shallowDisplay, bool hideCircular, List<AgentEntity> doNotPropagate, bool buildDisplayModel = true) // true means shallow display
        {
            // Fresh lists on every call, so results from an earlier run do not mix in.
            AllAgents[0] = new List<AgentEntity>();
            AllAgents[1] = new List<AgentEntity>();
            AllAgents[2] = new List<AgentEntity>();

            AllServices[0] = new List<ServiceEntity>();
            AllServices[1] = new List<ServiceEntity>();
            AllServices[2] = new List<ServiceEntity>();

            AllConnectors[0] = new List<ConnectorEntity>();
            AllConnectors[1] = new List<ConnectorEntity>();
            AllConnectors[2] = new List<ConnectorEntity>();

            var aggregateAnchors = Anchors.ToList();
            // This list keeps only the anchors that are not ApplEntity (the aggregates); it is
            // what the aggregate and connector filters below use.
            aggregateAnchors.RemoveAll((a) => a.GetType() == typeof(ApplEntity));


            foreach (var anchor in Anchors)
            {
                var dependentServices = new List<ServiceEntity>();
                var dependsOnServices = new List<ServiceEntity>();
                var dependentAgents = new List<AgentEntity>();
                var dependsOnAgents = new List<AgentEntity>();
                var connectorsUp = new List<ConnectorEntity>();
                var bypassedModelAggregateApplications = new List<AgentEntity>();

                // Deployment limits consumed services and connectors to the chosen service domain.
                if (Realm == Realm.Deployment)
                {
                    dependentServices = anchor.ServicesConsumedInDomain(ServiceDomain);
                    connectorsUp = anchor.ConnectorsInDomain(ServiceDomain);
                }
                else
                {
                    dependentServices = anchor.ConsumedServices;
                    connectorsUp = anchor.Connectors;
                }

                var connectorsToRemove = new List<ConnectorEntity>();
                // Keeps only connectors consumed by more than one aggregate anchor in this realm,
                // and collects their consuming agents for the agent lists. Connectors with one
                // consumer or none are dropped.
                foreach (var conn in connectorsUp)
                {
                    var allAnchorsConsumingConnector = conn.ConsumedByAgents(aggregateAnchors, Realm);

                    if (allAnchorsConsumingConnector.Count > 1)
                    {
                        bypassedModelAggregateApplications.AddRange(allAnchorsConsumingConnector);
                        continue;
                    }
                    connectorsToRemove.Add(conn);
                }
                bypassedModelAggregateApplications = (from e in bypassedModelAggregateApplications select e).Distinct().ToList();
                connectorsUp.RemoveAll((c) => { return connectorsToRemove.Contains(c); });

                // Downstream part: runs when the anchor consumes services or keeps a shared
                // connector.
                if (dependentServices.Count > 0 || connectorsUp.Count > 0)
                {
                    if (shallowDisplay)
                    {
                        // Shallow mode shows the anchor, the direct providers of its consumed
                        // services minus applications belonging to any aggregate anchor, and the
                        // connector-sharing agents. Deployment tests membership against the
                        // aggregate's applications in the domain. Realization compares each
                        // entry's Application, and other realms compare the entry itself.
                        var applsToShow = dependentServices.ConvertAll((s) => s.Parent);
                        foreach (var aggregate in aggregateAnchors)
                        {

                            if (Realm == Realm.Deployment)
                            {
                                applsToShow.RemoveAll((a) => aggregate.ApplicationsInDomain(ServiceDomain).Contains(a));
                                continue;

                            }
                            if (Realm == Realm.Realization)
                            {
                                applsToShow.RemoveAll((a) => aggregate.Applications.Contains(a.Application));
                                continue;
                            }

                            applsToShow.RemoveAll((a) => aggregate.Applications.Contains(a));
                        }
                        dependentAgents.Add(anchor);
                        dependentAgents.AddRange((from e in applsToShow select e).Distinct().Cast<AgentEntity>());
                        dependentAgents = (from e in dependentAgents.Concat(bypassedModelAggregateApplications) select e).Distinct().ToList();
                    }
                    else
                    {
                        // The out parameters replace both lists, including the services gathered
                        // above; connector-sharing agents are not added in this mode.
                        anchor.BuildDependencyLists(aggregateAnchors, out dependentAgents, out dependentServices, hideCircular, doNotPropagate);
                    }
                    AllServices[0].AddRange(dependentServices);
                    AllAgents[0].AddRange(dependentAgents);
                    AllConnectors[0].AddRange(connectorsUp);
                }

                // Upstream part: runs when something consumes the anchor or it keeps a shared
                // connector. Only the anchor's services that have consumers are listed, limited to
                // the domain in Deployment.
                if (anchor.ConsumedBy.Count > 0 || connectorsUp.Count > 0)
                {
                    var dependOn = new List<AgentEntity>() { anchor };
                    var svcs = (Realm == Realm.Deployment) ? anchor.ServicesInDomain(ServiceDomain) : anchor.Services;
                    foreach (var svc in svcs)
                    {
                        if (svc.ConsumedBy.Count > 0)
                        {
                            dependsOnServices.Add(svc);
                        }
                    }

                    if (shallowDisplay)
                    {
                        // Adds the direct consumers of those services, with the aggregate anchors
                        // passed to ConsumingAgents.
                        foreach (var svc in dependsOnServices)
                        {
                            dependOn.AddRange(svc.ConsumingAgents(aggregateAnchors));
                        }
                    }
                    else
                    {
                        // In deep mode the services from this out parameter are appended to
                        // AllServices[1]; the services found here are appended afterwards.
                        List<ServiceEntity> upstreamServices;
                        anchor.BuildDependOnThisLists(aggregateAnchors, out dependOn, out upstreamServices, hideCircular, doNotPropagate);
                        AllServices[1].AddRange(upstreamServices);
                    }

                    // In shallow mode the list starts with the anchor; in deep mode
                    // BuildDependOnThisLists supplied its whole content.
                    dependsOnAgents = (from e in dependOn.Concat(bypassedModelAggregateApplications) select e).Distinct().ToList();
                    AllServices[1].AddRange(dependsOnServices);
                    AllAgents[1].AddRange(dependsOnAgents);
                }
            }
            // Several anchors can reach the same items, so each list is deduplicated once after
            // the loop. Index 1 gets a copy of the downstream connector list.
            AllServices[0] = (from e in AllServices[0] select e).Distinct().ToList();
            AllAgents[0] = (from e in AllAgents[0] select e).Distinct().ToList();
            AllServices[1] = (from e in AllServices[1] select e).Distinct().ToList();
            AllAgents[1] = (from e in AllAgents[1] select e).Distinct().ToList();
            AllConnectors[0] = (from e in AllConnectors[0] select e).Distinct().ToList();
            AllConnectors[1] = AllConnectors[0].ToList();


            // A direction is completed and built only when it has services. A view with connectors
            // alone gets no model of its own, though its connectors still reach the combined view.
            if (AllServices[0].Count > 0)
            {
                completeDependencies((int)DEP_DIRECTION.DEP_DOWNSTREAM);
                if (buildDisplayModel)
                {
                    if (!BuildModelAndJson((int)DEP_DIRECTION.DEP_DOWNSTREAM))
                    {
                        return false;
                    }
                }
            }
            if (AllServices[1].Count > 0)
            {
                completeDependencies((int)DEP_DIRECTION.DEP_UPSTREAM);
                if (buildDisplayModel)
                {
                    if (!BuildModelAndJson((int)DEP_DIRECTION.DEP_UPSTREAM))
                    {
                        return false;
                    }
                }
            }

            // Checked after the directional builds, so a failed build returns false before this
            // point.
            if (AllServices[0].Count == 0 && AllServices[1].Count == 0 && AllConnectors[0].Count == 0)
            {
                LastError = "Nothing to show";
                return false;
            }

            buildCombinedLists();

            // Returns true without building when no display model was requested.
            return !buildDisplayModel || BuildModelAndJson((int)DEP_DIRECTION.DEP_COMBINED);
        }
    }
}
