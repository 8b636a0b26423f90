/*
 * Holds all of the app's state: settings, key store, device identity, web API client, upload
 * engine, FTP server, and the latest studio, overview, preflight and firewall results. A host
 * calls Tick repeatedly. Each tick advances the FTP server, refreshes studio info when due, starts
 * background upload passes, sends status updates, checks for a newer app version and polls the
 * overview, each on its own timer or "wanted" flag. UI actions change settings, save them at once,
 * and set flags that the next Tick acts on. State changes raise Changed so views can re-read
 * properties, and Banners and BuildReport turn the current state into display text.
 */
using ObveTec.Core.Api;
using ObveTec.Core.Device;
using ObveTec.Core.Ftp;
using ObveTec.Core.Models;
using ObveTec.Core.Preflight;
using ObveTec.Core.Status;
using ObveTec.Core.Uploader;

namespace ObveTec.Core.Runtime;

/// <summary>
/// หัวใจของ app — เจ้าของ state ทั้งหมด และวนรอบด้วย Tick
/// </summary>
public sealed class AppRuntime
{
    // === config ===
    public AppPaths Paths { get; }
    /// <summary>
    /// When false, Tick skips the whole studio block: upload passes, status sends, the version
    /// check and overview polling. FTP handling and Me refreshes still run.
    /// </summary>
    public bool Running { get; set; } = true;
    /// <summary>
    /// Passed unchanged to every PassRequest and to PendingCount, so both use the same value.
    /// </summary>
    public int MinAge { get; set; } = 6;

    // === services ===
    public Settings Settings { get; }
    public KeyStore Keys { get; }
    public DeviceIdentity Device { get; }
    public string AppVersion { get; }
    public WebApi Api { get; private set; }
    public UploadEngine Uploader { get; private set; }
    public string? BundledPlugin { get; }
    public PluginInstallResult? PluginSetup { get; private set; }
    public string PluginVersionSeen { get; private set; } = "";

    /// <summary>
    /// Raised after almost every state change. Some raises come from task continuations rather than
    /// from the caller of the public method.
    /// </summary>
    public event Action? Changed;

    // === studio (มาจาก Me) ===
    public StudioInfo? Studio { get; private set; }
    public MeKind? MeKind { get; private set; }
    public ApiError? MeError { get; private set; }
    /// <summary>
    /// Set when Me or Status answers unauthorized, or when a pass ends in badKey. Cleared by a
    /// successful studio Me, by TryCode or by Logout. While set, Tick starts no passes and
    /// StatusStep sends nothing.
    /// </summary>
    public bool BadKey { get; private set; }
    /// <summary>
    /// Time of the last Me attempt, stamped on failure too. Tick repeats Me five minutes after it.
    /// </summary>
    public DateTime? MeAt { get; private set; }

    // === overview ===
    public OverviewResult? Overview { get; private set; }
    public ApiError? OverviewError { get; private set; }

    // === preflight / report ===
    public PfReport? Preflight { get; private set; }
    /// <summary>
    /// True only while RunPreflight is inside its try block.
    /// </summary>
    public bool PreflightRunning { get; private set; }
    public DateTime? ReportSentAt { get; private set; }

    // === logs ===
    private readonly List<string> logLines = [];
    /// <summary>
    /// Lock that guards logLines only; no other field is protected by it.
    /// </summary>
    private readonly object gate = new();
    public IReadOnlyList<string> Log
    {
        // Returns a copy taken under the lock, so callers can enumerate it while AppendLog keeps
        // adding lines.
        get { lock (gate) return [.. logLines]; }
    }

    /// <summary>
    /// Always read from the current Uploader, which SetWebUrl can replace.
    /// </summary>
    public UploaderSnapshot Snapshot => Uploader.Snapshot;

    // === scheduling ===
    private readonly Func<DateTime> clock;
    /// <summary>
    /// Kept so that rebuilt WebApi instances and the TryCode probe client share the same HTTP
    /// handler.
    /// </summary>
    private readonly HttpMessageHandler? handler;
    /// <summary>
    /// lastStatusAt and lastStatusKey let StatusStep skip sends whose content has not changed.
    /// </summary>
    private DateTime? lastStatusAt;
    private string lastStatusKey = "";
    /// <summary>
    /// Start time of the last upload pass, used for the 20 or 60 second pass interval.
    /// </summary>
    private DateTime? lastPassAt;
    private Task? passTask;
    /// <summary>
    /// Reentrancy guard: a Tick that starts while another is still awaiting returns at once.
    /// </summary>
    private bool ticking;
    /// <summary>
    /// passWanted, meWanted and overviewWanted start true, so the first Tick with a key does each
    /// step right away.
    /// </summary>
    private bool passWanted = true;
    private bool meWanted = true;
    private bool overviewWanted = true;
    /// <summary>
    /// overviewAt and overviewTask limit overview polling to one request at a time, about once
    /// every 60 seconds.
    /// </summary>
    private DateTime? overviewAt;
    private Task? overviewTask;
    /// <summary>
    /// Time of the last latest-version request; Tick repeats it hourly.
    /// </summary>
    private DateTime? latestAt;
    /// <summary>
    /// Time of the last firewall check; Tick repeats the check after ten minutes while FTP is
    /// enabled.
    /// </summary>
    private DateTime? firewallAt;
    /// <summary>
    /// Earliest tick at which FTP was enabled but not listening. Banners shows the port warning
    /// once this is at least 10 seconds old.
    /// </summary>
    private DateTime? ftpUnlistenSince;

    /// <summary>
    /// Reads the key store on every access, so a key written or cleared elsewhere takes effect at
    /// once.
    /// </summary>
    public bool HasKey => Keys.Read() is not null;

    public AppRuntime(
        AppPaths paths,
        string appVersion,
        Func<DateTime>? clock = null,
        HttpMessageHandler? handler = null,
        string? bundledPlugin = null)
    {
        Paths = paths;
        AppVersion = appVersion;
        // Every timing decision goes through this clock, which defaults to UTC now.
        this.clock = clock ?? (() => DateTime.UtcNow);
        this.handler = handler;
        BundledPlugin = bundledPlugin;
        // Folders are created before the settings file is loaded from them.
        paths.EnsureFolders();
        Settings = Settings.Load(paths.SettingsFile);
        // First run only. Stamps the install time and copies it to KeepFrom, which becomes the
        // upload engine's KeepFrom lower bound below.
        if (Settings.InstalledAt.Length == 0)
        {
            Settings.InstalledAt = StatusLine.Iso(this.clock());
            Settings.KeepFrom = Settings.InstalledAt;
            Settings.Save();
        }
        Keys = new KeyStore(paths.KeyFile);
        // The identity reads and stores its fallback ID through settings. An empty stored ID is
        // treated as no ID.
        Device = DeviceIdentity.Load(
            storedId: () => Settings.DeviceFallbackId.Length == 0 ? null : Settings.DeviceFallbackId,
            storeId: id => { Settings.DeviceFallbackId = id; Settings.Save(); },
            Environment.MachineName,
            null);
        // Must come after Settings and Device exist, since MakeApi reads both.
        Api = MakeApi(handler);
        // The engine logs through AppendLog. An unparsable KeepFrom falls back to the Unix epoch.
        Uploader = new UploadEngine(Api, paths.WebState, this.clock, AppendLog)
        {
            KeepFrom = ParseIso(Settings.KeepFrom) ?? DateTime.UnixEpoch
        };
        // Runs without force at startup. It logs the installer's message unless the plugin is
        // already up to date.
        InstallPlugin(false);

        // เซิร์ฟเวอร์ FTP — รหัสสุ่มครั้งแรก
        if (Settings.FtpPass.Length == 0)
        {
            // A password is generated once and saved. Later runs reuse it until
            // RegenerateFtpPassword replaces it.
            Settings.FtpPass = FtpPlan.RandomPassword();
            Settings.Save();
        }
        // The config holds lambdas, so later changes to password, route, inbox, output folder or
        // job are read when used, without rebuilding the server. Ports are fixed here.
        var ftpConfig = new FtpConfig
        {
            Pass = () => Settings.FtpPass,
            Route = () => FtpRoute,
            InboxDir = () => FtpInboxDir,
            OutDir = () => Roots[0],
            Job = () => Settings.FtpJob,
            Ports = Settings.FtpPort == 21 ? [21, 2121] : [Settings.FtpPort, 2121],
            CheckPort = 2122,
            LogPath = paths.FtpLog
        };
        Ftp = new FtpServer(ftpConfig, this.clock, AppendLog);
        // Forwards the server's change events so one Changed subscription covers FTP as well.
        Ftp.Changed += () => Changed?.Invoke();
        // For the direct route, a received file requests a pass, so it is uploaded on the next
        // Tick instead of waiting for the 20 or 60 second timer. The first receipt is also
        // persisted.
        Ftp.OnReceived += (path, route, ip) =>
        {
            if (route == FtpRoute.direct)
                RequestPass();
            if (!Settings.FtpEverReceived)
            {
                Settings.FtpEverReceived = true;
                Settings.Save();
            }
            // Logs the camera name and where the file went: waiting in the inbox for the plugin,
            // or into the job folder.
            AppendLog($"📷 รับรูปจากกล้อง {CameraName(ip)}: {Path.GetFileName(path)} → {(route == FtpRoute.lightroom ? "รอ Lightroom หยิบ" : $"{Ftp.JobFolder}")}");
        };
        // เปิดไว้ค้างจากรอบก่อน → เริ่มเซิร์ฟเวอร์ + เช็กไฟร์วอลล์
        if (Settings.FtpEnabled)
        {
            Ftp.Start();
            RequestFirewallCheck();
        }
    }

    // === FTP ===
    public FtpServer Ftp { get; }

    /// <summary>
    /// Any stored value other than "direct", including empty, means the lightroom route.
    /// </summary>
    public FtpRoute FtpRoute => Settings.FtpRoute == "direct" ? FtpRoute.direct : FtpRoute.lightroom;

    /// <summary>
    /// An empty FtpInbox setting falls back to the default inbox path.
    /// </summary>
    public string FtpInboxDir => Settings.FtpInbox.Length > 0 ? Settings.FtpInbox : Paths.FtpIn;

    /// <summary>เปิด/ปิดโหมด FTP ทั้งก้อน — จำไว้ และเช็กไฟร์วอลล์เมื่อเปิด</summary>
    public void SetFtpEnabled(bool on)
    {
        // The setting is saved only when it changes, but Start or Stop runs on every call.
        if (Settings.FtpEnabled != on)
        {
            Settings.FtpEnabled = on;
            Settings.Save();
        }
        if (on)
        {
            Ftp.Start();
            // Clears any old not-listening time, so the port banner does not appear right after
            // re-enabling.
            ftpUnlistenSince = null;
            RequestFirewallCheck();
        }
        else
            Ftp.Stop();
        Changed?.Invoke();
    }

    public void SetFtpRoute(FtpRoute r)
    {
        // The route is stored as a string; FtpRoute maps it back.
        Settings.FtpRoute = r == FtpRoute.direct ? "direct" : "lightroom";
        Settings.Save();
        // Ftp.Recount is called right after the route is saved, so it runs against the new route.
        Ftp.Recount();
        AppendLog(r == FtpRoute.direct ? $"โหมด FTP: ส่งขึ้นคลาวด์เลย → Syvenia_OUT\\{Ftp.JobFolder}" : "โหมด FTP: ผ่าน Lightroom (Auto Import จาก FTP_IN)");
        Changed?.Invoke();
    }

    public void SetFtpJob(string job)
    {
        // Stored trimmed; the FtpConfig Job lambda reads it from here.
        Settings.FtpJob = job.Trim();
        Settings.Save();
        Changed?.Invoke();
    }

    public void RegenerateFtpPassword()
    {
        // The FtpConfig Pass lambda reads Settings.FtpPass, so cameras using the old password are
        // refused from now on.
        Settings.FtpPass = FtpPlan.RandomPassword();
        Settings.Save();
        AppendLog("ตั้งรหัส FTP ใหม่แล้ว — กล้องที่ตั้งไว้จะต่อไม่ติด จนกว่าจะกรอกรหัสใหม่ในกล้อง");
        Changed?.Invoke();
    }

    /// <summary>ชื่อกล้อง: ชื่อที่ตั้งเอง → ไม่งั้น "กล้อง A" ตามลำดับที่เห็น</summary>
    public string CameraName(string ip)
    {
        // A saved non-empty name wins. Otherwise the server assigns a letter for the IP.
        if (Settings.FtpCameraNames.TryGetValue(ip, out var n) && n.Length > 0)
            return n;
        return $"กล้อง {Ftp.CameraLetter(ip)}";
    }

    public void SetCameraName(string ip, string name)
    {
        // An empty name removes the custom entry, which brings back the letter name. Names longer
        // than 24 characters are cut to 24.
        name = name.Trim();
        if (name.Length == 0)
            Settings.FtpCameraNames.Remove(ip);
        else
            Settings.FtpCameraNames[ip] = name.Length > 24 ? name[..24] : name;
        Settings.Save();
        Changed?.Invoke();
    }

    public WinSys.Firewall.State? FirewallState { get; private set; }
    public bool FirewallChecking { get; private set; }

    public void RequestFirewallCheck()
    {
        // Does nothing when unsupported or when a check is already running, so the ten-minute
        // timer and user actions cannot stack checks.
        if (!WinSys.Firewall.Supported || FirewallChecking)
            return;
        FirewallChecking = true;
        firewallAt = clock();
        // The check runs on the thread pool. A faulted or cancelled check records the state as
        // unknown. The continuation clears the flag and raises Changed.
        Task.Run(() => WinSys.Firewall.Check()).ContinueWith(t =>
        {
            FirewallState = t.IsCompletedSuccessfully ? t.Result : WinSys.Firewall.State.unknown;
            FirewallChecking = false;
            Changed?.Invoke();
        });
    }

    /// <summary>เปิดช่องไฟร์วอลล์ให้ (UAC 1 ครั้ง) แล้วเช็กซ้ำ คืน true ถ้าเปิดสำเร็จ</summary>
    public async Task<bool> AllowFirewall()
    {
        if (!WinSys.Firewall.Supported)
            return false;
        // Changed is raised before the prompt, so the UI can show a checking state while it is
        // open.
        FirewallChecking = true;
        Changed?.Invoke();
        bool ok = await Task.Run(WinSys.Firewall.Allow);
        // A successful Allow sets the state to ok without checking again. A failure runs Check
        // synchronously to learn the actual state.
        FirewallState = ok ? WinSys.Firewall.State.ok : WinSys.Firewall.Check();
        FirewallChecking = false;
        // Resets the timer, so Tick does not check again for ten minutes.
        firewallAt = clock();
        AppendLog(ok ? "เปิดช่องไฟร์วอลล์ให้โปรแกรมแล้ว (กล้องต่อเข้าพอร์ต FTP ได้)"
                     : "⚠ ยังเปิดช่องไฟร์วอลล์ไม่ได้ (กดยกเลิกใน UAC หรือไม่มีสิทธิ์แอดมิน)");
        Changed?.Invoke();
        return ok;
    }

    /// <summary>ส่งมอบงานครบสายโหมดที่เลือกแล้วหรือยัง (โชว์ ✓ ในลำดับขั้น)</summary>
    public bool FtpDeliveredNow()
    {
        // Decides whether the chosen route has completed at least one delivery.
        var st = Ftp.Stats;
        // If nothing was received today and nothing was ever received, nothing can have been
        // delivered.
        if (st.ReceivedToday == 0 && !Ftp.EverReceived)
            return false;
        if (FtpRoute == FtpRoute.lightroom)
            return Ftp.Recent.Count > 0 && st.Pending == 0;
        // ส่งตรง: มีรูปที่ส่งขึ้นเว็บครบแล้ว
        foreach (var (path, _, _) in Ftp.Recent)
        {
            // A null directory becomes "", giving an empty job name that CodeOf then resolves or
            // skips.
            var job = Path.GetFileName(Path.GetDirectoryName(path) ?? "");
            var jcode = Uploader.Ledger.CodeOf(job);
            if (jcode == null) continue;
            var lrow = Uploader.Ledger.Row(jcode, Path.GetFileName(path));
            if (lrow is not null && lrow.FullDone)
                return true;
        }
        return false;
    }

    /// <summary>
    /// FtpEverDelivered is a comma-separated list of route names, for example "lightroom,direct".
    /// </summary>
    public bool FtpEverDelivered(FtpRoute r) => Settings.FtpEverDelivered.Split(',').Contains(r.ToString());

    /// <summary>
    /// Copies the server's sticky milestones (logged in, received, delivered) into settings. It
    /// saves at most once per tick, and only when something changed.
    /// </summary>
    private void FtpStepTick()
    {
        var changed = false;
        if (Ftp.EverLoggedIn && !Settings.FtpEverLoggedIn)
        {
            Settings.FtpEverLoggedIn = true;
            changed = true;
        }
        if (Ftp.EverReceived && !Settings.FtpEverReceived)
        {
            Settings.FtpEverReceived = true;
            changed = true;
        }
        if (!FtpEverDelivered(FtpRoute) && FtpDeliveredNow())
        {
            // RemoveEmptyEntries keeps a first delivery from an empty setting as "direct" rather
            // than ",direct".
            Settings.FtpEverDelivered = string.Join(",", Settings.FtpEverDelivered.Split(',', StringSplitOptions.RemoveEmptyEntries).Append(FtpRoute.ToString()));
            changed = true;
        }
        if (changed)
            Settings.Save();
    }

    /// <summary>
    /// ติดตั้ง/อัปเดตปลั๊กอิน Lightroom ที่มากับ app
    /// </summary>
    public PluginInstallResult InstallPlugin(bool force)
    {
        // Forcing reinstalls even when versions match. The result is kept in PluginSetup for the
        // UI.
        var result = PluginInstaller.Ensure(BundledPlugin, Paths.LrModules, force);
        PluginSetup = result;
        if (result.Kind != PluginInstallKind.UpToDate)
            AppendLog(result.Thai);
        else
            PluginVersion();
        return result;
    }

    /// <summary>
    /// Adds a trailing "/" so relative request paths resolve under the origin. The key is read
    /// lazily through Keys.Read, and the plugin version is read from disk on each use.
    /// </summary>
    private WebApi MakeApi(HttpMessageHandler? handler)
        => new(
            new WebApiConfig
            {
                Base = new Uri(Settings.Origin + "/"),
                AppVersion = AppVersion,
                Device = Device,
                PluginVersion = () => PluginVersion(),
                Clock = clock
            },
            Keys.Read,
            handler);

    /// <summary>
    /// Parses with invariant culture. Values without a zone are taken as UTC and the result is in
    /// UTC. Returns null when the text does not parse.
    /// </summary>
    private static DateTime? ParseIso(string s)
        => DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
            ? d
            : null;

    public void AppendLog(string s)
    {
        // A fixed seven-hour offset is added to the clock for the HH:mm stamp; the date is not
        // shown.
        var localNow = clock().AddHours(7);
        var localLine = localNow.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "  " + s;
        lock (gate)
        {
            logLines.Add(localLine);
            // Keeps only the newest 400 lines. With 401 lines, the oldest one is removed.
            if (logLines.Count > 400)
                logLines.RemoveRange(0, logLines.Count - 400);
        }
        // Errors writing the log file are swallowed. The in-memory log and Changed still update.
        try
        {
            File.AppendAllText(Paths.LogFile, localLine + "\n");
        }
        catch
        {
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// อ่าน VERSION จาก Info.lua ที่ติดตั้งแล้ว
    /// </summary>
    public string? PluginVersion()
    {
        // Returns null when no version is found and leaves PluginVersionSeen unchanged. Otherwise
        // it caches the version and returns it.
        var v = PluginInstaller.VersionOf(Paths.InstalledPlugin);
        return v is null ? null : PluginVersionSeen = v;
    }

    /// <summary>
    /// Always a single folder: the OutputFolder setting if set, else the default output path. Other
    /// code indexes Roots[0].
    /// </summary>
    public IReadOnlyList<string> Roots => [Settings.OutputFolder.Length > 0 ? Settings.OutputFolder : Paths.SyveniaOut];

    /// <summary>
    /// ใส่รหัสใหม่ — ลอง Me แบบ probe ก่อน แล้วเก็บถ้าถูก
    /// </summary>
    public async Task<ApiResult<StudioInfo>> TryCode(string code)
    {
        // The code is normalized to trimmed lowercase. Codes under 8 characters fail as
        // unauthorized without a network call.
        code = code.Trim().ToLowerInvariant();
        if (code.Length < 8)
            return ApiResult<StudioInfo>.Fail(new ApiError(0, ApiCode.unauthorized, ""));
        // A separate client uses the candidate code, so a wrong code never replaces the saved key.
        var probe = new WebApi(Api.Config, () => code, handler);
        var r = await probe.Me();
        if (!r.Ok)
            return ApiResult<StudioInfo>.Fail(r.Error);
        // A Me that is not a studio is rejected: OldWeb becomes oldWeb, anything else invalidCode.
        if (r.Value!.Kind != Models.MeKind.Studio || r.Value.Studio is null)
            return ApiResult<StudioInfo>.Fail(new ApiError(0, r.Value.Kind == Models.MeKind.OldWeb ? ApiCode.oldWeb : ApiCode.invalidCode, ""));
        // Only now is the code saved and the studio adopted. meWanted is cleared because Me was
        // just fetched.
        Keys.Write(code);
        BadKey = false;
        Studio = r.Value.Studio;
        MeKind = Models.MeKind.Studio;
        MeAt = clock();
        meWanted = false;
        AppendLog("✓ เข้าสตูดิโอ " + r.Value.Studio.Name + " แล้ว");
        Changed?.Invoke();
        return ApiResult<StudioInfo>.Success(r.Value.Studio);
    }

    /// <summary>ยอมรับ PDPA ฉบับปัจจุบัน</summary>
    public async Task<ApiResult<bool>> AcceptTerms()
    {
        // The version comes from the loaded studio. With no studio or an empty version, the call
        // fails as unexpected without contacting the server.
        var version = Studio?.PdpaCurrent ?? "";
        if (version.Length == 0)
            return ApiResult<bool>.Fail(new ApiError(0, ApiCode.unexpected, ""));
        var r = await Api.PdpaAccept(version);
        if (r.Ok)
        {
            Settings.PdpaLocalVersion = version;
            Settings.Save();
            AppendLog($"✓ ยอมรับข้อตกลงฉบับ {version} แล้ว");
            // Asks the next Tick to reload Me, so studio state is fetched again after acceptance.
            meWanted = true;
        }
        return r;
    }

    public void FinishOnboarding()
    {
        Settings.OnboardingDone = true;
        Settings.Save();
        // Requests a pass, so uploads start on the next Tick instead of after the timer.
        passWanted = true;
        Changed?.Invoke();
    }

    public void Logout()
    {
        // Clears the key and studio, and resets onboarding so the UI asks for a new invitation
        // code.
        Keys.Clear();
        Studio = null;
        MeKind = null;
        BadKey = false;
        Settings.OnboardingDone = false;
        Settings.Save();
        AppendLog("ออกจากสตูดิโอแล้ว — ใส่รหัสเชิญใหม่");
        Changed?.Invoke();
    }

    /// <summary>เปลี่ยน base URL แล้วสร้าง engine ใหม่</summary>
    public void SetWebUrl(string url)
    {
        // Trailing slashes are stripped, since MakeApi adds its own "/".
        Settings.WebUrl = url.Trim().TrimEnd('/');
        Settings.Save();
        // The API and upload engine are rebuilt so both use the new settings. The old engine's
        // Snapshot is no longer reachable through this class.
        Api = MakeApi(handler);
        Uploader = new UploadEngine(Api, Paths.WebState, clock, AppendLog)
        {
            KeepFrom = ParseIso(Settings.KeepFrom) ?? DateTime.UnixEpoch
        };
        meWanted = true;
        Changed?.Invoke();
    }

    // =====================================================
    // === tick                                          ===
    // =====================================================
    public async Task Tick()
    {
        // Overlapping calls are dropped; they are not queued.
        if (ticking)
            return;
        ticking = true;
        try
        {
            // One time value is used for every decision in this tick.
            var now = clock();
            if (Settings.FtpEnabled)
            {
                Ftp.Tick();
                FtpStepTick();
                // ??= keeps the earliest not-listening time until the server listens again.
                if (!Ftp.Listening)
                    ftpUnlistenSince ??= now;
                else
                    ftpUnlistenSince = null;
                if (firewallAt is null || now - firewallAt.Value >= TimeSpan.FromMinutes(10))
                    RequestFirewallCheck();
            }
            if (HasKey)
            {
                // Me is refreshed when requested, never fetched, or at least five minutes old. It
                // is awaited, so the checks below see the new Studio and BadKey.
                if (meWanted || MeAt is null || now - MeAt.Value >= TimeSpan.FromMinutes(5))
                    await RefreshMe();
                if (Running && !BadKey && Studio is not null)
                {
                    // A pass is due when requested or when the interval has passed: 20 seconds
                    // while files are pending, otherwise 60.
                    var passDue = passWanted || lastPassAt is null ||
                                  now - lastPassAt.Value >= TimeSpan.FromSeconds(Snapshot.Pending > 0 ? 20 : 60);
                    // Only one pass runs at a time, and only when CanSend allows sending.
                    if (passDue && (passTask is null || passTask.IsCompleted) && CanSend())
                    {
                        // The flag and the time are reset before the pass starts, so a request
                        // that arrives during the pass triggers another pass afterwards.
                        passWanted = false;
                        lastPassAt = now;
                        var request = new PassRequest(
                            Roots: Roots,
                            MinAge: MinAge,
                            Full: now.Minute % 10 == 0,
                            MaxBytes: (long)(Studio!.Limits.MaxFileMB <= 0 ? 30 : Studio.Limits.MaxFileMB) * 1024 * 1024,
                            Transfers: 3,
                            Closing: Studio.Status == StudioStatus.closing);
                        // The pass is not awaited. Its continuation handles the result, or logs
                        // the base exception message when the pass fails.
                        passTask = Uploader.Pass(request).ContinueWith(t =>
                        {
                            if (t.IsCompletedSuccessfully)
                                AfterPass(t.Result);
                            else
                                AppendLog($"⚠ รอบส่งรูปล้ม: {t.Exception?.GetBaseException().Message ?? "?"}");
                            Changed?.Invoke();
                        });
                    }
                    else if (passTask is null || passTask.IsCompleted)
                        Uploader.PendingCount(Roots, MinAge);
                    // Status is sent only inside this block, so a stopped or blocked runtime sends
                    // no status.
                    await StatusStep(now);
                    // Hourly version check. A failed or null result leaves LatestWinVersion
                    // unchanged.
                    if (latestAt is null || now - latestAt.Value >= TimeSpan.FromHours(1))
                    {
                        latestAt = now;
                        Api.LatestVersion("latest-win.json").ContinueWith(t =>
                        {
                            if (t.IsCompletedSuccessfully && t.Result is not null)
                            {
                                LatestWinVersion = t.Result;
                                Changed?.Invoke();
                            }
                        });
                    }
                    // The overview is polled when requested or at least 60 seconds old. Only one
                    // poll runs at a time, and it is not awaited.
                    if (CanSend() && (overviewWanted || overviewAt is null || now - overviewAt.Value >= TimeSpan.FromSeconds(60))
                        && (overviewTask is null || overviewTask.IsCompleted))
                    {
                        overviewWanted = false;
                        overviewAt = now;
                        overviewTask = RefreshOverview();
                    }
                }
            }
        }
        finally
        {
            // Runs even if a step throws, so later ticks are not locked out, and the UI is always
            // refreshed.
            ticking = false;
            Changed?.Invoke();
        }
    }

    public string? LatestWinVersion { get; private set; }
    public bool UpdateAvailable
    {
        get
        {
            var latest = LatestWinVersion;
            // An update is available only when the latest known version compares higher than the
            // running app version.
            return latest is not null && PluginInstaller.Compare(latest, AppVersion) > 0;
        }
    }

    /// <summary>
    /// Sending needs an active or closing studio that is not expired, a device that is not blocked,
    /// and no pending terms.
    /// </summary>
    private bool CanSend()
        => Studio is not null && Studio.Status is StudioStatus.active or StudioStatus.closing
           && !Studio.Expired && !(Studio.Device?.Blocked ?? false) && !Studio.TermsBlocked;

    /// <summary>
    /// Handles a finished pass: logs the uploads and schedules a Me refresh for states the studio
    /// info may explain.
    /// </summary>
    private void AfterPass(PassResult r)
    {
        if (r.Uploaded > 0)
            AppendLog($"↑ ส่งรูปขึ้นเว็บแล้ว {r.Uploaded} รูป");
        if (r.State == UploaderState.badKey)
        {
            // A badKey pass result stops sending at once. The Me refresh then confirms or clears
            // it.
            BadKey = true;
            meWanted = true;
        }
        if (r.State is UploaderState.paused or UploaderState.quotaBytes or UploaderState.webNotReady or UploaderState.expired)
            meWanted = true;
        // งานใหม่ที่เพิ่งสร้าง → แสดงลิงก์ QR
        foreach (var (ev, created) in Uploader.Snapshot.NewJobs)
        {
            if (created)
                AppendLog($"  QR: {Settings.Origin}/e/{ev.Code}  ({ev.Folder})");
        }
    }

    /// <summary>
    /// MeAt and meWanted are updated whatever the outcome, so a failing Me is retried after five
    /// minutes rather than on every tick.
    /// </summary>
    public async Task RefreshMe()
    {
        var r = await Api.Me();
        MeAt = clock();
        meWanted = false;
        if (r.Ok)
        {
            MeError = null;
            MeKind = r.Value!.Kind;
            if (r.Value.Kind == Models.MeKind.Studio)
            {
                var prev = Studio;
                Studio = r.Value.Studio;
                BadKey = false;
                // Logs only when the studio or subscription state changes. The first load, with no
                // previous studio, always logs.
                if (prev?.Status != Studio!.Status || prev.Sub?.State != Studio.Sub?.State)
                    AppendLog($"สตูดิโอ: {Studio.Name} · {StatusThai(Studio)}");
                if (Studio.Device is { Allowed: true })
                    Settings.DeviceRegistered = Device.Id;
            }
        }
        else
        {
            MeError = r.Error;
            // Only unauthorized sets BadKey. Other errors keep the last known Studio.
            if (r.Error.Code == ApiCode.unauthorized)
            {
                BadKey = true;
                AppendLog($"⚠ {r.Error.Thai}");
            }
        }
        Changed?.Invoke();
    }

    public static string StatusThai(StudioInfo s)
    {
        // Expiry takes precedence over every status.
        if (s.Expired)
            return "แพ็กเกจหมดอายุ";
        return s.Status switch
        {
            StudioStatus.active => "ใช้งาน",
            StudioStatus.paused => "ถูกพัก",
            StudioStatus.closing => "กำลังปิด",
            StudioStatus.blocked => "ถูกบล็อก",
            StudioStatus.suspended => "ถูกระงับ",
            StudioStatus.removed => "ถูกลบ",
            _ => "ไม่ทราบ"
        };
    }

    private string StatusMode()
    {
        // With FTP off, the mode is "lr" when an installed plugin version can be read, otherwise
        // "idle".
        if (!Settings.FtpEnabled)
            return PluginVersion() is not null ? "lr" : "idle";
        return FtpRoute == FtpRoute.direct ? "ftpDirect" : "ftp";
    }

    private async Task StatusStep(DateTime now)
    {
        // Nothing is sent without a usable key and a loaded studio.
        if (BadKey || Studio is null)
            return;
        var snap = Snapshot;
        // UsageTick is called on every StatusStep, even when the send is throttled below.
        var usage = Uploader.UsageTick(now);
        // ส่งสถานะ — ข้อความสภาพการส่ง
        string? condition = snap.State switch
        {
            UploaderState.offline => "ต่อเน็ตไม่ได้",
            UploaderState.captive => "ติด Wi‑Fi โรงแรม",
            UploaderState.backoff => "รอลองใหม่",
            UploaderState.quotaBytes => "พื้นที่เต็ม",
            _ => null
        };
        var body = new StatusBody
        {
            Pending = Math.Max(0, snap.Pending),
            Failed24h = Math.Max(0, snap.Failed24h),
            LastError = StatusLine.Cap(snap.LastError, 120),
            PluginAlive = PluginAlive(now),
            LastPassAt = StatusLine.Iso(snap.LastPassAt ?? now),
            Mode = StatusMode(),
            Line = StatusLine.Make(snap.Pending, condition, PluginSilentMinutes(now), snap.LastError),
            DeviceName = StatusLine.Cap(Device.Name, 40),
            Usage = usage
        };
        // Infinite before the first send, so the first call is never held back by time.
        var elapsed = lastStatusAt is DateTime at ? (now - at).TotalSeconds : double.PositiveInfinity;
        var due = body.CompareKey != lastStatusKey && elapsed >= 60;
        // ไม่มีรูปค้างและไม่ได้ส่งสำเร็จมาเกิน 30 นาที → ส่งสถานะห่างขึ้นเป็นทุก 30 นาที
        var suspectHeartbeat = snap.Pending == 0 && (snap.LastSuccessAt is not DateTime s || (now - s).TotalMinutes > 30);
        // Changed content is sent once 60 seconds have passed since the last send. Unchanged
        // content is sent every 300 seconds, or every 1800 when suspect. Example: with nothing
        // pending and the last success 45 minutes ago, an unchanged status goes out every 30
        // minutes.
        if (!due && elapsed < (suspectHeartbeat ? 1800 : 300))
            return;
        // The time and key are recorded before the request, so a failed send is not retried until
        // the next window.
        lastStatusAt = now;
        lastStatusKey = body.CompareKey;
        var result = await Api.Status(body);
        // An unauthorized status reply blocks sending and schedules a Me check.
        if (!result.Ok && result.Error.Code == ApiCode.unauthorized)
        {
            BadKey = true;
            meWanted = true;
        }
    }

    /// <summary>
    /// The plugin counts as alive when its log exists and was written within the last 15 minutes.
    /// Any file error counts as not alive.
    /// </summary>
    private bool PluginAlive(DateTime now)
    {
        try
        {
            var fi = new FileInfo(Paths.PluginLog);
            return fi.Exists && (now - fi.LastWriteTimeUtc).TotalMinutes < 15;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns how many minutes the output folder has lagged behind the newest tethered file, or
    /// null when there is no such gap.
    /// </summary>
    private int? PluginSilentMinutes(DateTime now)
    {
        try
        {
            // Without a tether folder there is nothing to compare.
            if (!Directory.Exists(Paths.TetherIn))
                return null;
            // Takes the newest write time of any file in the tether folder; an empty folder gives
            // MinValue.
            var tethered = Directory.EnumerateFiles(Paths.TetherIn, "*", SearchOption.AllDirectories)
                .Select(f => new FileInfo(f).LastWriteTimeUtc).DefaultIfEmpty(DateTime.MinValue).Max();
            // ไม่ถ่าย (เกิน 2 ชม.) ไม่นับเป็น "อาการ"
            if (tethered == DateTime.MinValue || (now - tethered).TotalMinutes > 120)
                return null;
            // The "*.jp*g" pattern picks up both .jpg and .jpeg output files.
            var uploaded = Directory.EnumerateFiles(Roots[0], "*.jp*g", SearchOption.AllDirectories)
                .Select(f => new FileInfo(f).LastWriteTimeUtc).DefaultIfEmpty(DateTime.MinValue).Max();
            var gap = (int)(now - tethered).TotalMinutes;
            // Null when output is at least as new as the tethered file, or when the gap is under 5
            // minutes. Example: tethered 12 minutes ago, newest output 20 minutes ago gives 12;
            // tethered 3 minutes ago gives null.
            return uploaded >= tethered ? null : (gap < 5 ? null : gap);
        }
        catch
        {
            // Any file-system error is treated as no gap.
            return null;
        }
    }

    // =====================================================
    // === overview polling                                ===
    // =====================================================
    public void RequestPass()
    {
        passWanted = true;
        overviewWanted = true;
    }

    public async Task RefreshOverview()
    {
        // On failure the previous Overview is kept and only OverviewError is set.
        var r = await Api.Overview();
        if (r.Ok)
        {
            Overview = r.Value;
            OverviewError = null;
        }
        else
            OverviewError = r.Error;
        Changed?.Invoke();
    }

    // =====================================================
    // === preflight                                       ===
    // =====================================================
    public async Task<PfReport> RunPreflight()
    {
        // A call during a run returns the last report if there is one. Otherwise it starts another
        // run.
        if (PreflightRunning && Preflight is { } cur)
            return cur;
        PreflightRunning = true;
        Changed?.Invoke();
        try
        {
            // Me is refreshed first, so the checks see current studio state.
            if (HasKey)
                await RefreshMe();
            // The runner gets the whole runtime, so it can read any of its state.
            var report = await PreflightRunner.Run(this, clock());
            Preflight = report;
            AppendLog("ตรวจก่อนวันงาน: " + (report.CodeReady && report.LightroomReady ? "พร้อม" : $"ไม่ผ่าน {report.Bad} ข้อ · เตือน {report.Warn} ข้อ"));
            return report;
        }
        finally
        {
            PreflightRunning = false;
            Changed?.Invoke();
        }
    }

    // =====================================================
    // === report                                          ===
    // =====================================================
    public PluginLog PluginLogInfo() => PluginLog.Read(Paths.PluginLog, clock());

    /// <summary>
    /// Lists delivered photos, newest first: JPEG files in job folders that map to a ledger code
    /// and whose ledger row is FullDone.
    /// </summary>
    public IReadOnlyList<(string path, DateTime at, string job)> RecentUploads(int n)
    {
        var items = new List<(string path, DateTime at, string job)>();
        try
        {
            foreach (var root in Roots)
            {
                if (!Directory.Exists(root))
                    continue;
                foreach (var job in Directory.EnumerateDirectories(root))
                {
                    var name = Path.GetFileName(job);
                    // Folders whose names start with "." or "_" are skipped.
                    if (name.StartsWith('.') || name.StartsWith('_'))
                        continue;
                    var code = Uploader.Ledger.CodeOf(name);
                    if (code is null)
                        continue;
                    foreach (var f in Directory.EnumerateFiles(job))
                    {
                        var ext = Path.GetExtension(f).ToLowerInvariant();
                        if (ext is not (".jpg" or ".jpeg"))
                            continue;
                        var row = Uploader.Ledger.Row(code, Path.GetFileName(f));
                        if (row?.FullDone is not true)
                            continue;
                        // Uses the ledger's FullAt time as UTC. When that does not parse, the
                        // file's last write time is used.
                        var at = DateTime.TryParse(row.FullAt, System.Globalization.CultureInfo.InvariantCulture,
                                                   System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
                            ? d
                            : File.GetLastWriteTimeUtc(f);
                        items.Add((f, at, name));
                    }
                }
            }
        }
        catch
        {
        }
        // Sorted newest first and cut to n. A non-positive n gives an empty list.
        return items.OrderByDescending(i => i.at).Take(n).ToList();
    }

    /// <summary>
    /// Builds a plain-text report: version, device and web line, studio, upload, plugin, folders
    /// and FTP, then the last 40 log lines.
    /// </summary>
    public string BuildReport()
    {
        var s = Studio;
        var snap = Snapshot;
        var log = PluginLogInfo();
        List<string> l =
        [
            $"OBVETEC SCAN (Windows) {AppVersion} · ปลั๊กอิน {PluginVersion() ?? "-"} · {WinSys.OsText()}",
            $"เครื่อง: {Device.Name} ({Device.Id}) · เว็บ: {Settings.Origin}",
            "สตูดิโอ: " + (s is not null ? $"{s.Name} · {StatusThai(s)} · แพ็กเกจ {s.Sub?.State}" : BadKey ? "รหัสใช้ไม่ได้" : "-"),
            $"ส่งรูป: {snap.State} · รอส่ง {snap.Pending} · ส่งวันนี้ {snap.UploadedToday} · ล้ม 24 ชม. {snap.Failed24h} · ล่าสุด {(snap.LastSuccessAt is DateTime d ? StatusLine.Iso(d) : "-")} · ข้อผิดพลาด: {snap.LastError}",
            $"ปลั๊กอิน: ล่าสุด {(log.Last is DateTime ld ? StatusLine.Iso(ld) : "-")} · เฝ้า {(log.Watching is bool w ? (w ? "อยู่" : "หยุด") : "?")} · out={log.Out ?? "-"}",
            "โฟลเดอร์: " + string.Join(" | ", Roots),
            "FTP: " + (!Settings.FtpEnabled ? "ปิด" : $"เปิด · พอร์ต {string.Join(",", Ftp.ListeningPorts)} · {(FtpRoute == FtpRoute.direct ? "ส่งเลย → " + Ftp.JobFolder : "ผ่าน Lightroom")} · รับวันนี้ {Ftp.Stats.ReceivedToday} · หลุด {Ftp.Stats.Drops} · กล้อง {Ftp.Cameras.Count} · ไฟร์วอลล์ {FirewallState?.ToString() ?? "?"} · IP {string.Join(",", FtpServer.LanIps())}")
                  + (Ftp.LastError.Length > 0 ? " · ⚠ " + Ftp.LastError : "")
        ];
        l.Add("--- บันทึก ---");
        l.AddRange(Log.TakeLast(40));
        return string.Join("\n", l);
    }

    public async Task<ApiResult<string>> SendReport()
    {
        // The report is built at call time, so it reflects the state at the moment of sending.
        var r = await Api.Report(BuildReport());
        if (r.Ok)
        {
            ReportSentAt = clock();
            AppendLog("ส่งรายงานให้แอดมินแล้ว");
        }
        else
            AppendLog("⚠ ส่งรายงานไม่ได้: " + r.Error.Thai);
        Changed?.Invoke();
        return r;
    }

    // =====================================================
    // === banners                                        ===
    // =====================================================
    public IReadOnlyList<Banner> Banners()
    {
        // Banners are added in a fixed order: update, key, studio state, device, terms, minimum
        // version, subscription, quota, FTP, uploader state, stuck.
        List<Banner> l = [];
        var s = Studio;
        var snap = Snapshot;
        var origin = Settings.Origin;
        // Without a key, the no-key banner is the only one returned.
        if (!HasKey)
        {
            l.Add(new Banner("noKey", BannerLevel.warn, "ยังไม่ได้ใส่รหัสเชิญ", "ใส่รหัสที่ได้จากแอดมิน แล้วโปรแกรมจะเริ่มส่งรูปให้เอง", null, null));
            return l;
        }
        if (UpdateAvailable)
            l.Add(new Banner("update", BannerLevel.warn, "มีรุ่นใหม่ " + LatestWinVersion, $"รุ่นนี้ {AppVersion} · ดาวน์โหลดจากหน้า Windows แล้วติดตั้งทับ (ปิดโปรแกรมก่อน) · ห้ามอัปเดตในวันงาน", new Uri(origin + "/windows"), "ดาวน์โหลด"));
        if (BadKey)
            l.Add(new Banner("badKey", BannerLevel.bad, "รหัสใช้ไม่ได้", "รหัสถูกเปลี่ยนหรือถูกลบ — ขอรหัสใหม่จากแอดมินแล้วกด ใส่รหัสใหม่", null, null));
        if (s is not null)
        {
            // Expiry takes precedence over the paused, blocked and suspended banners; only one of
            // them shows.
            if (s.Expired)
                l.Add(new Banner("expired", BannerLevel.bad, "แพ็กเกจหมดอายุ · ส่งรูปไม่ได้จนกว่าจะต่ออายุ",
                    "รูปรอในเครื่อง · " + Renew(s) + "\nพอแอดมินยืนยันการต่ออายุ โปรแกรมส่งต่อเอง", s.Sub?.ContactUri, "ทักแอดมินเพื่อต่ออายุ"));
            else if (s.Status == StudioStatus.paused)
                l.Add(new Banner("paused", BannerLevel.warn, "สตูดิโอถูกพักใช้งาน", "ติดต่อแอดมิน · รูปรอในเครื่อง พอเปิดใช้โปรแกรมส่งต่อเอง", null, null));
            else if (s.Status == StudioStatus.blocked)
                l.Add(new Banner("blocked", BannerLevel.bad, "สตูดิโอถูกบล็อก", "ติดต่อแอดมิน" + (s.Reason is { Length: > 0 } ? " · เหตุผล: " + s.Reason : ""), null, null));
            else if (s.Status == StudioStatus.suspended)
                l.Add(new Banner("suspended", BannerLevel.bad, "สตูดิโอถูกระงับ", "ติดต่อแอดมิน" + (s.Reason is { Length: > 0 } ? " · เหตุผล: " + s.Reason : ""), null, null));
            // A revoked device and a device over the limit share one banner id; the text depends
            // on Reason.
            if (s.Device is { Blocked: true } dev)
                l.Add(new Banner("device", BannerLevel.bad, dev.Reason == "revoked" ? "เครื่องถูกเพิกถอน" : "ครบจำนวนเครื่อง",
                    dev.Reason == "revoked" ? "เครื่องนี้ถูกเพิกถอนสิทธิ์ · ติดต่อแอดมิน" : $"รหัสนี้ใช้ครบ {dev.Max} เครื่องแล้ว · ให้แอดมินเพิกถอนเครื่องเก่าก่อน", null, null));
            if (s.TermsBlocked)
                l.Add(new Banner("terms", BannerLevel.warn, "ข้อตกลงมีฉบับใหม่", $"อ่านและกดยอมรับฉบับ {s.PdpaCurrent} ก่อน โปรแกรมถึงจะส่งรูปได้", new Uri(origin + "/terms"), "อ่านข้อตกลง"));
            // Shown when the server's minimum app version is set and the running version compares
            // lower.
            if (s.Versions.MinApp.Length > 0 && PluginInstaller.Compare(AppVersion, s.Versions.MinApp) < 0)
                l.Add(new Banner("belowMin", BannerLevel.bad, "ต้องอัปเดตโปรแกรม", $"รุ่นนี้ ({AppVersion}) เก่ากว่าขั้นต่ำ ({s.Versions.MinApp}) — โหลดรุ่นใหม่", new Uri(origin + "/windows"), "โหลดรุ่นใหม่"));
            // Subscription banners are skipped once expired, because the expired banner already
            // covers it.
            if (s.Sub is { } sub && !s.Expired)
            {
                // A positive DaysLeft shows a day count; otherwise the text says the package ends
                // today.
                if (sub.State == SubState.expiring)
                    l.Add(new Banner("subExpiring", BannerLevel.warn, sub.DaysLeft is > 0 ? $"แพ็กเกจหมดอายุอีก {sub.DaysLeft} วัน ({ThaiDay.Text(sub.Until)})" : "แพ็กเกจใช้ได้ถึงสิ้นวันนี้ (" + ThaiDay.Text(sub.Until) + ")", Renew(s), sub.ContactUri, "ทักแอดมินเพื่อต่ออายุ"));
                else if (sub.State == SubState.grace)
                    l.Add(new Banner("subGrace", BannerLevel.warn, "แพ็กเกจหมดอายุแล้ว · ยังส่งรูปได้ถึง " + ThaiDay.Text(sub.GraceUntil), Renew(s), sub.ContactUri, "ทักแอดมินเพื่อต่ออายุ"));
                else if (sub.State is SubState.trial or SubState.free)
                    l.Add(new Banner("subInfo", BannerLevel.info, sub.Line, (sub.Monthly is { Price: > 0 } p ? $"หลังจากนั้น รายเดือน {p.Price:N0} บาท ({p.StorageGB} GB)" : "") + (sub.Yearly is { Price: > 0 } y ? $" · รายปี {y.Price:N0} บาท ({y.StorageGB} GB)" : ""), sub.ContactUri, sub.ContactUri is null ? null : "ทักแอดมิน"));
            }
            // Shown at 90% of a limited quota: with a 100 GB limit, 90 GB used triggers it.
            // Dividing by 1,073,741,824 gives the GB figures.
            if (s.Limits.MaxBytes > 0 && !s.Unlimited && s.UsageBytes >= s.Limits.MaxBytes * 0.9)
                l.Add(new Banner("quota", BannerLevel.warn, "พื้นที่ใกล้เต็ม", $"ใช้ไป {s.UsageBytes / 1_073_741_824.0:F1} จาก {s.Limits.MaxBytes / 1_073_741_824.0:F0} GB — ลบงานที่ส่งมอบแล้วในหน้าจัดการงาน", null, null));
        }
        if (Settings.FtpEnabled)
        {
            // The port warning after 10 seconds not listening takes precedence over the firewall
            // warning.
            if (ftpUnlistenSince is DateTime since && (clock() - since).TotalSeconds >= 10)
                l.Add(new Banner("ftpPort", BannerLevel.warn, "ตู้รับไฟล์ FTP ยังเปิดพอร์ตไม่ได้", Ftp.LastError.Length > 0 ? Ftp.LastError : "โปรแกรมลองเปิดใหม่เองทุกไม่กี่วินาที · ปิดโปรแกรม FTP ตัวอื่นที่เปิดค้างไว้", null, null));
            else if (FirewallState is WinSys.Firewall.State.needsAllow or WinSys.Firewall.State.blocked)
                l.Add(new Banner("ftpFirewall", BannerLevel.warn, "ไฟร์วอลล์ยังไม่เปิดช่องให้กล้อง", FirewallState == WinSys.Firewall.State.blocked
                                     ? "มีกฎบล็อกโปรแกรมนี้อยู่ (เคยกด Cancel ตอน Windows ถาม) — ไปหน้า โหมด FTP กด เปิดช่องไฟร์วอลล์"
                                     : "กล้องจะหาเครื่องนี้ไม่เจอ — ไปหน้า โหมด FTP กด เปิดช่องไฟร์วอลล์ (Windows ถามสิทธิ์แอดมิน 1 ครั้ง)", null, null));
        }
        // Uploader states without a case here add no banner.
        switch (snap.State)
        {
            case UploaderState.offline:
                l.Add(new Banner("offline", BannerLevel.warn, "ต่อเน็ตไม่ได้", $"รอส่ง {snap.Pending} รูป — ต่อเน็ตแล้วโปรแกรมส่งต่อเอง", null, null));
                break;
            case UploaderState.captive:
                l.Add(new Banner("captive", BannerLevel.warn, "ติด Wi‑Fi โรงแรม", "เปิดเบราว์เซอร์แล้วล็อกอิน Wi‑Fi ก่อน โปรแกรมจะส่งต่อเอง", null, null));
                break;
            case UploaderState.quotaBytes:
                l.Add(new Banner("quotaBytes", BannerLevel.bad, "พื้นที่ของสตูดิโอเต็ม", "ลบงานเก่าในหน้าจัดการงาน หรือขอพื้นที่เพิ่มจากแอดมิน", null, null));
                break;
            case UploaderState.webNotReady:
                l.Add(new Banner("web", BannerLevel.warn, "เว็บยังไม่อัปเดต", "รอแอดมินอัปเดตเว็บ — รูปรอในเครื่อง", null, null));
                break;
        }
        // The stuck banner needs files pending for at least 10 minutes while the state is idle or
        // backoff.
        if (snap.StuckSince is DateTime since2 && (clock() - since2).TotalMinutes >= 10 && snap.Pending > 0
            && snap.State is UploaderState.idle or UploaderState.backoff)
            l.Add(new Banner("stuck", BannerLevel.warn, $"รอส่ง {snap.Pending} รูป ค้างมา {(int)(clock() - since2).TotalMinutes} นาที", snap.LastError.Length > 0 ? "ล่าสุด: " + snap.LastError : "โปรแกรมลองใหม่เอง", null, null));
        return l;
    }

    /// <summary>
    /// With no payment info, returns a general instruction. Otherwise returns the instruction with
    /// the payment info on the next line.
    /// </summary>
    private static string Renew(StudioInfo s)
    {
        var payInfo = (s.Sub?.PayInfo ?? "").Trim();
        return payInfo.Length == 0
            ? "ต่ออายุ: ขอข้อมูลการโอนจากแอดมินทาง LINE แล้วส่งสลิปให้แอดมิน"
            : "ต่ออายุ: โอนตามข้อมูลด้านล่าง แล้วส่งสลิปให้แอดมิน\n" + payInfo;
    }
}
