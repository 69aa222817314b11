/*
 * Wraps an ArchiMate element mapped to a SoaScape composite application, loaded from a CSV row or
 * an XML node, and convertible into a plain application.
 */
using SelroRel;
using System.Xml;
using SyraRa;

namespace ArchiMateExchange
{
    public class ArchiComposite : ArchiComponent
    {
        public CompositeApplEntity Composite { get { return (CompositeApplEntity)m_soaScapeEntity; } }

        public ArchiComposite(string id, string name, string doc)
        {
            m_archiName = name;
            pruneErroneusCsv(id, doc);
            Concept = EntityType.CompositeApplication;
        }

        public ArchiComposite(ArchiEltType eltType, string suffix, XmlNode applNode, XmlNamespaceManager nsMgr)
        {
            loadEltFromXmlNode(eltType, suffix, applNode, nsMgr);
            Concept = EntityType.CompositeApplication;
        }

        /// <summary>
        /// Goes through the CSV constructor, then copies owner, properties, imported UUID and merge
        /// flag. The properties dictionary is shared by reference, so later edits show in both
        /// objects.
        /// </summary>
        public ArchiApplication ToApplication()
        {
            var appl = new ArchiApplication(ID, Name, Documentation);
            appl.UpdateFromPair(this);
            return appl;
        }
    }
}
