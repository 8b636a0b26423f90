/*
 * Names the states an uploader can report; the enum itself holds no logic.
 */
namespace ObveTec.Core.Uploader;

public enum UploaderState
{
    /// <summary>
    /// Being first, idle is zero and so the default of any unset UploaderState.
    /// </summary>
    idle,
    running,
    offline,
    captive,
    backoff,
    badKey,
    noKey,
    paused,
    closing,
    blocked,
    suspended,
    expired,
    deviceLimit,
    deviceRevoked,
    termsRequired,
    quotaBytes,
    webNotReady,
}
