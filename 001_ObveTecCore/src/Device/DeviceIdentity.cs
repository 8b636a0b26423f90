/*
 * Gives this machine a device id and display name. It prefers a hash of the Windows machine GUID.
 * Otherwise it falls back to a stored random id, creating and saving a new one when the stored id
 * is missing or invalid.
 */
using System.Security.Cryptography;
using System.Text;

namespace ObveTec.Core.Device;

public sealed record DeviceIdentity(string Id, string Name)
{
    public static bool Valid(string s) =>
        s.Length is >= 4 and <= 40 && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-');

    // v2: hash(MachineGuid)
    public static string V2(string guid) =>
        "win2-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("syvenia-device-v1|" + guid))).Substring(0, 16).ToLowerInvariant();

    public static string RandomId() => "win-" + new string(Enumerable.Range(0, 10).Select(_ =>
        "abcdefghijklmnopqrstuvwxyz0123456789"[RandomNumberGenerator.GetInt32(36)]).ToArray());

    public static DeviceIdentity Load(
        Func<string?> storedId, Action<string> storeId, string hostName,
        Func<string?>? machineGuid = null)
    {
        var n = (hostName ?? "").Trim();
        // An empty host name becomes "Windows", and a host name longer than 40 characters keeps
        // only its first 40.
        var fallback = n.Length is 0 ? "Windows" : n.Length <= 40 ? n : n[..40];

        var guid = (machineGuid ?? MachineGuid)()?.Trim();
        // When a GUID is found, storeId is never called.
        if (!string.IsNullOrEmpty(guid)) return new(V2(guid!), fallback);

        var id = storedId();
        if (id is null || !Valid(id)) { id = RandomId(); storeId(id); }
        return new(id, fallback);
    }

    public static string? MachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // Returns null on non-Windows systems, on a missing key or non-string value, and on
            // any exception.
            return k?.GetValue("MachineGuid") as string;
        }
        catch { return null; }
    }
}
