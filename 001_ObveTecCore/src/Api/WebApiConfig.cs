/*
 * Settings for the web API client, with fixed values set at creation and delegates that supply
 * values when asked.
 */
using ObveTec.Core.Device;

namespace ObveTec.Core.Api;

public sealed class WebApiConfig
{
    public required Uri Base { get; init; }
    public required string AppVersion { get; init; }
    public required DeviceIdentity Device { get; init; }
    /// <summary>
    /// Both delegates return null unless a different one is supplied.
    /// </summary>
    public Func<string?> PluginVersion { get; init; } = () => null;
    public Func<string?> DevicePrev { get; init; } = () => null;
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);
    public Func<DateTime> Clock { get; init; } = () => DateTime.UtcNow;
}
