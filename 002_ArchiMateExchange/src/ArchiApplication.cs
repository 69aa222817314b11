using SelroRel;
using System.Xml;
using System.Xml.XPath;

namespace ArchiMateExchange
{
    public class ArchiApplication : ArchiComponent
    {
        /// <summary>
        /// Return the SelroRel.Application object
        /// </summary>
        public ApplEntity Application { get { return (ApplEntity)m_soaScapeEntity; } }
        
        /// <summary>
        /// Make a ApplProperties exchange line
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public string exportPropertyLine(string name, string value)
        {
            // Builds one semicolon-separated line of three quoted fields: id, property name,
            // value. For id "id-7", name "Owner", value "Ops" the line is "id-7";"Owner";"Ops".
            // Name and value are written as given, so an embedded quote is not doubled.
            string returnStr = c_qStr + m_archiID + "\";";
            returnStr += "\"" + name + "\";";
            returnStr += "\"" + value + c_qStr;
            return returnStr;
        }

        /// <summary>
        /// Constructor from the ArchiMate XML file
        /// </summary>
        /// <param name="eltType"></param>
        /// <param name="suffix"></param>
        /// <param name="applNode"></param>
        /// <param name="nsMgr"></param>
        public ArchiApplication(ArchiEltType eltType, string suffix, XmlNode applNode, XmlNamespaceManager nsMgr)
        {
            // Concept is set after loading, so any Concept-dependent work during the load sees the
            // default value.
            loadEltFromXmlNode(eltType, suffix, applNode, nsMgr);
            Concept = EntityType.Application;
        }

        /// <summary>
        /// Constructor from the ArchiMate CSV file
        /// </summary>
        /// <param name="id"></param>
        /// <param name="name"></param>
        /// <param name="doc"></param>
        public ArchiApplication(string id, string name, string doc)
        {
            m_archiName = name;
            // Strips the doubled quotes the CSV reader leaves in the id and unescapes them in the
            // documentation.
            pruneErroneusCsv(id, doc);
            Concept = EntityType.Application;
        }

        /// <summary>
        /// Attach the ApplEntity from SoaScape to the ArchiApplication
        /// </summary>
        /// <param name="component">the ApplEntity from SoaScape</param>
        /// 
        public override void Attach(SelroRel.SoaEntity component, string[] orderedPropKeys4SoaScape)
        {
            // The as-cast yields null for any other entity type; the cast on the next line then
            // dereferences that null.
            SelroRel.ApplEntity apple = component as SelroRel.ApplEntity;
            // The entity is attached as given, but descriptions and add-on properties are merged
            // from its Application entity.
            doAttach(apple, apple.Application, orderedPropKeys4SoaScape);
        }

        public ArchiComposite ToComposite()
        {
            // Copies id, name and documentation, then takes owner, property dictionary, imported
            // uuid and merge flag from this element; the dictionary is shared, not copied.
            var comp = new ArchiComposite(ID, Name, Documentation);
            comp.UpdateFromPair(this);
            return comp;
        }

        /// <summary>
        /// Create the exchange lines for the application properties
        /// </summary>
        /// <param name="outStream"></param>
        /// <returns></returns>
        public bool ExportCsvProperties(StreamWriter outStream)
        {
            foreach (KeyValuePair<string, string> kvPair in m_archiProperties)
            {
                // Blank values produce no line, so an empty property is dropped from the exchange
                // file.
                if (string.IsNullOrWhiteSpace(kvPair.Value)) continue;
                // Every property key must exist in MergedProperties or the lookup throws
                // KeyNotFoundException.
                outStream.WriteLine(exportPropertyLine(ArchiReconciler.MergedProperties[kvPair.Key].Name, kvPair.Value));
            }
            return true;
        }
    }
}
