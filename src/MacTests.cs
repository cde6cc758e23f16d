/*
 * Runs the command-line self-test: Run points LocalStore.Root at a fresh temporary folder, then
 * calls the check groups and a series of inline checks in a fixed order, and the first failed
 * Check throws and ends the run. Order matters because state is shared: PluginUpdateTests leaves a
 * downloaded plug-in current in the shared root, the later Games.Install steps copy those files,
 * and the static Games.ClientRunning hook and the settings object named recovered carry over from
 * step to step. HTTP handlers stand in for the site; FakeSite answers by path and records each
 * request, and the engine groups run under FakeSite.Isolated so their queues and settings stay
 * apart from the shared root.
 */
using System.Text;
using System.IO.Compression;
using System.Security.Cryptography;

namespace GarsaNia;

// Runnable without display. Network calls use mocks.
internal static class MacTests
{
    /// <summary>
    /// Throws with the check's name as the message, so nothing after a failed check runs; a pass
    /// prints a PASS line.
    /// </summary>
    private static void Check(bool value, string name) { if (!value) { throw new Exception(name); } Console.WriteLine($"PASS {name}"); }

    /// <summary>
    /// Serves a download in two calls: the first is refused with 429, and the second must resume
    /// from byte 4096 and gets the remaining bytes as 206 Partial Content.
    /// </summary>
    private sealed class ResumeHttp(byte[] payload) : HttpMessageHandler
    {
        internal int Calls;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Calls++;
            if (Calls == 1) { return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.TooManyRequests)); }
            // Fetch sets the Range from the partial file's length, so a 4096-byte file gives From
            // = 4096; any other offset throws, which ends the run.
            long? offset = request.Headers.Range?.Ranges.Single().From;
            if (offset != 4096) { throw new Exception("Mac resume offset mismatch"); }
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.PartialContent) { Content = new ByteArrayContent(payload.Skip(4096).ToArray()) };
            response.Content.Headers.ContentRange = new(4096, payload.Length - 1, payload.Length);
            return Task.FromResult(response);
        }
    }

    /// <summary>
    /// Answers every request with 200: enrolment gets a device token, receipts an empty list, and
    /// anything else {"inserted":true}, which also reaches the plug-in manifest request, where the
    /// body has no version or files, so Refresh throws and CheckPlugin swallows it.
    /// </summary>
    private sealed class MockHttp : HttpMessageHandler
    {
        internal int Calls;
        /// <summary>
        /// Holds the account header of the last request that carried one; within SyncEngine only
        /// scan uploads get it, through AccountLogin.Sign.
        /// </summary>
        internal string? Account;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Calls++;
            if (request.Headers.TryGetValues("X-MeltaTo-Account", out var values)) { Account = values.Single(); }
            string path = request.RequestUri!.AbsolutePath;
            string body = path.EndsWith("/enroll") ? "{\"token\":\"test-token\",\"device_id\":\"test\",\"expires_at\":1999999999}" : path.EndsWith("/receipts") ? "{\"receipts\":[]}" : "{\"inserted\":true}";
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    internal static void Run()
    {
        // LocalStore.Root is static and read on each use by PluginUpdates and the device key code,
        // so setting it first puts the downloaded plug-in and the key under this temporary folder.
        LocalStore.Root = Path.Combine(Path.GetTempPath(), "meltato-mac-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(LocalStore.Root);
        // Must come before the Games.Install steps: it leaves version 1.0.0 current in the shared
        // root, and Install throws while no version is current.
        PluginUpdateTests.Run(Check);
        OperationsTelemetryTests.Run(Check);
        var fresh = new Preferences();
        // A new setup first launched outside Applications: the empty observation becomes pending,
        // since existing and installedLaunch are both false.
        MacInstallation.Observe(fresh, false, false);
        Check(fresh.InstallationObservation == "pending", "Downloads launch does not count installation");
        LocalStore.Save(fresh);
        var standard = LocalStore.Load();
        // After the reload the value is pending, so a launch from Applications still moves it to
        // observed; existing only matters while the value is empty.
        MacInstallation.Observe(standard, true, true);
        Check(standard.InstallationObservation == "observed", "new setup can move to Applications after first launch");
        LocalStore.Save(standard);
        var persisted = LocalStore.Load();
        // An observed value is left as it is by every later call.
        MacInstallation.Observe(persisted, true, true);
        Check(persisted.InstallationObservation == "observed", "installation observation survives restart without a new file");
        var legacy = new Preferences();
        // An empty value with existing data becomes unknown, even on a launch from Applications.
        MacInstallation.Observe(legacy, true, true);
        Check(legacy.InstallationObservation == "unknown", "legacy update or recovered data cannot fabricate new installation");
        // Both roots pass because the rest of each path is an .app bundle followed by
        // Contents/MacOS/ and one file name.
        Check(MacInstallation.IsInstalledLaunch("/Applications/MeltaToAssistant.app/Contents/MacOS/MeltaToAssistantCore", "/Users/test") && MacInstallation.IsInstalledLaunch("/Users/test/Applications/MeltaToAssistant.app/Contents/MacOS/MeltaToAssistantCore", "/Users/test"), "system and user Applications bundles recognized");
        // GetFullPath turns /Applications/../Downloads into /Downloads, which starts with neither
        // root; the AppTranslocation path is refused by that folder name before the roots are
        // tried.
        Check(!MacInstallation.IsInstalledLaunch("/Users/test/Downloads/MeltaToAssistant.app/Contents/MacOS/MeltaToAssistantCore", "/Users/test") && !MacInstallation.IsInstalledLaunch("/Applications/../Downloads/MeltaToAssistant.app/Contents/MacOS/MeltaToAssistantCore", "/Users/test") && !MacInstallation.IsInstalledLaunch("/Applications/AppTranslocation/MeltaToAssistant.app/Contents/MacOS/MeltaToAssistantCore", "/Users/test"), "Downloads traversal and translocated launches excluded");
        // These groups run under their own roots; their CheckPlugin calls get 404 for the manifest
        // and fail quietly, so 1.0.0 stays current in the shared root.
        SyncFailureTests.Run(Check);
        UploadPreflightTests.Run(Check);
        ReferencePriceTests.Run(Check);
        HistoryRetentionTests.Run(Check);
        // Both minimum versions are read as strings, and DisplayText must end with the note that
        // uploads pause and local scans stay.
        var requirement = ClientUpdateRequirement.Parse("{\"detail\":{\"code\":\"version_too_low\",\"minimum_assistant_version\":\"0.3.99\",\"minimum_addon_version\":\"0.3.99\"}}");
        Check(requirement?.MinimumAssistantVersion == "0.3.99" && requirement.MinimumAddonVersion == "0.3.99" && requirement.DisplayText().Contains("更新前上传已暂停，本地扫描会保留。"), "Mac parses mandatory client and addon update requirements");
        bool traversal = false;
        // Only the exception type is checked: reading PayloadFile for an Id that climbs out of the
        // queue must throw InvalidDataException.
        try { _ = new Transfer { Id = "../../outside" }.PayloadFile; }
        catch (InvalidDataException) { traversal = true; }
        Check(traversal, "queue paths remain inside managed queue");

        // The asynchronous save of older data starts before the synchronous save of newer data and
        // is awaited only afterwards; the newer settings must be what Load returns.
        var first = LocalStore.SaveAsync(new Preferences { LocalAccountEmail = "older" });
        LocalStore.Save(new Preferences { LocalAccountEmail = "newer" });
        first.GetAwaiter().GetResult();
        Check(LocalStore.Load().LocalAccountEmail == "newer", "settings saves preserve newest state");
        // The protected form must differ from the input and read back to it.
        var token = LocalStore.Protect("test-device-token");
        Check(token != "test-device-token" && LocalStore.Unprotect(token) == "test-device-token", "local credential encryption roundtrip");
        var mainClient = Path.Combine(LocalStore.Root, "World of Warcraft");
        var catalogClient = Path.Combine(mainClient, "_forever_");
        // mainClient has no WTF folder; its _forever_ subfolder holds a folder matching IsClient's
        // .app pattern, and Find lists each root plus its direct subfolders, so this client is
        // found before any WTF folder exists.
        Directory.CreateDirectory(Path.Combine(catalogClient, "World of Warcraft Classic.app"));
        Check(Games.Find([mainClient]).Contains(catalogClient), "native Mac client discovery before first game login");
        var forever = Path.Combine(mainClient, "other", "_forever_");
        // Given directly as a root, the folder is kept because Find prepends each root to its own
        // subfolders.
        Directory.CreateDirectory(Path.Combine(forever, "World of Warcraft.app"));
        Check(Games.Find([forever]).Contains(forever), "Forever client discovered");
        // The beta folder need not exist, since DefaultFolder only orders names: with an empty
        // preference _forever_ ranks 0 and a name holding beta ranks 2, so forever wins.
        Check(Games.DefaultFolder([Path.Combine(mainClient, "_classic_beta_"), forever], "") == forever, "Forever selected before beta");
        // A preference present in the list is returned as is, before any ordering.
        Check(Games.DefaultFolder([catalogClient, forever], catalogClient) == catalogClient, "manual selection retained");
        string[] legacySettings = { catalogClient, "WTF", "Account", "TEST", "SavedVariables" };
        string legacyDirectory = Path.Combine(legacySettings);
        Directory.CreateDirectory(legacyDirectory);
        // An account with only the legacy saved-variables file, so the copy into MELTATO.lua can
        // be checked.
        File.WriteAllText(Path.Combine(legacyDirectory, "AuctionArbitrageScanner.lua"), "private data kept");
        // With no running client, Install ends with ReloadRequired false.
        Games.ClientRunning = () => false;
        // Writes each current plug-in file into Interface/AddOns and copies the legacy file,
        // because MELTATO.lua is absent.
        Games.Install(catalogClient);
        Check(Games.PluginMatches(catalogClient), "install all downloaded MELTATO modules");
        Check(File.ReadAllText(Path.Combine(legacyDirectory, "MELTATO.lua")) == "private data kept", "legacy settings migrated intact");
        // The second install leaves MELTATO.lua alone because it now exists.
        Games.Install(catalogClient);
        Check(File.ReadAllText(Path.Combine(legacyDirectory, "MELTATO.lua")) == "private data kept", "repeat install preserves settings");
        Games.ClientRunning = () => true;
        string[] code = { catalogClient, "Interface", "AddOns", "MELTATO", "MeltaToUI.lua" };
        // Appending makes the installed file's bytes differ from the download, so the next Install
        // rewrites it, and a change while the client runs sets ReloadRequired.
        File.AppendAllText(Path.Combine(code), "old code");
        Games.Install(catalogClient);
        Check(Games.PluginMatches(catalogClient) && Games.ReloadRequired, "running game permits code update with reload");
        // Reset so the later installs and engine ticks see no running client.
        Games.ClientRunning = () => false;
        // The chosen game folder is reached through a symbolic link, which the install follows.
        var linkTarget = Path.Combine(LocalStore.Root, "link-target", "_forever_");
        Directory.CreateDirectory(Path.Combine(linkTarget, "WTF"));
        var linkedClient = Path.Combine(Directory.CreateSymbolicLink(Path.Combine(LocalStore.Root, "linked"), Path.GetDirectoryName(linkTarget)!).FullName, "_forever_");
        Games.Install(linkedClient);
        // PluginStatus read through the link must report the current version, which needs the
        // MELTATO folder there and every file byte-equal to the download.
        Check(PluginUpdates.Files.All(file => File.Exists(Path.Combine(linkTarget, "Interface", "AddOns", file))) && Games.PluginStatus(linkedClient) == PluginUpdates.Version, "install into a game folder reached through a symbolic link");
        // ReloadRequired is still set from the running-client install; with ClientRunning false
        // this clears it.
        Games.ClearReloadAfterExit();
        // The save holds one public scan table and a separate ledger table; Parse must yield
        // exactly one scan, and its body must not carry the ledger's text.
        var scanPayload = ScanReader.Parse("AuctionArbitrageDB = { [\"scans\"] = { { [\"market\"] = \"Classic Beta PvE|Horde|test\", [\"timestamp\"] = 1792000000, [\"listingCount\"] = 1, [\"data\"] = \"123,1,100\" } } } MeltaToLedgerDB = { [\"secret\"] = \"private ledger\" }").Single();
        Check(!scanPayload.Body.Contains("private ledger"), "private ledger never enters public upload payload");
        Directory.CreateDirectory(LocalStore.Queue);
        // The payload goes straight into the queue with no settings entry for it.
        File.WriteAllText(scanPayload.Transfer.PayloadFile, scanPayload.Body);
        // Empty settings leave the scan only as a queue file; Load must bring it back as a
        // transfer.
        LocalStore.Save(new Preferences());
        var recovered = LocalStore.Load();
        Check(recovered.Transfers.Count == 1, "pending scan recovers after settings loss");

        var http = new MockHttp();
        // With Consent false, Tick returns before any other step, so the handler must see no
        // request at all.
        recovered.Consent = false;
        using (var engine = new SyncEngine(recovered, http))
        {
            engine.Tick(false).GetAwaiter().GetResult();
        }
        Check(http.Calls == 0, "no upload without consent");
        // With consent and an account token the tick enrols, uploads the recovered scan with the
        // account header, and removes the payload once the site answers inserted.
        recovered.Consent = true;
        recovered.LocalAccountToken = LocalStore.Protect("test-account");
        using (var engine = new SyncEngine(recovered, http))
        {
            engine.Tick(false).GetAwaiter().GetResult();
        }
        Check(recovered.Transfers[0].Status == "上传成功" && !File.Exists(scanPayload.Transfer.PayloadFile), "confirmed uploads removed immediately");
        Check(http.Account == "test-account", "Mac contribution carries the same verified account credential as Windows");

        // A transfer in the waiting status with its own payload file, to be kept through expiry.
        var futurePayload = new Transfer { Id = new string('b', 64), Status = "等待上传", Timestamp = 1 };
        File.WriteAllText(futurePayload.PayloadFile, "pending");
        recovered.Transfers.Add(futurePayload);
        // The clock is set eight days ahead (8 × 86400 = 691200 seconds); the unsent transfer and
        // its file must survive while the confirmed scan's Id moves into CompletedReceipts.
        StorageBudget.Maintain(recovered, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 691200, true);
        Check(!File.Exists(scanPayload.Transfer.PayloadFile) && File.Exists(futurePayload.PayloadFile) && recovered.Transfers.Contains(futurePayload), "expiry deletes confirmed payload only; unsent scan survives");
        // Discover skips any Id in CompletedReceipts, so the same scan read again from the game's
        // file is not queued a second time.
        Check(recovered.CompletedReceipts.ContainsKey(scanPayload.Transfer.Id), "receipt prevents expired payload reimport");
        // Only HTTPS on the site's own host passes: a foreign host and plain HTTP on the right
        // host are both refused.
        Check(!SoftwareUpdate.Trusted(new Uri("https://evil.example/static/mac/a.zip")) && !SoftwareUpdate.Trusted(new Uri("http://www.garsania.com/static/mac/a.zip")) && SoftwareUpdate.Trusted(new Uri("https://www.garsania.com/static/mac/a.zip")), "update source restricted to official HTTPS Mac channel");
        // The running version must not count as newer than itself.
        Check(!SoftwareUpdate.IsNewer(SoftwareUpdate.VersionNumber), "no same-version update loop");

        var bad = Path.Combine(LocalStore.Root, "bad.zip");
        // An entry whose name climbs out through .. must make Extract throw IOException.
        using (var archive = ZipFile.Open(bad, ZipArchiveMode.Create)) { archive.CreateEntry("MeltaToAssistant.app/../../escape"); }
        bool rejected = false;
        try { SoftwareUpdate.Extract(bad, Path.Combine(LocalStore.Root, "extract"), null); }
        catch (IOException) { rejected = true; }
        Check(rejected, "update path traversal rejected");

        // 32 KiB of patterned bytes, of which the first 4096 are written as an interrupted
        // download.
        var packageBytes = Enumerable.Range(0, 32 * 1024).Select(n => (byte)(n % 251)).ToArray();
        var partial = Path.Combine(LocalStore.Root, "resume.zip");
        File.WriteAllBytes(partial, packageBytes.Take(4096).ToArray());
        var progress = new List<string>();
        var resumeHttp = new ResumeHttp(packageBytes);
        using (var client = new HttpClient(resumeHttp))
        {
            // Three attempts with a first delay of 1 ms: the 429 is retried after min(2000, 1 <<
            // 0) = 1 ms, the range request then appends 28672 bytes, and the file's size and
            // SHA-256 must match.
            PackageDownload.Fetch(client, new Uri("https://www.garsania.com/static/mac/test.zip"), partial, packageBytes.Length, Convert.ToHexString(SHA256.HashData(packageBytes)), progress.Add, "下载测试", 3, 2000, 1, CancellationToken.None).GetAwaiter().GetResult();
        }
        Check(resumeHttp.Calls == 2 && File.ReadAllBytes(partial).SequenceEqual(packageBytes), "Mac download retries 429 and resumes saved byte offset");
        // The retry line and the final progress report, which is always made on reaching the
        // total, must both appear.
        Check(progress.Any(x => x.Contains("自动重试")) && progress.Any(x => x.Contains("/s") && x.Contains("剩余约")), "Mac download reports retry speed and remaining time");

        var zip = Path.Combine(LocalStore.Root, "good.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // A minimal bundle with Info.plist and one executable under Contents/MacOS.
            using (var writer = new StreamWriter(archive.CreateEntry("ValsaVio.app/Contents/Info.plist").Open())) { writer.Write("test"); }
            using (var writer = new StreamWriter(archive.CreateEntry("ValsaVio.app/Contents/MacOS/TorviTia").Open())) { writer.Write("test"); }
        }
        progress.Clear();
        // Extraction reports progress, and a line with 100% and a speed must appear.
        SoftwareUpdate.Extract(zip, Path.Combine(LocalStore.Root, "valid"), progress.Add);
        Check(progress.Any(x => x.Contains("100%") && x.Contains("/s")), "Mac extraction reports completion and processing speed");

        var runtime = Path.Combine(LocalStore.Root, "runtime-fixture");
        Directory.CreateDirectory(Path.Combine(runtime, "host/fxr/9.0.20"));
        var runtimeFile = Path.Combine(runtime, "host/fxr/9.0.20/libhostfxr.dylib");
        File.WriteAllBytes(runtimeFile, packageBytes);
        // The manifest lists one file with its size and lowercase SHA-256.
        var runtimeManifest = new MacRuntime.Manifest("9.0.20", "", 0, "", [new("host/fxr/9.0.20/libhostfxr.dylib", packageBytes.Length, Convert.ToHexString(SHA256.HashData(packageBytes)).ToLowerInvariant())]);
        Check(MacRuntime.Valid(runtime, runtimeManifest, _ => { }), "intact Mac runtime is reusable without network");
        // Same length, different content, so only the hash can tell it apart.
        File.WriteAllBytes(runtimeFile, new byte[packageBytes.Length]);
        Check(!MacRuntime.Valid(runtime, runtimeManifest, _ => { }), "same-size corrupted runtime is rejected by SHA256");
        // A missing file must also make Valid false.
        File.Delete(runtimeFile);
        Check(!MacRuntime.Valid(runtime, runtimeManifest, _ => { }), "missing runtime triggers repair instead of launch");
        Console.WriteLine("All Mac portable checks passed; macOS GUI, Gatekeeper and updater require real Mac testing.");
    }
}

/// <summary>
/// A site for the self-test groups: each request is answered by the given function and noted as "path?query bearer".
/// </summary>
internal sealed class FakeSite(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Each entry is path and query, a space, then the bearer token, or nothing after the space
    /// when none is set.
    /// </summary>
    internal readonly List<string> Requests = [];
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        Requests.Add(request.RequestUri!.PathAndQuery + " " + request.Headers.Authorization?.Parameter);
        return Task.FromResult(answer(request));
    }
    /// <summary>
    /// Matches by substring, so a path or a path with part of its query both count.
    /// </summary>
    internal int Count(string path) => Requests.Count(r => r.Contains(path));
    /// <summary>
    /// Builds a JSON response with the given number as its status.
    /// </summary>
    internal static HttpResponseMessage Json(string body, int status = 200) => new((System.Net.HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Enrols with the token "device", answers scans with the given status, and reference prices with one item of the
    /// asked market at the given points.
    /// </summary>
    internal static HttpResponseMessage Answer(HttpRequestMessage request, int scans = 200, string prices = "")
    {
        var path = request.RequestUri!.AbsolutePath;
        // Routes by path suffix; the 426 body names only an add-on minimum, so the assistant
        // minimum parses as null, and any other path, the plug-in manifest included, gets 404.
        return path.EndsWith("/enroll") ? Json("{\"token\":\"device\",\"device_id\":\"d\",\"expires_at\":4000000000}")
            : path.EndsWith("/scans") ? Json(scans == 426 ? "{\"detail\":{\"code\":\"version_too_low\",\"minimum_addon_version\":\"9.0\"}}" : "{\"inserted\":true}", scans)
            : path.EndsWith("/receipts") ? Json("{\"receipts\":[]}")
            : path.EndsWith("/reference-prices") ? Json("{\"market\":\"\",\"items\":{\"7\":" + prices + "}}") : Json("{}", 404);
    }

    /// <summary>
    /// Runs a group under its own LocalStore.Root, so the shared root's queue and settings stay as they were.
    /// </summary>
    internal static void Isolated(Action group)
    {
        var root = LocalStore.Root;
        LocalStore.Root = Path.Combine(root, "group-" + Guid.NewGuid().ToString("N"));
        // The finally restores the shared root even when a check throws, so Run's later steps use
        // it again.
        try { group(); } finally { LocalStore.Root = root; }
    }

    /// <summary>
    /// A game folder whose SavedVariables hold the given scans, with the MELTATO plug-in folder when plugin is set.
    /// </summary>
    internal static string Game(string name, bool plugin, params (string market, long timestamp)[] scans)
    {
        var folder = Path.Combine(LocalStore.Root, name);
        // One account, A, whose MELTATO.lua holds a scans table with one entry for each given
        // market and timestamp.
        Directory.CreateDirectory(Path.Combine(folder, "WTF", "Account", "A", "SavedVariables"));
        if (plugin) { Directory.CreateDirectory(Path.Combine(folder, "Interface", "AddOns", "MELTATO")); }
        File.WriteAllText(Path.Combine(folder, "WTF", "Account", "A", "SavedVariables", "MELTATO.lua"), "MELTATODB = { [\"scans\"] = { " + string.Concat(scans.Select(s => $"{{ [\"market\"] = \"{s.market}\", [\"timestamp\"] = {s.timestamp}, [\"data\"] = \"7,1,100\" }}, ")) + "} }");
        return folder;
    }
}

internal static class PluginUpdateTests
{
    internal static void Run(Action<bool, string> check)
    {
        var code = Encoding.UTF8.GetBytes("-- MELTATO\n");
        var (version, hash) = ("1.0.0", Convert.ToHexString(SHA256.HashData(code)).ToLowerInvariant());
        // The lambda reads version and hash when each request arrives, so reassigning them changes
        // what the next Refresh sees; every other path is answered with the file's bytes.
        var site = new FakeSite(request => request.RequestUri!.AbsolutePath.EndsWith("/meltato-latest.json")
            ? FakeSite.Json($"{{\"version\":\"{version}\",\"files\":[{{\"path\":\"MELTATO/MeltaToUI.lua\",\"size\":{code.Length},\"sha256\":\"{hash}\"}}]}}")
            : new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(code) });
        using var client = new HttpClient(site);
        // force skips the 12-hour gate, and the lowercase hash still matches because Fetch
        // compares hex ignoring case.
        PluginUpdates.Refresh(true, client).GetAwaiter().GetResult();
        check(PluginUpdates.Version == "1.0.0" && PluginUpdates.Files.Single() == "MELTATO/MeltaToUI.lua" && PluginUpdates.Bytes("MELTATO/MeltaToUI.lua").SequenceEqual(code), "plug-in downloaded and checked");
        (version, hash) = ("1.0.1", new string('0', 64));
        var refused = false;
        // The served bytes do not match this hash, so Fetch deletes the file and retries after 500
        // and 1000 ms; the third IOException escapes Refresh before current.json is written, so
        // 1.0.0 stays current.
        try { PluginUpdates.Refresh(true, client).GetAwaiter().GetResult(); }
        catch (IOException) { refused = true; }
        check(refused && PluginUpdates.Version == "1.0.0", "plug-in with a wrong hash refused, earlier version stays current");
    }
}

internal static class OperationsTelemetryTests
{
    internal static void Run(Action<bool, string> check) => FakeSite.Isolated(() =>
    {
        var settings = new Preferences { Consent = true, GameFolders = [FakeSite.Game("game", false, ("M", 1000))] };
        var changed = 0;
        // The first tick queues and uploads the scan and changes what Shown returns; the second
        // changes nothing shown, as the receipts list is empty and the state line repeats.
        using (var engine = new SyncEngine(settings, new FakeSite(request => FakeSite.Answer(request)))) { engine.Changed += () => changed++; engine.Tick().GetAwaiter().GetResult(); engine.Tick().GetAwaiter().GetResult(); }
        var transfer = settings.Transfers.Single();
        // The scan's timestamp 1000 is long past, so a time counted from the scan would be huge;
        // Detail[5..^2] strips the label and the unit to leave the seconds.
        check(transfer.Status == "上传成功" && transfer.Detail.StartsWith("同步用时 ") && long.Parse(transfer.Detail[5..^2]) < 60, "sync time counts from discovery, not from the scan");
        check(changed == 1, "a tick that changes nothing the window shows raises no Changed");
    });
}

internal static class SyncFailureTests
{
    internal static void Run(Action<bool, string> check) => FakeSite.Isolated(() =>
    {
        // status is read by the handler lambda on each request, so changing it steers later
        // answers.
        var status = 503;
        var site = new FakeSite(request => FakeSite.Answer(request, status));
        var settings = new Preferences { Consent = true, GameFolders = [FakeSite.Game("game", false, ("M", 1000))] };
        var required = 0;
        using var engine = new SyncEngine(settings, site);
        engine.UpdateRequired += _ => required++;
        engine.Tick().GetAwaiter().GetResult();
        // The 503 made Failures 1 and RetryAt Now + min(3600, 15 << 1) = Now + 30, so this second
        // tick sends nothing.
        engine.Tick().GetAwaiter().GetResult();
        var transfer = settings.Transfers.Single();
        check(site.Count("/scans") == 1 && transfer.Failures == 1 && transfer.RetryAt > SyncEngine.Now && transfer.Pending && transfer.Detail.Contains("503"), "failed upload keeps its payload and backs off");
        // Retry zeroes every RetryAt, so the next tick sends at once.
        engine.Retry();
        status = 426;
        engine.Tick().GetAwaiter().GetResult();
        // The 426 set the requirement; this forced tick breaks out of the upload loop before any
        // request, so the count stays 2 and UpdateRequired has fired once.
        engine.Tick(true).GetAwaiter().GetResult();
        check(site.Count("/scans") == 2 && required == 1 && transfer.Pending && engine.State.Contains("版本过低"), "Retry sends at once; version too low raises the update once and holds uploads");
        status = 200;
        // Clearing the requirement lets the next tick send; RetryAt is still 0 because the 426
        // path left it.
        engine.CompleteRequiredUpdate();
        engine.Tick().GetAwaiter().GetResult();
        check(transfer.Status == "上传成功" && !File.Exists(transfer.PayloadFile), "uploads resume after the required update");
    });
}

internal static class UploadPreflightTests
{
    internal static void Run(Action<bool, string> check) => FakeSite.Isolated(() =>
    {
        var site = new FakeSite(request => FakeSite.Answer(request));
        // The device token expired one second ago, so Device must enrol before the first upload.
        var settings = new Preferences { Consent = true, GameFolders = [FakeSite.Game("game", false, ("M", 1000))], DeviceToken = LocalStore.Protect("old"), DeviceTokenExpiresAt = SyncEngine.Now - 1 };
        Directory.CreateDirectory(LocalStore.Queue);
        // Fills the queue to StorageBudget.PendingCount, which the first check shows leaves no
        // room for the game's scan.
        for (var i = 0; i < StorageBudget.PendingCount; i++)
        {
            var waiting = new Transfer { Id = "waiting" + i, Timestamp = 1 };
            File.WriteAllText(waiting.PayloadFile, "x");
            settings.Transfers.Add(waiting);
        }
        using var engine = new SyncEngine(settings, site);
        engine.Tick().GetAwaiter().GetResult();
        // Only a version requirement outranks a full queue in the state line.
        check(settings.Transfers.All(t => t.Id.StartsWith("waiting")) && engine.State.Contains("队列已满"), "scan past the storage budget waits in the game's file");
        // Every scan request must carry the new bearer token device.
        check(site.Requests.FindIndex(r => r.Contains("/enroll")) < site.Requests.FindIndex(r => r.Contains("/scans")) && site.Requests.Where(r => r.Contains("/scans")).All(r => r.EndsWith(" device")), "expired device token renewed before upload");
        // The first tick's uploads free room, so this tick queues the game's scan and uploads it
        // in the same pass, since Discover runs before the upload loop.
        engine.Tick().GetAwaiter().GetResult();
        check(settings.Transfers.Any(t => t.Market == "M" && t.Status == "上传成功"), "waiting scan queued once there is room");
    });
}

internal static class ReferencePriceTests
{
    internal static void Run(Action<bool, string> check) => FakeSite.Isolated(() =>
    {
        var now = SyncEngine.Now;
        // One hourly point an hour old and one daily point a day old, both inside the 48-hour and
        // 30-day windows.
        var site = new FakeSite(request => FakeSite.Answer(request, prices: $"{{\"hourly\":[[{now - 3600},100]],\"daily\":[[{now - 86400},90]]}}"));
        var with = FakeSite.Game("with", true, ("Realm|Horde", now));
        var without = FakeSite.Game("without", false);
        using (var engine = new SyncEngine(new Preferences { Consent = true, GameFolders = [with, without] }, site)) { engine.Tick().GetAwaiter().GetResult(); }
        var history = File.ReadAllText(Path.Combine(with, "Interface", "AddOns", "MELTATO", "MeltaToHistory.lua"));
        // The | in the market is sent escaped as %7C.
        check(site.Count("reference-prices?market=Realm%7CHorde") == 1 && history.StartsWith("MeltaToHistoryDB = { [\"market\"] = \"Realm|Horde\"") && history.Contains($"[7] = {{ [\"hourly\"] = {{ {{ {now - 3600}, 100 }} }}, [\"daily\"] = {{ {{ {now - 86400}, 90 }} }}"), "reference prices written into the plug-in");
        // Nothing creates Interface in the folder without the plug-in.
        check(!Directory.Exists(Path.Combine(without, "Interface")), "no prices written where the plug-in is missing");
    });
}

internal static class HistoryRetentionTests
{
    internal static void Run(Action<bool, string> check) => FakeSite.Isolated(() =>
    {
        var now = SyncEngine.Now;
        // Points 49 hours and 31 days old fall outside the windows; those 47 hours and 29 days old
        // stay.
        var site = new FakeSite(request => FakeSite.Answer(request, prices: $"{{\"hourly\":[[{now - 49 * 3600},1],[{now - 47 * 3600},2]],\"daily\":[[{now - 31 * 86400},3],[{now - 29 * 86400},4]]}}"));
        // New has the later timestamp, so MaxBy picks its market and Old is never asked for.
        var game = FakeSite.Game("game", true, ("Old", now - 600), ("New", now));
        using (var engine = new SyncEngine(new Preferences { Consent = true, GameFolders = [game] }, site)) { engine.Tick().GetAwaiter().GetResult(); }
        var history = File.ReadAllText(Path.Combine(game, "Interface", "AddOns", "MELTATO", "MeltaToHistory.lua"));
        check(history.Contains(", 2 }") && history.Contains(", 4 }") && !history.Contains(", 1 }") && !history.Contains(", 3 }"), "expired hourly and daily points dropped");
        check(history.Contains("\"New\"") && !history.Contains("Old") && site.Count("reference-prices") == 1, "history holds only the current market");
    });
}
