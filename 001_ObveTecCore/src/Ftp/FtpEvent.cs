/*
 * Immutable record of one FTP event: its time, client IP, kind and detail text.
 */
using System;

namespace ObveTec.Core.Ftp;

public sealed record FtpEvent(DateTime Time, string Ip, FtpEventKind Kind, string Detail);
