using System;
using System.Collections.Generic;
using System.Linq;

namespace SelroRel
{
  /// <summary>
  /// Endpoint as read from a gateway's service registry; the registry-side twin of EndpointDB.
  /// While attached to an EndpointDB, registry data flows into it (PropagateRegistryUpdate) and
  /// user renames flow back (EndpointDB.ServiceNameByUser); its Parent is then the deployed
  /// service of that EndpointDB.
  /// </summary>
  public class EndpointRegistry : EndpointEntity, IComparable
  {
    private EndpointDB m_attachedEndpointDB;

    public EndpointDB AttachedEndpointDB => m_attachedEndpointDB;
    public bool IsAttached => m_attachedEndpointDB != null;

    /// <summary>
    /// The uses are kept by the attached database endpoint; an unattached registry endpoint has
    /// none of its own.
    /// </summary>
    public override List<LinkEntity> ConsumedBy => IsAttached ? m_attachedEndpointDB.ConsumedBy : m_consumedBy;
    public override List<ApplEntity> ConsumedByApplications => IsAttached ? m_attachedEndpointDB.ConsumedByApplications : base.ConsumedByApplications;

    public EndpointRegistry() { }

    /// <summary>
    /// An endpoint read from the registry of the intermediary in the domain. Without a service
    /// name the gateway's given name is the service name.
    /// </summary>
    public EndpointRegistry(IntermediaryEntity intermediary, ServiceDomainEntity domain, string givenName, string givenId,
                            string givenVersion, string policyVersion, string resolutionPath, string protectedEndpoint,
                            bool enabled = true, bool soap = false, string urlWSDL = "", string urlRegistryFolder = "",
                            string lastUpdate = "", string policyManagerPath = "", string serviceName = null,
                            bool serviceNameFromWSDL = false, string targetNamespace = "", string definitionName = "",
                            Markings flags = Markings.None, bool isGatewayEndpoint = false)
    {
      m_intermediary = intermediary;
      m_serviceDomain = domain;
      e_name = givenName ?? "";
      e_intermediaryGivenName = givenName ?? "";
      e_intermediaryGivenId = givenId ?? "";
      e_intermediaryGivenVersion = givenVersion ?? "";
      e_policyVersion = policyVersion ?? "";
      e_resolutionPath = resolutionPath ?? "";
      SetProtectedEndpoint(protectedEndpoint ?? "");
      SetEnabled(enabled);
      e_soap = soap.ToString().ToLower();
      e_urlWSDL = urlWSDL ?? "";
      e_urlRegistryFolder = urlRegistryFolder ?? "";
      e_lastUpdate = lastUpdate ?? "";
      m_policyManagerPath = policyManagerPath ?? "";
      m_serviceName = string.IsNullOrWhiteSpace(serviceName) ? e_intermediaryGivenName : serviceName;
      m_isServiceNameFromWSDL = serviceNameFromWSDL && !string.IsNullOrWhiteSpace(serviceName);
      m_serviceNameWsdl = m_isServiceNameFromWSDL ? serviceName : "";
      m_serviceNameRationale = m_isServiceNameFromWSDL ? "service name from WSDL" : (string.IsNullOrWhiteSpace(serviceName) ? "gateway given name" : "service name from the registry");
      m_targetNamespace = targetNamespace ?? "";
      m_definitionName = definitionName ?? "";
      e_flags = flags;
      IsGatewayEndpoint = isGatewayEndpoint;
    }

    /// <summary>
    /// Also splits the url into the host reference (host only), the host with port, and the rest
    /// after the host.
    /// </summary>
    public override void SetProtectedEndpoint(string endpointUrl)
    {
      m_protectedEndpoint = endpointUrl;
      m_hostReference = AddressEntity.GetHostReference(endpointUrl);
      int start = endpointUrl.IndexOf("//");
      start = start < 0 ? 0 : start + 2;
      int slash = endpointUrl.IndexOf('/', start);
      m_protEpHost = slash < 0 ? endpointUrl.Substring(start) : endpointUrl.Substring(start, slash - start);
      m_protEpButHost = slash < 0 ? "" : endpointUrl.Substring(slash);
      m_protEpButHostClean = "";
    }

    /// <summary>
    /// The registry knows no user-given service name, so a name the user gave in the database is
    /// taken over before the database endpoint takes the registry data.
    /// </summary>
    public void AttachToEndpointDB(EndpointDB endpointDB)
    {
      m_attachedEndpointDB = endpointDB;
      m_parent = endpointDB.Parent;
      if (string.IsNullOrEmpty(e_serviceNameByUser) && !string.IsNullOrEmpty(endpointDB.ServiceNameByUser))
        SetServiceNameByUser(endpointDB.ServiceNameByUser);
      endpointDB.Attach(this);
    }

    /// <summary>
    /// Deleting the database endpoint calls back Removed, which detaches this one.
    /// </summary>
    public void DeleteAttachedEndpointDB()
    {
      if (m_attachedEndpointDB == null) return;
      m_attachedEndpointDB.Delete();
      Removed();
    }

    /// <summary>
    /// The attached database endpoint is being deleted.
    /// </summary>
    public void Removed()
    {
      m_attachedEndpointDB = null;
      m_parent = null;
    }

    /// <summary>
    /// A new database endpoint under the deployed service, attached to this one and filled from
    /// it; cascades to or from attached registry endpoints are set on the database side too.
    /// </summary>
    public EndpointDB SpawnEndpointDB(ServiceEntity deployedService)
    {
      EndpointDB endpointDB = newEndpointDB(deployedService);
      AttachToEndpointDB(endpointDB);
      endpointDB.AcceptChangesFromRegistry();
      endpointDB.UpdateFromApplication();
      syncCascade();
      return endpointDB;
    }

    /// <summary>
    /// For previews: the new database endpoint is filled from this one under the replica service,
    /// but this endpoint stays attached as it was.
    /// </summary>
    public EndpointDB SpawnEndpointDBFromReplica(ServiceEntity deployedServiceReplica)
    {
      EndpointDB endpointDB = newEndpointDB(deployedServiceReplica);
      endpointDB.Attach(this);
      endpointDB.AcceptChangesFromRegistry();
      return endpointDB;
    }

    private EndpointDB newEndpointDB(ServiceEntity deployedService)
    {
      EndpointDB endpointDB = new EndpointDB();
      endpointDB.ServiceDomain = m_serviceDomain;
      deployedService.AddEndpoint(endpointDB);
      return endpointDB;
    }

    /// <summary>
    /// The fields (named as the grid columns) in which this endpoint and its attached database
    /// endpoint differ; none when not attached. Major are changes of the reliable service name,
    /// the infrastructure flags, the intermediary and the protected host.
    /// </summary>
    public List<string> FindDifferences(out bool major)
    {
      major = false;
      List<string> diff = new List<string>();
      EndpointDB db = m_attachedEndpointDB;
      if (db == null) return diff;

      if (!ChosenServiceName.Equals(db.ChosenServiceName))
      {
        diff.Add("serviceName");
        major |= IsServiceNameReliable();
      }
      if (!IntermediaryGivenName.Equals(db.IntermediaryGivenName)) diff.Add("intermediaryGivenName");
      if (!IntermediaryGivenId.Equals(db.IntermediaryGivenId)) diff.Add("intermediaryGivenId");
      if (!IntermediaryGivenVersion.Equals(db.IntermediaryGivenVersion)) diff.Add("intermediaryGivenVersion");
      if (!PolicyVersion.Equals(db.PolicyVersion)) diff.Add("policyVersion");
      if (!ResolutionPath.Equals(db.ResolutionPath)) diff.Add("resolutionPath");
      if (!ProtectedEndpoint.Equals(db.ProtectedEndpoint))
      {
        diff.Add("protectedEndpoint");
        major |= !ProtectedEndpointHost.Equals(db.ProtectedEndpointHost, StringComparison.OrdinalIgnoreCase);
      }
      if (!Enabled.Equals(db.Enabled, StringComparison.OrdinalIgnoreCase)) diff.Add("enabled");
      if (Flags != db.Flags)
      {
        diff.Add("infra");
        major = true;
      }
      if (!Soap.Equals(db.Soap, StringComparison.OrdinalIgnoreCase)) diff.Add("soap");
      if ((CascadedTo as EndpointRegistry)?.AttachedEndpointDB != db.CascadedTo) diff.Add("cascaded");
      if (Intermediary != db.Intermediary)
      {
        diff.Add("intermediary");
        major = true;
      }
      if (!TargetNamespace.Equals(db.TargetNamespace)) diff.Add("targetNameSpace");
      if (!DefinitionName.Equals(db.DefinitionName)) diff.Add("definitionName");
      if (!m_policyManagerPath.Equals(db.m_policyManagerPath)) diff.Add("policyManagerPath");
      if (!UrlWSDL.Equals(db.UrlWSDL)) diff.Add("urlWSDL");
      if (!UrlRegistryFolder.Equals(db.UrlRegistryFolder)) diff.Add("urlRegistryFolder");
      return diff;
    }

    /// <summary>
    /// Copies the registry data into the attached database endpoint.
    /// </summary>
    public bool PropagateRegistryUpdate()
    {
      if (m_attachedEndpointDB == null)
      {
        m_lastError = "Registry endpoint " + VerboseName2 + " is not attached to an endpoint in the database";
        return false;
      }
      try
      {
        m_attachedEndpointDB.Attach(this);
        m_attachedEndpointDB.AcceptChangesFromRegistry();
        m_attachedEndpointDB.UpdateFromApplication();
        syncCascade();
        m_lastError = "";
        return true;
      }
      catch (Exception ex)
      {
        PROCESS_EXCEPTION("Propagating the registry update of " + VerboseName2, ex);
        return false;
      }
    }

    /// <summary>
    /// Sets the cascade of the attached database endpoint as the registry has it, towards and
    /// from the attached registry endpoints.
    /// </summary>
    private void syncCascade()
    {
      EndpointDB db = m_attachedEndpointDB;
      EndpointDB to = (CascadedTo as EndpointRegistry)?.AttachedEndpointDB;
      if (db.CascadedTo != to)
      {
        if (db.CascadedTo != null)
        {
          db.CascadedTo.RemoveCascadedFrom(db);
          db.RemoveCascadedTo((EndpointDB)db.CascadedTo);
        }
        if (to != null) db.SetCascadedTo(to);
      }
      foreach (EndpointEntity from in CascadedFrom)
      {
        EndpointDB fromDB = (from as EndpointRegistry)?.AttachedEndpointDB;
        if (fromDB != null && fromDB.CascadedTo == null) fromDB.SetCascadedTo(db);
      }
    }

    /// <summary>
    /// A service name is reliable when a user gave it or it comes from the WSDL; otherwise it is
    /// only derived from the gateway.
    /// </summary>
    public bool IsServiceNameReliable()
    {
      return !string.IsNullOrWhiteSpace(e_serviceNameByUser) || (m_isServiceNameFromWSDL && !string.IsNullOrWhiteSpace(m_serviceName));
    }

    public string AsString()
    {
      return AsString4() + "; id: '" + e_intermediaryGivenId + "'; Prot. Endpoint: " + m_protectedEndpoint + (IsAttached ? "; attached" : "");
    }
  }
}
