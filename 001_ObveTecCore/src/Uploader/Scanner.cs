using System.Text;

namespace ObveTec.Core.Uploader;

/// <summary>
///     Обход событий v1: jpg/jpeg в корне каждой папки события, имена в NFC.
///     Папки на _ и ., thumbs, скрытые и отложенные в корзину пропускаются,
///     как и дотфайлы, скрытые и пустые файлы; свежий файл ждёт minAge.
///     Одна папка в нескольких корнях сливается в одно событие, из одноимённых
///     файлов берётся более свежий.
/// </summary>
public static class Scanner
{
    public static string Nfc(string s)
    {
        // Keys are compared ordinally, so the same name in a different Unicode composition would
        // otherwise make a separate event.
        return s.Normalize(NormalizationForm.FormC);
    }

    private static double Epoch(DateTime utc)
    {
        return (utc - DateTime.UnixEpoch).TotalSeconds;
    }

    /// <param name="trash">
    ///     NFC-имена папок, отложенных в корзину: такие папки не обходятся.
    /// </param>
    public static List<LocalJob> Scan(
        IEnumerable<string> roots, int minAge, DateTime now, DateTime keepFrom, ISet<string> trash)
    {
        var jobs = new Dictionary<string, LocalJob>(StringComparer.Ordinal);
        // A negative minAge counts as 0; with minAge 30, a file written in the last 30 seconds
        // waits for a later pass.
        var cutoff = Epoch(now) - Math.Max(0, minAge);
        var from = Epoch(keepFrom);
        foreach (var root in roots)
        {
            IEnumerable<string> dirs;
            // A missing or unreadable root is skipped and the other roots are still scanned.
            try
            {
                if (!Directory.Exists(root))
                    continue;
                dirs = Directory.EnumerateDirectories(root);
            }
            catch
            {
                continue;
            }

            foreach (var dir in dirs)
            {
                var name = Path.GetFileName(dir);
                if (name.StartsWith('_') || name.StartsWith('.') || name == "thumbs")
                    continue;
                try
                {
                    if ((File.GetAttributes(dir) & FileAttributes.Hidden) != 0)
                        continue;
                }
                catch
                {
                    continue;
                }

                // The trash set holds NFC names, so the check runs after normalizing.
                var folder = Nfc(name);
                if (trash.Contains(folder))
                    continue;
                // The same folder name under several roots merges into one job.
                if (!jobs.TryGetValue(folder, out var job))
                {
                    job = new LocalJob { Folder = folder };
                    jobs[folder] = job;
                }

                job.Dirs.Add(dir);

                IEnumerable<string> files;
                try
                {
                    files = Directory.EnumerateFiles(dir);
                }
                catch
                {
                    continue;
                }

                foreach (var path in files)
                {
                    // NFC, like the folder, so one name in two compositions is one file.
                    var fname = Nfc(Path.GetFileName(path));
                    // Case-insensitive, so ".JPG" and ".Jpeg" are accepted.
                    var ext = Path.GetExtension(fname).ToLowerInvariant();
                    if (ext != ".jpg" && ext != ".jpeg")
                        continue;
                    if (fname.StartsWith('.'))
                        continue;
                    FileInfo info;
                    try
                    {
                        info = new FileInfo(path);
                        // Zero-length files are skipped, and so is any file whose attributes
                        // cannot be read.
                        if (!info.Exists || (info.Attributes & FileAttributes.Hidden) != 0 || info.Length <= 0)
                            continue;
                    }
                    catch
                    {
                        continue;
                    }

                    var m = Epoch(info.LastWriteTimeUtc);
                    if (m > cutoff)
                        continue;
                    if (m < from)
                    {
                        job.Old++;
                        continue;
                    }

                    var f = new LocalFile(fname, path, info.Length, m);
                    // With equal mtimes, the file from the earlier root is kept.
                    var i = job.Files.FindIndex(x => x.Name == fname);
                    if (i >= 0)
                    {
                        // Одно имя в нескольких корнях: берём более свежий по mtime.
                        if (job.Files[i].Mtime < m)
                            job.Files[i] = f;
                    }
                    else
                    {
                        job.Files.Add(f);
                    }
                }
            }
        }

        // Ordinal order keeps the job order the same on every pass.
        return jobs.Values.OrderBy(j => j.Folder, StringComparer.Ordinal).ToList();
    }
}
