/*
 * Connector node that starts as a provider and uses behaviour entry 1, the connector defaults.
 * After layout the solver calls SetTubePosition for tube connectors. It moves the connector to the
 * midpoint of its first two subnodes, then projects each of those onto a sphere of the given
 * radius around that midpoint, and logs the positions. The midpoint must be set first because the
 * projection is measured from the connector's current position.
 */
using System;
using BRIVANIX;

namespace SoaScape3D
{
    class ConnectorNode2 : SolverNode2
    {
        public override bool IsProvider { get; set; } = true;
        public override bool IsConnector { get; set; } = true;
        public override bool IsConsumer { get; set; }
        public override bool IsAgent { get; set; }
        public override int BehaviourIndex { get; protected set; } = 1;

        public ConnectorNode2(int nodeIndex, float x, float y, float z, NODE_TYPE kind)
        {
            P.X = x; P.Y = y; P.Z = z;
            this.NodeIndex = nodeIndex;
            this.Kind = kind;
        }

        internal void SetTubePosition(float radius)
        {
            Console.WriteLine("Before " + P.X + " " + P.Y + " " + P.Z);
            P.X = (SubNodes[0].X + SubNodes[1].X) / 2;
            P.Y = (SubNodes[0].Y + SubNodes[1].Y) / 2;
            P.Z = (SubNodes[0].Z + SubNodes[1].Z) / 2;
            SubNodes[0].MoveToSphere(radius);
            SubNodes[1].MoveToSphere(radius);
            Console.WriteLine("Subnode0 " + SubNodes[0].X + " " + SubNodes[0].Y + " " + SubNodes[0].Z);
            Console.WriteLine("Subnode1 " + SubNodes[1].X + " " + SubNodes[1].Y + " " + SubNodes[1].Z);
            Console.WriteLine("After " + P.X + " " + P.Y + " " + P.Z);
        }
    }
}
