/*
 * Installs or refreshes the bundled plugin folder under the modules folder. Ensure picks one of
 * three paths: skip, replace or first copy. It decides by comparing the VERSION that each folder's
 * Info.lua declares, which VersionOf reads and Compare orders, and it then copies the tree with
 * the recursive Copy. Every outcome, including a missing source and disk or access failures, comes
 * back as a PluginInstallResult with a kind and a message instead of an exception.
 */
using System.Text.RegularExpressions;

namespace ObveTec.Core;

/// <summary>What an install did, and the line that is logged and toasted for it.</summary>
public sealed record PluginInstallResult(PluginInstallKind Kind, string Thai);

/// <summary>
/// Copies the Lightroom plugin that comes with the program into Lightroom's Modules folder.
/// </summary>
public static class PluginInstaller
{
    public static PluginInstallResult Ensure(string? bundled, string lrModules, bool force)
    {
        if (bundled is null || !Directory.Exists(bundled))
            return new(PluginInstallKind.NotBundled, "⚠ ไม่พบปลั๊กอินที่มากับโปรแกรม — ติดตั้งปลั๊กอินไม่ได้");
        // Only IOException and UnauthorizedAccessException become Failed; any other exception type
        // still reaches the caller.
        try
        {
            // The installed folder keeps the bundled folder's own name. Trimming a trailing
            // separator first stops a path like "x.lrplugin/" from yielding an empty file name.
            var target = Path.Combine(lrModules, Path.GetFileName(Path.TrimEndingDirectorySeparator(bundled)));
            var have = Directory.Exists(target);
            var version = VersionOf(bundled) ?? "?";
            if (have && !force && Compare(version, VersionOf(target) ?? "0") <= 0)
                return new(PluginInstallKind.UpToDate, $"ปลั๊กอิน Lightroom เป็นเวอร์ชันล่าสุดแล้ว ({version})");
            // The old folder is removed before copying so files no longer in the bundled plugin do
            // not remain.
            if (have)
                Directory.Delete(target, true);
            Copy(bundled, target);
            return have
                ? new(PluginInstallKind.Updated, $"อัปเดตปลั๊กอิน Lightroom เป็นเวอร์ชัน {version} แล้ว — ปิด-เปิด Lightroom 1 ครั้ง")
                : new(PluginInstallKind.Installed, $"ติดตั้งปลั๊กอิน Lightroom แล้ว (เวอร์ชัน {version}) — ปิด-เปิด Lightroom 1 ครั้ง");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new(PluginInstallKind.Failed, "⚠ ติดตั้งปลั๊กอินไม่ได้: " + e.Message);
        }
    }

    /// <summary>The VERSION in the folder's Info.lua as "major.minor.revision.build", or null.</summary>
    public static string? VersionOf(string pluginFolder)
    {
        try
        {
            var info = Path.Combine(pluginFolder, "Info.lua");
            if (!File.Exists(info))
                return null;
            var text = File.ReadAllText(info);
            var m = Regex.Match(text, @"VERSION\s*=\s*\{\s*major\s*=\s*(\d+),\s*minor\s*=\s*(\d+),\s*revision\s*=\s*(\d+),\s*build\s*=\s*(\d+)");
            return m.Success ? $"{m.Groups[1]}.{m.Groups[2]}.{m.Groups[3]}.{m.Groups[4]}" : null;
        }
        catch
        {
            // Any read error is treated like a missing file.
            return null;
        }
    }

    /// <summary>Dotted versions compared part by part as numbers, so 1.10.0.0 is newer than 1.9.0.0.</summary>
    public static int Compare(string a, string b)
    {
        var x = a.Split('.');
        var y = b.Split('.');
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var c = Part(x, i).CompareTo(Part(y, i));
            if (c != 0)
                return c;
        }
        return 0;
    }

    private static long Part(string[] parts, int i) =>
        i < parts.Length && long.TryParse(parts[i], out var n) ? n : 0;

    private static void Copy(string from, string to)
    {
        // Existing files are overwritten, and CreateDirectory also makes any missing parent
        // folders.
        Directory.CreateDirectory(to);
        foreach (var f in Directory.EnumerateFiles(from))
            File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        foreach (var d in Directory.EnumerateDirectories(from))
            Copy(d, Path.Combine(to, Path.GetFileName(d)));
    }
}
