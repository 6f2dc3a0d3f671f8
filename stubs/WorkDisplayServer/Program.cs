// Stand-in for the report service that WorkDisplay.exe talks to: the work-display web function
// (bind, snapshot) and a Phoenix-style Realtime websocket that signals a group's display row.
// It serves from a data file (default: the data.json beside this file) and reads it again when
// it changes on disk, signalling each group whose products or devices changed.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Keeps bound-device tokens only in memory, so a restart forgets every binding and a new bind
// replaces that device's earlier token. Every 500 ms it compares each group's serialized
// group-and-devices signature between the old and new data, and raises the version of each group
// that differs. All of this shared state is read and written under the gate lock.
string dataPath = Path.Combine(SourceFolder(), "data.json");
List<string> hostArgs = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    if (!args[i].StartsWith("--"))
    {
        dataPath = Path.GetFullPath(args[i]);
        continue;
    }
    hostArgs.Add(args[i]);
    if (!args[i].Contains('=') && i + 1 < args.Length) hostArgs.Add(args[++i]);
}

JsonSerializerOptions json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
object gate = new object();
Data data = JsonSerializer.Deserialize<Data>(File.ReadAllText(dataPath), json)!;
DateTime dataWritten = File.GetLastWriteTimeUtc(dataPath);
Dictionary<string, string> tokens = new Dictionary<string, string>();
Dictionary<string, int> versions = new Dictionary<string, int>();
ConcurrentDictionary<Connection, byte> connections = new ConcurrentDictionary<Connection, byte>();

WebApplication app = WebApplication.CreateBuilder(hostArgs.ToArray()).Build();
app.UseWebSockets();

app.MapPost("/.netlify/functions/work-display", async (HttpContext context) =>
{
    JsonNode? body = await JsonNode.ParseAsync(context.Request.Body);
    string action = (string?)body?["action"] ?? "";
    lock (gate)
    {
        if (action == "bind")
        {
            Device? device = data.Devices.FirstOrDefault(d => d.Code == ((string?)body?["code"] ?? ""));
            if (device == null) return Results.Json(new { message = "綁定碼錯誤或已過期" }, json, statusCode: 400);
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            tokens[device.Id] = token;
            Group? group = data.Groups.FirstOrDefault(g => g.Id == device.GroupId);
            return Results.Json(new { deviceId = device.Id, token, deviceName = device.Name, groupId = device.GroupId, groupName = group?.Name, realtime = Realtime(context, device.GroupId) }, json);
        }
        if (action == "snapshot")
        {
            string deviceId = (string?)body?["deviceId"] ?? "";
            Device? device = data.Devices.FirstOrDefault(d => d.Id == deviceId);
            if (device == null || !tokens.TryGetValue(deviceId, out string? token) || token != (string?)body?["token"]) return Results.Json(new { message = "此電腦尚未綁定" }, json, statusCode: 401);
            if (device.Disabled) return Results.Json(new { message = "此電腦已被停用" }, json, statusCode: 403);
            Group? group = data.Groups.FirstOrDefault(g => g.Id == device.GroupId);
            return Results.Json(new
            {
                date = DateTime.Now.ToString("yyyy-MM-dd"), deviceName = device.Name, groupId = device.GroupId, groupName = group?.Name,
                products = group?.Products ?? new List<Product>(), serverTime = DateTimeOffset.Now.ToString("o"), realtime = Realtime(context, device.GroupId)
            }, json);
        }
    }
    return Results.Json(new { message = "未知的動作" }, json, statusCode: 400);
});

app.Map("/realtime/v1/websocket", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest || context.Request.Query["apikey"] != data.ApiKey)
    {
        context.Response.StatusCode = 401;
        return;
    }
    using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
    Connection connection = new Connection(socket);
    connections[connection] = 0;
    try
    {
        byte[] buffer = new byte[8192];
        while (socket.State == WebSocketState.Open)
        {
            using MemoryStream message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
            if (result.MessageType == WebSocketMessageType.Close) break;
            JsonNode? frame = JsonNode.Parse(message.ToArray());
            string eventName = (string?)frame?["event"] ?? "";
            // Only phx_join and heartbeat get a reply here. Any other event, such as phx_leave, is
            // read and ignored, unlike a Phoenix channel server, which replies to it.
            if (eventName == "phx_join")
            {
                connection.Topic = (string?)frame?["topic"];
                connection.Filter = (string?)frame?["payload"]?["config"]?["postgres_changes"]?[0]?["filter"];
                Console.WriteLine("joined " + connection.Topic);
                await connection.Send(new { topic = connection.Topic, @event = "phx_reply", payload = new { status = "ok", response = new { postgres_changes = new[] { new { id = 1, @event = "*", schema = "public", table = "report_display_signals", filter = connection.Filter } } } }, @ref = (string?)frame?["ref"] });
            }
            else if (eventName == "heartbeat")
            {
                await connection.Send(new { topic = "phoenix", @event = "phx_reply", payload = new { status = "ok", response = new { } }, @ref = (string?)frame?["ref"] });
            }
        }
    }
    catch (Exception error) when (error is WebSocketException || error is OperationCanceledException)
    {
        // The display went away without a close frame.
    }
    finally
    {
        connections.TryRemove(connection, out _);
    }
});

_ = Task.Run(async () =>
{
    while (true)
    {
        await Task.Delay(500);
        try
        {
            DateTime written = File.GetLastWriteTimeUtc(dataPath);
            if (written == dataWritten) continue;
            Data fresh = JsonSerializer.Deserialize<Data>(File.ReadAllText(dataPath), json)!;
            List<(string Group, int Version)> changed = new List<(string, int)>();
            lock (gate)
            {
                foreach (string groupId in data.Groups.Concat(fresh.Groups).Select(g => g.Id).Distinct())
                {
                    if (Signature(data, groupId) == Signature(fresh, groupId)) continue;
                    versions[groupId] = versions.GetValueOrDefault(groupId) + 1;
                    changed.Add((groupId, versions[groupId]));
                }
                data = fresh;
                dataWritten = written;
            }
            foreach ((string groupId, int version) in changed)
            {
                // Connections are picked by the exact text of the filter they sent when joining,
                // not by testing that filter against a row as Supabase Realtime does.
                foreach (Connection connection in connections.Keys.Where(c => c.Filter == "group_id=eq." + groupId))
                {
                    try
                    {
                        await connection.Send(new { topic = connection.Topic, @event = "postgres_changes", payload = new { data = new { schema = "public", table = "report_display_signals", type = "UPDATE", record = new { group_id = groupId, version } }, ids = new[] { 1 } }, @ref = (string?)null });
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        catch (Exception error) when (error is IOException || error is JsonException)
        {
            // A file caught half-written is read again on the next pass.
        }
    }
});

app.Run();

object Realtime(HttpContext context, string groupId)
{
    return new { url = "ws://" + context.Request.Host + "/realtime/v1/websocket", apiKey = data.ApiKey, topic = "realtime:public:report_display_signals:group_id=eq." + groupId, groupId };
}

string Signature(Data source, string groupId)
{
    return JsonSerializer.Serialize(new { group = source.Groups.FirstOrDefault(g => g.Id == groupId), devices = source.Devices.Where(d => d.GroupId == groupId) }, json);
}

static string SourceFolder([CallerFilePath] string file = "")
{
    return Path.GetDirectoryName(file)!;
}

sealed class Data
{
    public string ApiKey { get; set; } = "";
    public List<Group> Groups { get; set; } = new List<Group>();
    public List<Device> Devices { get; set; } = new List<Device>();
}

sealed class Group
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<Product> Products { get; set; } = new List<Product>();
}

sealed class Product
{
    public string Id { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
}

sealed class Device
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string GroupId { get; set; } = "";
    public string Code { get; set; } = "";
    public bool Disabled { get; set; }
}

sealed class Connection
{
    private readonly WebSocket socket;
    private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
    public string? Topic { get; set; }
    public string? Filter { get; set; }

    public Connection(WebSocket socket)
    {
        this.socket = socket;
    }

    // One send at a time: replies and change signals come from different threads.
    public async Task Send(object message)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message));
        await sending.WaitAsync();
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            sending.Release();
        }
    }
}
