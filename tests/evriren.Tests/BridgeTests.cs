using evriren.Logic.Nodes;
using LogicModule.ObjectModel;
using Xunit;
using static evriren.Tests.StandInBridge;

namespace evriren.Tests
{
    /// <summary>
    /// Tests in one xUnit collection share the fixture and do not run in parallel with each other.
    /// </summary>
    [Collection("bridge")]
    public class BridgeTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh NodeContext.
        /// </summary>
        private readonly NodeContext context = new NodeContext();

        [Fact]
        public void ConnectsWithTheRightTokenAndRetriesAfterARefusal()
        {
            var bridge = Connect(context, "secret");
            Assert.True(Poll(() => bridge.ConnectedOutput.Value));
            // The value on ConnectionOutput must map back to this same bridge node.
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
            // Each scene is listed as "number: name" with a trailing newline.
            Assert.True(Poll(() => bridge.ScenesOutput.Value == "1: Evening\n2: Night\n"));
            Assert.True(Poll(() => bridge.GardenStructure.HasValue));
            // Hubs come first, outlets are indented by one tab and lamps by two. Outlets without
            // lamps, such as Path and Hedge, are still listed.
            Assert.Equal(
                "Hub 1: Terrace hub\n\tOutlet 1: Terrace\n\t\tLamp 11: Terrace spot\n\tOutlet 2: Pond\n\t\tLamp 12: Pond light\n\tOutlet 3: Path\n" +
                "Hub 2: Orchard hub\n\tOutlet 1: Orchard\n\t\tLamp 21: Orchard spot\n\tOutlet 2: Hedge\n\tOutlet 3: Gate\n\t\tLamp 22: Gate lamp\n",
                bridge.GardenStructure.Value);
        }

        private Light Lamp(int lampId)
        {
            var light = new Light(context);
            // The mesh id is set before Connect, so the lamp already knows which device it is when
            // the bridge's connection arrives.
            light.MeshIdInput.Value = lampId;
            return light;
        }

        private Hub Hub(int hubId)
        {
            var hub = new Hub(context);
            hub.MeshIdInput.Value = hubId;
            return hub;
        }

        [Fact]
        public void LinkedLightShowsItsLampAndAnUnknownBridgeIdLeavesADeviceUnlinked()
        {
            var light = Lamp(12);
            var unlinked = Lamp(12);
            // 999 names no bridge, and this light is not passed to Connect, so it never receives a
            // real connection.
            unlinked.ConnectionInput.Value = 999;
            Connect(context, "secret", light);

            Assert.True(Poll(() => light.IsReachableOutput.Value && light.IOutput.HasValue));
            Assert.True(light.OnOutput.Value);
            Assert.Equal(80, light.IOutput.Value);
            Assert.Equal(100, light.BOutput.Value);
            Assert.Equal(20, light.WOutput.Value);

            // A command on an unlinked light must leave its outputs unset and the light
            // unreachable.
            unlinked.On.Value = true;
            Assert.False(unlinked.IOutput.HasValue);
            Assert.False(unlinked.IsReachableOutput.Value);
        }

        [Fact]
        public void LightCommandsReachTheBridgeAndItsStatusFollowsAfterTheHold()
        {
            var light = Lamp(11);
            var watcher = Lamp(11);
            Connect(context, "secret", light, watcher);
            Assert.True(Poll(() => light.IOutput.Value == 100 && light.OnOutput.Value));

            light.I.Value = 50;
            light.R.Value = 10;
            light.On.Value = false;
            // The watcher shows the bridge's reported state at once. The sending light still shows
            // its old intensity of 100, and only takes the reported state after its hold time.
            Assert.True(Poll(() => watcher.IOutput.Value == 50 && watcher.ROutput.Value == 10 && !watcher.OnOutput.Value));
            Assert.Equal(100, light.IOutput.Value);
            Assert.True(Poll(() => light.IOutput.Value == 50 && light.ROutput.Value == 10 && !light.OnOutput.Value));
        }

        [Fact]
        public void HubOutletFollowsItsCommandAfterTheHold()
        {
            var hub = Hub(1);
            var watcher = Hub(1);
            Connect(context, "secret", hub, watcher);
            Assert.True(Poll(() => hub.IsReachableOutput.Value && hub.Outputs[1].HasValue && !hub.Outputs[1].Value));

            hub.Inputs[1].Value = true;
            Assert.True(Poll(() => watcher.Outputs[1].Value));
            // Right after the command, the sending hub still shows the old outlet state while the
            // watcher already shows the new one.
            Assert.False(hub.Outputs[1].Value);
            Assert.True(Poll(() => hub.Outputs[1].Value));

            hub.Inputs[1].Value = false;
            Assert.True(Poll(() => !hub.Outputs[1].Value));
        }

        [Fact]
        public void LightGroupCommandsReachEveryLampOfTheHubOnlyWithAnOutletChosen()
        {
            var group = new LightGroup(context);
            group.MeshIdInput.Value = 2;
            var unchosen = new LightGroup(context);
            unchosen.MeshIdInput.Value = 2;
            var watcher = Lamp(22);
            Connect(context, "secret", group, unchosen, watcher);
            Assert.True(Poll(() => watcher.IOutput.Value == 50 && watcher.ROutput.Value == 100));

            // This group has no outlet chosen, so its intensity of 10 must not reach lamp 22. The
            // chosen group's red of 40 does reach it, while its intensity stays at 50.
            unchosen.I.Value = 10;
            group.LZInput.Value = "All outlets";
            group.R.Value = 40;
            Assert.True(Poll(() => watcher.ROutput.Value == 40));
            Assert.Equal(50, watcher.IOutput.Value);
        }

        [Fact]
        public void ScenesSetAndClearTheirOutlets()
        {
            var hub = Hub(2);
            var bridge = Connect(context, "secret", hub);
            Assert.True(Poll(() => hub.Outputs[0].HasValue && !hub.Outputs[0].Value && !hub.Outputs[2].Value));

            bridge.ActivateSceneInput.Value = 1;
            Assert.True(Poll(() => hub.Outputs[0].Value && hub.Outputs[2].Value));
            Assert.False(hub.Outputs[1].Value);

            bridge.DeactivateSceneInput.Value = 1;
            Assert.True(Poll(() => !hub.Outputs[0].Value && !hub.Outputs[2].Value));
        }
    }
}
