using SelroRel;
using SyraRa;
using System.ComponentModel;
using System.Drawing;
using System.Xml;

namespace ArchiMateExchange
{
    /// <summary>
    /// A relationship between two model elements that can be loaded from the exchange XML, built in
    /// code, and written back as XML, as delimited lines or as grid rows.
    /// </summary>
    public class ArchiRelation : ArchiItem
    {
        /// <summary>
        /// Delimited export wraps every field in double quotes and doubles any quote inside the
        /// text, so the quote character and its escaped form are kept next to each other here.
        /// </summary>
        internal const string qStr = "\"";
        internal const string dqStr = "\"\"";
        internal const string delim = ";";

        private ArchiRelType m_relationType;

        #region Reconciliation support

        /// <summary>
        /// grid column name list to support user decisions about the model via direct manipulation of model data
        /// </summary>
        private static readonly List<string> c_gridColNames = new ()
            { "ID", "type", "source", "sType", "target", "tType", "warning" };
        /// <summary>
        /// grid column headers
        /// </summary>
        private static readonly List<string> c_gridHeaders = new ()
            { "ID", "Type", "Source Name", "Concept", "Target Name", "Concept", "Warning" };
        /// <summary>
        /// grid column writability flags are all false in this case
        /// </summary>
        private static readonly List<bool> c_gridColWritable = Enumerable.Repeat(false, c_gridColNames.Count).ToList();
        /// <summary>
        /// grid column data types
        /// </summary>
        private static readonly List<GridCellCode> c_gridColTypes = Enumerable.Repeat(GridCellCode.Text, c_gridColNames.Count - 1).Concat(
            new GridCellCode[] { GridCellCode.Text }).ToList();
        /// <summary>
        /// generic grid definition for relation objects
        /// </summary>
        public static GridDefinition EntityGridDef = new (c_gridColNames, c_gridHeaders, c_gridColWritable, c_gridColTypes);

        #region grid coolum descriptors
        /// <summary>
        /// These descriptors are given to Entity.SetTextGridField together with the row values, so
        /// each one's name and header should match the matching entries in the name and header
        /// lists above.
        /// </summary>
        private static readonly (string, string, GridCellCode) c_gridIdDef = ("id", "ID", GridCellCode.Text);
        private static readonly (string, string, GridCellCode) c_gridTypeDef = ("type", "Type", GridCellCode.Text);
        private static readonly (string, string, GridCellCode) c_gridSourceDef = ("source", "Source Name", GridCellCode.Text);
        private static readonly (string, string, GridCellCode) c_gridTargetDef = ("target", "Target Name", GridCellCode.Text);
        private static readonly (string, string, GridCellCode) c_gridConcept1Def = ("c1", "Concept", GridCellCode.Text);
        private static readonly (string, string, GridCellCode) c_gridConcept2Def = ("c2", "Concept", GridCellCode.Text);
        private static readonly (string, string, GridCellCode) c_gridWarnDef = ("warning", "Warning", GridCellCode.Text);
        #endregion

        /// <summary>
        /// One shared list for every relation. Each GetGridFields call writes its values over the
        /// values from the call before, so a caller holding an earlier result will see the new
        /// values.
        /// </summary>
        private static List<GridEntry> c_gridFields = null;

        /// <summary>
        /// column names for grid definition
        /// </summary>
        public static List<string> GridColumnNames { get { return c_gridColNames; } }

        /// <summary>
        /// grid column writability flags
        /// </summary>
        public static List<bool> GridColumnWritable { get { return c_gridColWritable; } }

        /// <summary>
        /// grid column data types
        /// </summary>
        public static List<GridCellCode> GridColumnTypes { get { return c_gridColTypes; } }

        /// <summary>
        /// grid column Description headers
        /// </summary>
        public static List<string> GridHeaders { get { return c_gridHeaders; } }

        /// <summary>
        /// the target Element of the relationship
        /// </summary>
        public ArchiElement Target { private set; get; }

        /// <summary>
        /// the source Element of the relationship
        /// </summary>
        public ArchiElement Source { private set; get; }

        /// <summary>
        /// flag indicating Source and Target are swapped
        /// </summary>
        public bool TargetSourceSwap { private set; get; }

        /// <summary>
        /// entity ID with XML-dangerous characters replaced by XML 1.0 character codes
        /// </summary>
        /// <remarks>
        /// The 5 standard XML-dangerous characters are:<br/>
        /// <code>
        ///     ampersand ('&')<br/>
        ///     left angle bracket ('<')<br/>
        ///     right angle bracket ('>')<br/>
        ///     apostrophe ('')<br/>
        ///     double quotation mark ('')<br/>
        /// </code>
        /// </remarks>
        public string EncodedID { get => m_archiID.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;"); }

        /// <summary>
        /// documentation string with double quotation marks doubled (not encoded)
        /// </summary>
        public string EncodedDoc { get => m_documentation.Replace(qStr, dqStr); }

        /// <summary>
        /// add a CSV tag value to a relationship property
        /// </summary>
        public string TagValue { get => DateTime.Now.ToString("yyy-MM-dd HH':'mm"); }

        /// <summary>
        /// the type of relationship
        /// </summary>
        public ArchiRelType TypeRelation { get => m_relationType; }

        /// <summary>
        /// optional qualifier for 'access' relations,
        /// which are also used to implement ports and interfaces when composition does not conform to the Abstraction cost mapping
        /// </summary>
        public ArchiRelQualifier Qualifier { get; private set; } = ArchiRelQualifier.None;
        #endregion Reconciliation support

        /// <summary>
        /// initialize relationship from XML node with its elements - original type comes in the constructor
        /// </summary>
        /// <param name="type">original type</param>
        /// <param name="src">source element</param>
        /// <param name="trg">target element</param>
        /// <param name="suffix">last part of ID</param>
        /// <param name="relNode">XML node containing the relationship</param>
        /// <param name="nsMgr">namespace manager - needed for Xpath queries</param>
        public ArchiRelation(ArchiRelType type, ArchiElement src, ArchiElement trg, string suffix,
            XmlNode relNode, XmlNamespaceManager nsMgr)
        {
            // inherited from base class
            loadFromXmlNode(suffix, relNode, nsMgr);
            // copy original relationship type to member
            m_relationType = type;
            // set source and target
            Source = src;
            // Every export path and the grid read Source.ID and Target.ID without a null check, so
            // both ends must be given here.
            Target = trg;

            // type-specific information from XML node
            switch (type)
            {
                // The isDirected value is read and then thrown away. On export, AsXmlNode always
                // writes isDirected="true" for associations.
                case ArchiRelType.Association:
                    if ((relNode as XmlElement).HasAttribute("isDirected"))
                    {
                        _ = relNode.Attributes["isDirected"].Value;
                    }
                    // An association loaded from XML is always named "owns", whatever name the
                    // node carries.
                    m_archiName = "owns";
                    break;

                // An access relation needs an accessType that names an ArchiRelQualifier member.
                // If it is missing or not recognised, an error is logged and Qualifier stays None.
                case ArchiRelType.Access:
                    // access type contains subtype
                    if ((relNode as XmlElement).HasAttribute("accessType"))
                    {
                        string acc_type = relNode.Attributes["accessType"].Value;
                        if (Enum.IsDefined(typeof(ArchiRelQualifier), acc_type))
                        {
                            // Enum.IsDefined is case-sensitive, so "read" is rejected while "Read"
                            // is accepted.
                            Qualifier = (ArchiRelQualifier)Enum.Parse(typeof(ArchiRelQualifier), acc_type);
                        }
                        else
                        {
                            OutputLog.LOG(string.Format(CSVErrorStrings.IncompleteRelationLine, ID, ""),
                                OutputLog.LOG_TYPE.ERROR);
                        }
                    }
                    else
                    {
                        OutputLog.LOG(string.Format(CSVErrorStrings.IncompleteRelationLine, ID, ""),
                                OutputLog.LOG_TYPE.ERROR);
                    }
                    break;

                case ArchiRelType.Composition:
                    // Nesting is only recorded when both ends are Applications or both are
                    // BusinessUnits. Any other composition leaves HasParts and IsPartOf as they
                    // were.
                    if ((src.Concept == EntityType.Application && trg.Concept == EntityType.Application)
                        || (src.Concept == EntityType.BusinessUnit && trg.Concept == EntityType.BusinessUnit))
                    {
                        src.HasParts = true;
                        trg.IsPartOf = src;
                    }
                    break;
            }
        }

        /// <summary>
        /// initialize relationship - created from scratch
        /// </summary>
        /// <param name="type">type of relationship</param>
        /// <param name="src">source element</param>
        /// <param name="trg">target element</param>
        /// <param name="name">name of the relationship</param>
        public ArchiRelation(ArchiRelType type, ArchiElement src, ArchiElement trg, string name = "")
        {
            // A relation created in code starts with an empty ID. exportLineWithoutId writes an
            // empty ID field for it, and XPath would then match only an empty identifier.
            m_archiID = "";
            m_relationType = type;
            Source = src;
            Target = trg;
            m_archiName = name;
            // An association created without a name gets "owns", so it matches associations loaded
            // from XML.
            if (m_relationType == ArchiRelType.Association && string.IsNullOrEmpty(name))
            {
                m_archiName = "owns";
            }
        }

        /// <summary>
        /// initialize relationship - created from scratch
        /// </summary>
        /// <param name="type">type of relationship</param>
        /// <param name="src">source element</param>
        /// <param name="trg">target element</param>
        /// <param name="qual">qualifier for access relations</param>
        /// <param name="name">name of the relationship</param>
        public ArchiRelation(ArchiRelType type, ArchiElement src, ArchiElement trg, ArchiRelQualifier qual, string name = "")
        {
            m_archiID = "";
            m_relationType = type;
            Qualifier = qual;
            Source = src;
            Target = trg;
            m_archiName = name;
            if (m_relationType == ArchiRelType.Association && string.IsNullOrEmpty(name))
            {
                m_archiName = "owns";
            }
        }

        #region Reconciliation support

        /// <summary>
        /// get the grid field set for displaying relations
        /// </summary>
        /// <param name="allowEdit">user is allowed to edit</param>
        /// <param name="newLineInFields">each value on a new line if true</param>
        public List<GridEntry> GetGridFields(bool allowEdit = false, bool newLineInFields = true)
        {
            // The shared list is only grown on the first call. Later calls reuse it, and idx walks
            // the same seven slots in the same order.
            bool allocate = false;
            if (c_gridFields == null)
            {
                c_gridFields = [];
                allocate = true;
            }
            int idx = 0;
            idx = Entity.SetTextGridField(allocate, c_gridFields, idx, c_gridIdDef, ID, false);
            idx = Entity.SetTextGridField(allocate, c_gridFields, idx, c_gridTypeDef, TypeRelation.ToString(), false);
            idx = Entity.SetTextGridField(allocate, c_gridFields, idx, c_gridSourceDef, Source.Name, false);
            idx = Entity.SetTextGridField(allocate, c_gridFields, idx, c_gridConcept1Def, Source.Concept.ToString(), false);
            idx = Entity.SetTextGridField(allocate, c_gridFields, idx, c_gridTargetDef, Target.Name, false);
            idx = Entity.SetTextGridField(allocate, c_gridFields, idx, c_gridConcept2Def, Target.Concept.ToString(), false);
            // The Warning column stays empty for a normal relation. Otherwise it shows the merge
            // flags as text.
            idx = Entity.SetTextGridField(allocate, c_gridFields, idx, c_gridWarnDef, Flags == MergeFlags.None ? "" : Flags.ToString(), false);
            return c_gridFields;
        }
        #endregion Reconciliation support

        /// <summary>
        /// export relationship
        /// </summary>
        /// <returns>semicolon-separated values corresponding to exportHeader()</returns>
        public string exportLineWithoutId()
        {
            // note a relationship ID is assigned at export - values defined at input are ignored
            // 'first' refers to source side, second to target side of relation (-> --> +->)
            string strType = Enum.GetName(typeof(ArchiRelType), m_relationType) + "Relationship";
            // (id) <type> name source-id(first) target-id(second) doc
            return qStr + qStr + delim +
                qStr + strType + qStr + delim +
                qStr + m_archiName + qStr + delim +
                qStr + EncodedDoc + qStr + delim +
                qStr + Source.ID + qStr + delim +
                qStr + Target.ID + qStr + delim + qStr + dqStr + qStr;
        }

        /// <summary>
        /// export relationship
        /// </summary>
        /// <returns>semicolon-separated values corresponding to exportHeader()</returns>
        public string exportLine()
        {
            // 'first' refers to source side, second to target side of relation (-> --> +->)
            string strType = Enum.GetName(typeof(ArchiRelType), m_relationType) + "Relationship";
            // (id) <type> name source-id(first) target-id(second) doc
            return qStr + m_archiID + qStr + delim +
                qStr + strType + qStr + delim +
                qStr + m_archiName + qStr + delim + 
                qStr + EncodedDoc + qStr + delim +
                qStr + Source.ID + qStr + delim +
                qStr + Target.ID + qStr + delim + qStr + dqStr + qStr;
        }

        /// <summary>
        /// replace target element of this relationship
        /// </summary>
        /// <param name="target">element to replace the original target object</param>
        public void ReplaceTarget(ArchiElement target)
        {
            Target = target;
        }

        /// <summary>
        /// replace source element of this relationship
        /// </summary>
        /// <param name="source">element to replace the original source object</param> 
        public void ReplaceSource(ArchiElement source)
        {
            Source = source;
        }

        /// <summary>
        /// perform a specifically defined change to relationship type and redefine source and target elements if necessary<br />
        /// for now this is only done to flip serving vs. triggering
        /// </summary>
        /// <param name="newRelType">type to transform existing relationship to</param>
        /// <exception cref="InvalidEnumArgumentException"></exception>
        public void Transform(ArchiRelType newRelType)
        {
            // The old source is kept here so that after the switch we can tell whether the two
            // ends were exchanged.
            ArchiElement tmp = Source;

            // Only Serving to Triggering and Triggering to Serving are allowed, and each one swaps
            // source and target. Any other pair throws before anything is changed.
            switch (m_relationType)
            {
                case ArchiRelType.Serving:   // old type
                    if (newRelType == ArchiRelType.Triggering)
                    {
                        Source = Target;
                        Target = tmp;
                    }
                    else
                    {
                        throw new InvalidEnumArgumentException($"Transform -- ArchiRelType from: {m_relationType} to: {newRelType}");
                    }
                    break;
                case ArchiRelType.Triggering:   // old type
                    if (newRelType == ArchiRelType.Serving)
                    {
                        Source = Target;
                        Target = tmp;
                    }
                    else
                    {
                        throw new InvalidEnumArgumentException($"Transform -- ArchiRelType from: {m_relationType} to: {newRelType}");
                    }
                    break;
                default:
                    throw new InvalidEnumArgumentException("Transform -- ArchiRelType from: " + m_relationType.ToString());
            }
            m_relationType = newRelType;
            // After an allowed transform Source has always moved, so TargetSourceSwap is set
            // unless both ends were the same element. Once set, it is never cleared.
            if (tmp != Source)
            {
                TargetSourceSwap = true;
            }
            // The type-change flag is added alongside the merge flags already present.
            Flags |= MergeFlags.Type_Change_By_Remerge;
        }

        /// <summary>
        /// make an XML element of type relationship from relationship including all properties - as an annotated output format
        /// </summary>
        /// <param name="doc">XmlDocument to pull nsMgr from - suppresses need to put xmlns in the element</param>
        /// <param name="indicatorProp">property indicating a state</param>
        /// <param name="nsMgr">namespace manager containing namespace prefix to URI mappings</param>
        /// <returns>XmlElement</returns>
        public XmlElement AsXmlNode(XmlDocument doc, XmlNamespaceManager nsMgr, ArchiProperty indicatorProp = null)
        {
            // The base class creates the element. The attributes and children below are added to
            // it.
            XmlElement elRel = asXmlNode("relationship", doc, nsMgr);

            // <relationship identifier="id-3e4f5c89bf2d4be98635783506c286ec" source="id-b4b66eb621a84268af4f0a09b04c0e4a" target="id-f1e430766d724f10ab34419daad6c622" xsi:type="Serving">

            // source
            XmlAttribute atSource = doc.CreateAttribute("source");
            atSource.Value = Source.ID;
            elRel.Attributes.Append(atSource);
            // target
            XmlAttribute atTarget = doc.CreateAttribute("target");
            atTarget.Value = Target.ID;
            elRel.Attributes.Append(atTarget);

            // xsi:type
            XmlAttribute atExtType = doc.CreateAttribute("xsi:type", "http://www.w3.org/2001/XMLSchema-instance");
            // xsi:type is the bare enum name, for example Serving. Delimited export adds
            // "Relationship" to the same name instead.
            atExtType.Value = Enum.GetName(typeof(ArchiRelType), m_relationType);
            elRel.Attributes.Append(atExtType);

            // isDirected only required for Association type
            if (m_relationType == ArchiRelType.Association)
            {
                XmlAttribute atIsDirected = doc.CreateAttribute("isDirected");
                atIsDirected.Value = "true";
                elRel.Attributes.Append(atIsDirected);
            }
            else if (m_relationType == ArchiRelType.Access)
            {
                // This writes back to the object. An access relation with no qualifier leaves here
                // permanently marked Access, so exporting it again gives the same result.
                if (Qualifier == ArchiRelQualifier.None)
                {
                    Qualifier = ArchiRelQualifier.Access;
                }
                XmlAttribute atAccessType = doc.CreateAttribute("accessType");
                atAccessType.Value = Enum.GetName(typeof(ArchiRelQualifier), Qualifier);
                elRel.Attributes.Append(atAccessType);
            }

            // name
            if (!string.IsNullOrWhiteSpace(m_archiName))
            {
                // The name element is created in the document root's namespace and put first among
                // the children, so it comes before the properties added below.
                var nameNode = doc.CreateElement("", ArchiReconciler.NameNode, doc.DocumentElement.NamespaceURI);
                XmlAttribute atName = doc.CreateAttribute("xml:lang");
                atName.Value = "en";
                nameNode.Attributes.Append(atName);
                // The name is trimmed on output. A name made only of white space is not written at
                // all.
                nameNode.InnerText = m_archiName.Trim();
                elRel.InsertAfter(nameNode, null);
            }
            // add properties
            addPropertiesToXmlNode(doc, elRel, indicatorProp, TagValue);
            return elRel;
        }

        #region Miscellaneous support

        /// <summary>
        /// user-readable description
        /// </summary>
        /// <returns>string</returns>
        public override string ToString()
        {
            // The documentation is cut only when it is longer than 30 characters. Then 28
            // characters are kept and " ..." is added, so a 40-character text becomes 32
            // characters.
            return m_archiName + " (" + m_archiID.ToString() + ")  >> " +
                (m_documentation.Length > 30 ? m_documentation.Substring(0, 28) + " ..." : m_documentation);
        }

        /// <summary>
        /// XPath to retrieving this relationship
        /// </summary>
        /// <returns>string</returns>
        public string XPath()
        {
            // The ID goes inside a single-quoted XPath literal without escaping, so an ID that
            // contains an apostrophe will not form a valid query.
            return "ns:" + "relationship" + "[@identifier='" + m_archiID + "']";
        }
        #endregion Miscellaneous support
    }
}
