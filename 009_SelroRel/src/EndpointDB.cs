/*
 * Models a deployed endpoint that can be bound to an EndpointRegistry entry. Attach and
 * AcceptChangesFromRegistry copy that entry's data into the endpoint, and a user-given service
 * name is passed back to it. Delete dismantles the endpoint's relations in a fixed order: it
 * detaches the endpoint from its parent service, deletes the endpoints mediated by an
 * infrastructure service, notifies the registry entry and clears cascade links in both directions.
 * It then deletes consuming links, removes the endpoint from SoaBrowser, and may finally delete
 * the infrastructure service. A m_deleting guard stops re-entry when these cascades call Delete
 * again, and consumer links are accepted only from the Deployment realm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms.VisualStyles;
using System.Configuration;
using static System.Net.Mime.MediaTypeNames;
using System.Xml.Linq;
using static System.Net.WebRequestMethods;
using System.Windows.Forms;
using System.Security.Policy;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.ToolTip;

namespace SelroRel
{
  public class EndpointDB : EndpointEntity, IComparable
  {
    /// <summary>
    /// Null while unattached; the registry-backed properties then return empty strings, and Delete
    /// skips the registry notification.
    /// </summary>
    private EndpointRegistry m_endpointRegristry;

    public string DefinitionNameFromRegistry
    {
      get
      {
        if (m_endpointRegristry != null)
          return m_endpointRegristry.DefinitionName;
        return "";
      }
    }

    public string TargetNamespaceFromRegistry
    {
      get
      {
        if (m_endpointRegristry != null)
          return m_endpointRegristry.TargetNamespace;
        return "";
      }
    }

    public bool IsAttached
    {
      get => m_endpointRegristry != null;
    }

    public EndpointRegistry AttachedEndpointRegistry
    {
      get => m_endpointRegristry;
    }

    /// <summary>
    /// The setter keeps the user-given name, the effective service name and the attached registry
    /// entry in step.
    /// </summary>
    public override string ServiceNameByUser
    { 
      get => e_serviceNameByUser;
      set 
      {
        e_serviceNameByUser = value;
        m_serviceName = value;
        if (m_endpointRegristry != null)
          m_endpointRegristry.SetServiceNameByUser(value);
      }
    }

    /// <summary>
    /// Accepts only a service in the Deployment realm and throws otherwise; the new endpoint uses a
    /// dummy intermediary of the service's domain and is added to that service.
    /// </summary>
    public static EndpointDB NewDirectEndpointFor(ServiceEntity deployedService)
    {
      if (deployedService.EntityRealm != Realm.Deployment)
      {
        throw new Exception("Setting direct Endpoint allowed only for a deployed Service");
      }

      EndpointDB endpoint = new EndpointDB();

      endpoint.setDirectEndpointOf(deployedService);
      return endpoint;
    }

    /// <summary>
    /// Infrastructure endpoints keep their own values. Others copy names from the parent service
    /// and the version and name of the service's parent; the domain is copied only when none is set
    /// yet, so an explicit domain is kept.
    /// </summary>
    internal void UpdateFromParent()
    {
      if (Infrastructure)
      {
        return;
      }
      m_serviceName = Parent.Name;
      m_targetNamespace = Parent.TargetNamespace;
      m_definitionName = Parent.DefinitionName;
      m_applicationName = Parent.Parent.Name;
      m_applicationVersion = Parent.Parent.Version;
      if (m_serviceDomain == null)
        m_serviceDomain = Parent.ServiceDomain;
    }

    /// <summary>
    /// Clearing the registry link first makes Delete skip Removed(), so the registry entry is left
    /// untouched.
    /// </summary>
    public void DeletePreserveEndpointRegistry()
    {
      m_endpointRegristry = null;
      Delete();
    }

    /// <summary>
    /// Uses m_deleting as a re-entry guard, because the cascade below can call Delete on endpoints
    /// that lead back here.
    /// </summary>
    public override void Delete()
    {
      if (m_deleting)
        return;

      m_deleting = true;

      // Captured up front so the later steps use the domain and service the endpoint had at the
      // start.
      ServiceDomainEntity oldDomain = ServiceDomain;
      ServiceEntity parentService = Parent;

      bool infra = Infrastructure;
      bool deleteParentService = false;

      // When the parent service is itself being deleted, that deletion handles its endpoints, so
      // detaching and parent cleanup are skipped.
      if (parentService != null && !parentService.Deleting)
      {
        List<EndpointDB> mediatedByDependent = new List<EndpointDB>();
        // Infrastructure service can't exist without mediated endpoints
        // Deleting the last mediated endpoint should be followed by deleting 
        // the infrastructure service
        //
        if (parentService.Infrastructure)
        {
          deleteParentService = true;

          if (!infra)
          {
            OutputLog.LOG("Inconsistency in deleting endpoint: " + LongName + ". The owning Service " + parentService + " is 'Infrastructure' while the endpoint is not, flags: " + Flags.ToString(), OutputLog.LOG_TYPE.ERROR);
          }

          mediatedByDependent = parentService.MediatedEndptsDB;
          mediatedByDependent.Remove(this);
        }
        else if(infra)
        {
          OutputLog.LOG("Inconsistency in deleting endpoint: " + LongName + ". The owning Service " + parentService + " is NOT 'Infrastructure' while endpoint is, flags: " + Flags.ToString(), OutputLog.LOG_TYPE.ERROR);
        }
        parentService.DeleteEndpoint(this);

        // if mediated endpoints dependent on the infrastructure Endpoint exist
        // they need to be deleted as well
        //
        if (mediatedByDependent.Count > 0)
        {
          foreach (EndpointEntity e in mediatedByDependent)
          {
            OutputLog.LOG_NOTIFY("Also deleting the following endpoint:\r\n" + e.VerboseName2, OutputLog.LOG_TYPE.ERROR);
            e.Delete();
          }
          deleteParentService = false;
        }
      }

      if (m_endpointRegristry != null)
      {
        m_endpointRegristry.Removed();
      }

      // A snapshot of m_consumedBy is iterated, so the loop is unaffected if deleting a link
      // removes it from the list, as RemoveConsume does.
      cleanupCascade();
      m_endpointRegristry = null;
      foreach (LinkEntity link in m_consumedBy.ToList<LinkEntity>())
        link.Delete();

      SoaBrowser.DeleteEndpoint(this, oldDomain);

      // A failure to delete the infrastructure service is logged, not rethrown, so the endpoint
      // deletion still counts as done.
      if (deleteParentService && parentService != null && !parentService.Deleting && parentService.Service != null)
      {
        string name = parentService.Name;
        try
        {
          parentService.Service.Delete();
          OutputLog.LOG_NOTIFY("Deleted Infrastructure service: " + name, OutputLog.LOG_TYPE.ERROR);
        }
        catch (Exception ex)
        {
          OutputLog.PROCESS_EXCEPTION_NOTIFY("Internal error! Unable to delete infrastructure service: " + name, ex);
        }
      }
    }

    /// <summary>
    /// A variant of Delete that deletes the parent service whenever the parent is infrastructure.
    /// It deletes no mediated endpoints, runs no consistency logging, and reads
    /// parentService.Service without a null check.
    /// </summary>
    public void DeleteOLD()
    {
      if (m_deleting)
        return;

      m_deleting = true;

      ServiceDomainEntity oldDomain = ServiceDomain;
      ServiceEntity parentService = Parent;
      bool deleteParentService = Infrastructure;

      if (parentService != null)
      {
        deleteParentService = parentService.Infrastructure;
        parentService.DeleteEndpoint(this);
      }

      if (m_endpointRegristry != null)
      {
        m_endpointRegristry.Removed();
      }

      cleanupCascade();
      m_endpointRegristry = null;
      foreach (LinkEntity link in m_consumedBy.ToList<LinkEntity>())
        link.Delete();

      SoaBrowser.DeleteEndpoint(this, oldDomain);

      if (deleteParentService && parentService != null && !parentService.Deleting)
        parentService.Service.Delete();
    }

    /// <summary>
    /// Cascade relations are recorded on both sides, so this endpoint is removed from its target's
    /// source list and from each source's target list.
    /// </summary>
    private void cleanupCascade()
    {
      if (m_cascadedTo != null)
      {
        m_cascadedTo.RemoveCascadedFrom(this);
      }
      foreach (EndpointEntity cascFrom in m_cascadedFrom)
      {
        cascFrom.RemoveCascadedTo(this);
      }
    }

    /// <summary>
    /// Only deployment-realm endpoints hold runtime consumers; any other realm throws.
    /// </summary>
    public override void RemoveConsume(LinkEntity link)
    {
      if( m_realm != Realm.Deployment )
      {
        throw new Exception("Wrong Realm in the method: EndpointDB.RemoveConsume. Realm: " + m_realm.ToString());
      }
      m_consumedBy.Remove(link);
    }

    /// <summary>
    /// Copies the registry entry's identity, protection, host and whitelist data before checking
    /// intermediaries. A throw therefore leaves the endpoint already attached and partly updated.
    /// It throws if the entry has no intermediary or if this endpoint already belongs to a
    /// different one.
    /// </summary>
    public void Attach(EndpointRegistry endpointRegistry)
    {
      m_endpointRegristry = endpointRegistry;
      Tag = m_endpointRegristry.Tag;
      e_intermediaryGivenId = m_endpointRegristry.IntermediaryGivenId;
      e_urlRegistryFolder = m_endpointRegristry.UrlRegistryFolder;
      e_intermediaryGivenName = m_endpointRegristry.IntermediaryGivenName;
      m_protectedEndpoint = m_endpointRegristry.ProtectedEndpoint;
      m_policyManagerPath = m_endpointRegristry.m_policyManagerPath;
      m_protEpHost = m_endpointRegristry.ProtectedEndpointHost;
      m_hostReference = m_endpointRegristry.HostReference;
      m_protEpButHost = m_endpointRegristry.ProtectedEndpointButHost;
      m_isServiceNameFromWSDL = m_endpointRegristry.IsServiceNameFromWSDL;
      m_serviceNameWsdl = m_endpointRegristry.ServiceNameFromWSDL;
      if (m_endpointRegristry.Intermediary == null)
      {
        throw new Exception("Internal error in EntripointDB.Attach: Missing Intermediary in Registry Endpoint " + m_endpointRegristry.VerboseName);
      }
      if(m_intermediary != null && m_intermediary != m_endpointRegristry.Intermediary)
      {
        throw new Exception("Internal error in EntripointDB.Attach: Attaching Endpoints of different Intermediaries" + m_endpointRegristry.VerboseName);
      }
      m_intermediary = m_endpointRegristry.Intermediary;
      m_whiteListMask = m_endpointRegristry.m_whiteListMask;

      // Internal-push entries and ordinary endpoints take the registry flags. For an
      // infrastructure-service endpoint the registry entry is instead overwritten with the
      // InfrastructureService flag alone, and any alternative-routing bits it had are reported as
      // critical.
      if (endpointRegistry.Flags.HasFlag(Markings.InternalPushMsgs))
      {
        e_flags = m_endpointRegristry.Flags;
      }
      else if (InfrastructureService)
      {
        if((m_endpointRegristry.Flags & (Markings.AllAltRoutings)) != 0)
        {
          OutputLog.LOG("-- Error in alternative routing of " + VerboseName,OutputLog.LOG_TYPE.CRITICAL);
        }
        m_endpointRegristry.Flags = Markings.InfrastructureService;
      }
      else
      {
        e_flags = m_endpointRegristry.Flags;
      }
      IsGatewayEndpoint = m_endpointRegristry.IsGatewayEndpoint;
    }

    /// <summary>
    /// Requires an attached registry entry and a parent service, since both are dereferenced. It
    /// refreshes the values that can change in the registry; the creation date is filled from the
    /// last update only while it is still empty.
    /// </summary>
    public void AcceptChangesFromRegistry()
    {
      e_intermediaryGivenId = m_endpointRegristry.IntermediaryGivenId;
      e_urlRegistryFolder = m_endpointRegristry.UrlRegistryFolder;
      e_intermediaryGivenName = m_endpointRegristry.IntermediaryGivenName;
      e_intermediaryGivenVersion = m_endpointRegristry.IntermediaryGivenVersion;
      e_policyVersion = m_endpointRegristry.PolicyVersion;
      e_resolutionPath = m_endpointRegristry.ResolutionPath;
      e_enabled = m_endpointRegristry.Enabled;
      e_soap = m_endpointRegristry.Soap;
      e_urlWSDL = m_endpointRegristry.UrlWSDL;
      e_serviceNameByUser = m_endpointRegristry.ServiceNameByUser;
      m_serviceName = m_endpointRegristry.ServiceName;
      Parent.UpdateFromEndpoint(m_endpointRegristry);
      m_targetNamespace = m_endpointRegristry.TargetNamespace;
      m_definitionName = m_endpointRegristry.DefinitionName;
      e_lastUpdate = m_endpointRegristry.LastUpdate;
      if(String.IsNullOrWhiteSpace(e_creationDate))
      {
        e_creationDate = e_lastUpdate;
      }
      m_whiteListMask = m_endpointRegristry.m_whiteListMask;
      IsGatewayEndpoint = m_endpointRegristry.IsGatewayEndpoint;
    }

    /// <summary>
    /// Marks the endpoint as direct and enabled under the domain's dummy intermediary, then
    /// registers it with the service.
    /// </summary>
    private void setDirectEndpointOf(ServiceEntity deployedService)
    {
      m_intermediary = SoaBrowser.DummyIntermediaryFor(deployedService.ServiceDomain);
      m_serviceDomain = deployedService.ServiceDomain;
      e_intermediaryGivenName = "direct_endpoint";
      m_isDirectEndpoint = true;
      e_enabled = "true";
      deployedService.AddEndpoint(this);
    }

    /// <summary>
    /// Only deployment-realm links are accepted. Both sides are set, so the link also points back
    /// at this endpoint.
    /// </summary>
    public void AddRuntimeConsumer(LinkEntity link)
    {
      if (link.EntityRealm != Realm.Deployment)
      {
        throw new Exception("Adding run time consumer with the wrong link realm: " + link.EntityRealm.ToString());
      }
      m_consumedBy.Add(link);
      link.ConsumedEndpoint = this;
    }

    /// <summary>
    /// An endpoint has no contacts of its own; those of the owning service's application are
    /// returned.
    /// </summary>
    public override List<AdministratorEntity> GetOwnContacts()
    {
      return Parent.Application.GetOwnContacts();
    }
    public override string GetOwnContactsInfo()
    {
      return "the endpoint >> " + VerboseName;
    }

    /// <summary>
    /// Gathers the administrators of every consuming application; Distinct drops those that are
    /// equal across applications.
    /// </summary>
    public override List<AdministratorEntity> GetConsumersContacts()
    {
      List<AdministratorEntity> admins = new List<AdministratorEntity>();
      foreach (ApplEntity appl in ConsumedByApplications)
      {
        admins.AddRange(appl.Administrators);
      }
      return admins.Distinct<AdministratorEntity>().ToList();
    }

    public override string GetConsumersContactsInfo()
    {
      return "applications that consume the endpoint >> " + VerboseName;
    }
  }
}
