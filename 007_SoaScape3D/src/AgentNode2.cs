/*
 * Graph node for an agent. BehaviourIndex stays 0, which selects the agent entry of the solver's
 * behaviour array, and the consumer and provider flags start false until links set them.
 */
using BRIVANIX;

namespace SoaScape3D
{
    public class AgentNode2 : SolverNode2
    {
        public override bool IsAgent { get; set; } = true;
        public override bool IsConsumer { get; set; }
        public override bool IsProvider { get; set; }
        public override bool IsConnector { get; set; }
        public override int BehaviourIndex { get; protected set; }

        public AgentNode2(int nodeIndex, float x, float y, float z, NODE_TYPE kind)
        {
            P.X = x; P.Y = y; P.Z = z;
            this.Kind = kind;
            this.NodeIndex = nodeIndex;
        }

    }
}
