// Stand-in for the smart bridge device: a websocket over TLS on localhost:5000 that keeps the garden
// of garden.json in memory, applies the nodes' commands to it and reports the results to every
// connection. Start it with --token TOKEN.
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var token = builder.Configuration["token"];
if (string.IsNullOrEmpty(token))
{
    Console.WriteLine("usage: SmartBridge --token TOKEN");
    return 1;
}

var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(AppContext.BaseDirectory, "server.pem"), Path.Combine(AppContext.BaseDirectory, "server.key"));
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(5000, listen => listen.UseHttps(certificate)));
builder.Logging.SetMinimumLevel(LogLevel.Warning);

var garden = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "garden.json")));
var sockets = new List<WebSocket>();
var gate = new SemaphoreSlim(1);

async Task Send(WebSocket socket, string eventType, JsonNode data)
{
    var message = new JsonObject { ["event"] = eventType, ["data"] = data.DeepClone() };
    await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
}

async Task Broadcast(string eventType, JsonNode data)
{
    foreach (var socket in sockets)
    {
        try
        {
            await Send(socket, eventType, data);
        }
        catch (Exception exception)
        {
            Console.WriteLine("send failed: " + exception.Message);
        }
    }
}

async Task SetLightZone(int meshId, int outletId, int lampState)
{
    var zone = garden["transformers"].AsArray().First(hub => (int)hub["deviceId"] == meshId)["lightZones"].AsArray().First(z => (int)z["outputId"] == outletId);
    zone["outputState"] = lampState;
    await Broadcast("inlite.lightZone.updated", zone);
}

async Task UpdateLamps(JsonNode command, IEnumerable<JsonNode> lamps)
{
    var updated = new JsonArray();
    foreach (var lamp in lamps)
    {
        foreach (var field in new[] { "red", "green", "blue", "white", "intensity" })
        {
            if (command[field] != null)
            {
                lamp[field] = (int)command[field];
            }
        }
        lamp["temporarilyOffMask"] = ((int)lamp["temporarilyOffMask"] & ~((int?)command["turnTemporarilyOnMask"] ?? 0)) | ((int?)command["turnTemporarilyOffMask"] ?? 0);
        updated.Add(lamp.DeepClone());
    }
    await Broadcast("inlite.smartLamps.state.updated", updated);
}

async Task Apply(string eventType, JsonNode data)
{
    var lamps = garden["smartLamps"].AsArray();
    switch (eventType)
    {
        case "pribevio.smartLamp.state.update":
            await UpdateLamps(data, lamps.Where(lamp => (int)lamp["deviceId"] == (int)data["deviceId"]));
            break;
        case "pribevio.smartLampGroup.state.update":
            int hub = (int)data["deviceId"], subId = (int)data["subId"];
            await UpdateLamps(data, lamps.Where(lamp => subId == 255 || lamp["groups"].AsArray().Any(group => (int)group["meshId"] == hub && (subId == 254 || (int)group["subId"] == subId))));
            break;
        case "pribevio.lightZone.update":
            await SetLightZone((int)data["meshId"], (int)data["outletId"], (int)data["lampState"]);
            break;
        case "inlite.scene.activate":
        case "inlite.scene.deactivate":
            var scene = garden["scenes"].AsArray().First(s => (int)s["sceneNumber"] == (int)data["value"]);
            foreach (var outlet in scene["outlets"].AsArray())
            {
                await SetLightZone((int)outlet["meshId"], (int)outlet["outletId"], eventType == "inlite.scene.activate" ? (int)outlet["lampState"] : 0);
            }
            break;
    }
}

var app = builder.Build();
app.UseWebSockets();
app.Run(async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }
    if (context.Request.Headers["Authentication"] != "gira:" + token)
    {
        context.Response.StatusCode = 401;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await gate.WaitAsync();
    try
    {
        sockets.Add(socket);
        foreach (var list in new[] { "transformers", "smartLamps", "scenes" })
        {
            await Send(socket, "inlite." + list + ".updated", garden[list]);
        }
    }
    finally
    {
        gate.Release();
    }

    var buffer = new byte[4096];
    var text = new MemoryStream();
    try
    {
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                break;
            }
            text.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
            {
                continue;
            }
            var received = Encoding.UTF8.GetString(text.ToArray());
            text.SetLength(0);
            await gate.WaitAsync();
            try
            {
                var message = JsonNode.Parse(received);
                Console.WriteLine(message.ToJsonString());
                await Apply((string)message["event"], message["data"]);
            }
            catch (Exception exception)
            {
                Console.WriteLine("not applied: " + exception.Message);
            }
            finally
            {
                gate.Release();
            }
        }
    }
    catch (Exception exception)
    {
        Console.WriteLine("connection lost: " + exception.Message);
    }
    finally
    {
        await gate.WaitAsync();
        sockets.Remove(socket);
        gate.Release();
    }
});
Console.WriteLine("SmartBridge stand-in on https://localhost:5000");
app.Run();
return 0;
