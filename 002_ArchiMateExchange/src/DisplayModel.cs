/*
 * Builds a displayable network from architecture entities and lays it out in 3D. Agents, services
 * and connectors are added first, and each gets a node or subnode with an integer id. Solve then
 * links consumers to service and connector subnodes and seeds random positions. It hands nodes,
 * subnodes and links to either the managed Solver2 or the native SoaSolver.dll, and writes the
 * solved coordinates back with an optional Y/Z swap plus one boundary. Node ids are shared state:
 * agents hold 0..n-1 and connectors follow, which both solvers rely on as indexes. ResizeSpace
 * scales the result, and SerializeModel or SerializeJSON turn models into JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using SyraRa;
using SelroRel;
using Newtonsoft.Json;
using BRIVANIX;
using SoaScape3D;
using System.Runtime.ConstrainedExecution;
namespace ArchiMateExchange
{
    public class DisplayModel
    {
        // Constants for display generation
        public static float StdSubNodeDistance { get; private set; } = 8.0F;        // Default subnode distance
        public static float StdSubNodeDistanceConn { get; private set; } = 5.0F;    // Default subnode distance for direct connection
        /// <summary>
        /// Built with swapYZ true, so it sits at X=50, Y=100, Z=50 with W=50 and H=0, as set by the
        /// Boundary constructor.
        /// </summary>
        public static Boundary StdBoundary { get; private set; } = new Boundary("w", true);    // Default boundary

        // Display parameters
        public static bool UsingBuiltInEngine { get; set; } = true;     // If false - invokes SoaSolver.dll

        /// <summary>
        /// resetAll runs first so that every list exists before the realm is stored. The domain is
        /// kept only for Deployment, where verifyAndGenerate uses it to look up applications inside
        /// aggregate agents; any other realm stores null.
        /// </summary>
        public DisplayModel(Realm realm = Realm.Outline, ServiceDomainEntity domain = null)
        {
            resetAll();
            m_realm = realm;
            m_runtimeDomain = m_realm == Realm.Deployment ? domain : null;
        }
        /// <summary>
        /// These values reach only the built-in engine, which receives them in the Solver2
        /// constructor on each solve; the native solver takes no distances.
        /// </summary>
        public void SetSubnodeDistances(float subnodeF, float subnodeConnF)
        {
            m_subNodeDistance = subnodeF;
            m_subNodeDistanceConn = subnodeConnF;
        }
        public float SubNodeDistance { get { return m_subNodeDistance; } }
        public float SubNodeDistanceConn { get { return m_subNodeDistanceConn; } }
        private float m_subNodeDistance = StdSubNodeDistance;
        private float m_subNodeDistanceConn = StdSubNodeDistanceConn;

        // Functions of access to properties
        public string Title { get; set; }
        public DISPLAY_MODE Mode { get { return m_mode; } set { m_mode = value; } }
        /// <summary>
        /// Builds a new list on each read, agents first and then connectors, which is the same
        /// order as node ids. Adding to or removing from the returned list does not change the
        /// model.
        /// </summary>
        public List<Node> Nodes {
            get {
                List<Node> nodes = new List<Node>(m_agentNodes.Count + m_connectorNodes.Count);
                nodes.AddRange(m_agentNodes);
                nodes.AddRange(m_connectorNodes);
                return nodes;
            }
        }
        /// <summary>
        /// Builds a new list on each read, with service subnodes before connector ports, the same
        /// order in which both solvers receive subnodes.
        /// </summary>
        public List<SubNode> Subnodes {
            get
            {
                List<SubNode> subnodes = new List<SubNode>(m_serviceSubnodes.Count + m_connectorSubnodes.Count);
                subnodes.AddRange(m_serviceSubnodes);
                subnodes.AddRange(m_connectorSubnodes);
                return subnodes;
            }
        }
        public List<Link> ConsumingRelations { get { return m_consumingRelations; } set {; } }
        public List<Boundary> Helpers { get { return m_displayBoundaries; } set {; } }
        public string LastError { get { return m_lastError; } set {; } }

        // Realm
        public Realm Realm { get { return m_realm; } }

        // Private members
        private Random m_rnd;
        private string m_lastError;
        private DISPLAY_MODE m_mode = DISPLAY_MODE.STD;
        private Realm m_realm;
        private ServiceDomainEntity m_runtimeDomain;    // Null unless ArchiMateExchange.Realm is Run-time
        /// <summary>
        /// Holds the highest node id handed out; starting at -1 makes the first pre-increment yield
        /// 0.
        /// </summary>
        private int m_nodeId = -1;
        /// <summary>
        /// Shared counter for service subnodes and connector ports, so subnode ids follow creation
        /// order across both lists.
        /// </summary>
        private int m_subnodeId = -1;
        private List<AgentNode> m_agentNodes;
        private List<ConnectorNode> m_connectorNodes;
        private List<SubNode> m_serviceSubnodes;
        private List<SubNode> m_connectorSubnodes;
        private List<Link> m_consumingRelations;
        private List<Boundary> m_displayBoundaries;
        /*
         *  Support for built-in positioning engine and for loading library
         */
        private void resetAll()
        {
            // An unseeded Random, so the initial positions, and with them the layout, can differ
            // from run to run.
            m_rnd = new Random();
            m_lastError = "";
            m_mode = DISPLAY_MODE.STD;
            m_nodeId = m_subnodeId = -1;
            m_agentNodes = new List<AgentNode>();
            m_connectorNodes = new List<ConnectorNode>();
            m_serviceSubnodes = new List<SubNode>();
            m_connectorSubnodes = new List<SubNode>();
            resetForPositioning();
        }
        private void resetForPositioning()
        {
            // Links and boundaries are derived data, rebuilt at the start of every solve so that
            // repeated Solve calls do not pile up duplicate links or boundaries.
            m_consumingRelations = new List<Link>();
            m_displayBoundaries = new List<Boundary>();
        }
        public void DumpJSON()
        {
            // A failed dump does not throw; its error text is copied into LastError for the caller
            // to inspect.
            if (!OutputLog.DUMP_JSON("JSON", this))
            {
                m_lastError = OutputLog.LastError;
            }
        }
        // Construction of network
        public AgentNode AddAgent(AgentEntity appl)
        {
            // Agents take the ids 0..n-1 and connectors follow them, as the solvers index nodes.
            // An agent added after connectors moves each connector, and its ports' provider, up by one.
            AgentNode newNode = new AgentNode(appl, m_agentNodes.Count);
            ++m_nodeId;
            // Example: with agents 0 and 1 and connector 2, a new agent takes Id 2, the connector
            // becomes 3, its ports' ProviderId becomes 3, and m_nodeId goes from 2 to 3.
            m_connectorNodes.ForEach(c => c.Id++);
            m_connectorSubnodes.ForEach(p => p.ProviderId++);
            m_agentNodes.Add(newNode);
            // The type is compared exactly, not with is, so a subclass of any listed entity type
            // falls through to the plain AGENT kind.
            Type entType = appl.GetType();
            if (entType == typeof(ApplEntity))
            {
                if ((appl as ApplEntity).IsApplicationGroup)
                {
                    newNode.SetKind(NODE_TYPE.AGENT_GROUP);
                }
                else
                {
                    newNode.SetKind(NODE_TYPE.APPL);
                }
            }
            else if (entType == typeof(CompositeApplEntity))
            {
                newNode.SetKind(NODE_TYPE.COMP_APPL);
            }
            else if (entType == typeof(BusinessUnitEntity))
            {
                newNode.SetKind(NODE_TYPE.BUSINESS_UNIT);
            }
            else if (entType == typeof(OrgEntity))
            {
                newNode.SetKind(NODE_TYPE.ORGANIZATION);
            }
            else
            {
                newNode.SetKind(NODE_TYPE.AGENT);
            }
            return newNode;
        }
        public SubNode AddService(ServiceEntity service)
        {
            // No provider is attached here; verifyAndGenerate resolves the owning agent node
            // during each solve.
            SubNode newNode = new SubNode(service, ++m_subnodeId);
            m_serviceSubnodes.Add(newNode);
            return newNode;
        }
        public ConnectorNode AddConnector(ConnectorEntity conn)
        {
            // Pre-incrementing the shared counter places the connector after every node created so
            // far. Agents added later push it up through AddAgent.
            ConnectorNode newNode = new ConnectorNode(conn, ++m_nodeId);
            m_connectorNodes.Add(newNode);
            newNode.SetKind(ConnType2NodeType(conn.Type));
            // CONSUMES connectors get two ports (service and service_access), and INVOKES
            // connectors get two (service_in and service_out). Every other type gets a single
            // Basic port.
            switch (conn.Type)
            {
                case ConnType.CONSUMES:
                    addConnectorPort(conn, newNode, ApplRole.service);
                    addConnectorPort(conn, newNode, ApplRole.service_access);
                    break;
                case ConnType.INVOKES:
                    addConnectorPort(conn, newNode, ApplRole.service_in);
                    addConnectorPort(conn, newNode, ApplRole.service_out);
                    break;
                default:
                    addConnectorPort(conn, newNode, ApplRole.Basic);
                    break;
            }
            return newNode;
        }
        private SubNode addConnectorPort(ConnectorEntity connector, ConnectorNode node, ApplRole role)
        {
            // Each port is registered with its owning connector node. AddAgent later shifts
            // ProviderId on every port in m_connectorSubnodes when node ids move.
            SubNode newNode = new SubNode(connector, role, node, ++m_subnodeId);
            m_connectorSubnodes.Add(newNode);
            newNode.AttachProviderNode(node);
            return newNode;
        }
        public static NODE_TYPE ConnType2NodeType(ConnType connectorType)
        {
            // A plain numeric cast with no range check. Any ConnType value maps to the NODE_TYPE
            // with the same number.
            return (NODE_TYPE)connectorType;    // Assumed that ConnType and NODE_TYPE are synchronized for the respective range
        }
        public static ConnType NodeType2ConnType(NODE_TYPE nodeType)
        {
            // Only kinds at or above SERVICE_REF convert. Lower kinds, such as the agent kinds set
            // in AddAgent, throw.
            if (nodeType >= NODE_TYPE.SERVICE_REF)  // Assumed that ConnType correponds to NODE_TYPE
            {
                return (ConnType)nodeType;          // Assumed that NODE_TYPE correlates with ConnType
            }
            throw new Exception("Internal error");  // Should never happen by design
        }
        public static SUBNODE_TYPE ApplRole2SubnodeType(ApplRole role)
        {
            return (SUBNODE_TYPE)role;
        }
        
        public static ApplRole SubnodeType2ApplRole(SUBNODE_TYPE subnodeType)
        {
            // Accepts kinds up to service_access, except None. addConnectorLinks calls this for
            // every port that is not G_ROLE, so a Basic port whose number lies outside this range
            // raises an exception, which verifyAndGenerate catches.
            if (subnodeType <= SUBNODE_TYPE.service_access && subnodeType != SUBNODE_TYPE.None)
            {
                return (ApplRole)subnodeType;   // Method assumes that bot types correlate with each other
            }
            throw new Exception("Internal error");    // Should never happen by design
        }
        /*
         *  Native library
         */
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// The native solver keeps its state between calls. solveExternal calls solver_create,
        /// solver_clear, the add functions, solver_run, the getters and then solver_destroy, in
        /// that order.
        /// </summary>
        [DllImport("SoaSolver.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void solver_create(int solver_mode);

        [DllImport("SoaSolver.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void solver_destroy();

        [DllImport("SoaSolver.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void solver_clear();

        [DllImport("SoaSolver.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void solver_add_node(float x, float y, float z);

        [DllImport("SoaSolver.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void solver_add_sub_node(int impl_node_index);

        /// <summary>
        /// Arguments follow Link's fields in the order consumer node index, provider node index,
        /// sub-node index.
        /// </summary>
        [DllImport("SoaSolver.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void solver_add_link(int user_node_index, int impl_node_index, int sub_node_index);

        /// <summary>
        /// A sequential layout with Pack 1 gives three consecutive floats, the shape expected for
        /// the value returned by the native position getters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct NodePosition
        {
            public float x;
            public float y;
            public float z;
        }
        /// <summary>
        /// Returned by solver_get_walls. A C# struct without an attribute still gets sequential
        /// layout, so its five floats keep this order.
        /// </summary>
        public struct SoaRectangle
        {
            public float x;
            public float y;
            public float z;
            public float hW;
            public float hH;
        }
        
        [DllImport("SoaSolver.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void solver_run();

        [DllImport("SoaSolver.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern NodePosition solver_get_node_position(int node_index);

        [DllImport("SoaSolver.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern NodePosition solver_get_sub_node_position(int sub_node_index);

        [DllImport("SoaSolver.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern SoaRectangle solver_get_walls();

        /*
         *  Wrappers which use the built-in modules
         */
        public bool Solve(bool keepAnchorsUp, bool keepAnchorsDown, bool swapYZ = true)
        {
            // The static flag picks the engine for every model. The keepAnchors arguments are used
            // only by the built-in path.
            if (UsingBuiltInEngine)
            {
                return solveInternal(keepAnchorsUp, keepAnchorsDown, swapYZ);
            }
            else
            {
                return solveExternal(swapYZ);
            }
        }
        private bool solveInternal(bool keepAnchorsUp, bool keepAnchorsDown, bool swapYZ)
        {
            resetForPositioning();
            // Verification may add missing agent nodes and builds every link, so it has to run
            // before the counts below are read. A false result means LastError already holds the
            // reason.
            if (!verifyAndGenerate())
            {
                return false;
            }
            // Only agents and connectors get random starting points; subnodes are placed by the
            // solver relative to their provider.
            generateInitialPositions();

            Solver2 solver = new Solver2(m_mode, m_subNodeDistance, m_subNodeDistanceConn);
            for (int i = 0; i < m_agentNodes.Count; i++)
            {
                Node node = m_agentNodes[i];
                // The anchor bit is ANDed with each keep flag, so a node that is not an anchor is
                // never held. For example, keepAnchorsUp true with IsAnchor false passes false.
                bool keep = m_agentNodes[i].IsAnchor();
                // The solver's returned index has to equal the list position, because links and
                // position reads use node ids as solver indexes. A mismatch throws instead of
                // returning false.
                if (solver.AddAgentNode(node.X, node.Y, node.Z, keepAnchorsUp & keep, keepAnchorsDown & keep, node.Kind) != i)
                {
                    throw new Exception("Solver indexing incorrect for agent nodes!");
                }
            }
            // Connectors are indexed after all agents. With 3 agents, connector i must come back
            // as index 3+i.
            int agentsBase = m_agentNodes.Count;
            for (int i = 0; i < m_connectorNodes.Count; i++)
            {
                Node node = m_connectorNodes[i];
                if (solver.AddConnectorNode(node.X, node.Y, node.Z, node.Kind) != i + agentsBase)
                {
                    throw new Exception("Solver indexing incorrect for connector nodes!");
                }
            }
            // Marks the end of the node phase before any subnode is added, keeping the solver's
            // two index ranges separate.
            solver.AddingNodesCompleted();

            for (int i = 0; i < m_serviceSubnodes.Count; i++)
            {
                if (solver.AddSubNode(m_serviceSubnodes[i].ProviderId, m_serviceSubnodes[i].Kind) != i)
                {
                    throw new Exception("Solver indexing incorrect for subnodes!");
                }
            }
            // Connector ports follow the service subnodes. With 4 services, port i must come back
            // as index 4+i.
            int subnodesBase = m_serviceSubnodes.Count;
            for (int i = 0; i < m_connectorSubnodes.Count; i++)
            {
                if (solver.AddSubNode(m_connectorSubnodes[i].ProviderId, m_connectorSubnodes[i].Kind) != i + subnodesBase)
                {
                    throw new Exception("Solver indexing incorrect for subnodes!");
                }
            }
            solver.AddingSubNodesCompleted();

            // Each link passes the consumer's and provider's node ids and the subnode id, as
            // captured when verifyAndGenerate built it.
            for (int i = 0; i < m_consumingRelations.Count; i++)
                solver.AddLink(m_consumingRelations[i].ConsumerId, m_consumingRelations[i].ProviderId, m_consumingRelations[i].ServiceId);

            solver.Run();

            // Positions are read back by each element's Id, not by its position in the list.
            foreach (var subnode in m_serviceSubnodes)
                setNodePosition(subnode, solver.GetSubNodePosition(subnode.Id), swapYZ);
            foreach (var subnode in m_connectorSubnodes)
                setNodePosition(subnode, solver.GetSubNodePosition(subnode.Id), swapYZ);
            foreach (var node in m_agentNodes)
                setNodePosition(node, solver.GetNodePosition(node.Id), swapYZ);
            foreach (var node in m_connectorNodes)
            {
                setNodePosition(node, solver.GetNodePosition(node.Id), swapYZ);
                // Runs after the subnode loops above, because it copies the already written
                // coordinates of the connector's ports into Params.
                node.BuildDisplayParameters();
            }

            // The built-in path stores a default boundary that depends only on swapYZ, not on the
            // solved positions.
            Boundary boundary = new Boundary("w", swapYZ);
            m_displayBoundaries.Add(boundary);

            return true;
        }
        /// <summary>
        /// With swapYZ the solver's Y and Z trade places. Example: solver (1, 2, 3) becomes X=1,
        /// Y=3, Z=2, otherwise X=1, Y=2, Z=3.
        /// </summary>
        private void setNodePosition(ProtoNode node, NodePosition2 p, bool swapYZ)
        {
            node.X = p.X;
            if (swapYZ)
            {
                node.Y = p.Z;
                node.Z = p.Y;
            }
            else
            {
                node.Y = p.Y;
                node.Z = p.Z;
            }
        }
        private bool solveExternal(bool swapYZ)
        {
            resetForPositioning();
            if (!verifyAndGenerate())
            {
                return false;
            }
            generateInitialPositions();

            // The display mode is passed as its integer value to select the native solver's mode.
            solver_create((int)m_mode);
            solver_clear();
            // Agents go in first, so native node index i is agent i, and connector i sits at
            // m_agentNodes.Count + i, as read back further down.
            for (int i = 0; i < m_agentNodes.Count; i++)
            {
                solver_add_node(m_agentNodes[i].X, m_agentNodes[i].Y, m_agentNodes[i].Z);
            }
            for (int i = 0; i < m_connectorNodes.Count; i++)
            {
                solver_add_node(m_connectorNodes[i].X, m_connectorNodes[i].Y, m_connectorNodes[i].Z);
            }
            // Subnodes are added in list order, services before connector ports, and each takes
            // the native index of its provider node.
            for (int i = 0; i < m_serviceSubnodes.Count; i++)
            {
                solver_add_sub_node(m_serviceSubnodes[i].ProviderId);
            }
            for (int i = 0; i < m_connectorSubnodes.Count; i++)
            {
                solver_add_sub_node(m_connectorSubnodes[i].ProviderId);
            }
            for (int i = 0; i < m_consumingRelations.Count; i++)
                solver_add_link(m_consumingRelations[i].ConsumerId, m_consumingRelations[i].ProviderId, m_consumingRelations[i].ServiceId);

            solver_run();

            // minY is seeded with the largest float and then lowered to the smallest vertical
            // value among solved agents. This lowest value is stored as the boundary's H.
            float minY = float.MaxValue;
            for (int i = 0; i < m_agentNodes.Count; i++)
            {
                NodePosition nodePos = solver_get_node_position(i);
                m_agentNodes[i].X = nodePos.x;
                if (swapYZ)
                {   m_agentNodes[i].Y = nodePos.z;
                    m_agentNodes[i].Z = nodePos.y;
                }
                else
                {
                    m_agentNodes[i].Y = nodePos.y;
                    m_agentNodes[i].Z = nodePos.z;
                }
                // The comparison uses the value after any swap, so with swapYZ the minimum comes
                // from the solver's z component.
                if (minY > m_agentNodes[i].Y)
                {
                    minY = m_agentNodes[i].Y;
                }
            }
            for (int i = 0; i < m_serviceSubnodes.Count; i++)
            {
                // Service subnode i is read at native index i, matching the order in which the
                // services were added.
                NodePosition nodePos = solver_get_sub_node_position(i);
                m_serviceSubnodes[i].X = nodePos.x;
                if (swapYZ)
                {
                    m_serviceSubnodes[i].Y = nodePos.z;
                    m_serviceSubnodes[i].Z = nodePos.y;
                }
                else
                {
                    m_serviceSubnodes[i].Y = nodePos.y;
                    m_serviceSubnodes[i].Z = nodePos.z;
                }
            }
            for (int i = 0; i < m_connectorNodes.Count; i++)
            {
                // Example: with 5 agents, connector 0 is read from native node index 5.
                NodePosition nodePos = solver_get_node_position(m_agentNodes.Count + i);
                m_connectorNodes[i].X = nodePos.x;
                if (swapYZ)
                {
                    m_connectorNodes[i].Y = nodePos.z;
                    m_connectorNodes[i].Z = nodePos.y;
                }
                else
                {
                    m_connectorNodes[i].Y = nodePos.y;
                    m_connectorNodes[i].Z = nodePos.z;
                }
            }
            // Read before solver_destroy, while the native solver still holds its results.
            SoaRectangle rectangle = solver_get_walls();
            Boundary boundary = new Boundary("w", true);    // Hardcoded swapYZ to true for external solver too
            boundary.X = rectangle.x;
            if (swapYZ)
            {
                boundary.Y = rectangle.z;
                boundary.Z = rectangle.y;
            }
            else
            {
                boundary.Y = rectangle.y;
                boundary.Z = rectangle.z;
            }
            // W takes the rectangle's hW, and H takes the lowest agent height found above.
            boundary.W = rectangle.hW;
            boundary.H = minY;
            m_displayBoundaries.Add(boundary);

            solver_destroy();
            return true;
        }
        /// <summary>
        /// Scales every positioned element in place: X and Z (and a boundary's W) by surfaceResize,
        /// and Y by heightResize. Example: surface 2 and height 0.5 turn (10, 40, 30) into (20, 20,
        /// 60).
        /// </summary>
        public void ResizeSpace (float surfaceResize, float heightResize)
        {
            foreach (var h in m_displayBoundaries)
                h.ResizePosition(surfaceResize, heightResize);
            foreach (var n in m_agentNodes)
                n.ResizePosition(surfaceResize, heightResize);
            foreach (var n in m_serviceSubnodes)
                n.ResizePosition(surfaceResize, heightResize);
            foreach (var n in m_connectorNodes)
                n.ResizePosition(surfaceResize, heightResize);
            foreach (var n in m_connectorSubnodes)
                n.ResizePosition(surfaceResize, heightResize);
            foreach (var n in m_connectorNodes) // Params for rectangular ports of a connector node are calculated based on its Z position
                n.BuildDisplayParameters();
        }
        /// <summary>
        /// Wraps the serialized list in an object with Title, Models and a LastError that is always
        /// an empty string. JsonConvert.ToString quotes and escapes the title, and a null title
        /// becomes "".
        /// </summary>
        public static string SerializeModel(string title, List<DisplayModel> modelList)
        {
            StringWriter textWriter = new StringWriter();
            JsonSerializer serializer = new JsonSerializer();
            using (JsonWriter jsonWriter = new JsonTextWriter(textWriter))
            {
                // Newtonsoft writes each model's public instance properties, so getters such as
                // Nodes and Subnodes run and build their combined lists during serialization.
                serializer.Serialize(jsonWriter, modelList);     // Reflection is used here
            }
            string json = textWriter.ToString();
            return "{ \"Title\":" + JsonConvert.ToString(title ?? "") + ",\"Models\":" + json + ",\"LastError\":\"\"}";
        }
        public string SerializeJSON()
        {
            StringWriter textWriter = new StringWriter();
            JsonSerializer serializer = new JsonSerializer();
            using (JsonWriter jsonWriter = new JsonTextWriter(textWriter))
            {
                // Serializes this one model's public instance properties, without the Title/Models
                // wrapper that SerializeModel adds.
                serializer.Serialize(jsonWriter, this);     // Reflection is used here
            }
            return textWriter.ToString();
        }

        // Support for Layout module invocation
        private void generateInitialPositions()
        {
            // Each coordinate is uniform in [0, 100), given as float.
            foreach (var agentNode in m_agentNodes)
            {
                agentNode.X = Convert.ToSingle(m_rnd.NextDouble() * 100);
                agentNode.Y = Convert.ToSingle(m_rnd.NextDouble() * 100);
                agentNode.Z = Convert.ToSingle(m_rnd.NextDouble() * 100);
            }
            foreach (var connectorNode in m_connectorNodes)
            {
                connectorNode.X = Convert.ToSingle(m_rnd.NextDouble() * 100);
                connectorNode.Y = Convert.ToSingle(m_rnd.NextDouble() * 100);
                connectorNode.Z = Convert.ToSingle(m_rnd.NextDouble() * 100);
            }
        }
        private bool verifyAndGenerate()
        {
            try
            {
                // && binds tighter than ||, so the model fails when there are no agents, or when
                // there are neither services nor connectors. Example: 2 agents, 0 services and 1
                // connector pass.
                if (m_agentNodes.Count == 0 || m_serviceSubnodes.Count == 0 && m_connectorNodes.Count == 0)
                {
                    throw new Exception("Not enough elements to display; Nodes count: " + m_agentNodes.Count + ", services count: " + m_serviceSubnodes.Count);
                }
                // Aggregates are agents whose exact type is not ApplEntity, such as composite
                // applications, business units and organizations. Application groups are
                // ApplEntity instances, so they are excluded.
                List<AgentNode> aggregateNodes = m_agentNodes.FindAll(a => a.GetAgent().GetType() != typeof(ApplEntity)).ToList(); // NOTE: Applications are agents
                // The entity list is handed to the consumer lookups so that they can take these
                // aggregates into account.
                List<AgentEntity> displayAggregates = aggregateNodes.Count == 0 ? new List<AgentEntity>() : aggregateNodes.ConvertAll(n => n.GetAgent());

                // Isolate external services
                foreach (var subnode in m_serviceSubnodes)
                {
                    ServiceEntity service = subnode.GetService();
                    // A direct match compares the agent reference itself against the service's
                    // parent.
                    Node node = m_agentNodes.Find(n => n.GetAgent() == service.Parent);
                    if (node == null)
                    {   // Includes RUN-TIME, Application Groups (returned by ApplEntity as providers)
                        if (m_realm == Realm.Deployment)
                        {
                            // In Deployment the aggregate's applications are limited to the
                            // runtime domain set in the constructor.
                            node = aggregateNodes.Find(a => a.GetAgent().ApplicationsInDomain(m_runtimeDomain).Contains(service.Parent));
                        }
                        else
                        {
                            node = aggregateNodes.Find(a => a.GetAgent().Applications.Contains(service.Parent));
                        }
                        if (node == null)
                        {
                            // Adding an agent here renumbers connectors. Connector links are built
                            // only in the loop below, after all such additions, so they capture
                            // the final ids.
                            node = AddAgent(service.Parent);
                            OutputLog.LOG("Warning! DisplayModel added this missing node " + service.Parent.VerboseName, OutputLog.LOG_TYPE.DETAIL);
                        }
                        // The external mark is applied only when the provider was found through
                        // the fallback lookups, not on a direct match.
                        if (service.Parent.IsExternal)
                        {
                            node.SetExternal(true);
                        }
                    }
                    subnode.AttachProviderNode(node);
                    addServiceConsumingLinks(subnode, displayAggregates);
                }

                // Link connectors
                foreach (var subnode in m_connectorSubnodes)
                {
                    addConnectorLinks(subnode, displayAggregates);
                }
            }
            catch (Exception x)
            {
                // Any exception, including one from the conversions above, becomes LastError and a
                // false result, which Solve passes back to its caller.
                m_lastError = OutputLog.PROCESS_EXCEPTION("Exception in DisplayModel.verifyAndGenerate", x, false);
                return false;
            }
            return true;
        }
        private void addServiceConsumingLinks(SubNode sNode, List<AgentEntity> layoutAggregates, bool generateMissing = false)
        {
            // A consumer that has no displayed agent node is skipped. So is a consumer that is the
            // service's own provider, since a node is not linked to itself. Example: a service
            // provided by node 1 and consumed by node 1 adds no link.
            foreach (var consumer in sNode.GetService().ConsumingAgents(layoutAggregates))
            {
                Node hook = m_agentNodes.Find(n => n.GetAgent() == consumer);
                if (hook != null && sNode.ProviderId != hook.Id)
                {
                    Link link = new Link(hook, sNode);
                    m_consumingRelations.Add(link);
                }
            }
        }
        private void addConnectorLinks(SubNode sNode, List<AgentEntity> layoutAggregates, bool generateMissing = false)
        {
            ConnectorEntity connector = sNode.GetConnector();
            List<AgentEntity> consumingAgents;
            // G_ROLE ports ask for consumers without a role. Every other port passes its role,
            // converted from its kind, which throws for kinds outside the accepted range.
            if (sNode.Kind == SUBNODE_TYPE.G_ROLE)
            {
                consumingAgents = connector.ConsumedByAgents(layoutAggregates, m_realm);
            }
            else
            {
                consumingAgents = connector.ConsumedByAgents(layoutAggregates, SubnodeType2ApplRole(sNode.Kind), m_realm);
            }
            foreach (var consumer in consumingAgents)
            {
                Node hook = m_agentNodes.Find(n => n.GetAgent() == consumer);
                if (hook != null && sNode.ProviderId != hook.Id)
                {
                    Link link = new Link(hook, sNode);
                    m_consumingRelations.Add(link);
                }
            }
        }
    }
    /*
     *  Displayable classes of Nodes
     */
    public abstract class ProtoNode // Nodes are Cartesian points
    {
        /// <summary>
        /// Used as the index into the solver, for nodes and subnodes alike, and copied into Link
        /// ids.
        /// </summary>
        public int Id { get; set; }
        public int Id2 { get; set; } // For external file linkage
        public string ToolTip { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        /// <summary>
        /// A derived constructor sets this one-letter code before calling initializeNode, which
        /// rejects any code other than a, s or c.
        /// </summary>
        internal string m_type;
        /// <summary>
        /// Zeroes the coordinates and clears the tooltip, and throws on an unknown type code. It is
        /// called at the end of the derived constructors, after m_type is set.
        /// </summary>
        internal void initializeNode()
        {
            X = Y = Z = 0;
            switch (m_type)
            {
                case "a":
                    ToolTip = "";
                    break;
                case "s":
                    ToolTip = "";
                    break;
                case "c":
                    ToolTip = "";
                    break;
                default:
                    throw new Exception("Wrong Node type in the DisplayNode constructor: " + m_type);
            }
        }
        public string GetNodeType() { return m_type; }
        /// <summary>
        /// Y is treated as height. Z is scaled with X because after the Y/Z swap it holds one of
        /// the solver's horizontal axes.
        /// </summary>
        public void ResizePosition(float surfaceResize, float heightResize)
        {
            X *= surfaceResize;
            Z *= surfaceResize; // SWAP!
            Y *= heightResize;
        }
    }
    /// <summary>
    /// Ids are copied when the link is built. Later renumbering of nodes or subnodes does not
    /// update an existing link.
    /// </summary>
    public class Link
    {
        public int ConsumerId { get; set; }
        public int ServiceId { get; set; }
        public int ProviderId { get; set; }
        private Node m_consumerNode;
        private SubNode m_serviceNode;

        public Link(Node consumerNode, SubNode serviceNode)
        {
            m_consumerNode = consumerNode;
            m_serviceNode = serviceNode;
            ConsumerId = m_consumerNode.Id;
            ServiceId = m_serviceNode.Id;
            ProviderId = m_serviceNode.ProviderId;
        }
        /// <summary>
        /// Creating a link without a consumer and a service is refused by throwing, so every Link
        /// carries real ids.
        /// </summary>
        public Link()
        {
            throw new Exception("Invoking constructor DisplayLink without parameters is not allowed");
        }
    }
    /// <summary>
    /// Keeps a copy of a node's coordinates taken at construction. Moving or resizing the node
    /// afterwards does not change it.
    /// </summary>
    public class DisplayParameter // Used to display max_min_boundaries
    {
        public string DES { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public DisplayParameter(string description, ProtoNode node)
        {
            DES = description;
            X = node.X;
            Y = node.Y;
            Z = node.Z;
        }
    }
    public class Boundary
    {
        public int Form { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public float W { get; set; }
        public float H { get; set; }
        private string m_type;

        /// <summary>
        /// The default centre is 50 on both horizontal axes with 100 on the remaining axis, which
        /// depends on swapYZ. W starts at 50 and H at 0.
        /// </summary>
        public Boundary(string typeStr, bool swapYZ=true)
        {
            m_type = typeStr;
            Form = 0;
            X = 50;
            if (swapYZ)
            {
                Z = 50;
                Y = 100;
            }
            else
            {
                Y = 50;
                Z = 100;
            }
            W = 50;
            H = 0;
        }

        public override string ToString()
        {
            return "Boundary: Form=" + Form + "; X=" + X + "; Y=" + Y + "; Z=" + Z + "; W=" + W + "; H=" + H;
        }
        /// <summary>
        /// Uses the same scaling as ProtoNode, and also scales W by surfaceResize; H is left
        /// unchanged.
        /// </summary>
        public void ResizePosition(float surfaceResize, float heightResize)
        {
            W *= surfaceResize;
            X *= surfaceResize;
            Z *= surfaceResize; // SWAP!
            Y *= heightResize;
        }
    }
    public class Node : ProtoNode
    {
        private bool m_visible = true;
        public int Attr { get; set; }
        public NODE_TYPE Kind { get; set; }
        public string Name { get; set; }
        protected List<SubNode> m_subnodes = new List<SubNode>();
        public void SetVisible(bool visibility)
        {
            m_visible = visibility;
        }
        /// <summary>
        /// Sets or clears bit 0x2 of Attr and leaves the other bits alone. Example: Attr 1 becomes
        /// 3 when set, and 3 becomes 1 when cleared.
        /// </summary>
        public void SetExternal(bool external)
        {
            if (external)
            {
                Attr |= 0x2;
            } else
            {
                Attr &= ~0x2;
            }
        }
        public void SetKind(NODE_TYPE nodeType)
        {
            Kind = nodeType;
        }
        /// <summary>
        /// Adding the same subnode twice is ignored, so a port is never listed twice.
        /// </summary>
        public void AddSubnode(SubNode subnode)
        {
            if (!m_subnodes.Contains(subnode))
            {
                m_subnodes.Add(subnode);
            }
        }
    }
    public class AgentNode : Node
    {
        protected AgentEntity m_agent;
        /// <summary>
        /// The id is supplied by DisplayModel and is the agent's solver index.
        /// </summary>
        public AgentNode(AgentEntity toDisplay, int id)
        {
            m_agent = toDisplay;
            m_type = "a";
            Id = id;
            Id2 = m_agent.UniqueId;
            Name = m_agent.DisplayNameReport;
            initializeNode();
        }
        public bool IsAnchor() {
            // The anchor is bit 0x1 of Attr; solveInternal reads it to decide which agents may be
            // held.
            return (Attr & 0x1) > 0;
        }
        public void SetAnchor(bool anchor)
        {
            if (anchor)
            {
                Attr |= 0x1;
            } else
            {
                Attr &= ~0x1;
            }
        }
        public AgentEntity GetAgent() { return m_agent; }
    }
    public class ConnectorNode : Node
    {
        protected ConnectorEntity m_connector;  // Note that there is no need to have DisplayConnector
        public List<DisplayParameter> Params { get; set; } = new List<DisplayParameter>();

        /// <summary>
        /// The id is supplied by DisplayModel and is shifted by AddAgent when agents are added
        /// later.
        /// </summary>
        public ConnectorNode(ConnectorEntity toDisplay, int id)
        {
            m_connector = toDisplay;
            m_type = "c";
            Id = id;
            Id2 = m_connector.UniqueId;
            Name = m_connector.DisplayNameReport;
            initializeNode();
        }
        public ConnectorEntity GetConnector() { return m_connector; }
        /// <summary>
        /// Params is rebuilt from scratch on each call. CONS_IF maps service ports to "in" and
        /// service_access ports to "out", INV_IF maps service_in to "in" and service_out to "out",
        /// and all other kinds end up with an empty list.
        /// </summary>
        public void BuildDisplayParameters()
        {
            Params.Clear();
            switch (Kind)
            {
                case NODE_TYPE.CONS_IF:     // Only for this type Z actually represents X, SWAP!
                    foreach (var subnode in m_subnodes)
                    {
                        if (subnode.Kind == SUBNODE_TYPE.service)
                        {
                            Params.Add(new DisplayParameter("in", subnode));
                        }
                        else if (subnode.Kind == SUBNODE_TYPE.service_access)
                        {
                            Params.Add(new DisplayParameter("out", subnode));
                        }
                    }
                    break;
                case NODE_TYPE.INV_IF:      // Only for this type Z actually represents Y, SWAP!
                    foreach (var subnode in m_subnodes)
                    {
                        if (subnode.Kind == SUBNODE_TYPE.service_in)
                        {
                            Params.Add(new DisplayParameter("in", subnode));
                        }
                        else if (subnode.Kind == SUBNODE_TYPE.service_out)
                        {
                            Params.Add(new DisplayParameter("out", subnode));
                        }
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
