// Stand-in for the studio's web service: its data. Studios come from studios.json in the data
// folder; events, photos, terms acceptance, devices, status bodies and reports live in state.json
// and photos/. As the billing side it answers unpaid: a studio is in its free trial for 15 days
// after it was created and expired after that. Only a test's own call (MarkPaid) marks one paid.
using System.Security.Cryptography;
using System.Text.Json;

namespace ObveTec.WebStub;

public sealed class Studio
{
    public string Code = "";
    public string Name = "";
    public DateTime Created;
    public int MaxFileMB = 30;
    public int MaxJobs = 60;
    public int MaxDevices = 3;
}

public sealed class Photo
{
    public long Size;
    public string Uploaded = "";
}

public sealed class Event
{
    public string Code = "", Studio = "", Folder = "", Title = "", Date = "", Created = "";
    public bool Deleted;
    public Dictionary<string, Photo> Photos = new();
    public HashSet<string> Thumbs = new();
}

public sealed record Acceptance(string Version, string At);

public sealed class State
{
    public List<Event> Events = new();
    public Dictionary<string, Acceptance> Accepted = new();
    public Dictionary<string, List<string>> Devices = new();
    public Dictionary<string, string> Status = new();
    public List<string> Reports = new();
}

public sealed class Store
{
    private static readonly JsonSerializerOptions Opts = new() { IncludeFields = true, WriteIndented = true };
    private readonly string dir;
    private readonly HashSet<string> paid = new();
    public readonly object Gate = new();

    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;
    /// <summary>The terms version every studio has to accept.</summary>
    public string TermsVersion { get; set; } = "1";
    /// <summary>The program version /download/latest-win.json names.</summary>
    public string LatestVersion { get; set; } = "1.0.0.0";
    /// <summary>The oldest program version the web still takes; empty sets no minimum.</summary>
    public string MinVersion { get; set; } = "";
    public List<Studio> Studios { get; }
    public State State { get; }

    public Store(string dir)
    {
        this.dir = dir;
        Directory.CreateDirectory(dir);
        Studios = Read<List<Studio>>("studios.json") ?? new();
        State = Read<State>("state.json") ?? new();
    }

    public string PhotoDir(string code) => Path.Combine(dir, "photos", code);

    public Studio AddStudio(string name)
    {
        lock (Gate)
        {
            var s = new Studio { Code = Random(24), Name = name, Created = Clock() };
            Studios.Add(s);
            File.WriteAllText(Path.Combine(dir, "studios.json"), JsonSerializer.Serialize(Studios, Opts));
            return s;
        }
    }

    public void MarkPaid(string code)
    {
        lock (Gate) paid.Add(code);
    }

    public bool Paid(Studio s) => paid.Contains(s.Code);

    public static string ThaiDay(DateTime utc) => utc.AddHours(7).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    public string TrialUntil(Studio s) => ThaiDay(s.Created.AddDays(15));

    public bool Expired(Studio s) => !Paid(s) && string.CompareOrdinal(ThaiDay(Clock()), TrialUntil(s)) > 0;

    /// <summary>The device's place among the studio's devices, counted in the order first seen.</summary>
    public int DeviceIndex(Studio s, string device)
    {
        var list = State.Devices.TryGetValue(s.Code, out var l) ? l : State.Devices[s.Code] = new();
        if (!list.Contains(device))
        {
            list.Add(device);
            Save();
        }
        return list.IndexOf(device);
    }

    public void Save() => File.WriteAllText(Path.Combine(dir, "state.json"), JsonSerializer.Serialize(State, Opts));

    public static string Random(int n) => new(RandomNumberGenerator.GetItems("abcdefghijklmnopqrstuvwxyz0123456789".AsSpan(), n));

    private T? Read<T>(string name)
    {
        var path = Path.Combine(dir, name);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Opts) : default;
    }
}
