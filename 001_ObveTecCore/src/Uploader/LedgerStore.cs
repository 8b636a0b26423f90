/*
 * Keeps the uploader's lasting record in tab-separated files under one directory: which event
 * folder maps to which code, which photos were sent as full image and thumbnail, which were
 * skipped, and which the owner removed. Each change updates an in-memory dictionary and appends a
 * line. On reading, a later line for the same key overrides an earlier one. Jobs, skips and
 * removed entries are read once, on first use, by Load, while each code's ledger file is read the
 * first time that code is asked for. Needs combines these lookups to decide what a scanned file
 * still needs.
 */
using ObveTec.Core.Status;

namespace ObveTec.Core.Uploader;

/// <summary>
/// Skip entry for one file: it holds only while the file's size and MtimeKey stay the same, and
/// LimitMB goes into an optional sixth column.
/// </summary>
public sealed record SkipRow(long Size, string Mtime, string Code, int? LimitMB);

/// <summary>
/// One ledger row. "-" or empty means not done; a thumbnail marked "skip" counts as done, so it is
/// not sent again.
/// </summary>
public sealed record LedgerRow(long Size, string Mtime, string Md5, string FullAt, string ThumbAt)
{
    public bool FullDone => Done(FullAt);
    public bool ThumbDone => Done(ThumbAt);

    /// <summary>The same file version: same size and the same MtimeKey.</summary>
    public bool Same(LocalFile f) => Size == f.Size && Mtime == f.MtimeKey;

    private static bool Done(string at) => at.Length > 0 && at != "-";
}

/// <summary>
///     Ledger по событиям поверх tsv-файлов v1. Строки дописываются в конец, а
///     разросшийся ledger переписывается целиком. Файл, у которого уже загружены
///     и полный кадр, и превью, повторно не читается.
/// </summary>
public sealed class LedgerStore
{
    private readonly string dir;
    /// <summary>
    /// Maps code to (file name to latest row), filled per code by Ledger on first access.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, LedgerRow>> ledgers = new();
    /// <summary>
    /// Counts the non-empty lines now in each code's ledger file, superseded ones included; SetRow
    /// uses it to decide when to rewrite.
    /// </summary>
    private readonly Dictionary<string, int> ledgerLines = new();
    /// <summary>
    /// Maps NFC folder name to code.
    /// </summary>
    private readonly Dictionary<string, string> jobs = new();
    /// <summary>
    /// Set before any file is read, so Load does its reading at most once per store.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// Keyed by code, a tab, then the file name.
    /// </summary>
    private readonly Dictionary<string, SkipRow> skips = new();
    private readonly Dictionary<string, HashSet<string>> removed = new();

    public LedgerStore(string dir)
    {
        this.dir = dir;
    }

    public IReadOnlyDictionary<string, string> Jobs
    {
        get
        {
            Load();
            return jobs;
        }
    }

    // MARK: чтение

    public string? CodeOf(string folder)
    {
        Load();
        // Folder names are NFC-normalised both here and in Load, so precomposed and decomposed
        // spellings find the same job.
        return jobs.TryGetValue(Scanner.Nfc(folder), out var code) ? code : null;
    }

    public string? FolderOf(string code)
    {
        Load();
        // Linear search: with no matching code the default pair's Key, null, is returned, and if
        // several folders share a code the first one enumerated wins.
        return jobs.FirstOrDefault(kv => kv.Value == code).Key;
    }

    public LedgerRow? Row(string code, string name)
    {
        Load();
        return Ledger(code).TryGetValue(name, out var row) ? row : null;
    }

    // MARK: запись

    public void SetJob(string folder, string code, DateTime now)
    {
        Load();
        var key = Scanner.Nfc(folder);
        jobs[key] = code;
        // The third column holds the time from StatusLine.Iso, and Load reads only the first two
        // columns.
        Append(Path.Combine(dir, "jobs.tsv"), string.Join('\t', Clean(key), code, StatusLine.Iso(now)));
    }

    public void ForgetJob(string folder)
    {
        Load();
        // Nothing is written when the folder had no job.
        if (!jobs.Remove(Scanner.Nfc(folder)))
            return;
        // A removal can't be expressed by appending, so the file is rewritten from the remaining
        // jobs, with "-" in place of their times.
        WriteAtomic(Path.Combine(dir, "jobs.tsv"),
            string.Concat(jobs.Select(kv => Clean(kv.Key) + "\t" + kv.Value + "\t-\n")));
    }

    public void SetRow(string code, string name, LedgerRow r)
    {
        Load();
        var ledger = Ledger(code);
        ledger[name] = r;
        // Empty Md5 and time stamps are stored as "-", so the line keeps six non-empty fields that
        // Ledger can parse back.
        var line = string.Join('\t',
            Clean(name), r.Size.ToString(), r.Mtime, r.Md5.Length == 0 ? "-" : r.Md5,
            r.FullAt.Length == 0 ? "-" : r.FullAt, r.ThumbAt.Length == 0 ? "-" : r.ThumbAt);
        // Counts the line about to be written; Ledger seeded this counter with the lines already
        // on disk.
        var n = (ledgerLines.TryGetValue(code, out var have) ? have : 0) + 1;
        ledgerLines[code] = n;
        // Compaction: once the file would hold more than three lines per live row plus 50, it is
        // rewritten with one line per row, this new row included. Example: with 100 rows the
        // rewrite happens when the 351st line would be added, and the counter drops back to 100.
        if (n > ledger.Count * 3 + 50)
        {
            WriteAtomic(Path.Combine(dir, "ledger", code + ".tsv"),
                string.Concat(ledger.Select(kv =>
                    $"{Clean(kv.Key)}\t{kv.Value.Size}\t{kv.Value.Mtime}\t{(kv.Value.Md5.Length == 0 ? "-" : kv.Value.Md5)}\t{(kv.Value.FullAt.Length == 0 ? "-" : kv.Value.FullAt)}\t{(kv.Value.ThumbAt.Length == 0 ? "-" : kv.Value.ThumbAt)}\n")));
            ledgerLines[code] = ledger.Count;
        }
        else
        {
            Append(Path.Combine(dir, "ledger", code + ".tsv"), line);
        }
    }

    public bool IsSkipped(string code, LocalFile f)
    {
        Load();
        // A skip applies only to the same file version, so a changed size or mtime makes the file
        // eligible again.
        return skips.TryGetValue(code + "\t" + f.Name, out var r)
               && r.Size == f.Size && r.Mtime == f.MtimeKey;
    }

    public void SetSkip(string code, LocalFile f, string why, int? limitMB = null)
    {
        Load();
        skips[code + "\t" + f.Name] = new SkipRow(f.Size, f.MtimeKey, why, limitMB);
        var extra = limitMB.HasValue ? "\t" + limitMB.Value : "";
        Append(Path.Combine(dir, "skip.tsv"),
            string.Join('\t', code, Clean(f.Name), f.Size.ToString(), f.MtimeKey, why) + extra);
    }

    // MARK: удалённые владельцем из ленты

    public bool IsRemoved(string code, string name)
    {
        Load();
        return removed.TryGetValue(code, out var s) && s.Contains(name);
    }

    public void AddRemoved(string code, string name)
    {
        Load();
        if (!removed.TryGetValue(code, out var s))
            s = removed[code] = new HashSet<string>();
        if (!s.Add(name))
            return; // уже учтён, в лог дважды не пишем
        Append(Path.Combine(dir, "removed.tsv"), code + "\t" + Clean(name));
    }

    /// <summary>Что догружать: (full, thumb) или null — читать/трогать не нужно.</summary>
    public (bool Full, bool Thumb)? Needs(string? code, LocalFile f)
    {
        // Without a code the folder has no job yet, so both parts are needed.
        if (code is null)
            return (true, true);
        // Removed or skipped files are neither read nor uploaded.
        if (IsRemoved(code, f.Name) || IsSkipped(code, f))
            return null;
        var r = Row(code, f.Name);
        if (r is null || !r.Same(f))
            return (true, true); // файл новый или перезаписан — с нуля
        // Returns null when both parts are done. Otherwise the full image is requested only if it
        // is still missing, while the thumbnail flag is returned as true.
        return (r is { FullDone: true, ThumbDone: true }) ? null : (!r.FullDone, true);
    }

    // MARK: ленивая загрузка и строки файлов v1

    public void Load()
    {
        if (loaded)
            return;
        loaded = true;
        foreach (var c in Rows(Path.Combine(dir, "jobs.tsv")))
            if (c.Length >= 2 && c[1].Length > 0)
                jobs[Scanner.Nfc(c[0])] = c[1];
        foreach (var c in Rows(Path.Combine(dir, "skip.tsv")))
            if (c.Length >= 5 && long.TryParse(c[2], out var size))
                skips[c[0] + "\t" + c[1]] = new SkipRow(size, c[3], c[4],
                    c.Length >= 6 && int.TryParse(c[5], out var mb) ? mb : null);
        foreach (var c in Rows(Path.Combine(dir, "removed.tsv")))
            if (c.Length >= 2)
                (removed.TryGetValue(c[0], out var set) ? set : removed[c[0]] = new HashSet<string>()).Add(c[1]);
    }

    private Dictionary<string, LedgerRow> Ledger(string code)
    {
        if (ledgers.TryGetValue(code, out var l))
            return l;
        l = new Dictionary<string, LedgerRow>();
        var n = 0;
        // Every non-empty line counts toward the compaction counter, even unparsable or superseded
        // ones, since all of them take space in the file.
        foreach (var c in Rows(Path.Combine(dir, "ledger", code + ".tsv")))
        {
            n++;
            if (c.Length >= 6 && long.TryParse(c[1], out var size))
                l[c[0]] = new LedgerRow(size, c[2], c[3], c[4], c[5]);
        }
        ledgers[code] = l;
        ledgerLines[code] = n;
        return l;
    }

    private static string Clean(string s)
    {
        // Tabs and line breaks in names would split columns or rows, so they become spaces.
        return s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
    }

    private static IEnumerable<string[]> Rows(string path)
    {
        if (!File.Exists(path))
            yield break;
        foreach (var raw in File.ReadLines(path))
        {
            if (raw.Length == 0)
                continue;
            // Blank lines are skipped, so a trailing newline adds no row.
            yield return raw.Split('\t');
        }
    }

    private static void Append(string path, string line)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.AppendAllText(path, line + "\n");
    }

    private static void WriteAtomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The text goes to a temporary file first and is then moved over the target, so a failed
        // write leaves the old file as it was.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, true);
    }
}
