/*
 * Wraps an ArchiMate element that maps to a SoaScape business unit, built from an XML node, a CSV
 * row or nothing. Every constructor fixes Concept to BusinessUnit.
 */
using SelroRel;
using System.Xml;

namespace ArchiMateExchange
{
    public class ArchiBusinessUnit : ArchiElement
    {

        public static char ORG_DEL_L = '{';
        public static char ORG_DEL_R = '}';

        public BusinessUnitEntity BusinessUnit { get { return (BusinessUnitEntity)m_soaScapeEntity; } }

        /// <summary>
        /// Leaves ID, name and documentation as empty strings, so IsNewForArchi stays true until
        /// the ID is set.
        /// </summary>
        public ArchiBusinessUnit()
        {
            Concept = EntityType.BusinessUnit;
        }

        public ArchiBusinessUnit(ArchiEltType eltType, string suffix, XmlNode buNode, XmlNamespaceManager  nsMgr)
        {    
            loadEltFromXmlNode(eltType, suffix, buNode, nsMgr);
            Concept = EntityType.BusinessUnit;
        }

        public ArchiBusinessUnit(string id, string name, string doc)
        {
            m_archiName = name;
            pruneErroneusCsv(id, doc);
            Concept = EntityType.BusinessUnit;
        }
    }
}
