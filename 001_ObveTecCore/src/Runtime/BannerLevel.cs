/*
 * Declares four banner severity levels: ok, warn, bad and info.
 */
namespace ObveTec.Core.Runtime;

public enum BannerLevel { ok, warn, bad, info }
