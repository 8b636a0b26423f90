using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace ObveTec.Core.Ftp;

/// <summary>Pure rules of the FTP camera service — no sockets, no UI, so every
/// decision is unit-testable.</summary>
public static class FtpPlan
{
    /// <summary>
    /// The login name the camera service expects.
    /// </summary>
    public const string Username = "syvenia";
    public const string TestPrefix = "SYVENIA-TEST-";

    private static readonly HashSet<string> Images = new(StringComparer.OrdinalIgnoreCase)
    { ".jpg", ".jpeg", ".heic", ".heif", ".hif", ".png" };
    private static readonly HashSet<string> Raws =
        new(StringComparer.OrdinalIgnoreCase)
        { ".nef", ".nrw", ".dng", ".raf", ".cr3", ".arw" };

    public static bool IsImage(string name) =>
        Images.Contains(Path.GetExtension(name));

    public static bool IsRaw(string name) =>
        Raws.Contains(Path.GetExtension(name));

    public static bool IsJpeg(string name) =>
        string.Equals(Path.GetExtension(name), ".jpg", StringComparison.OrdinalIgnoreCase)
        || string.Equals(Path.GetExtension(name), ".jpeg", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Case-sensitive, so a name starting "syvenia-test-" does not count as a test upload.
    /// </summary>
    public static bool IsTest(string name) =>
        name.StartsWith(TestPrefix, StringComparison.Ordinal);

    /// <summary>Client-sent name reduced to a safe file name: basename only,
    /// separators/control chars stripped, fallback when nothing usable remains.</summary>
    public static string SafeName(string raw, DateTime now)
    {
        // Backslashes become slashes so a Windows-style path like "C:\DCIM\a.jpg" also reduces to
        // its basename, "a.jpg".
        var s = raw.Replace('\\', '/');
        var slash = s.LastIndexOf('/');
        if (slash >= 0) s = s[(slash + 1)..];
        s = new string(s.Where(c => !char.IsControl(c)
            && (c is '"' or '*' or ':' or '<' or '>' or '?' or '|' or '/' or '\\') == false)
            .ToArray()).Trim();
        // An empty or dot-leading result is replaced by a time-stamped name, such as
        // "IMG_1700000000.jpg".
        if (s.Length == 0 || s.StartsWith('.'))
            s = "IMG_" + (long)(now - DateTime.UnixEpoch).TotalSeconds + ".jpg";
        return s;
    }

    /// <summary>Job name reduced to a safe folder name; "FTP" when nothing usable remains
    /// or the name is reserved.</summary>
    public static string JobFolder(string job)
    {
        // Separators become '-' rather than being dropped, so "a/b" gives "a-b".
        var s = new string(job.Where(c => !char.IsControl(c)).ToArray())
            .Replace('/', '-').Replace('\\', '-').Replace(':', '-');
        s = new string(s.Where(c => c is not ('"' or '*' or '<' or '>' or '?' or '|' or ':'))
            .ToArray()).Trim().TrimEnd('.');
        // Names that are empty, start with '_' or '.', or equal "thumbs" in any case are all
        // mapped to "FTP".
        if (s.Length == 0 || s == "." || s == ".." || s.StartsWith('_') || s.StartsWith('.')
            || string.Equals(s, "thumbs", StringComparison.OrdinalIgnoreCase))
            return "FTP";
        return s;
    }

    /// <summary>First free "name", "stem-2.ext", "stem-3.ext" … in `dir`.</summary>
    public static string UniquePath(string dir, string name, Func<string, bool> exists)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        var candidate = Path.Combine(dir, name);
        // If "a.jpg" is taken, the next candidates are "a-2.jpg", then "a-3.jpg", and so on.
        for (var n = 2; exists(candidate); n++)
            candidate = Path.Combine(dir, $"{stem}-{n}{ext}");
        return candidate;
    }

    /// <summary>A finished JPEG carries the SOI marker FF D8 at byte 0 AND the EOI
    /// marker FF D9 within its last 4 KB. A half-transferred camera file fails either check.</summary>
    public static bool LooksCompleteJpeg(string path)
    {
        try
        {
            using var f = File.OpenRead(path);
            // A file of four bytes or fewer cannot hold both markers.
            if (f.Length <= 4) return false;
            var head = new byte[2];
            if (f.Read(head, 0, 2) != 2 || head[0] != 0xFF || head[1] != 0xD8) return false;
            // Files shorter than 4 KB are scanned in full.
            var tail = (int)Math.Min(4096, f.Length);
            f.Seek(-tail, SeekOrigin.End);
            var buf = new byte[tail];
            var n = f.Read(buf, 0, tail);
            for (var i = 0; i + 1 < n; i++)
                if (buf[i] == 0xFF && buf[i + 1] == 0xD9) return true;
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Eight characters from an alphabet without i, l, o, 0 or 1.
    /// </summary>
    public static string RandomPassword() =>
        new(RandomNumberGenerator.GetBytes(8)
            .Select(b => "abcdefghjkmnpqrstuvwxyz23456789"[b % "abcdefghjkmnpqrstuvwxyz23456789".Length]).ToArray());

    /// <summary>Log line shown after each upload — size + speed, plus a hint
    /// when a big photo crawled.</summary>
    public static string UploadDetail(string name, long bytes, double seconds)
    {
        // Sizes are floored to at least 1 KB, and the time to at least 1 ms. So 2,000,000 bytes
        // over 10 s gives 1953 KB at 195 KB/s, and the hint is added.
        var kb = Math.Max(1L, bytes / 1024);
        var rate = (int)(kb / Math.Max(seconds, 0.001));
        var line = $"{name} · {kb} KB · {seconds:F1} วิ · {rate} KB/วิ";
        if (bytes > 1_048_576 && rate < 300)
            line += " · Wi‑Fi ช้า — ย้ายกล้อง/คอมใกล้เราเตอร์, ใช้ 5 GHz, "
                  + "ตั้ง Image size → JPEG: Medium";
        return line;
    }

    /// <summary>Letter tray A,B,..,Z,A2,B2..Z2,A3..</summary>
    public static string Letter(int i) =>
        i < 26 ? ((char)('A' + i)).ToString()
               : ((char)('A' + i % 26)) + (i / 26 + 1).ToString();

    /// <summary>Photo-day key "yyyy-MM-dd" for a UTC time, shifted by a fixed UTC+7.</summary>
    public static string DayKey(DateTime utc) =>
        utc.AddHours(7).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Loopback only — 127.0.0.0/8, ::1 and "localhost".</summary>
    public static bool IsLoopback(string ip) =>
        ip.StartsWith("127.") || ip == "::1" || ip == "localhost";

    /// <summary>A test JPEG — a dark 640×427 frame with a caption. No bundled asset.</summary>
    public static byte[] TestJpeg()
    {
        using var surface = new SkiaSharp.SKBitmap(640, 427);
        // The canvas is disposed before the bitmap is turned into an image, so the drawing is
        // complete when it is encoded.
        using (var c = new SkiaSharp.SKCanvas(surface))
        {
            c.Clear(new SkiaSharp.SKColor(0x21, 0x29, 0x38));
            using var paint = new SkiaSharp.SKPaint
            {
                Color = SkiaSharp.SKColors.White,
                IsAntialias = true,
            };
            using var font = new SkiaSharp.SKFont(SkiaSharp.SKTypeface.Default, 36)
            { Embolden = true };
            c.DrawText("SYVENIA FTP TEST", 160, 225, SkiaSharp.SKTextAlign.Left, font, paint);
        }
        using var img = SkiaSharp.SKImage.FromBitmap(surface);
        using var data = img.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 80);
        return data.ToArray();
    }
}
