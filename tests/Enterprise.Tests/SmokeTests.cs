using SoaScape3D;
using BRIVANIX;
using Xunit;

public class SmokeTests
{
    [Fact]
    public void Solver2Runs()
    {
        var s = new Solver2(DISPLAY_MODE.SPHERES_GRAVITY, 10, 5);
        s.AddAgentNode(1, 2, 3, false, false, NODE_TYPE.APPL);
        s.AddAgentNode(4, 5, 6, false, false, NODE_TYPE.APPL);
        s.AddingNodesCompleted();
        s.AddSubNode(1, SUBNODE_TYPE.SERVICE);
        s.AddingSubNodesCompleted();
        s.AddLink(0, 1, 0);
        s.Run();
        Assert.NotNull(s.GetNodePosition(0));
    }
}
