/*
 * Starts the assistant: --self-test runs the self-test and exits; otherwise the data root is set,
 * locked so a second copy quietly exits, and the Avalonia desktop app runs until it closes.
 */
namespace GarsaNia;

internal static class Program
{
    private static FileStream? instance;
    internal static string? PreviewPath;

    [STAThread]
    public static void Main(string[] args)
    {
        if (args.Contains("--self-test")) { MacTests.Run(); return; }
        if (args.Length == 2 && args[0] == "--preview") { PreviewPath = Path.GetFullPath(args[1]); }
        LocalStore.Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "GarsaNia", "Assistant");
        // A preview gets a fresh temporary root, so it never reads or writes the real settings.
        if (PreviewPath is not null) { LocalStore.Root = Path.Combine(Path.GetTempPath(), "meltato-mac-preview-" + Guid.NewGuid().ToString("N")); }
        Directory.CreateDirectory(LocalStore.Root);
        if (OperatingSystem.IsMacOS()) { File.SetUnixFileMode(LocalStore.Root, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); }
        // Advisory lock is released by the OS on every exit path, including crashes.
        try { instance = new(Path.Combine(LocalStore.Root, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return; }
        // A startup failure is saved as startup-error.txt in the data root and rethrown, and the
        // finally releases the lock.
        try { BuildAvaloniaApp().StartWithClassicDesktopLifetime(args); }
        catch (Exception ex) { File.WriteAllText(Path.Combine(LocalStore.Root, "startup-error.txt"), ex.ToString()); throw; }
        finally { instance.Dispose(); }
    }

    public static Avalonia.AppBuilder BuildAvaloniaApp() => Avalonia.AppBuilder.Configure<MacApp>().UsePlatformDetect().LogToTrace();
}
