// Plain stand-in for the web app's upload server (the web app's server is not rebuilt here). On
// loopback it answers POST /models-uploadFromPlugin (begin and confirm, the Bearer token checked by
// the sign-in stand-in, which knows the ID tokens that are live), takes the GLB by PUT at the
// upload_url it handed out, and keeps the bytes in a folder, so a run can read back what arrived.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraraNex.Stubs;

public sealed class UploadServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<string, bool> _accepts;
    private readonly Dictionary<string, long> _announced = new();
    private int _next;

    public UploadServer(string folder, Func<string, bool> accepts)
    {
        Folder = folder;
        Directory.CreateDirectory(folder);
        _accepts = accepts;
        var port = FreePort();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(() => Serve(_listener, Answer));
    }

    public string BaseUrl { get; }
    public string Folder { get; }
    /// <summary>Model ids whose upload was confirmed after the whole file arrived.</summary>
    public List<string> Confirmed { get; } = new();
    public List<string> Requests { get; } = new();

    public string StoredPath(string modelId) => Path.Combine(Folder, modelId + ".glb");

    internal static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Answers the listener's requests one by one until it closes; a throw is a 500.</summary>
    internal static async Task Serve(HttpListener listener, Action<HttpListenerContext> answer)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { answer(context); }
            catch (Exception ex) { Reply(context.Response, 500, new JsonObject { ["error"] = ex.Message }); }
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        lock (Requests) Requests.Add(request.HttpMethod + " " + path);
        if (request.HttpMethod == "PUT" && path.StartsWith("/upload/"))
        {
            var id = path["/upload/".Length..];
            if (!_announced.TryGetValue(id, out _)) { Reply(context.Response, 404, new JsonObject { ["error"] = "unknown upload" }); return; }
            using (var file = File.Create(StoredPath(id))) request.InputStream.CopyTo(file);
            Reply(context.Response, 200, new JsonObject());
            return;
        }
        if (request.HttpMethod != "POST" || path != "/models-uploadFromPlugin") { Reply(context.Response, 404, new JsonObject { ["error"] = "not found" }); return; }
        var auth = request.Headers["Authorization"] ?? "";
        if (!auth.StartsWith("Bearer ") || !_accepts(auth["Bearer ".Length..])) { Reply(context.Response, 401, new JsonObject { ["error"] = "unauthenticated" }); return; }
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var body = JsonNode.Parse(reader.ReadToEnd()) as JsonObject ?? new JsonObject();
        switch (body["action"]?.ToString())
        {
            case "begin":
                var size = body["file_size"]?.GetValue<long>() ?? -1;
                if (size <= 0) { Reply(context.Response, 400, new JsonObject { ["error"] = "file_size missing" }); return; }
                var id = "model-" + Interlocked.Increment(ref _next);
                lock (_announced) _announced[id] = size;
                Reply(context.Response, 200, new JsonObject { ["model_id"] = id, ["upload_url"] = $"{BaseUrl}/upload/{id}" });
                return;
            case "confirm":
                var modelId = body["model_id"]?.ToString() ?? "";
                var stored = StoredPath(modelId);
                if (!_announced.TryGetValue(modelId, out var expected) || !File.Exists(stored) || new FileInfo(stored).Length != expected)
                {
                    Reply(context.Response, 409, new JsonObject { ["error"] = "the file did not arrive whole" });
                    return;
                }
                lock (Confirmed) Confirmed.Add(modelId);
                Reply(context.Response, 200, new JsonObject { ["model_id"] = modelId, ["status"] = "ready" });
                return;
            default:
                Reply(context.Response, 400, new JsonObject { ["error"] = "unknown action" });
                return;
        }
    }

    internal static void Reply(HttpListenerResponse response, int status, JsonObject body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.OutputStream.Write(bytes);
        response.Close();
    }

    /// <summary>Reads a GLB's JSON chunk and counts its meshes.</summary>
    public static int MeshCount(byte[] glb)
    {
        var jsonLength = BitConverter.ToInt32(glb, 12);
        using var json = JsonDocument.Parse(glb.AsMemory(20, jsonLength));
        return json.RootElement.TryGetProperty("meshes", out var meshes) ? meshes.GetArrayLength() : 0;
    }

    public void Dispose() => _listener.Close();
}
