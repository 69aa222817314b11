using System;
using System.Collections.Generic;
using System.Text.Json;
using SelroRel;

namespace ArchiMateExchange
{
    /// <summary>
    /// Used for JSON serialisation and web transfer of view objects:
    /// The hierarchy of Applications and Services, as well as internal and external dependencies from the Service Access case.
    /// </summary>
    public class WebExchangeObject
    {
        SoaEntity m_entity;
        public long id { get; set; } // internal SOAscape Entity Id, used as ElementId
        public string text { get; set; }
        public WebExchangeData data { get; set; }
        public string icon { get; set; }
        public List<WebExchangeObject> children { get; set; }

        /// <summary>
        /// Composition|Realization|Serving|ServedBy
        /// </summary>
        static private string[] c_relNames = ["C", "R", "S", "SB"];
        static private int c_MaxIdApex = 0;
        static private Dictionary<Type, string> c_types = new Dictionary<Type, string>
        {
            {typeof(OrgEntity), "O"}, // "O" .. Organization
            {typeof(BusinessUnitEntity), "B"}, // "B" .. Business Unit
            {typeof(CompositeApplEntity), "C"}, // "C" .. Composite Application
            {typeof(ApplEntity), "A"}, // "A" .. Application
            {typeof(ServiceEntity), "S"}, // "S" .. Service
            {typeof(ConnectorEntity), "X"}, // "X" .. Connector e.g. Queue, File, Topic etc.
            {typeof(EndpointEntity), "E"}, // "E" .. Endpoint
            {typeof(EndpointDB), "E"} // "E" .. Endpoint
        };

        /// <summary>
        /// The order must stay as it is, because the value is used as an index into c_relNames.
        /// </summary>
        public enum ChildRelation
        {
            Composition,
            Realization,
            Serving,
            ServedBy,
        }
        public WebExchangeObject(SoaEntity entity, ChildRelation relationToParent, string? textToShow = null)
        {
            m_entity = entity;
            text = textToShow == null ? entity.DisplayNameReport : textToShow;
            children = [];
            data = new WebExchangeData();

            Type entityType = m_entity.GetType();
            id = entity.UniqueId;
            data.ID = entity.UniqueId;
            if (entityType == typeof(ConnectorEntity))
            {
                // Connector type code is "X" followed by the first character of the connector's
                // display name, so each connector kind gets its own two-letter TYPE and icon name.
                data.TYPE = c_types[entityType]+(ConnectorEntity.ConnectorNamesDict[(entity as ConnectorEntity).Type][0]);
            }
            else
                data.TYPE = c_types[entityType]; // A|S|C|B - type of node eg. application, service, composite application or business unit
            if (relationToParent == ChildRelation.ServedBy) // point to the owning application from which a service is hosted in the service side visualisations
            {
                ServiceEntity? service = entity as ServiceEntity;
                if (service != null)
                {
                    // For served-by services N names the owning application's file rather than the
                    // service's own file, so the link leads to the host application.
                    data.N = service.Parent.UniqueFileName;
                    // A served-by service node is shown as the application that hosts it, so TYPE
                    // is overwritten with "A" after N was taken from the parent.
                    data.TYPE = "A"; // this is the type that is referenced!!
                }
                else // non service, probably a connector
                    data.N = entity.UniqueFileName;
            }
            else
                data.N = entity.UniqueFileName;

            data.EX = entity.IsExternal ? 1 : 0; // is an external entity
            if (string.IsNullOrWhiteSpace(entity.Description))
                data.DES = "";
            else
                 data.DES = entity.Description.Length<60 ? entity.Description : entity.Description.Substring(0, 56)+" ..."; // shortened description (for tooltip display)
            data.R = "";
            // Only agent subclasses with dependencies count as archive nodes that get the
            // cross-reference icon and L = 1.
            bool fromArchive = entityType.IsSubclassOf(typeof(AgentEntity)) && (m_entity as AgentEntity).HasDependencies();
            // For served-by nodes an "X" is appended, e.g. TYPE "A" gives icon name "AX", or
            // "AX-E" when external.
            string useName = relationToParent == ChildRelation.ServedBy? data.TYPE+"X" : data.TYPE; // type of entity referenced by service not the type of the service itself which points to it! X .. Cross Reference
            if (fromArchive || relationToParent == ChildRelation.ServedBy || entityType==typeof(ConnectorEntity))
            {
                icon = "./images/" + (entity.IsExternal ? useName + "-E" : useName) + ".png"; // icon is either A.png, S.png, or A-E.png, S-E.png etc. for externals
                data.L = 1; // not a leaf
            }
            else // other servicing entities are not considered cross-references as are App-Service ages back-propagated from app visualizations in catalog mode
            {
                // Leaf icons add "B" to the type name, e.g. "AB.png" or "AB-E.png" for externals.
                icon = "./images/" + (entity.IsExternal ? useName + "B-E" : useName + "B") + ".png"; // icon is either AB.png, SB.png, or AB-E.png, SB-E.png etc. for externals
                data.L = 0; // leaf
            }
        }

        public WebExchangeObject(string rootName)
        {
            // Building a root resets the id counter to the highest entity id, so ids handed out
            // later in AddChild start above every real entity id and cannot clash with them.
            c_MaxIdApex = SoaBrowser.HighestUniqueId();
            m_entity = null;
            children = [];
            data = new WebExchangeData();

            text = rootName;
            // The root uses id 0, which is kept apart from the entity ids and from the ids given
            // out by AddChild.
            id = 0;
            data.ID = 0;
            data.N = "ROOT.SOA_All_Assets";
            data.EX = 0; // is an external asset
            data.DES = "The Hierarchy of Application Components and Services in the Organizational context";
            data.R = "C";
            icon = "./images/soascape.png";
            data.TYPE = "R";
        }
        public void AddChild(WebExchangeObject child, ChildRelation rel)
        {
            // R only keeps the relation of the most recently added child, so a node with mixed
            // child relations reports the last one.
            data.R = c_relNames[(int)rel];
            children.Add(child);
            // Serving and served-by children may repeat an entity already in the tree, so they get
            // fresh ids above all entity ids to keep node ids unique; composition and realization
            // children keep their entity id.
            if (rel == ChildRelation.Serving)
                child.id = ++c_MaxIdApex;
            else
            if (rel == ChildRelation.ServedBy)
                child.id = ++c_MaxIdApex;

        }

        public string SerializeJSON()
        {
            // Property names are serialised as declared (id, text, data, icon, children); the web
            // client depends on these exact lowercase and uppercase names.
            return JsonSerializer.Serialize(this);
        }
    }
    public class WebExchangeData
    {

        public int ID { get; set; }  //  shortened internal SOAscape Entity Id, used maily for layout
        public string TYPE { get; set; } // A|S|C|B - type of node: Application, Service (connected to a parent Application), Composite Application or Business Unit
        public int EX { get; set; } // External - is an external asset, if set to 1
        public string N { get; set; } // Application ID - file Id of the App under which it is represented (sometimes an external may be hosted under an internal application)
        public int L { get; set; } // Visible Priority Leaf - is rendered in the graph, hidden if set to 1 (very small, highly connected - visible with lower priority than other nodes)
        public string DES { get; set; } // Description in the native SOAscape entity
        public string R { get; set; } // reserved

    }
    public class WebExchangeProperty
    {
        public string id { get; set; } // Id of an Entity including Applications, Services and Properties
        public string name { get; set; } // Property Name responding to the Id
        public string value { get; set; } // Value of the property
        public WebExchangeProperty(string idx, string propName, string propValue)
        {
            id = idx;
            name = propName;
            value = propValue;
        }
        public string SerializeJSON()
        {
            return JsonSerializer.Serialize(this);
        }
        public static string SerializeArrayJSON(WebExchangeProperty[] arry)
        {
            return JsonSerializer.Serialize(arry);
        }
    }
}
