/*
 * Keeps the assistant's local state in a per-user application data folder: settings are read from
 * a JSON file, queued scan files in the queue subfolder are matched back to transfer records, and
 * every save writes the whole settings object back through a temporary file. Scan text is read
 * with regular expressions that pick flat tables carrying a data string. Each table gets an id
 * hashed from its market, timestamp and data, and that id also names its queued file. Saves are
 * numbered, so a late write of an older snapshot never replaces a newer one.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Net.Http.Json;

namespace GarsaNia;

/// <summary>
/// One queued scan and its upload progress; it sits in the preferences' transfer list, so all
/// public properties except the two ignored computed ones go into settings.json.
/// </summary>
internal sealed class Transfer {
    public string Id { get; set; } = "";
    public string Market { get; set; } = "";
    public string Status { get; set; } = "等待上传";
    public string Detail { get; set; } = "";
    public string QueueId { get; set; } = "";
    public long Timestamp { get; set; }
    public long DiscoveredAt { get; set; }
    public long UploadStartedAt { get; set; }
    public long ServerReceivedAt { get; set; }
    public int Count { get; set; }
    public long ProcessedAt { get; set; }
    public long CompletedAt { get; set; }
    /// <summary>
    /// Still needs uploading only while the status is none of the three finished ones and the
    /// queued file still exists on disk.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool Pending => Status is not ("上传成功" or "已收录" or "已跳过") && File.Exists(PayloadFile);
    /// <summary>
    /// Falls back to the scan timestamp when ProcessedAt is zero, and compares calendar days in
    /// local time.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool Today => DateTimeOffset.FromUnixTimeSeconds(ProcessedAt > 0 ? ProcessedAt : Timestamp).LocalDateTime.Date == DateTime.Today;
    public int Failures { get; set; }
    public int UploadRecoveryVersion { get; set; }
    public long RetryAt { get; set; }
    public string ScanSummaryStatus { get; set; } = "";
    public string ScanSummaryDetail { get; set; } = "";
    public long ScanSummaryAt { get; set; }
    public bool SummaryFallback { get; set; }
    public int SummaryAttempts { get; set; }
    public string PayloadFile {
        get {
            // Only ids of 1 to 128 letters, digits, underscores or hyphens may form a file name,
            // so a bad id can't point outside the queue folder.
            if (!Regex.IsMatch(Id ?? "", "\\A[A-Za-z0-9_-]{1,128}\\z")) throw new InvalidDataException("扫描编号无效，原始记录已保留");
            return InstallFiles.Child(LocalStore.Queue, Id + ".lua");
        }
    }
}

internal static class LocalStore {
    internal static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaNia", "Assistant");
    internal static string Queue => Path.Combine(Root, "queue");
    private static readonly object saveLock = new();
    private static long saveSequence, writtenSequence;
    internal static Preferences Load() {
        // Checked before the queue folder is created, so a first run is told apart from an install
        // that already has settings, a key or queued scans.
        bool existing = File.Exists(Path.Combine(Root, "settings.json")) || File.Exists(Path.Combine(Root, "device.key")) || (Directory.Exists(Queue) && Directory.EnumerateFiles(Queue, "*.lua").Any());
        Directory.CreateDirectory(Queue);
        var preferencesPath = Path.Combine(Root, "settings.json");
        Preferences p;
        // A settings file that can't be read stops loading instead of starting from defaults,
        // because the save at the end would overwrite it.
        try { p = File.Exists(preferencesPath) ? JsonSerializer.Deserialize<Preferences>(File.ReadAllText(preferencesPath)) ?? new() : new(); } catch { throw new InvalidDataException("本机配置无法读取。请保留文件并联系平台，避免覆盖待上传数据。"); }
        MacInstallation.Observe(p, existing, OperatingSystem.IsMacOS() && MacInstallation.IsInstalledLaunch(Environment.ProcessPath ?? "", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
        var seen = p.Transfers.Select(t => t.Id).ToHashSet();
        foreach (var f in Directory.EnumerateFiles(Queue, "*.lua")) {
            // Files over 15 MiB are not read or recovered.
            if (new FileInfo(f).Length > 15 * 1024 * 1024) continue;
            var id = Path.GetFileNameWithoutExtension(f);
            // Files already tracked, or already receipted as completed, are not added again.
            if (seen.Contains(id) || p.CompletedReceipts.ContainsKey(id)) continue;
            var item = ScanReader.Parse(File.ReadAllText(f)).FirstOrDefault();
            // Only the first table is parsed; an empty parse gives a null Transfer, and a file
            // whose hash doesn't match its name is left out.
            if (item.Transfer is { Id: var foundId } && foundId == id) { p.Transfers.Add(item.Transfer); seen.Add(id); }
        }
        // Iterates over a copy, because matching sibling folders are added to the same list inside
        // the loop.
        foreach (var folder in p.GameFolders.ToArray().Where(path => !Games.IsForeverFolder(path))) {
            var parent = Directory.GetParent(folder);
            if (parent == null) continue;
            var sibling = Path.Combine(parent.FullName, "_forever_");
            if (Games.IsClient(sibling)) p.GameFolders.Add(sibling);
        }
        Games.ForgetOtherFolders(p);
        Save(p); return p;
    }
    internal static void Save(Preferences preferences) {
        Games.ForgetOtherFolders(preferences);
        var seq = Interlocked.Increment(ref saveSequence);
        WriteSettings(Root, JsonSerializer.Serialize(preferences), seq);
    }
    internal static Task SaveAsync(Preferences preferences) {
        Games.ForgetOtherFolders(preferences);
        // The JSON is built on the caller's thread, so later changes to the preferences don't leak
        // into this write.
        var seq = Interlocked.Increment(ref saveSequence); string root = Root, json = JsonSerializer.Serialize(preferences);
        return Task.Run(() => WriteSettings(root, json, seq));
    }
    private static void WriteSettings(string root, string json, long seq) {
        lock (saveLock) {
            // Each save takes the next number. A write whose number is below the last one written
            // is dropped, so an older snapshot can't overwrite a newer one.
            if (seq < writtenSequence) return;
            Directory.CreateDirectory(InstallFiles.Child(root, "queue"));
            // The temporary file is moved over the old one, so settings.json is replaced whole by
            // one move.
            var preferencesPath = InstallFiles.Child(root, "settings.json"); InstallFiles.NoLinks(preferencesPath + ".tmp"); File.WriteAllText(preferencesPath + ".tmp", json, System.Text.Encoding.UTF8); File.Move(preferencesPath + ".tmp", preferencesPath, true);
            writtenSequence = seq;
        }
    }
    internal static string Protect(string token) => MacSecrets.Protect(token);
    internal static string Unprotect(string token) => MacSecrets.Unprotect(token);
}

internal static class ScanReader {
    /// <summary>
    /// Matches brace pairs with no nested braces that hold a data field whose string has no quote
    /// or backslash. Regex work is capped at ten seconds.
    /// </summary>
    private static readonly Regex Tables = new("\\{[^{}]*\\[\"data\"\\]\\s*=\\s*\"[^\"\\\\]*\"[^{}]*\\}", RegexOptions.Compiled, TimeSpan.FromSeconds(10));
    internal static string Field(string table, string key) => Regex.Match(table, "\\[\"" + Regex.Escape(key) + "\"\\]\\s*=\\s*\"([^\"\\\\]*)\"", RegexOptions.None, TimeSpan.FromSeconds(2)).Groups[1].Value;
    /// <summary>
    /// Yields 0 when the key is missing or the digits overflow a long, and Parse treats a zero
    /// timestamp as no scan.
    /// </summary>
    internal static long Number(string table, string key) => long.TryParse(Regex.Match(table, "\\[\"" + Regex.Escape(key) + "\"\\]\\s*=\\s*(\\d+)", RegexOptions.None, TimeSpan.FromSeconds(2)).Groups[1].Value, out var result) ? result : 0;
    internal static IEnumerable<(Transfer Transfer, string? Body)> Parse(string text) {
        foreach (Match match in Tables.Matches(text)) {
            var table = match.Value;
            var market = Field(table, "market"); var ts = Number(table, "timestamp");
            if (market.Length == 0 || ts == 0) continue;
            var data = Field(table, "data");
            // For market EU, timestamp 12345 and data abc, the hash input is "EU|12345|abc". This
            // gives 64 lowercase hex characters, which fit the id rule in PayloadFile.
            var id = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(market + "|" + ts + "|" + data))).ToLowerInvariant();
            // Listing counts above int.MaxValue are clamped before the cast. The body wraps the
            // one table in its own scans assignment.
            yield return (new Transfer { Id = id, Market = market, Timestamp = ts, Count = (int)Math.Min(int.MaxValue, Number(table, "listingCount")) }, "AuctionArbitrageDB = { [\"scans\"] = { " + table + " } }");
        }
    }
}
