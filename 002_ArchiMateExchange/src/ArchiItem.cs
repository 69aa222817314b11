using SyraRa;
using System.Xml;

namespace ArchiMateExchange
{
    /// <summary>
    /// Common base holding the Archi id, name, documentation and properties, with their CSV and XML
    /// round-trip.
    /// </summary>
    public class ArchiItem
    {
        internal string m_archiID = "";
        internal string m_archiName = "";
        internal string m_documentation = "";
        /// <summary>
        /// Quote and doubled quote for CSV fields; fields are separated by semicolons.
        /// </summary>
        internal const string c_qStr = "\"";
        internal const string c_dqStr = "\"\"";
        internal const string c_delim = ";";

        internal Dictionary<string, string> m_archiProperties = new Dictionary<string, string>();

        public bool ModifiedByMerge = false;

        /// <summary>
        /// The Archimate name
        /// </summary>
        public string Name { get { return m_archiName; }
            set {  m_archiName = value; }
        }

        /// <summary>
        /// TRUE if the SoaScape tag property is found in the Archi file.
        /// If the Archi file does not come from a SoaScape Export, the property is absent and the tag is set FALSE.
        /// </summary>
        public bool TagSoaScape { get; set; }

        /// <summary>
        /// Before the merging occurs, the warning can be set to any value in @see{MergeFlags}
        /// </summary>
        public MergeFlags Flags { get; set; }

        private bool m_idSetByReconciler = false;
        public string ID { get { return m_archiID; }
            // Any assignment marks the element as new for Archi, even when the id is unchanged.
            set { m_idSetByReconciler = true; m_archiID = value; }
        }
        /// <summary>
        /// The Archi documentation (comments)
        /// </summary>
        public string Documentation { get { return m_documentation; }
            set { m_documentation = value; }
        }

        /// <summary>
        /// At export time, true if no Archi element or true if a new one has been created by the reconciler. 
        /// </summary>
        public bool IsNewForArchi { get { return m_idSetByReconciler || string.IsNullOrWhiteSpace(m_archiID); } }

        /// <summary>
        /// Retrieve archi element parts: ID, Name, Documentation
        /// </summary>
        /// <param name="idSuffix"></param>
        /// <param name="aNode"></param>
        /// <param name="nsMgr"></param>
        protected void loadFromXmlNode(string idSuffix, XmlNode aNode, XmlNamespaceManager nsMgr)
        {
            // Every XML element's id is rebuilt from the suffix, whatever identifier the node
            // carries.
            m_archiID = "id-" + idSuffix;
            XmlNode? nameNode = aNode.SelectSingleNode("ns:" + ArchiReconciler.NameNode, nsMgr);
            if (nameNode != null) m_archiName = nameNode.InnerText;
            else m_archiName = "";
            XmlNode? docNode = aNode.SelectSingleNode("ns:documentation", nsMgr);
            // A missing documentation node keeps the previous documentation rather than clearing
            // it.
            if (docNode != null) m_documentation = docNode.InnerText != null ? docNode.InnerText : "";
            XmlNode? propNode = aNode.SelectSingleNode("ns:properties", nsMgr);
            if (propNode == null) return;
            // The loop body is empty, so properties are not read here; AddPropertiesFromXml reads
            // them.
            foreach (XmlNode prop in propNode.SelectNodes("property", nsMgr)) { }
        }
        ///<summary>
        /// Compares the ID with a string
        ///</summary>
        public bool IdEquals(string idString) { return string.Equals(m_archiID, idString, StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Generic part of the copy an element: the ID, the name and the documentation attribute.
        /// </summary>
        /// <param name="itemType"></param>
        /// <param name="doc"></param>
        /// <param name="nsMgr"></param>
        /// <returns></returns>
        protected XmlElement asXmlNode(string itemType, XmlDocument doc, XmlNamespaceManager nsMgr)
        {
            XmlElement itemNode = doc.CreateElement("", itemType, doc.DocumentElement.NamespaceURI);
            // <element identifier="ac-1" xsi:type="ArchimateElement">
            XmlAttribute attr = doc.CreateAttribute("identifier");
            attr.Value = m_archiID;
            itemNode.Attributes.Append(attr);
            // documentation
            //      <documentation xml:lang="en">SoaCommerce</documentation>
            if (!string.IsNullOrWhiteSpace(m_documentation))
            {
                XmlElement docNode = doc.CreateElement("", "documentation", doc.DocumentElement.NamespaceURI);
                attr = doc.CreateAttribute("xml:lang");
                attr.Value = "en";
                docNode.Attributes.Append(attr);
                docNode.InnerText = m_documentation;
                itemNode.AppendChild(docNode);
            }
            return itemNode;
        }

        protected void addPropertiesToXmlNode(XmlDocument doc, XmlElement eltNode, ArchiProperty indicatorProp, string propValue, ArchiProperty? uuidProp = null, string? uuidValue = null)
        {
            // The properties node is created only if there is something to put in it.
            if (m_archiProperties.Count == 0 && indicatorProp == null) return;
            XmlElement propsNode = doc.CreateElement("", "properties", doc.DocumentElement.NamespaceURI);
            eltNode.AppendChild(propsNode);
            if (m_archiProperties.Count > 0)
            {
                foreach (var kvPair in m_archiProperties) ArchimateXml.AppendPropertyToXml(doc, propsNode, kvPair.Key, kvPair.Value);
            }
            if (indicatorProp != null) ArchimateXml.AppendPropertyToXml(doc, propsNode, indicatorProp.ID, propValue);
            if (uuidProp != null) ArchimateXml.AppendPropertyToXml(doc, propsNode, uuidProp.ID, uuidValue);
        }

        public bool AddPropertiesFromXml(XmlNode? applNode, XmlNamespaceManager nsMgr, Dictionary<string, ArchiProperty> propDict)
        {
            // applNode must not be null, although the parameter type allows it.
            XmlNode? propsNode = applNode.SelectSingleNode("ns:properties", nsMgr);
            if (propsNode == null) return true;  // Normal termination
            var props = propsNode.SelectNodes("ns:property", nsMgr);
            foreach (XmlNode prop in props)
            {
                // A property without the reference attribute throws NullReferenceException here.
                string? propId = prop.Attributes[ArchiReconciler.PropRefAttr].Value;
                var valueNode = prop.SelectSingleNode("ns:value", nsMgr);
                if (valueNode == null)
                {
                    OutputLog.LOG("Error in XML - Property without a value, reference " + propId + " for " + ToString(), OutputLog.LOG_TYPE.ERROR);
                    continue;  // ignore this property and continue
                }
                // The SoaScape tag property only marks the element and is never stored as a
                // property.
                if (ArchiProperty.HasSoaScapeProp && propId.Equals(ArchiProperty.ImportSoaScapeID))
                {
                    TagSoaScape = true;
                    continue;
                }
                // A property reference that repeats within one element keeps the last value.
                if (propDict.TryGetValue(propId, out ArchiProperty propLink)) m_archiProperties[propId] = valueNode.InnerText;
                else OutputLog.LOG("Error in XML - Invalid property reference " + propId + " for " + ToString(), OutputLog.LOG_TYPE.ERROR);
            }
            return true;
        }

        /// <summary>
        /// Generic method to export an element's properties in exchange file
        /// </summary>
        /// <param name="outStream"></param>
        /// <param name="indicatorProperty"></param>
        /// <param name="indicatiorValue"></param>
        public void exportPropertyLines(StreamWriter outStream, ArchiProperty indicatorProperty, string indicatiorValue, ArchiProperty? uuidProperty = null, string uuidValue="")
        {
            // Each key must exist in MergedProperties, or the lookup throws KeyNotFoundException.
            foreach (var kvPair in m_archiProperties)
            {
                string propertyLine = c_qStr + m_archiID + c_qStr + c_delim;
                propertyLine += c_qStr + ArchiReconciler.MergedProperties[kvPair.Key].Name + c_qStr + c_delim;
                propertyLine += c_qStr + kvPair.Value + c_qStr;
                outStream.WriteLine(propertyLine);
            }
            if (indicatorProperty != null)
            {
                string propertyLine = c_qStr + m_archiID + c_qStr + c_delim;
                propertyLine += c_qStr + indicatorProperty.Name + c_qStr + c_delim;
                propertyLine += c_qStr + indicatiorValue + c_qStr;
                outStream.WriteLine(propertyLine);
            }
            if (uuidProperty != null)
            {
                string propertyLine = c_qStr + m_archiID + c_qStr + c_delim;
                propertyLine += c_qStr + uuidProperty.Name + c_qStr + c_delim;
                propertyLine += c_qStr + uuidValue + c_qStr;
                outStream.WriteLine(propertyLine);
            }
        }

        /// <summary>
        /// Generic method to set the exchange fields
        /// </summary>
        /// <param name="tagSoaScape"></param>
        /// <param name="properties"></param>
        /// <param name="concept"></param>
        /// <param name="uuId"></param>
        /// <returns></returns>
        public virtual bool SetExchangeValues(bool tagSoaScape,  Dictionary<string, string>? properties, EntityType concept, string uuId)
        {
            // Replaces the dictionary by reference; a null argument keeps the existing properties.
            if (properties != null) m_archiProperties = properties;
            TagSoaScape = tagSoaScape;
            return true;
        }
    }
}
