/*
 * Records one consumer–provider link and the provider subnode it attaches to. The consumer is kept
 * only if it is an AgentNode2; otherwise the field is null.
 */
namespace SoaScape3D
{
    class ConsumingLink
    {
        public int LinkIndex = -1;
        public AgentNode2 ConsumingNode;
        public SolverNode2 ProvidingNode;
        public SubNode2 SubNode;

        public ConsumingLink(int linkIndex, SolverNode2 consumingNode, SolverNode2 providingNode, SubNode2 subNode)
        {
            LinkIndex = linkIndex;
            ConsumingNode = consumingNode as AgentNode2;
            ProvidingNode = providingNode;
            SubNode = subNode;
        }
    }
}
