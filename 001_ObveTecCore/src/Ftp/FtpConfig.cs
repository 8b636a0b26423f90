namespace ObveTec.Core.Ftp;

/// <summary>Everything the service needs, injected — it owns no config file of its own.</summary>
public sealed class FtpConfig
{
    public bool TreatLocalAsCamera;
    /// <summary>
    /// The delegates are read on each use, so changes take effect without rebuilding the config.
    /// </summary>
    public Func<string> Pass = () => "";
    public Func<FtpRoute> Route = () => FtpRoute.lightroom;
    /// <summary>Inbox root.</summary>
    public Func<string> InboxDir = () => "";
    /// <summary>Watch-folder root.</summary>
    public Func<string> OutDir = () => "";
    /// <summary>Output override.</summary>
    public Func<string> Job = () => "";
    /// <summary>Control ports to listen on.</summary>
    public int[] Ports = { 21, 2121 };
    /// <summary>Internal check port.</summary>
    public int CheckPort = 2122;
    public string LogPath = "";
    /// <summary>A started upload idle this long is declared stalled.</summary>
    public double StallSeconds = 300;
}
