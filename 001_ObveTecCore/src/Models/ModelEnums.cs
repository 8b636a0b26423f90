/*
 * Declares plain enums for account kind, studio status, subscription state and app version state.
 */
namespace ObveTec.Core.Models;

public enum MeKind { Studio, Owner, OldWeb }

public enum StudioStatus { active, paused, closing, blocked, suspended, removed, unknown }

public enum SubState { exempt, active, trial, free, expiring, grace, expired, unknown }

public enum VersionState { latest, older, belowMin, unknown }
