using System.Collections.Generic;
using System.Xml;

namespace SelroRel
{
  /// <summary>
  /// Base of the components a business unit owns: applications and composite applications. Both
  /// carry the portfolio add-on properties in their xml.
  /// </summary>
  public abstract class ComponentEntity : AgentEntity
  {
    /// <summary>
    /// Matched by index with AgentEntity.c_gridColNames (name, bu, description); the owning
    /// business unit is never edited in the grid.
    /// </summary>
    protected static List<bool> c_gridColWritable = new List<bool> { true, false, true };
    protected static List<GridCellCode> c_gridColTypes = new List<GridCellCode> { GridCellCode.Text, GridCellCode.Text, GridCellCode.LargeText };

    public BusinessUnitEntity BusinessUnit { get; internal set; }

    public override string[] ArchiProperties => addOnPropertiesArray();

    protected ComponentEntity() : base() { }

    public virtual bool IsDeployedInDomain(ServiceDomainEntity dom) => ApplicationsInDomain(dom).Count > 0;

    /// <summary>
    /// The add-on property values in the order of ApplEntity.AddOnPropNamesPurged, read from the
    /// entity's xml on first use; null when the registry has no add-on properties or the entity
    /// has no add-on xml.
    /// </summary>
    internal string[] addOnPropertiesArray()
    {
      if (!ApplEntity.HasAddOnProperties) return null;
      if (m_addOnPropertiesArray != null) return m_addOnPropertiesArray;
      if (string.IsNullOrWhiteSpace(e_xml)) return null;
      try
      {
        var doc = new XmlDocument();
        doc.LoadXml(e_xml);
        if (doc.DocumentElement == null) return null;
        var names = ApplEntity.AddOnPropNamesPurged;
        var values = new string[names.Count];
        for (int i = 0; i < names.Count; ++i)
        {
          values[i] = "";
          foreach (XmlNode n in doc.DocumentElement.ChildNodes)
            if (n.NodeType == XmlNodeType.Element && (n.LocalName == names[i] || n.Name == names[i]))
            {
              values[i] = n.InnerText;
              break;
            }
        }
        m_addOnPropertiesArray = values;
      }
      catch (System.Exception ex)
      {
        OutputLog.PROCESS_EXCEPTION("--Internal Error in ComponentEntity.addOnPropertiesArray: " + Name, ex, false);
        return null;
      }
      return m_addOnPropertiesArray;
    }

    /// <summary>
    /// New add-on xml makes the values read earlier stale, so they are read again on next use.
    /// </summary>
    protected override bool RewriteXmlString(XmlDocument doc)
    {
      if (!base.RewriteXmlString(doc)) return false;
      m_addOnPropertiesArray = null;
      return true;
    }
  }
}
