// Stand-in for a Pentair IntelliCenter pool controller (not the real device): a WebSocket JSON
// server on 127.0.0.1 that holds the objects of a data file and changes them for real as the
// controller's GetParamList, SetParamList and RequestParamList ask.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IntelliCenterStandIn;

public sealed class Controller : IDisposable
{
    private readonly object _lock = new object();
    private readonly Dictionary<string, Dictionary<string, string>> _objects;
    private readonly List<Connection> _connections = new List<Connection>();
    private readonly Action<string> _log;
    private HttpListener _listener;
    private int _pushes;

    public Controller(string dataFile, Action<string> log = null)
    {
        _objects = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(dataFile));
        _log = log ?? Console.WriteLine;
    }

    /// <summary>An object's parameter as it stands now, or null when it has none.</summary>
    public string Get(string objnam, string key)
    {
        lock (_lock) return _objects[objnam].GetValueOrDefault(key);
    }

    public void Start(int port)
    {
        _listener = new HttpListener();
        _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        _listener.Start();
        _log("IntelliCenter stand-in listening on ws://127.0.0.1:" + port + "/ with " + _objects.Count + " objects");
        _ = Task.Run(Accept);
    }

    /// <summary>Stops listening and drops every connection, as a controller that goes away does.</summary>
    public void Dispose()
    {
        // Aborting the response as well is what closes an accepted connection's socket.
        lock (_lock)
            foreach (Connection c in _connections) { c.Socket.Abort(); c.Context.Response.Abort(); }
        _listener?.Close();
    }

    private async Task Accept()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            if (!context.Request.IsWebSocketRequest) { context.Response.StatusCode = 400; context.Response.Close(); continue; }
            _ = Task.Run(() => Serve(context));
        }
    }

    private async Task Serve(HttpListenerContext context)
    {
        Connection c = new Connection(context, (await context.AcceptWebSocketAsync(null)).WebSocket);
        lock (_lock) _connections.Add(c);
        _log("connection from " + context.Request.RemoteEndPoint);
        try
        {
            byte[] buffer = new byte[65536];
            MemoryStream message = new MemoryStream();
            while (true)
            {
                WebSocketReceiveResult r = await c.Socket.ReceiveAsync(buffer, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                Handle(c, Encoding.UTF8.GetString(message.ToArray()));
                message.SetLength(0);
            }
        }
        catch (Exception) { }
        lock (_lock) _connections.Remove(c);
        c.Socket.Dispose();
        _log("connection closed");
    }

    private void Handle(Connection c, string text)
    {
        JsonNode msg;
        try { msg = JsonNode.Parse(text); }
        catch (JsonException) { _log("not JSON: " + text); return; }
        string command = (string)msg["command"];
        string id = (string)msg["messageID"];
        JsonArray list = msg["objectList"] as JsonArray ?? new JsonArray();
        _log(command + " " + id + " " + ((string)msg["condition"] ?? "") + " " + list.ToJsonString());
        if (command == "GetParamList")
        {
            string type = ((string)msg["condition"] ?? "").Replace("OBJTYP=", "");
            string[] keys = Keys(list.FirstOrDefault());
            JsonArray found = new JsonArray();
            lock (_lock)
                foreach (KeyValuePair<string, Dictionary<string, string>> o in _objects)
                    if (o.Value.GetValueOrDefault("OBJTYP") == type) found.Add(Entry(o.Key, keys));
            Reply(c, command, id, "200", found);
        }
        else if (command == "SetParamList")
            SetParamList(c, id, list);
        else if (command == "RequestParamList")
        {
            JsonArray current = new JsonArray();
            lock (_lock)
                foreach (JsonNode item in list)
                {
                    string objnam = (string)item["objnam"];
                    if (!_objects.ContainsKey(objnam)) continue;
                    if (!c.Subscribed.TryGetValue(objnam, out HashSet<string> keys)) c.Subscribed[objnam] = keys = new HashSet<string>();
                    keys.UnionWith(Keys(item));
                    current.Add(Entry(objnam, Keys(item)));
                }
            Reply(c, command, id, "200", current);
        }
        else Reply(c, command, id, "404", null);
    }

    private void SetParamList(Connection c, string id, JsonArray list)
    {
        Dictionary<string, Dictionary<string, string>> changed = new Dictionary<string, Dictionary<string, string>>();
        List<(Connection, JsonArray)> pushes = new List<(Connection, JsonArray)>();
        lock (_lock)
        {
            JsonNode unknown = list.FirstOrDefault(item => !_objects.ContainsKey((string)item["objnam"] ?? ""));
            if (unknown != null)
            {
                _log("  no object " + unknown["objnam"] + ", nothing changed");
                Reply(c, "SetParamList", id, "400", null);
                return;
            }
            foreach (JsonNode item in list)
                foreach (KeyValuePair<string, JsonNode> p in item["params"].AsObject())
                    Apply((string)item["objnam"], p.Key, p.Value.ToString(), changed);
            foreach (Connection other in _connections)
            {
                JsonArray push = new JsonArray();
                foreach (KeyValuePair<string, Dictionary<string, string>> o in changed)
                {
                    if (!other.Subscribed.TryGetValue(o.Key, out HashSet<string> keys)) continue;
                    JsonObject values = new JsonObject();
                    foreach (KeyValuePair<string, string> kv in o.Value) if (keys.Contains(kv.Key)) values[kv.Key] = kv.Value;
                    if (values.Count > 0) push.Add(new JsonObject { ["objnam"] = o.Key, ["params"] = values });
                }
                if (push.Count > 0) pushes.Add((other, push));
            }
        }
        Reply(c, "SetParamList", id, "200", null);
        foreach ((Connection to, JsonArray push) in pushes)
            Reply(to, "NotifyList", "push" + Interlocked.Increment(ref _pushes), null, push);
    }

    // Sets one value. As on the controller, a circuit's STATUS carries to the body of the same
    // subtype, and an ACT on a light circuit (one with a USE) becomes its USE.
    private void Apply(string objnam, string key, string value, Dictionary<string, Dictionary<string, string>> changed)
    {
        Dictionary<string, string> o = _objects[objnam];
        if (o.GetValueOrDefault(key) == value) return;
        o[key] = value;
        if (!changed.ContainsKey(objnam)) changed[objnam] = new Dictionary<string, string>();
        changed[objnam][key] = value;
        _log("  " + objnam + " " + key + " = " + value);
        if (o.GetValueOrDefault("OBJTYP") != "CIRCUIT") return;
        if (key == "STATUS")
            foreach (KeyValuePair<string, Dictionary<string, string>> b in _objects)
                if (b.Value.GetValueOrDefault("OBJTYP") == "BODY" && b.Value.GetValueOrDefault("SUBTYP") == o.GetValueOrDefault("SUBTYP"))
                    Apply(b.Key, "STATUS", value, changed);
        if (key == "ACT" && o.ContainsKey("USE")) Apply(objnam, "USE", value, changed);
    }

    private static string[] Keys(JsonNode item)
    {
        return (item?["keys"] as JsonArray ?? new JsonArray()).Select(k => (string)k).ToArray();
    }

    // A key the object lacks is answered with its own name, as the controller does.
    private JsonObject Entry(string objnam, string[] keys)
    {
        JsonObject values = new JsonObject();
        foreach (string k in keys) values[k] = _objects[objnam].GetValueOrDefault(k) ?? k;
        return new JsonObject { ["objnam"] = objnam, ["params"] = values };
    }

    private static void Reply(Connection c, string command, string id, string response, JsonArray objectList)
    {
        JsonObject msg = new JsonObject { ["command"] = command, ["messageID"] = id };
        if (response != null) msg["response"] = response;
        if (objectList != null) msg["objectList"] = objectList;
        byte[] data = Encoding.UTF8.GetBytes(msg.ToJsonString());
        lock (c)
        {
            try { c.Socket.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult(); }
            catch (Exception) { }
        }
    }

    private sealed class Connection
    {
        public Connection(HttpListenerContext context, WebSocket socket) { Context = context; Socket = socket; }
        public HttpListenerContext Context { get; }
        public WebSocket Socket { get; }
        // The objects and keys this connection asked to hear about.
        public Dictionary<string, HashSet<string>> Subscribed { get; } = new Dictionary<string, HashSet<string>>();
    }
}
