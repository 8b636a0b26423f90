using System.Globalization;

namespace ObveTec.Core.Status;

/// <summary>
/// Today's upload activity. Counts successes only and takes the current time as a parameter.
/// It rolls over on the Thai day, not the UTC one.
/// </summary>
public sealed class UsageMeter
{
    private string day = "";
    private int up;
    private int lmax;
    private int backlog;
    private double stallSec;
    private DateTime? lastTick;
    private readonly List<int> samples = new();

    /// <summary>Thai time is UTC plus 7, a fixed offset.</summary>
    public static string ThaiDay(DateTime utc) =>
        utc.AddHours(7).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Every public method calls this first, so a Thai midnight clears all counters before anything
    /// new is recorded.
    /// </summary>
    private void Roll(DateTime now)
    {
        var thai = ThaiDay(now);
        if (thai != day)
        {
            day = thai;
            up = 0;
            lmax = 0;
            stallSec = 0;
            backlog = 0;
            samples.Clear();
            // Cleared so that the first tick of a new day charges no stall across midnight.
            lastTick = null;
        }
    }

    /// <summary>Record one confirmed upload. The caller only calls this on success.</summary>
    public void NoteUpload(double latencySec, DateTime now)
    {
        Roll(now);
        up += 1;
        // NaN and infinities count as 0, and the clamp to 0..86400 keeps the int cast in range.
        var sample = double.IsFinite(latencySec)
            ? (int)Math.Clamp(Math.Round(latencySec), 0, 86400)
            : 0;
        lmax = Math.Max(lmax, sample);
        // Past 2000 samples, uploads still raise up and lmax but no longer shift the median.
        if (samples.Count < 2000)
        {
            samples.Add(sample);
        }
    }

    /// <summary>
    /// Called every queue tick. Stall is charged only when there is work waiting and no
    /// success has happened for a stretch, capped so a long sleep cannot blow up one jump.
    /// </summary>
    public void NoteTick(int pending, DateTime? lastSuccessAt, DateTime now)
    {
        Roll(now);
        backlog = Math.Max(backlog, pending);
        if (lastTick is { } last && pending > 0 &&
            (lastSuccessAt is null || (now - lastSuccessAt.Value).TotalSeconds > 300))
        {
            // Each gap adds at most 600 s, and a clock stepping back adds nothing.
            stallSec += Math.Clamp((now - last).TotalSeconds, 0, 600);
        }

        lastTick = now;
    }

    /// <summary>The present day as the wire body.</summary>
    public UsageDay Body(DateTime now)
    {
        Roll(now);
        var sorted = samples.OrderBy(x => x).ToList();
        return new UsageDay
        {
            Day = day,
            Up = up,
            L50 = sorted.Count == 0 ? 0 : sorted[sorted.Count / 2],
            Lmax = lmax,
            Stall = (int)Math.Round(stallSec / 60.0),
            Backlog = backlog,
        };
    }
}
