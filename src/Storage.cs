/*
 * Keeps the account token encrypted with Windows DPAPI for the current user, and loads or saves
 * launcher settings as JSON, both under Paths.Home. Protect copies a byte array into unmanaged
 * memory, calls CryptProtectData or CryptUnprotectData, and copies the result back. SaveToken,
 * Token and Probe build on Protect.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Ixvonor.Launcher;

/// <summary>Uses Windows' current-user DPAPI envelope; a stolen file cannot be decrypted on another account.</summary>
public static class Storage
{
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob
    {
        public int Length;
        public IntPtr Data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string description,
        IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob input, IntPtr description,
        IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr data);

    /// <summary>
    /// encrypt picks the direction, and both directions share the same buffer handling.
    /// </summary>
    private static byte[] Protect(byte[] data, bool encrypt)
    {
        var input = new Blob { Length = data.Length, Data = Marshal.AllocHGlobal(data.Length) };
        try
        {
            Marshal.Copy(data, 0, input.Data, data.Length);
            bool ok = encrypt
                ? CryptProtectData(ref input, "Ixvonor account", 0, 0, 0, 1, out var output)
                : CryptUnprotectData(ref input, 0, 0, 0, 0, 1, out output);
            // Win32Exception picks up the error code left by the failed call, since SetLastError
            // is enabled.
            if (!ok) throw new Win32Exception();
            // DPAPI allocates the output buffer, so it is released with LocalFree; the input came
            // from AllocHGlobal and is freed in the outer finally.
            try
            {
                var result = new byte[output.Length];
                Marshal.Copy(output.Data, result, 0, result.Length);
                return result;
            }
            finally { LocalFree(output.Data); }
        }
        finally { Marshal.FreeHGlobal(input.Data); }
    }
    /// <summary>Checks that protection round-trips before any actual session exists.</summary>
    internal static bool Probe()
    {
        var expected = Encoding.UTF8.GetBytes("test-only-ephemeral-token");
        var encrypted = Protect(expected, true);
        // Both checks are needed, because output identical to the input would pass the round trip
        // without encrypting anything.
        return !encrypted.SequenceEqual(expected) && Protect(encrypted, false).SequenceEqual(expected);
    }
    public static void SaveToken(string token) =>
        Paths.Atomic(Path.Combine(Paths.Home, "account.dat"), Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(token), true)));
    public static string? Token()
    {
        // Any failure, such as a missing file, bad Base64 or data protected under another account,
        // yields null as if no token were stored.
        try { return Encoding.UTF8.GetString(Protect(Convert.FromBase64String(File.ReadAllText(Path.Combine(Paths.Home, "account.dat"))), false)); }
        catch { return null; }
    }
    public static void Forget()
    {
        var path = Path.Combine(Paths.Home, "account.dat");
        if (File.Exists(path)) File.Delete(path);
    }
    public static Settings Settings()
    {
        // A missing or unreadable file, or one that deserializes to null, falls back to defaults
        // instead of throwing.
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(Paths.Home, "settings.json")), Api.Json) ?? throw new InvalidDataException(); }
        catch { return new(Path.Combine(Paths.Home, "instances"), 4096, "main", false); }
    }
    public static void Save(Settings settings) =>
        Paths.Atomic(Path.Combine(Paths.Home, "settings.json"), JsonSerializer.Serialize(settings, Api.Json));
}
