using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using evriren.Logic.Nodes;
using LogicModule.ObjectModel;
using Xunit;

namespace evriren.Tests
{
    /// <summary>
    /// Starts the stand-in bridge (stubs/SmartBridge) on port 5000 with token "secret" once for the
    /// tests of the bridge collection.
    /// </summary>
    public sealed class StandInBridge : IDisposable
    {
        private readonly Process process;

        public StandInBridge()
        {
            var root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "SmartBridge")))
            {
                root = Path.GetDirectoryName(root);
            }
            process = Process.Start(new ProcessStartInfo("dotnet", "run --project stubs/SmartBridge -- --token secret") { WorkingDirectory = root });
            Assert.True(Poll(() => { using var client = new TcpClient(); return client.ConnectAsync("localhost", 5000).Wait(1000); }, 180), "the stand-in bridge did not start");
        }

        public void Dispose()
        {
            process.Kill(true);
        }

        /// <summary>
        /// Polls the condition every 100 ms until it holds or the seconds have passed.
        /// </summary>
        public static bool Poll(Func<bool> condition, int seconds = 20)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    if (condition()) return true;
                }
                catch (Exception)
                {
                }
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// Starts a bridge node on localhost with the devices wired to its ConnectionOutput, as the
        /// example host wires them.
        /// </summary>
        public static SmartBridge Connect(INodeContext context, string token, params MeshDevice[] devices)
        {
            var bridge = new SmartBridge(context);
            bridge.HostNameInput.Value = "localhost";
            bridge.TokenInput.Value = token;
            foreach (var device in devices)
            {
                bridge.ConnectionOutput.ValueSet += (sender, e) => device.ConnectionInput.Value = bridge.ConnectionOutput.Value;
            }
            bridge.Startup();
            return bridge;
        }
    }

    [CollectionDefinition("bridge")]
    public class BridgeCollection : ICollectionFixture<StandInBridge>
    {
    }
}
