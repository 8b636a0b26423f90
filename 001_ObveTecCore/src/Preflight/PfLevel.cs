/*
 * Declares four preflight check levels: ok, warn, bad and info.
 */
namespace ObveTec.Core.Preflight;

public enum PfLevel { ok, warn, bad, info }
