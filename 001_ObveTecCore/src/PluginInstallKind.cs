/*
 * Declares the possible results of a plugin install attempt as enum values.
 */
namespace ObveTec.Core;

public enum PluginInstallKind { Installed, Updated, UpToDate, NotBundled, Failed }
