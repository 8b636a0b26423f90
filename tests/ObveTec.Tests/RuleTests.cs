/*
 * Checks the core rules one at a time, either by calling static helpers directly with fixed inputs
 * or by running a full pass against the test server from Env with an HTTP handler slipped in.
 * Canned answers every request itself, so no network is touched. BadMd5Once and ClosedJob wrap a
 * real socket handler with redirects turned off, tamper only with PUT uploads, and count them so a
 * test can tell how many uploads a pass made. Ledger, scanner and plugin log tests work in fresh
 * temp folders, so each starts with no saved state.
 */
using System.Net;
using System.Text;
using ObveTec.Core;
using ObveTec.Core.Api;
using ObveTec.Core.Device;
using ObveTec.Core.Ftp;
using ObveTec.Core.Models;
using ObveTec.Core.Preflight;
using ObveTec.Core.Status;
using ObveTec.Core.Uploader;

namespace ObveTec.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Answers every request with the same status, body and content type, and adds a Location
    /// header when one is given so the client sees a redirect target.
    /// </summary>
    private sealed class Canned(HttpStatusCode status, string body, string type, string? location = null) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The content type comes from type, which lets a test make a 200 look like HTML
            // instead of JSON.
            var r = new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, type) };
            if (location != null) r.Headers.Location = new Uri(location);
            return Task.FromResult(r);
        }
    }

    /// <summary>Corrupts the content-md5 of the first upload only.</summary>
    private sealed class BadMd5Once() : DelegatingHandler(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        public int Puts;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Puts is raised before the comparison, so only the very first PUT is tampered with
            // and every later one, including the resend, goes through untouched.
            if (request.Method == HttpMethod.Put && ++Puts == 1)
            {
                // Removing first leaves a single content-md5 header, and TryAddWithoutValidation
                // puts the fixed digest in without the header parser checking it.
                request.Content!.Headers.Remove("content-md5");
                request.Content.Headers.TryAddWithoutValidation("content-md5", "AAAAAAAAAAAAAAAAAAAAAA==");
            }
            return base.SendAsync(request, ct);
        }
    }

    /// <summary>Answers every upload with the web's "job closed" reply.</summary>
    private sealed class ClosedJob() : DelegatingHandler(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        public int Puts;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Anything but an upload reaches the real test server, so job setup and status calls
            // work as usual.
            if (request.Method != HttpMethod.Put) return base.SendAsync(request, ct);
            Puts++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Conflict)
                { Content = new StringContent("{\"error\":\"closed\"}", Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>
    /// Runs one Photos call against a canned reply and returns the error the client built from it;
    /// the base address is never dialled because the handler answers first.
    /// </summary>
    private static async Task<ApiError?> ErrorFrom(Canned reply)
    {
        var api = new WebApi(new WebApiConfig
        {
            Base = new Uri("http://127.0.0.1:9/"), AppVersion = "1.0.0.0", Device = new DeviceIdentity("dev-test", "test"),
        }, () => "key", reply);
        return (await api.Photos("abc")).Error;
    }

    [Fact]
    public async Task Classify_ServerNamesOnlyBelow32_RedirectAndNonJson2xxAreCaptive()
    {
        // A 403 with a JSON error name and a max field is read into both the code and the limit,
        // here device_limit and 3.
        var limit = await ErrorFrom(new Canned(HttpStatusCode.Forbidden, "{\"error\":\"device_limit\",\"max\":3}", "application/json"));
        Assert.Equal((ApiCode.device_limit, 3), (limit!.Code, limit.Max));
        // offline and invalidCode are client-side codes, so a server reply naming them still
        // classifies as unexpected.
        foreach (var clientSide in new[] { "offline", "invalidCode" })
            Assert.Equal(ApiCode.unexpected, (await ErrorFrom(new Canned(HttpStatusCode.BadRequest, $"{{\"error\":\"{clientSide}\"}}", "application/json")))!.Code);
        // A redirect, or a 200 whose body is not JSON, is taken as a captive portal page rather
        // than an API answer.
        Assert.Equal(ApiCode.captive, (await ErrorFrom(new Canned(HttpStatusCode.Found, "", "text/html", "http://login.example/")))!.Code);
        Assert.Equal(ApiCode.captive, (await ErrorFrom(new Canned(HttpStatusCode.OK, "<html>login</html>", "text/html")))!.Code);
    }

    [Fact]
    public void Scanner_SkipsYoungOldAndSideFolders()
    {
        var root = Directory.CreateTempSubdirectory("obvetec-scan-").FullName;
        var now = DateTime.UtcNow;
        // Writes three JPEG start bytes and then sets the write time, so a file's age is decided
        // by the timestamp alone.
        void Jpeg(string rel, DateTime at)
        {
            var p = Path.Combine(root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllBytes(p, [0xFF, 0xD8, 0xFF]);
            File.SetLastWriteTimeUtc(p, at);
        }
        Jpeg("job/ready.jpg", now.AddMinutes(-1));
        Jpeg("job/young.jpg", now.AddSeconds(-5));
        Jpeg("job/old.jpg", now.AddDays(-3));
        Jpeg("job/thumbs/ready.jpg", now.AddMinutes(-1));
        Jpeg("_raw/a.jpg", now.AddMinutes(-1));
        Jpeg(".hidden/a.jpg", now.AddMinutes(-1));
        Jpeg("thumbs/a.jpg", now.AddMinutes(-1));

        // With 30 as the age threshold and a cutoff one day back, young.jpg at five seconds is too
        // new, old.jpg at three days is past the cutoff and only counted in Old, and the thumbs,
        // underscore and dot folders are skipped at any depth.
        var jobs = Scanner.Scan([root], 30, now, now.AddDays(-1), new HashSet<string>());

        var job = Assert.Single(jobs);
        Assert.Equal(("job", "ready.jpg", 1), (job.Folder, Assert.Single(job.Files).Name, job.Old));
    }

    [Fact]
    public void Ledger_ReloadsWhatItWrote_CompactsDeadRows_SkippedThumbCountsAsDone()
    {
        var dir = Directory.CreateTempSubdirectory("obvetec-ledger-").FullName;
        // Size 10 and this file's MtimeKey are what each row below stores, so the rows match this
        // file.
        var f = new LocalFile("a.jpg", "/x/a.jpg", 10, 1700000000);
        var ledger = new LedgerStore(dir);
        ledger.SetJob("งาน", "c1", DateTime.UtcNow);
        // Sixty rewrites of one row leave one live row and 59 dead ones; the file ending under 20
        // lines shows the store compacts instead of only appending.
        for (var i = 0; i < 60; i++)
            ledger.SetRow("c1", "a.jpg", new LedgerRow(10, f.MtimeKey, "m" + i, "2026-01-01T00:00:00Z", "-"));

        Assert.True(File.ReadAllLines(Path.Combine(dir, "ledger", "c1.tsv")).Length < 20);
        // A second store on the same folder must read back the job code under a non-ASCII job
        // name, and the last row written.
        var again = new LedgerStore(dir);
        Assert.Equal("c1", again.CodeOf("งาน"));
        Assert.Equal("m59", again.Row("c1", "a.jpg")!.Md5);
        // The row matches size and mtime, but its thumbnail column is "-", so Needs still reports
        // work as (false, true).
        Assert.Equal((false, true), again.Needs("c1", f));

        // Marking the thumbnail as skip makes a fresh store's Needs return null, meaning nothing
        // is left to do for this file.
        again.SetRow("c1", "a.jpg", again.Row("c1", "a.jpg")! with { ThumbAt = "skip" });
        Assert.Null(new LedgerStore(dir).Needs("c1", f));
    }

    [Fact]
    public async Task UploadItems_TooLargeIsSkipped()
    {
        await using var env = await Env.Start();
        // With a 1 MB limit, the 1500 by 1500 noise image must exceed it while the default photo
        // stays under.
        env.Studio.MaxFileMB = 1;
        var rt = await env.Ready();
        env.Photo("Big", "big.jpg", 1500, 1500, noise: true);
        env.Photo("Big", "small.jpg");

        await Env.Pass(rt);

        var code = rt.Uploader.Ledger.CodeOf("Big")!;
        Assert.Equal(["small.jpg"], env.Store.State.Events.Single().Photos.Keys);
        Assert.Contains(rt.Log, l => l.Contains("big.jpg: ไฟล์ใหญ่เกิน 1 MB"));
        // A scan with zero as the age threshold and the Unix epoch as cutoff finds the file
        // whatever its timestamps, so its ledger skip mark can be checked.
        var big = Scanner.Scan(rt.Roots, 0, env.Now, DateTime.UnixEpoch, new HashSet<string>()).Single().Files.Single(f => f.Name == "big.jpg");
        Assert.True(rt.Uploader.Ledger.IsSkipped(code, big));
    }

    [Fact]
    public async Task UploadItems_NotFoundForgetsTheJobAndTheNextPassMakesItAgain()
    {
        await using var env = await Env.Start();
        var rt = await env.Ready();
        env.Photo("Gone", "a.jpg");
        await Env.Pass(rt);
        var first = rt.Uploader.Ledger.CodeOf("Gone")!;
        // Clearing the events under the store's Gate makes the server lose the job, without racing
        // the server's own handlers.
        lock (env.Store.Gate) env.Store.State.Events.Clear();

        env.Photo("Gone", "b.jpg");
        // Uploading b.jpg now meets a missing job, so the pass drops the job's code from the
        // ledger.
        await Env.Pass(rt);
        Assert.Null(rt.Uploader.Ledger.CodeOf("Gone"));

        // The following pass creates the job anew under a different code and sends both files
        // again, since the ledger rows were tied to the old code.
        await Env.Pass(rt);
        var ev = env.Store.State.Events.Single();
        Assert.NotEqual(first, ev.Code);
        Assert.Equal(["a.jpg", "b.jpg"], ev.Photos.Keys.Order());
    }

    [Fact]
    public async Task UploadItems_BadMd5IsResentOnce()
    {
        await using var env = await Env.Start();
        var handler = new BadMd5Once();
        var rt = await env.Ready(handler);
        env.Photo("Md5", "a.jpg");

        // Only one photo counts as uploaded, yet three PUTs were made: the rejected first send,
        // its single resend and one further upload.
        Assert.Equal(1, (await Env.Pass(rt)).UploadedSession);
        Assert.Equal(3, handler.Puts);
    }

    [Fact]
    public async Task UploadItems_ClosedJobGetsNoThumbnailAfterItsPhoto()
    {
        await using var env = await Env.Start();
        var handler = new ClosedJob();
        var rt = await env.Ready(handler);
        env.Photo("Closed", "a.jpg");

        await Env.Pass(rt);

        // The photo's PUT got the closed reply, and no thumbnail PUT followed it.
        Assert.Equal(1, handler.Puts);
    }

    [Fact]
    public void PluginLog_NewestStartOrStopDecides_OutRunsToOnlyNew()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("obvetec-plog-").FullName, "plugin.log");
        // A missing log gives all three fields null.
        Assert.Equal(new PluginLog(null, null, null), PluginLog.Read(path, DateTime.UtcNow));

        File.WriteAllLines(path, [
            "2026-12-15 10:00:00 START watch=/t",
            "2026-12-15 10:00:01 cfg: watch=/t out=/My Pictures/OUT onlyNew=1",
            "2026-12-15 10:05:00 STOP",
        ]);
        // STOP is the newest START or STOP line, so Watching is false, and Out is taken whole from
        // the cfg line, spaces included.
        var log = PluginLog.Read(path, DateTime.UtcNow);

        Assert.Equal((false, "/My Pictures/OUT"), (log.Watching, log.Out));
        // Log times are local wall-clock times, and Last holds the newest one converted to UTC.
        Assert.Equal(new DateTime(2026, 12, 15, 10, 5, 0, DateTimeKind.Local).ToUniversalTime(), log.Last);
    }

    [Fact]
    public void FtpPlanNames_SafeName_JobFolder_UniquePath()
    {
        // SafeName keeps only the file name and drops the angle brackets; a dot-file name is
        // replaced with IMG_ plus the Unix seconds of now, here 1700000000.
        var now = DateTime.UnixEpoch.AddSeconds(1700000000);
        Assert.Equal("ab.jpg", FtpPlan.SafeName("C:\\DCIM\\a<b>.jpg", now));
        Assert.Equal("IMG_1700000000.jpg", FtpPlan.SafeName("/x/.hidden", now));
        // JobFolder turns slash and colon into dashes and drops the trailing dot; a leading
        // underscore, the name Thumbs or a blank falls back to FTP.
        Assert.Equal("a-b-c", FtpPlan.JobFolder("a/b:c."));
        Assert.Equal(["FTP", "FTP", "FTP"], new[] { "_x", "Thumbs", " " }.Select(FtpPlan.JobFolder));
        var taken = new HashSet<string> { Path.Combine("d", "a.jpg"), Path.Combine("d", "a-2.jpg") };
        // Suffixes start at -2, so with a.jpg and a-2.jpg taken the next free name is a-3.jpg.
        Assert.Equal(Path.Combine("d", "a-3.jpg"), FtpPlan.UniquePath("d", "a.jpg", taken.Contains));
    }

    [Fact]
    public void StatusLine_PartsInOrder_CappedAt160()
    {
        // With nothing pending and no other parts, only the all-sent text is returned.
        Assert.Equal("ส่งครบแล้ว", StatusLine.Make(0, "", 0, ""));
        // Parts are joined with " · " in the order pending count, state, plugin silence in
        // minutes, last message, and the 300-character message is cut so the whole line is exactly
        // 160.
        var line = StatusLine.Make(3, "รอลองใหม่", 7, new string('x', 300));
        Assert.StartsWith("รอส่ง 3 · รอลองใหม่ · ปลั๊กอิน Lightroom เงียบ 7 นาที · ล่าสุด: xxx", line);
        Assert.Equal(160, line.Length);
    }

    [Fact]
    public void ThaiDay_BuddhistYearAndShortMonth_DashForBadInput()
    {
        // The year is shown in the Buddhist era, 543 above the Gregorian one, with a short month
        // name; an impossible month or null gives a dash.
        Assert.Equal("5 ธ.ค. 2569", ThaiDay.Text("2026-12-05"));
        Assert.Equal(["—", "—"], new[] { "2026-13-01", null }.Select(ThaiDay.Text));
        // A UTC time of 17:00 already falls on the next day, so Today counts in a zone at least
        // seven hours ahead of UTC: 17 + 7 = 24.
        Assert.Equal("2026-12-16", ThaiDay.Today(new DateTime(2026, 12, 15, 17, 0, 0, DateTimeKind.Utc)));
    }

    [Fact]
    public void PluginInstallerCompare_NumericByPart()
    {
        // Parts compare as numbers, so 10 beats 9, and missing parts count as zero, which makes
        // 1.0 equal 1.0.0.0.
        Assert.True(PluginInstaller.Compare("1.10.0.0", "1.9.0.0") > 0);
        Assert.True(PluginInstaller.Compare("1.0.0.1", "1.0.0.2") < 0);
        Assert.Equal(0, PluginInstaller.Compare("1.0", "1.0.0.0"));
    }
}
