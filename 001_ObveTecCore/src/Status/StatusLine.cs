using System.Globalization;

namespace ObveTec.Core.Status;

/// <summary>
/// The one Thai status sentence. Pure and capped in length.
/// </summary>
public static class StatusLine
{
    /// <summary>
    /// Length counts UTF-16 code units, not what is shown, so Thai vowel and tone marks each count
    /// as one.
    /// </summary>
    public static string Cap(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>The line, capped at 160 characters.</summary>
    public static string Make(int pending, string stateText, int? pluginSilentMinutes, string lastError)
    {
        var parts = new List<string> { pending > 0 ? $"รอส่ง {pending}" : "ส่งครบแล้ว" };
        if (!string.IsNullOrEmpty(stateText))
        {
            parts.Add(stateText);
        }

        // Only a positive silence is reported.
        if (pluginSilentMinutes is { } silent and > 0)
        {
            parts.Add($"ปลั๊กอิน Lightroom เงียบ {silent} นาที");
        }

        if (!string.IsNullOrEmpty(lastError))
        {
            parts.Add("ล่าสุด: " + lastError);
        }

        // The parts join in a fixed order, so a long lastError is what the 160-character cut trims
        // first.
        return Cap(string.Join(" · ", parts), 160);
    }

    /// <summary>UTC time as ISO 8601 with a Z suffix and no fractional seconds.</summary>
    public static string Iso(DateTime utc) =>
        utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
