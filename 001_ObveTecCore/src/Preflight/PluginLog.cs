/*
 * Reads the end of a log file another process may still be writing, and derives three facts from
 * its newest lines: the latest entry time, whether watching was last started or stopped, and the
 * output path from the newest config line. Any exception yields an all-null result.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ObveTec.Core.Preflight;

/// <summary>Lightroom監視プラグインのログ(read-only)を解釈して「今どう動いているか」を返す。</summary>
public sealed record PluginLog(DateTime? Last, bool? Watching, string? Out)
{
    public static PluginLog Read(string path, DateTime nowUtc)
    {
        try
        {
            if (!File.Exists(path)) return new PluginLog(null, null, null);
            var fi = new FileInfo(path);
            string tail;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // At most 256 KiB is read from the end, so the first line of the tail may be cut.
                int n = (int)Math.Min(fs.Length, 256 * 1024);
                fs.Seek(-n, SeekOrigin.End);
                var buf = new byte[n];
                int r = fs.Read(buf, 0, n);
                tail = System.Text.Encoding.UTF8.GetString(buf, 0, r);
            }
            var lines = tail.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();

            DateTime? last = null;
            // The first 19 characters are parsed as local time and stored as UTC; failing that,
            // the file's last write time is used.
            if (lines.Count > 0 && lines[^1].Length > 19
                && DateTime.TryParseExact(lines[^1][..19], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var lt))
                last = lt.ToUniversalTime();
            last ??= fi.LastWriteTimeUtc;

            bool? watching = null;
            // The newest START or STOP message decides, and null remains if neither is in the
            // tail.
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                var msg = Body(lines[i]);
                if (msg.StartsWith("START watch=")) { watching = true; break; }
                if (msg.StartsWith("STOP")) { watching = false; break; }
            }

            string? output = null;
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                var idx = lines[i].IndexOf("cfg: watch=", StringComparison.Ordinal);
                if (idx < 0) continue;
                var outIdx = lines[i].IndexOf(" out=", idx, StringComparison.Ordinal);
                // Only the newest cfg line counts: without out= the result stays null.
                if (outIdx < 0) break;
                var after = lines[i][(outIdx + 5)..];
                var cut = after.IndexOf(" onlyNew=", StringComparison.Ordinal);
                output = cut >= 0 ? after[..cut] : after;
                break;
            }
            return new PluginLog(last, watching, output);
        }
        catch { return new PluginLog(null, null, null); }
    }

    /// <summary>
    /// Drops the 19-character timestamp prefix; shorter lines are only trimmed.
    /// </summary>
    internal static string Body(string l)
        => l.Length > 19 ? l[19..].Trim() : l.Trim();
}
