/*
 * Base for logic nodes that stand for one device in a mesh network and get their updates through a
 * SmartBridge node. The Mesh ID parameter chooses the device. The connection input carries the
 * number that a bridge node publishes. Setting that input looks the bridge up in its static
 * registry and adds this node to its device list. After that, the bridge passes each event whose
 * deviceId equals MeshID to the matching subclass.
 */
namespace evriren.Logic.Nodes
{
    using LogicModule.Nodes.Helpers;
    using LogicModule.ObjectModel;
    using LogicModule.ObjectModel.TypeSystem;
    using LogicModule.ObjectModel.TypeSystem.Registration;

    public abstract class MeshDevice : LogicNodeBase
    {
        protected SmartBridge smartBridge;
        protected readonly ITypeService typeService;

        [Parameter(DisplayOrder = 2, InitOrder = 1, IsDefaultShown = false)]
        public IntValueObject MeshIdInput { get; private set; }

        /// <summary>
        /// Stays 0 until the Mesh ID parameter gets a value; the bridge compares it with the
        /// deviceId of each event.
        /// </summary>
        public int MeshID { get; private set; }

        [Input(IsRequired = true)]
        public IntValueObject ConnectionInput { get; private set; }

        [Output]
        public BoolValueObject IsReachableOutput { get; protected set; }

        public MeshDevice(INodeContext context)
        {
            context.ThrowIfNull(nameof(context));
            this.typeService = context.GetService<ITypeService>();

            MeshIdInput = typeService.CreateInt("INTEGER", "Mesh ID", null, null);
            MeshIdInput.MinValue = 0;
            MeshIdInput.MaxValue = 65535;
            MeshIdInput.ValueSet += (e, a) =>
            {
                if (MeshIdInput.HasValue)
                {
                    MeshID = MeshIdInput.Value;
                }
            };

            // Registers the same type name and base type that SmartBridge uses for its
            // ConnectionOutput, so the two ports carry matching values.
            IntPortTypeDefinition connectionType = new IntPortTypeDefinition();
            connectionType.BaseType = "BYTE";
            connectionType.Name = "SmartBridgeConnection";
            typeService.RegisterType(connectionType);

            ConnectionInput = (IntValueObject)typeService.CreateValueObject("SmartBridgeConnection", "SmartBridgeConnection", null);
            ConnectionInput.ValueSet += (e, a) =>
            {
                if (ConnectionInput.HasValue)
                {
                    Connect(ConnectionInput.Value);
                }
            };

            IsReachableOutput = typeService.CreateBool("BOOL", "Is Reachable", false);
        }

        protected void Connect(int id)
        {
            SmartBridge newSmartBridge = SmartBridge.GetSmartBridge(id);
            // Setting the same connection number again returns here, so the device is not added to
            // that bridge's list a second time.
            if (newSmartBridge == smartBridge) { return; }

            this.smartBridge = newSmartBridge;
            if (!smartBridge.IsNull())
            {
                smartBridge.ConnectMeshDevice(this);
            }
        }
    }
}
