using evriren.Logic.Nodes;
using LogicModule.ObjectModel;
using Xunit;
using static evriren.Tests.StandInBridge;

namespace evriren.Tests
{
    [Collection("bridge")]
    public class BridgeTests
    {
        private readonly NodeContext context = new NodeContext();

        [Fact]
        public void ConnectsWithTheRightTokenAndRetriesAfterARefusal()
        {
            var bridge = Connect(context, "secret");
            Assert.True(Poll(() => bridge.ConnectedOutput.Value));
            Assert.Same(bridge, SmartBridge.GetSmartBridge(bridge.ConnectionOutput.Value));

            var refused = Connect(context, "wrong");
            Assert.True(Poll(() => refused.StatusOutput.Value.Contains("Websocket exception")));
            Assert.Contains("401", refused.StatusOutput.Value);
            Assert.False(refused.ConnectedOutput.Value);
            Assert.True(Poll(() => !refused.StatusOutput.Value.Contains("Websocket exception")), "no retry");
        }

        [Fact]
        public void ListsTheScenesAndTheGardenStructure()
        {
            var bridge = Connect(context, "secret");
            Assert.True(Poll(() => bridge.ScenesOutput.Value == "1: Evening\n2: Night\n"));
            Assert.True(Poll(() => bridge.GardenStructure.HasValue));
            Assert.Equal(
                "Hub 1: Terrace hub\n\tOutlet 1: Terrace\n\t\tLamp 11: Terrace spot\n\tOutlet 2: Pond\n\t\tLamp 12: Pond light\n\tOutlet 3: Path\n" +
                "Hub 2: Orchard hub\n\tOutlet 1: Orchard\n\t\tLamp 21: Orchard spot\n\tOutlet 2: Hedge\n\tOutlet 3: Gate\n\t\tLamp 22: Gate lamp\n",
                bridge.GardenStructure.Value);
        }
    }
}
