/*
 * Tests the FTP receiver end to end. Each test starts FtpServer on a temporary root, uploads
 * through FtpWebRequest on loopback, and checks where the files land on disk. Started reads the
 * route through a lambda over the route field, so a test can switch routes between uploads and
 * later files follow the new route. Every test waits until both listeners are up and stops the
 * server at the end.
 */
using System.Net;
using ObveTec.Core.Ftp;
using SkiaSharp;

namespace ObveTec.Tests;

/// <summary>The FTP box with a real FTP client on loopback, on port 0 and check port 0.</summary>
public class FtpTests
{
    private readonly string root = Directory.CreateTempSubdirectory("obvetec-ftp-").FullName;
    private FtpRoute route = FtpRoute.lightroom;

    private async Task<FtpServer> Started()
    {
        var ftp = new FtpServer(new FtpConfig
        {
            TreatLocalAsCamera = true,
            Pass = () => "secret12",
            Route = () => route,
            InboxDir = () => Path.Combine(root, "FTP_IN"),
            OutDir = () => Path.Combine(root, "Syvenia_OUT"),
            Job = () => "งาน FTP",
            Ports = [0],
            CheckPort = 0,
            LogPath = Path.Combine(root, "ftp.log"),
        });
        ftp.Start();
        // Port 0 lets the OS choose free ports, so the real ones are read back from ListeningPorts
        // and CheckPortActual. The wait keeps clients from connecting before the listeners are
        // open.
        Assert.True(await Env.WaitFor(() => ftp.Listening && ftp.CheckListening));
        return ftp;
    }

#pragma warning disable SYSLIB0014 // FtpWebRequest is the FTP client at hand
    private static void Put(FtpServer ftp, string name, byte[] data, string pass = "secret12")
    {
        // Always targets the first listening port; the user name is fixed and only the password
        // varies.
        var req = (FtpWebRequest)WebRequest.Create($"ftp://127.0.0.1:{ftp.ListeningPorts[0]}/{name}");
        req.Method = WebRequestMethods.Ftp.UploadFile;
        req.Credentials = new NetworkCredential("syvenia", pass);
        using (var s = req.GetRequestStream()) s.Write(data);
        // The response completes the upload, and on a refused login it throws WebException, which
        // the wrong-password check relies on.
        using var _ = req.GetResponse();
    }
#pragma warning restore SYSLIB0014

    [Fact]
    public async Task Receive_LightroomToInbox_DirectResizedWithThumb_RawAside_CutJpegSuspect_WrongPasswordRefused()
    {
        var ftp = await Started();
        var job = Path.Combine(root, "Syvenia_OUT", "งาน FTP");
        var big = Env.Jpeg(3000, 2000);

        Put(ftp, "IMG_1.jpg", big);
        Assert.True(File.Exists(Path.Combine(root, "FTP_IN", "IMG_1.jpg")));

        route = FtpRoute.direct;
        Put(ftp, "IMG_2.jpg", big);
        Put(ftp, "IMG_3.NEF", [1, 2, 3, 4, 5]);
        // The first half of a valid JPEG stands for a transfer that was cut off.
        Put(ftp, "IMG_4.jpg", big[..(big.Length / 2)]);

        // The direct-route resize runs in the background and counts the photo when it is done.
        Assert.True(await Env.WaitFor(() => ftp.Stats.ReceivedToday == 3));
        using (var full = SKBitmap.Decode(Path.Combine(job, "IMG_2.jpg")))
            Assert.Equal((2048, 1365), (full.Width, full.Height));
        using (var thumb = SKBitmap.Decode(Path.Combine(job, "thumbs", "IMG_2.jpg")))
            Assert.Equal(480, thumb.Width);
        Assert.True(File.Exists(Path.Combine(job, "_raw", "IMG_3.NEF")));
        // The truncated JPEG goes only to _suspect, and never into the job folder.
        Assert.True(File.Exists(Path.Combine(job, "_suspect", "IMG_4.jpg")));
        Assert.False(File.Exists(Path.Combine(job, "IMG_4.jpg")));

        Assert.ThrowsAny<WebException>(() => Put(ftp, "IMG_5.jpg", big, "wrongpass"));
        Assert.Contains(ftp.Events, e => e.Kind == FtpEventKind.loginFailed);
        ftp.Stop();
    }

    [Fact]
    public async Task SelfTest_Succeeds()
    {
        var ftp = await Started();

        Assert.StartsWith("สำเร็จ", await ftp.SelfTest());
        Assert.NotNull(ftp.LastTestAt);
        // The self-test upload leaves no file behind in the inbox.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(root, "FTP_IN")));
        ftp.Stop();
    }

    [Fact]
    public async Task PhoneCheckPage_AnHttpGetOnTheCheckPortReturnsThePage()
    {
        var ftp = await Started();
        using var http = new HttpClient();

        var page = await http.GetStringAsync($"http://127.0.0.1:{ftp.CheckPortActual}/");

        Assert.Contains("<title>SYVENIA เช็คการเชื่อมต่อ</title>", page);
        ftp.Stop();
    }
}
