/*
 * Wraps an ArchiMate element mapped to a SoaScape intermediary, loaded from an XML node or a CSV
 * row.
 */
using SelroRel;
using System.Xml;

namespace ArchiMateExchange
{
    public class ArchiIntermediary : ArchiElement
    {

        public IntermediaryEntity Intermediary { get { return (IntermediaryEntity)m_soaScapeEntity; } }
        public ArchiIntermediary(ArchiEltType eltType, string suffix, XmlNode svcNode, XmlNamespaceManager nsMgr) 
        {
            loadEltFromXmlNode(eltType, suffix, svcNode, nsMgr);
            Concept = EntityType.Intermediary;
        }

        /// <summary>
        /// The name is stored as given, while the id and documentation lose their doubled quotes.
        /// </summary>
        public ArchiIntermediary(string id, string name, string doc)
        {
            m_archiName = name;
            pruneErroneusCsv(id, doc);
            Concept = EntityType.Intermediary;
        }
    }
}
