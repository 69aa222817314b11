using System;
using BRIVANIX;
using SoaScape3D;
using Xunit;

public class SoaScape3DTests
{
    static double Distance(NodePosition2 a, NodePosition2 b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));

    static bool IsNumber(NodePosition2 p) => !float.IsNaN(p.X) && !float.IsNaN(p.Y) && !float.IsNaN(p.Z);

    [Fact]
    public void LinkedNodesEndNearerThanUnlinkedOnes()
    {
        var s = new Solver2(DISPLAY_MODE.SPHERES_GRAVITY, 10, 5);
        int consumer = s.AddAgentNode(0, 0, 0, true, false, NODE_TYPE.APPL);
        int provider = s.AddAgentNode(30, 10, 0, true, false, NODE_TYPE.APPL);
        int loner = s.AddAgentNode(10, 30, 0, true, false, NODE_TYPE.APPL);
        int queue = s.AddConnectorNode(20, 20, 0, (NODE_TYPE)ConnType.QUEUE);
        s.AddingNodesCompleted();
        int providerPort = s.AddSubNode(provider, SUBNODE_TYPE.AGENT_LINK_SUBNODE);
        s.AddSubNode(loner, SUBNODE_TYPE.AGENT_LINK_SUBNODE);
        int queuePort = s.AddSubNode(queue, SUBNODE_TYPE.CONNECTOR_LINK_SUBNODE);
        s.AddingSubNodesCompleted();
        s.AddLink(consumer, provider, providerPort);
        s.AddLink(consumer, queue, queuePort);
        s.Run();

        for (int i = 0; i < 4; i++) Assert.True(IsNumber(s.GetNodePosition(i)), "node " + i);
        for (int i = 0; i < 3; i++) Assert.True(IsNumber(s.GetSubNodePosition(i)), "subnode " + i);
        double linked = Distance(s.GetNodePosition(consumer), s.GetNodePosition(provider));
        Assert.True(linked < Distance(s.GetNodePosition(consumer), s.GetNodePosition(loner)));
        Assert.True(linked < Distance(s.GetNodePosition(provider), s.GetNodePosition(loner)));
        // The provider's port lies on its sphere (radius 10), the queue's port at the queue itself.
        Assert.Equal(10, Distance(s.GetSubNodePosition(providerPort), s.GetNodePosition(provider)), 3);
        Assert.Equal(0, Distance(s.GetSubNodePosition(queuePort), s.GetNodePosition(queue)), 3);
    }
}
