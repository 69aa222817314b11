/*
 * Reads an ArchiMate exchange-format XML model into typed lists (applications, composites,
 * services, endpoints, connectors, hosts, intermediaries, business units and relations) and edits
 * that same XmlDocument in place when relations or elements are updated or removed. A load takes
 * two calls in order. LoadModelFromXmlFile parses the file, detects the ArchiMate version from the
 * root namespace, and reads the property definitions and the embedded import settings.
 * ProcessModelFromXml, called with the same file name and an import definition, then builds
 * elements before relations, because relation ends are resolved against the element lists. Every
 * XPath query goes through the shared m_modelXml and m_nsMgr, whose "ns" prefix is bound to the
 * root namespace. In tagged mode, tagged relations whose ends don't resolve are deleted from the
 * XML together with their organization items and diagram connections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using SyraRa;

namespace ArchiMateExchange
{
    public class ArchimateXml
    {
        /// <summary>
        /// Set by LoadModelFromXmlFile and compared by verifyLoadParams, so ProcessModelFromXml
        /// only runs against the file whose XML is already held in m_modelXml.
        /// </summary>
        private string m_fileName = "";
        /// <summary>
        /// Each element list below is filled by importElements, and the relation list by
        /// importRelations. reinitializeElements replaces them with new lists rather than clearing
        /// them.
        /// </summary>
        private List<ArchiComponent> m_applications = new List<ArchiComponent>();
        private List<ArchiComponent> m_appComposites = new List<ArchiComponent>();
        private List<ArchiElement> m_services = new List<ArchiElement>();
        private List<ArchiElement> m_connectors = new List<ArchiElement>();
        private List<ArchiElement> m_endpoints = new List<ArchiElement>();
        private List<ArchiElement> m_businessUnits = new List<ArchiElement>();
        private List<ArchiElement> m_hosts = new List<ArchiElement>();
        private List<ArchiElement> m_intermediaries = new List<ArchiElement>();
        private List<ArchiRelation> m_relations = new List<ArchiRelation>();
        /// <summary>
        /// Keyed by the full identifier attribute of each property definition. Element and relation
        /// properties are accepted only if their propertyRef is a key here, and
        /// getRepresentationDef finds the settings property through it.
        /// </summary>
        private Dictionary<string, ArchiProperty> m_properties = new Dictionary<string, ArchiProperty>();

        /// <summary>
        /// The live document. The removal and update methods mutate it directly. It is null after
        /// reinitialize until LoadEmptyModel or LoadModelFromXmlFile assigns it.
        /// </summary>
        private XmlDocument m_modelXml;
        /// <summary>
        /// Binds the prefix "ns" to the document's default namespace. XPath 1.0 cannot match
        /// namespaced elements by unprefixed names, so every query in this class is written as
        /// "ns:...".
        /// </summary>
        private XmlNamespaceManager m_nsMgr;

        /// <summary>
        /// Either deserialized from the model's own properties during LoadModelFromXmlFile or
        /// supplied to ProcessModelFromXml. It decides tagged versus untagged import, ownership
        /// handling, and the endpoint and connector checks.
        /// </summary>
        public ArchiRepDef ImportRepDef { get; private set; }

        /// <summary>
        /// Holds the message of the most recent failed load or processing step. Methods report
        /// failure by returning false and filling this.
        /// </summary>
        public string LastError { get; private set; }

        public XmlDocument ModelXml => m_modelXml;

        /// <summary>
        /// These getters hand out the current list objects. A reload allocates new lists, so a
        /// reference taken before the reload keeps showing the old contents; callers must read the
        /// property again after a reload.
        /// </summary>
        public List<ArchiComponent> ArchiApplications => m_applications;

        public List<ArchiComponent> ArchiComposites => m_appComposites;

        public List<ArchiElement> ArchiServices => m_services;

        public List<ArchiElement> ArchiBusinessUnits => m_businessUnits;

        public List<ArchiElement> ArchiEndpoints => m_endpoints;

        public List<ArchiElement> ArchiConnectors => m_connectors;

        public List<ArchiElement> ArchiHosts => m_hosts;

        public List<ArchiElement> ArchiIntermediaries => m_intermediaries;

        public List<ArchiRelation> ArchiRelations => m_relations;

        public Dictionary<string, ArchiProperty> Properties => m_properties;

        public ArchimateXml()
        {
        }

        /// <summary>
        /// Discards lists, properties and XML and reinitializes the id provider, leaving the object
        /// as if nothing had been loaded.
        /// </summary>
        public void Initialize()
        {
            reinitialize();
        }

        /// <summary>
        /// Builds a blank model from the built-in V2 or V3 template instead of reading a file.
        /// Returns true on every path that doesn't throw.
        /// </summary>
        public bool LoadEmptyModel(string name, bool withPropNode, string creator, string description, VERSION archiVersion)
        {
            reinitialize();

            // archiVersion only chooses which template is built. Unlike processNamespace, this
            // does not call ArchiReconciler.SetVersion.
            m_modelXml = archiVersion == VERSION.v3 ?
                EmptyModelXml_V3(name, withPropNode, creator, description) :
                EmptyModelXml_V2(name, withPropNode, creator, description);

            //create namespace manager
            m_nsMgr = new XmlNamespaceManager(m_modelXml.NameTable);
            // The prefix is bound to whatever namespace the template's root element declares, so
            // the same "ns:" queries work for both versions.
            var defaultNameSpace = m_modelXml.DocumentElement.NamespaceURI;
            m_nsMgr.AddNamespace("ns", defaultNameSpace);

            return true;
        }

        /// <summary>
        /// First step of an import: parses the file and reads the model-level property definitions
        /// and import settings. repDef receives the result of Spawn on the deserialized settings,
        /// or stays null when the file carries none.
        /// </summary>
        public bool LoadModelFromXmlFile(string fileName, out ArchiRepDef repDef)
        {
            // Assigned before reinitialize, which does not reset it. verifyLoadParams later
            // requires ProcessModelFromXml to receive this same path.
            m_fileName = fileName;
            reinitialize();

            var archiVersion = ArchiReconciler.VER;

            // The namespace manager shares the document's NameTable. The "ns" prefix can only be
            // added once the root namespace is known, after Load.
            m_modelXml = new XmlDocument();
            m_nsMgr = new XmlNamespaceManager(m_modelXml.NameTable);

            repDef = null;

            try
            {
                //load the xml model using the XmlDocument object
                m_modelXml.Load(fileName);

                // get document element (<model>)
                var docNode = m_modelXml.DocumentElement;

                //determine files's namespace (different versions of Archimate)
                var defaultNameSpace = docNode.NamespaceURI;
                // The namespace decides the ArchiMate version. If it differs from the current
                // global version, processNamespace switches the version and calls reinitialize,
                // which sets m_modelXml and m_nsMgr to null. This is why the document and
                // namespace manager are captured in locals and restored after this call, and why
                // "ns" is added only after it.
                var modelXml = m_modelXml;
                var nsMgr = m_nsMgr;
                processNamespace(defaultNameSpace);
                m_modelXml = modelXml;
                m_nsMgr = nsMgr;
                m_nsMgr.AddNamespace("ns", defaultNameSpace);

                // Registers the model's own identifier, minus its first three characters, with the
                // id provider. A root element without an identifier attribute throws here, and the
                // load returns false.
                UniqueIdProvider.CheckNewGuidId(docNode.Attributes["identifier"].Value.Substring(3));

                string propNodePath = "ns:" + ArchiReconciler.PropGroupNode;
                // Property definitions must be read before getRepresentationDef runs, because it
                // resolves propertyRef values through m_properties.
                var propNode = docNode.SelectSingleNode(propNodePath, m_nsMgr);
                if (propNode != null)
                {
                    importProperties(propNode, m_nsMgr);
                }


                string xpathRepNodePath = "ns:properties";
                // <properties>
                var referenceNode = docNode.SelectSingleNode(xpathRepNodePath, m_nsMgr);

                // Short-circuit order matters: getRepresentationDef runs only when a model-level
                // <properties> node exists. When it returns false, repDef stays null.
                if (referenceNode != null && getRepresentationDef(referenceNode))
                {
                    repDef = ImportRepDef.Spawn();
                }
                // Success does not require import settings. A file without them still returns
                // true, with repDef null.
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from parsing, an unrecognized namespace, a missing attribute or a
                // duplicate property id ends up here, and the method reports false.
                LastError = OutputLog.PROCESS_EXCEPTION(
                    "Error loading the xml file: " + fileName, ex, false);
                return false;
            }
        }


        /// <summary>
        /// Second step of an import. It needs the same fileName as LoadModelFromXmlFile and a
        /// non-null repDef with ApplRep set, then fills the element and relation lists from the
        /// already loaded XML.
        /// </summary>
        public bool ProcessModelFromXml(string fileName, ArchiRepDef repDef)
        {
            // Assigned before verifyLoadParams because that check reads ImportRepDef.ApplRep.
            ImportRepDef = repDef;

            if (!verifyLoadParams(fileName))
                return false;

            // Only the element and relation lists are reset here. m_properties and m_modelXml from
            // LoadModelFromXmlFile must survive, because property references and XPath queries
            // depend on them.
            reinitializeElements();

            try
            {
                // In untagged mode with ownership included, business actors wait here. Only actors
                // later linked to an application by an association or composition are promoted.
                var businessActorsTemp = new List<ArchiBusinessUnit>();

                // get document element (<model>)
                var docNode = m_modelXml.DocumentElement;

                //elements
                // *******
                var elementsPath = "ns:elements";
                var elementsNode = docNode.SelectSingleNode(elementsPath, m_nsMgr);
                // A model without an <elements> node is rejected. The exception is caught below
                // and turned into a false return.
                if (elementsNode == null)
                    throw new Exception("Missing <elements> element!");

                OutputLog.LOG(">>Elements in file: " + elementsNode.ChildNodes.Count, OutputLog.LOG_TYPE.INFO);
                // Elements must be imported before relations: importRelations resolves each
                // relation's source and target by searching the lists filled here.
                importElements(elementsNode, m_nsMgr, businessActorsTemp);

                //relations
                // *********
                var relationsPath = "ns:relationships";
                var relationsNode = docNode.SelectSingleNode(relationsPath, m_nsMgr);

                if (relationsNode != null)
                {
                    OutputLog.LOG(">>Relationships in file: " + relationsNode.ChildNodes.Count, OutputLog.LOG_TYPE.INFO);
                    // relationIdToDelete collects the full identifier attribute of every tagged
                    // relation whose ends failed validation.
                    importRelations(relationsNode, m_nsMgr, businessActorsTemp, out var relationIdToDelete);

                    if (relationIdToDelete.Count > 0)
                    {
                        OutputLog.LOG(">>Relationships found incorrect and removed: " + relationIdToDelete.Count, OutputLog.LOG_TYPE.INFO);
                        // Deletes those relations from the XML, together with their organization
                        // items and diagram connections, so the document held in memory no longer
                        // contains them.
                        removeRelationsFromXML(relationsNode, relationIdToDelete);
                    }
                }

                // views
                // *****
                var viewsPath = "ns:views";
                var viewsNode = docNode.SelectSingleNode(viewsPath, m_nsMgr);

                // register the ids of all view nodes and their child nodes
                var viewNodes = viewsNode?.SelectNodes("ns:view", m_nsMgr);
                if (viewNodes != null)
                foreach (XmlNode viewNode in viewNodes)
                {
                    // Called for its side effect only. getGuidIdString registers each view id and
                    // each node id with UniqueIdProvider, so newly generated ids cannot collide
                    // with them.
                    var guidIdView = getGuidIdString(viewNode, out _);
                    var childNodes = viewNode.SelectNodes("ns:node", m_nsMgr);
                    foreach (XmlNode childNode in childNodes)
                    {
                        var guidIdNode = getGuidIdString(childNode, out _);
                    }
                }
                // Runs after every element, relation, view and node id has been registered.
                UniqueIdProvider.RemoveEltIdDuplicates();
                return true;
            }
            catch (Exception ex)
            {
                LastError = OutputLog.PROCESS_EXCEPTION(
                    "Error loading ArchiMate model from the xml file: " + fileName, ex, false);
                return false;
            }
        }

        /// <summary>
        /// For each identifier, removes the &lt;relationship&gt; child whose identifier attribute
        /// matches. It also removes the first organization item pointing at it and every diagram
        /// connection whose relationshipRef matches.
        /// </summary>
        private void removeRelationsFromXML(XmlNode relNode, List<string> relIdsToDelete)
        {
            // Either container may be absent; the null checks below then skip that part of the
            // cleanup.
            var orgNode = m_modelXml.DocumentElement.SelectSingleNode("ns:organizations", m_nsMgr);
            var diagramsNode = getDiagramsNode();

            foreach (var id in relIdsToDelete)
            {
                // ids must be full identifier attribute values, as written in the file, because
                // they are matched literally against @identifier.
                var toRemove = relNode.SelectSingleNode("ns:relationship[@identifier='" + id + "']", m_nsMgr);
                if (toRemove == null)
                {
                    OutputLog.LOG("Cannot find the relation with the id: " + id + " in the original XML", OutputLog.LOG_TYPE.INFO);
                    // When the relationship itself is not found, its organization item and diagram
                    // connections are left untouched as well.
                    continue;
                }
                relNode.RemoveChild(toRemove);

                // traverseDeleteOrgItem stops after the first match, so at most one organization
                // item per id is removed.
                if (orgNode != null)
                    traverseDeleteOrgItem(orgNode, id);

                if (diagramsNode != null)
                {
                    foreach (XmlNode d in diagramsNode.ChildNodes)
                    {
                        // Only connections that are direct children of each diagram child (a view)
                        // are matched and removed.
                        var nodesToRemove = d.SelectNodes("ns:connection[@relationshipRef='" + id + "']", m_nsMgr);
                        foreach (XmlNode nodeToRemove in nodesToRemove)
                            d.RemoveChild(nodeToRemove);
                    }
                }
            }
        }

        /// <summary>
        /// Looks for views/diagrams, the layout of the V3 template. The V2 template puts
        /// &lt;view&gt; directly under &lt;views&gt;, so for such documents this returns null and
        /// the callers skip diagram cleanup.
        /// </summary>
        private XmlNode getDiagramsNode()
        {
            XmlNode views = m_modelXml.DocumentElement.SelectSingleNode("ns:views", m_nsMgr);
            if (views == null)
                return null;
            return views.SelectSingleNode("ns:diagrams", m_nsMgr);
        }

        /// <summary>
        /// Depth-first search for an organization item whose identifierRef equals idRef. It first
        /// checks startNode's direct children, then recurses into folder items. It removes only the
        /// first match and returns true, or returns false if no match exists.
        /// </summary>
        private bool traverseDeleteOrgItem(XmlNode startNode, string idRef)
        {
            var orgNodeToDel = startNode.SelectSingleNode("ns:item[@identifierRef='" + idRef + "']", m_nsMgr);
            if (orgNodeToDel != null)
            {
                startNode.RemoveChild(orgNodeToDel);
                return true;
            }

            // Only items without identifierRef, that is folders holding other items, are descended
            // into. Leaf references cannot contain nested items.
            var orgNodeNoRef = startNode.SelectNodes("ns:item[not(@identifierRef)]", m_nsMgr);

            foreach (XmlNode nextOrgNode in orgNodeNoRef)
            {
                if (traverseDeleteOrgItem(nextOrgNode, idRef))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Exchanges the source and target attribute values of a diagram connection, for example
        /// source "a" and target "b" become source "b" and target "a". If either attribute is
        /// missing, it logs and returns false without changing anything.
        /// </summary>
        private bool swapTargetSource(XmlNode toUpdate, ArchiRelation archiRel)
        {
            var sourceAttr = toUpdate.Attributes["source"];
            var targetAttr = toUpdate.Attributes["target"];
            if (sourceAttr == null || targetAttr == null)
            {
                OutputLog.LOG("Unable to swap source and target for " + archiRel.ToString(),
                    OutputLog.LOG_TYPE.INFO);
                return false;
            }
            var tempStr = targetAttr.Value;
            targetAttr.Value = sourceAttr.Value;
            sourceAttr.Value = tempStr;

            return true;
        }

        /// <summary>
        /// Replaces each relationship's XML with a freshly generated node. When a relation's ends
        /// were swapped, it also swaps the ends of every diagram connection drawing it, so the
        /// diagrams stay consistent with the model.
        /// </summary>
        public void UpdateXmlRelationships(List<ArchiRelation> archiRels, ArchiProperty indicatorProp = null)
        {
            var docNode = m_modelXml.DocumentElement;
            docNode.SelectSingleNode("ns:elements", m_nsMgr);
            XmlNode relNode = docNode.SelectSingleNode("ns:relationships", m_nsMgr);
            docNode.SelectSingleNode("ns:organizations", m_nsMgr);
            var diagramsNode = getDiagramsNode();

            foreach (var archiRel in archiRels)
            {
                // The replacement node is created in m_modelXml. ReplaceChild rejects nodes that
                // belong to another document.
                var toReplace = archiRel.AsXmlNode(m_modelXml, m_nsMgr, indicatorProp);
                // The old node is located with the relation's own XPath. If none is found, the
                // relation is logged as an error and skipped, and its diagrams are left untouched.
                var toRemove = relNode.SelectSingleNode(archiRel.XPath(), m_nsMgr);

                if (toRemove == null)
                {
                    OutputLog.LOG("Cannot find the relationship: >>" + archiRel.ToString() + "<< in the original XML",
                        OutputLog.LOG_TYPE.ERROR);
                    continue;
                }

                relNode.ReplaceChild(toReplace, toRemove);
                // Diagram connections carry their own source and target copies. Without this swap
                // they would point the opposite way from the rewritten relationship.
                if (archiRel.TargetSourceSwap && diagramsNode != null)
                {
                    foreach (var d in diagramsNode.ChildNodes)
                    {
                        var connToChange = ((XmlNode)d).SelectNodes("ns:connection[@relationshipRef='" + archiRel.ID + "']", m_nsMgr);
                        if (connToChange.Count > 0)
                            foreach (XmlNode conn in connToChange)
                                swapTargetSource(conn, archiRel);

                    }
                }
            }
        }

        /// <summary>
        /// Public entry for deleting relations: converts the relations to their ID values and
        /// reuses the private removal, so organization items and diagram connections are removed as
        /// well.
        /// </summary>
        public void RemoveRelationsFromXML(List<ArchiRelation> toDeleteRels)
        {
            var docNode = m_modelXml.DocumentElement;
            var relNode = docNode.SelectSingleNode("ns:relationships", m_nsMgr);

            List<string> relIdsToDelete =
                toDeleteRels.ConvertAll(r => r.ID);

            removeRelationsFromXML(relNode, relIdsToDelete);
        }

        /// <summary>
        /// Deletes each element's XML node, its organization item and its diagram nodes, then every
        /// relationship that touches any deleted element. The relationships are removed last, in a
        /// single pass.
        /// </summary>
        public void RemoveElementsFromXML(List<ArchiElement> toDelete)
        {
            var docNode = m_modelXml.DocumentElement;
            var elemsNode = docNode.SelectSingleNode("ns:elements", m_nsMgr);
            var relNode = docNode.SelectSingleNode("ns:relationships", m_nsMgr);
            var orgNode = docNode.SelectSingleNode("ns:organizations", m_nsMgr);
            var diagramsNode = getDiagramsNode();
            // Collects relationship identifiers across all deleted elements, so the relationship
            // removal runs only once at the end.
            List<string> toDel = new List<string>();

            foreach (var archiElm in toDelete)
            {
                var idRef = archiElm.ID;
                // A missing element is only logged. Its relationships, organization item and
                // diagram nodes are still looked for and removed.
                var toRemoveElm = elemsNode.SelectSingleNode("ns:element[@identifier='" + idRef + "']", m_nsMgr);
                if (toRemoveElm == null)
                {
                    OutputLog.LOG("Removing >> Cannot find the element with the id: " + idRef + " in the original XML ("+ archiElm.Name+")",
                        OutputLog.LOG_TYPE.INFO);
                }
                else
                    elemsNode.RemoveChild(toRemoveElm);

                if (relNode != null)
                {
                    // Every relationship is scanned for each deleted element. Each one matching at
                    // either end is queued.
                    foreach (var r in relNode.ChildNodes)
                    {
                        // srcStr reads the source attribute and tarStr the target one. The test
                        // below checks both ends, so either end matching idRef is enough. A
                        // relationship child without source, target or identifier attributes would
                        // throw here.
                        string srcStr = ((XmlNode)r).Attributes["source"].Value;
                        string tarStr = ((XmlNode)r).Attributes["target"].Value;
                        if (string.Equals(idRef, srcStr) || string.Equals(idRef, tarStr))
                        {
                            toDel.Add(((XmlNode)r).Attributes["identifier"].Value);
                        }
                    }
                }

                if (orgNode != null)
                {
                    // Removes at most one organization item for this element.
                    traverseDeleteOrgItem(orgNode, idRef);
                }

                if (diagramsNode != null)
                {
                    foreach (var d in diagramsNode.ChildNodes)
                    {
                        // Only nodes that are direct children of a diagram child are removed.
                        // Nodes nested inside other nodes are not matched by this XPath.
                        var nodeToRemove = ((XmlNode)d).SelectNodes("ns:node[@elementRef='" + idRef + "']", m_nsMgr);
                        foreach (XmlNode n in nodeToRemove)
                            ((XmlNode)d).RemoveChild(n);
                    }
                }
            }


            // A relationship joining two deleted elements is queued twice. For example, deleting A
            // and B with relationship R from A to B gives [R, R]. Without Distinct, the second
            // pass would fail to find R and log a spurious message.
            List<string> toDelList = toDel.Distinct().ToList();

            // When relNode is null, toDel is empty, so the removal loop never touches relNode.
            removeRelationsFromXML(relNode, toDelList);
        }

        /// <summary>
        /// Guards ProcessModelFromXml. The path must be exactly the string given to
        /// LoadModelFromXmlFile (ordinal comparison), and the import definition must define
        /// application import.
        /// </summary>
        private bool verifyLoadParams(string fileName)
        {
            string errMsg = "Internal error: ";
            if (!m_fileName.Equals(fileName))
            {
                LastError = errMsg + "File path has changed from: \"" + m_fileName + "\" to: \"" + fileName + "\"";
                return false;
            }
            else if (ImportRepDef.ApplRep == null)
            {
                LastError = errMsg + "Missing import definitions for Applications";
                return false;
            }

            return true;
        }


        /// <summary>
        /// Scans the model-level &lt;properties&gt; children for the first one whose definition is
        /// named ArchiReconciler.SoaScapePropertyName (compared ignoring case). It deserializes
        /// that property's text into ImportRepDef and returns whether this succeeded.
        /// </summary>
        private bool getRepresentationDef(XmlNode propNode)
        {
            string representationProp = "";

            foreach (XmlNode prop in propNode.ChildNodes)
            {
                // Every child must carry the propertyRef attribute. A child without it throws, and
                // the load returns false.
                var reference = prop.Attributes[ArchiReconciler.PropRefAttr].Value;
                if (m_properties.TryGetValue(reference, out var propValue) &&
                    propValue.Name.Equals(ArchiReconciler.SoaScapePropertyName, StringComparison.OrdinalIgnoreCase))
                {
                    representationProp = prop.InnerText;
                    break;
                }
            }

            // No matching property, or only whitespace in it, returns false and leaves
            // ImportRepDef as it was.
            if (string.IsNullOrWhiteSpace(representationProp))
                return false;

            bool hasDesrialized = ArchiRepresentation.TryDeserializeSettings(representationProp, out var deserialized);

            // A failed deserialization clears ImportRepDef, so no stale settings from an earlier
            // model survive.
            ImportRepDef = hasDesrialized ? deserialized : null;

            return hasDesrialized;
        }

        /// <summary>
        /// Moves each application that is a composite, either by concept or because it has parts,
        /// from m_applications into m_appComposites, converted through ToComposite.
        /// </summary>
        private void identifyAndMarkComposites()
        {
            // Iterates over a copy because m_applications is modified inside the loop. Enumerating
            // the list itself while removing from it would throw InvalidOperationException.
            var toTest = m_applications.ToArray();
            foreach (var arch in toTest)
            {
                if (arch.Concept == EntityType.CompositeApplication || arch.HasParts)
                {
                    m_applications.Remove(arch);
                    m_appComposites.Add((arch as ArchiApplication).ToComposite());
                }
            }

        }


        /// <summary>
        /// Maps the root namespace to an ArchiMate version; any other namespace throws. When the
        /// version differs from the global one, it switches ArchiReconciler and calls reinitialize,
        /// which also nulls m_modelXml and m_nsMgr.
        /// </summary>
        private VERSION processNamespace(string ns)
        {
            VERSION archiVersion;
            if (ns.Equals("http://www.opengroup.org/xsd/archimate"))
            {
                archiVersion = VERSION.v2;
            }
            else if (ns.Equals("http://www.opengroup.org/xsd/archimate/3.0/"))
            {
                archiVersion = VERSION.v3;
            }
            else
                throw new Exception("Unrecognized namespace: " + ns);

            // reinitialize runs only on a change of version. When the version is unchanged, the
            // caller's document and manager are never cleared.
            if (ArchiReconciler.VER != archiVersion)
            {
                ArchiReconciler.SetVersion(archiVersion);
                reinitialize();
            }

            return ArchiReconciler.VER;
        }

        /// <summary>
        /// Full reset: new element lists, a new property map, no document and no namespace manager.
        /// </summary>
        private void reinitialize()
        {
            reinitializeElements();
            m_properties = new Dictionary<string, ArchiProperty>();
            m_modelXml = null;
            m_nsMgr = null;
            // Runs after any SetVersion call in processNamespace, so the id provider is
            // reinitialized with the version flag then in force.
            UniqueIdProvider.Initialize(10000, ArchiReconciler.VER3);
        }

        /// <summary>
        /// Allocates new lists instead of clearing the old ones, so lists already handed out
        /// through the public getters keep their contents.
        /// </summary>
        private void reinitializeElements()
        {
            m_applications = new List<ArchiComponent>();
            m_appComposites = new List<ArchiComponent>();
            m_services = new List<ArchiElement>();
            m_businessUnits = new List<ArchiElement>();
            m_hosts = new List<ArchiElement>();
            m_endpoints = new List<ArchiElement>();
            m_intermediaries = new List<ArchiElement>();
            m_connectors = new List<ArchiElement>();
            m_relations = new List<ArchiRelation>();
        }


        /// <summary>
        /// Fills m_properties from the property definition nodes. The name is read from a child
        /// &lt;name&gt; in V3 and from a name attribute in V2, and each numeric id is registered
        /// with the id provider.
        /// </summary>
        private void importProperties(XmlNode propNode, XmlNamespaceManager nsMgr)
        {
            int numberOfProps = 0;
            string xpathPath = "ns:" + ArchiReconciler.PropNode;
            var props = propNode.SelectNodes(xpathPath, nsMgr);
            foreach (XmlNode prop in props)
            {
                // The type attribute must be present; a definition without it throws and aborts
                // the load.
                string type = prop.Attributes["type"].Value;
                string propName = "";
                // Returns the full identifier to use as the dictionary key. The numeric tail goes
                // out as idProp and is stored on the ArchiProperty.
                string idPropstr = getPropertyIdString(prop, out int idProp);

                // Version-dependent layout: V3 requires the child element and throws a descriptive
                // error without it, while V2 reads the attribute.
                if (ArchiReconciler.VER3)
                {
                    var nameNode = prop.SelectSingleNode("ns:name", nsMgr);
                    if (nameNode == null)
                        throw new Exception("Missing property name in " + xpathPath + ", identifier= " + idPropstr);
                    propName = nameNode.InnerText;
                }
                else
                {
                    propName = prop.Attributes["name"].Value;
                }

                numberOfProps++;
                // Dictionary.Add throws on a repeated identifier, so two definitions with the same
                // id make LoadModelFromXmlFile return false.
                m_properties.Add(idPropstr, new ArchiProperty(idPropstr, propName, idProp));
            }
        }

        /// <summary>
        /// Classifies each &lt;element&gt; child by its xsi:type and, in tagged mode, by the entity
        /// value in its tag property, then adds it to the matching list. Untagged mode imports only
        /// application components and, optionally, business actors.
        /// </summary>
        private void importElements(XmlNode eltNode, XmlNamespaceManager nsMgr, List<ArchiBusinessUnit> businessActorsTemp)
        {
            // Tagged mode is the default. Only when the import definition says to ignore tags are
            // elements taken by ArchiMate type alone.
            var useTags = !ImportRepDef.GetIgnoreTags();
            // Read once up front. It controls whether business actors are collected at all in
            // untagged mode.
            var ownershipIncluded = ImportRepDef.ApplRep.OwnershipIncluded;


            foreach (XmlNode child in eltNode.ChildNodes)
            {

                var idStr = getGuidIdString(child, out var id);
                // The attribute is looked up by its qualified name as written, so the file must
                // use the prefix "xsi" for it. An element without it throws and processing fails.
                var typeStr = child.Attributes["xsi:type"].Value;

                // xsi:type values that are not in ArchiRepresentation.ELT are skipped silently.
                // Mapped types without a case below are skipped as well.
                if (!ArchiRepresentation.ELT.TryGetValue(typeStr, out var type)) continue;

                ArchiItem archiElm = null;

                bool tagIsSoaScape;
                Dictionary<string, string> eltProperties;
                EntityType entity;
                string uuIdElt;

                // In tagged mode an element is imported only if it carries the tag property
                // (ImportSoaScapeID). Its entity value then picks which typed list receives it.
                if (useTags)
                {
                    switch (type)
                    {
                        case ArchiEltType.ApplicationComponent:

                            // getEltPropertiesFromXml returns true on every path shown, so in
                            // practice skipping depends on the tag being absent. A tagged
                            // component with an entity other than Application or
                            // CompositeApplication is logged below and dropped.
                            if (!getEltPropertiesFromXml(child, out tagIsSoaScape, out eltProperties, out entity, out uuIdElt)
                                || !tagIsSoaScape)
                                continue;

                            if (entity == EntityType.Application)
                            {
                                archiElm = new ArchiApplication(type, id, child, nsMgr);
                                archiElm.SetExchangeValues(tagIsSoaScape, eltProperties, entity, uuIdElt);

                                m_applications.Add(archiElm as ArchiApplication);
                            }
                            else if (entity == EntityType.CompositeApplication)
                            {
                                archiElm = new ArchiComposite(type, id, child, nsMgr);
                                archiElm.SetExchangeValues(tagIsSoaScape, eltProperties, entity, uuIdElt);

                                m_appComposites.Add(archiElm as ArchiComposite);
                            }

                            else OutputLog.LOG("Wrong entity type '" + entity.ToString() + "' for ArchiMate ApplicationComponent, id=" + idStr, OutputLog.LOG_TYPE.INFO);

                            break;
                        case ArchiEltType.ApplicationInterface:
                            // Untagged entries and entries whose tag resolved to Undefined are
                            // skipped here without a log message. Other unexpected entities are
                            // logged below.
                            if (!getEltPropertiesFromXml(child, out tagIsSoaScape, out eltProperties, out entity, out uuIdElt)
                                || !tagIsSoaScape || entity == EntityType.Undefined) continue;

                            if (entity == EntityType.Endpoint)
                            {
                                archiElm = new ArchiEndpoint(type, id, child, nsMgr);
                                archiElm.SetExchangeValues(tagIsSoaScape, eltProperties, entity, uuIdElt);
                                // An endpoint must match the API import definition's endpoint
                                // representation type. When correctEndpoint rejects it, the
                                // element is dropped from every list.
                                if (!correctEndpoint(archiElm as ArchiEndpoint, type)) continue;
                                m_endpoints.Add(archiElm as ArchiEndpoint);
                            }
                            else if (entity == EntityType.API)
                            {
                                archiElm = new ArchiService(type, id, child, nsMgr);
                                archiElm.SetExchangeValues(tagIsSoaScape, eltProperties, entity, uuIdElt);
                                m_services.Add(archiElm as ArchiService);
                            }
                            else OutputLog.LOG("Wrong entity type '" + entity.ToString() + "' for ArchiMate ApplicationInterface, id=" + idStr, OutputLog.LOG_TYPE.INFO);
                            break;

                        case ArchiEltType.ApplicationService:
                            if (!getEltPropertiesFromXml(child, out tagIsSoaScape, out eltProperties,
                                out entity, out uuIdElt)
                                || !tagIsSoaScape)
                                continue;

                            // ApplicationService accepts only the API entity. Any other tagged
                            // entity is logged and skipped.
                            if (entity != EntityType.API)
                            {
                                OutputLog.LOG("Wrong entity type '" + entity.ToString() + "' for ArchiMate ApplicationService, id=" + idStr, OutputLog.LOG_TYPE.INFO);
                                continue;
                            }

                            archiElm = new ArchiService(type, id, child, nsMgr);
                            archiElm.SetExchangeValues(tagIsSoaScape, eltProperties, entity, uuIdElt);
                            m_services.Add(archiElm as ArchiService);

                            break;

                        // Business actors are kept only when tagged with the BusinessUnit entity.
                        // Other tagged actors are skipped without a log message.
                        case ArchiEltType.BusinessActor:
                            if (!getEltPropertiesFromXml(child, out tagIsSoaScape, out eltProperties,
                                out entity, out uuIdElt)
                                || !tagIsSoaScape
                                || entity != EntityType.BusinessUnit)
                                continue;

                            archiElm = new ArchiBusinessUnit(type, id, child, nsMgr);
                            archiElm.SetExchangeValues(tagIsSoaScape, eltProperties, entity, uuIdElt);
                            m_businessUnits.Add(archiElm as ArchiBusinessUnit);
                            break;

                        // Node elements split into hosts and intermediaries by entity; other
                        // entities are logged.
                        case ArchiEltType.Node:
                            if (!getEltPropertiesFromXml(child, out tagIsSoaScape, out eltProperties, out entity, out uuIdElt)
                                || !tagIsSoaScape) continue;

                            if (entity == EntityType.Host)
                            {
                                archiElm = new ArchiHost(type, id, child, nsMgr);
                                archiElm.SetExchangeValues(tagIsSoaScape, eltProperties, entity, uuIdElt);
                                m_hosts.Add(archiElm as ArchiHost);
                            }
                            else if (entity == EntityType.Intermediary)
                            {
                                archiElm = new ArchiIntermediary(type, id, child, nsMgr);
                                archiElm.SetExchangeValues(tagIsSoaScape, eltProperties, entity, uuIdElt);
                                m_intermediaries.Add(archiElm as ArchiIntermediary);
                            }
                            else OutputLog.LOG("Wrong entity type '" + entity.ToString() + "' for ArchiMate " + type.ToString() + ", id=" + idStr, OutputLog.LOG_TYPE.INFO);
                            break;

                        // SystemSoftware can only stand for an intermediary.
                        case ArchiEltType.SystemSoftware:
                            if (!getEltPropertiesFromXml(child, out tagIsSoaScape, out eltProperties,
                                out entity, out uuIdElt)
                                || !tagIsSoaScape)
                                continue;

                            if (entity == EntityType.Intermediary)
                            {
                                archiElm = new ArchiIntermediary(type, id, child, nsMgr);
                                archiElm.SetExchangeValues(tagIsSoaScape, eltProperties, entity, uuIdElt);
                                m_intermediaries.Add(archiElm as ArchiIntermediary);
                            }
                            else
                            OutputLog.LOG("Wrong entity type '" + entity.ToString() + "' for ArchiMate " + type.ToString() + ", id=" + idStr, OutputLog.LOG_TYPE.INFO);
                            break;

                        // These three ArchiMate types share one mapping: an Endpoint entity
                        // becomes an endpoint, and the five connector entities become connectors.
                        // Any entity not listed here is dropped without a message.
                        case ArchiEltType.TechnologyService:
                        case ArchiEltType.Artifact:
                        case ArchiEltType.DataObject:
                            if (!getEltPropertiesFromXml(child, out tagIsSoaScape, out eltProperties,
                                out entity, out uuIdElt)
                                || !tagIsSoaScape)
                                continue;

                            switch (entity)
                            {
                                case EntityType.Undefined:
                                    OutputLog.LOG("Wrong entity type '" + entity.ToString() + "' for ArchiMate " + type.ToString() + ", id=" + idStr, OutputLog.LOG_TYPE.INFO);
                                    break;
                                case EntityType.Endpoint:
                                    archiElm = new ArchiEndpoint(type, id, child, nsMgr);
                                    archiElm.SetExchangeValues(tagIsSoaScape, eltProperties, entity, uuIdElt);
                                    if (!correctEndpoint(archiElm as ArchiEndpoint, type)) continue;
                                    m_endpoints.Add(archiElm as ArchiEndpoint);
                                    break;
                                case EntityType.Queue:
                                case EntityType.Topic:
                                case EntityType.FileConnector:
                                case EntityType.DbConnector:
                                case EntityType.OtherConnector:
                                    archiElm = new ArchiConnector(type, id, child, nsMgr, entity);
                                    archiElm.SetExchangeValues(tagIsSoaScape, eltProperties, entity, uuIdElt);
                                    // A connector is kept only if the import definition has an
                                    // entry for its kind and that entry's representation type
                                    // equals this element's type.
                                    if (!correctConnectorType(archiElm as ArchiConnector, type)) continue;
                                    m_connectors.Add(archiElm as ArchiConnector);

                                    break;
                            }



                            break;
                    }
                }
                else switch (type)
                    {
                        // Untagged mode: every ApplicationComponent becomes an ArchiApplication
                        // whatever its tag says, and composites are not told apart here. Types
                        // other than these two cases are ignored.
                        case ArchiEltType.ApplicationComponent:
                            getEltPropertiesFromXml(child, out tagIsSoaScape, out eltProperties, out entity, out uuIdElt);
                            archiElm = new ArchiApplication(type, id, child, nsMgr);
                            archiElm.SetExchangeValues(tagIsSoaScape, eltProperties, entity, uuIdElt);
                            m_applications.Add(archiElm as ArchiApplication);
                            break;


                        // Business actors are kept aside in businessActorsTemp, not in
                        // m_businessUnits. importRelations promotes only those that own an
                        // application.
                        case ArchiEltType.BusinessActor:
                            getEltPropertiesFromXml(child, out tagIsSoaScape, out eltProperties, out entity, out uuIdElt);
                            if (ownershipIncluded)
                            {
                                archiElm = new ArchiBusinessUnit(type, id, child, nsMgr);
                                businessActorsTemp.Add(archiElm as ArchiBusinessUnit);
                                archiElm.SetExchangeValues(tagIsSoaScape, eltProperties, entity, uuIdElt);
                            }
                            break;
                    }
            }
        }

        /// <summary>
        /// Accepts an endpoint only if an API import definition exists and its endpoint
        /// representation type equals the element's ArchiMate type; otherwise it logs and returns
        /// false.
        /// </summary>
        private bool correctEndpoint(ArchiEndpoint archiEndpoint, ArchiEltType type)
        {
            var apiRep = ImportRepDef.ApiRep;

            if (apiRep == null)
            {
                OutputLog.LOG("Endpoint detected, while no API-import definition available",
                    OutputLog.LOG_TYPE.INFO);
                return false;
            }
            else if (apiRep.RepTypeEndpoint != type)
            {
                OutputLog.LOG("Endpoint represented in ArchiMate by an element of type '" + type.ToString() +
                    "' detected, while no API-import definition requires " + apiRep.RepTypeApi.ToString(),
                    OutputLog.LOG_TYPE.INFO);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts a connector only if the connector definitions contain one for its kind with a
        /// matching representation type. A null list and a missing entry produce the same log
        /// message.
        /// </summary>
        private bool correctConnectorType(ArchiConnector archiConnector, ArchiEltType type)
        {
            var connectorDef = ImportRepDef.ConnRepList;
            string errMsg = "Connector detected, while no Connector-import definition available";
            if (connectorDef == null)
            {
                OutputLog.LOG(errMsg,
                    OutputLog.LOG_TYPE.INFO);
                return false;
            }

            // ConnectorType and Concept are different enum types, so they are compared by their
            // integer values. The first matching definition wins.
            var connDef = connectorDef.Find(cd => (int)cd.ConnectorType == (int)archiConnector.Concept);
            if (connDef == null)
            {
                OutputLog.LOG(errMsg,
                   OutputLog.LOG_TYPE.INFO);
                return false;
            }
            else if (connDef.RepresentationType != type)
            {
                OutputLog.LOG("Connector represented in ArchiMate by an element of type '" + type.ToString() +
                    "' detected, while Connector-import definition requires " + connDef.RepresentationType.ToString(),
                    OutputLog.LOG_TYPE.INFO);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads an element's &lt;properties&gt;. The uuid and tag properties are pulled out into
        /// out parameters, and all other known properties go into a dictionary keyed by
        /// propertyRef. Defaults apply when there is no &lt;properties&gt; node.
        /// </summary>
        private bool getEltPropertiesFromXml(XmlNode eltNode,
            out bool tagSoaScape, out Dictionary<string, string> properties, out EntityType concept, out string uuId)
        {
            tagSoaScape = false;
            properties = null;
            concept = EntityType.Undefined;
            uuId = "";
            var testPath = "ns:properties";
            // <properties>
            var propList = eltNode.SelectSingleNode(testPath, m_nsMgr);

            // Without a <properties> node the result is: tag false, properties null, concept
            // Undefined, uuId empty. Callers in untagged mode pass these defaults on to
            // SetExchangeValues.
            if (propList == null)
                return true;

            properties = new Dictionary<string, string>();

            var propNodes = propList.SelectNodes("ns:property", m_nsMgr);

            // go through all $propList property nodes
            foreach (XmlNode property in propNodes)
            {
                // get $prop.@propertyref attribute
                string reference = property.Attributes[ArchiReconciler.PropRefAttr].Value;

                //<value>
                var valueNode = property.SelectSingleNode("ns:value", m_nsMgr);
                // A property without a <value> is logged and ignored instead of failing the whole
                // import.
                if (valueNode == null)
                {
                    OutputLog.LOG("Error in XML - Property without a value, reference " + reference
                        + " for " + ToString(), OutputLog.LOG_TYPE.INFO);
                    continue;
                }

                // References not defined in m_properties are logged and dropped. A reference
                // repeated within one element makes Dictionary.Add throw, which fails
                // ProcessModelFromXml.
                if (m_properties.TryGetValue(reference, out var archiProp))
                {
                    string valueStr = valueNode.InnerText;
                    // Only when the special properties exist in the model are the uuid and tag
                    // references treated apart; otherwise every property is stored as ordinary
                    // data.
                    if (ArchiProperty.HasSoaScapeProp)
                    {
                        if (reference.Equals(ArchiProperty.ImportUuidID))
                        {
                            // The uuid property is returned separately and is not added to the
                            // properties dictionary.
                            uuId = valueStr;
                        }
                        else if (reference.Equals(ArchiProperty.ImportSoaScapeID))
                        {
                            // Presence of the tag property alone marks the element as tagged, even
                            // if its value does not name a known entity.
                            tagSoaScape = true;
                            // Remove any whitespace characters from the input property value
                            valueStr = new string(valueStr.Where(c => !char.IsWhiteSpace(c)).ToArray());
                            // Whitespace is stripped before lookup, so " End point " becomes
                            // "Endpoint". If the lookup fails, concept receives the default
                            // EntityType value.
                            ArchiRepresentation.ENTITY.TryGetValue(valueStr, out concept);
                        }
                        else
                            properties.Add(reference, valueStr);
                    }
                    else
                        properties.Add(reference, valueStr);
                }
                else
                {
                    OutputLog.LOG("Error in XML - Invalid property reference " + reference
                        + " for " + ToString(), OutputLog.LOG_TYPE.INFO);
                }
            }
            return true;
        }

        /// <summary>
        /// Same scan as getEltPropertiesFromXml, but for relations: only the tag is pulled out, and
        /// there is no uuid or entity. It also returns true on every path shown.
        /// </summary>
        private bool getRelPropertiesFromXml(XmlNode eltNode,
            out bool tagSoaScape, out Dictionary<string, string> properties)
        {
            tagSoaScape = false;
            properties = null;

            var testPath = "ns:properties";
            // <properties>
            var propList = eltNode.SelectSingleNode(testPath, m_nsMgr);

            if (propList == null)
                return true;

            properties = new Dictionary<string, string>();

            var propNodes = propList.SelectNodes("ns:property", m_nsMgr);

            // go through all $propList property nodes
            foreach (XmlNode property in propNodes)
            {
                // get $prop.@propertyref attribute
                string reference = property.Attributes[ArchiReconciler.PropRefAttr].Value;

                //<value>
                var valueNode = property.SelectSingleNode("ns:value", m_nsMgr);
                if (valueNode == null)
                {
                    OutputLog.LOG("Error in XML - Property without a value, reference " + reference
                        + " for " + ToString(), OutputLog.LOG_TYPE.INFO);
                    continue;
                }

                if (m_properties.TryGetValue(reference, out var archiProp))
                {
                    string valueStr = valueNode.InnerText;
                    if (ArchiProperty.HasSoaScapeProp)
                    {
                        // The tag property only marks the relation as tagged; its value is not
                        // read.
                        if (reference.Equals(ArchiProperty.ImportSoaScapeID))
                        {
                            tagSoaScape = true;
                        }
                        else
                            properties.Add(reference, valueStr);
                    }
                    else
                        properties.Add(reference, valueStr);
                }
                else
                {
                    OutputLog.LOG("Error in XML - Invalid property reference " + reference
                        + " for " + ToString(), OutputLog.LOG_TYPE.INFO);
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the full identifier and, through id, the identifier minus its first three
        /// characters, which is registered with the id provider. For example, "id-7f3a" gives id
        /// "7f3a". A missing identifier attribute throws.
        /// </summary>
        private string getGuidIdString(XmlNode aNode, out string id)
        {
            var idStr = aNode.Attributes["identifier"].Value;
            id = idStr.Substring(3);
            UniqueIdProvider.CheckNewGuidId(id);
            return idStr;
        }

        /// <summary>
        /// Takes the text after the last hyphen as the numeric id. For example, "propid-12" gives
        /// 12, which is registered. If that text is not an integer, id becomes 0 and nothing is
        /// registered.
        /// </summary>
        private string getPropertyIdString(XmlNode aNode, out int id)
        {
            var idStr = aNode.Attributes["identifier"].Value;
            var parts = idStr.Split('-');
            string idNumb = parts.Last(); //strip the 'id-' and any guid

            if (int.TryParse(idNumb, out id))
                UniqueIdProvider.CheckNewPropId(id);

            return idStr;
        }

        /// <summary>
        /// Builds ArchiRelation objects for each &lt;relationship&gt;. Tagged mode checks that both
        /// ends are in the lists allowed for the relation type and queues failures in relToDelete;
        /// untagged mode only derives ownership from associations and compositions.
        /// </summary>
        private void importRelations(XmlNode relNode, XmlNamespaceManager nsMgr, List<ArchiBusinessUnit> businessActorsTemp,
            out List<string> relToDelete)
        {
            // Must use the same setting as importElements, because relation ends are looked up in
            // the lists that call filled.
            bool useTags = !ImportRepDef.GetIgnoreTags();

            relToDelete = new List<string>();

            // go through all relationship nodes
            var relNodes = relNode.SelectNodes("ns:relationship", nsMgr);

            // go through all relation nodes
            foreach (XmlNode child in relNodes)
            {
                ArchiRelation archiRel = null;

                string idStr = child.Attributes["identifier"].Value;
                string idSubstr = idStr.Substring(3);

                // Every relationship id is registered with the id provider, including ones skipped
                // later.
                UniqueIdProvider.CheckNewGuidId(idSubstr);

                string sourceStr = child.Attributes["source"].Value;
                string targetStr = child.Attributes["target"].Value;

                string typeStr = child.Attributes["xsi:type"].Value;

                // Types missing from ArchiRepresentation.RELS are neither imported nor deleted.
                if (ArchiRepresentation.RELS.TryGetValue(typeStr, out var type))
                {
                    if (useTags)
                    {
                        getRelPropertiesFromXml(child, out var tagIsSoaScape, out var relProperties);
                        // Untagged relations are skipped and stay in the XML; only tagged
                        // relations with invalid ends are queued for deletion.
                        if (!tagIsSoaScape)
                            continue;

                        ArchiElement source = null;
                        ArchiElement target = null;
                        switch (type)
                        {
                            case ArchiRelType.Realization:
                                // Candidate lists are searched in a fixed order and the first
                                // match wins. For a Realization, the source is taken from
                                // applications first, then hosts, then intermediaries.
                                source = m_applications.Find(a => a.IdEquals(sourceStr));
                                if (source == null)
                                    source = m_hosts.Find(a => a.IdEquals(sourceStr));
                                if (source == null)
                                    source = m_intermediaries.Find(a => a.IdEquals(sourceStr));
                                if (source == null)
                                {
                                    // The full identifier (idStr), not the stripped one, is
                                    // queued, because removeRelationsFromXML matches it against
                                    // the @identifier attribute.
                                    processWrongRelation(type, idStr, sourceStr, targetStr, true,
                                        "Application, Host or Intermediary", relToDelete);
                                    continue;
                                }
                                target = m_applications.Find(a => a.IdEquals(targetStr));
                                if (target == null)
                                    target = m_endpoints.Find(a => a.IdEquals(targetStr));
                                if (target == null)
                                    target = m_services.Find(a => a.IdEquals(targetStr));
                                if (target == null)
                                    target = m_connectors.Find(a => a.IdEquals(targetStr));
                                if (target == null)
                                    target = m_intermediaries.Find(a => a.IdEquals(targetStr));
                                if (target == null)
                                {
                                    processWrongRelation(type, idStr, sourceStr, targetStr, false,
                                        "Application, Endpoint, Host or Intermediary", relToDelete);
                                    continue;
                                }
                                break;

                            case ArchiRelType.Serving:
                                source = m_applications.Find(a => a.IdEquals(sourceStr));
                                if (source == null)
                                    source = m_services.Find(a => a.IdEquals(sourceStr));
                                if (source == null)
                                    source = m_endpoints.Find(a => a.IdEquals(sourceStr));
                                if (source == null)
                                {
                                    processWrongRelation(type, idStr, sourceStr, targetStr, true,
                                        "Application or API", relToDelete);
                                    continue;
                                }
                                target = m_applications.Find(a => a.IdEquals(targetStr));
                                if (target == null)
                                {
                                    processWrongRelation(type, idStr, sourceStr, targetStr, false,
                                        "Application", relToDelete);
                                    continue;
                                }
                                break;

                            case ArchiRelType.Association:
                                source = m_businessUnits.Find(a => a.IdEquals(sourceStr));
                                if (source == null)
                                    source = m_connectors.Find(a => a.IdEquals(sourceStr));
                                if (source == null)
                                {
                                    processWrongRelation(type, idStr, sourceStr, targetStr, true,
                                        "BusinessUnit or Connector", relToDelete);
                                    continue;
                                }
                                target = m_applications.Find(a => a.IdEquals(targetStr));
                                if (target == null)
                                    target = m_appComposites.Find(a => a.IdEquals(targetStr));
                                if (target == null)
                                    target = m_intermediaries.Find(a => a.IdEquals(targetStr));
                                if (target == null)
                                {
                                    processWrongRelation(type, idStr, sourceStr, targetStr, false,
                                        "Application, Composite Appl. or Intermediary", relToDelete);
                                    continue;
                                }
                                break;

                            case ArchiRelType.Composition:
                                source = m_applications.Find(a => a.IdEquals(sourceStr));
                                if (source == null)
                                    source = m_appComposites.Find(a => a.IdEquals(sourceStr));
                                if (source == null)
                                {
                                    processWrongRelation(type, idStr, sourceStr, targetStr, true,
                                        "Application or Composite Appl.", relToDelete);
                                    continue;
                                }
                                target = m_applications.Find(a => a.IdEquals(targetStr));
                                if (target == null)
                                    target = m_endpoints.Find(a => a.IdEquals(targetStr));
                                if (target == null)
                                    target = m_services.Find(a => a.IdEquals(targetStr));
                                if (target == null)
                                {
                                    processWrongRelation(type, idStr, sourceStr, targetStr, false,
                                        "Application, API or Endpoint", relToDelete);
                                    continue;
                                }
                                break;

                            case ArchiRelType.Triggering:
                                source = m_applications.Find(a => a.IdEquals(sourceStr));
                                if (source == null)
                                    source = m_endpoints.Find(a => a.IdEquals(sourceStr));
                                if (source == null)
                                {
                                    processWrongRelation(type, idStr, sourceStr, targetStr, true,
                                        "Application or Endpoint", relToDelete);
                                    continue;
                                }
                                target = m_endpoints.Find(a => a.IdEquals(targetStr));
                                if (target == null)
                                    target = m_services.Find(a => a.IdEquals(targetStr));
                                if (target == null)
                                {
                                    processWrongRelation(type, idStr, sourceStr, targetStr, false,
                                        "API or Endpoint", relToDelete);
                                    continue;
                                }
                                break;

                            case ArchiRelType.Assignment:
                                source = m_endpoints.Find(a => a.IdEquals(sourceStr));
                                if (source == null)
                                    source = m_intermediaries.Find(a => a.IdEquals(sourceStr));
                                if (source == null)
                                {
                                    processWrongRelation(type, idStr, sourceStr, targetStr, true,
                                        "Endpoint or Intermediary", relToDelete);
                                    continue;
                                }
                                target = m_endpoints.Find(a => a.IdEquals(targetStr));
                                if (target == null)
                                    target = m_services.Find(a => a.IdEquals(targetStr));
                                if (target == null)
                                {
                                    processWrongRelation(type, idStr, sourceStr, targetStr, false,
                                        "API or Endpoint", relToDelete);
                                    continue;
                                }
                                break;

                            case ArchiRelType.Flow:
                                source = m_applications.Find(a => a.IdEquals(sourceStr));
                                if (source == null)
                                    source = m_connectors.Find(a => a.IdEquals(sourceStr));
                                if (source == null)
                                    source = m_endpoints.Find(a => a.IdEquals(sourceStr));
                                if (source == null)
                                {
                                    processWrongRelation(type, idStr, sourceStr, targetStr, true,
                                        "Application, Connector or Endpoint", relToDelete);
                                    continue;
                                }
                                target = m_applications.Find(a => a.IdEquals(targetStr));
                                if (target == null)
                                    target = m_connectors.Find(a => a.IdEquals(targetStr));
                                if (target == null)
                                    target = m_endpoints.Find(a => a.IdEquals(targetStr));
                                if (target == null)
                                {
                                    processWrongRelation(type, idStr, sourceStr, targetStr, false,
                                        "Application, Connector or Endpoint", relToDelete);
                                    continue;
                                }
                                break;

                            case ArchiRelType.Access:
                                source = m_applications.Find(a => a.IdEquals(sourceStr));
                                if (source == null)
                                {
                                    processWrongRelation(type, idStr, sourceStr, targetStr, true,
                                        "Application or Connector", relToDelete);
                                    continue;
                                }
                                target = m_connectors.Find(a => a.IdEquals(targetStr));
                                if (target == null)
                                {
                                    processWrongRelation(type, idStr, sourceStr, targetStr, false,
                                        "Application or Connector", relToDelete);
                                    continue;
                                }
                                break;

                            // Any other type in RELS falls through with source and target still
                            // null and is added with them as they are.
                            default: break;
                        }

                        // The stripped identifier becomes the relation's id, while the XML node
                        // itself is kept for later property reading.
                        archiRel = new ArchiRelation(type, source, target, idSubstr, child, nsMgr);
                        m_relations.Add(archiRel);
                    }
                    else
                    {
                        // Untagged mode: only associations and compositions are considered, and
                        // only to record ownership or containment. Other types are skipped.
                        switch (type)
                        {
                            case ArchiRelType.Association:
                                {
                                    getRelPropertiesFromXml(child, out var tagIsSoaScape, out var relProperties);
                                    ArchiBusinessUnit ownerToAdd = null;

                                    // The actor may be at either end of the association.
                                    ownerToAdd = businessActorsTemp.Find(b => b.ID.Equals(targetStr) | b.ID.Equals(sourceStr));

                                    if (ownerToAdd == null) break;

                                    ArchiComponent owned = null;
                                    // Whichever end is not the actor must be an application;
                                    // otherwise no relation is recorded.
                                    if (ownerToAdd.ID.Equals(targetStr))
                                        owned = m_applications.Find(a => a.ID.Equals(sourceStr));
                                    else
                                        owned = m_applications.Find(a => a.ID.Equals(targetStr));

                                    if (owned == null) break;


                                    // An actor that owns several applications is promoted once,
                                    // because the Contains check stops duplicates in
                                    // m_businessUnits.
                                    if (!m_businessUnits.Contains(ownerToAdd))
                                        m_businessUnits.Add(ownerToAdd);

                                    archiRel = new ArchiRelation(ArchiRelType.Association, ownerToAdd, owned,
                                        idSubstr, child, nsMgr);
                                    m_relations.Add(archiRel);
                                    // Sets the application's owner, in addition to recording the
                                    // relation.
                                    owned.SetOwner(ownerToAdd);
                                    break;
                                }
                            case ArchiRelType.Composition:
                                {
                                    ArchiElement owner = null;
                                    ArchiElement toOwn = null;
                                    // The owner is an application first. Failing that, it is a
                                    // business unit, whether already promoted or still in
                                    // businessActorsTemp.
                                    owner = m_applications.Find(a => a.ID.Equals(sourceStr));
                                    if (owner == null)
                                    {
                                        owner = m_businessUnits.Find(b => b.ID.Equals(sourceStr));
                                        if (owner == null)
                                            owner = businessActorsTemp.Find(b => b.ID.Equals(sourceStr));
                                        if (owner == null) break;

                                    }
                                    // An application owner can only contain applications; any
                                    // other owner can only contain business units.
                                    if (owner.Concept == EntityType.Application)
                                        toOwn = m_applications.Find(a => a.ID.Equals(targetStr));
                                    else
                                    {
                                        toOwn = m_businessUnits.Find(b => b.ID.Equals(targetStr));
                                        if (toOwn == null)
                                            toOwn = businessActorsTemp.Find(b => b.ID.Equals(targetStr));
                                    }

                                    if (toOwn == null) break;

                                    archiRel = new ArchiRelation(ArchiRelType.Composition, owner, toOwn,
                                        idSubstr, child, nsMgr);
                                    m_relations.Add(archiRel);
                                    break;
                                }
                            default:
                                break;
                        }
                    }

                    // Properties are attached only to relations that were actually created;
                    // skipped relationships leave archiRel null.
                    archiRel?.AddPropertiesFromXml(child, nsMgr, m_properties);
                }
            }
        }

        /// <summary>
        /// Logs why a tagged relation is rejected and queues its identifier for deletion. The
        /// message says whether an end is absent from &lt;elements&gt;, or present but of a kind
        /// that is not listed in options.
        /// </summary>
        private void processWrongRelation(ArchiRelType relType, string idStr, string sourceStr, string targetStr,
            bool sourceErr, string options, List<string> relToDelete)
        {
            // The relation is queued before diagnosis, so it is deleted whatever the log message
            // says.
            relToDelete.Add(idStr);
            StringBuilder errMsg = new StringBuilder("'" + relType.ToString() + "', identifer=" + idStr
                + ", source= " + sourceStr + ", target=" + targetStr + " is incorrect: ");
            //find what is missing or incorrect
            XmlNode elementsNode = m_modelXml.DocumentElement.SelectSingleNode("ns:elements", m_nsMgr);
            XmlNode sourceNode = elementsNode.SelectSingleNode("ns:element[@identifier='" + sourceStr + "']", m_nsMgr);
            XmlNode targetNode = elementsNode.SelectSingleNode("ns:element[@identifier='" + targetStr + "']", m_nsMgr);

            if (sourceNode == null)
                errMsg.Append(" -source element missing- ");
            if (targetNode == null)
                errMsg.Append(" -target element missing- ");


            // When an end is missing altogether, the "does not represent" wording would be
            // misleading, so only the missing-element message is logged.
            if (sourceNode == null || targetNode == null)
            {
                OutputLog.LOG(errMsg.ToString(), OutputLog.LOG_TYPE.INFO);
                return;
            }

            // sourceErr says which end failed. For example, true with options "Application or API"
            // logs "Source does not represent Application or API".
            errMsg.Append(sourceErr ? " Source " : " Target ");
            errMsg.Append(" does not represent ");
            errMsg.Append(options);
            OutputLog.LOG(errMsg.ToString(), OutputLog.LOG_TYPE.INFO);
        }

        /// <summary>
        /// Builds a blank V3 model containing empty elements and relationships, a Views folder, an
        /// optional property definitions node and one default diagram.
        /// </summary>
        internal static XmlDocument EmptyModelXml_V3(string name, bool withPropNode,
            string creator = "SoaScape Export", string description = "...")
        {
            string decl = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
            string nsStr = "<model xmlns=\"http://www.opengroup.org/xsd/archimate/3.0/\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" "
                + "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\""
                + "http://www.opengroup.org/xsd/archimate/3.0/ http://www.opengroup.org/xsd/archimate/3.0/archimate3_Diagram.xsd "
                + "http://purl.org/dc/elements/1.1/ http://dublincore.org/schemas/xmls/qdc/2008/02/11/dc.xsd\" identifier=\"id-9dbc65c3-aabd-49aa-83ab-54769dccf9ae\">";

            // name, creator and description are concatenated into markup without escaping. A value
            // containing '<' or '&' makes LoadXml throw XmlException.
            string metaStr = "<name xml:lang=\"en\">" + name + "</name>";
            metaStr += "<metadata><schema>Dublin Core</schema><schemaversion>1.1</schemaversion><dc:creator>"
                + creator + "</dc:creator><dc:description>";
            metaStr += description + "</dc:description></metadata><elements/><relationships/>";


            // The organization item's identifierRef equals the default view's identifier, so the
            // view is listed inside the Views folder.
            string modelData = "<organizations><item><label xml:lang=\"en\">Views</label>"
                + "<item identifierRef=\"id-5e66e4f6-1ea8-4264-aed7-df13c93ecce7\" /></item></organizations>";

            // Added only on request, between organizations and views.
            if (withPropNode)
                modelData += "<propertyDefinitions/>";

            modelData += "<views><diagrams><view identifier=\"id-5e66e4f6-1ea8-4264-aed7-df13c93ecce7\" xsi:type=\"Diagram\"><name xml:lang=\"en\">Default View</name></view></diagrams></views></model>";

            XmlDocument nodeDoc = new XmlDocument();
            nodeDoc.LoadXml(decl + nsStr + metaStr + modelData);

            return nodeDoc;
        }

        /// <summary>
        /// V2 counterpart of EmptyModelXml_V3. It uses the V2 namespace, lower-case organization,
        /// identifierref and propertydefs names, and puts the view directly under &lt;views&gt;
        /// with a label instead of a name.
        /// </summary>
        internal static XmlDocument EmptyModelXml_V2(string name, bool withPropNode, string creator = "SoaScape Export", string description = "...")
        {
            string decl = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
            string nsStr = "<model xmlns=\"http://www.opengroup.org/xsd/archimate\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" "
                + "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\""
                + "http://www.opengroup.org/xsd/archimate http://www.opengroup.org/xsd/archimate/archimate_v2p1.xsd "
                + "http://purl.org/dc/elements/1.1/ http://dublincore.org/schemas/xmls/qdc/2008/02/11/dc.xsd\" identifier=\"id-9dbc65c3-aabd-49aa-83ab-54769dccf9ae\">";

            string metaStr = "<metadata><schema>Dublin Core</schema><schemaversion>1.1</schemaversion><dc:creator>"
                + creator + "</dc:creator><dc:description>";
            metaStr += description + "</dc:description></metadata><name xml:lang=\"en\">" + name + "</name><elements/><relationships/>";


            string modelData = "<organization><item><label xml:lang=\"en\">Views</label>"
                + "<item identifierref=\"id-5e66e4f6\" /></item></organization>";

            if (withPropNode)
                modelData += "<propertydefs/>";

            // Because <view> is not wrapped in <diagrams> here, getDiagramsNode finds nothing in a
            // model built from this template.
            modelData += "<views><view identifier=\"id-5e66e4f6\"><label xml:lang=\"en\">Default View</label></view></views></model>";

            XmlDocument nodeDoc = new XmlDocument();
            nodeDoc.LoadXml(decl + nsStr + metaStr + modelData);

            return nodeDoc;
        }

        /// <summary>
        /// Appends a &lt;property&gt; with the given propertyRef and a single &lt;value
        /// xml:lang="en"&gt; holding propValue to propListNode. The caller supplies the list node
        /// and must make sure propId is defined.
        /// </summary>
        public static void AppendPropertyToXml(XmlDocument doc, XmlElement propListNode, string propId, 
            string propValue)
        {
            // Created in the root's default namespace with no prefix, so the new nodes are matched
            // by the "ns:" queries used elsewhere.
            var prop = doc.CreateElement("", "property", doc.DocumentElement.NamespaceURI);
            var xmlAttribute = doc.CreateAttribute(ArchiReconciler.PropRefAttr);
            xmlAttribute.Value = propId;
            prop.Attributes.Append(xmlAttribute);

            var valueRef = doc.CreateElement("", "value", doc.DocumentElement.NamespaceURI);
            // The "xml" prefix is predefined, so this attribute lands in the XML namespace and
            // serializes as xml:lang.
            var xmlAttributeTemp = doc.CreateAttribute("xml:lang"); xmlAttributeTemp.Value = "en";
            valueRef.Attributes.Append(xmlAttributeTemp);
            valueRef.InnerText = propValue;
            prop.AppendChild(valueRef);

            propListNode.AppendChild(prop);
        }
    }
}
