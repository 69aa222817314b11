using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data;

namespace SelroRel
{
    /// <summary>
    /// Represents the host in a Service domain where one or more than one applications are deployed to. A host may have more than one identitiy, including DNS names 
    /// and more than one IP addresses.
    /// Applications deployed to this host may have different endpoint hosts, which will be compared to see if they can be referring the same host.
    /// </summary>
    public class HostEntity :SoaEntity,IComparable
    {
        public bool IsHostingDefault
        {
            get; private set;
        }
        /// <summary>
        /// These indexes refer to columns in the order of PopulateDataGridRow, with startColumn
        /// taken as 0: 2 is the host name and 3 is the description, the only writable text columns
        /// apart from the comment.
        /// </summary>
        private const int c_indexOfName = 2;
        private const int c_indexOfDesc = 3;
        /// <summary>
        /// Row indexes of the name and description in the own grid, in the order of ownGridSetup.
        /// </summary>
        private const int c_ownRowOfName = 0;
        private const int c_ownRowOfDesc = 3;



        #region Constructors
        public HostEntity() : base()
        {
            m_realm = Realm.Deployment;
        }

        /// <summary>
        /// A host is owned by a service domain. This call initializes this to easily trace down who is the owner
        /// </summary>
        /// <param name="serviceDomain"></param>
        public HostEntity(ServiceDomainEntity serviceDomain)
            : base()
        {
            m_realm = Realm.Deployment;
            m_serviceDomain = serviceDomain;
            // Without an explicit environment, the host is placed under the default hosting
            // environment but is not flagged IsHostingDefault.
            m_parent = SoaBrowser.DefaultHostingEnv;
        }

        public HostEntity(ServiceDomainEntity serviceDomain, HostingEntity environment)
            : base()
        {
            m_realm = Realm.Deployment;
            m_serviceDomain = serviceDomain;
            IsHostingDefault = true;
            e_name = "Default Host for \"" + environment.Name + "\"";
            m_parent = environment;
        }

        #endregion

#region Data Fields
        private List<AddressEntity> m_addresses = new List<AddressEntity>();

        private List<ApplEntity> m_deployedApplications = new List<ApplEntity>();
        private bool m_requiredByImPolicy = false;

        private bool m_isInfrastructureHost = false;

#endregion
#region Public Static Constants and Fields, callable without an instance
        #region Grid related functions
        public static int ImageIdx { get; set; }
        public static int SelectedImageIdx { get; set; }

        public override int ImageIndex
        {
            get { return ImageIdx; }
        }

        public override int SelectedImageIndex
        {
            get { return SelectedImageIdx; }
        }


        /// <summary>
        /// Appends the owner's name to the static property
        /// </summary>
        public override string OwnGridTitle
        {
            get
            {

                if (m_realm == Realm.Deployment)
                    return EntityClassName + " {" + ServiceDomain.Name + "}";
                else
                    return EntityClassName;
            }
        }

        private static readonly List<string> c_gridColNames = new List<string>
        {
               "ipaddress", "dnsNames", "name", "description", "hasServices",  "comment", "allApps"  , "required"
        };
        public static List<string> GridColumnNames
        {
            get
            {
                // This list matches c_gridColNames except that the third entry is NameProp; the
                // column order must stay in step with PopulateDataGridRow.
                return new List<string>
                {
                    "ipaddress", "dnsNames", NameProp, "description", "hasServices", "comment", "allApps", "required"
                };
            }
        }
        private static readonly List<string> c_gridHeaders = new List<string>
        {
            "ip Address", "DNS Names", "Host Name", "Description", "Has Services",  "Comment", "Application(s)" , "Required"
        };

        private static readonly List<bool> c_gridColWritable = new List<bool>
        {
             false , false, true , true , false , true , false, false
        };
        public static List<bool> GridColumnWritable
        {
            get
            {
                return new List<bool>
                {
                    false , false, true , true , false , true , false, false
                };
            }
        }

        private static readonly List<GridCellCode> c_gridColTypes = new List<GridCellCode>
        {
            GridCellCode.LargeText, GridCellCode.Text, GridCellCode.Text, GridCellCode.LargeText,
            GridCellCode.Boolean, GridCellCode.LargeText, GridCellCode.Text, GridCellCode.Boolean
        };

        /// <summary>
        /// All columns are given as Text here, while the TypeGridDef built from c_gridColTypes uses
        /// LargeText and Boolean; the order of the eight entries must match c_gridColNames.
        /// </summary>
        public static List<GridCellCode> GridColumnTypes => new List<GridCellCode>
        {
            GridCellCode.Text , GridCellCode.Text , GridCellCode.Text, GridCellCode.Text ,
            GridCellCode.Text , GridCellCode.Text , GridCellCode.Text, GridCellCode.Text
        };

        public static List<string> GridHeaders
        {
            get
            {
                return new List<string>
                {
                    "ip Address", "DNS Names", "Host Name", "Description", "Has Services",  "Comment", "Application(s)" , "Required"
                };
            }
        }
#endregion

        /// <summary>
        /// A host can Delete(), if it has no application deployed.
        /// </summary>
        public bool IsRequired
        {
            get
            {
                // A host counts as required if it hosts applications, is needed by policy, has
                // services (which already implies applications), or is an infrastructure host;
                // this is shown in the Required column.
                return m_deployedApplications.Count > 0 || m_requiredByImPolicy || HasServices || m_isInfrastructureHost;
            }
        }

        public bool IsRequiredByPolicy
        {
            get { return m_requiredByImPolicy; }
            set { m_requiredByImPolicy = value; }
        }

        public bool IsInfrastructureHost
        {
            get
            {
                return m_isInfrastructureHost;
            }
            set
            {
                m_isInfrastructureHost = value;
            }
        }
        /// <summary>
        /// Tells if the host is infrastructure.
        /// </summary>
        public override bool Infrastructure
        {
            get
            {
                return IsInfrastructureHost;
            }
        }

        public List<AddressEntity> Addresses
        {
            get { return m_addresses; }
        }

        public List<ApplEntity> DeployedApplications
        {
            get { return m_deployedApplications; }
        }
        public ServiceDomainEntity ServiceDomain
        {
            get
            {
                return m_serviceDomain;
            }
        }
        public HostingEntity HostingEnv => m_parent as HostingEntity;

        public string ServiceDomainName
        {
            get { return m_serviceDomain.Name; }
        }

        /// <summary>
        /// For those places that insists on calling it ServerName instead of Name!
        /// </summary>
        public string ServerName
        {
            get
            {
                return e_name;
            }
            set
            {
                e_name = value;
            }
        }

        public override GridDefinition EntityGridDefinition()
        {
            return TypeGridDef;
        }
        #endregion
#region Public Properties

        public List<string> HostAddresses
        {
            get
            {
                return m_addresses.ConvertAll<string>(element => element.Address);
            }
        }


        public List<AddressEntity> IpAddresses
        {
            get
            {
                if (m_addresses == null)
                    return new List<AddressEntity>();
                return m_addresses.FindAll(a => !a.IsDnsName);
            }
        }

        public string DnsNames
        {
            get
            {
                return dnsNamesString();
            }
        }

        public string IpAddressesString
        {
            get
            {
                return ipAddressesString();
            }
        }

        public List<string> Comments
        {
            get
            {
                return m_addresses.ConvertAll<string>(element => element.CommentString);
            }
        }

        public string CommentString
        {
            get
            {
                return commentString();
            }
        }

        public List<ApplEntity> Applications
        {
            get
            {
                return m_deployedApplications;
            }
        }

        public bool HasServices
        {
            get
            {
                foreach (ApplEntity ap in m_deployedApplications)
                    if (ap.HasServices)
                        return true;
                return false;
            }
        }

        public override string VerboseName
        {
            get
            {
                return VerboseNameInDomain + (m_serviceDomain == null ? "" : " {" + m_serviceDomain.Name + "}");
            }
        }
        public string VerboseNameInDomain
        {
            get
            {
                return e_name + "  << " + IpAddressesString + (string.IsNullOrWhiteSpace(DnsNames) ? "" : " ; " + DnsNames);
            }
        }

        public override string EntityClassName
        {
            get
            {
                return "Host";
            }
        }

        public override string OwnGridIndicator
        {
            get
            {
                return "";
            }
        }

        #endregion
#region Public Methods
        /// <summary>
        /// Anonymize host: We do not want to convey information about the netowrk schematics for the domain
        /// </summary>
        /// <param name="idx"></param>
        public void Anonymize(int idx)
        {
            // The replacement name has four digits, for example idx 7 gives "Host 0007"; the old
            // name goes to the trace log before it is overwritten.
            string na = "Host " + idx.ToString("0000");
            OutputLog.TRACE(e_name + "\t" + na);
            e_name = na;
            // in addition to the lets remove also all the extra data items
            e_xml = "";
            e_sourceURL = "";
            e_description = "a host description";
        }

        public void TouchFromPolicy(string addr, EndpointRegistry ep)
        {
            foreach (AddressEntity a in m_addresses)
                if (a.Address == addr)
                {
                    a.AddPolicySource(ep);
                    break;
                }
        }

        public bool AddAddress(AddressEntity address, out string warning)
        {
            if (m_serviceDomain != null)
            {
                // The first address added fixes the service domain of a host that had none; after
                // that, an address from any other domain is refused.
                if (m_serviceDomain != address.ServiceDomain)
                {
                    warning = "Adding address " + address.Address + " with wrong service domain (" + address.ServiceDomain.Name + ") to host in " + m_serviceDomain.Name;
                    return false;
                }
            }
            else
                m_serviceDomain = address.ServiceDomain;

            if( m_addresses.Contains(address))
            {
                warning = "Address " + address.Address + " is already on the list of addresses!";
                return false;
            }
            m_addresses.Add(address);
            address.SetHost(this);
            if( e_name.Length == 0)
                e_name = " --> " + address.Address;
            warning = "";
            return true;
        }

        public bool DeleteAddress(AddressEntity address, out string warning)
        {
            if (!RemoveAddress(address, out warning))
                    return false;
            address.Delete();
            return true;
        }

        public bool RemoveAddress(AddressEntity address, out string warning)
        {
            if (!m_addresses.Contains(address))
            {
                warning = "Attempt to remove address " + address.Address + " which is not on the list";
                return false;
            }
            m_addresses.Remove(address);
            warning = "";
            return true;
        }

        /// <summary>
        /// The result is always true; the findings are in the warning, which is empty when no two
        /// applications on this host share an endpoint.
        /// </summary>
        public bool isMixingServices(out string warning)
        {
            warning = string.Empty;
            StringBuilder result = new StringBuilder();
            StringBuilder oneService = new StringBuilder();
            List<string> mixture = new List<string>();
            List<string> others = new List<string>();

            foreach (ApplEntity appl in DeployedApplications)
            {
                if (appl.HasServices)
                {
                    // This outer loop walks Services while the inner one walks DeployedServices of
                    // the other application.
                    foreach (ServiceEntity svc in appl.Services)
                    {
                        if (string.IsNullOrWhiteSpace(svc.CleanProtectedEndpoint))
                            continue;
                        // An endpoint that is not an absolute URI throws UriFormatException here,
                        // and nothing in this method catches it.
                        Uri protEndpoint = new Uri(svc.CleanProtectedEndpoint);
                        string thisHost = protEndpoint.Host;
                        int thisPort = protEndpoint.Port;
                        foreach (ApplEntity oappl in DeployedApplications)
                        {
                            if (appl == oappl)
                                continue;
                            // and all other services of this other application
                            foreach (ServiceEntity osvc in oappl.DeployedServices)
                            {
                                if (string.IsNullOrWhiteSpace(osvc.CleanProtectedEndpoint))
                                    continue;
                                Uri thisOprotEndPoint = new Uri(osvc.CleanProtectedEndpoint);
                                string thisOhost = thisOprotEndPoint.Host;
                                int thisOport = thisOprotEndPoint.Port;
                                if (thisOhost.Equals(thisHost) && thisPort == thisOport)
                                    others.Add(osvc.VerboseNameInDomain);
                            }
                            if (others.Count > 0) 
                            {
                                mixture.Add(oappl.VerboseName2InDomain + " -- " + string.Join(", ", others));
                                others.Clear();
                            }
                            // and attach all the other apps found to have the same hostname in their endpoint
                        }
                        if (mixture.Count > 0)
                        {
                            oneService.AppendLine("      Service " + svc.Name + " " + svc.ProtectedEndpoint + ">>");

                            foreach (string s in mixture)
                                oneService.AppendLine("       "  + s);
                            mixture.Clear();
                        }
                        // which will generate an outptu like: application app1 protEndpoint service1 EP-1 host1, service2 EP-2 host1
                    }
                    // add this appication to the output only if we have overlap 
                    if (oneService.Length > 0 )
                    {
                        result.Append(appl.VerboseName2InDomain);
                        result.Append(oneService);
                        oneService.Clear();
                    }
                    // The warning is rewritten after every application that has services, so it
                    // always holds everything collected so far.
                    warning = result.ToString();
                }
            }
            return true;
        }

        /// <summary>
        /// if we have many addresses: find all of those that relates to other addresses (may be the same address)
        /// and construct a suggestion
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public bool SplitSuggestions(out List<(HashSet<AddressEntity>, HashSet<ApplEntity>, String)> result)
        {
            result = new List<(HashSet<AddressEntity>, HashSet<ApplEntity>, string)>();
            // With fewer than two addresses there is nothing to split, so the result is left empty
            // and false is returned.
            if (Addresses.Count < 2)
                return false;
            Dictionary<AddressEntity, HashSet<ApplEntity>> result1 = new Dictionary<AddressEntity, HashSet<ApplEntity>>();

            Dictionary<AddressEntity, Dictionary<ApplEntity, List<EndpointEntity>>> addrEps = new Dictionary<AddressEntity, Dictionary<ApplEntity, List<EndpointEntity>>>();
            Dictionary<ApplEntity, HashSet<AddressEntity>> apAddr = new Dictionary<ApplEntity, HashSet<AddressEntity>>();
            // number the addresses
            foreach (AddressEntity hostAddress in m_addresses)
            {
                HashSet<ApplEntity> apls = new HashSet<ApplEntity>();
                Dictionary<ApplEntity, List<EndpointEntity>> eps = new Dictionary<ApplEntity, List<EndpointEntity>>();
                foreach (ApplEntity appl in DeployedApplications)
                {
                    foreach (ServiceEntity svc in appl.Services)
                    {
                        foreach (EndpointEntity ep in svc.Endpoints)
                        {
                            if (string.IsNullOrWhiteSpace(ep.ProtectedEndpoint)) continue;
                            if (ep.ProtectedEndpoint.Contains(hostAddress.Address))
                            {
                                apls.Add(appl);
                                List<EndpointEntity> tmp;
                                if (!eps.TryGetValue(appl, out tmp))
                                {
                                    // The appplication is not listed by this address
                                    //  dds it...
                                    tmp = new List<EndpointEntity>();
                                    eps.Add(appl, tmp);
                                }
                                // in any add this Endpoint to the list
                                tmp.Add(ep);
                                // the application refers to an endpoint with this hostAddress
                                // add an entry in the AppHost dict.
                                HashSet<AddressEntity> tmp1;
                                if (apAddr.TryGetValue(appl, out tmp1))
                                    tmp1.Add(hostAddress);
                                else
                                {
                                    tmp1 = new HashSet<AddressEntity>() { hostAddress };
                                    apAddr.Add(appl, tmp1);
                                }
                            }
                        }
                    }
                }
                // addrEps is filled here but nothing below reads it.
                if (eps.Count > 0 )
                    addrEps.Add(hostAddress, eps);
                // Every address gets an entry, even one with no applications, so result1 is never
                // empty once the early return above has passed; the else branch further down
                // therefore never runs from here.
                result1.Add(hostAddress, apls);
            }
            // form a result dictionary that contains all the hosts as keys
            if (result1.Count > 0)
            {
                foreach (KeyValuePair<AddressEntity, HashSet<ApplEntity>> oneAddr in result1)
                {
                    HashSet<AddressEntity> allAddresses = new HashSet<AddressEntity>() { oneAddr.Key };
                    HashSet<ApplEntity> allAppls = new HashSet<ApplEntity>(oneAddr.Value);
                    // we know that the key that describe  one address entry
                    // list contains all the apps on this Host that refers to this address
                    foreach (ApplEntity appl in oneAddr.Value)
                    {
                        // if the Appl may be here on this host with another identity add that identity
                        // to the list
                        if (apAddr[appl].Count > 1)
                        {
                            foreach (AddressEntity a in apAddr[appl])
                            {
                                allAddresses.Add(a);
                            }
                        }
                    }
                    // Groups with the same set of addresses are merged into one, and their
                    // application sets are united.
                    int inList = result.FindIndex((e) => e.Item1.SetEquals(allAddresses));
                    if (inList < 0)
                    {
                        result.Add((allAddresses, allAppls, "Merged"));
                    }
                    else
                    {
                        // This is valid only if we actually do have a different set of services on
                        // this instance
                        if (!allAppls.SetEquals(result[inList].Item2))
                            result[inList].Item2.UnionWith(allAppls);
                    }
                }
            }
            else
            { 
                foreach(AddressEntity ad in m_addresses)
                {
                    HashSet<AddressEntity> oneAddress = new HashSet<AddressEntity>() { ad };
                    HashSet<ApplEntity> allAppls = new HashSet<ApplEntity>();
                    result.Add((oneAddress, allAppls, ""));
                }
            }

            return true;
        }

        /// <summary>
        /// if we have many addresses: find all of those that relates to other addresses (may be the same address)
        /// and construct a suggestion
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public bool SplitSuggestionsOrg(out List<(HashSet<AddressEntity>, HashSet<ApplEntity>, String)> result)
        {
            result = new List<(HashSet<AddressEntity>, HashSet<ApplEntity>, string)>();
            if (Addresses.Count < 2)
                return false;
            Dictionary<AddressEntity, HashSet<ApplEntity>> result1 = new Dictionary<AddressEntity, HashSet<ApplEntity>>();

            Dictionary<ApplEntity, HashSet<AddressEntity>> apAddr = new Dictionary<ApplEntity, HashSet<AddressEntity>>();
            // number the addresses
            foreach (AddressEntity hostAddress in m_addresses)
            {
                HashSet<ApplEntity> apls = new HashSet<ApplEntity>();
                foreach (ApplEntity appl in DeployedApplications)
                {
                    foreach (ServiceEntity svc in appl.Services)
                    {
                        foreach (EndpointEntity ep in svc.Endpoints)
                        {
                            if (string.IsNullOrWhiteSpace(ep.ProtectedEndpoint)) continue;
                            if (ep.ProtectedEndpoint.Contains(hostAddress.Address))
                            {
                                apls.Add(appl);
                                // the application refers to an endpoint with this hostAddress
                                // add an entry in the AppHost dict.
                                HashSet<AddressEntity> tmp;
                                if (apAddr.TryGetValue(appl, out tmp))
                                    tmp.Add(hostAddress);
                                else
                                {
                                    tmp = new HashSet<AddressEntity>() { hostAddress };
                                    apAddr.Add(appl, tmp);
                                }
                            }
                        }
                    }
                }
                result1.Add(hostAddress, apls);
            }
            // form a result dictionary that contains all the hosts as keys
            if (result1.Count > 0)
            {
                foreach (KeyValuePair<AddressEntity, HashSet<ApplEntity>> oneAddr in result1)
                {
                    HashSet<AddressEntity> allAddresses = new HashSet<AddressEntity>() { oneAddr.Key };
                    HashSet<ApplEntity> allAppls = new HashSet<ApplEntity>(oneAddr.Value);
                    // we know that the key that describe  one address entry
                    // list contains all the apps on this Host that refers to this address
                    foreach (ApplEntity appl in oneAddr.Value)
                    {
                        // if the Appl may be here on this host with another identity add that identity
                        // to the list
                        if (apAddr[appl].Count > 1)
                        {
                            foreach (AddressEntity a in apAddr[appl])
                            {
                                allAddresses.Add(a);
                            }
                        }
                    }
                    int inList = result.FindIndex((e) => e.Item1.SetEquals(allAddresses));
                    if (inList < 0)
                    {
                        result.Add((allAddresses, allAppls, "Merged"));
                    }
                    else
                    {
                        // This is valid only if we actually do have a different set of services on
                        // this instance
                        if (!allAppls.SetEquals(result[inList].Item2))
                            result[inList].Item2.UnionWith(allAppls);
                    }
                }
            }
            else
            {
                foreach (AddressEntity ad in m_addresses)
                {
                    HashSet<AddressEntity> oneAddress = new HashSet<AddressEntity>() { ad };
                    HashSet<ApplEntity> allAppls = new HashSet<ApplEntity>();
                    result.Add((oneAddress, allAppls, ""));
                }
            }

            return true;
        }

        /// <summary>
        /// May absorb host checks if a joint operation on two hosts is legal.
        /// You cannot, for example, join two hosts that belong to different service domains,
        /// or, if one is an infrastructure host, and the other is not
        /// </summary>
        /// <param name="otherHost"></param>
        /// <param name="warning"></param>
        /// <returns></returns>
        public bool MayAbsorbHost( HostEntity otherHost , out string warning)
        {
            warning = "";
            if (otherHost == null)
                return false;
            if (Deleting)
            {
                warning = warning + "'"+e_name + "' is being deleted. Possible internal error!";
                return false;
            }
            if (otherHost.Deleting)
            {
                warning = warning + "'" + otherHost.Name + "' is being deleted. Possible internal error!";
                return false;
            }

            if (m_serviceDomain != otherHost.ServiceDomain)
            {
                warning = warning + "'" + e_name + "' is in service domain " + m_serviceDomain?.Name + ", while '" + otherHost.Name
                         + "' is in service domain " + otherHost.ServiceDomain?.Name;
                return false;
            }

            // HostingEnv may be null when the host was never attached, in which case its name is
            // left empty in this message.
            if (HostingEnv != otherHost.HostingEnv)
                warning += e_name + " is hosted in " + HostingEnv?.Name + ", while the host: " + otherHost.Name
                         + " is/was hosted in " + otherHost.HostingEnv?.Name;


            if (m_isInfrastructureHost != otherHost.IsInfrastructureHost)
            {
                string this_is = m_isInfrastructureHost ? "" : "not";
                string that_is = otherHost.IsInfrastructureHost ? "is." : "is not.";
                warning += " '" + e_name + "' is " + this_is + " infrastructure ( while '" + otherHost.Name + that_is;
                return false;
            }
            // The hosting-environment text built above is dropped here, so a mismatch of
            // environments alone never blocks absorption.
            warning = "";
            return true;

        }

        /// <summary>
        /// Join host absorbs otherHost. Copies all the addresses from otherHost, and then deletes otherHost
        /// We are a bit brutal in this JoinHost method determining that one of the host is just a stovepipe
        /// Which may not be true. 
        /// </summary>
        /// <param name="otherHost"></param>
        /// <param name="warning"></param>
        /// <returns></returns>
        public bool JoinHost( HostEntity otherHost , out string warning)
        {
            // MayAbsorbHost clears the warning when it returns true, so a differing hosting
            // environment does not stop the join and leaves no warning.
            if (!MayAbsorbHost(otherHost, out warning))            
                return false;
            if (m_isInfrastructureHost)
            {
                takeOverAddressesOf(otherHost);
                // There is one or more intermediaries that previously was attached to one host, and now needs to be 
                // attached to the new host instance
                foreach (IntermediaryEntity ie in SoaBrowser.GetIntermediariesFor(ServiceDomain))
                {
                    if (ie.Host == otherHost)
                    {
                        ie.SetHost(this);
                        OutputLog.LOG("Hosts: " + Name + ", " + otherHost.Name + " joined for Intermediary " + ie.Name, OutputLog.LOG_TYPE.ERROR);
                    }
                }
                // the other host no longer hosts any intermediary
                otherHost.IsInfrastructureHost = false;
            }
            else
            {
                takeOverAddressesOf(otherHost);
                // we will need to replace the applications
                List<ApplEntity> newApps = new List<ApplEntity>();
                newApps.AddRange(otherHost.DeployedApplications);
                foreach (ApplEntity app in newApps)
                {
                    otherHost.RemoveDeployedApplication(app);
                    AddDeployedApplication(app);
                }
            }
            // then make other other host delete itself...
            otherHost.Delete();
            OutputLog.LOG("Host: " + Name + " absorbed " + otherHost.Name + ". Service Domain: " + ServiceDomain.Name, OutputLog.LOG_TYPE.ERROR);
            return true;
        }

        private void takeOverAddressesOf(HostEntity otherHost)
        {
            // we need to take over all the addresses which we will remove from
            // the other object, then assign to our selves
            string s = "";
            // The addresses are copied first because RemoveAddress changes otherHost.Addresses,
            // and changing a list while iterating over it throws.
            List<AddressEntity> otherList = new List<AddressEntity>();
            otherList.AddRange(otherHost.Addresses);
            foreach (AddressEntity ip in otherList)
            {
                otherHost.RemoveAddress(ip, out s);
                // AddAddress can refuse an address from another service domain; the warning is
                // discarded, so such an address ends up detached from both hosts.
                AddAddress(ip, out s);
            }
        }

        /// <summary>
        /// RemoveApplication is similar to DeployApplication or , AddApplication, just a reverse mechanism
        /// </summary>
        /// <param name="app"></param>
        /// <returns></returns>
        public bool RemoveDeployedApplication(ApplEntity app)
        {
            // RemoveHost on the application runs even when the application was not on this host's
            // list.
            if (m_deployedApplications.Contains(app))
                m_deployedApplications.Remove(app);
            return app.RemoveHost();
        }

        public bool AddDeployedApplication(ApplEntity app)
        {
            m_lastError = "";
            // An application is moved, not shared: it is first removed from its former host so
            // that it never appears in two hosts' lists.
            if ( app.Host != null && app.Host != this )
            {   // I'm assigning the application to a new host
                app.Host.RemoveDeployedApplication(app);
            }
            // A second add of the same application only refreshes the application's host link and
            // does not duplicate the entry.
            if (m_deployedApplications.Contains(app))
                return app.SetHost(this, app.Infrastructure);
            if (app.EntityRealm != Realm.Deployment)
            {
                m_lastError = "Attmpt to add application" + app.VerboseName + " from the realm '" + app.EntityRealm.ToString() + "'";
                return false;
            }
            // The list is changed only when SetHost succeeds, so the host's list and the
            // application's Host stay in step; on failure the reason is copied from the
            // application.
            if ( app.SetHost(this , app.Infrastructure) )
            {
                m_deployedApplications.Add(app);
                return true;
            }
            m_lastError = app.m_lastError;
            return false;
        }

        /// <summary>
        /// try to add an Application to the Host, may fail if the application has services
        /// with address different from the hosts actual address
        /// If the application is already assigned to another DeployedHost, the "mayAdd" argument is set to true.
        /// This means that it is possibly something weird with the Host instance made available to the atool
        /// In such instance, mayAdd may be modifired by the user using a dialog box asking the user to analyze the
        /// situation
        /// </summary>
        /// <param name="appl"></param>
        /// <param name="mayAdd"></param>
        /// <param name="warning"></param>
        /// <returns></returns>
        public bool TryAddApplicationClean(ApplEntity appl, out bool mayAdd, out string warning)
        {
            // Only an application without a host is added directly; every other path returns false
            // and leaves the decision to the caller through mayAdd and the warning.
            if (appl.Host == null)
            {
                if (AddDeployedApplication(appl))
                {
                    warning = "";
                    mayAdd = false;
                    return true;
                }
                warning = m_lastError;
                mayAdd = false;
                return false;
            }
            // When the application's service endpoints name a host, this compares that name with
            // the addresses of both the new and the current host to choose between a friendly
            // warning, a refusal (mayAdd false), and a warning that neither matches.
            if (appl.HasHostAddressFromService && appl.Host != this)
            {
                // we don't want to assign the appl to the host if the protected endpoint is
                // bound to a different host
                bool theSameHost = false;
                string appHostAddr = appl.GetHostReference();
                // if the application host address is amoingst this given hosts's address list
                // but not in the same order we do NOT want to warn
                foreach (AddressEntity addr in m_addresses)
                    if (addr.Address.Equals(appHostAddr) )
                    {
                        theSameHost = true;
                        break;
                    }
                if (theSameHost)
                {
                    // we are trying to assign an application and the hosts hostaddress would match the derived host address
                    // we want to have a rather friendly response
                    warning = "Reassigning host to an Application with services. The host to be assigned matches the address deduced from the provided services.";
                    mayAdd = true;
                }
                else
                {
                    // we want to make sure they are different, and not the same object with a permuted address list
                    foreach (AddressEntity addr in appl.Host.Addresses)
                        if (addr.Address.Equals(appHostAddr) )
                        {
                            theSameHost = true;
                            break;
                        }
                    if (theSameHost)
                    {
                        warning = "Application " + appl.VerboseName + " is already assigned to host " + appl.Host.VerboseNameInDomain +
                                  " (protected endpoint address " + appHostAddr + ").";
                        mayAdd = false;
                    }
                    else
                    {
                        warning = "Reassigning host to an Application with services. Neither the new host assignment nor the existing one (" +
                                  appl.Host.VerboseNameInDomain + ") have the address deduced from the provided services: " + appl.HostAddress + ".";
                        mayAdd = true;
                    }
                }
            }
            else
            {
                warning = "Application " + appl.VerboseName + " is already assigned to host " + appl.Host.VerboseNameInDomain;
                mayAdd = true;
            }
            return false;
        }

        public override void Delete()
        {
            if (m_deleting)
                return;
            string reason;
            // Deletion is refused by exception, not by return value, so callers such as JoinHost
            // must empty the other host's applications before calling Delete.
            if (!MayBeDeleted(out reason))
                throw new Exception("Trying to force a Host Delete while: "+reason);
            // The flag is set before the addresses are deleted, so a re-entrant Delete from an
            // address or from SoaBrowser returns at the guard above instead of recursing.
            m_deleting = true;            
            foreach (AddressEntity a in m_addresses)
                a.Delete();
            // After this the address list is null; the string helpers below check for null, but
            // Addresses, HostAddresses, Comments and AddressAdd still read the field directly and
            // must not be used on a deleted host.
            m_addresses = null;
            SoaBrowser.DeleteHost(this);
            m_serviceDomain = null;
        }

        /// <summary>
        /// tells if the object may be deleted
        /// </summary>
        /// <param name="warning"></param>
        /// <returns></returns>
        public bool MayBeDeleted(out string warning)
        {
            // Policy requirement and services are not checked here, so a host that IsRequired only
            // by policy can still be deleted.
            if (m_deployedApplications.Count > 0)
            {
                warning = "Cannot be deleted, has deployed applications!";
                return false;
            }
            if (m_isInfrastructureHost)
            {
                warning = "This server hosts an intermediary and cannot be deleted!";
                return false;
            }
            warning = "You may need to restart the Reconciler after the delete";
            return true;
        }

        /// <summary>
        /// MoveTo moves update the parent pointer for the parent,
        /// sets the internal parent to the new instance
        /// and then removes the node from the old parent, and adds it to the new parent
        /// </summary>
        /// <param name="newOwner"></param>
        public void MoveTo(HostingEntity newOwner)
        {
            try
            {
                // Moving to the current environment does nothing; any failure while detaching or
                // attaching is logged rather than thrown.
                if (newOwner == HostingEnv)
                    return;

                Parent.RemoveChild(this);
                newOwner.AddHost(this);
            }
            catch (Exception e)
            {
                PROCESS_EXCEPTION("Internal Error in moving Host: " + Name + " to hosting: " + newOwner.Name, e);
            }
        }


        public override bool isEqual(Entity other,out string different)
        {
            different = "";
            string nameDiff = string.Empty;
            // Comparing with an entity that is not a host reports "equal", with no difference
            // text.
            if (other is not HostEntity otherHost)
            {
                return true;
            }

            List<string> differentProps = new List<string>();
            // Check name difference
            if (!Name.Equals(otherHost.Name))
            {
                nameDiff = ">> Names different: " + DisplayName + " != " + otherHost.DisplayName;
            }

            // Check for difference of addresses in both directions
            IEnumerable<AddressEntity> diffInThis = Addresses.Except(otherHost.Addresses, new AddressComparer());
            IEnumerable<AddressEntity> diffInOther = otherHost.Addresses.Except(Addresses, new AddressComparer());


            if (diffInThis.Any())
            {
                List<string> aItems = diffInThis.ToList().ConvertAll(x => x.Address);
                differentProps.Add("Addresses only in the first: " + UtilString.UpTo(string.Join(", ", aItems), 90));
            }
            if (diffInOther.Any())
            {
                List<string> aItems = diffInOther.ToList().ConvertAll(x => x.Address);
                differentProps.Add("Addresses only in the second: " + UtilString.UpTo(string.Join(", ", aItems), 90));
            }
            bool nameMustBeShown = !string.IsNullOrEmpty(nameDiff);

            if (differentProps.Count > 0 || nameMustBeShown)
            {
                if (!nameMustBeShown)
                    nameDiff = ">>Names equal: " + DisplayName;
                if (differentProps.Count == 0)
                    different = nameDiff;
                else
                   different = nameDiff + " >> " + string.Join(", ", differentProps);
                return false;
            }
            return true;
        }

        /// <summary>
        /// This version of SaveToDbRow is used when storing a new object to the DB
        /// the new ID is allocated from SoaBrowser's NextHostId() utility method,
        /// then the record is written to the database using SaveToDbRow()
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        public long SaveNewToDbRow(DataRow row)
        {
            // A fresh id is drawn on every call, so calling this twice for the same host allocates
            // two ids; the host must be attached to a hosting environment before the row is
            // filled, because HostingEnv.IdDB is read two lines below.
            e_id = SoaBrowser.NextHostId();
            // Sometime the data is updated somewhere between the plugins and the reconciler
            // in such instance the host may not have been completely initialized with its parent
            // pointer hosting env.
            if (HostingEnv == null)
                SoaBrowser.DefaultHostingEnv.AddHost(this);
            row["id"] = e_id;
            // HostingEnv is never null here, since the step above attaches a host that has no
            // parent to the default hosting environment.
            row["InfrastructureDomain"] = HostingEnv.IdDB; // to make sure its not 'null'
            row["uuidExt"] = e_uuid;
            if (SaveToDbRow(row))
                return e_id;
            else
                return -1;
        }

        public void SetName(string newName)
        {
            e_name = newName;
        }

        public override string DisplayName
        {
            get
            {
                return Name + "[" + ServiceDomainName + "]";
            }
        }

        public string GetVerboseName()
        {
            string result = e_name + "{";
            foreach (AddressEntity a in m_addresses)
                result += " " + a.DisplayName;
            return result + " }";
        }

        private string allApplNames()
        {
            int cnt = m_deployedApplications.Count;
            if (cnt == 0) return "";
            string result = m_deployedApplications[0].Name ?? "";
            for (int i = 1; i < cnt; i++)
                result += ", " + m_deployedApplications[i].Name;
            return result;
        }

        /// <summary>
        /// search through the ordered for an address that is equal to the given hostAddress
        /// in matters of the string comparison operation. 
        /// </summary>
        /// <param name="anHostAddress"></param>
        /// <returns></returns>
        public AddressEntity MatchingAddress(string anHostAddress)
        {
            // This lookup ignores letter case, unlike the comparisons in TryAddApplicationClean.
            return m_addresses.Find(adr => adr.Address.Equals(anHostAddress, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// This is triggered when the user clikcs on the TREEVIEW Node the owns this EntityInstance
        /// it is not the DisplayName of the Host but the actual plain old Name. The DisplayName counts
        /// on the DataRoot always being the SoaBrowser.DataRoot
        /// </summary>
        /// <param name="grid"></param>
        /// <returns></returns>
        public override bool PopulateOwnDataGrid(System.Windows.Forms.DataGridView grid, int startRow = 0, bool allowEdit = true)
        {
           
            try
            {
                grid.Tag = this; // THERE IS NO CONTEXT MENU, this binds the events from the grid clicks to this entity
                grid.Rows.Clear();
                // the property name is currently hardcoded to "property"-"value"
                // later we may want to dynamically change this information
                PopulateGridPropertyNames(grid, startRow); // this is a virtual method found in the base type SoaEntity
                int x = startRow;
                // The row order must match ownGridSetup: name, ip, dns, description, services,
                // comment, applications, required.
                SetTextOwnGrid(grid, x++, Name , allowEdit );

                SetTextOwnGrid(grid, x++, IpAddressesString);
                SetTextOwnGrid(grid, x++, DnsNames);

                SetTextOwnGrid(grid, x++, e_description  , allowEdit);
                SetTextOwnGrid(grid, x++, HasServices.ToString());
                SetTextOwnGrid(grid, x++, CommentString); // Comment in the owngrid there is only one comment for a host. For app's each IP may have a comment, as they have different IP's
                SetTextOwnGrid(grid, x++, allApplNames());
                SetTextOwnGrid(grid, x++, IsRequired.ToString());//Required by application

                grid.ClearSelection();
                return true;
            }
            catch (System.Exception e)
            {
                OutputLog.PROCESS_EXCEPTION("Internal Error in HostEntity.PopulateOwnDataGrid, Host: " + Name, e, false);
                return false;
            }
        }

        // We will need to keep track of the rowindex returned from one of the calls to subObject or own grid
        // ,when we are updating the individual cell content back into the property the processes might have
        // to know what row number we are looking at.
        override internal List<Tuple<string, string>> ownGridSetup()
        {
            return new List<Tuple<string, string>>() { new Tuple<string, string>(NameProp, "Name"),
                new Tuple<string, string>("ip", "Ip Address(es)"),
                new Tuple<string, string>("dns", "DNS Name(s)"),
                new Tuple<string, string>("description", "Description"),
                new Tuple<string, string>("svcs", "Has Services"),
                new Tuple<string, string>("comment", "Comments"),
                new Tuple<string, string>("aps", "Applications"),
                new Tuple<string, string>("req", "Is Required")
            };
        }

        public override bool PopulateDataGridRow(DataGridViewRow row, int startColumn = 0)
        {
            try
            {
                row.Tag = this;  // And as we click the grid, we will get this entity instance made available to us
                // The cells are filled in the order of c_gridColNames; the boolean values are
                // stored in text cells.
                int ncol = startColumn;
                ((DataGridViewTextBoxCell)row.Cells[ncol++]).Value = IpAddressesString;
                ((DataGridViewTextBoxCell)row.Cells[ncol++]).Value = DnsNames;
                ((DataGridViewTextBoxCell)row.Cells[ncol++]).Value = e_name;
                ((DataGridViewTextBoxCell)row.Cells[ncol++]).Value = e_description;
                ((DataGridViewTextBoxCell)row.Cells[ncol++]).Value = HasServices;
                ((DataGridViewTextBoxCell)row.Cells[ncol++]).Value = CommentString;
                ((DataGridViewTextBoxCell)row.Cells[ncol++]).Value = allApplNames();
                ((DataGridViewTextBoxCell)row.Cells[ncol++]).Value = IsRequired;
                return true;
            }
            catch (System.Exception e)
            {
                OutputLog.PROCESS_EXCEPTION("--Internal Error in HostEntity.PopulateDataGridRow, row: " + row.DataGridView.Name, e,false);
                return false;
            }
        }

        public override bool UpdateFromGrid(DataGridView grid, int rowIndex, int columnIndex, bool ownGrid = false)
        {
            DataGridViewTextBoxCell cell = (DataGridViewTextBoxCell)grid.Rows[rowIndex].Cells[columnIndex];
            // A non-string value in the cell makes this cast throw, and only the name and
            // description columns are saved; every other column returns false.
            string thisValue = cell.Value == null ? "" : (string)(cell.Value);

            int fieldIndex = !ownGrid ? columnIndex
                : rowIndex == c_ownRowOfName ? c_indexOfName
                : rowIndex == c_ownRowOfDesc ? c_indexOfDesc : -1;
            switch (fieldIndex)
            {
                case c_indexOfName:
                    e_name = thisValue;
               
                    return true;
                case c_indexOfDesc:
                    e_description = thisValue;
                    
                    return true;
                default:
                    return false;
            }
        }

        private string commentString()
        {
            if (m_addresses == null) return "";
            int cnt = m_addresses.Count;
            if (cnt == 0) return "";
            string result = m_addresses[0].CommentString;
            for (int i = 1; i < cnt; i++)
                result += " // " + m_addresses[i].CommentString;
            return result;
        }

        private string ipAddressesString()
        {
            if (m_addresses == null || m_addresses.Count == 0) return "";
            return string.Join(" / ", m_addresses.FindAll(a => !a.IsDnsName));
        }

        private string dnsNamesString()
        {
            if (m_addresses == null || m_addresses.Count == 0) return "";
            return string.Join(" / ", m_addresses.FindAll(a => a.IsDnsName));
        }


        public string AddressesString(string delimiter = ", ")
        {
            if (m_addresses == null || m_addresses.Count == 0) return "";
            return string.Join(delimiter, m_addresses);
        }


        public override string ToString()
        {
            // e_description must not be null here, or Length throws.
            return VerboseNameInDomain + (e_description.Length > 0 ? " [" + e_description + "]" : "");
        }

        public override string DisplayImageKey()
        {
            return "host";
        }

        public static readonly GridDefinition TypeGridDef = new GridDefinition(c_gridColNames, c_gridHeaders, c_gridColWritable, c_gridColTypes);

        #endregion
    }

}
