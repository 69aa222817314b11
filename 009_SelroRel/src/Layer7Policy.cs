/*
 * Sorts the sources allowed to call one endpoint into registered use (an existing consume link),
 * unregistered use (an application on a source host with no link), undefined use (a source host
 * with no applications) and deleted use (a consumer no listed host vouches for). Sources come from
 * a pipe-separated IP whitelist and from logged invoker addresses. SetIpWhiteList has to run
 * before ProcessWhiteList, IpAdressesCount or PopulateWhitelistDataGrid, because the address
 * arrays are null until then. Each Process method rebuilds its own per-source lists, then refills
 * the public lists from both sources, so either call yields the combined picture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace SelroRel
{
  public class Layer7Policy
  {
    /// <summary>
    /// The four grid getters each describe the same six columns by position, and each call returns
    /// a new list the caller may change.
    /// </summary>
    public static List<string> GridColumnNames
    {
      get { return new List<string>(new string[]{"owner","applicatie","service","id","ipFilter","comment"});}
    }
    public static List<bool> GridColumnWritable
    {
      get { return new List<bool>(new bool[]{false,false,false,false,false,false});}
    }
    public static List<GridCellCode> GridColumnTypes
    {
      get { return new List<GridCellCode>(new GridCellCode[]
        {GridCellCode.Text,GridCellCode.Text,GridCellCode.Text,GridCellCode.Text,GridCellCode.Text,GridCellCode.Text});}
    }
    public static List<string> GridHeaders
    {
      get { return new List<string>(new string[]{"Owner","Appl","Service","Id","IP list","Comments"});}
    }

    private const string constructorException =
      "Constructor parameters are required";
    
    public int IpAdressesCount
    {
      get { return m_ipSources.Length; }
    }
    public EndpointRegistry Endpoint  {  get { return m_endpoint; } }
    public List<LinkEntity> RegisteredUse { get { return m_registeredUse; } } 
    public List<LinkEntity> DeletedUse { get { return m_deletedUse; } } 
    public List<ApplEntity> UnregisteredUse { get { return m_unregisteredUse; } } 
    public List<HostEntity> UndefinedUse { get { return m_undefinedUse; } } 
    public String[] WhitelistAddresses { get { return m_ipSources; } } 
    public String[] WhitelistComments { get { return m_ipComments; } }

    public void SetIpWhiteList(string ipSource)
    {
      char[] lineSep = { '\r' };
      var lines=ipSource.Split(lineSep);
      int lc = lines.Length;
      m_ipSources = new string[lc];
      m_ipComments = new string[lc];
      char[] fieldSep = { '|' };
      for (int j = 0; j < lc; j++)
      {
        var fields = lines[j].Split(fieldSep);
        m_ipSources[j] = fields[0];
        if (fields.Length > 1)
        {
          m_ipComments[j] = fields[1];
        }
        else
        {
          m_ipComments[j] = "";
        }
      }
    }

    /// <summary>
    /// Gathers every application found on any source host. ProcessWhiteList clears it, while
    /// ProcessLogRecords only adds to it.
    /// </summary>
    private List<ApplEntity> m_allowedApplications = new List<ApplEntity>();
    private List<LinkEntity> m_registeredUse = new List<LinkEntity>();
    private List<LinkEntity> m_deletedUse = new List<LinkEntity>();
    private List<ApplEntity> m_unregisteredUse = new List<ApplEntity>();
    private List<HostEntity> m_undefinedUse = new List<HostEntity>();

    /// <summary>
    /// Whitelist and log results are kept apart, so each Process method can rebuild its own half
    /// and still merge the other's last result into the public lists.
    /// </summary>
    private List<LinkEntity> m_registeredUseWLP = new List<LinkEntity>();
    private List<ApplEntity> m_unregisteredUseWLP = new List<ApplEntity>();
    private List<HostEntity> m_undefinedUseWLP = new List<HostEntity>();
    private List<LinkEntity> m_registeredUseLog = new List<LinkEntity>();
    private List<ApplEntity> m_unregisteredUseLog = new List<ApplEntity>();
    private List<HostEntity> m_undefinedUseLog = new List<HostEntity>();

    private string[] m_ipSources;
    private string[] m_ipComments;

    private ServiceDomainEntity m_serviceDomain;
    private EndpointRegistry m_endpoint;
    /// <summary>
    /// Throws, so every instance has an endpoint and a domain.
    /// </summary>
    public Layer7Policy()
    {
      throw new Exception(constructorException);
    }
    public Layer7Policy(EndpointRegistry endpoint,ServiceDomainEntity domain)
    {
      m_endpoint=endpoint;
      // Leaves a back-reference on the endpoint to this policy.
      endpoint.Tag = this;
      m_serviceDomain=domain;
    }
    
    public void ProcessWhiteList()
    {
      List<HostEntity> sourceHosts = new List<HostEntity>();
      m_allowedApplications.Clear();
      m_deletedUse.Clear();
      m_registeredUse.Clear();
      m_unregisteredUse.Clear();
      m_undefinedUse.Clear();

      m_registeredUseWLP.Clear();
      m_unregisteredUseWLP.Clear();
      m_undefinedUseWLP.Clear();

      List<ApplEntity> deployedApplications = m_serviceDomain.DeployedApplications;
      List<ApplEntity> usedApplications = new List<ApplEntity>();

      // Blank entries are skipped. Repeated addresses resolve to one host, and the Contains check
      // keeps that host once.
      for (int j = 0; j < m_ipSources.Length; j++)
      {
        if (!string.IsNullOrWhiteSpace(m_ipSources[j]))
        {
          var h = SoaBrowser.GetOrCreateHost(m_serviceDomain,
            m_ipSources[j], " new ip address on the 'white list' policy", out _, m_ipComments[j]);
          h.IsRequiredByPolicy = true;
          if (!sourceHosts.Contains(h))
          {
            sourceHosts.Add(h);
          }
        }
      }
      
      // Starts as the endpoint's current consumers. Each consumer matched on a source host is
      // removed, so what remains after the loop are consumers backed by no whitelisted host.
      usedApplications.AddRange(m_endpoint.ConsumedByApplications);
      foreach (var h in sourceHosts)
      {
        // A host with no applications counts as undefined use, and the inner loop then does
        // nothing for it.
        if (h.Applications.Count == 0)
        {
          m_undefinedUseWLP.Add(h);
        }

        foreach (var appl in h.Applications)
        {
          if (!m_allowedApplications.Contains(appl))
          {
            m_allowedApplications.Add(appl);
          }

          if (usedApplications.Contains(appl))
          {
            LinkEntity linkUse = m_endpoint.ConsumedBy.Find(l => l.Consumer == appl);
            m_registeredUseWLP.Add(linkUse);
            usedApplications.Remove(appl);
          }
          else
          {
            if (!m_unregisteredUseWLP.Contains(appl))
            {
              m_unregisteredUseWLP.Add(appl);
            }
          }
        }
      }
      // Each leftover consumer's link is marked AccessPolicyWithdrawn, and it goes to deleted use
      // only when its application has a Host. For example, with host A carrying X, host B carrying
      // nothing, and consumers X and Y, the result is registered [link X], undefined [B], and Y's
      // link withdrawn.
      if (usedApplications.Count > 0)
      {
        foreach (var appl in usedApplications)
        {
          // A consumer with no matching link is only logged, and the loop goes on.
          LinkEntity linkUse = m_endpoint.ConsumedBy.Find(l=>l.Consumer==appl);
          if (linkUse == null)
          {
            OutputLog.LOG_NOTIFY("Internal error in processing IP Whitelist of " + m_endpoint.VerboseName,
              OutputLog.LOG_TYPE.ERROR, null);
          }
          else
          {
            linkUse.AddChange(LinkStatus.AccessPolicyWithdrawn);
            if (appl.Host != null)
            {
              m_deletedUse.Add(linkUse);
            }
          }
        }
      }
      // The public lists were cleared at the start, so they now hold exactly the whitelist results
      // plus the log results of the last ProcessLogRecords call.
      m_registeredUse.AddRange(m_registeredUseWLP);
      m_unregisteredUse.AddRange(m_unregisteredUseWLP);
      m_undefinedUse.AddRange(m_undefinedUseWLP);

      m_registeredUse.AddRange(m_registeredUseLog);
      m_unregisteredUse.AddRange(m_unregisteredUseLog);
      m_undefinedUse.AddRange(m_undefinedUseLog);
    }
    /// <summary>
    /// Classifies logged invoker addresses the same way ProcessWhiteList does. Here leftover
    /// consumers are neither withdrawn nor added to deleted use, and m_deletedUse and
    /// m_allowedApplications are not cleared.
    /// </summary>
    public void ProcessLogRecords(List<ServiceConsumeRecord> records)
    {
      List<HostEntity> sourceHosts = new List<HostEntity>();
      m_registeredUse.Clear();
      m_unregisteredUse.Clear();
      m_undefinedUse.Clear();

      m_registeredUseLog.Clear();
      m_unregisteredUseLog.Clear();
      m_undefinedUseLog.Clear();

      List<ApplEntity> deployedApplications = m_serviceDomain.DeployedApplications;
      List<ApplEntity> usedApplications = new List<ApplEntity>();

      // Every record is resolved, duplicates included. The sourceHosts check below collapses
      // repeated invoker addresses to one host.
      foreach (var rec in records)
      {
        // The null argument sets no comment on a newly created host.
        var h = SoaBrowser.GetOrCreateHost(m_serviceDomain,
          rec.InvokerAddress, " new ip address in LogDB", out _, null);
        h.IsRequiredByPolicy = true;
        if (!sourceHosts.Contains(h))
        {
          sourceHosts.Add(h);
        }
      }

      usedApplications.AddRange(m_endpoint.ConsumedByApplications);
      foreach (var h in sourceHosts)
      {
        if (h.Applications.Count == 0)
        {
          m_undefinedUseLog.Add(h);
        }

        foreach (var appl in h.Applications)
        {
          if (!m_allowedApplications.Contains(appl))
          {
            m_allowedApplications.Add(appl);
          }

          if (usedApplications.Contains(appl))
          {
            LinkEntity linkUse = m_endpoint.ConsumedBy.Find(l => l.Consumer == appl);
            m_registeredUseLog.Add(linkUse);
            usedApplications.Remove(appl);
          }
          else
          {
            if (!m_unregisteredUseLog.Contains(appl))
            {
              m_unregisteredUseLog.Add(appl);
            }
          }
        }
      }

      // Same merge as in ProcessWhiteList, with the log half freshly rebuilt.
      m_registeredUse.AddRange(m_registeredUseWLP);
      m_unregisteredUse.AddRange(m_unregisteredUseWLP);
      m_undefinedUse.AddRange(m_undefinedUseWLP);

      m_registeredUse.AddRange(m_registeredUseLog);
      m_unregisteredUse.AddRange(m_unregisteredUseLog);
      m_undefinedUse.AddRange(m_undefinedUseLog);
    }

    /// <summary>
    /// Accepts only Deployment-realm applications and returns true if any list lost an entry.
    /// FindAll takes a snapshot, so removing from the list inside the loop does not disturb the
    /// enumeration. Only the merged lists are pruned; the per-source lists keep their entries.
    /// </summary>
    public bool NotifyApplicationDeleted(ApplEntity deployedAppl)
    {
      if (deployedAppl.EntityRealm != Realm.Deployment)
      {
        throw new Exception("Not the Deployment realm in Layer7Policy: NotifyApplicationDeleted");
      }

      bool changed = false;
      changed |= m_allowedApplications.Remove(deployedAppl);

      foreach (var l in m_registeredUse.FindAll(l => l.Consumer == deployedAppl))
      {
        m_registeredUse.Remove(l);
        changed = true;
      }
      foreach (var l in m_deletedUse.FindAll(l => l.Consumer == deployedAppl))
      {
        m_deletedUse.Remove(l);
        changed = true;
      }

      changed |= m_unregisteredUse.Remove(deployedAppl);
      return changed;
    }
    /// <summary>
    /// Removes the link from the merged registered list only, and returns whether it was there.
    /// </summary>
    public bool NotifyRuntimeUseDeleted(LinkEntity link)
    {
      if (link.EntityRealm != Realm.Deployment)
      {
        throw new Exception("Not the Deployment realm in Layer7Policy: NotifyRuntimeUseDeleted");
      }
      bool changed = false;
      changed |= m_registeredUse.Remove(link);
      return changed;
    }
    

    public bool PopulateWhitelistDataGrid(DataGridView grid, string highlightIp=null)
    {
      // The highlight style is built only when an address to match is given. A cell is highlighted
      // only on an exact string match.
      DataGridViewCellStyle highlight = null;
      if (highlightIp != null)
      {
        highlight = new DataGridViewCellStyle
        {
          BackColor = Color.LightGreen,
          ForeColor = Color.Black
        };
      }
      
      try
      { 
        grid.Rows.Clear();
        // Makes one row per whitelist entry, with the address in cell 0 and the comment in cell 1.
        grid.RowCount = m_ipSources.Length;
        for (int i = 0; i < m_ipSources.Length; i++)
        {
          grid.Rows[i].Cells[0].ReadOnly = false;
          grid.Rows[i].Cells[1].ReadOnly = false;

          ((DataGridViewTextBoxCell)grid.Rows[i].Cells[0]).Value = m_ipSources[i];
          if ((highlightIp != null) && highlightIp.Equals(m_ipSources[i]))
          {
            grid.Rows[i].Cells[0].Style = highlight;
          }
          ((DataGridViewTextBoxCell)grid.Rows[i].Cells[1]).Value = m_ipComments[i];

        }
        return true;
      }
      catch (Exception e)
      {
        // Any failure while filling the grid is logged and reported as false.
        OutputLog.PROCESS_EXCEPTION("--Internal Error in Housekeeping.PopulateOwnDataGrid", e);
        return false;
      }
    }

    /// <summary>
    /// Decodes the bytes as UTF-8. Input that is not valid Base64 is logged and gives an empty
    /// string.
    /// </summary>
    public static string Base64Decode(string base64EncodedData)
    {
      try
      {
        byte[] base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
        return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
      }
      catch (Exception e)
      {
        OutputLog.PROCESS_EXCEPTION("Error converting Base64 string:'" + base64EncodedData + "'", e);
        return "";
      }

    }
  }
}
