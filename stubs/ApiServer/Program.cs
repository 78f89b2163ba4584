// Stand-in for the program's cloud API server, for local runs and the self-test.
// In-memory accounts, tokens and projects; listens on loopback (default http://127.0.0.1:3000/).
// Prefix: first command-line argument, else API_SERVER_PREFIX, else the default.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

string prefix = args.Length > 0 ? args[0]
    : Environment.GetEnvironmentVariable("API_SERVER_PREFIX") ?? "http://127.0.0.1:3000/";
if (!prefix.EndsWith('/')) prefix += "/";

var users = new Dictionary<string, (byte[] Salt, byte[] Hash)>(StringComparer.OrdinalIgnoreCase);
var tokens = new Dictionary<string, string>();                 // token -> email
var projects = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase); // email -> name -> xml
var gate = new object();

using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"API server listening on {prefix}");

while (true)
{
    var ctx = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(ctx));
}

void Handle(HttpListenerContext ctx)
{
    int status; object body;
    try { (status, body) = Route(ctx.Request); }
    catch (JsonException) { (status, body) = (400, new { error = "malformed JSON" }); }
    catch (Exception ex) { (status, body) = (500, new { error = ex.Message }); }
    try
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }
    catch (HttpListenerException) { } // client went away
    Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url?.AbsolutePath} -> {status}");
}

(int, object) Route(HttpListenerRequest req)
{
    string path = req.Url!.AbsolutePath.TrimEnd('/');
    if (req.HttpMethod != "POST") return (404, new { error = "not found" });
    switch (path)
    {
        case "/api/auth/signup":
        {
            var (email, password) = Credentials(ReadJson(req));
            if (email == null || password == null) return (400, new { error = "email and password are required" });
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            lock (gate)
            {
                if (users.ContainsKey(email)) return (409, new { error = "email already registered" });
                users[email] = (salt, HashPassword(password, salt));
            }
            return (201, new { message = "account created", email });
        }
        case "/api/auth/signin":
        {
            var (email, password) = Credentials(ReadJson(req));
            if (email == null || password == null) return (400, new { error = "email and password are required" });
            (byte[] Salt, byte[] Hash) user;
            lock (gate) if (!users.TryGetValue(email, out user)) return (401, new { error = "invalid email or password" });
            if (!CryptographicOperations.FixedTimeEquals(HashPassword(password, user.Salt), user.Hash))
                return (401, new { error = "invalid email or password" });
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            lock (gate) tokens[token] = email;
            return (200, new { token, email });
        }
        case "/api/projects":
        {
            string? auth = req.Headers["Authorization"];
            string? owner = null;
            if (auth != null && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                lock (gate) tokens.TryGetValue(auth[7..].Trim(), out owner);
            if (owner == null) return (401, new { error = "missing or unknown token" });
            JsonElement json = ReadJson(req);
            string? name = Str(json, "name")?.Trim();
            if (string.IsNullOrEmpty(name)) return (400, new { error = "name is required" });
            string xml = Str(json, "xml") ?? "";
            bool replaced;
            lock (gate)
            {
                if (!projects.TryGetValue(owner, out var mine)) projects[owner] = mine = new(StringComparer.Ordinal);
                replaced = mine.ContainsKey(name);
                mine[name] = xml;
            }
            return (replaced ? 200 : 201, new { name, owner, replaced });
        }
        default:
            return (404, new { error = "not found" });
    }
}

static JsonElement ReadJson(HttpListenerRequest req)
{
    using var reader = new StreamReader(req.InputStream, req.ContentEncoding ?? Encoding.UTF8);
    using var doc = JsonDocument.Parse(reader.ReadToEnd());
    if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException("expected a JSON object");
    return doc.RootElement.Clone();
}

static string? Str(JsonElement obj, string key) =>
    obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

static (string?, string?) Credentials(JsonElement json)
{
    string? email = Str(json, "email")?.Trim();
    string? password = Str(json, "password");
    return (string.IsNullOrEmpty(email) ? null : email, string.IsNullOrWhiteSpace(password) ? null : password);
}

static byte[] HashPassword(string password, byte[] salt) =>
    Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
