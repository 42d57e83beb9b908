/*
 * Stands in for the relay server that the program names in Settings.DefaultServer, which can't be
 * had. It speaks the Hub protocol on /ws (reg, call, knock, ping) and pairs data links
 * /ws?sid=S&role=h|v, passing every frame through to the other side unchanged. Files under
 * --download DIR are served under /download/ for the Updater, and the help link's page
 * /?help=NUMBER redirects to priredor-remote:NUMBER.
 *   dotnet run --project stubs/relay -- --urls http://127.0.0.1:PORT [--code CODE]... [--download DIR]
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.FileProviders;

var codes = new HashSet<string>();
string? download = null;
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--code")
        foreach (string c in args[i + 1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) codes.Add(c);
    else if (args[i] == "--download") download = Path.GetFullPath(args[i + 1]);
}

var online = new ConcurrentDictionary<string, Conn>();
var pairs = new ConcurrentDictionary<string, Pair>();

var app = WebApplication.CreateBuilder(args).Build();
app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.Zero });   // no unasked pong frames
if (download != null)
    app.UseStaticFiles(new StaticFileOptions
    {
        FileProvider = new PhysicalFileProvider(download),
        RequestPath = "/download",
        ServeUnknownFileTypes = true
    });
app.MapGet("/", (HttpContext ctx) =>
    ctx.Request.Query["help"].ToString() is var h && h != "" ? Results.Redirect("priredor-remote:" + h) : Results.NotFound());
app.Map("/ws", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    var c = new Conn(await ctx.WebSockets.AcceptWebSocketAsync());
    string sid = ctx.Request.Query["sid"].ToString();
    try
    {
        if (sid == "") await Control(c);
        else await Data(c, sid, ctx.Request.Query["role"] == "h");
    }
    finally { c.Close(); await c.Pumped; }
});
app.Run();

async Task Control(Conn c)
{
    string id = "";
    bool instructor = false;
    try
    {
        while (await c.Receive() is { } f)
        {
            JsonElement m;
            try { m = JsonSerializer.Deserialize<JsonElement>(f.Data); } catch { continue; }
            if (m.ValueKind != JsonValueKind.Object) continue;
            string t = Str(m, "t"), to = Str(m, "to");
            if (t == "reg")
            {
                if (id != "") online.TryRemove(KeyValuePair.Create(id, c));
                id = IdOf(Str(m, "secret"));
                string code = Str(m, "code");
                instructor = code != "" && codes.Contains(code);
                online[id] = c;
                c.Json(new { t = "id", id, instructor });
            }
            else if (t == "call")
            {
                JsonElement? call = m.TryGetProperty("call", out var n) ? n : null;
                Conn? peer = null;
                string err = !instructor ? "student" : to == id ? "self" : !online.TryGetValue(to, out peer) ? "offline" : "";
                if (peer == null) { c.Json(new { t = "err", call, code = err }); continue; }
                string sid = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                peer.Json(new { t = "incoming", sid, from = id });
                c.Json(new { t = "go", call, sid });
            }
            else if (t == "knock")
            {
                bool ok = online.TryGetValue(to, out var peer);
                if (ok) peer!.Json(new { t = "knock", from = id, name = Str(m, "name") });
                c.Json(new { t = "knocked", ok });
            }
        }
    }
    finally { if (id != "") online.TryRemove(KeyValuePair.Create(id, c)); }
}

// Frames from a side whose partner has not joined yet wait in Pair.Queue and go out, in order,
// when the partner joins. When either side ends, the pair is dead and the other side is closed.
async Task Data(Conn c, string sid, bool host)
{
    var p = pairs.GetOrAdd(sid, _ => new Pair());
    lock (p)
    {
        if (p.Dead || (host ? p.H : p.V) != null) return;
        if (host) p.H = c; else p.V = c;
        if ((host ? p.V : p.H) != null) foreach (var f in p.Queue) c.Send(f);
        p.Queue.Clear();
    }
    try
    {
        while (await c.Receive() is { } f)
            lock (p)
            {
                Conn? o = host ? p.V : p.H;
                if (o == null) p.Queue.Add(f); else o.Send(f);
            }
    }
    finally
    {
        lock (p)
        {
            p.Dead = true;
            p.Queue.Clear();
            (host ? p.V : p.H)?.Close();
        }
    }
}

static string Str(JsonElement m, string k) =>
    m.TryGetProperty(k, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString()! : v.ToString()) : "";

// Nine digits, the first 1-9, from SHA-256 of the secret: the same secret gets the same id on
// every run.
static string IdOf(string secret) =>
    (100000000 + BitConverter.ToUInt64(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(secret))) % 900000000).ToString();

record Frame(byte[] Data, WebSocketMessageType Type);

sealed class Pair
{
    public Conn? H, V;
    public bool Dead;
    public readonly List<Frame> Queue = new();
}

// One WebSocket. Everything sent goes through one queue and one pump task, so sends on a
// connection never overlap and keep their order. Close lets the queue drain, then closes.
sealed class Conn
{
    static readonly JsonSerializerOptions opts = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    readonly WebSocket ws;
    readonly Channel<Frame> outq = Channel.CreateUnbounded<Frame>();
    public readonly Task Pumped;

    public Conn(WebSocket ws) { this.ws = ws; Pumped = Pump(); }

    public void Send(Frame f) => outq.Writer.TryWrite(f);
    public void Json(object o) => Send(new Frame(JsonSerializer.SerializeToUtf8Bytes(o, opts), WebSocketMessageType.Text));
    public void Close() => outq.Writer.TryComplete();

    async Task Pump()
    {
        try
        {
            await foreach (var f in outq.Reader.ReadAllAsync()) await ws.SendAsync(f.Data, f.Type, true, default);
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
        }
        catch { }
    }

    // A whole message, or null once the link is closing or broken.
    public async Task<Frame?> Receive()
    {
        var ms = new MemoryStream();
        var buf = new byte[65536];
        try
        {
            for (;;)
            {
                var r = await ws.ReceiveAsync(buf, default);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buf, 0, r.Count);
                if (r.EndOfMessage) return new Frame(ms.ToArray(), r.MessageType);
            }
        }
        catch { return null; }
    }
}
