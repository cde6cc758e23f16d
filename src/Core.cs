using System.Diagnostics;
using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Formats.Tar;
using System.IO.Compression;

namespace GarsaNia;

/// <summary>
/// Tokens are sealed with AES-GCM under a 32-byte random key kept in device.key under
/// LocalStore.Root.
/// </summary>
internal static class MacSecrets
{
    private static byte[] Key()
    {
        Directory.CreateDirectory(LocalStore.Root);
        var path = Path.Combine(LocalStore.Root, "device.key");
        if (!File.Exists(path))
        {
            // CreateNew never overwrites an existing key. A replaced key would make every earlier
            // token undecryptable.
            using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            file.Write(RandomNumberGenerator.GetBytes(32));
        }
        // Owner-only modes are reapplied on every call: 0700 for the folder and 0600 for the key.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(LocalStore.Root, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        return File.ReadAllBytes(path);
    }

    internal static string Protect(string token)
    {
        // The output layout is a 12-byte nonce, then a 16-byte tag, then the ciphertext, all
        // Base64. A 17-byte token gives 45 bytes, or 60 characters.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var payload = Encoding.UTF8.GetBytes(token);
        var encrypted = new byte[payload.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(Key(), 16);
        aes.Encrypt(nonce, payload, encrypted, tag);
        return Convert.ToBase64String([.. nonce, .. tag, .. encrypted]);
    }

    internal static string Unprotect(string token)
    {
        var blob = Convert.FromBase64String(token);
        // 28 bytes is nonce plus tag. Shorter input is rejected before any slicing, and a tag
        // mismatch throws from Decrypt.
        if (blob.Length < 28) { throw new CryptographicException(); }
        var encrypted = new byte[blob.Length - 28];
        using var aes = new AesGcm(Key(), 16);
        aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), encrypted);
        return Encoding.UTF8.GetString(encrypted);
    }
}

internal static class Links
{
    /// <summary>
    /// Without the shell, the URL travels as one argument and is never split or interpreted.
    /// </summary>
    internal static void Open(string url) => Process.Start(new ProcessStartInfo(OperatingSystem.IsMacOS() ? "/usr/bin/open" : "explorer.exe") { UseShellExecute = false, ArgumentList = { url } });
}

internal static class Assets
{
    internal static Stream Open(string file)
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // Single throws unless exactly one resource matches. The leading dot keeps a file name
        // from matching the tail of a longer name.
        return assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().Single(n => n.EndsWith("." + file, StringComparison.Ordinal)))!;
    }
    internal static byte[] PluginBytes(string file) => PluginUpdates.Bytes(file);
    internal static string Plugin(string file) => Encoding.UTF8.GetString(PluginBytes(file));
}

/// <summary>
/// The settings that LocalStore keeps as settings.json. Tokens are sealed with LocalStore.Protect.
/// </summary>
internal sealed class Preferences
{
    public List<Transfer> Transfers { get; set; } = [];
    public Dictionary<string, long> CompletedReceipts { get; set; } = [];
    public List<string> GameFolders { get; set; } = [];
    public string PreferredGameFolder { get; set; } = "";
    public bool Consent { get; set; }
    public bool ConsentReviewed { get; set; }
    public bool AutoUpdate { get; set; }
    public string LocalAccountToken { get; set; } = "";
    public string LocalAccountEmail { get; set; } = "";
    /// <summary>
    /// "pending", "observed" or "unknown"; empty before the first observation.
    /// </summary>
    public string InstallationObservation { get; set; } = "";
    public string DeviceToken { get; set; } = "";
    public long DeviceTokenExpiresAt { get; set; }
}

internal static class MacInstallation
{
    /// <summary>
    /// A first launch outside Applications is pending until a launch from Applications observes it. Data that existed
    /// before any observation stays unknown, so it can never count as a new installation.
    /// </summary>
    internal static void Observe(Preferences preferences, bool existing, bool installedLaunch)
    {
        if (preferences.InstallationObservation.Length == 0) { preferences.InstallationObservation = existing ? "unknown" : installedLaunch ? "observed" : "pending"; }
        else if (preferences.InstallationObservation == "pending" && installedLaunch) { preferences.InstallationObservation = "observed"; }
    }

    /// <summary>
    /// An X.app/Contents/MacOS/... under /Applications or the home folder's Applications once ".." is resolved, and not
    /// a translocated copy.
    /// </summary>
    internal static bool IsInstalledLaunch(string processPath, string home)
    {
        var path = Path.GetFullPath(processPath);
        return !path.Contains("/AppTranslocation/") && new[] { "/Applications/", Path.Combine(home, "Applications") + "/" }.Any(root => path.StartsWith(root, StringComparison.Ordinal) && System.Text.RegularExpressions.Regex.IsMatch(path[root.Length..], "\\A(?:[^/]+/)*[^/]+\\.app/Contents/MacOS/[^/]+\\z"));
    }
}

/// <summary>
/// The site's 426 answer: the versions below which uploads are refused.
/// </summary>
internal sealed class ClientUpdateRequirement
{
    internal string? MinimumAssistantVersion { get; private init; }
    internal string? MinimumAddonVersion { get; private init; }

    /// <summary>
    /// Null unless the body's detail code is version_too_low. Either version may be missing.
    /// </summary>
    internal static ClientUpdateRequirement? Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var detail = document.RootElement.GetProperty("detail");
            if (detail.GetProperty("code").GetString() != "version_too_low") { return null; }
            string? Text(string name) => detail.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            return new() { MinimumAssistantVersion = Text("minimum_assistant_version"), MinimumAddonVersion = Text("minimum_addon_version") };
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { return null; }
    }

    internal string DisplayText()
    {
        var needs = new List<string>();
        if (MinimumAssistantVersion is not null) { needs.Add($"同步器 {MinimumAssistantVersion} 或更高（当前 {SoftwareUpdate.VersionNumber}）"); }
        if (MinimumAddonVersion is not null) { needs.Add($"MELTATO 插件 {MinimumAddonVersion} 或更高（当前 {(PluginUpdates.Version.Length > 0 ? PluginUpdates.Version : "未下载")}）"); }
        return "服务器要求更新：" + string.Join("；", needs) + "。更新前上传已暂停，本地扫描会保留。";
    }
}

/// <summary>
/// Reports "title N% · speed/s", and unless remaining is false "· 剩余约 ...", at most five times a second; the report
/// that reaches the total is always made.
/// </summary>
internal sealed class OperationProgress(string title, long total, Action<string> report, bool remaining = true)
{
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private long done, reportedAt = -1000;

    internal void Advance(long bytes)
    {
        done += bytes;
        var elapsed = clock.ElapsedMilliseconds;
        if (done < total && elapsed - reportedAt < 200) { return; }
        reportedAt = elapsed;
        var speed = done / Math.Max(elapsed / 1000.0, 0.001);
        var text = $"{title} {(total > 0 ? Math.Min(100, done * 100 / total) : 100)}% · {Size(speed)}/s";
        if (remaining) { text += " · 剩余约 " + Duration(Math.Max(0, total - done) / Math.Max(speed, 1)); }
        report(text);
    }

    internal void Copy(Stream input, Stream output)
    {
        var buffer = new byte[81920];
        for (int read; (read = input.Read(buffer)) > 0;) { output.Write(buffer, 0, read); Advance(read); }
    }

    /// <summary>
    /// Posts each report to the caller's SynchronizationContext, so that progress made inside Task.Run reaches the window.
    /// </summary>
    internal static Action<string> OnContext(Action<string> report)
    {
        var context = SynchronizationContext.Current;
        return context is null ? report : message => context.Post(_ => report(message), null);
    }

    private static string Size(double bytes) => bytes >= 1 << 30 ? $"{bytes / (1 << 30):0.0} GB" : bytes >= 1 << 20 ? $"{bytes / (1 << 20):0.0} MB" : bytes >= 1 << 10 ? $"{bytes / (1 << 10):0.0} KB" : $"{bytes:0} B";
    private static string Duration(double seconds) => seconds >= 3600 ? $"{(int)(seconds / 3600)} 小时 {(int)(seconds % 3600 / 60)} 分" : seconds >= 60 ? $"{(int)(seconds / 60)} 分 {(int)(seconds % 60)} 秒" : $"{Math.Ceiling(seconds)} 秒";
}

internal static class PackageDownload
{
    /// <summary>
    /// Resumes from the bytes already in path with a Range request. 429, 5xx, dropped connections and a finished file
    /// of the wrong size or hash are retried after growing delays (milliseconds); a server that ignores the range, or
    /// a wrong file, starts again from zero. Throws once the attempts run out.
    /// </summary>
    internal static async Task Fetch(HttpClient client, Uri uri, string path, long size, string sha256, Action<string> report, string title, int attempts = 6, int maxDelay = 30000, int firstDelay = 1000, CancellationToken token = default)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var offset = File.Exists(path) ? new FileInfo(path).Length : 0;
                if (offset < size)
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                    if (offset > 0) { request.Headers.Range = new RangeHeaderValue(offset, null); }
                    using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                    response.EnsureSuccessStatusCode();
                    if (response.StatusCode != System.Net.HttpStatusCode.PartialContent) { offset = 0; }
                    var progress = new OperationProgress(title, size - offset, report);
                    using var input = await response.Content.ReadAsStreamAsync(token);
                    using var output = new FileStream(path, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write);
                    var buffer = new byte[81920];
                    for (int read; (read = await input.ReadAsync(buffer, token)) > 0;) { await output.WriteAsync(buffer.AsMemory(0, read), token); progress.Advance(read); }
                }
                using (var file = File.OpenRead(path))
                {
                    if (file.Length == size && Convert.ToHexString(await SHA256.HashDataAsync(file, token)).Equals(sha256, StringComparison.OrdinalIgnoreCase)) { return; }
                }
                File.Delete(path);
                throw new IOException("下载文件的大小或校验值不符");
            }
            catch (Exception ex) when (attempt < attempts && !token.IsCancellationRequested && (ex is HttpRequestException http ? http.StatusCode is null or System.Net.HttpStatusCode.TooManyRequests or >= System.Net.HttpStatusCode.InternalServerError : ex is IOException))
            {
                var delay = (int)Math.Min(maxDelay, (long)firstDelay << Math.Min(attempt - 1, 30));
                report($"{title}：{ex.Message}，{delay / 1000.0:0.###} 秒后自动重试（{attempt}/{attempts - 1}）");
                await Task.Delay(delay, token);
            }
        }
    }
}

/// <summary>
/// Game clients on this machine and the MELTATO plug-in in them.
/// </summary>
internal static class Games
{
    internal static Func<bool> ClientRunning = () => Process.GetProcesses().Any(process => process.ProcessName.StartsWith("World of Warcraft", StringComparison.OrdinalIgnoreCase) || process.ProcessName.StartsWith("Wow", StringComparison.OrdinalIgnoreCase));
    internal static bool ReloadRequired;

    internal static bool IsClient(string path) => Directory.Exists(path) && (Directory.Exists(Path.Combine(path, "WTF")) || Directory.EnumerateDirectories(path, "World of Warcraft*.app").Any());
    internal static bool IsForeverFolder(string path) => Path.GetFileName(Path.TrimEndingDirectorySeparator(path)) == "_forever_";

    /// <summary>
    /// The given folders that are clients, the clients one level below them, and those in the usual install places.
    /// </summary>
    internal static List<string> Find(IEnumerable<string> roots)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var places = roots.Concat(["/Applications/World of Warcraft", Path.Combine(home, "Applications", "World of Warcraft")]).Where(Directory.Exists);
        return OrderFolders(places.SelectMany(root => Directory.GetDirectories(root).Prepend(root)).Where(IsClient));
    }

    /// <summary>
    /// Distinct, _forever_ folders first, beta and PTR folders last.
    /// </summary>
    internal static List<string> OrderFolders(IEnumerable<string> folders) => folders.Distinct().OrderBy(folder => IsForeverFolder(folder) ? 0 : Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)) is var name && (name.Contains("beta", StringComparison.OrdinalIgnoreCase) || name.Contains("ptr", StringComparison.OrdinalIgnoreCase)) ? 2 : 1).ToList();
    internal static string? DefaultFolder(IEnumerable<string> folders, string preferred) => folders.Contains(preferred) ? preferred : OrderFolders(folders).FirstOrDefault();

    internal static void ForgetOtherFolders(Preferences preferences)
    {
        preferences.GameFolders.RemoveAll(folder => !IsClient(folder));
        if (!preferences.GameFolders.Contains(preferences.PreferredGameFolder)) { preferences.PreferredGameFolder = ""; }
    }

    internal static void ClearReloadAfterExit()
    {
        if (ReloadRequired && !ClientRunning()) { ReloadRequired = false; }
    }

    /// <summary>
    /// Copies the downloaded plug-in into Interface/AddOns and each account's legacy SavedVariables to MELTATO.lua where
    /// that is absent. A reload is required when code changed while the game runs.
    /// </summary>
    internal static void Install(string folder)
    {
        if (PluginUpdates.Version.Length == 0) { throw new InvalidOperationException("插件尚未下载，请联网后重试"); }
        var changed = false;
        foreach (var file in PluginUpdates.Files.Where(file => !Installed(folder, file)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Target(folder, file))!);
            File.WriteAllBytes(Target(folder, file), PluginUpdates.Bytes(file));
            changed = true;
        }
        var accounts = Path.Combine(folder, "WTF", "Account");
        foreach (var saved in Directory.Exists(accounts) ? Directory.GetDirectories(accounts).Select(account => Path.Combine(account, "SavedVariables")) : [])
        {
            var legacy = Path.Combine(saved, "AuctionArbitrageScanner.lua");
            if (File.Exists(legacy) && !File.Exists(Path.Combine(saved, "MELTATO.lua"))) { File.Copy(legacy, Path.Combine(saved, "MELTATO.lua")); }
        }
        ReloadRequired = changed && ClientRunning();
    }

    internal static bool PluginMatches(string folder) => PluginUpdates.Version.Length > 0 && PluginUpdates.Files.All(file => Installed(folder, file));
    private static string Target(string folder, string file) => Path.Combine(folder, "Interface", "AddOns", file);
    private static bool Installed(string folder, string file) => File.Exists(Target(folder, file)) && File.ReadAllBytes(Target(folder, file)).AsSpan().SequenceEqual(PluginUpdates.Bytes(file));
    internal static string PluginStatus(string folder) => !Directory.Exists(Path.Combine(folder, "Interface", "AddOns", "MELTATO")) ? "未安装" : PluginMatches(folder) ? PluginUpdates.Version : "可更新";
}

/// <summary>
/// The newest MELTATO plug-in from the site, kept under LocalStore.Root/addon: a folder for each version and
/// current.json, the manifest of the version in force.
/// </summary>
internal static class PluginUpdates
{
    internal sealed record Entry(string path, long size, string sha256);
    internal sealed record Manifest(string version, Entry[] files);
    private static DateTime checkedAt;
    private static string Folder => InstallFiles.Child(LocalStore.Root, "addon");
    private static Manifest? Current => File.Exists(Path.Combine(Folder, "current.json")) ? JsonSerializer.Deserialize<Manifest>(File.ReadAllText(Path.Combine(Folder, "current.json"))) : null;
    internal static string Version => Current?.version ?? "";
    internal static string[] Files => Current?.files.Select(file => file.path).ToArray() ?? [];
    internal static byte[] Bytes(string file) => File.ReadAllBytes(InstallFiles.Child(InstallFiles.Child(Folder, Version), file));

    /// <summary>
    /// Without force, the site is asked at most once every 12 hours. A version becomes current only once all its files
    /// are downloaded and checked.
    /// </summary>
    internal static async Task Refresh(bool force, HttpClient? client = null)
    {
        if (!force && DateTime.UtcNow < checkedAt.AddHours(12)) { return; }
        checkedAt = DateTime.UtcNow;
        using var owned = client is null ? new HttpClient { Timeout = TimeSpan.FromSeconds(60) } : null;
        var http = client ?? owned!;
        var text = await http.GetStringAsync(SyncEngine.Site + "/static/addon/meltato-latest.json");
        var manifest = JsonSerializer.Deserialize<Manifest>(text);
        if (manifest?.files is null || !System.Version.TryParse(manifest.version, out _)) { throw new InvalidDataException("插件清单无效"); }
        foreach (var file in manifest.files)
        {
            var target = InstallFiles.Child(InstallFiles.Child(Folder, manifest.version), file.path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await PackageDownload.Fetch(http, new Uri(SyncEngine.Site + "/static/addon/" + manifest.version + "/" + file.path), target, file.size, file.sha256, _ => { }, "下载 MELTATO 插件", 3, 2000, 500);
        }
        File.WriteAllText(Path.Combine(Folder, "current.json.tmp"), text);
        File.Move(Path.Combine(Folder, "current.json.tmp"), Path.Combine(Folder, "current.json"), true);
    }
}

/// <summary>
/// One Tick queues the game folders' new public scans, uploads them, marks receipts, writes reference prices into the
/// plug-in and keeps the storage budget. Changed and UpdateRequired may be raised off the UI thread.
/// </summary>
internal sealed class SyncEngine(Preferences settings, HttpMessageHandler? handler = null) : IDisposable
{
    internal const string Site = "https://www.garsania.com";
    private readonly HttpClient client = handler is null ? new HttpClient { Timeout = TimeSpan.FromSeconds(60) } : new HttpClient(handler, false);
    private readonly Dictionary<string, long> nextPrices = [];
    private ClientUpdateRequirement? required;
    private long nextPluginCheck;
    internal event Action? Changed;
    internal event Action<ClientUpdateRequirement>? UpdateRequired;
    internal string State { get; private set; } = "等待同步";
    internal bool PluginUpdateAvailable { get; private set; }
    internal static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    internal void Retry() { foreach (var transfer in settings.Transfers) { transfer.RetryAt = 0; } }
    internal void CompleteRequiredUpdate() => required = null;
    public void Dispose() => client.Dispose();

    internal async Task Tick(bool force = false)
    {
        if (!settings.Consent) { return; }
        var shown = Shown;
        Games.ClearReloadAfterExit();
        if (force || Now >= nextPluginCheck) { await CheckPlugin(); }
        var full = Discover();
        var failed = 0;
        foreach (var transfer in settings.Transfers.Where(t => t.Pending && (force || t.RetryAt <= Now)).ToArray())
        {
            if (required is not null) { break; }
            if (!await Upload(transfer)) { failed++; }
        }
        await Receipts();
        await ReferencePrices(force);
        StorageBudget.Maintain(settings, Now, false);
        var pending = settings.Transfers.Count(t => t.Pending);
        State = required is not null ? "版本过低 · 上传已暂停 · 本地扫描保留" : full ? "本地队列已满，新扫描暂留在游戏存档中，稍后再同步" : failed > 0 ? $"{failed} 个扫描上传失败，稍后自动重试" : pending > 0 ? $"{pending} 个扫描等待上传" : "同步正常，等待新的拍卖行扫描";
        LocalStore.Save(settings);
        if (Shown != shown) { Changed?.Invoke(); }
    }

    /// <summary>
    /// What the window shows of the engine: the plug-in version, the state line and each transfer's status and detail.
    /// </summary>
    private string Shown => PluginUpdates.Version + "\n" + State + "\n" + string.Join("\n", settings.Transfers.Select(t => $"{t.Id} {t.Status} {t.Detail}"));

    /// <summary>
    /// Queues each new public scan of the saved game folders; true when one must wait in the game's file for room.
    /// </summary>
    private bool Discover()
    {
        Directory.CreateDirectory(LocalStore.Queue);
        foreach (var transfer in settings.Transfers.Where(t => t.DiscoveredAt == 0)) { transfer.DiscoveredAt = Now; }
        var full = false;
        var known = settings.Transfers.Select(t => t.Id).ToHashSet();
        var files = settings.GameFolders.Select(folder => Path.Combine(folder, "WTF", "Account")).Where(Directory.Exists).SelectMany(Directory.GetDirectories).Select(account => Path.Combine(account, "SavedVariables", "MELTATO.lua")).Where(File.Exists);
        foreach (var (transfer, body) in files.SelectMany(file => ScanReader.Parse(File.ReadAllText(file))).ToArray())
        {
            if (body is null || known.Contains(transfer.Id) || settings.CompletedReceipts.ContainsKey(transfer.Id)) { continue; }
            var size = Encoding.UTF8.GetByteCount(body);
            if (size > 15 * 1024 * 1024 || !StorageBudget.CanAccept(settings, size)) { full = true; continue; }
            File.WriteAllText(transfer.PayloadFile, body);
            transfer.DiscoveredAt = Now;
            settings.Transfers.Add(transfer);
            known.Add(transfer.Id);
        }
        return full;
    }

    private async Task<bool> Upload(Transfer transfer)
    {
        try
        {
            var body = await File.ReadAllTextAsync(transfer.PayloadFile);
            transfer.UploadStartedAt = Now;
            using var response = await Send(() =>
            {
                var request = AccountLogin.Sign(new HttpRequestMessage(HttpMethod.Post, Site + "/api/assistant/scans") { Content = new StringContent(body, Encoding.UTF8, "text/plain") }, settings);
                request.Headers.Add("X-MeltaTo-Version", SoftwareUpdate.VersionNumber);
                request.Headers.TryAddWithoutValidation("X-MeltaTo-Addon", PluginUpdates.Version);
                return request;
            });
            if (response.StatusCode == System.Net.HttpStatusCode.UpgradeRequired && ClientUpdateRequirement.Parse(await response.Content.ReadAsStringAsync()) is { } requirement)
            {
                required = requirement;
                UpdateRequired?.Invoke(requirement);
                return true;
            }
            response.EnsureSuccessStatusCode();
            transfer.Status = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("inserted").GetBoolean() ? "上传成功" : "已跳过";
            transfer.ServerReceivedAt = Now;
            transfer.Detail = $"同步用时 {Now - transfer.DiscoveredAt} 秒";
            StorageBudget.TryDeletePayload(transfer);
            return true;
        }
        catch (Exception ex)
        {
            transfer.Failures++;
            transfer.RetryAt = Now + Math.Min(3600, 15L << Math.Min(transfer.Failures, 8));
            transfer.Detail = "上传失败，将自动重试：" + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Sends with the device token, enrolling first when none is held or it has expired, and again after a 401.
    /// </summary>
    private async Task<HttpResponseMessage> Send(Func<HttpRequestMessage> create)
    {
        for (var attempt = 0; ; attempt++)
        {
            using var request = create();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await Device());
            var response = await client.SendAsync(request);
            if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized || attempt > 0) { return response; }
            response.Dispose();
            settings.DeviceToken = "";
        }
    }

    private async Task<string> Device()
    {
        if (settings.DeviceToken.Length > 0 && settings.DeviceTokenExpiresAt > Now) { return LocalStore.Unprotect(settings.DeviceToken); }
        using var response = await client.PostAsJsonAsync(Site + "/api/assistant/enroll", new { platform = "mac-arm64", version = SoftwareUpdate.VersionNumber });
        response.EnsureSuccessStatusCode();
        var answer = await response.Content.ReadFromJsonAsync<JsonElement>();
        var token = answer.GetProperty("token").GetString() ?? throw new InvalidDataException("设备登记无效");
        settings.DeviceToken = LocalStore.Protect(token);
        settings.DeviceTokenExpiresAt = answer.GetProperty("expires_at").GetInt64();
        return token;
    }

    private async Task Receipts()
    {
        var waiting = settings.Transfers.Where(t => t.Status == "上传成功").Take(50).ToDictionary(t => t.Id);
        if (waiting.Count == 0) { return; }
        try
        {
            using var response = await Send(() => new HttpRequestMessage(HttpMethod.Get, Site + "/api/assistant/receipts?ids=" + string.Join(",", waiting.Keys)));
            response.EnsureSuccessStatusCode();
            foreach (var receipt in (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("receipts").EnumerateArray())
            {
                if (waiting.TryGetValue(receipt.GetProperty("id").GetString() ?? "", out var transfer)) { transfer.Status = "已收录"; transfer.ProcessedAt = receipt.GetProperty("processed_at").GetInt64(); }
            }
        }
        catch (Exception) { /* Receipts are asked for again on the next tick. */ }
    }

    /// <summary>
    /// At most once an hour for a market, the prices of the newest transfer's market are written into every saved game
    /// folder that has the plug-in. A failed request leaves the files as they were.
    /// </summary>
    private async Task ReferencePrices(bool force)
    {
        var market = settings.Transfers.MaxBy(t => t.Timestamp)?.Market;
        var addons = settings.GameFolders.Select(folder => Path.Combine(folder, "Interface", "AddOns", "MELTATO")).Where(Directory.Exists).ToArray();
        if (market is null || addons.Length == 0 || (!force && nextPrices.GetValueOrDefault(market) > Now)) { return; }
        nextPrices[market] = Now + 3600;
        try
        {
            using var response = await Send(() => new HttpRequestMessage(HttpMethod.Get, Site + "/api/assistant/reference-prices?market=" + Uri.EscapeDataString(market)));
            response.EnsureSuccessStatusCode();
            var lua = HistoryTable(market, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("items"), Now);
            foreach (var addon in addons) { File.WriteAllText(Path.Combine(addon, "MeltaToHistory.lua"), lua); }
        }
        catch (Exception) { /* Asked for again in an hour. */ }
    }

    /// <summary>
    /// One market's Lua table; hourly points older than 48 hours and daily points older than 30 days are left out.
    /// </summary>
    private static string HistoryTable(string market, JsonElement items, long now)
    {
        var lua = new StringBuilder($"MeltaToHistoryDB = {{ [\"market\"] = \"{market}\", [\"updated\"] = {now}, [\"items\"] = {{ ");
        foreach (var item in items.EnumerateObject().Where(item => long.TryParse(item.Name, out _)))
        {
            lua.Append($"[{long.Parse(item.Name)}] = {{ ");
            foreach (var (name, window) in new[] { ("hourly", 48 * 3600L), ("daily", 30 * 86400L) })
            {
                var points = item.Value.TryGetProperty(name, out var list) ? list.EnumerateArray().Select(point => (time: point[0].GetInt64(), price: point[1].GetInt64())).Where(point => point.time >= now - window) : [];
                lua.Append($"[\"{name}\"] = {{ {string.Join(", ", points.Select(point => $"{{ {point.time}, {point.price} }}"))} }}, ");
            }
            lua.Append("}, ");
        }
        return lua.Append("} }\n").ToString();
    }

    /// <summary>
    /// Refreshes the plug-in through this engine's client; a failure never stops the uploads.
    /// </summary>
    private async Task CheckPlugin()
    {
        nextPluginCheck = Now + 12 * 3600;
        try
        {
            await PluginUpdates.Refresh(true, client);
            PluginUpdateAvailable = settings.GameFolders.Any(folder => Games.PluginStatus(folder) == "可更新");
        }
        catch (Exception) { /* Checked again in 12 hours or when forced. */ }
    }
}

/// <summary>
/// Signs the account in through the browser; the token is kept sealed in LocalAccountToken.
/// </summary>
internal sealed class AccountLogin(Preferences settings, HttpMessageHandler? handler = null) : IDisposable
{
    private readonly HttpClient client = handler is null ? new HttpClient { Timeout = TimeSpan.FromSeconds(30) } : new HttpClient(handler, false);

    public void Dispose() => client.Dispose();

    /// <summary>
    /// Adds the signed-in account's token as X-MeltaTo-Account.
    /// </summary>
    internal static HttpRequestMessage Sign(HttpRequestMessage request, Preferences settings)
    {
        if (settings.LocalAccountToken.Length > 0) { request.Headers.Add("X-MeltaTo-Account", LocalStore.Unprotect(settings.LocalAccountToken)); }
        return request;
    }

    /// <summary>
    /// Opens the sign-in page and polls every 2 seconds until the site approves, the code expires, or the token is
    /// cancelled or 10 minutes pass.
    /// </summary>
    internal async Task Login(CancellationToken cancel)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        limit.CancelAfter(TimeSpan.FromMinutes(10));
        using var started = await client.PostAsync(SyncEngine.Site + "/api/assistant/login", null, limit.Token);
        started.EnsureSuccessStatusCode();
        var login = await started.Content.ReadFromJsonAsync<JsonElement>(limit.Token);
        var code = login.GetProperty("code").GetString();
        Links.Open(login.GetProperty("url").GetString() ?? "");
        while (true)
        {
            using var poll = await client.PostAsJsonAsync(SyncEngine.Site + "/api/assistant/login/poll", new { code }, limit.Token);
            if (poll.StatusCode == System.Net.HttpStatusCode.Gone) { throw new InvalidOperationException("登录链接已过期，请重新登录"); }
            poll.EnsureSuccessStatusCode();
            if (poll.StatusCode == System.Net.HttpStatusCode.OK)
            {
                var account = await poll.Content.ReadFromJsonAsync<JsonElement>(limit.Token);
                settings.LocalAccountToken = LocalStore.Protect(account.GetProperty("token").GetString() ?? "");
                settings.LocalAccountEmail = account.GetProperty("email").GetString() ?? "";
                LocalStore.Save(settings);
                return;
            }
            await Task.Delay(TimeSpan.FromSeconds(2), limit.Token);
        }
    }

    internal async Task Logout()
    {
        try
        {
            using var response = await client.SendAsync(Sign(new HttpRequestMessage(HttpMethod.Post, SyncEngine.Site + "/api/assistant/logout"), settings));
            response.EnsureSuccessStatusCode();
        }
        finally { SignOut(); }
    }

    /// <summary>
    /// A token that the site no longer knows signs the account out; a failed request throws.
    /// </summary>
    internal async Task Validate()
    {
        if (settings.LocalAccountToken.Length == 0) { return; }
        using var response = await client.SendAsync(Sign(new HttpRequestMessage(HttpMethod.Get, SyncEngine.Site + "/api/assistant/account"), settings));
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) { SignOut(); return; }
        response.EnsureSuccessStatusCode();
    }

    internal async Task<string> OpenWebsite()
    {
        if (settings.LocalAccountToken.Length == 0) { return SyncEngine.Site + "/"; }
        using var response = await client.SendAsync(Sign(new HttpRequestMessage(HttpMethod.Post, SyncEngine.Site + "/api/assistant/website"), settings));
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("url").GetString() ?? SyncEngine.Site + "/";
    }

    private void SignOut()
    {
        settings.LocalAccountToken = "";
        settings.LocalAccountEmail = "";
        LocalStore.Save(settings);
    }
}
