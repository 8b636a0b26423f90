using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObveTec.Core.Runtime;

/// <summary>
/// The program's settings as plain JSON. A missing or unreadable file gives the defaults.
/// </summary>
public sealed class Settings
{
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };
    private string path = "";

    public string InstalledAt { get; set; } = "";
    public string KeepFrom { get; set; } = "";
    public string DeviceFallbackId { get; set; } = "";
    public string DeviceRegistered { get; set; } = "";
    /// <summary>The studio's web address; the default is the web stand-in on this machine.</summary>
    public string WebUrl { get; set; } = "http://127.0.0.1:5080";
    public string OutputFolder { get; set; } = "";
    public bool OnboardingDone { get; set; }
    public string PdpaLocalVersion { get; set; } = "";
    public double FontScale { get; set; } = 1.0;
    public bool FtpEnabled { get; set; }
    public int FtpPort { get; set; } = 21;
    public string FtpPass { get; set; } = "";
    public string FtpRoute { get; set; } = "lightroom";
    public string FtpInbox { get; set; } = "";
    public string FtpJob { get; set; } = "";
    public Dictionary<string, string> FtpCameraNames { get; set; } = new();
    public bool FtpEverLoggedIn { get; set; }
    public bool FtpEverReceived { get; set; }
    public string FtpEverDelivered { get; set; } = "";

    /// <summary>The web address every link and the API base use: WebUrl without a trailing slash.</summary>
    [JsonIgnore]
    public string Origin => WebUrl.Trim().TrimEnd('/');

    public static Settings Load(string path)
    {
        Settings? s = null;
        try
        {
            if (File.Exists(path))
                s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Opts);
        }
        catch { }
        s ??= new Settings();
        s.path = path;
        return s;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Opts));
        File.Move(tmp, path, true);
    }
}
