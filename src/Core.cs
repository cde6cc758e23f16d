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
