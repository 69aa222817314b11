/*
 * Compares the endpoints reported by a service registry with the endpoints already stored for one
 * service domain, and turns every difference into a ReconcileCommand filed in a per-kind list:
 * updates, additions, deletions, and policy-driven new or deleted runtime uses. Merge is the main
 * pass. It indexes the registry endpoints by IntermediaryGivenId, resets the command lists, queues
 * deletes for stored endpoints that were not found, then handles each registry endpoint: it
 * registers its host address, reconciles the providing application's host, and queues an update or
 * add command. RetrieveAllDbEndpoints has to run before Merge, because the delete search
 * enumerates the stored endpoints it loads. Commands the caller picks go through
 * AddToPendingCommands into the pending list and are executed through SoaBrowserProxy. Executed
 * ones move to the executed list and are appended to a static command log file that every instance
 * shares; EnsureCommandLog sets up its path.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelroRel
{
    public class RegistryReconciler
    {
        /// <summary>
        /// Stored endpoints of the domain. findDeleted compares their keys with the registry
        /// dictionary's IntermediaryGivenId keys. Stays null until RetrieveAllDbEndpoints runs.
        /// </summary>
        private Dictionary<string, EndpointDB> m_dbEndpoints;
        /// <summary>
        /// Candidate commands by kind. InitializeConflate recreates the update, add and delete
        /// lists. The two use lists below are recreated by PurgePolicyCommands, which
        /// InitializeConflate also calls.
        /// </summary>
        private List<ReconcileCommand> m_updateCommands;
        private List<ReconcileCommand> m_addCommands;
        private List<ReconcileCommand> m_deleteCommands;
        private List<ReconcileCommand> m_newUseCommands;
        private List<ReconcileCommand> m_deletedUseCommands;

        /// <summary>
        /// A command leaves its kind list when AddToPendingCommands moves it here.
        /// </summary>
        private List<ReconcileCommand> m_pendingCommands;  // Commands waiting to be executed
        /// <summary>
        /// Filled only by moveExecutedFromPendingList, and emptied by InitializeConflate and
        /// purgeExecutedCommands.
        /// </summary>
        private List<ReconcileCommand> m_executedCommands; // Commands already executed

        /// <summary>
        /// Registry endpoints keyed by IntermediaryGivenId. Each Merge replaces the dictionary.
        /// Entries with a blank or repeated id never enter it.
        /// </summary>
        private Dictionary<string, EndpointRegistry> m_endpointsFromRegistry = new Dictionary<string, EndpointRegistry>();

        /// <summary>
        /// Sorted snapshot of the registry values. It is null after InitializeConflate until Merge
        /// builds it again.
        /// </summary>
        private List<EndpointRegistry> m_sortedEndpoints;
        private ServiceDomainEntity m_serviceDomain;
        /// <summary>
        /// Static, so every reconciler instance writes to the same file. It stays empty until
        /// EnsureCommandLog resolves a path.
        /// </summary>
        private static string c_commandsLog = "";

        /// <summary>
        /// Resolves the log path only on the first call. Every call then appends a header row and a
        /// creation timestamp, so repeated calls add repeated headers. Write failures are reported
        /// through OutputLog and are not rethrown.
        /// </summary>
        public static void EnsureCommandLog(char separator=';')
        {
            if (string.IsNullOrWhiteSpace(c_commandsLog))
            {
                c_commandsLog = OutputLog.GetDestinationPath(new DirectoryInfo(OutputLog.LogDirectoryPath), "RecComm");
            }

            try
            {
                using (StreamWriter sw = File.AppendText(c_commandsLog))
                {
                    // The column order here matches the rows that moveExecutedFromPendingList
                    // writes with ToDelimitedString(';'), which agrees with the default separator
                    // of ';'.
                    List<string> colNames = new List<string>() { "Command", "Application" };
                    colNames.AddRange(EndpointEntity.TypeGridDef.ColHeaders);

                    var colNamesline = string.Join(separator.ToString(), colNames);
                    sw.WriteLine(colNamesline);

                    sw.WriteLine("Log Created " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss, dddd"));
                }
            }
            catch (Exception e)
            {
                OutputLog.PROCESS_EXCEPTION("Failed to write to Command Log", e);
            }
        }

        /// <summary>
        /// InitializeConflate runs here so that every command list is non-null before AddNewUse or
        /// AddDeletedUse can append to one. m_dbEndpoints is still null at this point.
        /// </summary>
        public RegistryReconciler(ServiceDomainEntity srvDomain)
        {
            m_serviceDomain = srvDomain;
            InitializeConflate();
        }

        // PUBLIC INTERFACE

        public Dictionary<string, EndpointRegistry> RegistryEndpointsDict
        {
            get
            {
                return m_endpointsFromRegistry;
            }
        }

        /// <summary>
        /// After a Merge this returns the sorted list itself. Before any Merge, it returns a new
        /// unsorted list built from the dictionary on every call.
        /// </summary>
        public List<EndpointRegistry> RegistryEndpoints
        {
            get
            {
                if (m_sortedEndpoints != null) return m_sortedEndpoints;

                return m_endpointsFromRegistry.Values.ToList(); 
            }
        }

        /// <summary>
        /// These properties hand out the live lists, not copies. InitializeConflate and the purge
        /// methods assign new lists, so a reference a caller keeps goes stale after those calls.
        /// </summary>
        public List<ReconcileCommand> UpdateCommands { get { return m_updateCommands; } }
        public List<ReconcileCommand> NewUseCommands { get { return m_newUseCommands; } }
        public List<ReconcileCommand> DeletedUseCommands { get { return m_deletedUseCommands; } }
        public List<ReconcileCommand> AddCommands { get { return m_addCommands; } }
        public List<ReconcileCommand> DeleteCommands { get { return m_deleteCommands; } }
        public List<ReconcileCommand> PendingCommands { get { return m_pendingCommands; } }
        public List<ReconcileCommand> ExecutedCommands { get { return m_executedCommands; } }

        public string ServiceDomainName
        {
            get
            {
                return m_serviceDomain.Name;
            }
        }
        public ServiceDomainEntity ServiceDomain
        {
            get { return m_serviceDomain; }
        }

        /// <summary>
        /// Keeps whatever DictionaryOfEndpoints returns at this moment. It must run before Merge,
        /// because findDeleted enumerates this field.
        /// </summary>
        public void RetrieveAllDbEndpoints()
        {
            m_dbEndpoints = m_serviceDomain.DictionaryOfEndpoints;
        }


        /// <summary>
        /// Returns null without queuing anything when a NewUse command already exists for the same
        /// endpoint and application, or when the consumer is the endpoint's own provider. Otherwise
        /// the new command is appended to m_newUseCommands and returned.
        /// </summary>
        public ReconcileCommand AddNewUse(EndpointEntity endpoint, ApplEntity deployedApplication, SourcePolicy source)
        {
            // NOTE: This is to process the case of new SoaSoup/ .WSDL versions with usage policy 
            // this method can be better placed in the EndPointegistry class
            foreach (var command in m_newUseCommands)
            {
                if (command.Endpoint == endpoint && command.ArgApplication == deployedApplication)
                {
                    OutputLog.LOG("Command for the new Runtime Use already exist: " + endpoint.VerboseName + " consumed by: " + deployedApplication.VerboseName, OutputLog.LOG_TYPE.LOG);
                    return null;
                }
            }

            // No command is queued for a self consume
            if (endpoint.ProvidingApplication == deployedApplication)
            {
                OutputLog.LOG("Runtime Use not added (self consume), endpoint: " + endpoint.VerboseName + " -- application: " + deployedApplication.VerboseName, OutputLog.LOG_TYPE.INFO);
                return null;
            }

            ReconcileCommand command4NewUse = new ReconcileCommand(ReconcileCommand.Type.NewUse, endpoint, source);
            command4NewUse.ArgApplication = deployedApplication;
            // Starts as false and becomes true only when the ambiguity check below finds a
            // competing application.
            command4NewUse.UserDecisionsRequired = false;

            // Check whether other allowed applications match the policy with the same trace
            // if yes, the choice is ambiguous and the user has to resolve it
            var applsAllowed = getAllowedNotExcluded( endpoint);

            List<Tuple<ApiUseInfo.MatchingCode, string>> oTraceAux;

            // The comparison runs only when the deployed application itself matches the policy. A
            // non-matching application still gets a command, with UserDecisionsRequired left
            // false.
            if (EndpointPolicy.MatchAlgorithmAndTrace(endpoint.PolicyAccessInfo, deployedApplication, out oTraceAux))
            {
                foreach (var appl in applsAllowed)
                {
                    List<Tuple<ApiUseInfo.MatchingCode, string>> oTrace;

                    // Example: A is being deployed and B is also allowed and not excluded. If both
                    // match and TracesEqual finds their traces the same, the use is ambiguous and
                    // the user must choose. If B matches with a different trace, the flag stays
                    // false.
                    if (appl!= deployedApplication && EndpointPolicy.MatchAlgorithmAndTrace(endpoint.PolicyAccessInfo, appl, out oTrace))
                    {
                        if (EndpointPolicy.TracesEqual(oTraceAux, oTrace))
                        {
                            command4NewUse.UserDecisionsRequired = true;
                            break;
                        }
                    }
                }
            }

            m_newUseCommands.Add(command4NewUse);
            return command4NewUse;
        }

        /// <summary>
        /// Filters the policy's AllowedRuntimeApps, dropping every application whose
        /// ignored-consumes list holds a tuple for this endpoint. Intermediary name and given id
        /// are compared ignoring case, and the resolution path with plain Equals. So
        /// ("gw1","ABC",p) excludes an endpoint ("GW1","abc",p), but a path that differs only in
        /// case does not.
        /// </summary>
        private List<ApplEntity> getAllowedNotExcluded(EndpointEntity ep)
        {
            var applsAllowed = ep.Policy.AllowedRuntimeApps;
            var applsNotExcluded = new List<ApplEntity>();

            foreach (var appl in applsAllowed)
            {
                if (appl.GetIgnoredConsumes().Find( t=> (t.Item1.Equals(ep.Intermediary.Name, StringComparison.OrdinalIgnoreCase) && t.Item2.Equals(ep.IntermediaryGivenId, StringComparison.OrdinalIgnoreCase) && t.Item3.Equals(ep.ResolutionPath))) == null)
                {
                    applsNotExcluded.Add(appl);
                }
            }

            return applsNotExcluded;
        }


        /// <summary>
        /// Normalises the endpoint to its stored form first, so a registry view and a stored view
        /// of the same endpoint collapse into one command. An endpoint that is neither EndpointDB
        /// nor EndpointRegistry makes the cast throw.
        /// </summary>
        public ReconcileCommand AddDeletedUse(EndpointEntity endpoint, LinkEntity link)
        {
            // NOTE: This is to process the case of removed SoaSoup/ .WSDL versions with usage policy 
            // this method can be better placed in the EndPointegistry class

            EndpointEntity epdb = (endpoint is EndpointDB) ? endpoint : ((EndpointRegistry)endpoint).AttachedEndpointDB;

            foreach (var command in m_deletedUseCommands)
            { 
                // The duplicate check uses the normalised endpoint and the same link object. A
                // repeat logs a notice and returns null.
                if (command.Endpoint == epdb && command.ArgLink == link)
                {
                    OutputLog.LOG_NOTIFY("Command for the deleted Runtime Use already exist: " + link.NameInContext(link, false), OutputLog.LOG_TYPE.LOG);
                    return null;
                }
            }

            // Used only for the log line. It reports whether the link's access was withdrawn,
            // together with its sources.
            string message = link.IsAccessWithdrawn ? " (access withdrawn: " + link.SourcesString + ")" : " (access not withdrawn?? " + link.SourcesString + ")";

            OutputLog.LOG( "Delete command queued for the runtime use " + message + " >> " + link.NameInContext(link, false), OutputLog.LOG_TYPE.LOG);

            // Unlike the other commands, which use SourcePolicy.Ip, this one takes its source
            // policy from the link.
            ReconcileCommand command4DeletedUse = new ReconcileCommand(ReconcileCommand.Type.DeleteUse, epdb, link.RelationSourcePolicy);
            command4DeletedUse.ArgLink = link;

            m_deletedUseCommands.Add(command4DeletedUse);
            return command4DeletedUse;
        }


        /// <summary>
        /// Runs the whole reconciliation for the domain. It returns false if any single endpoint
        /// merge failed, but it still processes every remaining endpoint. Registry id problems do
        /// not affect the return value; they only trigger notifications.
        /// </summary>
        public bool Merge(List<EndpointRegistry> endpointsFromRegistry, bool useResolutionPath = false)
        {
            bool problemWithId = false;
            bool problemWithEpHostsNoId = false;
            bool bSucceeded = true;

            OutputLog.LOG("Processing domain: " + m_serviceDomain.Name, OutputLog.LOG_TYPE.ERROR);

            // Rebuilt on every call, so endpoints from an earlier Merge do not carry over.
            m_endpointsFromRegistry = new Dictionary<string, EndpointRegistry>();

            // Merge all Endpoints from registry and annotate deletion of non-existent ones
            foreach (var endpiontFromReg in endpointsFromRegistry)
            {
                // An endpoint with a blank id cannot be keyed, so it is skipped. The flag raises a
                // CRITICAL notification at the end.
                if (String.IsNullOrWhiteSpace(endpiontFromReg.IntermediaryGivenId))
                {
                    // This is not a problem, but invalid setup for the particular service which is ignored 
                    problemWithEpHostsNoId = true;
                    OutputLog.LOG("-- Erroneus Endpoint found in the Registry -- skipped (missing unique id): " + endpiontFromReg.AsString(), OutputLog.LOG_TYPE.ERROR);
                    continue;
                }

                // The first endpoint with a given id is kept and every later one is skipped. This
                // flag raises a FATAL_ERROR notification, which takes precedence over the blank-id
                // notification.
                if (m_endpointsFromRegistry.ContainsKey(endpiontFromReg.IntermediaryGivenId))
                {
                    problemWithId = true;
                    OutputLog.LOG("-- Service Registry severe error for gateway: " + endpiontFromReg.Intermediary.Name + ". Duplicated endpoint, ID: " + endpiontFromReg.IntermediaryGivenId, OutputLog.LOG_TYPE.ERROR);
                    continue;
                }

                m_endpointsFromRegistry.Add(endpiontFromReg.IntermediaryGivenId, endpiontFromReg);
            }

            // Resets the command lists after indexing. This also empties the pending, executed and
            // policy-use lists, so commands queued before a Merge are discarded.
            InitializeConflate();

            // With useResolutionPath, each stored endpoint is searched linearly through the
            // registry list instead of by dictionary key.
            findDeleted(useResolutionPath); // expensive

            foreach (var epr in m_endpointsFromRegistry)
            {
                // Each step uses &= so that one failure is recorded without stopping the endpoints
                // that follow.
                bSucceeded &= mergeEndpoint(epr.Value);
            }

            m_sortedEndpoints = m_endpointsFromRegistry.Values.ToList();
            // RegistryEndpoints returns this order from now on.
            m_sortedEndpoints.Sort(ReconcileCommand.SortRegEndpoints);

            // Runs only after every add command has been queued and the sorted list exists, with
            // this reconciler passed in.
            foreach (var command in m_addCommands)
            {
               command.FindMatchingApps(this);
            }

            // When both kinds of problem occur, only the fatal notification is shown.
            if (problemWithId)
            {
                OutputLog.LOG_NOTIFY("ERRORS IN REGISTRY: Problems processing domain: " + m_serviceDomain.Name + "\r\n Close the application and repear the registry (check 'merge' log file).", OutputLog.LOG_TYPE.FATAL_ERROR);
            }
            else if (problemWithEpHostsNoId)
            {
                OutputLog.LOG_NOTIFY("ERRORS IN REGISTRY: Problems processing domain: " + m_serviceDomain.Name + ". Check 'merge' log file.", OutputLog.LOG_TYPE.CRITICAL);
            }

            return bSucceeded;
        }



        /// <summary>
        /// Besides the lists cleared here, it clears the sorted snapshot and, through
        /// PurgePolicyCommands, the new-use and deleted-use lists.
        /// </summary>
        public void InitializeConflate()
        {
            // NOTE: Policy commands are NOT part of this initialization - they should be queried from DB 
            // after each reconciling operation (executing commands)
            m_updateCommands = new List<ReconcileCommand>();
            m_addCommands = new List<ReconcileCommand>();
            m_deleteCommands = new List<ReconcileCommand>();
            m_pendingCommands = new List<ReconcileCommand>();
            m_executedCommands = new List<ReconcileCommand>();

            m_sortedEndpoints = null;

            PurgePolicyCommands();
        }


        /// <summary>
        /// Only drops the in-memory list. Executed commands were already written to the command log
        /// when they moved here.
        /// </summary>
        public void purgeExecutedCommands()
        {
            m_executedCommands = new List<ReconcileCommand>();
        }

        /// <summary>
        /// Called by InitializeConflate, so every Merge also clears these lists.
        /// </summary>
        public void PurgePolicyCommands()
        {
            m_newUseCommands = new List<ReconcileCommand>();
            m_deletedUseCommands = new List<ReconcileCommand>();
        }

        public void PurgePendingCommands()
        {
            m_pendingCommands = new List<ReconcileCommand>();
        }

        // PRIVATE METHODS

        // Generates the candidate merge operations that the user will be prompted to choose
        private bool mergeEndpoint(EndpointRegistry endpointRegistry)
        {
            // Works in two phases: it registers the registry endpoint's host address and
            // reconciles the providing application's host, then queues an update command for an
            // attached endpoint or an add command for an unattached one. Exceptions are logged and
            // turn the result to false.
            const string failedToMerge = "Failed to join hosts for application: ";

            bool succeeded = true;
            try
            {
                ReconcileCommand command = null;

                // Both references are checked before anything below dereferences Intermediary or
                // relies on the domain.
                bool intermNull = (endpointRegistry.Intermediary == null);
                bool domainNull = (endpointRegistry.ServiceDomain == null);

                if (intermNull || domainNull)
                {
                    OutputLog.LOG_NOTIFY("Severe internal error, restart Reconciler! \r\nEndpoint "
                                        + endpointRegistry.IntermediaryGivenName + "(" + ServiceDomain + ")" 
                                        + "  is not attached to any " 
                                        + (intermNull ? " Intermediary " : "")
                                        + (domainNull ? " Service Domain " : ""
                                        ),  OutputLog.LOG_TYPE.ERROR);
                    return false;
                }

                //
                // Register the use of network addresses for all the endpoints in registry
                //
                if (!endpointRegistry.Infrastructure)
                {
                    // A host reference shorter than five characters is only logged; no host or
                    // address is created for it.
                    if (endpointRegistry.HostReference.Length < 5)
                    {
                        OutputLog.LOG("-- Registry Endpoint: " + endpointRegistry.LongName + " has no host reference. Protected endpoint: " + endpointRegistry.ProtectedEndpoint,
                                      OutputLog.LOG_TYPE.ERROR);
                    }
                    else
                    {
                        AddressEntity oAddr;
                        // Returns the domain host for the reference, creating it when needed,
                        // together with the matching address entity. The description string
                        // records where the host came from.
                        HostEntity intermHost = SoaBrowser.GetOrCreateHost(m_serviceDomain, endpointRegistry.HostReference,
                                                            "protected endpoint " + endpointRegistry.Intermediary.Name + ">> " + endpointRegistry.IntermediaryGivenName + "(" + endpointRegistry.IntermediaryGivenId + ")",
                                                            out oAddr);

                        // Infrastructure hosts receive no API source and never change an
                        // application's hosting.
                        if (!intermHost.IsInfrastructureHost)
                        {
                            oAddr.AddApiSource(endpointRegistry);

                            // Only attached endpoints have a providing application whose host can
                            // be checked. An unset host is simply assigned, and a different host
                            // goes through processRoutingChange.
                            if (endpointRegistry.IsAttached)
                            {
                              ApplEntity appl = endpointRegistry.AttachedEndpointDB.ProvidingApplication;
                              if (appl == null)
                              {
                                OutputLog.LOG("Internal error, orphaned endpoint: " + endpointRegistry.AttachedEndpointDB.VerboseName, OutputLog.LOG_TYPE.ERROR);
                              }
                              else if (!appl.Infrastructure)
                              {
                                 if (appl.Host == null)
                                 {
                                   appl.SetHost(intermHost);
                                 }
                                 else if (appl.Host != intermHost)
                                 {
                                  // If processRoutingChange returns false, it has already deleted
                                  // the attached stored endpoint. The merge is then marked failed
                                  // and the hosts are not joined.
                                  bool bStable = processRoutingChange(endpointRegistry, intermHost, appl.Host, appl);
                                  succeeded &= bStable;
                                  if (bStable)
                                  {
                                    String sError = "";
                                    // A failed JoinHost is notified, but it does not change the
                                    // returned result.
                                    if (!appl.Host.JoinHost(intermHost, out sError))
                                    {
                                      OutputLog.LOG_NOTIFY(failedToMerge + appl.VerboseNameInDomain + " host: " + appl.Host.Name + ", other host: " + intermHost.Name + ">> " + sError
                                                                            , OutputLog.LOG_TYPE.ERROR);
                                    }
                                  }
                                 }
                              }
                            }

                        }
                    }
                }


                if (endpointRegistry.IsAttached)
                {
                    // generate and associate the endpoint with all pending commands (so that information can be presented to user) 
                    bool majorFlags;
                    // An empty difference list means the stored endpoint already agrees with the
                    // registry, so no command is queued.
                    List<string> diff = endpointRegistry.FindDifferences( out majorFlags);

                    if (diff.Count == 0)
                    {
                        return true;
                    }

                    command = new ReconcileCommand(ReconcileCommand.Type.Update, endpointRegistry, SourcePolicy.Ip);
                    command.Differences = diff;
                    command.MajorUpdate = majorFlags;
                    m_updateCommands.Add(command);

                    // List.Contains matches whole entries, so this needs an entry equal to "soap",
                    // not one that merely contains it. For example, diff ["soap"] with majorFlags
                    // false still requires a user decision.
                    command.UserDecisionsRequired = majorFlags || diff.Contains("soap");

                    return true;
                }

                // For an unattached endpoint, it looks for a cascade partner that is already
                // attached: CascadedTo first, then the first attached entry of CascadedFrom in
                // list order.
                EndpointRegistry anotherEpValue = null;

                // Cascading endpoint on the same service/endpoint implies that the service should be created with both endpoints!
                if (endpointRegistry.CascadedTo != null && ((EndpointRegistry)endpointRegistry.CascadedTo).IsAttached)
                {
                    anotherEpValue = (EndpointRegistry)endpointRegistry.CascadedTo;
                }
                else if (endpointRegistry.CascadedFrom != null)
                {
                  foreach (EndpointRegistry ep in endpointRegistry.CascadedFrom)
                  {
                    if (ep.IsAttached)
                    {
                        anotherEpValue = ep;
                        break;
                    }
                  }
                }

                // With no attached partner, the endpoint becomes a plain Add that the user must
                // resolve. With a partner, it is added to the partner's parent service and needs
                // no decision.
                if (anotherEpValue == null)
                {
                    // We are adding a new endpoint
                    command = new ReconcileCommand(ReconcileCommand.Type.Add, endpointRegistry, SourcePolicy.Ip);
                    command.UserDecisionsRequired = true;
                }
                else
                {
                    // We are adding a new endpoint on existing service
                    command = new ReconcileCommand(ReconcileCommand.Type.AddToDeployedService, endpointRegistry, SourcePolicy.Ip);
                    command.ArgService = anotherEpValue.Parent;

                    command.UserDecisionsRequired = false;
                }

                // Both add variants go into m_addCommands, where Merge later runs FindMatchingApps
                // on them.
                m_addCommands.Add(command);
            }
            catch (Exception e)
            {
                OutputLog.PROCESS_EXCEPTION("Failed to merge endpoint: " + endpointRegistry.VerboseName, e);
                succeeded = false;
            }
            return succeeded;
        }


        //
        // Cross-host and crosss-application routing requires non-trivial processing
        // At the stage of its discovery some records were already changed in the database
        // Details: apps attached to two machines after discovery, 
        // apps attached to "artificial" host with already different machine name

        private bool processRoutingChange(EndpointRegistry ep, HostEntity newHost, HostEntity prevHost, ApplEntity appl)
        {
            // The previous host's addresses come first in the joined text, so the existing names
            // lead the log message.
            List<String> lAddresses = prevHost.Addresses.ConvertAll(a => a.Address);  //the existing host first to preserve the preexosting addres(names)
            lAddresses.AddRange(newHost.Addresses.ConvertAll(a => a.Address));

            String sAddr = String.Join(", ", lAddresses);

            // Relay that may include routing services or alien gateways with app tenants
            // Means that we NEED to delete this service: it is impossible to validate such case with this app/browser
            String sImplication = "";
            String sSuggestion = "";

            // When the new host already carries applications, joining the hosts would force them
            // to share hosting. Instead, the attached stored endpoint is deleted and false is
            // returned. Example: prevHost hosting "Y" and newHost hosting "X" gives "joint hosting
            // of: Y and X".
            if (newHost.Applications.Count > 0)
            {
              String sAllIncoming  = String.Join(", ", newHost.Applications.ConvertAll(a => a.Name));
              String sAllExisting  = String.Join(", ", prevHost.Applications.ConvertAll(a => a.Name));

              sImplication = " Joining hosts would enforce joint hosting of: " + sAllExisting + " and " + sAllIncoming;

              sSuggestion  = " Verify if you should delete the service \"" + ep.Parent.Name + "\" of the application: " + appl.Name;

              OutputLog.LOG("-- Endpoint deleted because of changed routing: " + ep.VerboseName, OutputLog.LOG_TYPE.ERROR);
              OutputLog.LOG("    >> " + sImplication, OutputLog.LOG_TYPE.ERROR);
              OutputLog.LOG("    >> " + sSuggestion, OutputLog.LOG_TYPE.ERROR);

              ep.DeleteAttachedEndpointDB();
              return false;
            }

            // Reached only when the new host has no applications. It logs the change and returns
            // true, so the caller goes on to join the two hosts.
            string sAddresses = ". Merged addresses: " + sAddr + " under host \"" + newHost.Name + "\". ";
            
            // The consumer names are added only when the stored endpoint has at least one
            // consumer.
            string sConsumedBy = (ep.AttachedEndpointDB.ConsumedBy.Count > 0) ? (" with consumer(s): " + String.Join(", ", ep.AttachedEndpointDB.ConsumedByApplications.ConvertAll(a => a.Name))) : String.Empty; 

            OutputLog.LOG("Routing changed: " + ep.NameInContext(appl, false) + sConsumedBy + sAddresses, OutputLog.LOG_TYPE.ERROR);

            return true;
        }

        /// <summary>
        /// Queues a Delete command for every stored endpoint missing from the registry, with its
        /// DeleteImplications as findings. By default presence means the same key; with
        /// useResolutionPath it means some registry endpoint with an equal ResolutionPath.
        /// </summary>
        private void findDeleted(bool useResolutionPath = false)
        {
            // NOTE: this could be done more elegantly with LINQ but we relay on 'ineffective' iterations
            List<EndpointRegistry> lEpRegistry = m_endpointsFromRegistry.Values.ToList();

            foreach (KeyValuePair<string, EndpointDB> aPair in m_dbEndpoints)
            {

                bool foundInRegistry;

                if (useResolutionPath)
                {
                    // In this mode, a stored endpoint whose id changed but whose path is unchanged
                    // counts as found and is not deleted.
                    foundInRegistry = lEpRegistry.Find(e => e.ResolutionPath.Equals(aPair.Value.ResolutionPath)) != null;
                }
                else
                {
                    foundInRegistry = m_endpointsFromRegistry.ContainsKey(aPair.Key);
                }

                if (!foundInRegistry)
                {
                    ReconcileCommand command = new ReconcileCommand(ReconcileCommand.Type.Delete, aPair.Value, SourcePolicy.Ip);
                    command.Findings = (aPair.Value).DeleteImplications;
                    m_deleteCommands.Add(command);
                    continue;
                }
            }
        }

        // If duplicated endpoints (Intermediary + IntermediaryGivenId) are already in the service registry (due to the conflated endpoitnt scanning), 
        //   they cannot be merged 
        // For now, workaround that will produce misleading messages -how the real problem is duplication of the endpoints, not how the service registry discovery adds duplicates
        // Instead of manual hacking of orphaned records, one has to select and delete each by "Delete service"
        public void AddEndpointsToDelete(List<EndpointDB> endpointsByIntermediary)
        {
          // Each listed endpoint is queued as given, without looking for an earlier delete command
          // for it. A finding about the duplicate id is placed ahead of its delete implications.
          foreach (EndpointDB e in endpointsByIntermediary)
          {
            ReconcileCommand command = new ReconcileCommand(ReconcileCommand.Type.Delete, e, SourcePolicy.Ip);
            List<string> listFindings = new List<string> { "This endpoint has duplicate(s) in the database (intermediary given Id): " + e.IntermediaryGivenId };
            listFindings.AddRange(e.DeleteImplications);
            command.Findings = listFindings;
            m_deleteCommands.Add(command);
          }
        }

        public static string dbQueryEndpoints()
        {
          // Returns SQL text that still contains the $SD placeholder in the DeployedApplication
          // join. Rows named 'direct_endpoint' are excluded, and results are ordered by
          // intermediaryGivenId.
          return @"SELECT " +
                      " Service.name AS 'serviceName', ServiceVersion.version AS 'serviceVersion',   Endpoint.id as 'id', Endpoint.intermediaryGivenName AS 'endpointName', DeployedService.targetNameSpace, DeployedService.definitionName" +
                      ", Application.name AS 'providingApplication', ApplicationVersion.version AS 'applicationVersion',     Endpoint.intermediaryGivenVersion AS 'endpointVersion'" +
                      ",   Endpoint.policyVersion AS 'policyVersion', Endpoint.intermediaryGivenId AS 'intermediaryGivenId', Endpoint.resolutionPath AS 'resolutionPath', Endpoint.enabled AS 'enabled', Endpoint.soap AS 'soap'" +
                      ",    Endpoint.urlWSDL AS 'urlWSDL', Endpoint.urlRegistryFolder AS 'urlRegistryFolder' " +
                      " FROM Application " +
                      " INNER JOIN ApplicationVersion ON ApplicationVersion.Application= Application.id " +
                      " INNER JOIN DeployedApplication ON DeployedApplication.ApplicationVersion = ApplicationVersion.id " +
                      " AND DeployedApplication.ServiceDomain = $SD" +
                     " INNER JOIN DeployedService ON DeployedService.deployedApplication = DeployedApplication.id " +
                      " INNER JOIN Endpoint ON Endpoint.deployedService = DeployedService.id " +
                    " INNER JOIN ServiceVersion ON ServiceVersion.id = DeployedService.serviceVersion " +
                    " INNER JOIN Service ON Service.id = ServiceVersion.service " +
                    " WHERE Endpoint.intermediaryGivenName != 'direct_endpoint' " +
                    " ORDER BY intermediaryGivenId";
        }

        //
        // I - Endpoints Processing
        // Execute one by one and the write results to the command log
        public void ExecutePendingCommands()
        {
            // After processing, only the commands whose Executed flag is set leave the pending
            // list; the others stay pending.
            SoaBrowserProxy.ProcessCommands(this);
            moveExecutedFromPendingList();
        }

        public void ExecuteSingleCommand(ReconcileCommand command)
        {
            // The command is made pending first, which removes it from its kind list, so that
            // moveExecutedFromPendingList can find it afterwards.
            if (!m_pendingCommands.Contains(command))
            {
                AddToPendingCommands(new List<ReconcileCommand> { command });
            }
            SoaBrowserProxy.ProcessSingleCommand(this, command);
            moveExecutedFromPendingList();
        }


        // Access to the command log for other components (with no access to the browser)
        public static bool WriteToCommandLog(String text)
        {
            // Appends the text followed by a timestamp to the shared path set by EnsureCommandLog.
            // It returns false after logging any write failure.
            try
            {
             using (StreamWriter sw = File.AppendText(c_commandsLog))
              { 
                    sw.WriteLine(text + " " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss, dddd"));
                    return true;
              }
            }
            catch (Exception e)
            {
                OutputLog.PROCESS_EXCEPTION("Failed to write to Command Log", e);
                return false;
            }
        }

        private void moveExecutedFromPendingList()
        {
            // Matches are collected first and removed after the loop, because removing from
            // m_pendingCommands while enumerating it would throw.
            List<ReconcileCommand> commandsToMove = new List<ReconcileCommand>();

            foreach (ReconcileCommand command in m_pendingCommands)
            {
                if (command.Executed)
                {
                    commandsToMove.Add(command);
                    // Commands enter the executed list before the log write, so they move there
                    // even if writing fails.
                    m_executedCommands.Add(command);
                }
            }

            if (commandsToMove.Count > 0)
            {
                try
                {
                    // Writes one "Executed" timestamp line, then one semicolon-delimited row per
                    // command under the header from EnsureCommandLog.
                    using (StreamWriter sw = File.AppendText(c_commandsLog))
                    {
                        sw.WriteLine("Executed " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss, dddd"));
                        foreach (var command in commandsToMove)
                        {
                            string line = command.ToDelimitedString(';');
                            sw.WriteLine(line);
                        }
                    }

                }
                catch (Exception e)
                {
                    OutputLog.PROCESS_EXCEPTION("Unable to write to Command Log", e);
                }

                // Removal happens whether or not the log write succeeded.
                foreach (var command in commandsToMove)
                {
                    m_pendingCommands.Remove(command);
                }

            }
        }

        /// <summary>
        /// Moves each command from the kind list it was filed in to the pending list. Add-type
        /// commands flagged IsMove are looked up in the update list instead of the add list.
        /// </summary>
        public void AddToPendingCommands(List<ReconcileCommand> commands)
        {
            List<ReconcileCommand> originalCommandsList = null;
            foreach (ReconcileCommand command in commands)
            {
                switch (command.CommandType)
                {
                    case ReconcileCommand.Type.Delete: originalCommandsList = m_deleteCommands; break;
                    case ReconcileCommand.Type.Update: originalCommandsList = m_updateCommands; break;
                    case ReconcileCommand.Type.NewUse: originalCommandsList = m_newUseCommands; break;
                    case ReconcileCommand.Type.DeleteUse: originalCommandsList = m_deletedUseCommands; break;
                    case ReconcileCommand.Type.Add:
                    case ReconcileCommand.Type.AddToNewService:
                    case ReconcileCommand.Type.AddToService:
                    case ReconcileCommand.Type.AddToDeployedService:
                        originalCommandsList = command.IsMove ? m_updateCommands : m_addCommands;
                        break;
                }

                if (originalCommandsList != null)
                {
                    // If the command is not found in the expected list, a warning box is shown,
                    // but the command is still added to the pending list.
                    if (!originalCommandsList.Remove(command))
                    {
                        MessageBox.Show("Pending commands list not updated!", "Internal Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                        

                    m_pendingCommands.Add(command);
                }
            }
        }
    }
}
