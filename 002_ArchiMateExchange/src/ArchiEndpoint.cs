/*
 * Wraps an ArchiMate element mapped to a SoaScape endpoint, built from an XML node or a CSV row.
 */
using SelroRel;
using System.Xml;

namespace ArchiMateExchange
{
    public class ArchiEndpoint : ArchiElement
    {
        public EndpointDB Endpoint { get { return (EndpointDB)m_soaScapeEntity; } }
        public ArchiEndpoint(ArchiEltType eltType, string suffix, XmlNode svcNode, XmlNamespaceManager nsMgr)
        {
            loadEltFromXmlNode(eltType, suffix, svcNode, nsMgr);
            Concept = EntityType.Endpoint;
        }

        /// <summary>
        /// The CSV path strips doubled quotes from the id and collapses them in the documentation.
        /// </summary>
        public ArchiEndpoint(string id, string name, string doc)
        {
            m_archiName = name;
            pruneErroneusCsv(id, doc);
            Concept = EntityType.Endpoint;
        }
    }
}
