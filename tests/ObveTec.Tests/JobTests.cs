/*
 * Drives AppRuntime against a local web service created for each test. Env.Start brings up the
 * service with a test studio, and env.Runtime or env.Ready builds a runtime against it. Each test
 * calls the runtime's public methods, then reads env.Store.State directly to see what arrived.
 * Tests move env.Now instead of waiting, to cross trial expiry, heartbeat spacing and the
 * ten-minute reconcile. Changes to stored events from the test are made under env.Store.Gate, the
 * lock the service also takes.
 */
using ObveTec.Core;
using ObveTec.Core.Api;
using ObveTec.Core.Preflight;
using ObveTec.Core.Runtime;

namespace ObveTec.Tests;

/// <summary>One short test a job, through AppRuntime as the program joins it.</summary>
public class JobTests
{
    [Fact]
    public async Task InviteCode_ShortIsRefusedWithoutACall_WrongIsUnauthorized_StudioCodeIsStored()
    {
        await using var env = await Env.Start();
        var rt = env.Runtime();

        // A six-character code fails with status 0, meaning it was refused before any request. A
        // 24-character wrong code reaches the service, which answers 401.
        var tooShort = await rt.TryCode("abc123");
        Assert.Equal((ApiCode.unauthorized, 0), (tooShort.Error!.Code, tooShort.Error.Status));

        var wrong = await rt.TryCode("zzzzzzzzzzzzzzzzzzzzzzzz");
        Assert.Equal((ApiCode.unauthorized, 401), (wrong.Error!.Code, wrong.Error.Status));
        Assert.False(rt.HasKey);

        // Surrounding spaces and upper case are accepted, and the key file stores the code exactly
        // as the store issued it.
        Assert.True((await rt.TryCode(" " + env.Studio.Code.ToUpperInvariant() + " ")).Ok);
        Assert.Equal(env.Studio.Code, rt.Keys.Read());
        Assert.Equal("สตูดิโอทดสอบ", rt.Studio!.Name);
    }

    [Fact]
    public async Task Terms_AfterAcceptingTheStudioNoLongerNeedsThem()
    {
        await using var env = await Env.Start();
        var rt = env.Runtime();
        await rt.TryCode(env.Studio.Code);
        // A new studio has accepted no terms version, so the service reports them as required on
        // the first /me.
        Assert.True(rt.Studio!.TermsBlocked);

        Assert.True((await rt.AcceptTerms()).Ok);
        await rt.RefreshMe();

        Assert.False(rt.Studio!.PdpaRequired);
        Assert.Equal("1", rt.Settings.PdpaLocalVersion);
        Assert.DoesNotContain(rt.Banners(), b => b.Kind == "terms");
    }

    [Fact]
    public async Task AutoUpload_MakesAJobWithItsQr_SendsPhotoAndThumbnailOnce_ResendsWhatTheWebLost()
    {
        await using var env = await Env.Start();
        var rt = await env.Ready();
        env.Photo("งานแต่ง", "IMG_0001.jpg", 1600, 1200);

        Assert.Equal(1, (await Env.Pass(rt)).UploadedSession);
        var code = rt.Uploader.Ledger.CodeOf("งานแต่ง")!;
        Assert.Contains(rt.Log, l => l.Contains($"QR: {env.Url}/e/{code}"));
        var ev = env.Store.State.Events.Single(e => e.Code == code);
        Assert.Contains("IMG_0001.jpg", ev.Photos.Keys);
        Assert.Contains("IMG_0001.jpg", ev.Thumbs);
        Assert.True(rt.Uploader.Ledger.Row(code, "IMG_0001.jpg") is { FullDone: true, ThumbDone: true });

        // A second pass has nothing new to send, so the session total stays at 1.
        Assert.Equal(1, (await Env.Pass(rt)).UploadedSession);

        // Clearing the store's lists makes the web lose the photo while the local ledger still
        // marks it done.
        lock (env.Store.Gate) { ev.Photos.Clear(); ev.Thumbs.Clear(); }
        // A pass at a whole ten minutes reconciles every recent job with the web.
        env.Now = env.Now.AddMinutes(10 - env.Now.Minute % 10);
        // Example: at 12:07 the clock moves forward 3 minutes to 12:10. The reconcile then
        // re-sends the photo, and the session total becomes 2.
        Assert.Equal(2, (await Env.Pass(rt)).UploadedSession);
        Assert.Contains("IMG_0001.jpg", ev.Photos.Keys);
    }

    [Fact]
    public async Task Overview_ShowsTheJobWithItsPhotoCountAndBytes()
    {
        await using var env = await Env.Start();
        var rt = await env.Ready();
        var path = env.Photo("Job A", "a.jpg");
        await Env.Pass(rt);

        await rt.RefreshOverview();

        var job = Assert.Single(rt.Overview!.Jobs);
        // The web sums the sizes of the full uploads, so matching the local file length shows the
        // photo was sent at its original size.
        Assert.Equal(("Job A", 1, new FileInfo(path).Length), (job.Folder, job.Photos, job.Bytes));
    }

    [Fact]
    public async Task Banners_BelowMinByNumber_NewTermsGiveTerms_ExpiredTrialGivesExpiredAndNoPass()
    {
        await using var env = await Env.Start();
        // 1.9.0 is below 1.10.0 only when the parts are compared as numbers; as plain strings it
        // would sort after.
        env.Store.MinVersion = "1.10.0";
        var rt = await env.Ready(version: "1.9.0");
        Assert.Contains(rt.Banners(), b => b.Kind == "subInfo");
        Assert.Contains(rt.Banners(), b => b.Kind == "belowMin");

        env.Store.TermsVersion = "2";
        await rt.RefreshMe();
        Assert.Contains(rt.Banners(), b => b.Kind == "terms");

        // Sixteen days on puts the clock past the trial. The pass is skipped, so no job reaches
        // the store and LastPassAt stays null.
        env.Now = env.Now.AddDays(16);
        env.Photo("Late", "late.jpg");
        await rt.Tick();

        Assert.Contains(rt.Banners(), b => b.Kind == "expired");
        Assert.Null(rt.Snapshot.LastPassAt);
        Assert.Empty(env.Store.State.Events);
    }

    [Fact]
    public async Task StatusHeartbeat_SentOnce_NotAgainWithinAMinute_AgainWhenChanged()
    {
        await using var env = await Env.Start();
        var rt = await env.Ready();
        var sent = env.Store.State.Status;

        await rt.Tick();
        // Remove both proves the heartbeat arrived and empties the map for the next check.
        Assert.True(sent.Remove(rt.Device.Id));

        File.WriteAllText(env.Paths.PluginLog, "plugin alive\n");
        env.Now = env.Now.AddSeconds(30);
        await rt.Tick();
        // Within a minute of the last heartbeat nothing is sent, even though the plugin log
        // changed.
        Assert.Empty(sent);

        env.Now = env.Now.AddSeconds(31);
        await rt.Tick();
        // At 61 seconds after the first heartbeat the changed state goes out, with pluginAlive
        // taken from the plugin log written above.
        Assert.Contains("\"pluginAlive\":true", sent[rt.Device.Id]);
        sent.Clear();

        env.Now = env.Now.AddSeconds(61);
        await rt.Tick();
        // Another 61 seconds with no change sends nothing.
        Assert.Empty(sent);
    }

    [Fact]
    public async Task Preflight_TestUploadPassesAndLeavesNoTestJobBehind_NewerVersionIsNotBelowMin()
    {
        await using var env = await Env.Start();
        env.Store.MinVersion = "1.9.0";
        var rt = await env.Ready(version: "1.10.0");

        var report = await rt.RunPreflight();
        // The app check passes because 1.10.0 is above the minimum 1.9.0 by numeric comparison.
        Assert.Equal(PfLevel.ok, report.Items.Single(i => i.Id == "app").Level);

        Assert.Equal(PfLevel.ok, report.Items.Single(i => i.Id == "testUpload").Level);
        Assert.True(report.CodeReady);
        // The check covers deleted events as well, so the test job must be released, not only
        // deleted.
        Assert.DoesNotContain(env.Store.State.Events, e => e.Folder == PreflightRunner.TestFolder);
    }

    [Fact]
    public async Task Report_ArrivesAtTheWeb()
    {
        await using var env = await Env.Start();
        var rt = await env.Ready();

        Assert.True((await rt.SendReport()).Ok);

        // The report text must carry the device's name and id on its labelled line.
        Assert.Contains($"เครื่อง: {rt.Device.Name} ({rt.Device.Id})", Assert.Single(env.Store.State.Reports));
    }

    [Fact]
    public async Task PluginInstall_InstalledThenUpToDate_ForceOrNewerUpdates_NotBundledWithoutOne()
    {
        await using var env = await Env.Start();
        // The bundled plugin is expected in a plugin folder beside the test binaries.
        var bundled = Path.Combine(AppContext.BaseDirectory, "plugin", "Syvenia Auto Export.lrplugin");

        var first = env.Runtime(bundled);
        Assert.Equal(PluginInstallKind.Installed, first.PluginSetup!.Kind);
        // The install message also goes to the runtime log.
        Assert.Contains(first.Log, l => l.EndsWith(first.PluginSetup.Thai));
        Assert.Equal(PluginInstaller.VersionOf(bundled), first.PluginVersion());

        var second = env.Runtime(bundled);
        Assert.Equal(PluginInstallKind.UpToDate, second.PluginSetup!.Kind);
        // An up-to-date plugin leaves no log line, yet force still replaces it.
        Assert.Empty(second.Log);
        Assert.Equal(PluginInstallKind.Updated, second.InstallPlugin(true).Kind);

        var info = Path.Combine(env.Paths.InstalledPlugin, "Info.lua");
        File.WriteAllText(info, "VERSION = { major = 0, minor = 9, revision = 0, build = 0 }");
        Assert.Equal(PluginInstallKind.Updated, env.Runtime(bundled).PluginSetup!.Kind);

        Assert.Equal(PluginInstallKind.NotBundled, env.Runtime(null).PluginSetup!.Kind);
    }

    [Fact]
    public async Task WebAddress_TheApiGoesToTheNewBase()
    {
        await using var env = await Env.Start();
        await using var other = await Env.Start();
        var rt = await env.Ready();

        // The other service does not know this studio's code, so its /me answer sets BadKey. The
        // trailing slash is dropped when the origin is saved.
        rt.SetWebUrl(other.Url + "/");
        await rt.RefreshMe();

        Assert.True(rt.BadKey);
        Assert.Equal(other.Url, Settings.Load(env.Paths.SettingsFile).Origin);
    }

    [Fact]
    public async Task Logout_KeySurvivesARestartUntilLogoutClearsIt()
    {
        await using var env = await Env.Start();
        var rt = await env.Ready();
        rt.FinishOnboarding();
        // A runtime built afresh on the same paths stands for a restart, and it sees the saved key
        // and FTP password.
        var restarted = env.Runtime();
        Assert.True(restarted.HasKey);
        Assert.Equal(rt.Settings.FtpPass, restarted.Settings.FtpPass);

        // Logout clears the key and the onboarding flag, so the next runtime shows the noKey
        // banner.
        restarted.Logout();

        var again = env.Runtime();
        Assert.False(again.HasKey);
        Assert.False(again.Settings.OnboardingDone);
        Assert.Contains(again.Banners(), b => b.Kind == "noKey");
    }
}
