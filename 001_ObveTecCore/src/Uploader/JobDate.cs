namespace ObveTec.Core.Uploader;

/// <summary>
/// Long date in Thai time for the queue job.
/// </summary>
public static class JobDate
{
    private static readonly string[] Months =
    {
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December",
    };

    /// <summary>
    /// Format a UTC time as "D Month YYYY" in Thai time (UTC+7).
    /// </summary>
    public static string Text(DateTime utc)
    {
        // A fixed seven-hour shift with no time zone lookup: 17:00 UTC or later already falls on
        // the next Thai day.
        var t = utc.AddHours(7);
        return $"{t.Day} {Months[t.Month - 1]} {t.Year}";
    }
}
