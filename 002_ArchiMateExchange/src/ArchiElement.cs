using SelroRel;
using SyraRa;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace ArchiMateExchange
{
    public class ArchiElement : ArchiItem
    {

        internal string m_importedUuid = "";

        /// <summary>
        /// The type of element imported: we accept any but they must be of the same SoaScape type.
        /// </summary>
        public ArchiEltType ImportedEltType { get; private set; } = ArchiEltType.Undefined;
        /// <summary>
        /// The equivalent EntityType (which must be unique)
        /// </summary>
        public EntityType Concept { get; protected set; }

        /// <summary>
        /// An attached repository entity wins over a uuid read from the exchange file.
        /// </summary>
        public string UuidValue { get { return m_soaScapeEntity != null ? m_soaScapeEntity.Uuid : m_importedUuid; } }

        /// <summary>
        /// Doubles each quote for CSV output: a"b becomes a""b.
        /// </summary>
        public string EncodedDoc { get { return m_documentation.Replace(c_qStr, c_dqStr); } }

        protected SelroRel.SoaEntity m_soaScapeEntity;

        /// <summary>
        /// The SoaDB @see{SoaScape.Entity}
        /// </summary>
        public SelroRel.SoaEntity Entity { get { return m_soaScapeEntity; } }
        /// <summary>
        /// If not null, this element is a part of a composite element 
        /// </summary>
        public ArchiElement IsPartOf { get; set; }
        /// <summary>
        /// True if this element is a part: has a getter 
        /// </summary>
        public bool IsPart { get { return !(IsPartOf == null); } }
        /// <summary>
        /// True if this element is a composite element containing other elements: has a getter
        /// </summary>
        public bool HasParts { get; set; }
        /// <summary>
        /// Runs only on CSV input; XML input goes through loadEltFromXmlNode instead.
        /// </summary>
        protected void pruneErroneusCsv(string id, string doc)
        {
            // Remove spurilous repeats of double quotation marks
            if (id.Contains('"')) m_archiID = id.Replace("=\"\"", "").Replace(c_dqStr, "");
            else m_archiID = id;
            // The documentation keeps single quotes: "" becomes ".
            m_documentation = doc.Replace(c_dqStr, "\"");
        }

        public void Attach(SoaEntity entity)
        {
            // No property keys are given, so only descriptions and the internal properties are
            // merged.
            doAttach(entity, entity);
        }

        public virtual void Attach(SoaEntity entity, string[] orderedPropKeys4SoaScape)
        {
            doAttach(entity, entity, orderedPropKeys4SoaScape);
        }

        protected void doAttach(SoaEntity entity, SoaEntity infoSource, string[] orderedPropKeys4SoaScape = null)
        {
            // The entity is stored before merging, so UuidValue switches to the entity's uuid from
            // here on.
            m_soaScapeEntity = entity;
            mergeDescriptions(infoSource);
            if (orderedPropKeys4SoaScape != null) mergeExternProperties(infoSource, orderedPropKeys4SoaScape);
            // Indexed by the Concept's integer value; a null entry means this concept has no
            // exportable built-in properties.
            var propInfo = ArchiReconciler.ExportablePropertiesInfo[(int)Concept];
            if(propInfo != null) mergeInternProperties(entity, propInfo);
        }

        /// <summary>
        /// Merge the description into the SoaScape entity
        /// If ArchiPrecedence is true, then the Archi element is the one present at end.
        /// Otherwise it takes the value of the SoaScape element.
        /// </summary>
        /// <param name="entity"></param>
        protected void mergeDescriptions(SelroRel.SoaEntity entity)
        {
            // Blank text never overwrites the other side, whichever side has precedence.
            if (ArchiReconciler.PrecedenceArchi && !string.IsNullOrWhiteSpace(m_documentation))
            {
                entity.Description = m_documentation;
            }
            else if (!ArchiReconciler.PrecedenceArchi && !string.IsNullOrWhiteSpace(entity.Description)) m_documentation = entity.Description;
        }

        /// <summary>
        /// Deal with builtin soascape properties of Applications
        /// They are in @see{ArchiApplication.BuiltInProperties}
        /// Precondition: ArchiApplication.ComputeMergedProperties must have been called
        /// </summary>
        /// <param name="entity"></param>
        protected bool mergeExternProperties(SoaEntity entity, string[] orderedPropKeys4SoaScape)
        {
            // The result is never used below.
            var propNames = ApplEntity.ArchiPropertiesNames;
            var explorerAddOnValues = entity.ArchiProperties;                 // values from SoaScape entity
            // With no add-on values on the entity, the Archi properties are left unchanged.
            if (explorerAddOnValues == null) return true;
            var explorerAddOnProps = m_archiProperties.Keys.ToList<string>(); // Archi property keys
            var i = 0;
            string archiValue;
            // Index i pairs each key with the entity's add-on value at the same position, so the
            // key order must match the entity's add-on value order.
            foreach (string key in orderedPropKeys4SoaScape)
            {
                // Only the flag is needed; the value itself is read later from m_archiProperties.
                var isInArchi = m_archiProperties.TryGetValue(key, out archiValue);
                var isInXplorer = !string.IsNullOrWhiteSpace(explorerAddOnValues[i]);
                if (isInArchi && isInXplorer)
                {
                    if(ArchiReconciler.PrecedenceArchi) entity.ReplaceAddonPropertyValue(i, archiValue);
                    else m_archiProperties[key] = explorerAddOnValues[i];
                }
                else if (isInXplorer) m_archiProperties.Add(key, explorerAddOnValues[i]);
                else entity.ReplaceAddonPropertyValue(i, archiValue);
                ++i;
            }
            return true;
        }

        protected bool mergeInternProperties(SoaEntity entity, List<PropertyInfo> propInfo)
        {
            var i = 0;
            foreach (PropertyInfo info in propInfo)
            {
                // ToString is called on the value; a null property value becomes an empty string.
                var propSoaValue = info.GetValue(entity)?.ToString() ?? "";
                // Key i must match propInfo entry i; both lists are indexed by the same Concept.
                string propArchiKey = ArchiReconciler.ExportablePropKeysOrdered[(int)Concept][i];
                // Repository values always overwrite the Archi side here, whatever PrecedenceArchi
                // says.
                m_archiProperties[propArchiKey] = propSoaValue;
                ++i;
            }
            return true;
        }

        /// <summary>
        /// Copy over the ArchiMate element id, the name, the documentation and the properties.
        /// </summary>
        /// <param name="aNode"></param>
        protected void loadEltFromXmlNode(ArchiEltType eltType, string idSuffix, XmlNode aNode, XmlNamespaceManager nsMgr)
        {
            ImportedEltType = eltType;
            loadFromXmlNode(idSuffix, aNode, nsMgr);
            // A nameless element gets a placeholder name so the export still writes a name.
            if (string.IsNullOrWhiteSpace(m_archiName))
            {
                OutputLog.LOG("Missing <" + ArchiReconciler.NameNode + "> node (the name) in the element with the id: " + m_archiID, OutputLog.LOG_TYPE.ERROR);
                m_archiName = "Please, rename!";
            }
        }

        public void SetImportedUuid(string uuid) { m_importedUuid = uuid; }

        /// <summary>
        /// The node without any Archi id
        /// </summary>
        /// <returns></returns>
        public string exportLineWithoutId()
        {
            // The id field is left as an empty quoted pair ("") so Archi assigns a new id.
            string returnStr = c_qStr + c_qStr + c_delim;
            returnStr += c_qStr + ArchiMateExchange.ArchiReconciler.ArchiEltNameFor(this) + c_qStr + c_delim;
            returnStr += c_qStr + m_archiName + c_qStr + c_delim;
            returnStr += c_qStr + EncodedDoc + c_qStr;
            return returnStr;
        }

        /// <summary>
        /// The node with the Archi element id
        /// </summary>
        /// <returns></returns>
        public string exportLine()
        {
            string returnStr = c_qStr + m_archiID + c_qStr + c_delim;
            returnStr += c_qStr + ArchiMateExchange.ArchiReconciler.ArchiEltNameFor(this) + c_qStr + c_delim;
            returnStr += c_qStr + m_archiName + c_qStr + c_delim;
            returnStr += c_qStr + EncodedDoc + c_qStr;
            return returnStr;
        }

        /// <summary>
        /// Exports the model information (id=name) in the exchange file
        /// </summary>
        /// <param name="modelID"></param>
        /// <param name="modelName"></param>
        /// <returns></returns>
        public static string ExportModelLine(string modelID, string modelName)
        {
            // The documentation column is always written empty for the model line.
            string returnStr = c_qStr + modelID + "\";";
            returnStr += "\"" + "ArchimateModel" + "\";";
            returnStr += "\"" + modelName + "\";" + "\"\"";
            return returnStr;
        }

        /// <summary>
        /// Exports a model's property in the exchange file
        /// </summary>
        /// <param name="modelID"></param>
        /// <param name="indicatorProperty"></param>
        /// <param name="indicatiorValue"></param>
        /// <returns></returns>
        public static string ExportModelPropertyLine(string modelID, ArchiProperty indicatorProperty, string indicatiorValue)
        {
            // Quotes become apostrophes so the value never breaks the CSV quoting.
            string value = indicatiorValue.Replace('"','\'');
            string returnStr = c_qStr + modelID + c_qStr + c_delim;
            returnStr += c_qStr + indicatorProperty.Name + c_qStr + c_delim;
            returnStr += c_qStr + value + c_qStr;
            return returnStr;
        }

        /// <summary>
        /// Only called from ArchiReconciler.LoadExchangeCsv(;
        /// Adds a property 
        /// </summary>
        /// <param name="key">has been set to "" for e.g. Application, so then it is added to the regular properties</param>
        /// <param name="value"></param>
        public void AddPropertyFromCsv(string key, string value)
        {
            // Add throws if the key is already present, so each key may appear only once per
            // element in the CSV.
            m_archiProperties.Add(key, value);
        }

        #region Grid related code

        private static readonly List<string> c_gridColNames = new() { "id", "type", "entity", "name", "warning", "doc" };
        private static readonly List<string> c_gridHeaders = new() { "ID", "Type", "Entity", "Name", "Warning", "Documentation" };
        /// <summary>
        /// Every column is read-only.
        /// </summary>
        private static readonly List<bool> c_gridColWritable = Enumerable.Repeat(false, c_gridColNames.Count).ToList();
        /// <summary>
        /// All columns are text except the last, documentation, which fills the remaining width.
        /// </summary>
        private static readonly List<GridCellCode> c_gridColTypes = Enumerable.Repeat(GridCellCode.Text, c_gridColNames.Count - 1).Concat(new[] { GridCellCode.LargeText }).ToList();

        static public GridDefinition TypeGridDef = new(c_gridColNames, c_gridHeaders, c_gridColWritable, c_gridColTypes);
        
        private static readonly (string id, string shName, GridCellCode type) 
            c_gridIdDef = (c_gridColNames[0], c_gridHeaders[0], GridCellCode.Text),
            c_gridTypeDef = (c_gridColNames[1], c_gridHeaders[1], GridCellCode.Text),
            c_gridEntityDef = (c_gridColNames[2], c_gridHeaders[2], GridCellCode.Text),
            c_gridNameDef = (c_gridColNames[3], c_gridHeaders[3], GridCellCode.Text),
            c_gridWarnDef = (c_gridColNames[4], c_gridHeaders[4], GridCellCode.Text),
            c_gridDocDef = (c_gridColNames[5], c_gridHeaders[5], GridCellCode.Text);

        /// <summary>
        /// Shared by all instances, so each call overwrites the entries returned to earlier
        /// callers.
        /// </summary>
        static private List<GridEntry>? c_gridFields = null;        // one object per class

        public List<GridEntry> GetGridFields(bool allowEdit = false, bool newLineInFields = true)
        {
            var newTable = false;
            if (c_gridFields == null)
            {
                c_gridFields = new List<GridEntry>();
                newTable = true;
            }
            var gridCol = 0;
            gridCol = SelroRel.Entity.SetTextGridField(newTable, c_gridFields, gridCol, c_gridIdDef, ID);
            gridCol = SelroRel.Entity.SetTextGridField(newTable, c_gridFields, gridCol, c_gridTypeDef, ImportedEltType == ArchiEltType.Undefined ? "" : ImportedEltType.ToString());
            gridCol = SelroRel.Entity.SetTextGridField(newTable, c_gridFields, gridCol, c_gridEntityDef, Concept.ToString());
            gridCol = SelroRel.Entity.SetTextGridField(newTable, c_gridFields, gridCol, c_gridNameDef, Name);
            gridCol = SelroRel.Entity.SetTextGridField(newTable, c_gridFields, gridCol, c_gridWarnDef, Flags == MergeFlags.None ? "" : Flags.ToString());
            gridCol = SelroRel.Entity.SetTextGridField(newTable, c_gridFields, gridCol, c_gridDocDef, Documentation);
            return c_gridFields;
        }

        #endregion

        /// <summary>
        /// Trivial ToString
        /// </summary>
        /// <returns>Name + id</returns>
        public override string ToString()
        {
            // Documentation longer than 30 characters is cut to its first 28 characters plus "
            // ...".
            return m_archiName + " (" + m_archiID.ToString() + ")  >> " + (m_documentation.Length > 30 ? m_documentation.Substring(0, 28) + " ..." : m_documentation);
        }

        /// <summary>
        /// The XPath selecting this element by its identifier
        /// </summary>
        /// <returns></returns>
        public string XPath()
        {
            // The id is put in without escaping, so an id containing a quote would produce an
            // invalid XPath.
            return "ns:element[@identifier='" + m_archiID + "']";
        }

        /// <summary>
        /// Generic copy of an element
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="nsMgr"></param>
        /// <param name="indicatorProp"></param>
        /// <returns></returns>
        public XmlElement AsXmlNode(XmlDocument doc, XmlNamespaceManager nsMgr, ArchiProperty indicatorProp, ArchiProperty uuidProp)
        {
            XmlElement eltNode = asXmlNode("element", doc, nsMgr);
            // <element identifier="ac-1" xsi:type="ArchimateElement">
            XmlAttribute attr = doc.CreateAttribute("xsi:type", "http://www.w3.org/2001/XMLSchema-instance");
            attr.Value = ArchiReconciler.ArchiEltNameFor(this);
            eltNode.Attributes.Append(attr);
            // <element identifier="ac-1" xsi:type="ArchimateElement">
            //         <name xml:lang="en">Application </name>
            XmlElement nameNode = doc.CreateElement("", ArchiReconciler.NameNode, doc.DocumentElement.NamespaceURI);
            attr = doc.CreateAttribute("xml:lang");
            attr.Value = "en";
            nameNode.Attributes.Append(attr);
            nameNode.InnerText = m_archiName.Trim();
            // Inserting after null puts the name first, before documentation, as the exchange
            // schema orders them.
            eltNode.InsertAfter(nameNode, null);
            //         <property propertyDefinitionRef="pd-55">
            //            <value xml:lang="en">open</value>
            //         </property>
            //      <properties>
            addPropertiesToXmlNode(doc, eltNode, indicatorProp, Enum.GetName(typeof(EntityType),Concept), uuidProp, UuidValue);
            //  </element>

            return eltNode;
        }

        public override bool SetExchangeValues(bool tagSoaScape, Dictionary<string, string> properties, EntityType parsedConcept, string uuId)
        {
            // The base call may replace m_archiProperties with the given dictionary.
            if (!base.SetExchangeValues(tagSoaScape, properties, parsedConcept, uuId))  return false;
            // Files not exported by SoaScape carry no uuid or concept to trust.
            if (!tagSoaScape) return true;
            m_importedUuid = uuId;
            if (Concept != EntityType.Undefined && parsedConcept == EntityType.Undefined)   // no element type coming from SoaScape, nothing to set
            {
                return true;
            }
            // Application and CompositeApplication may be converted into each other; an undefined
            // Concept takes the parsed one.
            if (Concept == EntityType.Undefined || 
                ((Concept == EntityType.Application && EntityType.CompositeApplication == parsedConcept)) ||
                (Concept == EntityType.CompositeApplication && (EntityType.Application == parsedConcept)))
            {
                Concept = parsedConcept;
            }
            else if (parsedConcept != Concept)
            {
                // Any other mismatch between the parsed and preset concept is treated as an
                // internal error.
                throw new Exception("Internal error: wrong entity type in SetExchangeValues: " + parsedConcept + " <> preset: " + Concept);
            }
            return true;
        }
    }
}
