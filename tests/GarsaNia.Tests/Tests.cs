/*
 * Runs the Mac assistant's tests headless under Avalonia and xUnit. TestApp.Root points the static
 * LocalStore.Root at a fresh temporary folder, so each test starts from empty settings. Parallel
 * runs are turned off because every test shares that static root. AccountLoginTests answer the
 * assistant's site calls from a FakeSite whose replies depend on the request path and on the
 * account header it is sent.
 */
using System.Net;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(GarsaNia.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarsaNia.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<MacApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>
    /// Uses a new GUID folder on every call, so settings from one test never leak into the next.
    /// </summary>
    internal static string Root()
    {
        LocalStore.Root = Path.Combine(Path.GetTempPath(), "garsania-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(LocalStore.Root);
        return LocalStore.Root;
    }
}

public sealed class AssistantTests
{
    [Fact]
    public void SelfTestPasses() => MacTests.Run();

    [AvaloniaFact]
    public void MainWindowShowsTheSavedGameFolder()
    {
        // The WTF subfolder is created so the saved folder looks like a game install. The caption
        // expected below ends in the text for an add-on that is not installed.
        var game = Path.Combine(TestApp.Root(), "World of Warcraft", "_forever_");
        Directory.CreateDirectory(Path.Combine(game, "WTF"));
        LocalStore.Save(new Preferences { GameFolders = [game] });
        var window = new MainWindow();
        window.Show();
        Assert.Contains(game, window.GetLogicalDescendants().OfType<ComboBox>().Single().Items);
        Assert.Contains(window.GetLogicalDescendants().OfType<TextBlock>(), text => text.Text == game + "  ·  插件：未安装");
        window.Close();
    }

    [AvaloniaFact]
    public void UnreadableSettingsAreNotOverwrittenByTheDefaults()
    {
        // Writes JSON that cannot be parsed, then changes the single check box, which would save
        // settings. The test passes only if the file still holds the broken text.
        var settings = Path.Combine(TestApp.Root(), "settings.json");
        File.WriteAllText(settings, "{broken");
        var window = new MainWindow();
        window.Show();
        var autoUpdate = window.GetLogicalDescendants().OfType<CheckBox>().Single();
        autoUpdate.IsChecked = autoUpdate.IsChecked != true;
        Assert.Equal("{broken", File.ReadAllText(settings));
        window.Close();
    }

    [AvaloniaFact]
    public void PreviewDrawsTheWindowIntoAPicture()
    {
        Program.PreviewPath = Path.Combine(TestApp.Root(), "out.png");
        try
        {
            var window = new MainWindow();
            window.Show();
            // Runs dispatcher jobs every 50 ms until the window is no longer visible, giving up
            // after 100 rounds, about 5 seconds. The assertion then checks the first four bytes of
            // the written file against the PNG signature.
            for (var waited = 0; window.IsVisible && waited < 100; waited++) { Thread.Sleep(50); Avalonia.Threading.Dispatcher.UIThread.RunJobs(); }
            Assert.Equal(0x89504E47, System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(File.ReadAllBytes(Program.PreviewPath)));
        }
        finally { Program.PreviewPath = null; }
    }
}

public sealed class AccountLoginTests
{
    private static string Account(HttpRequestMessage request) => request.Headers.TryGetValues("X-MeltaTo-Account", out var values) ? values.Single() : "";

    /// <summary>
    /// polls[0] is a counter that starts at 1 and indexes the status list. With [1, 202, 200], the
    /// first poll reads index 1 and gets 202, and the second reads index 2 and gets 200. Math.Min
    /// keeps any later poll at the last status. Any other path answers 204 when the account header
    /// is "account" and 401 otherwise.
    /// </summary>
    private static FakeSite Site(int[] polls) => new(request => request.RequestUri!.AbsolutePath switch
    {
        "/api/assistant/login" => FakeSite.Json("{\"code\":\"c\",\"url\":\"https://www.garsania.com/assistant/login?code=c\"}"),
        "/api/assistant/login/poll" => FakeSite.Json("{\"token\":\"account\",\"email\":\"user@example.com\"}", polls[Math.Min(polls.Length - 1, polls[0]++)]),
        "/api/assistant/account" => Account(request) == "account" ? FakeSite.Json("{\"email\":\"user@example.com\"}") : FakeSite.Json("{}", 401),
        "/api/assistant/website" => FakeSite.Json("{\"url\":\"https://www.garsania.com/?session=s\"}"),
        _ => FakeSite.Json("{}", Account(request) == "account" ? 204 : 401),
    });

    /// <summary>
    /// Puts the repository's stubs/bin, found from this source file's path, at the front of PATH.
    /// It joins them with ':', so programs the login starts resolve there first.
    /// </summary>
    private static void PutStandInBrowserOnPath([CallerFilePath] string file = "") => Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "../../stubs/bin")) + ":" + Environment.GetEnvironmentVariable("PATH"));

    [Fact]
    public async Task SignsInValidatesAndSignsOut()
    {
        PutStandInBrowserOnPath();
        TestApp.Root();
        var site = Site([1, 202, 200]);
        using var login = new AccountLogin(LocalStore.Load(), site);
        await login.Login(CancellationToken.None);
        Assert.Equal(("account", "user@example.com"), (LocalStore.Unprotect(LocalStore.Load().LocalAccountToken), LocalStore.Load().LocalAccountEmail));
        // Two polls are expected: one 202 while the code is pending, then one 200 that carries the
        // token.
        Assert.Equal(2, site.Count("/login/poll"));
        await login.Validate();
        Assert.Equal("user@example.com", LocalStore.Load().LocalAccountEmail);
        Assert.Equal("https://www.garsania.com/?session=s", await login.OpenWebsite());
        await login.Logout();
        Assert.Equal(("", ""), (LocalStore.Load().LocalAccountToken, LocalStore.Load().LocalAccountEmail));
        // Once signed out, the website link falls back to the bare site root, with no session.
        Assert.Equal("https://www.garsania.com/", await login.OpenWebsite());
    }

    [Fact]
    public async Task ExpiredCodeAndRevokedTokenLeaveTheAccountSignedOut()
    {
        PutStandInBrowserOnPath();
        TestApp.Root();
        var settings = LocalStore.Load();
        using var login = new AccountLogin(settings, Site([1, 410]));
        // The first poll answers 410, so the login throws and saves no token.
        await Assert.ThrowsAsync<InvalidOperationException>(() => login.Login(CancellationToken.None));
        Assert.Empty(LocalStore.Load().LocalAccountToken);
        // A token the fake site does not recognise gets 401 from the account call. Validate must
        // then clear it on this same settings object.
        settings.LocalAccountToken = LocalStore.Protect("revoked");
        await login.Validate();
        Assert.Empty(settings.LocalAccountToken);
    }
}
