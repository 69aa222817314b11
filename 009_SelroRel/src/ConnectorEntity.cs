/*
 * Models a connector (queue, topic, file exchange, shared database or other) that applications
 * attach to in typed roles, and keeps the list of applications in each role. A connector exists
 * once in the realization realm as the definition, and once per service domain in the deployment
 * realm, where name and description are read from and written through to the realization connector
 * via Origin. Connecting or disconnecting on a deployed connector is mirrored onto the realization
 * connector for the application's realization version, and also updates the application's own
 * connector list. The class also loads and saves database rows and fills the property grid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;

using U = SelroRel.UtilString;

using BRIVANIX;

namespace SelroRel
{
    /// <summary>
    /// Which members are valid depends on m_realm, set by the constructor. A realization instance
    /// owns name, description and Type. A deployment instance adds a service domain and an optional
    /// intermediary, and defers name and description to Origin.
    /// </summary>
    public class ConnectorEntity : SoaEntity, IComparable
    {
        /// <summary>
        /// Image index tables shared by all connectors, indexed by (int)Type - ConnTypeBase (see
        /// ImageIndex and SelectedImageIndex).
        /// </summary>
        public static int[] ImageIdx { set; get; } = new int[5];
        public static int[] SelectedImageIdx { set; get; } = new int[5];
        public static int[] ImageIdxExt { set; get; } = new int[5];
        public static int[] SelectedImageIdxExt { set; get; } = new int[5];
        /// <summary>
        /// TypeName, VerboseNameInDomain and UniqueFileName index this dictionary directly, so a
        /// ConnType value with no entry here makes them throw KeyNotFoundException.
        /// </summary>
        public static Dictionary<ConnType, string> ConnectorNamesDict = new Dictionary<ConnType, string> {
                                                                                                { ConnType.QUEUE, "Queue" },
                                                                                                { ConnType.TOPIC, "Topic" },
                                                                                                { ConnType.FILE, "File Exchange" },
                                                                                                { ConnType.SHARED, "Shared Database" },
                                                                                                { ConnType.OTHER, "Other" },
                                                                                                { ConnType.NONE, "<error>" }
                                                                                            };
        /// <summary>
        /// These texts are used both as exception messages and as the err values returned from the
        /// connect and disconnect methods.
        /// </summary>
        private const string
            NOT_RUNTIME = "Cannot apply changes if not in runtime mode (a deployment realm).",
            ROLE_CONN_MISMATCH = "Role does not match the Type of the Connector",
            NOT_ALLOWED = "Not allowed",
            REALM_MISMATCH = "Connector -- Application realm mismatch",
            DOMAIN_MISMATCH = "Connector -- Application Service Domain mismatch";
        /// <summary>
        /// Deployment connectors append their domain in braces: for domain "East" the title becomes
        /// the class name followed by " {East}".
        /// </summary>
        public override string OwnGridTitle => EntityClassName + (m_realm == Realm.Deployment ? " {" + ServiceDomain.Name + '}' : "");
        /// <summary>
        /// Asks SoaBrowser for the last database id of this type in this connector's realm.
        /// </summary>
        public override int IdBase => SoaBrowser.LastDbId(typeof(ConnectorEntity), m_realm);
        /// <summary>
        /// Set by the constructors, SetType and LoadFromDB. The role map depends on it, so
        /// buildRoleMap has to run again after each change.
        /// </summary>
        public ConnType Type { get; protected set; }
        public string TypeName
        {
            get => Type == ConnType.OTHER ? "Other Connector" : ConnectorNamesDict[Type];
        }
        /// <summary>
        /// Starts at 100 until getConnTypeBase replaces it with the smallest ConnType value, so
        /// that the first enum member maps to image slot 0.
        /// </summary>
        static int c_connTypeBase = 100;

        public static int ConnTypeBase { get => c_connTypeBase;}

        /// <summary>
        /// Takes the minimum over all declared ConnType values. For example, if the smallest were
        /// 100 and Type were 102, the image slot would be 2.
        /// </summary>
        private static int getConnTypeBase()
        {
            var connTypes = Enum.GetValues(typeof(ConnType)).Cast<ConnType>().ToList();
            c_connTypeBase = (int)connTypes.Min();
            return c_connTypeBase;
        }

        /// <summary>
        /// The realization connector: a realization instance returns itself, and a deployment
        /// instance returns its Origin. The as-cast yields null if Origin is not a ConnectorEntity.
        /// SetType and doRemove depend on this.
        /// </summary>
        public ConnectorEntity Connector 
        { get => EntityRealm == Realm.Realization ? this : Origin as ConnectorEntity; }


        /// <summary>
        /// Subtracting ConnTypeBase turns the enum value into an offset into the image tables.
        /// </summary>
        public override int ImageIndex => ImageIdxExt[(int)Type - ConnTypeBase];
        public override int SelectedImageIndex => SelectedImageIdx[(int)Type - ConnTypeBase];
        public IntermediaryEntity Intermediary { get; set; }
        public ServiceDomainEntity ServiceDomain { get => m_serviceDomain;  }
        public override bool IsExternal => false;
        /// <summary>
        /// Deployed copies share the realization name, so a rename through any copy is seen by all
        /// of them.
        /// </summary>
        public override string Name => EntityRealm == Realm.Realization ? e_name : Origin.Name;
        /// <summary>
        /// For a queue named "Orders" this gives "Queue::Orders" in the realization realm and
        /// "Queue::Orders[East]" when deployed in domain "East".
        /// </summary>
        public override string VerboseName => VerboseNameInDomain + (EntityRealm == Realm.Deployment? '[' + ServiceDomain.Name + ']' : "");
        public string VerboseNameInDomain => string.Join("::", new[] { ConnectorNamesDict[Type], Name });
        /// <summary>
        /// Realization connectors show only their name. Deployed ones add the intermediary in
        /// braces when one is set, for example "Orders{Broker1}". ToString returns this value.
        /// </summary>
        public override string VerboseName2 => EntityRealm == Realm.Realization ? e_name : Name + (Intermediary == null ? "" : '{' + Intermediary.Name + '}');
        /// <summary>
        /// Joins the display type, the file-safe name and, if present, "~" plus the file-safe
        /// intermediary name, for example "Queue.Orders~Broker1" (after AsFileName has transformed
        /// each part).
        /// </summary>
        public override string UniqueFileName => ConnectorNamesDict[Type] + '.' + UtilString.AsFileName(Name) + (Intermediary == null ? "" : '~' + UtilString.AsFileName(Intermediary.Name));
        /// <summary>
        /// Both get and set go to the realization connector for a deployed instance, so the
        /// description is shared across all domains.
        /// </summary>
        public override string Description { 
            get => EntityRealm == Realm.Realization ? e_description : Origin.Description ;
            set { if (EntityRealm == Realm.Realization) e_description = value; else Origin.Description = value; }
        }

        /// <summary>
        /// Four role lists. What each one means depends on Type through buildRoleMap. The list
        /// objects are created once per instance and are not replaced, so the public properties and
        /// m_role2list always refer to the same lists.
        /// </summary>
        private List<ApplEntity> m_otherConnectedApps = new List<ApplEntity>(),
                                 m_sources = new List<ApplEntity>(),
                                 m_sinks = new List<ApplEntity>(),
                                 m_sourceAndSinks = new List<ApplEntity>();
        /// <summary>
        /// Stays empty until buildRoleMap runs, so GetAppsInRole or getListToProcess on an untyped
        /// connector throws KeyNotFoundException.
        /// </summary>
        private Dictionary<ApplRole, List<ApplEntity>> m_role2list = new Dictionary<ApplRole, List<ApplEntity>>();
        /// <summary>
        /// These properties return the live lists, not copies. Changes made through them skip the
        /// role checks in TryConnectApplication.
        /// </summary>
        public List<ApplEntity> SourceApps { get => m_sources; }
        public List<ApplEntity> SinkApps { get => m_sinks; }
        public List<ApplEntity> ConnectedApps { get => m_otherConnectedApps; }
        public List<ApplEntity> SourceAndSinkApps { get => m_sourceAndSinks; }

        public ConnectorEntity() { throw new Exception(NOT_ALLOWED); }
        /// <summary>
        /// Used for deployment rows read from the database. Type and the role map stay unset until
        /// AddDeployedConnector calls SetType. Passing the realization realm throws.
        /// </summary>
        public ConnectorEntity(Realm realm)
        {
            if (Realm.Realization == realm)
                throw new Exception(NOT_ALLOWED);

            m_realm = realm;
            clearTextFields();
        }
        /// <summary>
        /// Creates a realization connector with its own name and type, and builds its role map at
        /// once.
        /// </summary>
        public ConnectorEntity(ConnType typeConnector, string name)
        {
            e_name = name;
            m_realm = Realm.Realization;
            Type = typeConnector;
            clearTextFields();
            buildRoleMap();
        }
        /// <summary>
        /// Only origin.Type is read here. Origin itself is established when the realization
        /// connector's AddDeployedConnector is called with this instance.
        /// </summary>
        public ConnectorEntity(ConnectorEntity origin, ServiceDomainEntity dom, IntermediaryEntity intermediary = null)
        {
            m_serviceDomain = dom;
            Intermediary = intermediary;
            m_realm = Realm.Deployment;
            Type = origin.Type;
            clearTextFields();
            buildRoleMap();
        }
        private void clearTextFields()
        {
            e_description = "";
            e_sourceURL = "";
        }
        /// <summary>
        /// A new dictionary is created on each call, so building again after a type change does not
        /// hit duplicate-key errors from Add. Topics map SOURCE/SINK, and queues map
        /// PUBLISHER/SUBSCRIBER, onto m_sources/m_sinks. All other types map READER to m_sources,
        /// WRITER to m_sinks, CONNECTED to m_otherConnectedApps and PROCESSOR to m_sourceAndSinks.
        /// GetAllConnectedApps and GetApplication repeat this mapping.
        /// </summary>
        private void buildRoleMap()
        {
            m_role2list = new Dictionary<ApplRole, List<ApplEntity>>();
            if (ConnType.TOPIC == Type) {
                m_role2list.Add(ApplRole.SOURCE, m_sources);
                m_role2list.Add(ApplRole.SINK, m_sinks);
            } else if (ConnType.QUEUE == Type) {
                m_role2list.Add(ApplRole.PUBLISHER, m_sources);
                m_role2list.Add(ApplRole.SUBSCRIBER, m_sinks);
            } else { // connector of type file, database, etc.
                m_role2list.Add(ApplRole.WRITER, m_sinks);
                m_role2list.Add(ApplRole.READER, m_sources);
                m_role2list.Add(ApplRole.CONNECTED, m_otherConnectedApps);
                m_role2list.Add(ApplRole.PROCESSOR, m_sourceAndSinks);
            }
        } 

        /// <summary>
        /// A deployed connector forwards to its realization connector, so the new name applies in
        /// every domain. The result of the forwarded call is not checked, and this method returns
        /// true.
        /// </summary>
        public override bool Rename(string newName)
        {
            if (Realm.Realization == EntityRealm) {
                e_name = newName;
            } else {
                Origin.Rename(newName);
            }
            m_lastError = "";
            return true;
        }

        /// <summary>
        /// Both realms are checked first. AddOriginated must run before SetType, because SetType
        /// reads Connector, which for a deployed instance is resolved through Origin.
        /// </summary>
        public void AddDeployedConnector(ConnectorEntity deployedConnector)
        {
            if (EntityRealm != Realm.Realization)
                throw new Exception(NOT_ALLOWED);
            if (deployedConnector.EntityRealm != Realm.Deployment)
                throw new Exception(NOT_ALLOWED);
            AddOriginated(deployedConnector); // set the origin
            deployedConnector.SetType(); // not using property TYPE
        }
        /// <summary>
        /// Copies the type from the realization connector and rebuilds the role map for it. Throws
        /// on a realization instance.
        /// </summary>
        protected void SetType()
        {
            if (EntityRealm != Realm.Deployment)
                throw new Exception(NOT_ALLOWED);
            Type = Connector.Type;
            buildRoleMap();
        }

        /// <summary>
        /// m_deleting makes a second call on the same instance return at once. A realization
        /// connector deletes each deployed copy before removing itself through SoaBrowser. A
        /// deployed connector first detaches itself from each connected application.
        /// </summary>
        public override void Delete()
        {
            if (m_deleting)
                return;
            m_deleting = true;
            if (Realm.Realization == EntityRealm) {
                foreach (ConnectorEntity deployed in Originated) {
                    deployed.Delete();
                }
                SoaBrowser.DeleteConnector(this);
            } else {
                // If a deployed connector has no connected apps, there is nothing to detach, but
                // it still reaches DeleteDeployedConnector and the reset of the domain.
                var connected = GetAllConnectedApps();
                foreach (var t in connected) {
                    t.Item1.RemoveConnector(this);
                }
                SoaBrowser.DeleteDeployedConnector(this);
                Intermediary = null;
            }
            // Cleared for both realms once deletion has run.
            m_serviceDomain = null;
        }


        /// <summary>
        /// Removes the application from every role it holds here. Realm, domain and runtime-mode
        /// mismatches are thrown inside the try block, so they, like any failure in doRemove, are
        /// reported through PROCESS_EXCEPTION_NOTIFY and not passed to the caller.
        /// </summary>
        public void DiscardApplication(ApplEntity app)
        {
            try {
                if (m_realm != app.EntityRealm)
                    throw new Exception(REALM_MISMATCH);
                if (ServiceDomain != app.ServiceDomain)
                    throw new Exception(DOMAIN_MISMATCH);
                if (m_realm != Realm.Deployment)
                    throw new Exception(NOT_RUNTIME);
                var connected = GetAllConnectedApps().FindAll(t => t.Item1 == app);
                if (connected.Count == 0)
                    return;
                foreach (var t in connected) {
                    doRemove(t.Item2, t.Item1);
                }
            } catch (Exception e) {
                OutputLog.PROCESS_EXCEPTION_NOTIFY("Internal error disconnecting application",e);
            }
        }

        /// <summary>
        /// Realm and domain mismatches throw. Calling on a realization connector returns false with
        /// NOT_RUNTIME instead. A role that does not fit Type throws ROLE_CONN_MISMATCH from
        /// getListToProcess. Only a false result from doRemove produces the generic err text.
        /// </summary>
        public bool DisconnectApplication(ApplEntity app, ApplRole role, out string err)
        {
            err = "";
            if (m_realm != app.EntityRealm)
                throw new Exception(REALM_MISMATCH);
            if (m_realm != Realm.Deployment) {
                err = NOT_RUNTIME;
                return false;
            }
            if (ServiceDomain != app.ServiceDomain)
                throw new Exception(DOMAIN_MISMATCH);

            if (doRemove(role, app))
                return true;

            err = "Internal error, probably recoverable. Save the database and restart Reconciler";
            return false;
        }

        /// <summary>
        /// Removes app from the role's list here. On a deployed connector, once that role list
        /// becomes empty, the other domains' deployed copies are searched for an application whose
        /// Origin is the same realization application. Only if none is found is the realization
        /// application also removed from the realization connector. Example: topic T deployed in D1
        /// and D2, with app A sinking in both; emptying T@D1's sinks finds A's counterpart in T@D2,
        /// so the realization T keeps A.
        /// </summary>
        private bool doRemove(ApplRole role, ApplEntity app)
        {
            var apps = getListToProcess(role); 
            apps.Remove(app);   // remove the application from the connection
            // A realization connector, including the recursive call below, finishes after the list
            // removal and reports success without touching the application's connector list.
            if (m_realm != Realm.Deployment)
                return true;
            if (apps.Count == 0) {
                bool otherDomains = false;
                var baseAppVersion = app.OriginAppl;
                var realizationConn = Connector;
                foreach (ConnectorEntity c in realizationConn.Originated) {
                    // Copies in the same domain as this one are skipped; only other domains can
                    // keep the realization entry alive.
                    if (c.ServiceDomain != ServiceDomain)
                        otherDomains |= c.GetAppsInRole(role).Find(a => a.Origin == baseAppVersion) != null;
                }
                if (!otherDomains)
                    realizationConn.doRemove(role, baseAppVersion);
            }
            // The result reflects whether the application's own connector list held this
            // connector.
            return app.RemoveConnector(this);
        }

        public bool VerifyAndCorrect(out List<string> errs) 
        {
            errs = new List<string>();
            // Only a realization connector can be verified; any other realm adds a message and
            // returns false.
            if (m_realm != Realm.Realization) {
                errs.Add("Internal error - wrong realm for VerifyAndCorrect " + m_realm);
                return false;
            }

            var deployedEntities = Originated.Cast<ConnectorEntity>().ToList();
            // make one operation based on sources
            deployedEntities.ConvertAll(c => new Tuple<ConnectorEntity, List<ApplEntity>>(c, c.SourceApps));
            // make one operation based on sinks
            deployedEntities.ConvertAll(c => new Tuple<ConnectorEntity, List<ApplEntity>>(c, c.SinkApps));
            // make one operation based on SourceAndSinks
            deployedEntities.ConvertAll(c => new Tuple<ConnectorEntity, List<ApplEntity>>(c, c.SourceAndSinkApps));
            // make one operation based on Peers
            deployedEntities.ConvertAll(c => new Tuple<ConnectorEntity, List<ApplEntity>>(c, c.ConnectedApps));
            return true;
        }

        private bool verifyList(List<ApplEntity> realizationList, List<Tuple<ConnectorEntity, List<ApplEntity>>> runtimeLists, string nameout, List<string> errs)
        {
            errs = new List<string>();

            return true;
        }


        /// <summary>
        /// Public entry point for the user interface. Only deployed connectors may be changed here.
        /// TryConnectApplication also accepts realization connectors, and it is used for the
        /// mirrored call.
        /// </summary>
        public bool ConnectApplication(ApplEntity app, ApplRole role, out string err) 
        {
            if (m_realm != Realm.Deployment) {
                err = NOT_RUNTIME;
                return false;
            }
            return TryConnectApplication(app, role, out err);
        }
        /// <summary>
        /// On a deployed connector, the realization connector is first asked to connect the
        /// application's realization version, and a refusal there is returned as is. An application
        /// already in the role list yields an "already connected" err but still returns true. That
        /// is why a second domain can connect the same realization application: the realization
        /// call succeeds with a message. For example, A1 in D1 and A2 in D2 share realization Ar;
        /// connecting A2 finds Ar already on the realization connector and proceeds.
        /// </summary>
        public bool TryConnectApplication(ApplEntity app, ApplRole role, out string err) 
        {
            if (m_realm != app.EntityRealm) {
                err = REALM_MISMATCH + ' ' + app.VerboseName + "  <<" + role + " >> " + VerboseName;
                return false;
            }
            if (EntityRealm == Realm.Deployment) {
                // check the record in the realization side
                if (ServiceDomain != app.ServiceDomain) {
                    err = DOMAIN_MISMATCH + ' ' + app.VerboseName + "  <<" + role + " >> " + VerboseName;
                    return false;
                }
                string erreal = "";
                if (!(Origin as ConnectorEntity).TryConnectApplication(app.OriginAppl, role, out erreal)) {
                    err = erreal;
                    return false;
                }
            }
            // getListToProcess throws ROLE_CONN_MISMATCH for a role that does not fit Type, so
            // such a mismatch leaves this method as an exception.
            var apps = getListToProcess(role);
            err = "";
            if (apps.Contains(app)) {
                err = "Application " + app.Name + " is already connected to " + VerboseName;
            } else {
                string errorRole = "Wrong role (" + role + ") for connecting to " + VerboseName;
                string errorConfigured = "Wrong role (" + role + ") not allowed. Application " + app.Name + " is already connected (SOURCE / SINK / SOURCE AND SINK / CONNECTED) to " + VerboseName;
                // For file, shared and other connectors each of the four roles excludes the other
                // three, so an application holds at most one of them per connector. Queue and
                // topic roles have no such cross-check: an application may publish and subscribe
                // on the same queue.
                switch (role) {
                    case ApplRole.PUBLISHER:
                    case ApplRole.SUBSCRIBER:
                        if (ConnType.QUEUE != Type)
                            err = errorRole;
                        break;
                    case ApplRole.SOURCE:
                    case ApplRole.SINK:
                        if (ConnType.TOPIC != Type)
                            err = errorRole;
                        break;
                    case ApplRole.CONNECTED:
                        if (m_sourceAndSinks.Contains(app) || m_sinks.Contains(app) || m_sources.Contains(app))
                            err = errorConfigured;
                        break;
                    case ApplRole.READER:
                        if (m_otherConnectedApps.Contains(app) || m_sourceAndSinks.Contains(app) || m_sinks.Contains(app))
                            err = errorConfigured;
                        break;
                    case ApplRole.WRITER:
                        if (m_otherConnectedApps.Contains(app) || m_sourceAndSinks.Contains(app) || m_sources.Contains(app))
                            err = errorConfigured;
                        break;
                    case ApplRole.PROCESSOR:
                        if (m_otherConnectedApps.Contains(app) || m_sinks.Contains(app) || m_sources.Contains(app))
                            err = errorConfigured;
                        break;
                }
                if (err.Length > 0)
                    return false;
                // Only deployed connectors register themselves on the application; the realization
                // side keeps just the list entry.
                apps.Add(app);
                if (EntityRealm == Realm.Deployment) {
                    app.AddConnector(this);
                }
            }
            return true;
        }
        /// <summary>
        /// Validates the role against Type before choosing a list. Queues and topics decide
        /// directly, while the other types go through m_role2list. Type NONE, or any unlisted
        /// value, throws.
        /// </summary>
        private List<ApplEntity> getListToProcess(ApplRole role)
        {
            List<ApplEntity> apps = null;
            switch (Type) {
                case ConnType.QUEUE:
                    if (ApplRole.SUBSCRIBER == role) {
                        apps = m_sinks;
                    } else if (ApplRole.PUBLISHER == role) {
                        apps = m_sources;
                    } else {
                        throw new Exception(ROLE_CONN_MISMATCH);
                    }
                    break;

                case ConnType.TOPIC:
                    if (ApplRole.SINK == role) {
                        apps = m_sinks;
                    } else if (ApplRole.SOURCE == role) {
                        apps = m_sources;
                    } else {
                        throw new Exception(ROLE_CONN_MISMATCH);
                    }
                    break;

                case ConnType.FILE:
                case ConnType.SHARED:
                case ConnType.OTHER:
                    if (ApplRole.CONNECTED != role &&
                        ApplRole.READER != role &&
                        ApplRole.WRITER != role &&
                        ApplRole.PROCESSOR != role) {
                        throw new Exception(ROLE_CONN_MISMATCH);
                    }
                    // Requires that buildRoleMap has run for the current Type; otherwise this
                    // lookup throws KeyNotFoundException.
                    apps = m_role2list[role];
                    break;
                default:
                    throw new Exception(ROLE_CONN_MISMATCH);
            }
            return apps;
        }
        

        /// <summary>
        /// Returns one (application, role) pair per list entry. An application held in two lists
        /// appears twice, once for each role. Delete and DiscardApplication rely on this to detach
        /// every role.
        /// </summary>
        public List<Tuple<ApplEntity, ApplRole>> GetAllConnectedApps()
        {
            List<Tuple<ApplEntity, ApplRole>> connected = new List<Tuple<ApplEntity, ApplRole>>();

            if (ConnType.QUEUE == Type || ConnType.TOPIC == Type) {

                foreach (ApplEntity e in m_sources) {
                    connected.Add(new Tuple<ApplEntity, ApplRole>(e, ConnType.QUEUE == Type ? ApplRole.PUBLISHER : ApplRole.SOURCE));
                }
                foreach (ApplEntity e in m_sinks) {
                    connected.Add(new Tuple<ApplEntity, ApplRole>(e, ConnType.QUEUE == Type ? ApplRole.SUBSCRIBER : ApplRole.SINK));
                }
            } else {
                foreach (ApplEntity e in m_otherConnectedApps) {
                    connected.Add(new Tuple<ApplEntity, ApplRole>(e, ApplRole.CONNECTED));
                }
                foreach (ApplEntity e in m_sources) {
                    connected.Add(new Tuple<ApplEntity, ApplRole>(e, ApplRole.READER));
                }
                foreach (ApplEntity e in m_sinks) {
                    connected.Add(new Tuple<ApplEntity, ApplRole>(e, ApplRole.WRITER));
                }
                foreach (ApplEntity e in m_sourceAndSinks) {
                    connected.Add(new Tuple<ApplEntity, ApplRole>(e, ApplRole.PROCESSOR));
                }
            }
            return connected;
        }

        /// <summary>
        /// Splits the connections into the other applications, which are returned, and the roles
        /// held by appl itself, which go to paramAppl. Example: topic with sources [A, B] and sinks
        /// [A], asked for A, returns [(B, SOURCE)] with paramAppl [SOURCE, SINK].
        /// </summary>
        public List<Tuple<ApplEntity, ApplRole>> GetAllConnected2App(ApplEntity appl, out List<ApplRole> paramAppl)
        {
            List<Tuple<ApplEntity, ApplRole>> connected = new List<Tuple<ApplEntity, ApplRole>>();
            paramAppl = new List<ApplRole>();

            switch (Type) {
                case ConnType.QUEUE:
                case ConnType.TOPIC:
                    foreach (ApplEntity e in m_sources) {
                        ApplRole role = ConnType.QUEUE == Type ? ApplRole.PUBLISHER : ApplRole.SOURCE;
                        if (e == appl) {
                            paramAppl.Add(role);
                        } else {
                            connected.Add(new Tuple<ApplEntity, ApplRole>(e, role));
                        }
                    }
                    foreach (ApplEntity e in m_sinks) {
                        ApplRole role = ConnType.QUEUE == Type ? ApplRole.SUBSCRIBER : ApplRole.SINK;
                        if (e == appl) {
                            paramAppl.Add(role);
                        } else {
                            connected.Add(new Tuple<ApplEntity, ApplRole>(e, role));
                        }
                    }
                    break;

                default:
                    connected.AddRange(getOtherApps(appl, ApplRole.CONNECTED, m_otherConnectedApps, paramAppl));
                    connected.AddRange(getOtherApps(appl, ApplRole.READER, m_sources, paramAppl));
                    connected.AddRange(getOtherApps(appl, ApplRole.WRITER, m_sinks, paramAppl));
                    connected.AddRange(getOtherApps(appl, ApplRole.PROCESSOR, m_sourceAndSinks, paramAppl));
                    break;
            }
            return connected;
        }

        /// <summary>
        /// Appends appl's role to the shared paramAppl list once per occurrence, and returns the
        /// pairs for every other application in the group.
        /// </summary>
        private List<Tuple<ApplEntity, ApplRole>> getOtherApps(ApplEntity appl, ApplRole role, List<ApplEntity> appsGroup, List<ApplRole> paramAppl)
        {
            List<Tuple<ApplEntity, ApplRole>> connected = new List<Tuple<ApplEntity, ApplRole>>();
            foreach (ApplEntity e in appsGroup) {
                if (e == appl) {
                    paramAppl.Add(role);
                } else {
                    connected.Add(new Tuple<ApplEntity, ApplRole>(e, role));
                }
            }
            return connected;
        }

        /// <summary>
        /// Lists each role appl holds on this connector, using the role names for Type. The result
        /// is empty if appl is not connected.
        /// </summary>
        public List<Tuple<ApplEntity, ApplRole>> GetApplication(ApplEntity appl)
        {
            List<Tuple<ApplEntity, ApplRole>> connectedWithRole = new List<Tuple<ApplEntity, ApplRole>>();

            switch (Type) {
                case ConnType.QUEUE:
                    if (m_sources.Contains(appl)) {
                        connectedWithRole.Add(new Tuple<ApplEntity, ApplRole>(appl, ApplRole.PUBLISHER));
                    }
                    if (m_sinks.Contains(appl)) {
                        connectedWithRole.Add(new Tuple<ApplEntity, ApplRole>(appl, ApplRole.SUBSCRIBER));
                    }
                    break;

                case ConnType.TOPIC:
                    if (m_sources.Contains(appl)) {
                        connectedWithRole.Add(new Tuple<ApplEntity, ApplRole>(appl, ApplRole.SOURCE));
                    }
                    if (m_sinks.Contains(appl)) {
                        connectedWithRole.Add(new Tuple<ApplEntity, ApplRole>(appl, ApplRole.SINK));
                    }
                    break;

                default:
                    if (m_otherConnectedApps.Contains(appl)) {
                        connectedWithRole.Add(new Tuple<ApplEntity, ApplRole>(appl, ApplRole.CONNECTED));
                    }
                    if (m_sources.Contains(appl)) {
                        connectedWithRole.Add(new Tuple<ApplEntity, ApplRole>(appl, ApplRole.READER));
                    }
                    if (m_sinks.Contains(appl)) {
                        connectedWithRole.Add(new Tuple<ApplEntity, ApplRole>(appl, ApplRole.WRITER));
                    }
                    if (m_sourceAndSinks.Contains(appl)) {
                        connectedWithRole.Add(new Tuple<ApplEntity, ApplRole>(appl, ApplRole.PROCESSOR));
                    }
                    break;
            }
            return connectedWithRole;
        }
        /// <summary>
        /// Returns the live list, not a copy. A role not mapped for this Type, such as SOURCE on a
        /// queue, throws KeyNotFoundException.
        /// </summary>
        public List<ApplEntity> GetAppsInRole(ApplRole role)
        {
            return m_role2list[role];
        }
        /// <summary>
        /// Returns the first deployed copy whose domain matches, or null if the connector is not
        /// deployed there.
        /// </summary>
        public ConnectorEntity DeployedInDomain(ServiceDomainEntity dom)
        {
            return Originated.Find(deployedConnector => (deployedConnector as ConnectorEntity).ServiceDomain == dom) as ConnectorEntity;
        }

        /// <summary>
        /// Only realization rows carry the connector type; deployed connectors get theirs later
        /// through SetType. When Enum.TryParse fails, it sets t to default(ConnType), replacing the
        /// NONE initializer. The connector is still typed and mapped, and the false return tells
        /// the caller.
        /// </summary>
        internal bool LoadFromDB(DataRow row)
        {
            bool ok = base.LoadFromDB(row);
            if (Realm.Realization == m_realm) {
                ConnType t = ConnType.NONE;
                var stype = row.Field<string>("type");
                if (!Enum.TryParse(stype, out t)) {
                    OutputLog.LOG("Connector type " + stype + " found in database not known. Connector: " + VerboseName, OutputLog.LOG_TYPE.ERROR);
                    ok = false;
                }
                Type = t;
                buildRoleMap();
            }
            return ok;
        }
        /// <summary>
        /// Assigns the domain without further checks. SaveToDbRow for a deployed connector needs it
        /// to be set.
        /// </summary>
        public void SetServiceDomain(ServiceDomainEntity dom)
        {
            m_serviceDomain = dom;
        }

        /// <summary>
        /// In the Outline realm, each application is replaced by its Application. With no
        /// aggregates, the applications themselves are returned. Otherwise, for each aggregate and
        /// each application, the aggregate is added if it includes the application, and the
        /// application is added if not; Distinct then drops repeats. Example: apps [A, B] with one
        /// aggregate G containing A gives [G, B]. A deployed connector queried for another realm
        /// throws.
        /// </summary>
        public List<AgentEntity> ConsumedByAgents(List<AgentEntity> aggregates, ApplRole role, Realm realm)
        {
            if (EntityRealm == Realm.Deployment && realm != Realm.Deployment)
                throw new Exception(REALM_MISMATCH);
            var ownApps = GetAppsInRole(role);
            if (Realm.Outline == realm) {
                ownApps = ownApps.ConvertAll(a => a.Application);
            }

            if (0 == aggregates.Count) {
                return ownApps.Cast<AgentEntity>().ToList();
            }

            List<AgentEntity> consumedBy = new List<AgentEntity>();
            foreach (var aggregate in aggregates) {
                // Deployed queries compare against the aggregate's applications in this
                // connector's domain; otherwise all of its applications are used.
                var includedApps = realm == Realm.Deployment ? aggregate.ApplicationsInDomain(ServiceDomain) : aggregate.Applications;
                foreach (ApplEntity a in ownApps) {
                    if (includedApps.Contains(a))
                        consumedBy.Add(aggregate);
                    else
                        consumedBy.Add(a);
                }
            }
            // remove duplicates
            return consumedBy.Distinct().ToList();
        }
        /// <summary>
        /// Collects the applications from every role. Each aggregate in turn claims, through
        /// RemoveAll, the applications it contains, and is added once if it claimed any; leftovers
        /// are appended without repeats. Because claimed applications are removed, an earlier
        /// aggregate takes precedence. Example: apps [A, B, C], G1 = {A}, G2 = {A, B} gives [G1,
        /// G2, C].
        /// </summary>
        public List<AgentEntity> ConsumedByAgents(List<AgentEntity> aggregates, Realm realm)
        {
            if (EntityRealm == Realm.Deployment && realm != Realm.Deployment)
                throw new Exception(REALM_MISMATCH);
            List< ApplEntity > ownApps;
            switch (Type) {
                case ConnType.QUEUE:
                case ConnType.TOPIC:
                    ownApps = m_sources.Concat(m_sinks).ToList();
                    if (Realm.Outline == realm) {
                        ownApps = ownApps.ConvertAll(a => a.Application);
                    }
                    break;

                default:
                    ownApps = new List<ApplEntity>();
                    ownApps.AddRange(m_otherConnectedApps);
                    ownApps.AddRange(m_sources);
                    ownApps.AddRange(m_sinks);
                    ownApps.AddRange(m_sourceAndSinks);
                    if (Realm.Outline == realm) {
                        ownApps = ownApps.ConvertAll(a => a.Application).Distinct().ToList(); // remove duplicates
                    }
                    break;
            }
            if (0 == aggregates.Count) {
                return ownApps.Cast<AgentEntity>().ToList();
            }

            List<AgentEntity> consumedBy = new List<AgentEntity>();
            if (EntityRealm == Realm.Deployment) {
                foreach (var agent in aggregates) {
                    if (ownApps.RemoveAll(a => agent.ApplicationsInDomain(ServiceDomain).Contains(a)) > 0) {
                        consumedBy.Add(agent);
                    }
                }
            } else {
                foreach (var agent in aggregates) {
                    // Outside deployment, applications are matched by their Application against
                    // the aggregate's list.
                    if (ownApps.RemoveAll(a => agent.Applications.Contains(a.Application)) > 0) {
                        consumedBy.Add(agent);
                    }
                }
            }
            consumedBy.AddRange(ownApps.Distinct().Cast<AgentEntity>());

            return consumedBy;
        }

        /// <summary>
        /// Takes a fresh id from the sequence for this realm, writes it to the row, then saves the
        /// remaining columns. In the Outline realm no new id is taken and e_id keeps its value.
        /// Returns -1 if SaveToDbRow reports failure.
        /// </summary>
        public long SaveNewToDbRow(DataRow row)
        {
            switch (m_realm) {
                case Realm.Realization:
                    e_id = SoaBrowser.NextConnectorId();
                    break;
                case Realm.Deployment:
                    e_id = SoaBrowser.NextDeployedConnectorId();
                    break;
            }
            row["id"] = e_id;
            if (SaveToDbRow(row))
                return e_id;
            return -1;
        }
        /// <summary>
        /// A realization row stores Type as its enum name, which LoadFromDB parses back. A
        /// deployment row stores the ids of its domain, of its intermediary (or the domain's dummy
        /// intermediary when none is set), and of its realization connector. The deployment branch
        /// needs m_serviceDomain and Origin to be non-null.
        /// </summary>
        internal bool SaveToDbRow(DataRow row)
        {
            base.SaveToDbRow(row);
            switch (m_realm) {
                case Realm.Realization:
                    row["type"] = Type.ToString();
                    break;
                case Realm.Deployment:
                    row["ServiceDomain"] = m_serviceDomain.IdDB;
                    row["Intermediary"] = (Intermediary == null ? SoaBrowser.DummyIntermediaryFor(m_serviceDomain).IdDB : Intermediary.IdDB);
                    row["Connector"] = Origin.IdDB;
                    break;
            }
            row["uuidExt"] = e_uuid;
            return true;
        }

        /// <summary>
        /// Pairs of property key and label. Their order must match the rows that
        /// PopulateOwnDataGrid fills: Name, Description, then Intermediary for deployed connectors
        /// only.
        /// </summary>
        internal override List<Tuple<string, string>> ownGridSetup()
        {
            List<Tuple<string, string>> settings;
            if (m_realm == Realm.Deployment) {
                settings = new List<Tuple<string, string>> {
                                    Tuple.Create( NameProp,"Name"),
                                    Tuple.Create("description","Description"),
                                    Tuple.Create("im","Intermediary")
                };
            } else {
                settings = new List<Tuple<string, string>> {
                                    Tuple.Create(NameProp,"Name"),
                                    Tuple.Create("description","Description")
                };
            }
            return settings;
        }

        /// <summary>
        /// Fills column 1 from startRow on, in the order set by ownGridSetup. The Intermediary row
        /// is read-only whatever allowEdit says. Any exception, such as too few rows, is logged and
        /// returns false.
        /// </summary>
        public override bool PopulateOwnDataGrid(DataGridView grid, int startRow = 0, bool allowEdit = true)
        {
            try {
                grid.Tag = this;
                grid.Rows.Clear();
                PopulateGridPropertyNames(grid, startRow);
				cleanupOwnDataGrid(grid, startRow);
                int i = startRow;
                // i advances after each write, so each value lands on the next property row.
                grid.Rows[i].Cells[1].ReadOnly = !allowEdit;
                ((DataGridViewTextBoxCell)grid.Rows[i++].Cells[1]).Value = Name;
                grid.Rows[i].Cells[1].ReadOnly = !allowEdit;
                ((DataGridViewTextBoxCell)grid.Rows[i++].Cells[1]).Value = Description;
                if (Realm.Deployment == m_realm) {
                    grid.Rows[i].Cells[1].ReadOnly = true;
                    ((DataGridViewTextBoxCell)grid.Rows[i++].Cells[1]).Value = Intermediary;
                }
                grid.ClearSelection();
                return true;
            } catch (Exception ex) {
                OutputLog.PROCESS_EXCEPTION("Internal Error in ConnectorEntity.PopulateOwnDataGrid, Connector: " + Name, ex, false);
                return false;
            }
        }
        /// <summary>
        /// Lists and tree nodes that call ToString show the name, plus the intermediary for
        /// deployed connectors.
        /// </summary>
        public override string ToString()
        {
            return VerboseName2;
        }
    }
}
