/*
 * Models one gateway endpoint of an application service: its identity on the intermediary, its
 * resolution and protected paths, its flags, and its links to consuming applications and to other
 * endpoints it cascades to or from. Instances are filled from a database row by LoadFromDB and
 * written back by SaveToDbRow or SaveNewToDbRow, which encrypts and decrypts the protected
 * endpoint along the way. The same fields drive two grid layouts (one row per endpoint, or one
 * property per row), XML export and the tree icon choice. Cascading is a two-sided link:
 * SetCascadedTo sets this endpoint's target and registers this endpoint in the target's
 * m_cascadedFrom list, and Infrastructure then takes its value from the target.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

using ApiUseInfo;

namespace SelroRel
{
	/// <summary>
	/// Endpoint for a single application's service, provided by an intermediary (=gateway) of a specific environment.
	/// </summary>
	public abstract class EndpointEntity : SoaEntity, IComparable
	{
		/// <summary>
		/// Icon indices shared by every endpoint; they are set from outside, and ImageIndex and
		/// SelectedImageIndex only choose among them.
		/// </summary>
		public static int ImageIdx { get; set; }
		public static int SelectedImageIdx { get; set; }
		public static int ImageIdxExt { get; set; }
		public static int SelectedImageIdxExt { get; set; }
		public static int ImageIdxInfra { get; set; }
		public static int SelectedImageIdxInfra { get; set; }
		public static int ImageIdxDisabled { get; set; }

		/// <summary>
		/// Checks run in a fixed order: a disabled endpoint always gets the disabled icon, then
		/// external beats infrastructure, so an enabled external infrastructure endpoint still
		/// shows ImageIdxExt.
		/// </summary>
		public override int ImageIndex { get
			{
				if (!IsEnabled)
					return ImageIdxDisabled;
				if (!IsExternal)
				{
					if (!Infrastructure)
						return ImageIdx;
					return ImageIdxInfra;
				}
				return ImageIdxExt;
			} }

		/// <summary>
		/// Same decision order as ImageIndex; a disabled endpoint uses the same icon whether
		/// selected or not.
		/// </summary>
		public override int SelectedImageIndex {
			get {
				if (!IsEnabled)
					return ImageIdxDisabled;
				if (!IsExternal)
				{
					if (!Infrastructure)
						return SelectedImageIdx;
					return SelectedImageIdxInfra;
				}
				return SelectedImageIdxExt;
			} }

		/// <summary>
		/// The chosen service name to be both in the registration and in the proper filter.
		/// By default, for non-soap endpoints it has to be the given name, i.e. the path without slashes.
		/// SOAP endpoints instead are not necessarily published from the APP - only from its intermediaries.
		/// </summary>
		internal string m_serviceNameRationale = "";
		/// <summary>
		/// Service name read from the WSDL; ChosenServiceName uses ServiceName only when
		/// m_isServiceNameFromWSDL is set for a SOAP endpoint.
		/// </summary>
		protected string m_serviceNameWsdl = "";
		/// <summary>
		/// Endpoints whose m_cascadedTo points here; addCascade fills it without duplicates and
		/// RemoveCascadedFrom takes entries out.
		/// </summary>
		internal List<EndpointEntity> m_cascadedFrom = new List<EndpointEntity>();
		internal string m_applicationName = "";
		internal string m_applicationVersion = "";
		internal string m_protectedEndpoint = "";
		internal string m_definitionName = "";
		internal string m_serviceName = "";
		internal string m_targetNamespace = "";
		internal string m_policyManagerPath = "";
		internal string m_hostReference = "";
		internal string m_protEpHost = "";
		/// <summary>
		/// Raw path part of the protected endpoint; createCleanProtected derives and caches
		/// m_protEpButHostClean from it.
		/// </summary>
		internal string m_protEpButHost = "";
		/// <summary>
		/// Lazily filled caches for CleanResolutionPath and CleanProtectedEndpointButHost; an empty
		/// value means "not yet computed", so an empty result is recomputed on every read.
		/// </summary>
		protected string m_resPathClean = "";
		protected string m_protEpButHostClean = "";
		/// <summary>
		/// The realm argument is ignored; every realm gets the same static grid definition.
		/// </summary>
		public static GridDefinition TypeGridDefinition(Realm realm)
		{
			return TypeGridDef;
		}
		public override GridDefinition EntityGridDefinition()
		{
			return TypeGridDef;
		}

		private static readonly List<string> c_gridColNames = new List<string>
			{// each name MUST be the name of a property in this class very exactly as written below!!!
				"serviceName", "intermediaryGivenName", "intermediaryGivenId",
				"intermediaryGivenVersion", "policyVersion", "resolutionPath", "protectedEndpoint",
				"enabled", "infra", "soap", "cascaded", "intermediary", "lastUpdate",
				"targetNameSpace", "definitionName", "policyManagerPath",
				"urlWSDL", "urlRegistryFolder"
				};

		private static List<string> c_commonHeaders = new List<string>
			{
				"Endpoint Name", "Endpoint ID", "Version", "Policy V.", "Resolution Path", "Protected Endpoint",
				"Enabled", "Infrastructure Flags", "SOAP", "Cascade", "Intermediary", "Last Update", "Target Namespace",
				"Definition Name", "Policy Mgr Path", "url WSDL", "url Registry"
			};
		private static List<string> c_gridHeadersBegin = new List<string>
		{
			"Service"
		};

		/// <summary>
		/// 1 leading "Service" header plus the 17 common headers gives 18, one per entry of
		/// c_gridColNames and c_gridColTypes, in the same order.
		/// </summary>
		private static readonly List<string> c_gridHeaders = c_gridHeadersBegin.Concat(c_commonHeaders).ToList();

		/// <summary>
		/// One false per column name, so the list length always matches c_gridColNames and no grid
		/// column is writable.
		/// </summary>
		private static readonly List<bool> c_gridColWritable = c_gridColNames.Select(x => false).ToList();

		/// <summary>
		/// Only positions 3 and 4 are numeric, matching intermediaryGivenVersion and policyVersion,
		/// which PopulateDataGridRowFilter writes as integers.
		/// </summary>
		private static readonly List<GridCellCode> c_gridColTypes = new List<GridCellCode>
		{
			GridCellCode.Text, GridCellCode.Text, GridCellCode.Text,
			GridCellCode.Num, GridCellCode.Num, GridCellCode.Text, GridCellCode.Text,
			GridCellCode.Text, GridCellCode.Text, GridCellCode.Text, GridCellCode.Text,
			GridCellCode.Text, GridCellCode.Text, GridCellCode.Text, GridCellCode.Text,
			GridCellCode.Text, GridCellCode.Text, GridCellCode.Text
		};

		/// <summary>
		/// Built once from the static lists above, so the four lists must be initialized before
		/// this field; their declaration order above ensures that.
		/// </summary>
		public static readonly GridDefinition TypeGridDef = new GridDefinition(c_gridColNames, c_gridHeaders, c_gridColWritable, c_gridColTypes);
		public static List<string> GridColumnNames { get { return c_gridColNames; } }
		public static List<GridCellCode> GridColumnTypes { get { return c_gridColTypes; } }
		/// <summary>
		/// Builds a new list on each read, equal in content to c_gridHeaders.
		/// </summary>
		public static List<string> GridHeaders { get { return c_gridHeadersBegin.Concat(c_commonHeaders).ToList(); } }

		private static List<string> c_ownGridHeadersBegin = new List<string>
		{
			"Service", "User Given Service Name", "WSDL Service Name", "Additional Info"
		};
		/// <summary>
		/// 4 leading headers plus 17 common headers give the 21 rows that populateGridPropertyNames
		/// and PopulateOwnDataGrid fill.
		/// </summary>
		public static List<string> OwnGridHeaders { get { return c_ownGridHeadersBegin.Concat(c_commonHeaders).ToList(); } }

		public override string OwnGridIndicator =>  (ProvidingApplication != null&& ProvidingApplication.IsExternal) ? "(external service)" : "";

		/// <summary>
		/// The id base is looked up in the Outline realm although the constructor puts endpoints in
		/// the Deployment realm.
		/// </summary>
		public override int IdBase => SoaBrowser.LastDbId(typeof(EndpointEntity), Realm.Outline);

		public override bool IsOutlineRealmOnly => false;

		/// <summary>
		/// The policy assigned to this Application Service Endpoint
		/// </summary>
		public EndpointPolicy Policy { get { return m_tag as EndpointPolicy; ; } }

		/// <summary>
		/// Detailed Policy if Task had U/D flag not 0
		/// </summary>
		public ApiUseInfo.EndpointAccessInfo PolicyAccessInfo {
			// Returns null when no policy is attached or the tag holds another type.
			get {
				if (m_tag is EndpointPolicy)
					return (m_tag as EndpointPolicy).AccessInfo;
				return null;
			}
		}
		/// <summary>
		/// Returns 0 when m_tag is null or its AccessInfo is null; otherwise the algorithm index
		/// from the policy's access info.
		/// </summary>
		public int PolicyAlghorithmIndex { get {
				if ((m_tag!=null) && ((m_tag as EndpointPolicy).AccessInfo is not null))
				{
					return (m_tag as EndpointPolicy).AccessInfo.AccessAlgorithmIdx;
				}
				return 0;
				
				} }

		protected List<string> m_multipleServiceNames = new List<string>();  // other names seen by users

		/// <summary>
		/// The stored string is compared case-insensitively, so "True" and "TRUE" both count; any
		/// other value, including "", is false.
		/// </summary>
		[Export(Exportable.All)]
		public bool IsSoap { get { return e_soap.Equals("true", StringComparison.OrdinalIgnoreCase); } }
		public bool IsEnabled { get { return e_enabled.Equals("true", StringComparison.OrdinalIgnoreCase); } }
		public string IdSoascapeDB { get { return e_id.ToString(); } }
		public string IntermediaryGivenName { get { return e_intermediaryGivenName; } set { e_intermediaryGivenName = value; } }
		public string IntermediaryGivenVersion { get { return e_intermediaryGivenVersion; } }
		public string PolicyVersion { get { return e_policyVersion; } }
		[Export(Exportable.All)]
		public string ResolutionPath { get { return e_resolutionPath; } }
		public string IntermediaryGivenId { get { return e_intermediaryGivenId; } }
		public string Soap { get { return e_soap; } }
		public string Enabled { get { return e_enabled; } }
		/// <summary>
		/// The entity name is the name given on the intermediary, so renaming through
		/// IntermediaryGivenName also changes Name.
		/// </summary>
		public override string Name { get { return e_intermediaryGivenName; } }
		public bool IsGatewayEndpoint { get; set; }
		/// <summary>
		/// External status is inherited from the owning service; with no parent the endpoint is
		/// never external.
		/// </summary>
		public override bool IsExternal => Parent != null && Parent.IsExternal;
		public string LastUpdate { get { return e_lastUpdate; } }
		public string CreationDate { get { return e_creationDate; } }

		// SQLite db varables
		protected List<LinkEntity> m_consumedBy = new List<LinkEntity>();
		/// <summary>
		/// Database id of the intermediary; -1 until LoadFromDB reads it.
		/// </summary>
		internal int e_intermediaryDB = -1;
		public int ServiceDomainIdDB { get { return e_serviceDomainDB; } set { e_serviceDomainDB = value; } }
		public int IntermediaryIdDB { get { return e_intermediaryDB; } set { e_intermediaryDB = value; } }
		internal int e_serviceDomainDB = -1;   // not part of Endpoint but needed for recursive loading from DB
		protected string e_intermediaryGivenName = "";
		protected string e_intermediaryGivenId = "";
		internal string e_policyVersion = "";
		internal string e_intermediaryGivenVersion = "";
		protected string e_resolutionPath = "";
		internal string e_enabled = "";
		internal string e_soap = "";
		internal string e_urlWSDL = "";
		internal string e_serviceNameByUser = "";
		internal string e_lastUpdate = "";
		internal string e_creationDate = "";
		internal string e_urlRegistryFolder = "";

		// runtime functions
		public string UrlWSDL { get { return e_urlWSDL; } set { e_urlWSDL = value; } }
		public string UrlRegistryFolder { get { return e_urlRegistryFolder; } set { e_urlRegistryFolder = value; } }

		public override List<LinkEntity> ConsumedBy { get { return m_consumedBy; } }
		public string ProtectedEndpoint { get { return m_protectedEndpoint; } }
		public string TargetNamespace { get { return m_targetNamespace; } set { m_targetNamespace = value; } }
		public string DefinitionName { get { return m_definitionName; } set { m_definitionName = value; } }
		public string ServiceName { get { return m_serviceName; } }
		/// <summary>
		/// Empty when the endpoint is not attached to a service; PopulateOwnDataGrid shows it as
		/// the first property row.
		/// </summary>
		public string CurrentServiceName { get { return Parent == null ? "" : Parent.Name; } }
		public string ApplicationName { get { return m_applicationName; } }
		public string ApplicationVersion { get { return m_applicationVersion; } }
		public ServiceDomainEntity ServiceDomain { get { return m_serviceDomain; } set { m_serviceDomain = value; } }

		public IntermediaryEntity Intermediary { get { return m_intermediary; } set { m_intermediary = value; } }
		// if false, discovered in runtime or during cascasing
		public bool IsServiceNameFromWSDL { get { return m_isServiceNameFromWSDL; } }
		public bool IsDirectEndpoint { get { return m_isDirectEndpoint; } }
		public string ServiceNameFromWSDL { get { return m_serviceNameWsdl; } }
		/// <summary>
		/// Every direct endpoint gets the same name "x"; others get
		/// "ENDPOINT.&lt;intermediary&gt;.&lt;given name&gt;", which needs m_intermediary set.
		/// </summary>
		public override string UniqueFileName => m_isDirectEndpoint ? "x" : "ENDPOINT." + m_intermediary.Name + "." + e_intermediaryGivenName;
		/// <summary>
		/// Setting the user name also overwrites m_serviceName, so ServiceName and
		/// ChosenServiceName follow it at once.
		/// </summary>
		public virtual string ServiceNameByUser { get { return e_serviceNameByUser; } set { e_serviceNameByUser = value; m_serviceName = value; } }
		/// <summary>
		/// Priority: a non-empty user name wins; else for SOAP with a WSDL-sourced name,
		/// ServiceName; else the intermediary given name. Example: no user name, IsSoap true but
		/// name not from WSDL, so the given name is returned.
		/// </summary>
		public string ChosenServiceName
		{
			get

			{
				if (e_serviceNameByUser != null && e_serviceNameByUser.Length > 0)
					return e_serviceNameByUser;
				if (IsSoap && m_isServiceNameFromWSDL)
					return ServiceName;
				return e_intermediaryGivenName;
			}
		}

		/// <summary>
		/// Throws InvalidCastException if m_parent holds something other than a ServiceEntity;
		/// returns null when there is no parent.
		/// </summary>
		public ServiceEntity Parent { get { return (ServiceEntity)m_parent; } }
		public ApplEntity ProvidingApplication { get {
				if (Parent != null)
					return Parent.Parent;
				return null;
			} }
		public override List<ApplEntity> ConsumedByApplications
		{
			get
			{
				// One entry per link, so an application consuming through two links appears twice;
				// a new list is built on each read.
				List<ApplEntity> appls = new List<ApplEntity>();
				foreach (LinkEntity link in m_consumedBy)
					appls.Add(link.Consumer);
				return appls;
			}
		}
		public string ProtectedEndpointHost { get { return m_protEpHost; } }
		public string HostReference { get { return m_hostReference; } }
		public string ProtectedEndpointButHost { get { return m_protEpButHost; } }
		/// <summary>
		/// The first read with a non-empty result fills the cache; later changes to m_protEpButHost
		/// are not seen while the cache is non-empty.
		/// </summary>
		public string CleanProtectedEndpointButHost { get {
				if (!string.IsNullOrEmpty(m_protEpButHostClean))
					return m_protEpButHostClean;
				return createCleanProtected();
			} }
		public string CleanResolutionPath {
				get
				{
					if (!string.IsNullOrEmpty(m_resPathClean))
						return m_resPathClean;
					return createCleanResolution();
				}
			}

		/// <summary>
		/// Keeps the text before the first '*', '{', '$' or '?', then drops at most one trailing
		/// '/' and then at most one trailing ':'. Example: "/orders/{id}" gives "/orders/" then
		/// "/orders"; "svc:*" gives "svc:" then "svc".
		/// </summary>
		private string createCleanProtected()
		{
			char[] delims = { '*', '{', '$', '?' };
			m_protEpButHostClean = m_protEpButHost.Split(delims)[0];  // [0] - to consider only the first token

			if (m_protEpButHostClean.Length == 0)
				return m_protEpButHostClean;

			if (m_protEpButHostClean.Last() == '/') {
				// handle ..//**
				m_protEpButHostClean = m_protEpButHostClean.Remove(m_protEpButHostClean.Length - 1);
			}

			if (m_protEpButHostClean.Length == 0)
				return m_protEpButHostClean;

			// The second empty check above guards this Last() call, which would throw on an empty
			// string.
			if (m_protEpButHostClean.Last() == ':')
			{
				m_protEpButHostClean = m_protEpButHostClean.Remove(m_protEpButHostClean.Length - 1);
			}
			return m_protEpButHostClean;
		}

		private string createCleanResolution()
		{
			char[] delims = { '*' };
			m_resPathClean = e_resolutionPath.Split(delims)[0];  // [0] - to consider only the first token

			if (m_resPathClean.Length == 0)
				return m_resPathClean;

			if (m_resPathClean.Last() == '/') {
				// handle ..//**
				m_resPathClean = m_resPathClean.Remove(m_resPathClean.Length - 1);
			}
			return m_resPathClean;
		}

		public EndpointEntity CascadedTo { get { return m_cascadedTo; } }
		public List<EndpointEntity> CascadedFrom { get { return m_cascadedFrom; } }
		/// <summary>
		/// True on either side of a cascade: pointing to another endpoint, or being pointed at by
		/// at least one.
		/// </summary>
		public bool IsCascaded { get { return m_cascadedTo != null || m_cascadedFrom.Count > 0; } }

		/// <summary>
		/// in case the service has multiple name or it is a SOAP webservice.
		/// </summary>
		public List<string> MultipleServiceNames { get { return m_multipleServiceNames; } }

		/// <summary>
		/// A cascading endpoint takes its value from the endpoint it cascades to, following the
		/// chain recursively; otherwise any flag in AllInfraButTunnel counts. Example: flags =
		/// TunnelToAnotherGateway only, with no target, gives false.
		/// </summary>
		public override bool Infrastructure {
			get
			{
				if (m_cascadedTo != null)
					return m_cascadedTo.Infrastructure;
				return ((int)e_flags & (int)Markings.AllInfraButTunnel) > 0;
			}
			// The value is derived from flags and cascade links; write through Flags or
			// InfrastructureService instead.
			set { throw new Exception("Cannot set Infrastructure property for an EndpointEntity"); }
		}
		public string InfrastructureDisplayName
		{
			get {
				// Direct endpoints show the base entity name; others show "intermediary:given
				// name" and need m_intermediary set.
				if (!m_isDirectEndpoint)
					return m_intermediary.Name + ":" + e_intermediaryGivenName;
				return e_name;
			}
		}

		public Markings Flags
		{
			get { return e_flags; }
			set { e_flags = value; }
		}
		/// <summary>
		/// Reads true only when the flags equal InfrastructureService exactly, so
		/// InfrastructureService|FTP reads false; setting replaces all flags, including the tunnel
		/// flag set by SetCascadedTo.
		/// </summary>
		public bool InfrastructureService
		{
			get { return e_flags == Markings.InfrastructureService; }
			set {
				if (value)
					e_flags = Markings.InfrastructureService;
				else
					e_flags = Markings.None;
			}
		}
		public string ServiceNameRationale { get { return m_serviceNameRationale; } }
		public List<string> DeleteImplications
		{
			get
			{
				// One display name per consuming link, used to list what a delete would affect;
				// duplicates appear when one consumer has several links.
				List<string> imp = new List<string>();
				foreach (LinkEntity c in m_consumedBy)
					imp.Add(c.Consumer.DisplayName);
				return imp;
			}
		}
		public override string EntityClassName { get { return "Endpoint"; } }
		public override string DisplayName { get { return Intermediary.Name + "::" + IntermediaryGivenName; } }
		/// <summary>
		/// Needs Intermediary and Parent set; the application suffix is added only when the parent
		/// service has one.
		/// </summary>
		public string DisplayName2 { get { return Intermediary.Name + "::" + IntermediaryGivenName + (Parent.Application == null ? "" : " <-- " + Parent.Application?.ToString()); } }

		internal bool m_isDirectEndpoint;
		internal IntermediaryEntity m_intermediary;
		protected bool m_isServiceNameFromWSDL;
		internal EndpointEntity m_cascadedTo;
		internal RestrictionType m_whiteListMask;

		public EndpointEntity()
		{
			// Every endpoint starts in the Deployment realm.
			m_realm = Realm.Deployment;
		}

		/// <param name="tp">tuple of Intermediary Name, Endpoint ID, Resolution Path</param>
		/// <param name="epsInDomain"></param>
		/// <param name="reason"></param>
		public static EndpointEntity GetEndpointFromTuple(Tuple<string, string, string> tp, List<EndpointRegistry> epsInDomain, out string reason)
		{
			// The intermediary must exist by exact name among all intermediaries, otherwise null
			// with a reason; a failed match below returns null with an empty reason.
			reason = "";
			EndpointEntity ret = null;

			// The intermediary must exist by exact name, and the lookup below only considers
			// endpoints of that gateway.
			if (null == SoaBrowser.AllIntermediaries.Find(i => i.Name.Equals(tp.Item1)))
			{
				reason = $"Intermediary with the name {tp.Item1} does not exist!";
				return null;
			}
			// Matching by intermediary-given ID comes first; only when no endpoint of that gateway
			// has the ID is the resolution path tried.
			ret = epsInDomain.Find(ep => tp.Item1.Equals(ep.Intermediary?.Name) && ep.IntermediaryGivenId.Equals(tp.Item2));
			if (ret == null)
				ret = epsInDomain.Find(ep => tp.Item1.Equals(ep.Intermediary?.Name) && ep.ResolutionPath.Equals(tp.Item3));
		
			return ret;
		}



		/// <summary>
		/// Orders by intermediary name, then by ServiceName, both with culture-sensitive string
		/// comparison; Intermediary must be set on both endpoints.
		/// </summary>
		public override int CompareTo(object obj)
		{
			// A null value means that this object is greater.
			if (obj == null)
				return 1;

			EndpointEntity otherEndpoint = obj as EndpointEntity;
			if (otherEndpoint != null)
			{
				int ret = Intermediary.Name.CompareTo(otherEndpoint.Intermediary.Name);
				if (ret != 0)
					return ret;
                return ServiceName.CompareTo(otherEndpoint.ServiceName);
			}
			else
				throw new ArgumentException("Sorting: another object to comapare is not a EndpointEntity");
		}
		/// <summary>
		/// A non-endpoint argument counts as equal. Equal LastUpdate values mean equal with no
		/// other checks; once they differ, the "Last Update" entry is always added, so the result
		/// is always false with a description.
		/// </summary>
		public override bool isEqual(Entity other, out string different)
		{
			different = "";
			string header0 = string.Empty;
			EndpointEntity other2 = other as EndpointEntity;
			if (other2 == null)
				return true;   // cannot compare
			List<string> weAppend = new List<string>();

			// LastUpdate acts as the change marker: matching timestamps skip the field comparison
			// entirely.
			if (LastUpdate.Equals(other2.LastUpdate))
				return true;

			if (!IntermediaryGivenName.Equals(other2.IntermediaryGivenName))
			{
				header0 = ">> Names different: " + DisplayName + " != " + other2.DisplayName;
			}
			if (!IntermediaryGivenId.Equals(other2.IntermediaryGivenId))
			{
				weAppend.Add("Intermediary given id: " + IntermediaryGivenId + " != " + other2.IntermediaryGivenId);
			}
			if (!ResolutionPath.Equals(other2.ResolutionPath))
			{
				weAppend.Add("Resolution Path: " + ResolutionPath + " != " + other2.ResolutionPath);
			}
			if (!Version.Equals(other2.Version))
			{
				weAppend.Add("Version: " + Version + " != " + other2.Version);
			}

			if (!PolicyVersion.Equals(other2.PolicyVersion))
			{
				weAppend.Add("Policy Version: " + PolicyVersion + " != " + other2.PolicyVersion);
			}
			// Example result: ">>Names equal: GW1::orders >> Version: 2 != 3, Last Update: a !=
			// b".
			weAppend.Add("Last Update: " + LastUpdate + " != " + other2.LastUpdate);
			bool gotHeader = !string.IsNullOrEmpty(header0);

			if (weAppend.Count > 0 | gotHeader)
			{
				if (!gotHeader)
					header0 = ">>Names equal: " + DisplayName;
				if (weAppend.Count == 0)
					different = header0;
				else
					different = header0 + " >> " + string.Join(", ", weAppend);
				return false;
			}
			return true;
		}
		/// <summary>
		/// Delegates to the parent service, so Parent must be set.
		/// </summary>
		public override string GetHostingEnvName()
		{
			return Parent.GetHostingEnvName();
		}
		/// <summary>
		/// Same effect as the ServiceNameByUser setter, but not virtual, so overrides of that
		/// setter do not run here.
		/// </summary>
		public void SetServiceNameByUser(string newName)
		{
			e_serviceNameByUser = newName;
			m_serviceName = newName;
		}
		public override string GetHostingEnvName(ServiceDomainEntity dom)
		{
			return Parent.GetHostingEnvName(dom);
		}
		/// <summary>
		/// The domain suffix is added only when the context entity's realm is not Deployment and
		/// showDomainIfDeployment is true; addOwner is not used.
		/// </summary>
		public override string NameInContext(SoaEntity contextEntity, bool showDomainIfDeployment, bool addOwner = false)
		{
			string prefix = Intermediary.Name + ": " + IntermediaryGivenName + "(" + ResolutionPath + ")";
			if (contextEntity.EntityRealm != Realm.Deployment)
				return prefix + (showDomainIfDeployment ? " {" + ServiceDomain.Name + "}" : "");
			return prefix;
		}

		/// <summary>
		/// bool.ToString() gives "True"/"False"; lowering yields "true"/"false", the form IsEnabled
		/// and the database column use.
		/// </summary>
		public virtual void SetEnabled(bool enabled)
		{
			e_enabled = enabled.ToString().ToLower();
		}
		public void UpdateFromApplication()
		{
			// Copies name and version from the application that owns the parent service; Parent
			// and Parent.Parent must be set.
			m_applicationName = Parent.Parent.Name;
			m_applicationVersion = Parent.Parent.Version;
		}

		/// <summary>
		/// A folder starting with "http" is treated as an absolute URL and returned unchanged;
		/// otherwise it is appended to the intermediary's RegistryTreeUrl with no separator added,
		/// which must not be blank.
		/// </summary>
		public string GetUrl()
		{
			if (e_urlRegistryFolder.StartsWith("http"))
			{
				return e_urlRegistryFolder;
			}
			if (String.IsNullOrWhiteSpace(m_intermediary.RegistryTreeUrl))
				throw new Exception($"Internal error in GetUrl(). e_urlRegistryFolder: {e_urlRegistryFolder}, intermediary: {m_intermediary.Name}, RegistryTreeUrl: {m_intermediary.RegistryTreeUrl}");
			return m_intermediary.RegistryTreeUrl + e_urlRegistryFolder;
		}

		/// <summary>
		/// Same result and the same exception text as GetUrl.
		/// </summary>
		public string GetPath()
		{
			if (e_urlRegistryFolder.StartsWith("http")) {
				return e_urlRegistryFolder;
			}
			if (String.IsNullOrWhiteSpace(m_intermediary.RegistryTreeUrl))
				throw new Exception($"Internal error in GetUrl(). e_urlRegistryFolder: {e_urlRegistryFolder}, intermediary: {m_intermediary.Name}, RegistryTreeUrl: {m_intermediary.RegistryTreeUrl}");
			return m_intermediary.RegistryTreeUrl + e_urlRegistryFolder;
		}

		/// <summary>
		/// Replaces identifying fields with generated ones. Example: idx 3 under service "Orders"
		/// gives name "Virtual Orders --3", path "gateway/VirtualService3", folder
		/// "registry/service3" and a fresh GUID id.
		/// </summary>
		public void Anonymize(int idx)
		{
			string newName = "Virtual " + CurrentServiceName + " --" + idx;
			OutputLog.TRACE(e_intermediaryGivenName + "\t" + newName);
			e_name = newName;
			e_xml = "";
			e_sourceURL = "";
			e_intermediaryGivenName = newName;
			e_intermediaryGivenId = Guid.NewGuid().ToString();
			e_resolutionPath = "gateway/VirtualService" + idx;
			e_urlWSDL = "";
			e_serviceNameByUser = "";
			e_urlRegistryFolder = "registry/service" + idx;
		}

		#region DB

		/// <summary>
		/// Base fields load first; the columns checked with Contains may be absent from the row's
		/// table and then keep their current values. Always returns true; a decryption failure is
		/// logged rather than reported.
		/// </summary>
		public bool LoadFromDB(DataRow row)
		{
			base.LoadFromDB(row);
			e_serviceDomainDB = row.Field<int>("ServiceDomain");
			e_intermediaryDB = row.Field<int>("Intermediary");
			e_intermediaryGivenName = row.Field<string>("intermediaryGivenName");
			// The reserved given name "direct_endpoint" marks an endpoint reached without an
			// intermediary name.
			m_isDirectEndpoint = e_intermediaryGivenName.Equals("direct_endpoint");
			e_intermediaryGivenId = row.Field<string>("intermediaryGivenId");
			e_policyVersion = row.Field<string>("policyVersion");
			e_intermediaryGivenVersion = row.Field<string>("intermediaryGivenVersion");
			e_resolutionPath = row.Field<string>("resolutionPath");
			e_enabled = row.Field<string>("enabled");
			// A blank enabled value loads as enabled.
			if (string.IsNullOrWhiteSpace(e_enabled))
				e_enabled = "true";
			e_soap = row.Field<string>("soap");
			// The routing column holds the protected endpoint encrypted; when decryption fails,
			// the error is logged and the value is left empty rather than keeping undecrypted
			// text.
			if (row.Table.Columns.Contains("routing"))
			{
				string encr = row.Field<string>("routing");
				bool isOk = true;
				m_protectedEndpoint = string.IsNullOrWhiteSpace(encr) ? "" : SoaBrowser.Secure.DecryptString(encr, out isOk);
				if (!isOk)
				{
					OutputLog.LOG("Error loading 'routing' of: " + VerboseName2 + " >> " + SoaBrowser.Secure.LastError, 
						OutputLog.LOG_TYPE.ERROR);
					m_protectedEndpoint = "";
				}
			}
			e_urlWSDL = row.Field<string>("urlWSDL");
			e_urlRegistryFolder = row.Field<string>("urlRegistryFolder");
			if (row.Table.Columns.Contains("serviceNameByUser"))
				e_serviceNameByUser = row.Field<string>("serviceNameByUser");
			if (row.Table.Columns.Contains("lastUpdate"))
				e_lastUpdate = row.Field<string>("lastUpdate");
			if (row.Table.Columns.Contains("creationDate"))
				e_creationDate = row.Field<string>("creationDate");
			// Only the bits kept by the mask are carried into m_whiteListMask.
			if (row.Table.Columns.Contains("hasPolicy"))
				m_whiteListMask = (RestrictionType)(row.Field<int>("hasPolicy") & 238);
			if (row.Table.Columns.Contains("flags")) 
				e_flags = (Markings) row.Field<int>("flags");
			return true;
		}


		/// <summary>
		/// Takes the next endpoint id before writing, so the id is used even when the write reports
		/// failure; returns -1 only when SaveToDbRow returns false.
		/// </summary>
		public long SaveNewToDbRow(DataRow row)
		{
			e_id = SoaBrowser.NextEndpointId();
			row["id"] = e_id;
			if (SaveToDbRow(row))
				return e_id;
			return -1;
		}

		/// <summary>
		/// Writes every column unconditionally except creationDate; m_serviceDomain, m_intermediary
		/// and Parent are dereferenced, so all three must be set.
		/// </summary>
		internal bool SaveToDbRow(DataRow row)
		{
			row["intermediaryGivenId"] = e_intermediaryGivenId;
			row["intermediaryGivenName"] = e_intermediaryGivenName;
			row["intermediaryGivenVersion"] = e_intermediaryGivenVersion;
			row["policyVersion"] = e_policyVersion;
			row["resolutionPath"] = e_resolutionPath;
			string encr;
			bool isOk = true;
			// The protected endpoint is stored only in encrypted form; when encryption fails an
			// empty routing value is saved and the error is logged.
			encr = SoaBrowser.Secure.EncryptToString(m_protectedEndpoint, out isOk);
			if (isOk)
				row["routing"] = encr;
			else
			{
				row["routing"] = "";
				OutputLog.LOG("Error saving 'routing' of: " + VerboseName2 + " >> " + SoaBrowser.Secure.LastError, 
					OutputLog.LOG_TYPE.ERROR);
			}
			row["Enabled"] = e_enabled;
			row["soap"] = e_soap;
			row["urlWSDL"] = e_urlWSDL;
			row["urlRegistryFolder"] = e_urlRegistryFolder;
			row["lastUpdate"] = e_lastUpdate;
			// A blank creation date takes the last update value, and that value is also kept in
			// the field.
			if (row.Table.Columns.Contains("creationDate"))
			{
				if (string.IsNullOrWhiteSpace(e_creationDate))
					e_creationDate = e_lastUpdate;
				row["creationDate"] = e_creationDate;
			}
			row["ServiceDomain"] = m_serviceDomain.IdDB;
			row["Intermediary"] = m_intermediary.IdDB;
			row["DeployedService"] = Parent.IdDB;
			row["serviceNameByUser"] = ServiceNameByUser;
			row["xml"] = e_xml;
			row["sourceURL"] = e_sourceURL;
			row["description"] = e_description;
			row["flags"] = (int) e_flags;
			row["hasPolicy"] = m_whiteListMask;
			row["uuidExt"] = e_uuid;

			return true;
		}
		#endregion

		public void MarkAsMissing()
		{
			string strMiss = "(---) ";
			// The prefix check needs at least seven characters before the prefix Substring runs; a
			// shorter name is always prefixed, so marking twice never doubles the "(---) " tag
			// once the name is long enough.
			if (e_intermediaryGivenName.Length < strMiss.Length+1 || !e_intermediaryGivenName.Substring(0, strMiss.Length).Equals(strMiss))
				e_intermediaryGivenName = strMiss + e_intermediaryGivenName;
			// With the folder cleared, GetUrl and GetPath return only the intermediary's
			// RegistryTreeUrl.
			e_urlRegistryFolder = "";
		}

		public virtual void SetProtectedEndpoint(string endpointUrl)
		{
			m_protectedEndpoint = endpointUrl;
		}

		public override bool PopulateDataGridRow(DataGridViewRow row, int startColumn = 0)
		{
			return PopulateDataGridRowFilter(row, startColumn, null);
		}
		/// <summary>
		/// A non-null filter is matched against ChosenServiceName, and a mismatch returns false
		/// without touching the row. Cells are written from startColumn in c_gridColNames order; an
		/// empty or non-numeric version string makes Convert.ToInt32 throw, which is caught, logged
		/// and returned as false.
		/// </summary>
		public bool PopulateDataGridRowFilter(DataGridViewRow row, int startColumn, Regex sFilter)
		{
			if (sFilter != null && !sFilter.IsMatch(ChosenServiceName))
				return false;
			int column = startColumn;
			try
			{
                // The id cell's Tag stores this endpoint so a grid row can be mapped back to it.
                if (Infrastructure)
					row.DefaultCellStyle.ForeColor = System.Drawing.Color.OrangeRed;
				((DataGridViewTextBoxCell)row.Cells[column++]).Value = ChosenServiceName;

				((DataGridViewTextBoxCell)row.Cells[column++]).Value = e_intermediaryGivenName;
				((DataGridViewTextBoxCell)row.Cells[column]).Value = e_intermediaryGivenId;
				((DataGridViewTextBoxCell)row.Cells[column]).Style.Alignment = DataGridViewContentAlignment.TopRight;
				((DataGridViewTextBoxCell)row.Cells[column++]).Tag = this;
				((DataGridViewTextBoxCell)row.Cells[column]).Value = Convert.ToInt32(e_intermediaryGivenVersion);
				((DataGridViewTextBoxCell)row.Cells[column++]).Style.Alignment = DataGridViewContentAlignment.TopRight;
				((DataGridViewTextBoxCell)row.Cells[column]).Value = Convert.ToInt32(e_policyVersion);
				((DataGridViewTextBoxCell)row.Cells[column++]).Style.Alignment = DataGridViewContentAlignment.TopRight;
				((DataGridViewTextBoxCell)row.Cells[column++]).Value = e_resolutionPath;
				((DataGridViewTextBoxCell)row.Cells[column++]).Value = m_protectedEndpoint;
				((DataGridViewTextBoxCell)row.Cells[column++]).Value = e_enabled;
				((DataGridViewTextBoxCell)row.Cells[column++]).Value = e_flags.ToString();
				((DataGridViewTextBoxCell)row.Cells[column++]).Value = e_soap;
				((DataGridViewTextBoxCell)row.Cells[column++]).Value = textCascade();
				((DataGridViewTextBoxCell)row.Cells[column++]).Value = m_intermediary.Name;
				((DataGridViewTextBoxCell)row.Cells[column++]).Value = e_lastUpdate;
				((DataGridViewTextBoxCell)row.Cells[column++]).Value = m_targetNamespace;
				((DataGridViewTextBoxCell)row.Cells[column++]).Value = m_definitionName;
				((DataGridViewTextBoxCell)row.Cells[column++]).Value = m_policyManagerPath;
				((DataGridViewTextBoxCell)row.Cells[column++]).Value = e_urlWSDL;
				((DataGridViewTextBoxCell)row.Cells[column++]).Value = e_urlRegistryFolder;
				return true;
			}
			catch (Exception ex)
			{
				// Any failure, including a cast or index error on the cells, is logged and
				// reported as false; cells written before the failure keep their values.
				PROCESS_EXCEPTION("Internal Error in EndpointEntity.PopulateDataGridRow, row: " + row.DataGridView.Name + " Endpoint: " + VerboseName2, ex);
				return false;
			}
		}

		/// <summary>
		/// Endpoint cells start at column count and columns 0 to 2 are then overwritten with
		/// domain, application name and version, so count must be at least 3 to keep the endpoint's
		/// first cells.
		/// </summary>
		public bool PopulateDataGridRowSpecial(DataGridViewRow row, string domainName, int count, Regex sFilter = null)
		{
			try
			{
				if (PopulateDataGridRowFilter(row, count, sFilter))
				{
					((DataGridViewTextBoxCell)row.Cells[0]).Value = domainName;
					((DataGridViewTextBoxCell)row.Cells[1]).Value = ApplicationName;
					((DataGridViewTextBoxCell)row.Cells[2]).Value = ApplicationVersion;
					return true;
				}
				return false;
			}
			catch (Exception ex)
			{
				PROCESS_EXCEPTION("Internal Error in EndpointEntity.PopulateDataGridRowSpecial", ex);
				return false;
			}
		}

		#region cascade
		/// <summary>
		/// The target must be of exactly the same runtime type. On success this endpoint gains the
		/// tunnel flag and is added to the target's m_cascadedFrom; the flag makes no difference to
		/// Infrastructure, which reads the target while m_cascadedTo is set.
		/// </summary>
		public void SetCascadedTo(EndpointEntity anEndpoint)
		{
			if (anEndpoint.GetType() != GetType())
				throw new Exception("Internal error in EndpointEntity.SetCascadedTo - type mismatch");

			// Re-linking to the current target is a no-op, so calling this twice adds no duplicate
			// back link.
			if (m_cascadedTo == anEndpoint)
				return;
			// additional laws for cascading...
			if (!checkCascadeAllowed(anEndpoint))
			{
				OutputLog.LOG("  -- Cascading to itself! Correct in the gateway! " + VerboseName + " other endpoint: " + anEndpoint.VerboseName, OutputLog.LOG_TYPE.ERROR);
				return;
			}

			// Any earlier target is replaced here without being told.
			m_cascadedTo = anEndpoint;
			e_flags |= Markings.TunnelToAnotherGateway;
			anEndpoint.addCascade(this);
		}


		/// <summary>
		/// Walks from the proposed target along CascadedTo; reaching this endpoint means the link
		/// would close a loop. Example: A already cascades to B, and B.SetCascadedTo(A) walks A,
		/// then B, which is this, so it returns false. The visited set ends the walk if an existing
		/// chain already loops.
		/// </summary>
		private bool checkCascadeAllowed(EndpointEntity anEndpoint)
		{
			HashSet<EndpointEntity> visited = new HashSet<EndpointEntity>();
			for (EndpointEntity ep = anEndpoint; ep != null && visited.Add(ep); ep = ep.CascadedTo)
			{
				if (ep == this)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Duplicate registrations are ignored, so the list holds each source endpoint at most
		/// once.
		/// </summary>
		protected void addCascade(EndpointEntity anEndpoint)
		{
			if (m_cascadedFrom == null)
				m_cascadedFrom = new List<EndpointEntity>();
			if (!m_cascadedFrom.Contains(anEndpoint))
				m_cascadedFrom.Add(anEndpoint);
		}
		#endregion

		public enum Compare
		{
			Hosts,
			ResolutionPath,
			ApplicationName,
			ProtectedEndpoint
		}
		/// <summary>
		/// Compares the chosen field case-insensitively; other must not be null.
		/// </summary>
		public bool EqualsEndpoint(EndpointEntity other, Compare comp)
		{
			switch (comp)
			{
				case Compare.Hosts:
					return ProtectedEndpointHost.Equals(other.ProtectedEndpointHost, StringComparison.OrdinalIgnoreCase);
				case Compare.ApplicationName:
					return ApplicationName.Equals(other.ApplicationName, StringComparison.OrdinalIgnoreCase);
				case Compare.ResolutionPath:
					return ResolutionPath.Equals(other.ResolutionPath, StringComparison.OrdinalIgnoreCase);
				case Compare.ProtectedEndpoint:
					return ProtectedEndpoint.Equals(other.ProtectedEndpoint, StringComparison.OrdinalIgnoreCase);
				// A value outside the enum counts as equal.
				default:
					return true;
			}
		}
		/// <summary>
		/// Clears the grid and rewrites all 21 rows. Column 1 values must follow OwnGridHeaders
		/// order: the 4 leading rows, then the 17 common headers.
		/// </summary>
		public override bool PopulateOwnDataGrid(DataGridView grid, int startRow = 0, bool allowEdit = true)
		{
			try
			{
                // The grid's Tag holds the endpoint shown, so handlers can find it.
                grid.Tag = this;
                grid.Rows.Clear();
				// Must run before the value rows: it sets RowCount and marks both columns
				// read-only, which the rows below rely on.
				populateGridPropertyNames(grid, startRow);
				int row = startRow;
				grid.Rows[row].Cells[1].ToolTipText = "When set, it means that this Endpoint is already assigned to this Service";
				((DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = CurrentServiceName;
				grid.Rows[row].Cells[1].Style.ForeColor = System.Drawing.Color.DarkRed;
				grid.Rows[row].Cells[1].ToolTipText = "When set, it means that a user has given this Name to the Service exposed by this Endpoint";
				((DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = e_serviceNameByUser;
				((DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = m_serviceNameWsdl;
				// The Additional Info row (source URL) is the only one reopened for editing, and
				// only when allowEdit is true; its name cell is tagged with UrlProp.
				grid.Rows[row].Cells[1].ReadOnly = !allowEdit;
				grid.Rows[row].Cells[0].Tag = UrlProp;
				((DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = e_sourceURL;
				((DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = e_intermediaryGivenName;
				((DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = e_intermediaryGivenId;
				((DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = e_intermediaryGivenVersion;
				((DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = e_policyVersion;
				((DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = e_resolutionPath;
				((DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = m_protectedEndpoint;
				((DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = e_enabled;
				((DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = e_flags.ToString();
				((DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = e_soap;
				((DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = textCascade();
				((DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = m_intermediary.Name;
				((DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = e_lastUpdate;
				((DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = m_targetNamespace;
				((DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = m_definitionName;
				((DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = m_policyManagerPath;

				// These name-cell tags mark the WSDL and registry URL rows.
				grid.Rows[row].Cells[0].Tag = "urlWSDL";
				((DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = e_urlWSDL;
				grid.Rows[row].Cells[0].Tag = "urlReg";
				((DataGridViewTextBoxCell)grid.Rows[row++].Cells[1]).Value = e_urlRegistryFolder;
				grid.ClearSelection();
				return true;
			}
			catch (Exception ex)
			{
				PROCESS_EXCEPTION("Internal Error in EndpointEntity.PopulateOwnDataGrid, Endpoint: " + VerboseName2, ex);
				return false;
			}
		}

		/// <summary>
		/// Writes one element named rowName with fixed child elements; the application and service
		/// versions come from the caller. On an exception the error is logged and false is
		/// returned.
		/// </summary>
		public bool SerializeInXml(XmlWriter wr, string rowName, string applVersion, string srvVersion)
		{
			try
			{
				wr.WriteStartElement(rowName);
				wr.WriteElementString("applicationVersion", applVersion);
				wr.WriteElementString("serviceVersion", srvVersion);
				wr.WriteElementString("resolutionPath", e_resolutionPath);
				wr.WriteElementString("policyManagerPath", m_policyManagerPath);
				wr.WriteElementString("endpointName", e_intermediaryGivenName);
				wr.WriteElementString("urlWSDL", e_urlWSDL);
				wr.WriteElementString("enabled", e_enabled);
				wr.WriteElementString("soap", e_soap);
				wr.WriteElementString("endpointVersion", e_intermediaryGivenVersion);
				wr.WriteElementString("policyVersion", e_policyVersion);
				wr.WriteElementString("urlRegistryFolder", e_urlRegistryFolder);
				wr.WriteElementString("gateway", m_intermediary.Name);
				wr.WriteElementString("protectedEndpoint", m_protectedEndpoint);
				// Written as bool.ToString(), "True" or "False", and follows the cascade target
				// like the Infrastructure property.
				wr.WriteElementString("infrastructure", Infrastructure.ToString());

				wr.WriteEndElement();
				return true;
			}
			catch (Exception ex)
			{
				PROCESS_EXCEPTION("Internal Error in EndpointEntity.SerializeInXml, Endpoint: " + VerboseName2, ex);
				return false;
			}
		}
		/// <summary>
		/// Shows "TO: x" when cascading out, even if other endpoints also cascade here; otherwise
		/// "FROM: a, b" listing every source, or "" when there are none.
		/// </summary>
		private string textCascade()
		{
			if (m_cascadedTo != null)
				return "TO: " + m_cascadedTo.InfrastructureDisplayName;
			if (m_cascadedFrom.Count == 0)
				return "";
			string ret = "FROM: " + m_cascadedFrom[0].InfrastructureDisplayName;
			if (m_cascadedFrom.Count == 1)
				return ret;
			for (int fromIndex = 1; fromIndex < m_cascadedFrom.Count; fromIndex++)
			   ret += ", " + m_cascadedFrom[fromIndex].InfrastructureDisplayName;
			return ret;
		}

		/// <summary>
		/// Sets both column headers and makes RowCount header count plus startRow, so rows above
		/// startRow are kept; infrastructure endpoints get orange-red text on every row.
		/// </summary>
		private void populateGridPropertyNames(DataGridView grid, int startRow = 0)
		{
			grid.Columns[1].HeaderText = EntityClassName;
			grid.Columns[0].HeaderText = OwnGridIndicator;

			grid.RowCount = OwnGridHeaders.Count + startRow;
			bool isInfra = Infrastructure;
			for (int idx = 0; idx < OwnGridHeaders.Count; idx++)
			{
				if (isInfra)
					grid.Rows[startRow + idx].DefaultCellStyle.ForeColor = System.Drawing.Color.OrangeRed;
				((DataGridViewTextBoxCell)grid.Rows[startRow + idx].Cells[0]).Value = OwnGridHeaders[idx];
				((DataGridViewTextBoxCell)grid.Rows[startRow + idx].Cells[0]).ReadOnly = true;
				((DataGridViewTextBoxCell)grid.Rows[startRow + idx].Cells[1]).ReadOnly = true;
			}
		}


		/// <summary>
		/// Used for export
		/// </summary>
		public string PolicyRuleText() {
			// Returns "" unless Tag holds an EndpointPolicy.
			if (Tag == null || !(Tag is EndpointPolicy))
				return "";

			return ((EndpointPolicy) Tag).RuleText();
		}

		public override string ToString()
		{
			return AsString4();
		}
		/// <summary>
		/// Example: "GW1&gt;&gt; name: 'orders'; v=2; pv=1; Res. Path: gateway/orders; Srv. Name:
		/// 'Orders'"; a null intermediary prints "&lt;ERROR&gt;".
		/// </summary>
		public string AsString4()
		{
			return (Intermediary == null ? "<ERROR>" : Intermediary.Name) + ">> name: '" + e_intermediaryGivenName + "'; v=" + e_intermediaryGivenVersion + "; pv=" + e_policyVersion + "; Res. Path: " + e_resolutionPath + "; Srv. Name: '" + ChosenServiceName + "'";
		}
		public override string VerboseName
		{
			get
			{
				string r4 = AsString4();
				if (Parent == null)
					return r4;
				// With a parent set, ServiceDomain, Parent.Parent and its BusinessUnit must all be
				// non-null.
				return r4 + ". v: " + Parent.Version + " {" + ServiceDomain.Name + "} of " + Parent.Parent.Name + "(" + Parent.Parent.BusinessUnit.Name + ")";
			}
		}

		public override string VerboseName2
		{
			get
			{
				// Safe for log messages on an endpoint without an intermediary; it prints
				// "<ERROR>" in its place.
				return (Intermediary == null ? "<ERROR>" : Intermediary.Name) + "::" + e_intermediaryGivenName + " (" + e_resolutionPath + ") id:" + e_intermediaryGivenId;
			}
		}
		/// <summary>
		/// Unlike VerboseName2, this dereferences m_intermediary directly, so it must be set.
		/// </summary>
		public string LongName
		{
			get
			{
				string r4 = m_intermediary.Name + "::" + e_intermediaryGivenName + " (" + e_resolutionPath + ") id:" + e_intermediaryGivenId;
				if (Parent == null)
					return r4;
				return r4 + "  -> " + Parent.Name + " of " + Parent.Parent.Name + "(" + Parent.Parent.BusinessUnit.Name + ")";
			}
		}

		/// <summary>
		/// Parent and Parent.Parent must be set; external applications get a separate icon key.
		/// </summary>
		public override string DisplayImageKey()
		{
			if (Parent.Parent.IsExternal)
				return "endpoint_external";
			return "endpoint";
		}

		public string DisplayConsumeImageKey()
		{
			if (Parent.Parent.IsExternal)
				return "ep-cons_ext";
			return "ep-cons";
		}

		/// <summary>
		/// Removes one side of the link only; the source's m_cascadedTo is left unchanged.
		/// </summary>
		internal void RemoveCascadedFrom(EndpointDB endpointDB)
		{
			m_cascadedFrom.Remove(endpointDB);
		}

		/// <summary>
		/// Throws if this endpoint cascades to a different endpoint; otherwise clears the link and
		/// the tunnel flag, even when no link existed.
		/// </summary>
		internal void RemoveCascadedTo(EndpointDB endpointDB)
		{
			if (m_cascadedTo != null && m_cascadedTo != endpointDB) 
				throw new Exception("RemoveCascadedTo, m_cascadedTo: " + m_cascadedTo + " -- removing: " + endpointDB);

			m_cascadedTo = null;
			e_flags &= ~Markings.TunnelToAnotherGateway;
		}

		// flags handling 
		[Flags]
		public enum Markings
		{
			None, // = 0,
			InfrastructureService, // = 1,
			Queuing = 16,
			FTP = 32,
			SSH = 64,
			InternalPushMsgs = 8192,
			TunnelToAnotherGateway = 16384,
			AllAltRoutings = Queuing | FTP | SSH,
			AllDataConnRoutings = FTP | SSH | InternalPushMsgs,
			AllInfra = InfrastructureService | AllAltRoutings | AllDataConnRoutings | TunnelToAnotherGateway,
			/// <summary>
			/// Excludes TunnelToAnotherGateway, so cascading alone never makes an endpoint count as
			/// infrastructure through its own flags.
			/// </summary>
			AllInfraButTunnel = AllAltRoutings | AllDataConnRoutings | InfrastructureService
		};

		/// <summary>
		/// Stored as an int in the flags column and shown in grids as the enum's text.
		/// </summary>
		protected Markings e_flags;
	  
	 }

}
