/*
 * Represents one pending change that brings the registry in line with the model for a single
 * endpoint: what kind of change it is, what it acts on, and the text that explains it. A command
 * starts with a broad type such as Delete, Update or Add. FindMatchingApps gathers findings and
 * weighted candidate applications from several sources: this domain's registry endpoints, other
 * domains' reconcilers, database endpoints with the same resolution path, and services with the
 * same name. That search can itself turn a plain Add into AddToDeployedService. FinalizeAddCommand
 * narrows Add or Update to one of the specific add types and sets the operands, and
 * UndoFinalizeAdd reverts a finalized Add. Rationale, GetParametersDisplay, PopulateDataGridRow
 * and ToDelimitedString turn the command's state into text and grid cells for the user.
 */
namespace SelroRel {

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;

    // This is a class describing what and how needs to be done in the Registry to keep it consistent with the TalbeTo Model
    // And with particular endpoint domain, too

    public class ReconcileCommand : IComparable {
        /// <summary>
        /// Command kinds. Only Delete through AddToDeployedService have display names in
        /// c_commandNames, so CommandName, NameOfType and PopulateDataGridRow throw
        /// KeyNotFoundException for any other kind.
        /// </summary>
        public enum Type {
            Delete, Update, NewUse, DeleteUse, UpdateUseURL, Add, AddToNewService, AddToService, AddToDeployedService,
            AddApplication, AddApplicationVersion, DeployApplicationVersion,
            DeleteApplication, DeletepplicationVersion, DeleteDeployedApplication,
            DeleteService, DeleteServiceVersion, UpdateEntity};

        /// <summary>
        /// Display names used by CommandName, NameOfType and the grid's first cell, keyed by
        /// command type.
        /// </summary>
        private static Dictionary<Type, string> c_commandNames = new Dictionary<Type, String> {
                        {Type.Delete, "Delete" }, { Type.Update, "Update"},  { Type.NewUse, "New Runtime Use" },
                        {Type.DeleteUse, "Delete Runtime Use" },  { Type.UpdateUseURL, "DOCUMENT@TION" }, { Type.Add, "ADD"},
            {Type.AddToNewService, "Add To New Service" }, { Type.AddToService, "Add to Service (new version)" }, { Type.AddToDeployedService, "Add to Deployed Service" }
            };

        /// <summary>
        /// The three add types that FinalizeAddCommand can choose. IsMove tests membership in this
        /// array; IsSpecificAdd tests the same three values directly.
        /// </summary>
        public static Type[] SpecificAddCommands = { Type.AddToNewService, Type.AddToService, Type.AddToDeployedService};

        public SourcePolicy CommandSource { get => m_source; }

        private Type m_commandType;     // This is the type that may (and in case on SpecificAdd commands - will) change to another type...
        /// <summary>
        /// Set once in the constructor and never changed. IsMove, UndoFinalizeAdd and the Update
        /// guard in FinalizeAddCommand use it to know how the command started.
        /// </summary>
        private Type m_originalCommandType;
        private List<string> m_differences;     // (Updated) Fields that are different in the model and registry and that also need to be updated
        private List<string> m_findings;        // What has been found in the registry in additional to the attempted add command
        private bool m_majorUpdate;             // Type of differences that may be revalidated with ULRR when OK to do so
        /// <summary>
        /// Raised by setArgApplication for some NewUse commands and by lookupMatchingEndpoints3
        /// when it converts an Add. Callers can also set it through UserDecisionsRequired.
        /// </summary>
        private bool m_userDecisionsRequired;
        /// <summary>
        /// Only verifyNewUse reads this: when true, self-consumption warnings no longer make that
        /// check fail.
        /// </summary>
        private bool m_ignoreInconsistency;
        /// <summary>
        /// The endpoint being reconciled, fixed at construction. Nearly every method dereferences
        /// it.
        /// </summary>
        private EndpointEntity m_endpoint;
        private ApplEntity m_argApplication;    // Application operand for the command.  In add this one's redundant?
        private LinkEntity m_argLink;           // Link operand for the command. In Add redundant?  In Add (not documented) set when there's a hint in DefintionName!
        private ServiceEntity m_argService;     // Service operand for the command
        private string m_argServiceName = "";        // Service or App name operand for the command
        private string m_argServiceVersion = "";     // Service Version string operand for the command
        /// <summary>
        /// Where the command came from; defaults to User unless the constructor is given another
        /// value.
        /// </summary>
        private SourcePolicy m_source = SourcePolicy.User;
        private bool m_doNotExecute;            // flag to ignore (instead of delete) the command or not
        public bool Executed;
        /// <summary>
        /// Sorted cache behind AppCandidates, built by sortedCandidates. Once it is non-null,
        /// AppCandidates returns it as it is.
        /// </summary>
        private ApplEntity[] m_appCandidatesArray;
        /// <summary>
        /// Candidate application mapped to its hint lines joined with CRLF, filled by
        /// FindMatchingApps and exposed as Hints.
        /// </summary>
        private Dictionary<ApplEntity, string> m_appCandidates = new Dictionary<ApplEntity, string>();
        /// <summary>
        /// Summed match weight per candidate. addFindings creates an entry here whenever it creates
        /// one in the hints dictionary, so sortedCandidates finds a weight for every candidate key.
        /// </summary>
        private Dictionary<ApplEntity, int> m_findingWeights = new Dictionary<ApplEntity, int>();
        /// <summary>
        /// When non-empty, CommandName gets "++", the grid name cell gets "+@@" and a tooltip, and
        /// Rationale gets an extra line.
        /// </summary>
        private string m_sourceURL = "";
        public string LastError = "";
        public EndpointEntity Endpoint => m_endpoint;
        /// <summary>
        /// True when a command that began as Update has been finalized into one of the specific add
        /// types.
        /// </summary>
        public bool IsMove => m_originalCommandType == Type.Update && SpecificAddCommands.Contains(m_commandType); // Typically
        public bool UserDecisionsRequired { get { return m_userDecisionsRequired; } set { m_userDecisionsRequired = value; } }
        public bool IgnoreInconsistency { get { return m_ignoreInconsistency; } set { m_ignoreInconsistency = value; } }
        public Type CommandType => m_commandType;
        /// <summary>
        /// Example: an Update command with a source URL shows "Update++".
        /// </summary>
        public string CommandName => c_commandNames[m_commandType]  + (m_sourceURL.Length > 0 ? "++" : "" );
        public static bool IsAdd(Type aCommandType) => aCommandType == Type.Add || IsSpecificAdd(aCommandType);
        /// <summary>
        /// Returns the cached sorted array if there is one; otherwise sorts now, and the result is
        /// cached only when there is at least one candidate.
        /// </summary>
        public ApplEntity[] AppCandidates { get { return (m_appCandidatesArray != null ? m_appCandidatesArray : sortedCandidates()); } }
        public Dictionary<ApplEntity, string> Hints => m_appCandidates;
        /// <summary>
        /// The setter goes through setArgApplication, which may set UserDecisionsRequired.
        /// </summary>
        public ApplEntity ArgApplication { get { return m_argApplication; } set { setArgApplication(value); } }
        /// <summary>
        /// The setter also replaces ArgApplication with the link's consumer, without the checks in
        /// setArgApplication.
        /// </summary>
        public LinkEntity ArgLink { get { return m_argLink; } set { setArgLink(value); } }
        public ServiceEntity ArgService { get { return m_argService; } set { m_argService = value; } }
        public string ArgServiceName { get { return m_argServiceName; } set { m_argServiceName = value; } }
        public string ArgServiceVersion { get { return m_argServiceVersion; } set { m_argServiceVersion = value; } }
        public List<string> Differences { get { return m_differences; } set { m_differences = value; } }
        public bool MajorUpdate { get { return m_majorUpdate; } set { m_majorUpdate = value; } }
        public List<string> Findings { get { return m_findings; }  set { m_findings = value; } }

        public bool DoNotExecute { get { return m_doNotExecute; } set { m_doNotExecute = value; } }
        public string InfoURL => m_sourceURL;

        /// <summary>
        /// The current type and the original type start out equal; only the current type changes
        /// later.
        /// </summary>
        public ReconcileCommand(Type type, EndpointEntity endpoint, SourcePolicy source) {
            m_commandType = type; m_originalCommandType = type; m_endpoint = endpoint;
            m_source = source;
        }


        /// <summary>
        /// Throws for types that have no entry in c_commandNames.
        /// </summary>
        public static string NameOfType(Type aCommandType) => c_commandNames[aCommandType];

        public static bool IsSpecificAdd(Type aCommandType) {
            return (aCommandType == Type.AddToDeployedService || aCommandType  == Type.AddToNewService || aCommandType == Type.AddToService);
        }

        /// <summary>
        /// Sort comparison for registry endpoints. Unattached endpoints come first, ordered by
        /// IntermediaryGivenName. Attached endpoints follow, ordered by the display name two levels
        /// above the attached endpoint's parent, then by the parent's name. Example: x unattached
        /// and y attached gives -1, so x sorts first.
        /// </summary>
        public static int SortRegEndpoints(EndpointRegistry x, EndpointRegistry y) {
            // Returns zero at once when both references are the same object.
            if (x == y) return 0;
            if (x.IsAttached && !y.IsAttached) return 1;
            if (!x.IsAttached && y.IsAttached) return -1;
            if (!x.IsAttached && !y.IsAttached) {
                return x.IntermediaryGivenName.CompareTo(y.IntermediaryGivenName);
            }
            int result = x.AttachedEndpointDB.Parent.Parent.DisplayName.CompareTo(y.AttachedEndpointDB.Parent.Parent.DisplayName);
            if (result != 0) return result;
            return x.AttachedEndpointDB.Parent.Name.CompareTo(y.AttachedEndpointDB.Parent.Name);
        }

        /// <summary>
        /// Short parameter text for list display; shortDisp chooses Name over VerboseName. Delete,
        /// Update, Add and the unlisted types give an empty string. Other types read their operands
        /// directly, for example DeleteUse needs both m_argLink and m_argApplication, and
        /// AddToService needs m_argService.
        /// </summary>
        public string GetParametersDisplay(bool shortDisp = true) {
            String result = "";
            String appDis = "";
            switch (m_commandType) {
                case Type.Delete:
                case Type.Update:
                case Type.Add:
                    return result;
                case Type.DeleteUse:
                    appDis = shortDisp ? m_argApplication.Name : m_argApplication.VerboseName;
                    // The source list is appended only when the link has a source policy other
                    // than None.
                    result = (m_argLink.RelationSourcePolicy != SourcePolicy.None ? " Source: " + m_argLink.SourcesString : "");
                    return appDis + result;
                case Type.NewUse:
                    if (shortDisp) return m_argApplication.Name;
                    else return m_argApplication.VerboseName;
                case Type.AddToNewService:
                    appDis = shortDisp ? m_argApplication.Name : m_argApplication.VerboseName;
                    // Example: application "App1", name "Orders" and version "2" give "App1, New
                    // Service 'Orders' Version: 2".
                    return appDis + ", New Service '" + m_argServiceName + "' Version: " + m_argServiceVersion;
                case Type.AddToService:
                    appDis = shortDisp ? m_argApplication.Name : m_argApplication.VerboseName;
                    // The service name comes from the existing service; m_argServiceName was
                    // cleared when the command was finalized.
                    return appDis + ", New Version '" + m_argServiceVersion + "' of '" + m_argService.Name + "'";
                case Type.AddToDeployedService:
                    return m_argService.VerboseName;
                case Type.UpdateUseURL:
                    // For this type the URL itself is the parameter. That is why
                    // PopulateDataGridRow adds no "+@@" marker for it.
                    return m_sourceURL;
                default:
                    return result;                              
            }
        }

        public void SetSourceURL(string aPath) {
            m_sourceURL = aPath;
        }

        /// <summary>
        /// Narrows an Add or Update into a specific add type and sets the operands for that type.
        /// Any failure is logged and reported as false, not thrown. The type is assigned before the
        /// realm checks, so a failed check leaves m_commandType at newType; only the
        /// Update-to-AddToDeployedService case restores the original. Types not listed in the
        /// switch fall through and return true with the operands unchanged.
        /// </summary>
        public bool FinalizeAddCommand(Type newType, ApplEntity appl, ServiceEntity srv, string srvName, string srvVersion) {
            try {
                // Only Add or Update can be finalized. To finalize a command again,
                // UndoFinalizeAdd must first restore Add.
                if (m_commandType != Type.Add && m_commandType != Type.Update) {
                    throw new Exception("Changing Reconcile Command Type from '" + m_commandType.ToString() + "' to '" + newType.ToString() + "' is ambiguous");
                }
                m_commandType = newType;
                switch (newType) {
                    // Broad or use types are not valid targets. The error message is built after
                    // the assignment above, so it shows newType twice.
                    case Type.NewUse:
                    case Type.DeleteUse:
                    case Type.Delete:
                    case Type.Update:
                    case Type.Add:
                        throw new Exception("Changing Reconcile Command Type from '" + m_commandType.ToString() + "' to '" + newType.ToString() + "' is ambiguous");
                    case Type.AddToNewService:
                        // A new service needs a deployed application. No existing service operand
                        // is kept; the name and version come from the arguments.
                        if (appl.EntityRealm != Realm.Deployment) {
                            throw new Exception("Wrong realm for 'AddToNewService', svc: " + srv.EntityRealm.ToString() + " appl: " + appl.EntityRealm.ToString());
                        }
                        m_argService = null; m_argApplication = appl;
                        m_argServiceName = srvName; m_argServiceVersion = srvVersion;
                        break;
                    case Type.AddToService:
                        // A new version needs an outline service and a deployed application. The
                        // name is cleared because the existing service supplies it.
                        if (srv.EntityRealm != Realm.Outline || appl.EntityRealm != Realm.Deployment) {
                            throw new Exception("Wrong realm for 'AddToService', svc: " + srv.EntityRealm.ToString() + " appl: " + appl.EntityRealm.ToString());
                        }
                        m_argService = srv; m_argApplication = appl; m_argServiceName = "";
                        m_argServiceVersion = srvVersion;
                        break;
                    case Type.AddToDeployedService:
                        // The deployed service must be in the deployment realm and in the
                        // endpoint's own service domain.
                        if (srv.EntityRealm != Realm.Deployment || srv.ServiceDomain != m_endpoint.ServiceDomain) {
                            throw new Exception("Wrong service realm for 'AddToDeployedService'" + srv.EntityRealm.ToString());
                        }
                        // An Update may not become AddToDeployedService. The type is put back
                        // before throwing, so the command stays an Update.
                        if (m_originalCommandType == Type.Update) {
                            m_commandType = m_originalCommandType;
                            throw new Exception("Cannot change 'Update' to 'Add to Deployed Service'!");
                        }
                        // Only the deployed service is kept as an operand; the application and
                        // name operands are cleared.
                        m_argService = srv; m_argApplication = null;
                        m_argServiceName = ""; m_argServiceVersion = "";
                        break;
                }
                return true;
            } catch (Exception e) {
                OutputLog.PROCESS_EXCEPTION_NOTIFY("Finalize Add Command", e);
                return false;
            }
        }

        private void setArgLink(LinkEntity link) {
            // The link's consumer becomes the application operand, so setting ArgLink overwrites
            // an earlier ArgApplication.
            m_argApplication = link.Consumer;
            m_argLink = link;
        }

        private void setArgApplication(ApplEntity application) {
            // For a NewUse with a deployed application whose host runs more than one application,
            // the command is flagged for user decision. The flag is never cleared here.
            if (m_commandType == Type.NewUse && application.EntityRealm == Realm.Deployment && Endpoint != null) {
                if (application.Host != null && application.Host.Applications.Count > 1) {
                    m_userDecisionsRequired = true;
                }
            }
            m_argApplication = application;
        }

        /// <summary>
        /// Reverts FinalizeAddCommand for commands that began as Add: the type goes back to Add and
        /// all four operands are cleared. It throws when the current type is Update, Delete or Add.
        /// A finalized command that began as Update is left unchanged.
        /// </summary>
        public void UndoFinalizeAdd() {
            if (m_commandType == Type.Update || m_commandType == Type.Delete || m_commandType == Type.Add) {
                throw new Exception("Internal error! Trying to undo Reconcile Command Type '" + m_commandType.ToString() + "'!");
            }
            if (m_originalCommandType == Type.Add) {
                m_commandType = m_originalCommandType;
                m_argService = null; m_argApplication = null; m_argServiceName = ""; m_argServiceVersion = "";
            }
        }

        /// <summary>
        /// Always reports the update as consistent, with empty findings.
        /// </summary>
        public bool IsUpdateConsistent(out string findings) {
            findings = "";
            return true;
        }
        // This is a function to check prospective add to application or to deploy service to application
        public bool CanAddToApplication(Type cmdType, ApplEntity appl) {
            // Checks run in order and any failure returns false: deployment realm, same service
            // domain, matching host address when the application has one, and a non-empty chosen
            // service name.
            if (appl.EntityRealm != Realm.Deployment) {
                return false;
            }
            if (appl.ServiceDomain != m_endpoint.ServiceDomain) {  // I assume endpoint is of the same domain that Reconciler's
                return false;
            }
            // An application with an empty HostAddress skips the host check.
            if (appl.HostAddress.Length > 0 && (  !appl.HostAddress.Equals(m_endpoint.ProtectedEndpointHost) )) {
                // Deployed Application Host Address needs to match.
                return false;
            }
            String serviceName = m_endpoint.ChosenServiceName;     
            if (serviceName.Length == 0) {
                return false;
            }
            // Example: chosen name "Orders" and appl already deploys "Orders". AddToNewService
            // returns false here, while AddToService returns true below. Any other cmdType returns
            // false.
            if (cmdType == Type.AddToNewService) {
                foreach (ServiceEntity s in appl.DeployedServices) {
                    if (s.Name.Equals(serviceName)) {
                        return false;               // service name is used for another service
                    }
                }
                return true;
            } else if (cmdType == Type.AddToService) {
                bool nameMatch = false;                  // verify it is versioning an existing service
                foreach (ServiceEntity s in appl.DeployedServices) {
                    if (s.Name.Equals(serviceName)) {
                        nameMatch = true;
                        break;
                    }
                }
                return nameMatch;
            }
            return false;
         }

        public bool CanAddToService(Type cmdType, ServiceEntity deployedService) {
            // Requires a deployed service. When the service has a protected endpoint, it must
            // equal the endpoint's exactly.
            if (deployedService.EntityRealm != Realm.Deployment) {
                return false; // we need a deployed host
            }
            if (deployedService.ProtectedEndpoint.Length > 0 && (
                        ( ! deployedService.ProtectedEndpoint.Equals(m_endpoint.ProtectedEndpoint))
                        )) {
                // Service Host and Protocol needs to match.
                return false;
            }
            String serviceName = m_endpoint.ChosenServiceName;              
            if (serviceName.Length == 0) {
                return false;
            }
            // Only AddToDeployedService can succeed, and only when the name equals the endpoint's
            // chosen service name and the domains match.
            if (cmdType == Type.AddToDeployedService) {
                if (!deployedService.Name.Equals(serviceName))  return false;
                if (deployedService.ServiceDomain != m_endpoint.ServiceDomain)  return false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Commands sort by their endpoints. A null argument sorts before this command. An argument
        /// of another type reaches the endpoint comparison as null, because "as" gives null.
        /// </summary>
        public int CompareTo(object? obj) {
            if (obj == null) return 1;
            ReconcileCommand? op = obj as ReconcileCommand;
            return m_endpoint.CompareTo(op.Endpoint);
        }

        /// <summary>
        /// Chooses the explanation text by current type; DeleteUse, UpdateUseURL and the unlisted
        /// types get an empty body. The source URL line is added for every type.
        /// </summary>
        public string Rationale() {
            string rationale = "";
            switch (m_commandType) {

                case Type.Delete:
                    rationale = RationaleForDelete();
                    break;
                case Type.Update:
                    rationale = RationaleForUpdate();
                    break;
                case Type.NewUse:
                    rationale = RationaleForNewUse();
                    break;
                case Type.Add:
                case Type.AddToNewService:
                case Type.AddToService:
                case Type.AddToDeployedService:
                    rationale = RationaleForAdd();
                    break;
                default:
                    break;
            }
            if (m_sourceURL.Length > 0) {
                rationale += "\r\nSourceURL to be set to: " + m_sourceURL;
            }
            return rationale;
        }

        public string RationaleForNewUse() {
            return "";
        }

        public string RationaleForUpdate(bool saving = false) {
            // Lists the differing fields separated by commas. When saving is true the header
            // sentence is left out.
            if (m_differences == null || m_differences.Count == 0)
                return "No need for update";
            string rationale = saving ? "" : "Virtualized service (endpoint id = " + m_endpoint.IntermediaryGivenId
                 + ") in the Registry differs from TalbeTo db. The following fields are different: "
                + "\r\n";
            rationale += m_differences[0];
            // A single difference returns here, with no closing period and no service-name
            // section. Example: ["serviceName"] alone gives only the header and "serviceName".
            if (m_differences.Count == 1) {
                return rationale;
            }
            // Example: ["description", "serviceName"] gives "description, serviceName." followed
            // by the service-name section below.
            for (int i = 1; i < m_differences.Count; i++)
                rationale = rationale + ", " + m_differences[i];
            rationale += ".";
            if (m_differences.Contains("serviceName")) {
                // The endpoint is cast to EndpointRegistry here, so an Update with "serviceName"
                // among its differences needs a registry endpoint.
                if (((EndpointRegistry)m_endpoint).IsServiceNameReliable()) {
                    String serviceInfo = m_endpoint.ServiceName;
                    // SOAP endpoints also show the name read from the WSDL.
                    if (m_endpoint.IsSoap) {
                        serviceInfo += "' (WSDL name='" + m_endpoint.ServiceNameFromWSDL + "')";
                    }
                    rationale += "\r\n\r\n>>> SERVICE NAME CHANGE: The service has changed to: '" + serviceInfo + "!\r\n";
                } else {
                    // When the new name is not reliable, the text warns that the change will not
                    // be applied instead of announcing it.
                    rationale += "\r\n\r\n>>> WARNING: unreliable service name change to: '" + Endpoint.ServiceName + "' WILL NOT be enforced!\r\n";
                }
                // The endpoint's own reasoning about the name is added whenever it is non-empty.
                if (m_endpoint.ServiceNameRationale.Length > 0) {
                    rationale += "(Service Name Rationale: " + m_endpoint.ServiceNameRationale;
                }
            }
            return rationale;
        }

        public string RationaleForAdd() {
            // Findings are joined with a comma and a line break. A single finding is returned
            // alone, without a period or the SOAP note.
            if (m_findings == null || m_findings.Count == 0)
                return "";
            string rationale = "";
            rationale += m_findings[0];
            if (m_findings.Count == 1) {
                return rationale;
            }
            for (int i = 1; i < m_findings.Count; i++)
                rationale = rationale + ",\r\n" + m_findings[i];
            rationale += ".";
            // The SOAP note about a non-unique WSDL name is added only when there are at least two
            // findings.
            if (m_endpoint.IsSoap && m_endpoint.ServiceNameRationale.Length > 0) {
                rationale += "\r\n>>> The service name was not uniquely imported from WSDL!\r\n   " + m_endpoint.ServiceNameRationale;
            }
            return rationale;
        }

        public string RationaleForDelete() {
            string rationale = "";
            // Findings come first, then the consuming applications listed in the endpoint's
            // DeleteImplications.
            if (m_findings != null && m_findings.Count > 0) {
                rationale += m_findings[0];
                for (int i = 1; i < m_findings.Count; i++)
                    rationale = rationale + ",\r\n" + m_findings[i];
            }
            if (m_endpoint.DeleteImplications == null || m_endpoint.DeleteImplications.Count == 0)
                return rationale;
            rationale += "\r\nThe following consuming applications use the endpoint:\r\n";
            rationale += m_endpoint.DeleteImplications[0];
            // A single implication ends without a period; two or more get a closing period.
            if (m_endpoint.DeleteImplications.Count == 1) {
                return rationale;
            }
            for (int i = 1; i < m_endpoint.DeleteImplications.Count; i++)
                rationale = rationale + ",\r\n" + m_endpoint.DeleteImplications[i];
            rationale += ".";
            return rationale;
        }



        public bool Verify() {
            // Every branch returns true, so this method never rejects a command of any type.
            switch (m_commandType) {
                case Type.NewUse:
                    return true;
                case Type.Delete:
                    return true;  // Leave it to the user to decide
                case Type.Update:
                    return true;  // Leave it to the user to decide
                case Type.Add:
                    return true;  // Leave it to the user to decide
                case Type.AddToNewService:
                case Type.AddToService:
                case Type.AddToDeployedService:
                    return true;
                default:
                    return true; // other commands will be ignored...
            }


        }

        /// <summary>
        /// Checks a NewUse command's operands. It needs ArgApplication with an OriginAppl, and the
        /// endpoint's parent with an OriginService. LastError is reset first and gathers every
        /// problem found.
        /// </summary>
        private bool verifyNewUse() {
            LastError = "";
            ApplEntity runtimeAppl = ArgApplication;
            ApplEntity designTimeAppl = runtimeAppl.OriginAppl;
            ServiceEntity originService = m_endpoint.Parent.OriginService;

            int endpointId = m_endpoint.IdDB;
            int applId = runtimeAppl.IdDB;
            int origApplId = designTimeAppl.IdDB;
            int originServiceId = originService.IdDB;

            // Any negative database id is a hard failure. The method returns false here even when
            // m_ignoreInconsistency is set.
            if (endpointId < 0)
                LastError += "Soabrowser database id missing for the Endpoint. ";
            if (applId < 0)
                LastError += "Soabrowser database id missing for the Deployed Application. ";
            if (origApplId < 0)
                LastError += "Soabrowser database id missing for the Application Version. ";
            if (originServiceId < 0)
                LastError += "Soabrowser database id missing for the Service Version. ";
            if (LastError.Length > 0)    // SEVERE Integrity violation
                return false;
            // A runtime self-use is when the consumer is the application two levels above the
            // endpoint. A design-time self-use is when the origin application owns the origin
            // service.
            if (runtimeAppl == m_endpoint.Parent.Parent) {
                LastError += "Suspecious Runtime use: application consumes itself: " + runtimeAppl.VerboseName + " ";
            }
            if (designTimeAppl == originService.Parent) {
                LastError += "Suspecious Design-time use: application consumes itself: " + designTimeAppl.VerboseName + " ";
            }
            if (LastError.Length == 0) {
                return true;
            }
            // Self-use warnings block the command only while inconsistencies are not being
            // ignored. LastError keeps the text either way.
            if (m_ignoreInconsistency) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Orders candidates by total weight, highest first. Array.Sort sorts the weights ascending
        /// and moves the keys array in step, then the result is reversed. Example: A=100, B=500,
        /// C=80 gives B, A, C. The order of equal weights is not fixed because Array.Sort is
        /// unstable.
        /// </summary>
        private ApplEntity[] sortedCandidates() {
            // With no candidates an empty array is returned and nothing is cached, so later calls
            // sort again.
            if (m_appCandidates.Count == 0) {
                return Array.Empty<ApplEntity>();
            }
            m_appCandidatesArray = m_appCandidates.Keys.ToArray();
            int[] weights = new int[m_appCandidatesArray.Length];
            for (int i = 0; i < m_appCandidatesArray.Length; i++)
                weights[i] = m_findingWeights[m_appCandidatesArray[i]];
            Array.Sort(weights, m_appCandidatesArray);
            m_appCandidatesArray = Enumerable.Reverse(m_appCandidatesArray).ToArray();
            return m_appCandidatesArray;
        }

        // Finds out matchig applications from in-registry, out-registry and model
        public void FindMatchingApps(RegistryReconciler myReconciler) {
            // Resets findings and weights, then collects hints per application from endpoint
            // matches and then from same-named services. The hints are copied into
            // m_appCandidates, which is not cleared first, so Dictionary.Add throws if an
            // application already present from an earlier call shows up again.
            m_findings = new List<string>();

            Dictionary<ApplEntity, List<string>> hintsDict = new Dictionary<ApplEntity, List<string>>();
            m_findingWeights = new Dictionary<ApplEntity, int>();
            lookupMatchingEndpoints(myReconciler, hintsDict);
            lookupMatchingServices(hintsDict);
            foreach (var x in hintsDict) {
                m_appCandidates.Add(x.Key, String.Join("\r\n", x.Value));
            }
        }

        /// <summary>
        /// Prefix for findings about services that share the endpoint's chosen name.
        /// </summary>
        private const string c_sameSrvName = ">>Service with the same name: ";


        /// <summary>
        /// Adds findings to an application's hint list and its weight to its score. The first time
        /// an application is seen, it gets an entry in both dictionaries with weight 0.
        /// </summary>
        private void addFindings(Dictionary<ApplEntity, List<string>> hintsDict, ApplEntity appl, List<string> findings, int weight) {
            List<string> applFindings;
            if (!hintsDict.TryGetValue(appl, out applFindings)) {
                applFindings = new List<string>();
                hintsDict.Add(appl, applFindings);
                m_findingWeights.Add(appl, 0);
            }
            applFindings.AddRange(findings);
            m_findingWeights[appl] += weight;
        }

        private void lookupMatchingServices(Dictionary<ApplEntity, List<string>> hintsDict) {
            // The endpoint is cast to EndpointRegistry here. If the chosen name is blank, no
            // service lookup is done.
            if (!String.IsNullOrWhiteSpace(((EndpointRegistry)Endpoint).ChosenServiceName)) {
                bool flag = true;
                foreach (ServiceEntity s in SoaBrowser.AllServices) {
                    if (s.Name.Equals(m_endpoint.ChosenServiceName)) {
                        // The group header is written once, before the first matching service.
                        if (flag) {
                            flag = false;
                            m_findings.Add("\r\n>>>>Services with the name: " + m_endpoint.ChosenServiceName);
                        }
                        string findingText = c_sameSrvName + s.VerboseName;
                        // For SOAP endpoints, this counts the service's deployed services whose
                        // target namespace equals the endpoint's. Example: 2 matches adds "(with 2
                        // deployed services with the same target namespace)".
                        if (m_endpoint.IsSoap) {
                            int targetDSCount = s.DeployedServices.FindAll(delegate (ServiceEntity dd) {
                                return string.Equals(dd.TargetNamespace, m_endpoint.TargetNamespace);
                            }).Count;
                            if (targetDSCount > 0) {
                                findingText += " (with " + targetDSCount.ToString() + " deployed services with the same target namespace)";
                            }
                        }
                        m_findings.Add(findingText);
                        // Each same-named service adds 100 to the application that owns it; an
                        // application owning two such services gets 200.
                        addFindings(hintsDict, s.Parent, new List<string> { findingText }, 100);
                    }
                }
            }
        }

        private void lookupMatchingEndpoints(RegistryReconciler myReconciler, Dictionary<ApplEntity, List<string>> hintsDict) {

            // Three sources are searched in order: this domain's registry, each other domain's
            // reconciler, then the database. Each group gets a header only when it found
            // something.
            List<string> matches = lookupMatchingEndpoints1(myReconciler, hintsDict);
            if (matches.Count > 0) {
                m_findings.Add(">>>>This service domain (" + myReconciler.ServiceDomainName + "):");
                m_findings.AddRange(matches);
            }

            foreach (ServiceDomainEntity sd in SoaBrowser.AllServiceDomains) {
                RegistryReconciler otherReconciler = sd.Reconciler;
                // The current domain is skipped here because lookupMatchingEndpoints1 has already
                // covered it.
                if (otherReconciler == myReconciler) {
                    continue;
                }

                List<string> matches2 = lookupMatchingEndpoints2(otherReconciler, hintsDict);
                if (matches2.Count > 0) {
                    m_findings.Add("\r\n>>>>Other service domain (" + otherReconciler.ServiceDomainName + "):");
                    m_findings.AddRange(matches2);
                }
            }
            List<string> matches3 = lookupMatchingEndpoints3(hintsDict);
            if (matches3.Count > 0) {
                m_findings.Add("\r\n>>>>Found in the database: ");
                m_findings.AddRange(matches3);
            }
        }
        // search in the registry read in the beginning
        private List<string> lookupMatchingEndpoints1(RegistryReconciler myReconciler, Dictionary<ApplEntity, List<string>> hintsDict) {
            // Compares the endpoint with every other endpoint in this domain's registry. Only the
            // strongest match per endpoint counts: full protected endpoint 500, host and port 200,
            // host alone 150, location without host 10. Example: same host and port but a
            // different path scores 200.
            List<string> theseMatches = new List<string>();
            string cEndPoint = m_endpoint.ProtectedEndpointHost;
            string cHost = m_endpoint.HostReference;
            String cEndPtButIface = m_endpoint.ProtectedEndpointButHost;
            // When the host reference is an intermediary host address, the two host-based tiers
            // are skipped and only exact or location matches remain.
            bool uniqueHostAddress = IntermediaryEntity.IsIntermediaryHostAddress(m_endpoint.ServiceDomain, 
                m_endpoint.HostReference);

            foreach (EndpointRegistry ep in myReconciler.RegistryEndpoints) {
                if (ep == m_endpoint) continue;
                List<string> findings = new List<string>();
                int weight = 0;
                if (m_endpoint.ProtectedEndpoint.Equals(ep.ProtectedEndpoint)) {
                    string epParent = ep.Parent != null ? ep.Parent.VerboseName : "";
                    findings.Add("  >>Protected endpoint " + m_endpoint.ProtectedEndpoint + " the same as in '"
                            + ep.IntermediaryGivenName + "' (" + ep.IntermediaryGivenId + ") -- " + epParent);
                    weight += 500;
                } else if (!uniqueHostAddress && cEndPoint.Equals(ep.ProtectedEndpointHost)) {
                    string epParent = ep.Parent != null ? ep.Parent.VerboseName : "";
                    findings.Add("  >>Host address and the port: " + cEndPoint + " are the same as in '"
                            + ep.IntermediaryGivenName + "' (" + ep.IntermediaryGivenId + ") -- " + epParent);
                    weight += 200;
                } else if (!uniqueHostAddress && cHost.Equals(ep.HostReference)) {
                    string epParent = ep.Parent != null ? ep.Parent.VerboseName : "";
                    findings.Add("  >>Host address: " + m_endpoint.HostReference + " is the same as in '"
                            + ep.IntermediaryGivenName + "' (" + ep.IntermediaryGivenId + ") -- " + epParent);
                    weight += 150;
                } else if (!String.IsNullOrWhiteSpace(cEndPtButIface) && cEndPtButIface.Equals(ep.ProtectedEndpointButHost)) {
                    string epParent = ep.Parent != null ? ep.Parent.VerboseName : "";
                    findings.Add("  >>Service location: " + cEndPtButIface + " is the same as in '"
                            + ep.IntermediaryGivenName + "' (" + ep.IntermediaryGivenId + ") -- " + epParent);
                    weight += 10;
                }
                theseMatches.AddRange(findings);
                // Match text is always listed, but weight goes only to attached endpoints,
                // credited to the application that owns their parent.
                if (weight > 0 && ep.IsAttached) {
                    addFindings(hintsDict, ep.Parent.Application, findings, weight);
                }
            }
            return theseMatches;
        }
        // search endpoints in other registries read in the beginning
        private List<string> lookupMatchingEndpoints2(RegistryReconciler otherReconciler, Dictionary<ApplEntity, List<string>> hintsDict) {
            // Scores each endpoint of another domain by adding up its matches: resolution path
            // 200, given name 150, service name 50, location 150. The WSDL namespace and
            // definition name are listed but add no weight. Example: same path and same service
            // name gives 250.
            List<string> theseMatches = new List<string>();

            if (otherReconciler.RegistryEndpoints == null || otherReconciler.RegistryEndpoints.Count == 0) {
                return theseMatches;
            }
            foreach (EndpointRegistry rEndpoint2 in otherReconciler.RegistryEndpoints) {
                List<string> findings = new List<string>();
                int weight = 0;
                if (m_endpoint.ResolutionPath.Equals(rEndpoint2.ResolutionPath)) {
                    findings.Add("Resolution Path"); weight += 200;
                }
                if (m_endpoint.IntermediaryGivenName.Equals(rEndpoint2.IntermediaryGivenName)) {
                    findings.Add("Intermediary given Name"); weight += 150;
                }

                if (m_endpoint.ServiceName.Equals(rEndpoint2.ServiceName)) {
                    findings.Add("Service Name");
                    weight += 50;
                }
                if (m_endpoint.ProtectedEndpointButHost.Equals(rEndpoint2.ProtectedEndpointButHost)) 
                    { findings.Add("Service location in the Protected Endpoint");  weight += 150; }
                if (m_endpoint.TargetNamespace.Length > 0 && m_endpoint.TargetNamespace.Equals(rEndpoint2.TargetNamespace)) {
                    findings.Add("WSDL Target Namespace");
                }
                if (m_endpoint.DefinitionName.Length > 0 && m_endpoint.DefinitionName.Equals(rEndpoint2.DefinitionName)) {
                    findings.Add("WSDL Definition Name");
                }
                if (findings.Count > 0) {
                    string finding = "  >>Found Endpoint '" + rEndpoint2.IntermediaryGivenName + "' (" + rEndpoint2.IntermediaryGivenId
                                + ") with the same properties: " + String.Join(", ", findings);
                    // Only attached endpoints credit an application, and the hint text then begins
                    // with that endpoint's domain name.
                    if (rEndpoint2.IsAttached) {
                        addFindings(hintsDict, rEndpoint2.Parent.Application, new List<string> { rEndpoint2.ServiceDomain.Name + finding}, weight);
                    }
                    theseMatches.Add(finding);
                }
            }
            return theseMatches;
        }
        // search in the database
        private List<string> lookupMatchingEndpoints3(Dictionary<ApplEntity, List<string>> hintsDict) {
            // Looks at database endpoints with the same resolution path. A conversion to
            // AddToDeployedService is considered only for Add commands whose protected host is not
            // an intermediary host address.
            List<string> findings = new List<string>();
            List<EndpointEntity> dbmatches = SoaBrowser.EndpointsWithResolutionPath(m_endpoint.ResolutionPath);
            if (dbmatches.Count == 0) {
                return findings;
            }
            HashSet<ServiceDomainEntity> res = new HashSet<ServiceDomainEntity>();
            bool needNewDeploy = (m_commandType == Type.Add
                    && !IntermediaryEntity.IsIntermediaryHostAddress(m_endpoint.ServiceDomain, m_endpoint.ProtectedEndpointHost));  
            bool ignoreEPurl = false;
            List<ApplEntity> appsWithService = new List<ApplEntity>();

            HashSet <ApplEntity> addedApps = new HashSet<ApplEntity>();

            foreach (EndpointEntity dbm in dbmatches) {
                ApplEntity application = dbm.Parent.Service.Application;
                // Each distinct owning application gets 80 once. AddRange copies the findings
                // gathered so far at that moment, not later ones.
                if (!addedApps.Contains(application)) {
                    addFindings(hintsDict, dbm.Parent.Service.Application, findings, 80);
                    addedApps.Add(application);
                }
                res.Add(dbm.ServiceDomain);
                // The same path in the same domain and intermediary is a duplicate. It is logged
                // as an error when both endpoints are enabled, otherwise as a warning, and it
                // stops the conversion.
                if (dbm.ServiceDomain == m_endpoint.ServiceDomain && dbm.Intermediary == m_endpoint.Intermediary) {
                    String message = "\u0061\u006d\u0065 resolution path in the same domain!: " + dbm.VerboseName;
                    findings.Add("  >>S" + message);
                    OutputLog.LOG_TYPE alertLevel = m_endpoint.IsEnabled && dbm.IsEnabled ? OutputLog.LOG_TYPE.ERROR : OutputLog.LOG_TYPE.WARNING;
                    OutputLog.LOG(m_endpoint.VerboseName + " has the s" + message, alertLevel);
                    needNewDeploy = false;
                    continue;
                }
                // For Add, a match in a different service version stops the conversion. Otherwise
                // the origin service's deployments in this domain decide what happens: none
                // records the deployed application, and exactly one in this domain adopts
                // dbm.Parent as the service operand.
                if (m_commandType == Type.Add) {
                    if (m_argService != null && m_argService.OriginService != dbm.Parent.OriginService) {
                        findings.Add("  >>The same resolution path found in different service versions: "
                                + m_argService.OriginService.VerboseName + " and " + dbm.Parent.OriginService.VerboseName);
                        needNewDeploy = false;
                    } else {
                        List<ServiceEntity> deployed = dbm.Parent.OriginService.DeployedServices.FindAll(delegate (ServiceEntity s) { return s.ServiceDomain == m_endpoint.ServiceDomain; });
                        if (deployed.Count == 0) {
                            appsWithService.Add(dbm.Parent.DeployedApplication);
                        } else if (deployed.Count == 1 && dbm.ServiceDomain == m_endpoint.ServiceDomain) {
                            m_argService = dbm.Parent;
                        }
                    }
                    // The same location apart from the host lets the conversion go ahead without
                    // asking the user.
                    if (needNewDeploy && m_endpoint.ProtectedEndpointButHost.Equals(dbm.ProtectedEndpointButHost)) {
                        ignoreEPurl = true;   // Convert the add to AddToDeployedSevice without any user decisions
                    }
                }
            }
            findings.Add("  >>The same resolution path found in domain(s): " + String.Join(", ", res));
            // The conversion happens only when the host of the adopted service's deployed
            // application owns an address equal to the endpoint's protected host.
            if (needNewDeploy && m_argService != null) {
                if (m_argService.DeployedApplication != null && m_argService.DeployedApplication.Host != null) {
                    if (m_argService.DeployedApplication.Host.Addresses.Find(a => a.Address.Equals(m_endpoint.ProtectedEndpointHost)) != null) {
                        m_commandType = Type.AddToDeployedService;
                        // The user is asked only when no database endpoint had the same location
                        // apart from the host.
                        UserDecisionsRequired = !ignoreEPurl;
                        findings.Add("  >>Converted to 'Add to Deployed Service'" + (ignoreEPurl ? ". No decision requred, at least one protected endpoint equal." : "."));
                    } else {
                        findings.Add("  >>Beware! Deployed service found(application: " + m_argService.DeployedApplication.VerboseTreeNameInDomain +
                                    "), but it's host does not own the protected endpoint address!");
                    }
                }
            } else if (appsWithService.Count > 0) {
                // Deployed applications are reduced to their distinct Application values. More
                // than one is only listed, while exactly one leads to advice to deploy it in this
                // domain.
                List<ApplEntity> distAppsWithService = appsWithService.ConvertAll(a => a.Application).Distinct().ToList();
                if (distAppsWithService.Count > 1) {
                    findings.Add("  >>Multiple applications providing services with the resolution path. Check: " + String.Join(", ", appsWithService));
                } else {
                    findings.Add("\r\n!!! >> You need to deploy the application " + distAppsWithService.First().VerboseName + " in " + m_endpoint.ServiceDomain.Name);
                }
            }
            return findings;
        }

        public string ToDelimitedString(char separator = ';') {

            // Builds a detached grid row with two static cells plus ColTypes.Count + 2 more, lets
            // PopulateDataGridRow fill it, then writes each cell's value followed by the
            // separator. The line therefore ends with a separator, and empty cells come out as
            // empty text.
            DataGridViewRow nr = new DataGridViewRow();
            int numberOfColumns = EndpointEntity.TypeGridDef.ColTypes.Count + 2;
            nr.Cells.Add(new DataGridViewTextBoxCell());             // Name
            nr.Cells.Add(new DataGridViewTextBoxCell());    // Nature
            for (int i = 0; i < numberOfColumns; i++) {
                nr.Cells.Add(new DataGridViewTextBoxCell());
            }

            PopulateDataGridRow(nr);
            StringBuilder rowBuilder = new StringBuilder();
            foreach(DataGridViewCell cr in nr.Cells) {
                string addedText = (cr.Value != null ? cr.Value.ToString() : "");
                rowBuilder.Append(addedText);
                rowBuilder.Append(separator);
            }
            return rowBuilder.ToString();
        }

        // sFilter only works for endpoint entities
        public bool PopulateDataGridRow(DataGridViewRow row, Regex sFilter = null) {
            try {
                // Cell 0 gets the command name, its markers and a Tag pointing back to this
                // command. Cell 1 gets the consumer for use commands. The endpoint fills cells
                // from index 2 on. Exceptions are logged and reported as false.
                int offsetCol = 2;// static columns
                String rel = "";
                if (m_commandType == Type.DeleteUse) {
                    rel = " (" + ArgLink.SourcesString + ")";
                }
                // The "+@@" marker and the tooltip show that a source URL will be set.
                // UpdateUseURL gets no marker because its URL is its parameter.
                if (m_sourceURL.Length > 0) {
                    if (m_commandType != Type.UpdateUseURL)
                        rel += "+@@";
                    (row.Cells[0] as DataGridViewTextBoxCell).ToolTipText = m_sourceURL;
                }
                // Ignored commands still show, with a prefix instead of being removed.
                string exDisplay = m_doNotExecute ? " !IGNORED! " : "";
                (row.Cells[0] as DataGridViewTextBoxCell).Value = exDisplay + c_commandNames[m_commandType] + rel;
                (row.Cells[0] as DataGridViewTextBoxCell).Tag = this;
                // Only the use commands have a consumer application to show in cell 1.
                if (m_commandType == Type.NewUse || m_commandType == Type.DeleteUse || m_commandType == Type.UpdateUseURL) {
                    (row.Cells[1] as DataGridViewTextBoxCell).Value = m_argApplication.VerboseNameInDomain;
                    (row.Cells[1] as DataGridViewTextBoxCell).Tag = m_argApplication;
                }
                // The endpoint's result is returned as it is, and its error is copied here when it
                // reports failure.
                bool gridres = m_endpoint.PopulateDataGridRowFilter(row, offsetCol, sFilter);
                if (!gridres)
                    LastError = m_endpoint.LastError;
                return gridres;
            } catch (Exception e) {
                OutputLog.PROCESS_EXCEPTION("--Internal Error in Reconcile.Command.PopulateDataGridRow", e, false);
                return false;
            }
        }
    }
}
