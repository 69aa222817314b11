/*
 * Lays out a graph of agent and connector nodes in 3D with a force-directed loop, then places each
 * node's subnodes around it. Callers add nodes, call AddingNodesCompleted, add subnodes, call
 * AddingSubNodesCompleted, add links and finally call Run; AddSubNode and AddLink read the arrays
 * built by those completion steps. Run repeats pairwise repulsion plus link attraction and moves
 * the nodes, then rescales them into a 0..100 box. It then projects subnodes onto spheres around
 * their providers, spreads sibling subnodes apart and seats connector subnodes. Behaviour comes
 * from a two-entry array indexed by each node's BehaviourIndex.
 */
using System;
using System.Collections.Generic;
using BRIVANIX;

namespace SoaScape3D
{
    public class Solver2
    {

        public const bool DEBUG = true;

        BRIVANIX.DISPLAY_MODE m_mode = DISPLAY_MODE.SPHERES_GRAVITY;

        /// <summary>
        /// Entry 0 is the agent behaviour and entry 1 the connector behaviour, matching the
        /// BehaviourIndex each node type reports.
        /// </summary>
        NodeBehaviour[] AllBehaviours;

        List<AgentNode2> m_agentNodesList = new List<AgentNode2>();
        List<ConnectorNode2> m_connNodesList = new List<ConnectorNode2>();
        List<SubNode2> m_subNodesList = new List<SubNode2>();

        /// <summary>
        /// One counter serves both agents and connectors, so node indices are unique across both
        /// lists and address m_nodes directly.
        /// </summary>
        int m_nodesCount;
        SolverNode2[] m_nodes;
        int m_subNodesCount;
        SubNode2[] m_subNodes;

        List<ConsumingLink> m_LinkList = new List<ConsumingLink>();
        int m_nextLinkIdx = 0;

        /// <summary>
        /// Sphere radius for agent-link subnodes; m_subNodeDistanceConn is used for every other
        /// non-tube kind.
        /// </summary>
        float m_subNodeDistance = 8.0f;
        float m_subNodeDistanceConn = 5.0f;

        /// <summary>
        /// Static tuning shared by all solvers. Run reads the two factors each time it runs, while
        /// the behaviours are copied into AllBehaviours only at construction or in SolverClear.
        /// </summary>
        public static float ForceToPosFactor = 5.0f;
        public static float IterationTresholdFactor = 0.0001f;
        public static NodeBehaviour AgentDefaultBehaviour = new NodeBehaviour(ForceType.Exponential, 0.2f, ForceType.Linear, 1);
        public static NodeBehaviour ConnectorDefaultBehaviour = new NodeBehaviour(ForceType.Exponential, 0.4f, ForceType.Linear, 5);
        public static void ResetDefaults()
        {
            ForceToPosFactor = 5.0f;
            IterationTresholdFactor = 0.0001f;
            AgentDefaultBehaviour = new NodeBehaviour(ForceType.Exponential, 0.2f, ForceType.Linear, 1);
            ConnectorDefaultBehaviour = new NodeBehaviour(ForceType.Exponential, 0.4f, ForceType.Linear, 5);
        }

        public Solver2(DISPLAY_MODE mode, float subNodeDistance, float subNodeDistanceConn)
        {
            m_mode = mode;
            AllBehaviours = new NodeBehaviour[] { AgentDefaultBehaviour, ConnectorDefaultBehaviour };
            m_subNodeDistance = subNodeDistance;
            m_subNodeDistanceConn = subNodeDistanceConn;
        }

        /// <summary>
        /// Drops all nodes and subnodes, restarts index numbering at zero and picks up whatever
        /// default behaviours are current.
        /// </summary>
        private void SolverClear()
        {
            m_agentNodesList = new List<AgentNode2>();
            m_connNodesList = new List<ConnectorNode2>();
            m_subNodesList = new List<SubNode2>();
            m_nodes = null;
            m_subNodes = null;
            m_nodesCount = 0;
            m_subNodesCount = 0;
            m_nextLinkIdx = 0;
            AllBehaviours = new NodeBehaviour[] { AgentDefaultBehaviour, ConnectorDefaultBehaviour };
        }

        /// <summary>
        /// Changes only the static defaults. An existing solver keeps the behaviours it captured,
        /// though the two factors apply to its next Run.
        /// </summary>
        public static void SetProcessingParams(float forceToPosition, float iterationThreshold, NodeBehaviour agentBehaviour, NodeBehaviour connectorBehaviour)
        {
            AgentDefaultBehaviour = agentBehaviour;
            ConnectorDefaultBehaviour = connectorBehaviour;
            ForceToPosFactor = forceToPosition;
            IterationTresholdFactor = iterationThreshold;
        }

        /// <summary>
        /// Returns the node's index. keepUp and keepDown pin Z at 100 or 0; if neither is set, Run
        /// chooses the pin from the node's link roles.
        /// </summary>
        public int AddAgentNode(float x, float y, float z, bool keepUp, bool keepDown, NODE_TYPE kind)
        {
            int idx = m_nodesCount;
            AgentNode2 agentNode = new AgentNode2(m_nodesCount++, x, y, z, kind);
            agentNode.KeepUp = keepUp;
            agentNode.KeepDown = keepDown;
            m_agentNodesList.Add(agentNode);
            return idx;
        }

        /// <summary>
        /// Requires AddingNodesCompleted first, because the provider is looked up in m_nodes.
        /// Subnode indices count from zero independently of node indices.
        /// </summary>
        public int AddSubNode(int providerIndex, SUBNODE_TYPE subnodeType)
        {
            int idx = m_subNodesCount;
            SolverNode2 provider = m_nodes[providerIndex];

            // Kind values below 99 expect an agent-link subnode and values above 99 any other
            // kind. A mismatch is only logged and the subnode is still created; a Kind of exactly
            // 99 passes both checks.
            if((int)provider.Kind < 99 && subnodeType != SUBNODE_TYPE.AGENT_LINK_SUBNODE)
            {
                Console.WriteLine("ERROR!");
            }
            if ((int)provider.Kind > 99 && subnodeType == SUBNODE_TYPE.AGENT_LINK_SUBNODE)
            {
                Console.WriteLine("ERROR!");
            }


            // Confirms that m_nodes was filled by NodeIndex, so array position and node index
            // agree.
            if (providerIndex != provider.NodeIndex) throw new Exception("Indices messed up");
            SubNode2 subNode = new SubNode2(m_subNodesCount++, provider, subnodeType);
            provider.AddSubNode(subNode);

            m_subNodesList.Add(subNode);
            return idx;
        }

        public int AddConnectorNode(float x, float y, float z, NODE_TYPE nodeType)
        {
            int idx = m_nodesCount;
            ConnectorNode2 connectorNode = new ConnectorNode2(m_nodesCount++, x, y, z,nodeType);
            m_connNodesList.Add(connectorNode);
            return idx;
        }

        /// <summary>
        /// Must run after all nodes are added. Placing each node by NodeIndex rather than list
        /// order keeps agents and connectors in the order they were added.
        /// </summary>
        public void AddingNodesCompleted()
        {
            m_nodes = new SolverNode2[m_nodesCount];
            foreach (var node in m_agentNodesList)
            {
                m_nodes[node.NodeIndex] = node;
            }
            foreach (var node in m_connNodesList)
            {
                m_nodes[node.NodeIndex] = node;
            }
        }

        /// <summary>
        /// Needed before AddLink, which reads m_subNodes; Run rebuilds this array itself.
        /// </summary>
        public void AddingSubNodesCompleted()
        {
            m_subNodes = new SubNode2[m_subNodesCount];
            foreach (var sn in m_subNodesList)
            {
                m_subNodes[sn.SubNodeIndex] = sn;
            }
        }

        public void MoveNode(int nodeIndex, int newX, int newY, int newZ)
        {
        }

        /// <summary>
        /// consumerIdx must be an agent node. ConsumingLink keeps the consumer only as an
        /// AgentNode2, so for a connector the IsConsumer assignment would dereference null. The
        /// flags set here drive the default Z pinning in Run.
        /// </summary>
        public int AddLink(int consumerIdx, int providerIdx, int subNodeIdx)
        {
            int idx = m_nextLinkIdx;
            ConsumingLink link = new ConsumingLink(m_nextLinkIdx++, m_nodes[consumerIdx], m_nodes[providerIdx], m_subNodes[subNodeIdx]);
            link.ProvidingNode.IsProvider = true;
            link.ConsumingNode.IsConsumer = true;
            m_LinkList.Add(link);
            return idx;
        }

        public void Run()
        {

            // Rebuilt so that subnodes added after AddingSubNodesCompleted are still addressable
            // by index.
            m_subNodes = new SubNode2[m_subNodesCount];

            foreach (var sn in m_subNodesList)
            {
                m_subNodes[sn.SubNodeIndex] = sn;
            }

            foreach (var an in m_agentNodesList)
            {
                // Applies only when the caller pinned neither way. A pure consumer is held at the
                // top (Z=100), a pure provider at the bottom (Z=0), and a node that is both or
                // neither moves freely.
                if (!an.KeepDown && !an.KeepUp)
                {
                    an.KeepUp = an.IsConsumer && !an.IsProvider;
                    an.KeepDown = an.IsProvider && !an.IsConsumer;
                }
            }
            // Example: 20 nodes with the default factor 0.0001 give 20 * 0.0001 * 0.0001 =
            // 0.0000002.
            float stopProcessingThreshold =
                        m_nodesCount * IterationTresholdFactor * 0.0001f;

            float maxForce = 0.5f;
            // Starts well above the threshold so the loop runs at least once. With no nodes, both
            // values are zero and the loop is skipped.
            float averageForce = 10.0f * m_nodesCount;
            int maxIterations = 1000;
            int iterations = 0;

            // Stops after 1000 iterations or once the mean absolute force falls below the threshold.
            while (iterations < maxIterations && Math.Abs(averageForce) > stopProcessingThreshold)
            {
                iterations++;

                //Repel
                for (int idx1 = 0; idx1 < m_nodesCount; idx1++)
                {
                    // Each unordered pair is visited once, and both nodes receive a push scaled by
                    // their own behaviour's repel law.
                    for (int idx2 = idx1 + 1; idx2 < m_nodesCount; idx2++)
                    {
                        double distance = m_nodes[idx1].GetDistance(m_nodes[idx2]);
                        m_nodes[idx1].AddRepellingForce(m_nodes[idx2], AllBehaviours, distance);
                        m_nodes[idx2].AddRepellingForce(m_nodes[idx1], AllBehaviours, distance);
                    }
                }

                //Attract
                foreach (var link in m_LinkList)
                {
                    // Both ends of a link pull toward each other, and the subnode kind selects the
                    // extra multiplier in AddAttractingForce.
                    double distance = link.ProvidingNode.GetDistance(link.ConsumingNode);
                    link.ProvidingNode.AddAttractingForce(link.ConsumingNode, AllBehaviours, distance, link.SubNode.Kind);
                    link.ConsumingNode.AddAttractingForce(link.ProvidingNode, AllBehaviours, distance, link.SubNode.Kind);
                }

                //Convert to position & Find forces
                var totals = calculateTotals();
                maxForce = totals.Item1;
                averageForce = totals.Item2;
                // Scales the step so the largest positive force component moves its node by
                // ForceToPosFactor units. Example: maxForce 50 with factor 5 gives 0.1. If no
                // component is positive, forces are applied unscaled.
                float adjustmentFactor =
                        maxForce == 0 ? 1 : (ForceToPosFactor / maxForce);
                for (int idx1 = 0; idx1 < m_nodesCount; idx1++)
                {
                    m_nodes[idx1].ConvertForceToPosition(adjustmentFactor);
                }
            }
            Console.WriteLine("Iterations:  " + iterations + " Threshold: " + stopProcessingThreshold);
            //NORMALIZE
            normalizePositions();

            //DO SPHERES
            foreach (var link in m_LinkList)
            {
                // Each link adds one projected point to its subnode, taken in the consumer's
                // direction on a sphere around the provider. A subnode shared by several links
                // collects several points.
                var consumer = link.ConsumingNode;
                // The default branch covers every kind except tube and agent-link, and uses the
                // smaller connector radius.
                switch (link.SubNode.Kind)
                {
                    //No Sphere    
                    case SUBNODE_TYPE.TUBE_SUBNODE:
                        break;
                    //Place on small sphere
                    default:
                        float distance = m_subNodeDistanceConn;
                        link.SubNode.CumulatePosOntoSphere(consumer.X, consumer.Y, consumer.Z, distance);
                        break;
                    //Place on large sphere
                    case SUBNODE_TYPE.AGENT_LINK_SUBNODE:
                        distance = m_subNodeDistance;
                        link.SubNode.CumulatePosOntoSphere(consumer.X, consumer.Y, consumer.Z, distance);
                        break;
                }
            }

            // Averages each non-tube subnode's collected points and reprojects the result onto its
            // sphere. A subnode with no links gets an index-based fallback point instead.
            foreach (var sn in m_subNodes)
            {
                if (sn.Kind != SUBNODE_TYPE.TUBE_SUBNODE)
                {
                    float radius = sn.Kind == SUBNODE_TYPE.AGENT_LINK_SUBNODE ? m_subNodeDistance : m_subNodeDistanceConn;
                    sn.SetPosFromCumulated(radius);
                }
            }


            //Push

            List<AgentNode2> multipart = m_agentNodesList.FindAll(n => n.SubNodes.Count > 1);
            // With Size 0.02 the repulsion at distance 8 is about 5000 * 2.7^-0.16, roughly 4265.
            // Only the direction matters, because each result is projected back onto the sphere.
            ForceExponential forces = new ForceExponential();
            forces.Size = 0.02f;
            float r = m_subNodeDistance;
            foreach (var an in multipart)
            {
                foreach (var sn in an.SubNodes)
                {
                    // Each subnode takes ten rounds in turn. Each round pushes it away from its
                    // siblings and then moves it halfway toward the average of its linked points.
                    for (int i = 0, n = 10; i < n; i++)
                    {
                        sn.RepelFromPeers(r, forces);
                        sn.SetPosFromCumulated(r, true);
                    }
                }
            }

            foreach (var cn in m_connNodesList)
            {
                // Tube connectors need at least two subnodes and are centred between the first
                // two. Other connectors need at least one, which is placed on the connector
                // itself.
                if (cn.Kind == NODE_TYPE.FLOWING_TUBE || cn.Kind == NODE_TYPE.RESERVED_TUBE)
                {
                    // Half the connector radius puts the two tube ends on a small sphere around
                    // the new midpoint.
                    cn.SetTubePosition(m_subNodeDistanceConn / 2);
                }
                else
                {
                    cn.SubNodes[0].MoveTo(cn.P);
                }
            }
        }

        /// <summary>
        /// Shifts and scales the node cloud into 0..100 per axis, using one set of bounds for all
        /// nodes; pinned nodes have their Z reset to 0 or 100 instead. The bounds are computed a
        /// second time only to log the result.
        /// </summary>
        private void normalizePositions()
        {
            NodePosition2 move, resize;
            getMoveToPos(out move, out resize);
            for (int i = 0; i < m_nodesCount; i++)
            {
                m_nodes[i].NormalizePosition(move, resize);
            }

            NodePosition2 move2, resize2;
            getMoveToPos(out move2, out resize2);

            Console.WriteLine(" Before normalizing, move: " + move + " resize: " + resize);
            Console.WriteLine(" After normalizing, move: " + move2 + " resize: " + resize2);

        }

        /// <summary>
        /// minX, minY and minZ collect the minimum coordinates and maxX, maxY and maxZ the maximum
        /// ones. Example: X in [20,70] gives move -20 and resize 100/50=2, mapping X onto
        /// 0..100. A flat axis is divided by 100 instead.
        /// </summary>
        private bool getMoveToPos(out NodePosition2 move, out NodePosition2 resize)
        {
            // These starting values are replaced by any coordinate within ±100000, so the first
            // node sets every bound.
            float minX = 100000, minY = 100000, minZ = 100000;
            float maxX = -100000, maxY = -100000, maxZ = -100000;
            for (var i = 0; i < m_nodesCount; i++)
            {
                var pos = m_nodes[i].P;
                if (pos.X < minX)
                {
                    minX = pos.X;
                }
                if (pos.Y < minY)
                {
                    minY = pos.Y;
                }
                if (pos.Z < minZ)
                {
                    minZ = pos.Z;
                }
                if (pos.X > maxX)
                {
                    maxX = pos.X;
                }
                if (pos.Y > maxY)
                {
                    maxY = pos.Y;
                }
                if (pos.Z > maxZ)
                {
                    maxZ = pos.Z;
                }
            }
            move = new NodePosition2(-minX, -minY, -minZ);
            resize = new NodePosition2(100.0f / ((maxX == minX) ? 100 : (maxX - minX)), 100.0f / ((maxY == minY) ? 100 : (maxY - minY)), 100.0f / ((maxZ == minZ) ? 100 : (maxZ - minZ)));
            return true;
        }

        /// <summary>
        /// Returns the largest positive force component and the mean absolute component over all
        /// nodes times three axes.
        /// </summary>
        private Tuple<float, float> calculateTotals()
        {
            float totalForce = 0;
            float maxForce = 0;
            for (var i = 0; i < m_nodesCount; i++)
            {
                totalForce += Math.Abs(m_nodes[i].ForceX) + Math.Abs(m_nodes[i].ForceY) + Math.Abs(m_nodes[i].ForceZ);
                if (m_nodes[i].ForceX > maxForce)
                {
                    maxForce = m_nodes[i].ForceX;
                }
                if (m_nodes[i].ForceY > maxForce)
                {
                    maxForce = m_nodes[i].ForceY;
                }
                if (m_nodes[i].ForceZ > maxForce)
                {
                    maxForce = m_nodes[i].ForceZ;
                }
            }
            // Dividing by three counts each axis separately. Run's loop guarantees at least one
            // node whenever this is called.
            return new Tuple<float, float>(maxForce, totalForce / (m_nodesCount * 3));
        }

        /// <summary>
        /// Returns the node's own position object, so the value follows later changes to the node.
        /// </summary>
        public NodePosition2 GetNodePosition(int nodeIndex)
        {
            return m_nodes[nodeIndex].P;
        }

        public NodePosition2 GetSubNodePosition(int subNodeIndex)
        {
            return m_subNodes[subNodeIndex].P;
        }


        public void SetAgentBehaviour(NodeBehaviour config)
        {
        }

        public void AddConnectorBehaviour(NodeBehaviour config)
        {
        }

        public void SetConnectorBehaviour(int typeIndex, NodeBehaviour config)
        {
        }

        /// <summary>
        /// Returns 1 for every index.
        /// </summary>
        public int GetNodeBehaviour(int nodeIndex)
        {
            return 1;
        }

    }
}
