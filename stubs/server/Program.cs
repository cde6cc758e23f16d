// Stand-in for the site www.garsania.com, serving ../shared/api.md on this machine; stubs/run starts it over HTTPS.
// Everything is kept in memory. Sign-in is a plain stand-in: opening a code's page approves it for one test account.
// Settings (environment): MIN_ASSISTANT_VERSION and MIN_ADDON_VERSION, below which scans get 426; MAC_RELEASE_DIR, the
// folder served as /static/mac/ (404 without it); ADDON_DIR, the plug-in served as /static/addon/ (default ../addon).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

// Keeps enrolled devices, scans, sign-in codes, account tokens and website sessions in in-memory
// dictionaries keyed by random 40-character hex tokens, so a restart forgets them all; a scan's
// key is the SHA-256 of "market|timestamp|data", which makes a resent scan report inserted false
// instead of being stored twice.
const string Site = "https://www.garsania.com", Email = "tester@garsania.test";
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var devices = new ConcurrentDictionary<string, long>();
var scans = new ConcurrentDictionary<string, (string market, long timestamp, string data, long received)>();
var logins = new ConcurrentDictionary<string, (long expires, bool approved)>();
var accounts = new ConcurrentDictionary<string, string>();
var sessions = new ConcurrentDictionary<string, string>();
var addon = Path.GetFullPath(Environment.GetEnvironmentVariable("ADDON_DIR") ?? "../addon");
var releases = Environment.GetEnvironmentVariable("MAC_RELEASE_DIR");
string? minAssistant = Environment.GetEnvironmentVariable("MIN_ASSISTANT_VERSION"), minAddon = Environment.GetEnvironmentVariable("MIN_ADDON_VERSION");

long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
bool Device(HttpRequest request) => request.Headers.Authorization.ToString() is var value && value.StartsWith("Bearer ") && devices.TryGetValue(value[7..], out var expires) && expires > Now();
string? Account(HttpRequest request) => accounts.TryGetValue(request.Headers["X-MeltaTo-Account"].ToString(), out var email) ? email : null;
bool TooLow(string sent, string? minimum) => minimum is not null && (!Version.TryParse(sent, out var version) || version < Version.Parse(minimum));
string Field(string table, string key)
{
    var match = Regex.Match(table, "\\[\"" + key + "\"\\]\\s*=\\s*(?:\"([^\"\\\\]*)\"|(\\d+))");
    return match.Groups[1].Value + match.Groups[2].Value;
}
string? Inside(string root, string path) => Path.GetFullPath(Path.Combine(root, path)) is var full && full.StartsWith(Path.GetFullPath(root) + "/") && File.Exists(full) ? full : null;
(string version, object[] files) Addon() => (
    Regex.Match(File.ReadAllText(Path.Combine(addon, "MELTATO", "MELTATO.toc")), @"^## Version:\s*(\S+)", RegexOptions.Multiline).Groups[1].Value,
    Directory.GetFiles(addon, "*", SearchOption.AllDirectories).Order().Select(file => (object)new { path = Path.GetRelativePath(addon, file).Replace('\\', '/'), size = new FileInfo(file).Length, sha256 = Hash(File.ReadAllBytes(file)) }).ToArray());

app.Use(async (context, next) =>
{
    await next();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.Method} {context.Request.Path}{context.Request.QueryString} {context.Response.StatusCode}");
});

app.MapPost("/api/assistant/enroll", () =>
{
    var token = Token();
    devices[token] = Now() + 30 * 86400;
    return Results.Json(new { token, device_id = Hash(Encoding.UTF8.GetBytes(token))[..16], expires_at = devices[token] });
});

app.MapPost("/api/assistant/scans", async (HttpRequest request) =>
{
    if (!Device(request)) { return Results.StatusCode(401); }
    var detail = new Dictionary<string, string> { ["code"] = "version_too_low" };
    if (TooLow(request.Headers["X-MeltaTo-Version"].ToString(), minAssistant)) { detail["minimum_assistant_version"] = minAssistant!; }
    if (TooLow(request.Headers["X-MeltaTo-Addon"].ToString(), minAddon)) { detail["minimum_addon_version"] = minAddon!; }
    if (detail.Count > 1) { return Results.Json(new { detail }, statusCode: 426); }
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    var (market, data) = (Field(body, "market"), Field(body, "data"));
    if (market.Length == 0 || !long.TryParse(Field(body, "timestamp"), out var timestamp) || timestamp == 0) { return Results.BadRequest(); }
    var id = Hash(Encoding.UTF8.GetBytes(market + "|" + timestamp + "|" + data));
    return Results.Json(new { inserted = scans.TryAdd(id, (market, timestamp, data, Now())) });
});

app.MapGet("/api/assistant/receipts", (HttpRequest request, string? ids) => !Device(request) ? Results.StatusCode(401)
    : Results.Json(new { receipts = (ids ?? "").Split(',').Where(scans.ContainsKey).Select(id => new { id, processed_at = scans[id].received }) }));

// The lowest unit price of each item in each hour of the last 48 hours and each day of the last 30 days.
app.MapGet("/api/assistant/reference-prices", (HttpRequest request, string market) =>
{
    if (!Device(request)) { return Results.StatusCode(401); }
    var now = Now();
    var listings = scans.Values.Where(scan => scan.market == market).SelectMany(scan => scan.data.Split(';').Select(listing => listing.Split(','))
        .Where(parts => parts.Length == 3 && long.TryParse(parts[0], out _) && long.TryParse(parts[2], out _)).Select(parts => (item: parts[0], time: scan.timestamp, price: long.Parse(parts[2]))));
    long[][] Series(IEnumerable<(string item, long time, long price)> points, long step, long span) =>
        points.GroupBy(point => point.time - point.time % step).Where(bucket => bucket.Key >= now - span).OrderBy(bucket => bucket.Key).Select(bucket => new[] { bucket.Key, bucket.Min(point => point.price) }).ToArray();
    return Results.Json(new { market, items = listings.GroupBy(listing => listing.item).ToDictionary(item => item.Key, item => new { hourly = Series(item, 3600, 48 * 3600), daily = Series(item, 86400, 30 * 86400) }) });
});

app.MapPost("/api/assistant/login", () =>
{
    var code = Token();
    logins[code] = (Now() + 600, false);
    return Results.Json(new { code, url = $"{Site}/assistant/login?code={code}" });
});

app.MapGet("/assistant/login", (string code) =>
{
    if (!logins.TryGetValue(code, out var login) || login.expires < Now()) { return Results.Content("<p>登录链接已过期</p>", "text/html; charset=utf-8", statusCode: 410); }
    logins[code] = (login.expires, true);
    return Results.Content($"<p>已登录 {Email}，请回到助手。</p>", "text/html; charset=utf-8");
});

app.MapPost("/api/assistant/login/poll", (Poll poll) =>
{
    if (!logins.TryGetValue(poll.code, out var login) || login.expires < Now()) { return Results.StatusCode(410); }
    if (!login.approved) { return Results.StatusCode(202); }
    logins.TryRemove(poll.code, out _);
    var token = Token();
    accounts[token] = Email;
    return Results.Json(new { token, email = Email });
});

app.MapGet("/api/assistant/account", (HttpRequest request) => Account(request) is { } email ? Results.Json(new { email }) : Results.StatusCode(401));

app.MapPost("/api/assistant/logout", (HttpRequest request) =>
{
    accounts.TryRemove(request.Headers["X-MeltaTo-Account"].ToString(), out _);
    return Results.NoContent();
});

app.MapPost("/api/assistant/website", (HttpRequest request) =>
{
    if (Account(request) is not { } email) { return Results.StatusCode(401); }
    var session = Token();
    sessions[session] = email;
    return Results.Json(new { url = $"{Site}/?session={session}" });
});

app.MapGet("/", (string? session) => Results.Content(session is not null && sessions.TryGetValue(session, out var email) ? $"<p>咕咕交易所 · 已登录 {email}</p>" : "<p>咕咕交易所</p>", "text/html; charset=utf-8"));

app.MapGet("/static/addon/meltato-latest.json", () =>
{
    var (version, files) = Addon();
    return Results.Json(new { version, files });
});

app.MapGet("/static/addon/{version}/{**path}", (string version, string path) => version == Addon().version && Inside(addon, path) is { } file ? Results.File(file, "application/octet-stream") : Results.NotFound());

app.MapGet("/static/mac/{**path}", (string path) => releases is not null && Inside(releases, path) is { } file
    ? Results.File(file, path.EndsWith(".json") ? "application/json" : "application/octet-stream", enableRangeProcessing: true) : Results.NotFound());

app.Run();

record Poll(string code);
