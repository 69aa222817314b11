/*
 * Common state for graph nodes: accumulated force components, a mutable position, Z pinning flags
 * and the list of subnodes. Each iteration Run adds repelling and attracting contributions, then
 * ConvertForceToPosition applies and clears them, so forces never carry over between iterations.
 */
using System;
using System.Collections.Generic;
using BRIVANIX;

namespace SoaScape3D
{
    public abstract class SolverNode2
    {

        public NODE_TYPE Kind { get; protected set; } = NODE_TYPE.UNRESOLVED;
        public float ForceX = 0;
        public float ForceY = 0;
        public float ForceZ = 0;

        public float ForceSize = 0;

        public NodePosition2 P { get; protected set; } = new NodePosition2();
        public float X => P.X;
        public float Y => P.Y;
        public float Z => P.Z;

        /// <summary>
        /// KeepDown wins over KeepUp when both are set: Z is forced to 0 rather than 100 in both
        /// ConvertForceToPosition and NormalizePosition.
        /// </summary>
        public bool KeepUp;
        public bool KeepDown;

        public virtual bool IsConnector { get; set; }
        public virtual bool IsAgent { get; set; }
        public virtual bool IsConsumer { get; set; }
        public virtual bool IsProvider { get; set; }

        public List<SubNode2> SubNodes { get; protected set; } = new List<SubNode2>();
        public int NodeIndex { get; protected set; } = -1;
        /// <summary>
        /// Indexes the solver's behaviour array; the base value 0 is the agent entry.
        /// </summary>
        public virtual int BehaviourIndex { get; protected set; }

        protected SolverNode2() { }

        public void AddSubNode(SubNode2 subNode)
        {
            SubNodes.Add(subNode);
        }

        public double GetDistance(SolverNode2 on)
        {
            return Math.Sqrt((P.X - on.P.X) * (P.X - on.P.X) + (P.Y - on.P.Y) *
                (P.Y - on.P.Y) + (P.Z - on.P.Z) * (P.Z - on.P.Z));
        }

        /// <summary>
        /// Pushes this node away from on. The vector is the offset times Repel(distance), so its
        /// length is Repel(d)*d. Example: the agent default (exponential, Size 0.2) at d=10 gives
        /// about 686 per unit of offset.
        /// </summary>
        public void AddRepellingForce(SolverNode2 on, NodeBehaviour[] allBehaviours, double distance)
        {

            float force = allBehaviours[BehaviourIndex].RepelForce.Repel(distance);
            ForceX += force * (P.X - on.P.X);
            ForceY += force * (P.Y - on.P.Y);
            ForceZ += force * (P.Z - on.P.Z);
        }

        public void AddAttractingForce(SolverNode2 on, NodeBehaviour[] allBehaviours, double distance, SUBNODE_TYPE subnodeType)
        {

            // Uses this node's behaviour, so the two ends of a link may pull with different
            // strengths.
            float force = allBehaviours[BehaviourIndex].AttractForce.Attract(distance);

            // Connector links are strengthened 20x when this node is a reserved tube and 8x
            // otherwise; agent links and other kinds stay unscaled. Example: the connector default
            // (linear, Size 5) at d=10 gives 50, times 8 = 400.
            if (subnodeType != SUBNODE_TYPE.AGENT_LINK_SUBNODE)
            {
                if (subnodeType == SUBNODE_TYPE.CONNECTOR_LINK_SUBNODE)
                {
                    force *= Kind == NODE_TYPE.RESERVED_TUBE ? 20 : 8;
                }
            }

            ForceX += force * (on.P.X - P.X);
            ForceY += force * (on.P.Y - P.Y);
            ForceZ += force * (on.P.Z - P.Z);
        }

        public void ConvertForceToPosition(float adjustmentFactor)
        {
            P.X += (ForceX * adjustmentFactor);
            P.Y += (ForceY * adjustmentFactor);
            if (KeepDown)
            {
                P.Z = 0;
            }
            else if (KeepUp)
            {
                P.Z = 100;
            }
            else
            {
                P.Z += (ForceZ * adjustmentFactor);
            }
            // Cleared so the next iteration sums only fresh contributions.
            ForceX = ForceY = ForceZ = 0;

        }

        /// <summary>
        /// Shifts before scaling, matching getMoveToPos, where move is the negative minimum.
        /// </summary>
        public void NormalizePosition(NodePosition2 move, NodePosition2 resize)
        {
            P.X += move.X;
            P.Y += move.Y;
            P.X *= resize.X;
            P.Y *= resize.Y;
            if (KeepDown)
            {
                P.Z = 0;
            }
            else if (KeepUp)
            {
                P.Z = 100;
            }
            else
            {
                P.Z += move.Z;
                P.Z *= resize.Z;
            }
        }
    }
}
