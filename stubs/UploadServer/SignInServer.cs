// Plain stand-in for the sign-in service the web page signs its user in with (the service is not
// rebuilt here). On loopback it answers POST /signIn {email, password} for the accounts it was given
// with an ID token, a refresh token and the ID token's lifetime in seconds, and POST /token
// {refreshToken} with a new ID token. Expire ends an ID token early, as its hour running out would;
// IsValid tells the upload server whether a token is one it issued and still live.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace DraraNex.Stubs;

public sealed class SignInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, string> _accounts;
    private readonly TimeSpan _lifetime;
    private readonly Dictionary<string, DateTimeOffset> _idTokens = new();
    private readonly Dictionary<string, string> _refreshTokens = new();

    public SignInServer(TimeSpan lifetime, params (string Email, string Password)[] accounts)
    {
        _lifetime = lifetime;
        _accounts = accounts.ToDictionary(a => a.Email, a => a.Password);
        BaseUrl = $"http://127.0.0.1:{UploadServer.FreePort()}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(() => UploadServer.Serve(_listener, Answer));
    }

    public string BaseUrl { get; }

    public bool IsValid(string idToken)
    {
        lock (_idTokens) return _idTokens.TryGetValue(idToken, out var ends) && DateTimeOffset.UtcNow < ends;
    }

    public void Expire(string idToken)
    {
        lock (_idTokens) if (_idTokens.ContainsKey(idToken)) _idTokens[idToken] = DateTimeOffset.MinValue;
    }

    private void Answer(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var body = JsonNode.Parse(reader.ReadToEnd()) as JsonObject ?? new JsonObject();
        string? email = null;
        switch (context.Request.HttpMethod + " " + context.Request.Url!.AbsolutePath)
        {
            case "POST /signIn":
                var given = body["email"]?.ToString() ?? "";
                if (_accounts.TryGetValue(given, out var password) && password == body["password"]?.ToString()) email = given;
                break;
            case "POST /token":
                lock (_idTokens) _refreshTokens.TryGetValue(body["refreshToken"]?.ToString() ?? "", out email);
                break;
            default:
                UploadServer.Reply(context.Response, 404, new JsonObject { ["error"] = "not found" });
                return;
        }
        if (email is null) { UploadServer.Reply(context.Response, 400, new JsonObject { ["error"] = "INVALID_LOGIN_CREDENTIALS" }); return; }
        var idToken = NewToken();
        var refreshToken = body["refreshToken"]?.ToString() ?? NewToken();
        lock (_idTokens)
        {
            _idTokens[idToken] = DateTimeOffset.UtcNow + _lifetime;
            _refreshTokens[refreshToken] = email;
        }
        UploadServer.Reply(context.Response, 200, new JsonObject
        {
            ["idToken"] = idToken, ["refreshToken"] = refreshToken, ["expiresIn"] = (long)_lifetime.TotalSeconds,
        });
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public void Dispose() => _listener.Close();
}
