using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObveTec.Core.Status;

/// <summary>One day of upload activity.</summary>
public sealed class UsageDay
{
    [JsonPropertyName("day")]
    public string Day { get; set; } = "";

    [JsonPropertyName("up")]
    public int Up { get; set; }

    /// <summary>
    /// Median latency in whole seconds, taken from UsageMeter's sorted samples.
    /// </summary>
    [JsonPropertyName("l50")]
    public int L50 { get; set; }

    [JsonPropertyName("lmax")]
    public int Lmax { get; set; }

    /// <summary>
    /// Stall time in whole minutes, rounded.
    /// </summary>
    [JsonPropertyName("stall")]
    public int Stall { get; set; }

    /// <summary>
    /// The highest pending count seen during the day, not the current one.
    /// </summary>
    [JsonPropertyName("backlog")]
    public int Backlog { get; set; }
}

/// <summary>
/// Heartbeat body as JSON. Usage is written only when a caller sets it and is left out otherwise.
/// </summary>
public sealed class StatusBody
{
    public static readonly JsonSerializerOptions JsonOpts = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    [JsonPropertyName("pending")]
    public int Pending { get; set; }

    [JsonPropertyName("failed24h")]
    public int Failed24h { get; set; }

    [JsonPropertyName("lastError")]
    public string LastError { get; set; } = "";

    [JsonPropertyName("lastPassAt")]
    public string LastPassAt { get; set; } = "";

    [JsonPropertyName("pluginAlive")]
    public bool PluginAlive { get; set; }

    /// <summary>What the uploader is doing; idle by default.</summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "idle";

    /// <summary>One plain Thai status line.</summary>
    [JsonPropertyName("line")]
    public string Line { get; set; } = "";

    /// <summary>The device name. Empty until it has one.</summary>
    [JsonPropertyName("deviceName")]
    public string DeviceName { get; set; } = "";

    /// <summary>Present only when set, and omitted from the JSON otherwise.</summary>
    [JsonPropertyName("usage")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public UsageDay? Usage { get; set; }

    /// <summary>
    /// LastPassAt and Usage are left out of the key, so bodies that differ only in those compare
    /// equal.
    /// </summary>
    [JsonIgnore]
    public string CompareKey => $"{Pending}|{Failed24h}|{LastError}|{PluginAlive}|{Mode}|{Line}|{DeviceName}";

    public string ToJson() => JsonSerializer.Serialize(this, JsonOpts);
}
