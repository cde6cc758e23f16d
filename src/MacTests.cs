using System.Text;
using System.IO.Compression;
using System.Security.Cryptography;

namespace GarsaNia;

// Runnable without display. Network calls use mocks.
internal static class MacTests
{
    /// <summary>
    /// The first failed check throws and stops the run, so later checks never execute against a
    /// broken state. Passing checks print one line each.
    /// </summary>
    private static void Check(bool value, string name) { if (!value) { throw new Exception(name); } Console.WriteLine($"PASS {name}"); }

    /// <summary>
    /// The first request gets 429 Too Many Requests. The second must ask for a Range starting at
    /// 4096, or it throws. It then returns the rest of the payload: for 32768 bytes, that is 28672
    /// bytes with Content-Range 4096-32767/32768.
    /// </summary>
    private sealed class ResumeHttp(byte[] payload) : HttpMessageHandler
    {
        internal int Calls;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Calls++;
            if (Calls == 1) { return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.TooManyRequests)); }
            long? offset = request.Headers.Range?.Ranges.Single().From;
            if (offset != 4096) { throw new Exception("Mac resume offset mismatch"); }
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.PartialContent) { Content = new ByteArrayContent(payload.Skip(4096).ToArray()) };
            response.Content.Headers.ContentRange = new(4096, payload.Length - 1, payload.Length);
            return Task.FromResult(response);
        }
    }

    /// <summary>
    /// The response depends on the path suffix: "/enroll" gets a token, "/receipts" gets an empty
    /// list, and anything else gets an inserted flag. Calls and the last account header persist
    /// across engines because the same instance is reused.
    /// </summary>
    private sealed class MockHttp : HttpMessageHandler
    {
        internal int Calls;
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
        // This must run before any LocalStore use. A unique temp root keeps the self-test away
        // from real user data and from earlier runs.
        LocalStore.Root = Path.Combine(Path.GetTempPath(), "meltato-mac-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(LocalStore.Root);
        PluginUpdateTests.Run(Check);
        OperationsTelemetryTests.Run(Check);
        var fresh = new Preferences();
        // The order matters. A pending observation must be saved and reloaded before the installed
        // launch can turn it into "observed".
        MacInstallation.Observe(fresh, false, false);
        Check(fresh.InstallationObservation == "pending", "Downloads launch does not count installation");
        LocalStore.Save(fresh);
        var standard = LocalStore.Load();
        MacInstallation.Observe(standard, true, true);
        Check(standard.InstallationObservation == "observed", "new setup can move to Applications after first launch");
        LocalStore.Save(standard);
        var persisted = LocalStore.Load();
        MacInstallation.Observe(persisted, true, true);
        Check(persisted.InstallationObservation == "observed", "installation observation survives restart without a new file");
        // A preference that never recorded a pending observation must not become "observed", even
        // from an installed path.
        var legacy = new Preferences();
        MacInstallation.Observe(legacy, true, true);
        Check(legacy.InstallationObservation == "unknown", "legacy update or recovered data cannot fabricate new installation");
        Check(MacInstallation.IsInstalledLaunch("/Applications/MeltaToAssistant.app/Contents/MacOS/MeltaToAssistantCore", "/Users/test") && MacInstallation.IsInstalledLaunch("/Users/test/Applications/MeltaToAssistant.app/Contents/MacOS/MeltaToAssistantCore", "/Users/test"), "system and user Applications bundles recognized");
        // Paths are rejected if they start outside Applications, use ".." to escape it, or sit
        // under an AppTranslocation folder.
        Check(!MacInstallation.IsInstalledLaunch("/Users/test/Downloads/MeltaToAssistant.app/Contents/MacOS/MeltaToAssistantCore", "/Users/test") && !MacInstallation.IsInstalledLaunch("/Applications/../Downloads/MeltaToAssistant.app/Contents/MacOS/MeltaToAssistantCore", "/Users/test") && !MacInstallation.IsInstalledLaunch("/Applications/AppTranslocation/MeltaToAssistant.app/Contents/MacOS/MeltaToAssistantCore", "/Users/test"), "Downloads traversal and translocated launches excluded");
        SyncFailureTests.Run(Check);
        UploadPreflightTests.Run(Check);
        ReferencePriceTests.Run(Check);
        HistoryRetentionTests.Run(Check);
        var requirement = ClientUpdateRequirement.Parse("{\"detail\":{\"code\":\"version_too_low\",\"minimum_assistant_version\":\"0.3.99\",\"minimum_addon_version\":\"0.3.99\"}}");
        Check(requirement?.MinimumAssistantVersion == "0.3.99" && requirement.MinimumAddonVersion == "0.3.99" && requirement.DisplayText().Contains("更新前上传已暂停，本地扫描会保留。"), "Mac parses mandatory client and addon update requirements");
        bool traversal = false;
        // Resolving PayloadFile is expected to throw for an Id that climbs out of the queue
        // directory.
        try { _ = new Transfer { Id = "../../outside" }.PayloadFile; }
        catch (InvalidDataException) { traversal = true; }
        Check(traversal, "queue paths remain inside managed queue");

        // The async save starts first and the sync save second. After both finish, the later value
        // must be the one on disk.
        var first = LocalStore.SaveAsync(new Preferences { LocalAccountEmail = "older" });
        LocalStore.Save(new Preferences { LocalAccountEmail = "newer" });
        first.GetAwaiter().GetResult();
        Check(LocalStore.Load().LocalAccountEmail == "newer", "settings saves preserve newest state");
        var token = LocalStore.Protect("test-device-token");
        Check(token != "test-device-token" && LocalStore.Unprotect(token) == "test-device-token", "local credential encryption roundtrip");
        // The client folder sits two levels below the searched root, so discovery has to look
        // inside nested "_forever_" folders.
        var mainClient = Path.Combine(LocalStore.Root, "World of Warcraft");
        var catalogClient = Path.Combine(mainClient, "_forever_");
        Directory.CreateDirectory(Path.Combine(catalogClient, "World of Warcraft Classic.app"));
        Check(Games.Find([mainClient]).Contains(catalogClient), "native Mac client discovery before first game login");
        var forever = Path.Combine(mainClient, "other", "_forever_");
        Directory.CreateDirectory(Path.Combine(forever, "World of Warcraft.app"));
        Check(Games.Find([forever]).Contains(forever), "Forever client discovered");
        // With an empty manual choice, Forever wins over beta. A non-empty manual choice is kept
        // as is.
        Check(Games.DefaultFolder([Path.Combine(mainClient, "_classic_beta_"), forever], "") == forever, "Forever selected before beta");
        Check(Games.DefaultFolder([catalogClient, forever], catalogClient) == catalogClient, "manual selection retained");
        string[] legacySettings = { catalogClient, "WTF", "Account", "TEST", "SavedVariables" };
        string legacyDirectory = Path.Combine(legacySettings);
        Directory.CreateDirectory(legacyDirectory);
        // The legacy SavedVariables file is written before Install so migration can be checked
        // byte for byte, and again after a repeat install.
        File.WriteAllText(Path.Combine(legacyDirectory, "AuctionArbitrageScanner.lua"), "private data kept");
        // This stub replaces process detection so results do not depend on whether a game is
        // actually running.
        Games.ClientRunning = () => false;
        Games.Install(catalogClient);
        Check(Games.PluginMatches(catalogClient), "install all downloaded MELTATO modules");
        Check(File.ReadAllText(Path.Combine(legacyDirectory, "MELTATO.lua")) == "private data kept", "legacy settings migrated intact");
        Games.Install(catalogClient);
        Check(File.ReadAllText(Path.Combine(legacyDirectory, "MELTATO.lua")) == "private data kept", "repeat install preserves settings");
        Games.ClientRunning = () => true;
        string[] code = { catalogClient, "Interface", "AddOns", "MELTATO", "MeltaToUI.lua" };
        // Appending makes the installed add-on differ, which forces a code update while the client
        // reports running.
        File.AppendAllText(Path.Combine(code), "old code");
        Games.Install(catalogClient);
        Check(Games.PluginMatches(catalogClient) && Games.ReloadRequired, "running game permits code update with reload");
        Games.ClientRunning = () => false;
        // Running state and the reload flag are reset so later steps start from an idle client.
        Games.ClearReloadAfterExit();
        // The input holds a second table alongside the scan, and its contents must not appear in
        // the upload body.
        var scanPayload = ScanReader.Parse("AuctionArbitrageDB = { [\"scans\"] = { { [\"market\"] = \"Classic Beta PvE|Horde|test\", [\"timestamp\"] = 1792000000, [\"listingCount\"] = 1, [\"data\"] = \"123,1,100\" } } } MeltaToLedgerDB = { [\"secret\"] = \"private ledger\" }").Single();
        Check(!scanPayload.Body.Contains("private ledger"), "private ledger never enters public upload payload");
        Directory.CreateDirectory(LocalStore.Queue);
        File.WriteAllText(scanPayload.Transfer.PayloadFile, scanPayload.Body);
        // Saving blank preferences simulates lost settings. Only the queued payload file is left
        // to rebuild the transfer from.
        LocalStore.Save(new Preferences());
        var recovered = LocalStore.Load();
        Check(recovered.Transfers.Count == 1, "pending scan recovers after settings loss");

        var http = new MockHttp();
        // With consent off, the tick must make no HTTP call at all.
        recovered.Consent = false;
        using (var engine = new SyncEngine(recovered, http))
        {
            engine.Tick(false).GetAwaiter().GetResult();
        }
        Check(http.Calls == 0, "no upload without consent");
        recovered.Consent = true;
        recovered.LocalAccountToken = LocalStore.Protect("test-account");
        using (var engine = new SyncEngine(recovered, http))
        {
            engine.Tick(false).GetAwaiter().GetResult();
        }
        Check(recovered.Transfers[0].Status == "上传成功" && !File.Exists(scanPayload.Transfer.PayloadFile), "confirmed uploads removed immediately");
        Check(http.Account == "test-account", "Mac contribution carries the same verified account credential as Windows");

        // Timestamp 1 makes this unsent scan as old as possible. The id is 64 characters so it
        // passes queue path checks.
        var futurePayload = new Transfer { Id = new string('b', 64), Status = "等待上传", Timestamp = 1 };
        File.WriteAllText(futurePayload.PayloadFile, "pending");
        recovered.Transfers.Add(futurePayload);
        // 691200 seconds is 8 days ahead of now. It is enough to expire the confirmed upload,
        // while the pending scan must still be kept.
        StorageBudget.Maintain(recovered, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 691200, true);
        Check(!File.Exists(scanPayload.Transfer.PayloadFile) && File.Exists(futurePayload.PayloadFile) && recovered.Transfers.Contains(futurePayload), "expiry deletes confirmed payload only; unsent scan survives");
        Check(recovered.CompletedReceipts.ContainsKey(scanPayload.Transfer.Id), "receipt prevents expired payload reimport");
        Check(!SoftwareUpdate.Trusted(new Uri("https://evil.example/static/mac/a.zip")) && !SoftwareUpdate.Trusted(new Uri("http://www.garsania.com/static/mac/a.zip")) && SoftwareUpdate.Trusted(new Uri("https://www.garsania.com/static/mac/a.zip")), "update source restricted to official HTTPS Mac channel");
        Check(!SoftwareUpdate.IsNewer(SoftwareUpdate.VersionNumber), "no same-version update loop");

        var bad = Path.Combine(LocalStore.Root, "bad.zip");
        // This archive entry climbs two levels above the bundle folder, and Extract must refuse it
        // with an IOException.
        using (var archive = ZipFile.Open(bad, ZipArchiveMode.Create)) { archive.CreateEntry("MeltaToAssistant.app/../../escape"); }
        bool rejected = false;
        try { SoftwareUpdate.Extract(bad, Path.Combine(LocalStore.Root, "extract"), null); }
        catch (IOException) { rejected = true; }
        Check(rejected, "update path traversal rejected");

        // The 32 KiB pattern repeats every 251 bytes. Since 4096 is not a multiple of 251,
        // resuming at the wrong offset changes the content and fails the hash.
        var packageBytes = Enumerable.Range(0, 32 * 1024).Select(n => (byte)(n % 251)).ToArray();
        var partial = Path.Combine(LocalStore.Root, "resume.zip");
        // The first 4096 bytes are pre-written to look like an interrupted download, which is
        // where the resume must start.
        File.WriteAllBytes(partial, packageBytes.Take(4096).ToArray());
        var progress = new List<string>();
        var resumeHttp = new ResumeHttp(packageBytes);
        using (var client = new HttpClient(resumeHttp))
        {
            PackageDownload.Fetch(client, new Uri("https://www.garsania.com/static/mac/test.zip"), partial, packageBytes.Length, Convert.ToHexString(SHA256.HashData(packageBytes)), progress.Add, "下载测试", 3, 2000, 1, CancellationToken.None).GetAwaiter().GetResult();
        }
        // Two calls means one throttled request plus one resumed request, with no restart from
        // zero.
        Check(resumeHttp.Calls == 2 && File.ReadAllBytes(partial).SequenceEqual(packageBytes), "Mac download retries 429 and resumes saved byte offset");
        Check(progress.Any(x => x.Contains("自动重试")) && progress.Any(x => x.Contains("/s") && x.Contains("剩余约")), "Mac download reports retry speed and remaining time");

        var zip = Path.Combine(LocalStore.Root, "good.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // Two entries under the bundle folder are enough for a valid extraction with progress
            // output.
            using (var writer = new StreamWriter(archive.CreateEntry("MeltaToAssistant.app/Contents/Info.plist").Open())) { writer.Write("test"); }
            using (var writer = new StreamWriter(archive.CreateEntry("MeltaToAssistant.app/Contents/MacOS/TorviTia").Open())) { writer.Write("test"); }
        }
        progress.Clear();
        SoftwareUpdate.Extract(zip, Path.Combine(LocalStore.Root, "valid"), progress.Add);
        Check(progress.Any(x => x.Contains("100%") && x.Contains("/s")), "Mac extraction reports completion and processing speed");

        var runtime = Path.Combine(LocalStore.Root, "runtime-fixture");
        Directory.CreateDirectory(Path.Combine(runtime, "host/fxr/9.0.20"));
        var runtimeFile = Path.Combine(runtime, "host/fxr/9.0.20/libhostfxr.dylib");
        File.WriteAllBytes(runtimeFile, packageBytes);
        // The manifest lists one file with its size and lowercase SHA-256 hex.
        var runtimeManifest = new MacRuntime.Manifest("9.0.20", "", 0, "", [new("host/fxr/9.0.20/libhostfxr.dylib", packageBytes.Length, Convert.ToHexString(SHA256.HashData(packageBytes)).ToLowerInvariant())]);
        Check(MacRuntime.Valid(runtime, runtimeManifest, _ => { }), "intact Mac runtime is reusable without network");
        // Zeros of the same length keep the size check passing, so only the hash can catch this.
        File.WriteAllBytes(runtimeFile, new byte[packageBytes.Length]);
        Check(!MacRuntime.Valid(runtime, runtimeManifest, _ => { }), "same-size corrupted runtime is rejected by SHA256");
        File.Delete(runtimeFile);
        Check(!MacRuntime.Valid(runtime, runtimeManifest, _ => { }), "missing runtime triggers repair instead of launch");
        Console.WriteLine("All Mac portable checks passed; macOS GUI, Gatekeeper and updater require real Mac testing.");
    }
}
