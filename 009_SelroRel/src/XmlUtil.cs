/*
 * Reads an XSD schema from a string and walks its compiled content model to fill two caller-owned
 * dictionaries: one maps element names to display text and the other holds annotation entries.
 * LoadXmlSchema must come first, because the walk reads ElementSchemaType and ContentTypeParticle,
 * which only compiling fills in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace SelroRel;

public class XmlUtil
{
    public static XmlSchema LoadXmlSchema(string schemaString)
    {
        // load schema
        XmlSchemaSet schemaSet = new XmlSchemaSet();
        // With a handler attached, Compile passes schema errors and warnings to it instead of
        // throwing, and this handler ignores them.
        schemaSet.ValidationEventHandler += schemaValidationCallback;

        // Removes a leading byte order mark character, which can remain when the text was decoded
        // from a file that had a UTF-8 preamble.
        string preamble = System.Text.Encoding.UTF8.GetString(System.Text.Encoding.UTF8.GetPreamble());
        if (schemaString.StartsWith(preamble, StringComparison.Ordinal))
        {
            schemaString = schemaString.Remove(0, preamble.Length);
        }

        XmlSchema schema = XmlSchema.Read(new StringReader(schemaString), null);
        schemaSet.Add(schema);
        schemaSet.Compile();
        return schema;
    }

    private static void schemaValidationCallback(object sender, ValidationEventArgs args)
    {
    }

    public static void ExtractPropertyInfoFromSchema(XmlSchema schema, Dictionary<string, string> properties,
        Dictionary<string, string> merge)
    {
        try
        {
            foreach (XmlSchemaType type in schema.SchemaTypes.Values)
            {
                XmlSchemaComplexType complexType = type as XmlSchemaComplexType;
                if (complexType != null)
                {
                    // Named complex types are walked from here at depth 0, because the recursion
                    // only follows anonymous inline types.
                    traverseParticleProcess(schema, complexType.ContentTypeParticle, 0, properties, merge);
                }
            }

            foreach (XmlSchemaElement element in schema.Elements.Values)
            {
                traverseParticleProcess(schema, element, 0, properties, merge);
            }
        }
        catch (Exception e)
        {
            // A failure, such as a duplicate key from Dictionary.Add, is logged and ends the walk,
            // but entries added before it stay in the dictionaries.
            OutputLog.PROCESS_EXCEPTION_NOTIFY("ExcelReconciler.ExtractPropertyInfoFromSchema(...)", e);
        }
    }

    private static void traverseParticleProcess(XmlSchema schema, XmlSchemaParticle particle, int depth,
        Dictionary<string, string> properties, Dictionary<string, string> merge)
    {
        if (particle is XmlSchemaElement)
        {
            XmlSchemaElement element = particle as XmlSchemaElement;
            if (element.RefName.IsEmpty)
            {
                XmlSchemaComplexType complexType = element.ElementSchemaType as XmlSchemaComplexType;
                if (complexType != null)
                {
                    if (complexType.Name == null)
                    {
                        traverseParticleProcess(schema, complexType.ContentTypeParticle, depth + 1, properties, merge);
                    }
                }
            }

            // Depth rises by one for each element and each compositor level: a global element (0)
            // with an inline sequence (1) holds child elements at 2, and their inline sequences
            // (3) hold elements at 4. Children are visited before this check.
            if (depth == 2)
            {
                if (element.Annotation != null)
                {
                    foreach (XmlElement node in (element.Annotation.Items[0] as XmlSchemaAppInfo).Markup[0].ChildNodes)
                        merge.Add(node.Name, node.InnerText);
                }
            }
            else if (depth == 4)
            {
                if (element.Annotation != null && element.Annotation.Items.Count > 0)
                {
                    string value = System.Text.RegularExpressions.Regex.Replace(
                        (element.Annotation.Items[0] as XmlSchemaAppInfo).Markup[0].InnerText, @"\s", " ");
                    properties.Add(element.Name, value);
                }
                else properties.Add(element.Name, XmlConvert.DecodeName(element.Name));
            }
        }
        else if (particle is XmlSchemaGroupBase)
        {
            foreach (XmlSchemaObject obj in (particle as XmlSchemaGroupBase).Items)
            {
                XmlSchemaParticle p = (XmlSchemaParticle)obj;
                traverseParticleProcess(schema, p, depth + 1, properties, merge);
            }
        }
    }
}
