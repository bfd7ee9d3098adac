// Example host: does the logic engine's part for one bridge node and one node of each mesh device.
// Usage: example HOSTNAME TOKEN, then lines node.port=value on standard input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using evriren.Logic.Nodes;
using LogicModule.ObjectModel;

// Builds one SmartBridge node and one Light, Hub and LightGroup on a shared NodeContext, gives the
// bridge its host name and token from the arguments, and validates every node before anything
// starts. It then finds each node's ports by reflection. Output ports get a handler that prints
// every value set on them. Parameter and input ports are stored under a "node.Port" key so that
// standard input can set them. Each MeshDevice copies the bridge's ConnectionOutput whenever it is
// set, and this wiring is added before any Startup, so a value set during startup already reaches
// the devices.
if (args.Length != 2)
{
    Console.WriteLine("usage: example HOSTNAME TOKEN");
    return 1;
}

var context = new NodeContext();
var bridge = new SmartBridge(context);
var nodes = new Dictionary<string, LogicNodeBase>
{
    ["bridge"] = bridge,
    ["lamp"] = new Light(context),
    ["hub"] = new Hub(context),
    ["group"] = new LightGroup(context),
};
bridge.HostNameInput.Value = args[0];
bridge.TokenInput.Value = args[1];

var ports = new Dictionary<string, object>();
foreach (var (nodeName, node) in nodes)
{
    var result = node.Validate("en");
    if (result.HasError)
    {
        Console.WriteLine($"{nodeName}: {result.Message}");
        return 1;
    }
    // A property may hold one port or an IList of ports, such as a hub's list of outlet inputs,
    // and each element becomes its own key; null entries are skipped.
    foreach (var property in node.GetType().GetProperties().Where(property => property.IsDefined(typeof(ParameterAttribute)) || property.IsDefined(typeof(InputAttribute)) || property.IsDefined(typeof(OutputAttribute))))
    {
        var value = property.GetValue(node);
        var portList = value is IList list ? list.Cast<object>() : new[] { value };
        foreach (var port in portList.Where(port => port != null))
        {
            // For example, "lamp" and a port named "Lamp ID" give "lamp.Lamp ID"; a later port
            // with the same key replaces the earlier one in ports.
            var portName = $"{nodeName}.{port.GetType().GetProperty("Name").GetValue(port)}";
            if (property.IsDefined(typeof(OutputAttribute)))
            {
                var valueProperty = port.GetType().GetProperty("Value");
                // The handler reads Value when the event fires, so it prints the value that was
                // just set.
                port.GetType().GetEvent("ValueSet").AddEventHandler(port, new EventHandler((sender, e) => Console.WriteLine($"{portName} = {valueProperty.GetValue(port)}")));
            }
            else
            {
                ports[portName] = port;
            }
        }
    }
}

foreach (var device in nodes.Values.OfType<MeshDevice>())
{
    // Each foreach iteration has its own device variable, so each device gets a handler that sets
    // its own ConnectionInput.
    bridge.ConnectionOutput.ValueSet += (sender, e) => device.ConnectionInput.Value = bridge.ConnectionOutput.Value;
}
foreach (var node in nodes.Values)
{
    node.Startup();
}

Console.WriteLine("ready: type node.port=value, e.g. lamp.Lamp ID=11");
string line;
while ((line = Console.ReadLine()) != null)
{
    // Splits only at the first '=', so "lamp.Lamp ID=11" gives the key "lamp.Lamp ID" and the text
    // "11", and a value may itself contain '='.
    var parts = line.Split('=', 2);
    if (parts.Length != 2 || !ports.TryGetValue(parts[0].Trim(), out var port))
    {
        Console.WriteLine($"unknown port in '{line}'; ports: {string.Join(", ", ports.Keys)}");
        continue;
    }
    var valueProperty = port.GetType().GetProperty("Value");
    try
    {
        // Text that cannot be converted to the port's type throws here. An exception thrown by the
        // Value setter comes wrapped in a TargetInvocationException, so the catch reports its
        // inner message.
        valueProperty.SetValue(port, Convert.ChangeType(parts[1].Trim(), valueProperty.PropertyType, CultureInfo.InvariantCulture));
    }
    catch (Exception exception)
    {
        Console.WriteLine($"cannot set {parts[0].Trim()}: {(exception as TargetInvocationException)?.InnerException?.Message ?? exception.Message}");
    }
}
// Reached when standard input ends and ReadLine returns null.
return 0;
