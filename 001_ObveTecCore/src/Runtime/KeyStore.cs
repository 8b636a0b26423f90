namespace ObveTec.Core.Runtime;

/// <summary>The studio's invite code, kept in a plain file.</summary>
public sealed class KeyStore(string path)
{
    /// <summary>The stored code, or null when there is none.</summary>
    public string? Read()
    {
        try
        {
            var k = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            return k.Length > 0 ? k : null;
        }
        catch { return null; }
    }

    public void Write(string code)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, code);
    }

    public void Clear()
    {
        try { File.Delete(path); } catch { }
    }
}
