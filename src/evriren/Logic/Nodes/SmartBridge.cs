/*
 * Connects to a bridge device over a WebSocket. It turns the JSON events the bridge pushes into
 * outputs of this node, passes them on to registered MeshDevice nodes, and sends scene commands
 * back. Each instance adds itself to a static list and publishes its index on ConnectionOutput at
 * startup, and MeshDevice nodes find it with GetSmartBridge and register through
 * ConnectMeshDevice. Startup calls Connect: on Unix it starts a local socat process for the TLS
 * leg and opens a plain socket to it, and elsewhere it opens a TLS socket checked against a CA
 * file beside the assembly. When the socket closes, Reconnect retries ten seconds later.
 */
namespace evriren.Logic.Nodes
{
    using LogicModule.Nodes.Helpers;
    using LogicModule.ObjectModel;
    using LogicModule.ObjectModel.TypeSystem;
    using LogicModule.ObjectModel.TypeSystem.Registration;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using SuperSocket.ClientEngine;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Security;
    using System.Reflection;
    using System.Security.Authentication;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading;
    using WebSocket4Net;
    using WebSocketState = WebSocket4Net.WebSocketState;

    /// <summary>
    /// Payload of a light zone event and also the element type of TransformerUpdated.lightZones;
    /// Newtonsoft.Json fills these fields by name from the event data.
    /// </summary>
    public class LightzoneUpdate
    {
        public int deviceId;
        public int outputId;
        public int outputState;
        public string name;
    }

    /// <summary>
    /// One entry of a lamp state event, handed to the matching Light node's Parse.
    /// </summary>
    public class SmartLampStateUpdate
    {
        public int deviceId;
        public bool isReachable;
        public LampFlags temporarilyOffMask;
        public int red;
        public int green;
        public int blue;
        public int white;
        public int intensity;
        public bool hasPower;
    }


    /// <summary>
    /// One hub entry of a transformers event; the list is kept to build GardenStructure.
    /// </summary>
    public class TransformerUpdated
    {
        public int deviceId;
        public string name;
        public bool isReachable;
        public LightzoneUpdate[] lightZones;
    }

    /// <summary>
    /// Links a lamp to a hub outlet: when GardenStructure is built, meshId is compared with the
    /// hub's deviceId and subId with the zone's outputId.
    /// </summary>
    public class LampGroup
    {
        public int meshId;
        public int subId;
    }

    public class SmartLampUpdated
    {
        public int deviceId;
        public string name;
        public bool isReachable;
        public LampGroup[] groups;
        public int red;
        public int green;
        public int blue;
        public int white;
        public int intensity;
        public LampFlags temporarilyOffMask;
    }

    /// <summary>
    /// One scene entry, shown on ScenesOutput as "number: name".
    /// </summary>
    public class SceneUpdated
    {
        public int sceneNumber;
        public string name;
    }

    /// <summary>
    /// Wraps a value so it serializes as an object with a single "value" field, e.g. {"value": 3}
    /// for scene 3.
    /// </summary>
    public class ValueData<T>
    {
        public T value;

        public ValueData(T value)
        {
            this.value = value;
        }
    }




    public class SmartBridge : LogicNodeBase
    {
        /// <summary>
        /// Static registry shared by all instances; an instance's index in it is its id, which
        /// other nodes receive through ConnectionOutput.
        /// </summary>
        private static IList<SmartBridge> smartbridges = new List<SmartBridge>();
        private int id;
        /// <summary>
        /// Searches the list in order and returns null when no bridge has the given id, e.g. before
        /// any bridge has been constructed.
        /// </summary>
        public static SmartBridge GetSmartBridge(int id) { foreach (SmartBridge bridge in smartbridges) { if (bridge.id == id) { return bridge; } }; return null; }

        private WebSocket webSocket;
        /// <summary>
        /// Devices registered through ConnectMeshDevice; each event goes to every entry whose
        /// MeshID matches.
        /// </summary>
        private List<MeshDevice> meshDevices;
        /// <summary>
        /// Last transformer and lamp lists received; GenerateGardenStructure writes nothing until
        /// both are set.
        /// </summary>
        private List<TransformerUpdated> trafos;
        private List<SmartLampUpdated> lamps;
        private INodeContext context;

        #region IO
        [Parameter(IsRequired = true)]
        public StringValueObject HostNameInput { get; private set; }

        [Parameter(IsRequired = true)]
        public StringValueObject TokenInput { get; private set; }

        [Input(IsRequired = false, IsInput = true)]
        public ByteValueObject ActivateSceneInput { get; private set; }

        [Input(IsRequired = false, IsInput = true)]
        public ByteValueObject DeactivateSceneInput { get; private set; }

        [Output]
        public IntValueObject ConnectionOutput { get; private set; }

        [Output]
        public BoolValueObject ConnectedOutput { get; private set; }

        [Output]
        public StringValueObject StatusOutput { get; private set; }

        [Output]
        public StringValueObject GardenStructure { get; private set; }

        [Output]
        public StringValueObject ScenesOutput { get; private set; }

        #endregion IO

        #region Constructor
        private readonly ITypeService typeService;
        private readonly ISchedulerService schedulerService;

        public SmartBridge(INodeContext context) : base(context)
        {
            context.ThrowIfNull(nameof(context));

            // Ids follow construction order: the first bridge gets 0, the second 1, and so on.
            smartbridges.Add(this);
            id = smartbridges.Count - 1;

            this.context = context;
            this.typeService = context.GetService<ITypeService>();
            this.schedulerService = context.GetService<ISchedulerService>();

            meshDevices = new List<MeshDevice>();

            HostNameInput = typeService.CreateString("STRING", "Hostname", "smartbridge.local");
            TokenInput = typeService.CreateString("STRING", "Token", null);

            ActivateSceneInput = typeService.CreateByte("BYTE", "ActivateScene", 0);
            // Each value set on a scene input sends a command at once; if the socket is not open,
            // Send drops it.
            ActivateSceneInput.ValueSet += (e, a) =>
            {
                if (!ActivateSceneInput.HasValue) return;
                Send("inlite.scene.activate", new ValueData<byte>(ActivateSceneInput.Value));
            };

            DeactivateSceneInput = typeService.CreateByte("BYTE", "DeactivateScene", 0);
            DeactivateSceneInput.ValueSet += (e, a) =>
            {
                if (!DeactivateSceneInput.HasValue) return;
                Send("inlite.scene.deactivate", new ValueData<byte>(DeactivateSceneInput.Value));
            };

            // MeshDevice registers the same type so that its ConnectionInput can take this output.
            IntPortTypeDefinition connectionType = new IntPortTypeDefinition();
            connectionType.BaseType = "BYTE";
            connectionType.Name = "SmartBridgeConnection";
            typeService.RegisterType(connectionType);

            ConnectionOutput = (IntValueObject)typeService.CreateValueObject("SmartBridgeConnection", "SmartBridgeConnection", null);
            ConnectedOutput = typeService.CreateBool("BOOL", "Connected", false);
            StatusOutput = typeService.CreateString("STRING", "Status", null);
            GardenStructure = typeService.CreateString("STRING", "GardenStructure", null);
            ScenesOutput = typeService.CreateString("STRING", "Scenes", null);
        }



        public override void Startup()
        {
            Connect();
            // Publishing the id lets connected MeshDevice nodes find this bridge; it is set after
            // Connect has been started.
            ConnectionOutput.Value = id;
        }

        public override void Execute()
        {
        }

        public override ValidationResult Validate(string language)
        {
            // Validation fails when the hostname is missing or when Uri.CheckHostName cannot
            // classify it; an IP address passes.
            if (!HostNameInput.HasValue || Uri.CheckHostName(HostNameInput.Value) == UriHostNameType.Unknown)
            {
                return new ValidationResult() { HasError = true, Message = Localize(language, "InvalidHostname")};
            }
            else
            {
                return base.Validate(language);
            }
        }
        #endregion Constructor

        
        private Process socatProcess;

        private int ConnectSocat(string url, int port, string caPath)
        {
            if (Uri.CheckHostName(url) == UriHostNameType.Unknown)
            {
                throw new ArgumentException("Invalid hostname: " + url);
            }

            // Random.Next excludes its upper bound, so the port is between 5000 and 5999.
            Int32 socat_port = new Random().Next(5000, 6000);

            StatusOutput.Value += "Connect socat: " + url + "\n";

            // Releases the handle of an earlier socat run before replacing it; stopping a running
            // one is left to Disconnect.
            socatProcess?.Dispose();
            socatProcess = new Process();
            socatProcess.StartInfo.FileName = "socat";
            socatProcess.StartInfo.Arguments = string.Format("-dd SSL:{0}:{1},cafile={2},commonname=smartbridge.local TCP-LISTEN:{3},bind=127.0.0.1,reuseaddr", url, port, caPath, socat_port);
            socatProcess.StartInfo.UseShellExecute = false;
            socatProcess.StartInfo.RedirectStandardOutput = true;
            socatProcess.StartInfo.RedirectStandardError = true;
            socatProcess.StartInfo.CreateNoWindow = true;
            socatProcess.StartInfo.StandardOutputEncoding = System.Text.Encoding.UTF8;
            socatProcess.EnableRaisingEvents = true;
            socatProcess.Exited += (sender, e) =>
            {
                StatusOutput.Value += "Socat exited" + "\n";
            };
            socatProcess.ErrorDataReceived += (sender, e) =>
            {
                if (!String.IsNullOrEmpty(e.Data))
                {
                    StatusOutput.Value += e.Data + "\n";
                }
            };
            socatProcess.OutputDataReceived += (sender, e) =>
            {
                if (!String.IsNullOrEmpty(e.Data))
                {
                    StatusOutput.Value += e.Data + "\n";
                }
            };
            socatProcess.Start();
            socatProcess.BeginOutputReadLine();
            socatProcess.BeginErrorReadLine();

            return socat_port;
        }

        /// <summary>
        /// Starts from a closed state and a cleared StatusOutput, so log lines from earlier
        /// attempts do not pile up.
        /// </summary>
        private void Connect()
        {
            Disconnect();

            StatusOutput.Value = "";
            // The root certificate is read from a file beside the executing assembly; on Unix only
            // its path is passed to socat.
            var caPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "inlite-ca.dll");
            StatusOutput.Value += caPath + "\n";

            //On Linux, we need socat for proper ssl sockets
            if (System.Environment.OSVersion.Platform == PlatformID.Unix)
            {
                int port;
                try
                {
                    port = ConnectSocat(HostNameInput.Value, 5000, caPath);
                }
                catch (Exception exception)
                {
                    StatusOutput.Value += "Socat exception: \n" + exception.Message;
                    // A failure to start socat is retried through Reconnect, the same way as a
                    // closed socket.
                    Reconnect();
                    return;
                }
                // Waits one second before connecting to the local port that socat was told to
                // listen on.
                Thread.Sleep(1000);
                ConnectWebsocket("localhost", port, false, null);
            }
            else
            {
                ConnectWebsocket(HostNameInput.Value, 5000, true, caPath);
            }
        }


        /// <summary>
        /// Closes the socket if it is not already closed, kills a running socat and waits for it to
        /// end, then sets ConnectedOutput to false. Errors while killing socat are logged, not
        /// thrown.
        /// </summary>
        private void Disconnect()
        {
            if (webSocket != null && webSocket.State != WebSocketState.Closed)
            {
                webSocket.Close();
            }
            try
            {
                if (socatProcess != null && !socatProcess.HasExited)
                {
                    socatProcess.Kill();
                    socatProcess.WaitForExit();
                }
            }
            catch (Exception e)
            {
                StatusOutput.Value += "Disconnect: " + e.Message + "\n";
            }
            ConnectedOutput.Value = false;
        }

        private void Reconnect()
        {
            Disconnect();
            // Retries ten seconds later on the scheduler; each retry runs the full Connect,
            // including a new socat on Unix.
            schedulerService.InvokeIn(new TimeSpan(0, 0, 0, 10), () => { Connect(); });
        }

        /// <summary>
        /// With tls false, the socket connects unencrypted to the given local port, because socat
        /// carries the TLS leg. The token goes in an Authentication header either way.
        /// </summary>
        private void ConnectWebsocket(string url, int port, bool tls, string caPath)
        {
            if (!tls)
            {
                webSocket = new WebSocket(String.Format("ws://localhost:{0}", port), "", null, new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("Authentication", "gira:" + TokenInput.Value) });
            }
            else
            {
                X509Certificate2 trustedRootCertificate;
                try
                {
                    trustedRootCertificate = new X509Certificate2(caPath);
                }
                catch (Exception exception)
                {
                    StatusOutput.Value += "Certificate loading exception: \n" + exception.Message + "\n";
                    // Without the CA certificate, no socket is created and no handlers are
                    // attached, so no retry follows from this path.
                    return;
                }

                // ServicePointManager's callback applies to the whole process; it is cleared while
                // the socket is built and then replaced by the check below, which compares against
                // this bridge's CA.
                ServicePointManager.ServerCertificateValidationCallback = null;

                webSocket = new WebSocket(String.Format("wss://{0}:{1}", HostNameInput.Value, port), "", null, new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("Authentication", "gira:" + TokenInput.Value) }, "", "", WebSocketVersion.None, null, SslProtocols.Tls12 | SslProtocols.Tls13);

                ServicePointManager.ServerCertificateValidationCallback = delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) {
                    //Remove hostname and name checking, this should be handled by the caller depending on application
                    sslPolicyErrors &= ~SslPolicyErrors.RemoteCertificateNameMismatch;
                    sslPolicyErrors &= ~SslPolicyErrors.RemoteCertificateChainErrors;

                    if (sslPolicyErrors != SslPolicyErrors.None)
                    {
                        //We ignore unstrusted roots and check for the correct certificate ourselves
                        return false;
                    }
                    // Chain statuses may only be UntrustedRoot or NoError; any other flag, such as
                    // one for an expired certificate, rejects the certificate.
                    if (chain != null && chain.ChainStatus != null)
                    {
                        foreach (var element in chain.ChainStatus)
                        {
                            if (element.Status != X509ChainStatusFlags.UntrustedRoot && element.Status != X509ChainStatusFlags.NoError)
                            {
                                return false;
                            }
                        }
                    }

                    // The last chain element is the root, and it must have the same thumbprint as
                    // the CA file, so only chains ending in that root are accepted.
                    if (chain.ChainElements[chain.ChainElements.Count - 1].Certificate.Thumbprint != trustedRootCertificate.Thumbprint)
                    {
                        return false;
                    }

                    return true;
                };

            }

            webSocket.Opened += delegate (object sender, EventArgs e)
            {
                ConnectedOutput.Value = true;
                StatusOutput.Value += "Connected" + "\n";
            };

            // A message must be a JSON object with a string "event" and an array or object "data".
            // Anything else is dropped silently, including text that does not parse and an
            // exception in a handler.
            webSocket.MessageReceived += (sender, e) =>
            {
                try
                {
                    var messageJSON = JObject.Parse(e.Message);

                    var eventType = messageJSON.GetValue("event");
                    if (eventType.IsNull() || eventType.Type != JTokenType.String) return;

                    var data = messageJSON.GetValue("data");
                    if (data.IsNull() || (data.Type != JTokenType.Array && data.Type != JTokenType.Object)) return;

                    ParseEvent(eventType.ToString(), data);

                }
                catch (Exception)
                {
                    return;
                }
            };

            // Every close, whether it comes from the bridge or from Disconnect, schedules a
            // reconnect.
            webSocket.Closed += (sender, e) =>
            {
                System.Console.WriteLine("Closed");
                Reconnect();
            };

            webSocket.Error += (sender, e) =>
            {
                StatusOutput.Value += "Websocket exception: \n " + e.Exception.ToString();
            };

            webSocket.Open();

        }

        /// <summary>
        /// Builds {"event": eid, "data": data}, with data serialized by JToken.FromObject, and
        /// sends it as indented JSON.
        /// </summary>
        public void Send(string eid, object data)
        {
            JObject send_data = new JObject();

            send_data.Add("event", eid);
            send_data.Add("data", JToken.FromObject(data));

            Send(JsonConvert.SerializeObject(send_data, Newtonsoft.Json.Formatting.Indented));
        }

        public void Send(string message)
        {
            // Messages sent while the socket is missing or not open are dropped, not queued.
            if (webSocket == null || webSocket.State != WebSocketState.Open) return;
            webSocket.Send(message);
        }

        /// <summary>
        /// Adds without checking for duplicates; MeshDevice.Connect skips the call when the bridge
        /// has not changed.
        /// </summary>
        public void ConnectMeshDevice(MeshDevice meshDevice)
        {
            if (meshDevice == null) { return; }
                      
            this.meshDevices.Add(meshDevice);
        }

        /// <summary>
        /// Returns the first registered device with the given MeshID, or null if there is none.
        /// </summary>
        public MeshDevice GetDevice(int meshId)
        {
            foreach (MeshDevice meshDevice in meshDevices)
            {
                if (meshDevice.MeshID == meshId)
                {
                    return meshDevice;
                }
            }

            return null;
        }

        /// <summary>
        /// Picks a handler by event name; two scene event names share one handler, and unknown
        /// names are ignored.
        /// </summary>
        void ParseEvent(string eventType, JToken data)
        {
            switch (eventType)
            {
                case "inlite.transformers.updated":
                    ParseTransformersUpdated(data);
                    break;

                case "inlite.smartLamps.updated":
                    ParseSmartLampsUpdated(data);
                    break;

                case "inlite.scenes.updated":
                case "internal.scenes.updated":
                    ParseScenesUpdated(data);
                    break;

                case "inlite.lightZone.updated":
                    ParseLightZoneUpdated(data);
                    break;

                case "inlite.smartLamps.state.updated":
                    ParseSmartLampsStateUpdated(data);
                    break;

                default:
                    break;
            }
        }



        /// <summary>
        /// Expects an array. Each entry goes to every registered Hub whose MeshID equals its
        /// deviceId, and then the list replaces the cached one.
        /// </summary>
        void ParseTransformersUpdated(JToken data)
        {
            var updates = data.ToObject<List<TransformerUpdated>>();

            foreach (TransformerUpdated update in updates)
            {
                foreach (MeshDevice meshDevice in meshDevices)
                {
                    if (meshDevice.MeshID == update.deviceId && meshDevice is Hub)
                    {
                        (meshDevice as Hub).Update(update);
                    }
                }
            }
            trafos = updates;
            GenerateGardenStructure();

        }

        /// <summary>
        /// Same pattern as the transformers handler, for Light nodes and the lamp cache.
        /// </summary>
        void ParseSmartLampsUpdated(JToken data)
        {
            var updates = data.ToObject<List<SmartLampUpdated>>();

            foreach (SmartLampUpdated update in updates)
            {
                foreach (MeshDevice meshDevice in meshDevices)
                {
                    if (meshDevice.MeshID == update.deviceId && meshDevice is Light)
                    {
                        (meshDevice as Light).Update(update);
                    }
                }
            }

            lamps = updates;
            GenerateGardenStructure();
        }

        /// <summary>
        /// Rebuilds ScenesOutput from scratch, e.g. scenes 1 "Evening" and 2 "Off" give "1:
        /// Evening\n2: Off\n".
        /// </summary>
        void ParseScenesUpdated(JToken data)
        {
            var scenes = data.ToObject<List<SceneUpdated>>();
            string output = "";
            foreach (SceneUpdated scene in scenes)
            {
                output += scene.sceneNumber + ": " + scene.name + "\n";
            }
            ScenesOutput.Value = output;
        }


        /// <summary>
        /// Unlike the other handlers, this one expects a single object, not an array.
        /// </summary>
        void ParseLightZoneUpdated(JToken data)
        {
            var update = data.ToObject<LightzoneUpdate>();

            foreach (MeshDevice meshDevice in meshDevices)
            {
                if (meshDevice.MeshID == update.deviceId && meshDevice is Hub)
                {
                    (meshDevice as Hub).ParseLightZoneUpdated(update);
                }
            }
        }

        /// <summary>
        /// State updates go only to matching Light nodes; they change neither the cached lamp list
        /// nor GardenStructure.
        /// </summary>
        void ParseSmartLampsStateUpdated(JToken data)
        {
            var updates = data.ToObject<List<SmartLampStateUpdate>>();

            foreach (SmartLampStateUpdate update in updates)
            {
                foreach (MeshDevice meshDevice in meshDevices)
                {
                    if (meshDevice.MeshID == update.deviceId && meshDevice is Light)
                    {
                        (meshDevice as Light).Parse(update);
                    }
                }
            }
        }

        /// <summary>
        /// Prints each hub, then its outlets, then the lamps whose groups point to that hub and
        /// outlet, as lines indented with tabs.
        /// </summary>
        void GenerateGardenStructure()
        {
            string output = "";
            if (trafos == null || lamps == null) { return; }

            foreach (TransformerUpdated trafo in trafos)
            {
                output += "Hub " + trafo.deviceId + ": " + trafo.name + "\n";
                foreach (LightzoneUpdate lightZone in trafo.lightZones)
                {
                    string name = "";
                    // The first character of the zone name is dropped, and names of one character
                    // or empty become "", e.g. "xPond" prints "Pond".
                    if (lightZone.name.Length > 1)
                    {
                        name = lightZone.name.Substring(1);
                    }
                    // Outlets are numbered from 1 in the text, so outputId 0 prints "Outlet 1".
                    output += "\tOutlet " + (lightZone.outputId + 1) + ": " + name + "\n";
                    foreach (SmartLampUpdated lamp in lamps)
                    {
                        foreach (LampGroup group in lamp.groups)
                        {
                            if (trafo.deviceId == group.meshId && lightZone.outputId == group.subId)
                            {

                                output += "\t\tLamp " + lamp.deviceId + ": " + lamp.name + "\n";
                                // Stops after the first matching group, so a lamp is listed once
                                // per outlet even if several of its groups match.
                                break;
                            }
                        }
                    }
                }
            }

            GardenStructure.Value = output;

        }
    }
}
