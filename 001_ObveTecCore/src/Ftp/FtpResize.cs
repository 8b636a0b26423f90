/*
 * Encodes the source twice with Thumbs.Make, then writes the thumbnail before the full image, each
 * to a ".tmp" sibling moved over its destination; any empty result or exception returns false.
 */
using ObveTec.Core.Uploader;

namespace ObveTec.Core.Ftp;

/// <summary>Writes a finished camera photo as a full-size JPEG and a thumbnail,
/// each through a temporary file.</summary>
public static class FtpResize
{
    public static bool Make(string src, string dstFull, string dstThumb)
    {
        try
        {
            var jpg = Thumbs.Make(src, 2048, 80);
            // An empty encode stops here, before any file is written.
            if (jpg == null || jpg.Length == 0) return false;
            var th = Thumbs.Make(src, Thumbs.Edge, 70);
            if (th == null || th.Length == 0) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(dstThumb)!);
            Directory.CreateDirectory(Path.GetDirectoryName(dstFull)!);
            File.WriteAllBytes(dstThumb + ".tmp", th);
            File.Move(dstThumb + ".tmp", dstThumb, true);
            File.WriteAllBytes(dstFull + ".tmp", jpg);
            File.Move(dstFull + ".tmp", dstFull, true);
            return true;
        }
        catch
        {
            // Only temporaries are removed, so a thumbnail already moved into place stays.
            try { File.Delete(dstFull + ".tmp"); File.Delete(dstThumb + ".tmp"); }
            catch { }
            return false;
        }
    }
}
