using System.Globalization;

namespace ObveTec.Core.Uploader;

/// <summary>
/// Mtime is seconds since the Unix epoch, as Scanner computes it.
/// </summary>
public sealed record LocalFile(string Name, string Path, long Size, double Mtime)
{
    /// <summary>Колонка mtime в ledger: пишется и сравнивается только в этом виде.</summary>
    public string MtimeKey => Mtime.ToString("F3", CultureInfo.InvariantCulture);
}

public sealed class LocalJob
{
    public List<string> Dirs = new();
    public List<LocalFile> Files = new();
    public string Folder = "";
    /// <summary>
    /// Files older than keepFrom; they are counted here and left out of Files.
    /// </summary>
    public int Old;
}
