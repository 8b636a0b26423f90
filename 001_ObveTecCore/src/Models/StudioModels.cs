/*
 * Turns JSON from the web service into studio models through the J helpers. Each helper reads one
 * key from an object and falls back to a default when the input is not an object, the key is
 * missing or the value has the wrong kind, so parsing never has to throw for those cases.
 * StudioInfo.Parse is the main entry: it reads the flat fields and passes the nested objects to
 * the StudioLimits, WebVersions, StudioSub and StudioDevice parsers. OverviewResult.Parse builds
 * one job per valid event and joins per-folder counts, bytes and oldest dates by the bare folder
 * name. ThaiDay formats yyyy-MM-dd strings for the Thai status text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace ObveTec.Core.Models;

public static class J
{
    /// <summary>
    /// Returns the child only when both the parent and the child are JSON objects. Null lets
    /// callers use "is JsonElement x" to skip absent or malformed sections.
    /// </summary>
    public static JsonElement? O(JsonElement j, string k)
    {
        return j.ValueKind == JsonValueKind.Object && j.TryGetProperty(k, out JsonElement v)
            && v.ValueKind == JsonValueKind.Object ? v : null;
    }

    /// <summary>
    /// Numbers come back as their raw JSON text, so maxEdge 2048 and "2048" both give "2048".
    /// Booleans, null, arrays and objects give the default.
    /// </summary>
    public static string S(JsonElement j, string k, string d = "")
    {
        if (j.ValueKind != JsonValueKind.Object || !j.TryGetProperty(k, out JsonElement v)) return d;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? d,
            JsonValueKind.Number => v.GetRawText(),
            _ => d,
        };
    }

    /// <summary>
    /// A missing key and an empty string both map to null, so callers cannot tell them apart.
    /// </summary>
    public static string? SN(JsonElement j, string k)
    {
        string v = S(j, k);
        return v.Length > 0 ? v : null;
    }

    public static bool B(JsonElement j, string k, bool d = false)
    {
        return j.ValueKind == JsonValueKind.Object && j.TryGetProperty(k, out JsonElement v)
            && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
            ? v.GetBoolean() : d;
    }

    /// <summary>
    /// Tries an exact Int64 first, then a finite double truncated toward zero (3.9 becomes 3), then
    /// a numeric string ("42" becomes 42). Anything else gives the default.
    /// </summary>
    public static long L(JsonElement j, string k, long d = 0)
    {
        if (j.ValueKind != JsonValueKind.Object || !j.TryGetProperty(k, out JsonElement v)) return d;
        if (v.ValueKind == JsonValueKind.Number)
        {
            if (v.TryGetInt64(out long a)) return a;
            if (v.TryGetDouble(out double dd) && double.IsFinite(dd)) return (long)dd;
        }
        return v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out long y) ? y : d;
    }

    public static int I(JsonElement j, string k, int d = 0)
    {
        // Clamps rather than wraps, so 3000000000 becomes int.MaxValue instead of a negative
        // number.
        return (int)Math.Clamp(L(j, k, d), int.MinValue, int.MaxValue);
    }

    /// <summary>
    /// Unlike I, only JSON numbers count; a numeric string yields null. Fractions are truncated, so
    /// 2.7 becomes 2.
    /// </summary>
    public static int? IN(JsonElement j, string k)
    {
        return j.ValueKind == JsonValueKind.Object && j.TryGetProperty(k, out JsonElement v)
            && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double d) && double.IsFinite(d)
            ? (int)d : null;
    }

    /// <summary>
    /// Uses Enum.TryParse without ignoreCase, so the case must match. Numeric strings also parse,
    /// even to values with no named member.
    /// </summary>
    public static T E<T>(string s, T d) where T : struct, Enum
    {
        return Enum.TryParse(s, out T v) ? v : d;
    }
}

public sealed class StudioLimits
{
    /// <summary>
    /// 25 × 1024³ bytes.
    /// </summary>
    public long MaxBytes = 26843545600; // 25 GB
    public int MaxJobs = 60;
    public int RetentionDays = 60;
    public int MaxFileMB = 30;
    public string MaxEdge = "2048";

    /// <summary>
    /// A null section leaves every default in place. Missing keys keep the field initialisers
    /// above, except MaxPhotosPerJob and Unlimited, which become 0 and false.
    /// </summary>
    public static StudioLimits Parse(JsonElement? e)
    {
        var l = new StudioLimits();
        if (e != null)
        {
            JsonElement j = e.Value;
            l.MaxBytes = J.L(j, "maxBytes", l.MaxBytes);
            l.MaxJobs = J.I(j, "maxJobs", l.MaxJobs);
            l.RetentionDays = J.I(j, "retentionDays", l.RetentionDays);
            l.MaxFileMB = J.I(j, "maxFileMB", l.MaxFileMB);
            l.MaxEdge = J.S(j, "maxEdge", l.MaxEdge);
            l.MaxPhotosPerJob = J.I(j, "maxPhotosPerJob");
            l.Unlimited = J.B(j, "unlimited");
        }
        return l;
    }

    public int MaxPhotosPerJob;
    public bool Unlimited;
}

public sealed class WebVersions
{
    public string LatestApp = "";
    public string MinApp = "";
    public string DownloadUrl = "";
    public string LatestPlugin = "";

    /// <summary>
    /// Null or missing keys leave empty strings; numeric values come back as text via J.S.
    /// </summary>
    public static WebVersions Parse(JsonElement? e)
    {
        var v = new WebVersions();
        if (e != null)
        {
            JsonElement j = e.Value;
            v.LatestApp = J.S(j, "latestApp");
            v.MinApp = J.S(j, "minApp");
            v.DownloadUrl = J.S(j, "downloadUrl");
            v.LatestPlugin = J.S(j, "latestPlugin");
        }
        return v;
    }
}

public sealed class SubPlanPrice
{
    public int Price;
    public int StorageGB;
}

public sealed class StudioSub
{
    public SubState State = SubState.unknown;
    public string? Until;
    public string Source = "";
    public int? DaysLeft;
    public string? GraceUntil;
    public string? TrialUntil;
    public string? PaidUntil;
    public string Plan = "none";
    public string PayInfo = "";
    public string ContactUrl = "";
    public int WarnDays = 7;
    public int GraceDays = 7;
    public string Today = "";
    public SubPlanPrice? Monthly, Yearly;

    /// <summary>
    /// Unlike StudioLimits, a missing section yields null rather than defaults. Prices are set only
    /// when "prices" and its "monthly" or "yearly" entries are JSON objects; otherwise they stay
    /// null.
    /// </summary>
    public static StudioSub? Parse(JsonElement? e)
    {
        if (e == null) return null;
        JsonElement j = e.Value;
        var s = new StudioSub
        {
            State = J.E(J.S(j, "state"), SubState.unknown),
            Until = J.SN(j, "until"),
            Source = J.S(j, "source"),
            DaysLeft = J.IN(j, "daysLeft"),
            GraceUntil = J.SN(j, "graceUntil"),
            TrialUntil = J.SN(j, "trialUntil"),
            PaidUntil = J.SN(j, "paidUntil"),
            Plan = J.S(j, "plan", "none"),
            PayInfo = J.S(j, "payInfo"),
            ContactUrl = J.S(j, "contactUrl"),
            WarnDays = J.I(j, "warnDays", 7),
            GraceDays = J.I(j, "graceDays", 7),
            Today = J.S(j, "today"),
        };
        if (J.O(j, "prices") is JsonElement pr)
        {
            if (J.O(pr, "monthly") is JsonElement m) s.Monthly = new SubPlanPrice { Price = J.I(m, "price"), StorageGB = J.I(m, "storageGB") };
            if (J.O(pr, "yearly") is JsonElement y) s.Yearly = new SubPlanPrice { Price = J.I(y, "price"), StorageGB = J.I(y, "storageGB") };
        }
        return s;
    }

    /// <summary>contactUrl จากเว็บ กรองเฉพาะ https ไม่งั้น null</summary>
    public Uri? ContactUri =>
        ContactUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
        && Uri.TryCreate(ContactUrl.Trim(), UriKind.Absolute, out Uri? u)
        && !string.IsNullOrEmpty(u!.Host) ? u : null;

    /// <summary>บรรทัดภาษาคน</summary>
    public string Line
    {
        get
        {
            // The days-left suffix appears only for a known count: a positive count shows the
            // remaining days, zero shows the last-day text, and a negative or absent count shows
            // nothing.
            string left = DaysLeft is int d ? (d > 0 ? $" (อีก {d} วัน)" : d == 0 ? " (วันนี้วันสุดท้าย)" : "") : "";
            // Trial and free sources get their own wording. Any other source is labelled by Plan,
            // with unknown plans given a generic package label.
            string who = Source switch
            {
                "trial" => "ทดลองใช้ฟรีถึง " + ThaiDay.Text(Until) + left,
                "free" => "ใช้ฟรีถึง " + ThaiDay.Text(Until) + left,
                _ => (Plan == "monthly" ? "รายเดือน" : Plan == "yearly" ? "รายปี" : "แพ็กเกจ") + " ใช้ได้ถึง " + ThaiDay.Text(Until) + left,
            };
            // State decides the final text. Exempt, grace and expired ignore the source wording,
            // and grace shows GraceUntil instead of Until.
            return State switch
            {
                SubState.exempt => "ใช้ได้โดยไม่ต้องมีแพ็กเกจ",
                SubState.active or SubState.trial or SubState.free => who,
                SubState.expiring => who + " · ใกล้หมดแล้ว ต่ออายุได้เลย",
                SubState.grace => "หมดอายุแล้ว · ส่งรูปได้ถึง " + ThaiDay.Text(GraceUntil) + " (ผ่อนผัน)",
                SubState.expired => "หมดอายุ · ส่งรูปไม่ได้จนกว่าจะต่ออายุ",
                _ => "ยังไม่ทราบสถานะแพ็กเกจ",
            };
        }
    }
}

public sealed class StudioDevice
{
    /// <summary>
    /// A missing "allowed" key is read as allowed.
    /// </summary>
    public bool Allowed = true;
    public string Reason = "";
    public int Max = 3;
    public int? Used;

    public static StudioDevice? Parse(JsonElement? e)
    {
        if (e == null) return null;
        JsonElement j = e.Value;
        return new StudioDevice
        {
            Allowed = J.B(j, "allowed", true),
            Reason = J.S(j, "reason"),
            Max = J.I(j, "max", 3),
            Used = J.IN(j, "used"),
        };
    }

    /// <summary>
    /// Only the reasons "limit" and "revoked" block. A disallowed device with any other reason is
    /// not blocked.
    /// </summary>
    public bool Blocked => !Allowed && (Reason == "limit" || Reason == "revoked");
}

/// <summary>
/// วันที่/เดือนแบบที่คนไทยเห็น ไม่ใช่ ISO
/// </summary>
public static class ThaiDay
{
    /// <summary>
    /// Index 0 is January; Text indexes this with month − 1 after checking 1–12.
    /// </summary>
    private static readonly string[] Mon = { "ม.ค.", "ก.พ.", "มี.ค.", "เม.ย.", "พ.ค.", "มิ.ย.", "ก.ค.", "ส.ค.", "ก.ย.", "ต.ค.", "พ.ย.", "ธ.ค." };

    /// <summary>
    /// Reads fixed positions of yyyy-MM-dd and ignores anything after index 9. For example,
    /// "2024-03-05" gives "5 มี.ค. 2567": the day loses its leading zero and 543 converts the year
    /// to the Buddhist Era. Short, non-numeric or out-of-range-month input gives a dash.
    /// </summary>
    public static string Text(string? ymd)
    {
        if (ymd == null || ymd.Length < 10
            || !int.TryParse(ymd.AsSpan(0, 4), out int y) || !int.TryParse(ymd.AsSpan(5, 2), out int m) || !int.TryParse(ymd.AsSpan(8, 2), out int d)
            || m < 1 || m > 12) return "—";
        return $"{d} {Mon[m - 1]} {y + 543}";
    }

    /// <summary>วันนี้ตามเวลาไทย</summary>
    public static string Today(DateTime utcNow) => utcNow.AddHours(7).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}

public sealed class StudioInfo
{
    public string Id = "";
    public string Name = "";
    public string Contact = "";
    public StudioStatus Status = StudioStatus.unknown;
    public string StatusAt = "";
    public string? Reason;

    public string? PdpaAcceptedAt;
    public string? PdpaVersion;
    public bool PdpaRequired;
    public string PdpaCurrent = "";

    public StudioLimits Limits = new();
    public long UsageBytes;
    public int JobsActive;
    public int JobsCounted;

    public VersionState AppState = VersionState.unknown;
    public VersionState PluginState = VersionState.unknown;

    public WebVersions Versions = new();

    public string Today = "";
    public DateTime FetchedAt;

    public bool BillingExempt;
    public StudioSub? Sub;
    public StudioDevice? Device;

    public bool Unlimited => Limits.Unlimited;
    /// <summary>
    /// Both conditions are needed: a paused studio with any other pausedReason is not expired.
    /// </summary>
    public bool Expired => Status == StudioStatus.paused && PausedReason == "expired";
    /// <summary>
    /// Blocks only when the service marks terms as required and also names a terms version.
    /// </summary>
    public bool TermsBlocked => PdpaRequired && TermsVersion != null;
    public string? PausedReason;
    public string? TermsVersion;

    /// <summary>
    /// Non-object input gives null. FetchedAt comes from the caller's clock, not the JSON.
    /// </summary>
    public static StudioInfo? Parse(JsonElement j, DateTime now)
    {
        if (j.ValueKind != JsonValueKind.Object) return null;
        var s = new StudioInfo
        {
            Id = J.S(j, "id"),
            Name = J.S(j, "name"),
            Contact = J.S(j, "contact"),
            Status = J.E(J.S(j, "status"), StudioStatus.unknown),
            StatusAt = J.S(j, "statusAt"),
            Reason = J.SN(j, "reason"),
            PdpaAcceptedAt = J.SN(j, "pdpaAcceptedAt"),
            PdpaVersion = J.SN(j, "pdpaVersion"),
            PdpaRequired = J.B(j, "pdpaRequired"),
            PdpaCurrent = J.S(j, "pdpaCurrent"),
            Limits = StudioLimits.Parse(J.O(j, "limits")),
            UsageBytes = J.L(j, "usageBytes"),
            JobsActive = J.I(j, "jobsActive"),
            JobsCounted = J.I(j, "jobsCounted"),
            AppState = J.E(J.S(j, "appState"), VersionState.unknown),
            PluginState = J.E(J.S(j, "pluginState"), VersionState.unknown),
            Versions = WebVersions.Parse(J.O(j, "versions")),
            Today = J.S(j, "today"),
            FetchedAt = now,
            BillingExempt = J.B(j, "billingExempt"),
            Sub = StudioSub.Parse(J.O(j, "sub")),
            Device = StudioDevice.Parse(J.O(j, "device")),
            PausedReason = J.SN(j, "pausedReason"),
            TermsVersion = J.SN(j, "termsVersion"),
        };
        // A top-level "unlimited" flag can switch on the limit from limits.unlimited but never
        // switch it off.
        if (J.B(j, "unlimited")) s.Limits.Unlimited = true;
        return s;
    }
}

public sealed class EventMeta
{
    public string Code = "";
    public string Folder = ""; // bare แล้ว
    public string Title = "";
    public string Date = "";
    public string Created = "";
    public bool Active = true;
    public string? DeleteAt;
    public string? Studio;

    /// <summary>
    /// Events without a code or folder are rejected. The folder is stored in bare form so it
    /// matches the keys used by OverviewResult.
    /// </summary>
    public static EventMeta? Parse(JsonElement j)
    {
        if (j.ValueKind != JsonValueKind.Object) return null;
        string code = J.S(j, "code"), folder = J.S(j, "folder");
        if (code.Length == 0 || folder.Length == 0) return null;
        return new EventMeta
        {
            Code = code,
            Folder = Bare(folder),
            Title = J.S(j, "title"),
            Date = J.S(j, "date"),
            Created = J.S(j, "created"),
            Active = J.B(j, "active", true),
            DeleteAt = J.SN(j, "deleteAt"),
            Studio = J.SN(j, "studio"),
        };
    }

    /// <summary>
    /// Strips a prefix of an underscore, five lowercase letters or digits and a slash. For example,
    /// "_ab12c/Wedding" becomes "Wedding", while "_AB12c/Wedding" or "_ab1/x" stay unchanged.
    /// </summary>
    public static string Bare(string f) =>
        f.StartsWith('_') && f.IndexOf('/') == 6
        && f.AsEnumerable().Skip(1).Take(5).All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9')
            ? f[(f.IndexOf('/') + 1)..] : f;
}

public sealed record WebPhoto(string Name, long Size, string Uploaded);

/// <summary>
/// งานของสตูดิโอ + พื้นที่ + คนเซฟ ต่องาน
/// </summary>
public sealed class OverviewJob
{
    public string Code = "";
    public string Folder = ""; // bare
    public string Title = "";
    public string Date = "";
    public string Created = "";
    public bool Active = true;
    public string? DeleteAt;
    public int Photos;
    public long Bytes;
    public string? Oldest;
    public int Savers;
    public bool Counted;

    public string DisplayTitle => Title.Length > 0 ? Title : Folder;
}

public sealed class OverviewResult
{
    public List<OverviewJob> Jobs = new();
    public string Today = "";
    public DateTime FetchedAt;

    public static OverviewResult Parse(JsonElement j, DateTime now)
    {
        var o = new OverviewResult { Today = J.S(j, "today"), FetchedAt = now };
        // Each of these sections is an object keyed by folder name. A missing section leaves the
        // matching job fields at 0 or null.
        JsonElement? counts = J.O(j, "counts"), bytes = J.O(j, "bytes"), oldest = J.O(j, "oldest");
        if (j.TryGetProperty("events", out JsonElement ev) && ev.ValueKind == JsonValueKind.Array)
            foreach (JsonElement e in ev.EnumerateArray())
            {
                // Invalid entries are skipped silently. Duplicates are each added as separate
                // jobs.
                EventMeta? m = EventMeta.Parse(e);
                if (m == null) continue;
                // Counted is true for any present value other than null or false, so 0 or "" still
                // count as true.
                var job = new OverviewJob
                {
                    Code = m.Code, Folder = m.Folder, Title = m.Title, Date = m.Date, Created = m.Created, Active = m.Active, DeleteAt = m.DeleteAt,
                    Savers = J.I(e, "savers"),
                    Counted = e.TryGetProperty("counted", out JsonElement c) && c.ValueKind != JsonValueKind.Null && c.ValueKind != JsonValueKind.False,
                };
                // Lookups use the bare folder, so prefixed keys in these sections would not match
                // and would give 0 or null.
                if (counts is JsonElement cc) job.Photos = J.I(cc, m.Folder);
                if (bytes is JsonElement bb) job.Bytes = J.L(bb, m.Folder);
                if (oldest is JsonElement oo) job.Oldest = J.SN(oo, m.Folder);
                o.Jobs.Add(job);
            }
        // Sorts on the Created string, which puts the newest first only when Created strings sort
        // by time.
        o.Jobs = o.Jobs.OrderByDescending(x => x.Created).ToList();
        return o;
    }
}

/// <summary>
/// Pairs a result kind with the studio parsed for it, if any.
/// </summary>
public sealed record MeResult(MeKind Kind, StudioInfo? Studio);
