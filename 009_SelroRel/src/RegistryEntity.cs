/*
 * Holds one runtime registry's connection settings, its intermediaries and its XML definition, and
 * maps them to and from a DataRow. Loading runs the base loader first, substitutes an initial
 * document when the stored XML is empty, and parses the XML into XmlDefinition. Saving copies
 * XmlDefinition back into the base XML string before the base writes the row, and SaveNewToDbRow
 * assigns a fresh id before doing the same save.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;

namespace SelroRel
{
    /// <summary>
    /// Summary description for RegistryEntity.
    /// </summary>
    public class RegistryEntity : SoaEntity
    {
        /// <summary>
        /// Starting XML for a registry that has no definition yet, containing an empty pendingLinks
        /// element.
        /// </summary>
        public static string InitialXmlString = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            "<RuntimeRegistry  type=\"SoaScape1\"><SoaScape1><pendingLinks/></SoaScape1></RuntimeRegistry>";

        private List<IntermediaryEntity>    m_intermediaries = new List<IntermediaryEntity>();
        private string                      e_type = "";
        private string                      e_url = "";
        private string                      e_url2 = "";
        private string                      e_securityDomain = "";
        private string                      e_userName = "";
        private XmlDocument                 m_XmlDoc;

        #region Properties
        public List<IntermediaryEntity>  AllIntermediaries { get { return m_intermediaries; } }
        public string   RegistryType { get { return e_type; } }
        public string   URL { get { return e_url; } }
        public string   URL2 { get { return e_url2; } }
        public string   SecurityDomain { get { return e_securityDomain; } }
        public string   User { get { return e_userName; } }
        public XmlDocument  XmlDefinition { get { return m_XmlDoc; } }
        #endregion

        public RegistryEntity()
        {
        }
        /// <summary>
        /// Unlike the parameterless constructor, this one sets the XML string to the initial
        /// document; XmlDefinition stays null until LoadFromDB parses it, so a save before then
        /// stores that string as is.
        /// </summary>
        public RegistryEntity (string name, string type, string url, string url2, string user, string securityDomain)
        {
            e_name = name;
            e_url = url;
            e_url2 = url2;

            e_type = type;
            e_securityDomain = securityDomain;
            e_userName = user;
            e_xml = InitialXmlString;
        }

        /// <summary>
        /// Leaves the XML definition and the intermediaries unchanged.
        /// </summary>
        public void  SetValues (string name, string type, string url, string url2, string user, string securityDomain)
        {
            e_name = name;
            e_url = url;
            e_url2 = url2;

            e_type = type;
            e_securityDomain = securityDomain;
            e_userName = user;
        }

        public void  AddIntermediary (IntermediaryEntity intermediary)
        {
            m_intermediaries.Add (intermediary);
        }

        public void  RemoveIntermediary (IntermediaryEntity intermediary)
        {
            m_intermediaries.Remove (intermediary);
        }


        //
        // DB references
        //

        internal bool  LoadFromDB (DataRow row)
        {
            if (! base.LoadFromDB(row))
                return false;

            e_url = row.Field<string>(UrlProp);
            e_url2 = row.Field<string>("url2");
            e_type = row.Field<string>("type");
            e_securityDomain = row.Field<string>("securityDomain");
            e_userName = row.Field<string>("userName");

            // Empty or whitespace-only XML is replaced so readXml always has a document to parse;
            // the outcome of that parse is this method's result.
            if (e_xml == null || e_xml.Trim().Length == 0)
                e_xml = InitialXmlString;

            return readXml();
        }

        public long  SaveNewToDbRow (DataRow row)
        {
            // The id is taken and written to the row before the other fields; -1 reports a failed
            // save, while e_id keeps the new value.
            e_id = SoaBrowser.NextRegistryId();
            row["id"] = e_id;

            if (SaveToDbRow (row))
                return e_id;
            return -1;
        }

        public bool  SaveToDbRow (DataRow row)
        {
            row[UrlProp] = e_url;
            row["url2"] = e_url2;
            row["type"] = e_type;
            row["securityDomain"] = e_securityDomain;
            row["userName"] = e_userName;

            // The parsed document, when present, takes precedence over the string, so edits made
            // through XmlDefinition are what get stored.
            if (m_XmlDoc != null)
                e_xml = m_XmlDoc.InnerXml;

            return base.SaveToDbRow(row);
        }

        //
        // Local computations
        //
        private bool    readXml()
        {
            try {
                // The new document is assigned before parsing, so after a parse failure
                // XmlDefinition holds an empty document rather than the previous one.
                m_XmlDoc = new XmlDocument();
                m_XmlDoc.LoadXml (e_xml);

                return true;
            } catch (Exception ex) {
                PROCESS_EXCEPTION ("Error reading XML definition of the interemediary " + Name, ex);
            }
            return false;
        }
    }
}
