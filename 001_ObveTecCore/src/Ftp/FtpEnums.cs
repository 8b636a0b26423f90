/*
 * Declares plain enums for FTP event kinds, port states and upload routes.
 */
namespace ObveTec.Core.Ftp;

public enum FtpEventKind { connect, login, loginFailed, upload, suspect, failed, disconnect, drop, phoneCheck, error }

public enum FtpPortState { off, starting, busy, ok, dead }

public enum FtpRoute { lightroom, direct }
