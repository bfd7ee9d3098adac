using LogicModule.ObjectModel.TypeSystem.Internal;

namespace LogicModule.ObjectModel.TypeSystem
{
    /// <summary>
    /// Represents a logic 'SmartBridgeConnection' value.
    /// </summary>
    public class SmartBridgeConnection : ValueObject<bool>
    {
        internal SmartBridgeConnection(BoolPortType portType) : base(portType)
        {
        }

    }
}
