/*
 * Wraps an ArchiMate element mapped to a SoaScape host, loaded from XML or from a CSV row.
 */
using SelroRel;
using System.Xml;

namespace ArchiMateExchange
{
    public class ArchiHost : ArchiElement
    {
        public HostEntity Host { get { return (HostEntity)m_soaScapeEntity; } }
        /// <summary>
        /// The ID becomes "id-" plus the suffix. A missing name logs an error and sets a
        /// placeholder name.
        /// </summary>
        public ArchiHost(ArchiEltType eltType, string suffix, XmlNode applNode, XmlNamespaceManager nsMgr) 
        {
            loadEltFromXmlNode(eltType, suffix, applNode, nsMgr);
            Concept = EntityType.Host;
        }
        public ArchiHost(string id, string name, string doc)
        {
            m_archiName = name;
            pruneErroneusCsv(id, doc);
            Concept = EntityType.Host;
        }
    }
}
