/*
 * Reconciles spreadsheet data with the organisation model. A DataSet's XML schema is annotated to
 * record which columns hold the name, the business unit and the description, and those annotations
 * are later read back to find the fields in each row. InitializeAndEnrichSchema and
 * ExtractPropertyInfoFromSchema walk the same element nesting: they write annotations at depth 2
 * and 4, and read them back into a merge map and a property map. On the data side, table rows
 * become XML, and each row is matched by name, optionally within a business unit, to composites or
 * applications; the description is copied and the remaining child elements are handed over as
 * add-on property XML. The static IdentifyBusinessUnits flag, set during enrichment, decides in
 * later steps whether a business-unit field is required. Most public methods catch exceptions and
 * log them, returning null or false where they return a value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Data;

namespace SelroRel
{
    public class ExcelReconciler
    {
        /// <summary>
        /// Shared by all methods of the class. It starts as true and is only changed by
        /// InitializeAndEnrichSchema, so until that runs, the methods that check it expect a
        /// business-unit field.
        /// </summary>
        public static bool IdentifyBusinessUnits { get; private set; } = true;

        //----------------------------- Extracted data preparations --------------------------------------------
        public static XmlDocument GetXmlDocument(DataTable dt, XmlSchema enrichedSchema)
        {
            try
            {
                // A false result from the schema step ends the method with null before any data is
                // converted.
                if (!ApplEntity.ProcessPropertySchema(enrichedSchema))
                    return null;

                var merge = ApplEntity.MergeProperties;

                // The merge fields have to be defined
                _ = merge["soascape:Name"];
                if (IdentifyBusinessUnits)
                    _ = merge["soascape:BusinessUnit"];
                _ = merge["soascape:Description"];

                // The table's whole DataSet is serialized, so the document element stands for the
                // DataSet and each child element is one row. That is the shape the row loops in
                // CreateApplArray and MergePropertyData walk.
                string xml = dt.DataSet.GetXml();
                XmlDocument doc = new XmlDocument();   // For the concatenated data to be returned

                doc.LoadXml(xml);

                xml = "";
                return doc;
            }
            catch (Exception ex)
            {
                OutputLog.PROCESS_EXCEPTION("--INTERNAL ERROR in MergePropertyData", ex);
                return null;
            }
        }

        /// <summary>
        /// Builds (name, description) pairs for the rows of the document that belong to the given
        /// business unit; when business units are not identified, every row is taken. The field
        /// names come from the merge map and are used as XPath element names relative to each row.
        /// </summary>
        public static Tuple<string, string>[] CreateApplArray(BusinessUnitEntity businessUnit, XmlDocument doc)
        {
            List<Tuple<string, string>> applList = new List<Tuple<string, string>>();
            OrgEntity organization = businessUnit.Organization;

            try
            {
                var merge = ApplEntity.MergeProperties;

                string nameFld = merge["soascape:Name"];
                string buFld = (IdentifyBusinessUnits) ? merge["soascape:BusinessUnit"] : "";
                string descFld = merge["soascape:Description"];

                // A row without a name field, or without a business-unit field when units are
                // identified, throws. The whole method then returns null rather than a partial
                // list.
                foreach (XmlElement row in doc.DocumentElement.ChildNodes)
                {
                    XmlNode aNode = row.SelectSingleNode(nameFld);
                    if (aNode == null)
                    {
                        throw new Exception("Missing 'Name' field (" + nameFld + ") in " + row.OuterXml);
                    }
                    string aName = aNode.InnerText;

                    if (IdentifyBusinessUnits)
                    {
                        XmlNode buNode = row.SelectSingleNode(buFld);
                        if (buNode == null)
                        {
                            throw new Exception("Missing 'BusinessUnit' field (" + buFld + ") in " + row.OuterXml);
                        }
                        string buName = buNode.InnerText;

                        // If there is a Business Unit field and it differs from the Applications of the selected BU, skip...
                        BusinessUnitEntity bu = organization.GetBusinessUnit(buName);
                        // Rows naming a business unit unknown to the organisation are logged and
                        // skipped, while rows of a known but different unit are skipped silently,
                        // so one document can be filtered for each unit in turn.
                        if (bu == null)
                        {
                            OutputLog.LOG("Unknown Business Unit in the Excel input: " + buName, OutputLog.LOG_TYPE.ERROR);
                            continue;
                        }
                        if (bu != businessUnit)
                            continue;
                    }

                    XmlNode descNode = row.SelectSingleNode(descFld);
                    // A missing description is logged, but the row is still kept with an empty
                    // description.
                    string aDesc = "";
                    if (descNode == null)
                    {
                        OutputLog.LOG("Missing description for: " + aName, OutputLog.LOG_TYPE.ERROR);
                    }
                    else
                    {
                        aDesc = descNode.InnerText;
                    }

                    applList.Add(new(aName, aDesc));
                }

                return applList.ToArray();
            }
            catch (Exception ex)
            {
                OutputLog.PROCESS_EXCEPTION("--INTERNAL ERROR in MergePropertyData", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns (name, description, row index) for every row of the table, with no business-unit
        /// filtering. The index is the row's position in table.Rows, so callers can find the source
        /// row again.
        /// </summary>
        public static Tuple<string, string, int>[] CreateApplArray(OrgEntity organization, DataTable table)
        {
            List<Tuple<string, string, int>> applList = new List<Tuple<string, string, int>>();
            try
            {
                var merge = ApplEntity.MergeProperties;

                string nameFld = merge["soascape:Name"];
                string descFld = merge["soascape:Description"];

                // DataColumnCollection returns null for an unknown column name, and indexing a row
                // with a null column throws, so a missing merge column ends in the catch with a
                // null result.
                DataColumn nameC = table.Columns[nameFld];
                DataColumn descCol = table.Columns[descFld];

                for (int i = 0; i < table.Rows.Count; i++)
                {
                    DataRow row = table.Rows[i];

                    // DBNull cells convert to an empty string through ToString, so empty
                    // spreadsheet cells give "" rather than failing.
                    string aName = row[nameC].ToString();
                    string aDesc = row[descCol].ToString();
                    applList.Add(new(aName, aDesc, i));
                }

                return applList.ToArray();
            }
            catch (Exception ex)
            {
                OutputLog.PROCESS_EXCEPTION("--INTERNAL ERROR in CreateApplArray", ex);
                return null;
            }
        }

        /// <summary>
        /// Works like the overload above but keeps only rows whose business-unit cell resolves to
        /// the given unit. The stored index is still the position in the full table: with four rows
        /// where only row 1 belongs to another unit, the result carries indices 0, 2 and 3.
        /// </summary>
        public static Tuple<string, string, int>[] CreateApplArray(BusinessUnitEntity businessUnit, DataTable table)
        {
            List<Tuple<string, string, int>> applList = new List<Tuple<string, string, int>>();
            OrgEntity organization = businessUnit.Organization;

            try
            {
                // Calling this overload while business units are not identified is refused; the
                // exception is caught below and the caller gets null.
                if (!IdentifyBusinessUnits)
                    throw new Exception("Not allowed to invoke CreateApplArray with a BusinessUnit if not identifying those");

                var merge = ApplEntity.MergeProperties;

                string nameFld = merge["soascape:Name"];
                string buFld = merge["soascape:BusinessUnit"];
                string descFld = merge["soascape:Description"];

                DataColumn nameC = table.Columns[nameFld];
                DataColumn buC = table.Columns[buFld];
                DataColumn descCol = table.Columns[descFld];

                for (int i = 0; i < table.Rows.Count; i++)
                {
                    DataRow row = table.Rows[i];
                    string buName = row[buC].ToString();

                    // If there is a Business Unit field and it differs from the Applcations of the selected BU, skip...
                    BusinessUnitEntity bu = organization.GetBusinessUnit(buName);
                    if (bu == null)
                    {
                        OutputLog.LOG("Unknown Business Unit in the Excel input: " + buName, OutputLog.LOG_TYPE.ERROR);
                        continue;
                    }
                    if(bu != businessUnit)
                        continue;

                    string aName = row[nameC].ToString();
                    string aDesc = row[descCol].ToString();
                    applList.Add(new(aName, aDesc, i));
                }

                return applList.ToArray();
            }
            catch (Exception ex)
            {
                OutputLog.PROCESS_EXCEPTION("--INTERNAL ERROR in MergePropertyData", ex);
                return null;
            }
        }

        /// <summary>
        /// Applies an XML document to existing composites, matching each row by name while ignoring
        /// case. With unit identification, the composite must also belong to the row's unit in the
        /// home organisation; without it, any composite of that name matches. The row's description
        /// replaces the composite's, and the rest of the row becomes the add-on property XML of the
        /// composite and of each of its applications. Rows with no matching composite are left
        /// alone without a log entry, and the passed document is modified in place.
        /// </summary>
        public static bool MergePropertyData(XmlDocument doc, XmlSchema enrichedSchema)
        {
            OrgEntity organization = SoaBrowser.HomeOrganization;
            try
            {
                if (!ApplEntity.ProcessPropertySchema(enrichedSchema))
                    return false;

                var merge = ApplEntity.MergeProperties;

                string nameFldName = merge["soascape:Name"];
                string buFldName = merge["soascape:BusinessUnit"];
                string descFldName = merge["soascape:Description"];

                //----------------------------------------------------------
                foreach (XmlElement appl in doc.DocumentElement.ChildNodes)
                {
                    XmlNode nameNode = appl.SelectSingleNode(nameFldName);
                    if (nameNode == null)
                    {
                        throw new Exception("Missing 'Name' field (" + nameFldName + ") in " + appl.OuterXml);
                    }
                    string compName = nameNode.InnerText;

                    // Get the Business Unit and the Name
                    XmlNode buNode = null;
                    string buName = "";
                    CompositeApplEntity comp = null;

                    if (IdentifyBusinessUnits)
                    {
                        buNode = appl.SelectSingleNode(buFldName);
                        if (buNode == null)
                        {
                            throw new Exception("Missing 'BusinessUnit' field (" + buFldName + ") in " + appl.OuterXml);
                        }
                        buName = buNode.InnerText;

                        BusinessUnitEntity bu = organization.GetBusinessUnit(buName);
                        if (bu == null)
                        {
                            OutputLog.LOG("--Business Unit: " + buName + " (in EXCEL specified as owner of '" + compName + "') is not known in SoaScape",OutputLog.LOG_TYPE.ERROR);
                            continue;
                        }

                        // With unit identification, both the unit and the name must match, so
                        // equally named composites in other units are not touched.
                        comp = SoaBrowser.AllComposites.Find(c => c.BusinessUnit == bu && c.Name.Equals(compName, StringComparison.OrdinalIgnoreCase));
                    }
                    else
                    {
                        comp = SoaBrowser.AllComposites.Find(c => c.Name.Equals(compName, StringComparison.OrdinalIgnoreCase));
                    }

                    if (comp != null)
                    {
                        // Removing the identifying elements leaves only the property columns, so
                        // the add-on XML holds no name, unit or description.
                        appl.RemoveChild(nameNode);
                        if(IdentifyBusinessUnits)
                            appl.RemoveChild(buNode);

                        // extract and the desdcription
                        XmlNode descNode = appl.SelectSingleNode(descFldName);
                        if (descNode != null)
                        {
                            string desc = descNode.InnerText;
                            comp.Description = desc;
                            appl.RemoveChild(descNode);
                        }

                        // Prepare...
                        XmlDocument aAppl = new XmlDocument();
                        // The row is reparsed into a standalone document with an XML declaration.
                        // The same document object is then passed to the composite and to every
                        // one of its applications.
                        aAppl.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?>"+ appl.OuterXml);

                        comp.SetAddOnPropertiesXml(aAppl);
                        //update the apps as well =D
                        foreach (ApplEntity a in comp.Applications)
                        {
                            a.SetAddOnPropertiesXml(aAppl);
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                OutputLog.PROCESS_EXCEPTION("--INTERNAL ERROR in MergePropertyData", ex);
                return false;
            }
        }

        // the following method (alt. parameter) works when the records are already in SoaScape (e.g. if id:s are present)
        public static bool MergePropertyData(DataTable dt, XmlSchema enrichedSchema)
        {
            // doAdd holds the answer to a single prompt, and notified records that it was asked,
            // so the first missing application decides for all later ones. Example: if rows A and
            // B are both missing, the prompt appears for A only; Yes adds both, while No logs and
            // skips both.
            bool doAdd = false;
            bool notified = false;

            OrgEntity organization = SoaBrowser.HomeOrganization;
            try
            {
                if (!ApplEntity.ProcessPropertySchema(enrichedSchema))
                    return false;

                var merge = ApplEntity.MergeProperties;

                // Unlike the XmlDocument overload, this one always requires a business-unit field,
                // whatever IdentifyBusinessUnits says.
                string nameFldName = merge["soascape:Name"];
                string buFldName = merge["soascape:BusinessUnit"];
                string descFldName = merge["soascape:Description"];

                //------------------ Strings built -----------------------

                string xml = dt.DataSet.GetXml();
                XmlDocument doc = new XmlDocument();   // For the concatenated data to be returned

                // The DataSet XML gives one child element per row. Rows are handled as in the
                // other overload, but matched against applications of the named unit instead of
                // composites.
                doc.LoadXml(xml);
                xml = "";

                foreach (XmlElement appl in doc.DocumentElement.ChildNodes)
                {
                    // Get the name and the correct XmlNode
                    XmlNode nameNode = appl.SelectSingleNode(nameFldName);
                    if (nameNode == null)
                    {
                        throw new Exception("Missing 'Name' field (" + nameFldName + ") in " + appl.OuterXml);
                    }
                    string aName = nameNode.InnerText;

                    // Get the Business Unit and the Name
                    XmlNode buNode = appl.SelectSingleNode(buFldName);
                    if (buNode == null)
                    {
                        throw new Exception("Missing 'BusinessUnit' field (" + buFldName + ") in " + appl.OuterXml);
                    }
                    string buName = buNode.InnerText;

                    BusinessUnitEntity bu = organization.GetBusinessUnit(buName);
                    if (bu == null)
                    {
                        OutputLog.LOG("--Business Unit: " + buName + " (in EXCEL specified as owner of '" + aName + "') is not known in SoaScape", OutputLog.LOG_TYPE.ERROR);
                        continue;
                    }

                    // Now look for the Application
                    ApplEntity appE = bu.ApplicationWithName(aName);
                    if (appE == null)
                    {
                        if (!notified)
                        {
                            notified = true;
                            doAdd = OutputLog.PROMPT("Not in SoaScape: " + buName + "::" + aName + ". Do you want to add this, and all subsequent missing applications?", MessageBoxButtons.YesNo) == DialogResult.Yes;
                        }
                        if (doAdd)
                        {
                            // The newly added application goes through the same removal and
                            // property steps as an existing one.
                            appE = SoaBrowser.AddApplication(bu, aName);
                        }
                        else
                        {
                            OutputLog.LOG("-- Application with the name: " + aName + ", Business Unit: " + buName + " not known in SoaScape",OutputLog.LOG_TYPE.ERROR);
                            continue;
                        }
                    }

                    // For now, these fields are handled as not belonging to the add on property, and skipped
                    appl.RemoveChild(nameNode);
                    appl.RemoveChild(buNode);

                    // extract and the desdcription
                    XmlNode descNode = appl.SelectSingleNode(descFldName);
                    if (descNode != null)
                    {
                        string desc = descNode.InnerText;
                        appE.Description = desc;
                        appl.RemoveChild(descNode);
                    }

                    XmlDocument aAppl = new XmlDocument();
                    aAppl.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?>" + appl.OuterXml);

                    // Each application receives its own document, built from its own row.
                    appE.SetAddOnPropertiesXml(aAppl);
                }

                // True is returned even when rows were skipped for unknown units or declined
                // additions; those rows appear only in the log.
                return true;
            }
            catch (Exception ex)
            {
                OutputLog.PROCESS_EXCEPTION("--INTERNAL ERROR in MergePropertyData", ex);
                return false;
            }
        }

        //------------------------------ Prepare schema ----------------------------------
        public static void ExtractPropertyInfoFromSchema(XmlSchema schema, Dictionary<string,string> properties, Dictionary<string,string> merge)
        {
            try
            {
                // SchemaTypes and ElementSchemaType are filled only by compilation, so the schema
                // should come from LoadXmlSchema or LoadXMLSchema, which compile it. Both maps are
                // filled with Add, so a repeated key throws; the catch then logs and notifies,
                // keeping whatever entries were added before.
                foreach (object obj in schema.SchemaTypes.Values)
                {
                    XmlSchemaComplexType type = obj as XmlSchemaComplexType;
                    if (type != null)
                    {
                        traverseParticleProcess(schema, type.ContentTypeParticle, 0, properties, merge);
                    }
                }

                foreach (XmlSchemaElement element in schema.Elements.Values)
                {
                    traverseParticleProcess(schema, element, 0, properties, merge);
                }
            }
            catch (Exception ex)
            {
                OutputLog.PROCESS_EXCEPTION_NOTIFY("ExcelReconciler.ExtractPropertyInfoFromSchema(...)", ex);
            }
        }

        public static void InitializeAndEnrichSchema(XmlSchema schema, Dictionary<string,string>merge)
        {
            // The identified Business Units makes the happening (have to have Business Unit field in the merge)
            IdentifyBusinessUnits = merge.ContainsKey("soascape:BusinessUnit");

            // Annotations are written in place on the passed schema object. The key check above
            // has already fixed IdentifyBusinessUnits for applyMergeFieldNames, which runs during
            // this walk.
            try
            {
                // Depth counting, shared with traverseParticleProcess, works like this: a global
                // element is depth 0, its anonymous type's sequence or choice is 1, and each
                // element inside that is 2. That element's group is 3, and its child elements are
                // 4. Named complex types enter the walk at their content particle with depth 0.
                foreach (object obj in schema.SchemaTypes.Values)
                {
                    XmlSchemaComplexType type = obj as XmlSchemaComplexType;
                    if (type != null)
                    {
                        traverseParticleEnrich(schema, type.ContentTypeParticle, 0, merge);
                    }
                }
                foreach (XmlSchemaElement element in schema.Elements.Values)
                {
                    traverseParticleEnrich(schema, element, 0, merge);
                }
            }
            catch (Exception ex)
            {
                OutputLog.PROCESS_EXCEPTION_NOTIFY("ExcelReconciler.EnrichSchema(...)", ex);
            }
        }

        public static XmlSchema LoadXMLSchema(string schemaString)
        {
            // The set is used only to compile the schema, which fills the post-compilation
            // properties the traversal needs. The schema object itself is returned.
            XmlSchemaSet _schemaSet = new XmlSchemaSet();
            _schemaSet.ValidationEventHandler += new ValidationEventHandler(schemaValidationCallback);

            TextReader tr = new StringReader(schemaString);
            XmlSchema schema = XmlSchema.Read(tr, null);

            _schemaSet.Add(schema);
            _schemaSet.Compile();

            return schema;
        }

        private static void traverseParticleEnrich(XmlSchema schema,
            XmlSchemaParticle particle, int depth, Dictionary<string, string> merge)
        {
            // Recursion into an element's anonymous complex type happens before the depth check,
            // so a depth-2 element's children are already handled when its own annotation is set.
            // Elements given by ref, and elements of named types, are not descended into.
            if (particle is XmlSchemaElement)
            {
                XmlSchemaElement element = particle as XmlSchemaElement;
                if (element.RefName.IsEmpty)
                {
                    XmlSchemaComplexType type = element.ElementSchemaType as XmlSchemaComplexType;
                    if (type != null && type.Name == null)
                    {
                        traverseParticleEnrich(schema, type.ContentTypeParticle, depth + 1, merge);
                    }
                }
                if (depth == 2)
                {
                    // applyMergeFieldNames replaces any existing annotation of the depth-2 element
                    // with the merge-field block.
                    applyMergeFieldNames(schema, element, merge);
                    return;         // Special case (weird..?)
                }
                else if (depth == 4)
                {
                    // Any earlier annotation on a depth-4 element is replaced by one appinfo
                    // holding the decoded element name; for example, DecodeName turns
                    // "Cost_x0020_Center" into "Cost Center".
                    XmlSchemaAnnotation ann = new XmlSchemaAnnotation();
                    element.Annotation = ann;
                    XmlSchemaAppInfo ainfo = new XmlSchemaAppInfo();
                    ann.Items.Add(ainfo);

                    string decoded = XmlConvert.DecodeName(element.Name);
                    ainfo.Markup = textToNodeArray(decoded);
                }
            }
            else if (particle is XmlSchemaGroupBase)
            {
                foreach (XmlSchemaParticle childParticle in ((XmlSchemaGroupBase)particle).Items)
                {
                    traverseParticleEnrich(schema, childParticle, depth + 1, merge);
                }
            }
        }

        /// <summary>
        /// Reads back what traverseParticleEnrich writes, using the same depth numbering. A depth-2
        /// annotation fills merge, and each depth-4 element adds one entry to properties, keyed by
        /// its encoded name.
        /// </summary>
        private static void traverseParticleProcess(XmlSchema schema, XmlSchemaParticle particle, int depth, Dictionary<string, string> properties, Dictionary<string, string> merge)
        {
            if (particle is XmlSchemaElement)
            {
                XmlSchemaElement element = particle as XmlSchemaElement;
                if (element.RefName.IsEmpty)
                {
                    XmlSchemaComplexType type = element.ElementSchemaType as XmlSchemaComplexType;
                    if (type != null && type.Name == null)
                    {
                        traverseParticleProcess(schema, type.ContentTypeParticle, depth + 1, properties, merge);
                    }
                }
                if (depth == 2)
                {
                    if (element.Annotation != null)
                    {
                        // The first markup node of the first appinfo is taken to be the
                        // FieldsToMerge element from buildSchema4Merge. Each child adds its
                        // qualified name as key and its text as value, and a child still holding
                        // "?" is added with that text.
                        foreach (XmlElement preM in ((XmlSchemaAppInfo)element.Annotation.Items[0]).Markup[0].ChildNodes)
                        {
                            merge.Add(preM.Name, preM.InnerText);
                        }
                    }
                }
                else if (depth == 4)
                {
                    // Annotation text becomes the display name, with each whitespace character
                    // turned into one space, so "Cost\tCenter" becomes "Cost Center". Without an
                    // annotation, the decoded element name is used instead.
                    if (element.Annotation != null && (element.Annotation.Items.Count > 0))
                    {
                        string anno = ((XmlSchemaAppInfo)element.Annotation.Items[0]).Markup[0].InnerText;
                        anno = Regex.Replace(anno, @"\s", " ");
                        properties.Add(element.Name, anno);
                    }
                    else
                    {
                        properties.Add(element.Name, XmlConvert.DecodeName(element.Name));
                    }
                }
            }
            else if (particle is XmlSchemaGroupBase)
            {
                foreach (XmlSchemaParticle childParticle in ((XmlSchemaGroupBase)particle).Items)
                {
                    traverseParticleProcess(schema, childParticle, depth + 1, properties, merge);
                }
            }
        }

        /// <summary>
        /// Fills the merge block built for the element with the configured column names. The
        /// business-unit entry is filled only when units are identified; a missing name or
        /// description key throws, which InitializeAndEnrichSchema catches.
        /// </summary>
        private static bool applyMergeFieldNames(XmlSchema schema, XmlSchemaElement portfolioElement, Dictionary<string,string>merge)
        {
            XmlElement body = buildSchema4Merge(schema, portfolioElement);
            foreach (XmlNode node in body.ChildNodes)
            {
                XmlElement e = (XmlElement)node;
                if (e.Name.Equals("soascape:Name"))
                {
                    e.InnerText = merge["soascape:Name"];
                }
                else if (e.Name.Equals("soascape:Description"))
                {
                    e.InnerText = merge["soascape:Description"];
                }
                else if (IdentifyBusinessUnits && e.Name.Equals("soascape:BusinessUnit"))
                {
                    e.InnerText = merge["soascape:BusinessUnit"];
                }
            }
            return true;
        }

        /// <summary>
        /// Creates the FieldsToMerge element with placeholder children in the order Name,
        /// BusinessUnit, Description, and stamps it with the local creation time. It then installs
        /// the element as the sole appinfo of the portfolio element's new annotation, adding the
        /// prefix to both the schema and the appinfo namespaces.
        /// </summary>
        private static XmlElement buildSchema4Merge(XmlSchema schema, XmlSchemaElement portfolioElement)
        {
            String prefix = "soascape";
            String ns = "www.soascape.org";
            schema.Namespaces.Add(prefix, ns);

            XmlDocument doc = new XmlDocument();

            // CreateElement with a prefixed name and a namespace gives elements whose Name is
            // "soascape:…", which is the form traverseParticleProcess uses as merge keys.
            XmlElement body = doc.CreateElement("soascape:FieldsToMerge", ns);
            String date = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
            body.SetAttribute("Created", date);

            XmlElement nameElement = doc.CreateElement("soascape:Name", ns);
            nameElement.InnerText = "?";
            XmlElement descriptionElement = doc.CreateElement("soascape:Description", ns);
            descriptionElement.InnerText = "?";
            XmlElement businessElement = doc.CreateElement("soascape:BusinessUnit", ns);
            businessElement.InnerText = "?";

            body.AppendChild(nameElement);
            // The business-unit element is always written, even when units are not identified;
            // applyMergeFieldNames leaves it as "?".
            body.AppendChild(businessElement);
            body.AppendChild(descriptionElement);

            XmlSchemaAnnotation annotation = new XmlSchemaAnnotation();
            portfolioElement.Annotation = annotation;
            XmlSchemaAppInfo info = new XmlSchemaAppInfo();
            annotation.Items.Add(info);
            XmlSerializerNamespaces xsn = new XmlSerializerNamespaces();
            xsn.Add(prefix, ns);
            info.Namespaces = xsn;
            info.Markup = new XmlNode[] { body };

            return body;
        }

        // added for including business unit fields...
        private static XmlNode[] textToNodeArray(String text)
        {
            // Wraps the text in a single text node, the markup form that traverseParticleProcess
            // reads back through InnerText.
            XmlDocument doc = new XmlDocument();
            XmlNode[] nodeArray = new XmlNode[] { doc.CreateTextNode(text) };
            return nodeArray;
        }

        /// <summary>
        /// Same as LoadXMLSchema, except that a leading UTF-8 byte order mark is first removed from
        /// the string.
        /// </summary>
        public static XmlSchema LoadXmlSchema(string schemaString)
        {
            XmlSchemaSet _schemaSet = new XmlSchemaSet();
            _schemaSet.ValidationEventHandler += new ValidationEventHandler(schemaValidationCallback);

            // Encoding stuff
            string byteOrderMarkUtf8 = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());
            // The preamble bytes decode to the single U+FEFF character; it is stripped so the text
            // given to XmlSchema.Read starts with the markup itself.
            if (schemaString.StartsWith(byteOrderMarkUtf8, StringComparison.Ordinal))
            {
                schemaString = schemaString.Remove(0, byteOrderMarkUtf8.Length);
            }

            TextReader tr = new StringReader(schemaString);

            XmlSchema schema = XmlSchema.Read(tr, null);

            _schemaSet.Add(schema);
            _schemaSet.Compile();

            return schema;
        }

        private static void schemaValidationCallback(Object sender, ValidationEventArgs args)
        {
        }

    }
}
