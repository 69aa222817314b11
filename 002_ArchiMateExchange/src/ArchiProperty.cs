/*
 * Holds one named property of a model element (identifier, name, position), renders it as an XML
 * property node, and supplies its grid display fields. Construction writes shared static state:
 * when the name matches the reconciler's SoaScape or UUID property name, the identifier is stored
 * in a static import ID, so the most recently constructed matching property sets it for every
 * instance. AsXmlNode picks its name layout from ArchiReconciler.VER3, and GetGridFields fills one
 * static list shared by all instances.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using BRIVANIX;
using SelroRel;

namespace ArchiMateExchange
{
    /// <summary>An element Property that belongs to a model Element</summary>
    public class ArchiProperty
    {
        /// <summary>True if an SoaScape-specific ID has been established</summary>
        public static bool HasSoaScapeProp => !string.IsNullOrWhiteSpace(ImportSoaScapeID);
        /// <summary>The property name</summary>
        public string Name => m_name;
        /// <summary>0-origining Index of this property in all Properties</summary>
        public int Index => m_index;
        /// <summary>Optional SoaScape-assigned property ID</summary>
        public static string ImportSoaScapeID { get; private set; } = "";
        /// <summary>Optional external Universal ID</summary>
        public static string ImportUuidID { get; private set; } = "";
        bool m_idSetByReconciler = false;
        /// <summary>Model-assigned property ID</summary>
        public string ID { get { return m_archiID; } set { m_idSetByReconciler = true; m_archiID = value; } }
        /// <summary>Model-assigned property ID</summary>
        internal string m_archiID = "";
        string m_name = "";
        int m_index = -1;
        public ArchiProperty(string id, string propertyName, int index)
        {
            m_archiID = id;
            m_name = propertyName;
            m_index = index;
            // The comparison is ordinal and case-sensitive, and a null propertyName throws
            // NullReferenceException here.
            if (m_name.Equals(ArchiReconciler.SoaScapePropertyName))
                ImportSoaScapeID = m_archiID;
            if (m_name.Equals(ArchiReconciler.UuidPropertyName))
                ImportUuidID = m_archiID;
        }

        /// <summary>Return this Property as an XML node.</summary>
        public XmlElement AsXmlNode(XmlDocument doc, XmlNamespaceManager nsMgr)
        {
            // Uses an empty prefix and the document element's namespace, so doc must already have
            // a root element; the node is returned unattached for the caller to append.
            XmlElement eltElement = doc.CreateElement("", ArchiReconciler.PropNode, doc.DocumentElement.NamespaceURI);
            XmlAttribute attrID = doc.CreateAttribute("identifier");
            attrID.Value = m_archiID;
            eltElement.Attributes.Append(attrID);
            XmlAttribute attrType = doc.CreateAttribute("type");
            attrType.Value = "string";
            eltElement.Attributes.Append(attrType);
            // Under VER3 the name becomes a child "name" element tagged xml:lang "en"; otherwise
            // it is a plain "name" attribute on the property node.
            if (ArchiReconciler.VER3)
            {
                XmlElement eltName = doc.CreateElement("", "name", doc.DocumentElement.NamespaceURI);
                XmlAttribute attrLang = doc.CreateAttribute("xml:lang");
                attrLang.Value = "en";
                eltName.Attributes.Append(attrLang);
                eltName.InnerText = m_name;
                eltElement.AppendChild(eltName);
            }
            else
            {
                XmlAttribute attrName = doc.CreateAttribute("name");
                attrName.Value = m_name;
                eltElement.Attributes.Append(attrName);
            }
            return eltElement;
        }

        public override string ToString()
        {
            // ImportSoaScapeID and ImportUuidID are static, so every instance prints the same two
            // values.
            return "Archi Property { ID= " + ID + ", Index= " + Index.ToString() + ", Name= " + Name
                + ", ImportSoaScapeID= " + ImportSoaScapeID + ", ImportUuidID= " + ImportUuidID + "}";
        }

        static readonly List<string> c_gridColNames = ["ID", "name"];
        static readonly List<string> c_gridHeaders = ["ID", "Name"];
        /// <summary>
        /// Every grid column is read-only; the list length follows the column-name count.
        /// </summary>
        static readonly List<bool> c_gridColWritable = Enumerable.Repeat(false, c_gridColNames.Count).ToList();
        /// <summary>
        /// All columns but the last are Num and the last is Text; with the two names here that
        /// gives [Num, Text].
        /// </summary>
        static readonly List<GridCellCode> c_gridColTypes = (Enumerable.Repeat(GridCellCode.Num, c_gridColNames.Count-1).Append(GridCellCode.Text)).ToList();
        public static GridDefinition EntityGridDef = new GridDefinition(c_gridColNames, c_gridHeaders, c_gridColWritable, c_gridColTypes);
        private static readonly (string, string, GridCellCode) c_gridIdDef = ("id", "ID", GridCellCode.Num);
        private static readonly (string, string, GridCellCode) c_gridNameDef = ("name", "Name", GridCellCode.Num);
        /// <summary>
        /// Return a List of GridEntry objects, one List member for each grid's display field for this Archi Property.
        /// </summary>
        public List<GridEntry> GetGridFields(bool allowEdit = false, bool newLineInFields = true)
        {
            bool addEntries = false;
            // Only the first call creates the list and passes addEntries as true; later calls
            // reuse it.
            if (c_gridFields == null)
            {
                c_gridFields = [];
                addEntries = true;
            }
            int ndx = 0;
            // ndx threads the position through, so each call receives the index returned by the
            // one before, keeping ID first and Name second.
            ndx = Entity.SetTextGridField(addEntries, c_gridFields, ndx, c_gridIdDef, ID);
            ndx = Entity.SetTextGridField(addEntries, c_gridFields, ndx, c_gridNameDef, Name);
            // The same static list object is returned to every caller and every instance.
            return c_gridFields;
        }
        static List<GridEntry>? c_gridFields = null;
    }
}
