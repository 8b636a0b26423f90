/*
 * Derives every path the program uses from three base folders given to the constructor, so a
 * caller can point it at temporary folders while Live uses the current user's folders. The file
 * paths are recomputed from AppData, LrModules or Pictures on each access. Nothing touches the
 * disk until EnsureFolders creates the working folders.
 */
namespace ObveTec.Core.Runtime;

/// <summary>
/// Where the program keeps its own files, where Lightroom looks for plugins, and the picture
/// folders it works with.
/// </summary>
public sealed class AppPaths
{
    public AppPaths(string pictures, string localAppData, string roamingAppData)
    {
        Pictures = pictures;
        AppData = Path.Combine(localAppData, "OBVETEC SCAN");
        // The modules folder sits under the roaming base. InstalledPlugin names the folder inside
        // it that other code checks for an existing plugin.
        LrModules = Path.Combine(roamingAppData, "Adobe", "Lightroom", "Modules");
    }

    /// <summary>The real user's folders; on Linux they fall under $HOME.</summary>
    public static AppPaths Live() => new(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.DoNotVerify),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify));

    public string AppData { get; }
    public string SettingsFile => Path.Combine(AppData, "settings.json");
    public string KeyFile => Path.Combine(AppData, "key.txt");
    public string WebState => Path.Combine(AppData, "web");
    public string LogFile => Path.Combine(AppData, "app.log");
    public string FtpLog => Path.Combine(AppData, "ftp.log");
    public string PluginLog => Path.Combine(AppData, "plugin.log");
    public string LrModules { get; }
    public string InstalledPlugin => Path.Combine(LrModules, "Syvenia Auto Export.lrplugin");
    public string Pictures { get; }
    public string TetherIn => Path.Combine(Pictures, "Tether_IN");
    public string SyveniaOut => Path.Combine(Pictures, "Syvenia_OUT");
    public string FtpIn => Path.Combine(Pictures, "FTP_IN");

    public void EnsureFolders()
    {
        // LrModules is not created here; installing the plugin with Directory.CreateDirectory
        // makes it when needed. CreateDirectory does nothing for a folder that already exists, so
        // calling this again changes nothing.
        foreach (var d in new[] { AppData, WebState, TetherIn, SyveniaOut, FtpIn })
            Directory.CreateDirectory(d);
    }
}
