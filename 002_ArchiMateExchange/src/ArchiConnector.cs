/*
 * Wraps an ArchiMate element for a SoaScape connector. Unlike its sibling classes, the concept
 * comes from the caller.
 */
using SelroRel;
using System.Xml;

namespace ArchiMateExchange
{
    public class ArchiConnector : ArchiElement
    {
        public ConnectorEntity Connector { get { return (ConnectorEntity)m_soaScapeEntity; } }
        public ArchiConnector(ArchiEltType eltType, string suffix, XmlNode svcNode, XmlNamespaceManager nsMgr, EntityType concept)
        {
            loadEltFromXmlNode(eltType, suffix, svcNode, nsMgr);
            Concept = concept;
        }
        /// <summary>
        /// The CSV path strips doubled quotes from the id and collapses them to single quotes in
        /// the documentation.
        /// </summary>
        public ArchiConnector(string id, string name, string doc, EntityType concept)
        {
            m_archiName = name;
            pruneErroneusCsv(id, doc);
            Concept = concept;
        }
    }
}
