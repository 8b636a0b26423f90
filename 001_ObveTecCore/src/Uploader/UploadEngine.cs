/*
 * Runs upload passes over local job folders. Pass scans the roots and maps each folder to a web
 * job code through the ledger, creating the job when the folder has none. It may compare the
 * ledger with the web's photo list, then sends each needed full photo followed by its thumbnail.
 * Jobs are ordered by their oldest file and files by mtime; the first item runs alone and the rest
 * run concurrently until the pass budget ends. HandleItemError and HandlePassError decide whether
 * to skip a file, skip a job for the pass, open a timed wait, or set stopState, which every loop
 * checks before going on.
 */
using ObveTec.Core.Api;
using ObveTec.Core.Models;
using ObveTec.Core.Status;
using UploadItem = (string Code, string Folder, ObveTec.Core.Uploader.LocalFile File, bool Full, bool Thumb);

namespace ObveTec.Core.Uploader;

/// ตัวอัปโหลด: สแกนโฟลเดอร์งาน สร้าง QR ให้งานใหม่ เทียบกับเว็บ แล้วส่งรูปเต็มและรูปย่อ
//  ขนานกันหลายคิว เรียงจากรูปเก่าก่อน
public sealed class UploadEngine
{
    readonly WebApi api;
    readonly LedgerStore ledger;
    /// <summary>
    /// Single time source: Now calls it on every use, so each timed window and reconcile interval
    /// is measured against this clock.
    /// </summary>
    readonly Func<DateTime> clock;
    readonly Action<string> log;
    readonly string stateDir;
    /// รูปที่เก่ากว่าเวลานี้ไม่ส่ง
    public DateTime KeepFrom { get; set; } = DateTime.UnixEpoch;

    /// ความถี่เทียบกับเว็บต่อหนึ่งงาน
    public TimeSpan ReconcileEvery { get; set; } = TimeSpan.FromMinutes(10);
    /// เพดานเวลาต่อรอบ — ที่เหลือส่งรอบหน้า
    public TimeSpan PassBudget { get; set; } = TimeSpan.FromMinutes(8);
    /// <summary>
    /// Waits in seconds used by WithRetry; each entry allows one more attempt for server_error,
    /// timeout or too_many. With the default [2, 5], a request that keeps failing with server_error
    /// is sent three times, waiting 2 and then 5 seconds.
    /// </summary>
    public int[] PerRequestRetries { get; set; } = [2, 5];

    /// <summary>
    /// Shared status that callers read through Snapshot, which returns a clone taken under gate.
    /// </summary>
    readonly UploaderSnapshot snap = new();
    readonly UsageMeter usage = new();
    readonly object gate = new();
    /// <summary>
    /// Folders the web rejected with bad_folder; nothing in this class removes an entry, so they
    /// stay out of scans and pending counts for the engine's lifetime.
    /// </summary>
    readonly HashSet<string> badFolders = [];
    /// <summary>
    /// Job code mapped to the time before which a job that answered closed is skipped;
    /// HandleItemError sets it ten minutes ahead.
    /// </summary>
    readonly Dictionary<string, DateTime> closedUntil = [];
    /// <summary>
    /// Time each code was last compared with the web; it is written even when the comparison
    /// request fails.
    /// </summary>
    readonly Dictionary<string, DateTime> lastReconcile = [];
    /// <summary>
    /// Codes whose comparison is forced on the next visit, added when a thumbnail upload reports
    /// no_full.
    /// </summary>
    readonly HashSet<string> reconcileWanted = [];
    /// <summary>
    /// Folder mapped to the time before which job creation is not retried after studio_closing
    /// (five minutes).
    /// </summary>
    readonly Dictionary<string, DateTime> closingJobsUntil = [];
    /// <summary>
    /// Times of network and server failures; Conclude drops those older than 24 hours and publishes
    /// the count as Failed24h.
    /// </summary>
    readonly List<DateTime> failures = [];
    /// <summary>
    /// Keys already logged by LogOnce; several keys include the mtime key, so a changed file can
    /// log again.
    /// </summary>
    readonly HashSet<string> loggedOnce = [];
    /// <summary>
    /// Failed thumbnail builds per code, name and mtime key; the third failure marks the thumbnail
    /// skipped and clears the count.
    /// </summary>
    readonly Dictionary<string, int> thumbFails = [];
    /// <summary>
    /// Ten-minute waits: the first blocks job creation after quota_jobs, the second blocks full
    /// uploads after quota_bytes.
    /// </summary>
    DateTime? quotaJobsUntil, quotaBytesUntil;
    /// <summary>
    /// Scan of the current pass; Reconcile takes a folder's file list from it and Conclude counts
    /// pending from it.
    /// </summary>
    List<LocalJob> lastScan = [];
    /// <summary>
    /// Codes not uploaded for the rest of the pass; cleared when Pass starts and checked by Pair
    /// before each item.
    /// </summary>
    readonly HashSet<string> skipJobs = [];
    /// <summary>
    /// Last limit the web sent with too_large, reused when a later too_large carries no limit.
    /// </summary>
    int? tooLargeMB;

    /// <summary>
    /// First stop reason of the pass; Stop keeps only the first, and every loop ends once it is
    /// set.
    /// </summary>
    UploaderState? stopState;
    ApiError? stopError;
    /// <summary>
    /// Per-pass counters, reset when Pass starts and read by Conclude.
    /// </summary>
    int passUploaded;
    bool passSuccess;
    readonly List<ApiError> passErrors = [];
    /// <summary>
    /// Replaced on each Pass, so Cancel acts on the pass that started last.
    /// </summary>
    CancellationTokenSource? cts;

    public UploadEngine(WebApi api, string stateDir, Func<DateTime> clock, Action<string> log)
    { this.api = api; this.stateDir = stateDir; this.clock = clock; this.log = log;
      ledger = new LedgerStore(stateDir); }

    DateTime Now => clock();
    public UploaderSnapshot Snapshot { get { lock (gate) return snap.Clone(); } }
    public UsageDay UsagePeek(DateTime now) { lock (gate) return usage.Body(now); }

    /// <summary>
    /// Feeds the current pending count and last success time to the usage meter, then returns the
    /// day's figures.
    /// </summary>
    public UsageDay UsageTick(DateTime now)
    { lock (gate) { usage.NoteTick(snap.Pending, snap.LastSuccessAt, now); return usage.Body(now); } }
    public LedgerStore Ledger => ledger;

    /// <summary>
    /// The key is added under gate but the message is written outside it; only the call that first
    /// adds a key logs.
    /// </summary>
    void LogOnce(string key, string text) { bool first; lock (gate) first = loggedOnce.Add(key); if (first) log(text); }
    /// <summary>
    /// A null deadline means no wait; a set deadline waits only while it lies in the future.
    /// </summary>
    bool Waiting(DateTime? until) => until.HasValue && Now < until.Value;
    void NoteError(ApiError e) { lock (gate) { snap.LastError = e.Thai; snap.LastErrorCode = e.Code; passErrors.Add(e); } }
    /// <summary>
    /// Clears the stuck marker and last error; passSuccess is what lets Conclude avoid the backoff
    /// state.
    /// </summary>
    void NoteSuccess() { lock (gate) { snap.LastSuccessAt = Now; snap.StuckSince = null; snap.LastError = ""; snap.LastErrorCode = null; } passSuccess = true; }

    /// นับรูปที่ยังค้างส่ง โดยไม่อัปโหลด
    public int PendingCount(IReadOnlyList<string> roots, int minAge)
    {
        var now = Now;
        // Runs its own scan instead of reusing lastScan, so the count reflects the disk at this
        // moment.
        var scan = Scanner.Scan(roots, minAge, now, KeepFrom, new HashSet<string>());
        int n = CountPending(scan);
        lock (gate)
        {
            snap.Pending = n;
            // Matches Conclude: an empty queue is never reported as stuck.
            if (n == 0) snap.StuckSince = null;
        }
        return n;
    }

    /// ค้าง = ยังต้องส่งรูปเต็มหรือรูปย่อ (ข้ามโฟลเดอร์เสียและงานที่ปิดอยู่)
    int CountPending(List<LocalJob> scan)
    {
        int n = 0;
        foreach (var job in scan)
        {
            if (badFolders.Contains(job.Folder)) continue;
            var code = ledger.CodeOf(job.Folder);
            // A folder without a code still counts its files through Needs with a null code; a job
            // inside its closed window counts nothing.
            if (code != null && Waiting(closedUntil.GetValueOrDefault(code))) continue;
            foreach (var f in job.Files) if (ledger.Needs(code, f) != null) n++;
        }
        return n;
    }

    public void Cancel() => cts?.Cancel();

    /// หนึ่งรอบ: สแกน → สร้างงาน/เทียบกับเว็บ → ส่งรูปตามลำดับเวลา
    public async Task<PassResult> Pass(PassRequest req)
    {
        // A fresh token source each pass, so a Cancel from an earlier pass does not carry over.
        cts = new CancellationTokenSource();
        var ct = cts.Token;
        var t0 = Now;
        stopState = null;
        stopError = null;
        skipJobs.Clear();
        passUploaded = 0;
        passErrors.Clear();
        passSuccess = false;
        lock (gate)
        {
            snap.State = UploaderState.running;
            snap.NewJobs = [];
            // Resets UploadedToday when the Thai day key changes between passes.
            RollToday(t0);
        }

        // The scan runs on the thread pool; the token only prevents it from starting once
        // cancelled.
        lastScan = await Task.Run(() => Scanner.Scan(req.Roots, req.MinAge, t0, KeepFrom, new HashSet<string>()), ct);
        foreach (var old in lastScan.Where(j => j.Old > 0))
            LogOnce("old\t" + old.Folder, $"· มีรูปเก่ากว่าวันที่ติดตั้งโปรแกรม {old.Old} รูปใน {old.Folder} — ไม่ส่ง (ส่งเฉพาะรูปที่ถ่ายหลังติดตั้ง)");

        var work = new List<(LocalJob Job, string Code, List<LocalFile> Files)>();
        foreach (var job in lastScan)
        {
            if (ct.IsCancellationRequested || stopState.HasValue) break;
            if (badFolders.Contains(job.Folder)) continue;
            var code = ledger.CodeOf(job.Folder);
            var todo = job.Files.Where(f => ledger.Needs(code, f).HasValue).ToList();
            // Mtime is compared as Unix seconds: with t0 at 1,000,000 and a file at 950,000 the
            // gap is 50,000, under 86,400, so the folder counts as recent.
            bool recent = job.Files.Any(f => (t0 - DateTime.UnixEpoch).TotalSeconds - f.Mtime < 86400);
            // A folder with nothing to send is still visited when it has a code, the request is
            // Full and a file is recent, so full passes recheck recent jobs against the web.
            if (todo.Count == 0 && !(code != null && req.Full && recent)) continue;
            if (code == null)
            {
                // No job is created during the quota_jobs wait or a folder's closing wait; such
                // folders are retried on a later pass.
                if (Waiting(quotaJobsUntil)) continue;
                if (Waiting(closingJobsUntil.GetValueOrDefault(job.Folder))) continue;
                code = await EnsureJob(job.Folder, req.Closing, ct);
            }
            // Reads as code being null, or the job being inside its closed window.
            if (code == null || closedUntil.TryGetValue(code, out var until) && Now < until) continue;

            DateTime? last = lastReconcile.TryGetValue(code, out var seen) ? seen : null;
            // Compares when forced, or on a full pass for a recent folder; otherwise a
            // never-compared job compares when recent or when it has files to send, and a compared
            // one only when it has files and ReconcileEvery has passed. With default settings, a
            // job compared four minutes ago with three files waiting is not compared.
            bool reconcile = reconcileWanted.Contains(code) || req.Full && recent
                || (last == null ? recent || todo.Count > 0 : todo.Count > 0 && t0 - last.Value >= ReconcileEvery);
            if (reconcile)
            {
                await Reconcile(code, ct);
                // Reconcile forgets the job when the web answers not_found; the folder is dropped
                // now and gets a new job on a later pass.
                if (ledger.CodeOf(job.Folder) == null) continue;
            }
            // Needs is asked again because Reconcile may have marked files done or reset them.
            todo = job.Files.Where(f => ledger.Needs(code, f).HasValue).ToList();
            if (todo.Count > 0) work.Add((job, code, todo));
        }

        var queue = new List<UploadItem>();
        // Jobs go in order of their oldest file, and within a job files go by mtime then ordinal
        // name, so the queue is grouped by job rather than fully sorted by time.
        foreach (var w in work.OrderBy(w => w.Files.Min(f => f.Mtime)))
        {
            foreach (var f in w.Files.OrderBy(f => f.Mtime).ThenBy(f => f.Name, StringComparer.Ordinal))
            {
                var need = ledger.Needs(w.Code, f);
                if (!need.HasValue) continue;
                // An oversize full photo is recorded as skipped without a request, and its
                // thumbnail is not queued either.
                if (need.Value.Full && f.Size > req.MaxBytes)
                {
                    // Whole MiB by truncation: a MaxBytes of 30,000,000 gives 28.
                    int limit = (int)(req.MaxBytes / 1048576L);
                    ledger.SetSkip(w.Code, f, "too_large", limit);
                    var e = new ApiError(0, ApiCode.too_large, "") { LimitMB = limit };
                    LogOnce($"tl\t{w.Code}\t{f.Name}\t{f.MtimeKey}", "⚠ " + f.Name + ": " + e.Thai);
                    NoteError(e);
                }
                else
                    queue.Add((w.Code, w.Job.Folder, f, need.Value.Full, need.Value.Thumb));
            }
        }

        // At least one and at most eight transfers: 0 becomes 1 and 20 becomes 8.
        int transfers = Math.Clamp(req.Transfers, 1, 8);
        int next = 0;
        var deadline = t0 + PassBudget;
        if (queue.Count > 0)
        {
            // The first item runs alone, so a pass-stopping error from it ends the pass before any
            // concurrent requests start.
            await Pair(queue[0], ct);
            next = 1;
        }
        if (!ct.IsCancellationRequested && !stopState.HasValue && Now < deadline)
        {
            var running = new List<Task>();
            while (next < queue.Count && !stopState.HasValue && !ct.IsCancellationRequested && Now < deadline)
            {
                // Keeps up to the transfer count of items in flight, starting a new one each time
                // one finishes.
                while (running.Count < transfers && next < queue.Count)
                    running.Add(Pair(queue[next++], ct));
                // Stop, cancel and deadline are checked only between completions; items already
                // running are left to finish.
                running.Remove(await Task.WhenAny(running));
            }
            // Waits for items still in flight after the loop ends for any reason.
            await Task.WhenAll(running);
        }
        // Reported only when time ran out and no stop was set; the rest of the queue is rebuilt by
        // the next pass.
        if (next < queue.Count && Now >= deadline && !stopState.HasValue)
            log($"· รอบนี้ส่งนานเกิน {(int)PassBudget.TotalMinutes} นาที — ส่งที่เหลือ {queue.Count - next} รูปรอบหน้า");
        return Conclude(req, t0);
    }

    void RollToday(DateTime now)
    {
        var key = UsageMeter.ThaiDay(now);
        if (snap.TodayKey != key)
        {
            snap.TodayKey = key;
            snap.UploadedToday = 0;
        }
    }

    PassResult Conclude(PassRequest req, DateTime t0)
    {
        var now = Now;
        // Keeps only failures from the last 24 hours, so Failed24h is a rolling count.
        failures.RemoveAll(d => now - d > TimeSpan.FromHours(24));
        int pending = CountPending(lastScan);
        lock (gate)
        {
            snap.Pending = pending;
            snap.LastPassAt = now;
            snap.Failed24h = failures.Count;
            snap.Jobs = new Dictionary<string, string>(ledger.Jobs);
            // StuckSince is set by the first pass that ends with pending files and no success, and
            // kept until a success or an empty queue.
            if (passSuccess || pending == 0) snap.StuckSince = null;
            else snap.StuckSince ??= now;
            // With no stop reason, the state becomes the enum's default member unless the next
            // check turns it into backoff.
            snap.State = stopState.GetValueOrDefault();
            // Backoff means files remain, nothing succeeded and at least one error was noted; for
            // example, two server errors and no upload.
            if (!stopState.HasValue && pending > 0 && !passSuccess && passErrors.Count > 0)
                snap.State = UploaderState.backoff;
        }
        return new PassResult(passUploaded, snap.State, stopError);
    }

    void Stop(UploaderState s, ApiError e)
    {
        // The first reason wins, so a later error from a concurrent item cannot replace it.
        lock (gate) { stopState ??= s; stopError ??= e; }
        NoteError(e);
    }

    /// ข้อผิดพลาดที่หยุดทั้งรอบ
    bool HandlePassError(ApiError e)
    {
        // Returns true for errors that end the pass. Captive, offline, timeout and server_error
        // also count as failures, too_many does not, and device_required maps to the device-limit
        // state.
        switch (e.Code)
        {
            case ApiCode.unauthorized: Stop(UploaderState.badKey, e); return true;
            // A paused studio whose reason is "expired" gets the expired state instead of paused.
            case ApiCode.studio_paused: Stop(e.Reason == "expired" ? UploaderState.expired : UploaderState.paused, e); return true;
            case ApiCode.studio_blocked: Stop(UploaderState.blocked, e); return true;
            case ApiCode.studio_suspended: Stop(UploaderState.suspended, e); return true;
            case ApiCode.device_limit: Stop(UploaderState.deviceLimit, e); return true;
            case ApiCode.device_revoked: Stop(UploaderState.deviceRevoked, e); return true;
            case ApiCode.device_required: Stop(UploaderState.deviceLimit, e); return true;
            case ApiCode.terms_required: Stop(UploaderState.termsRequired, e); return true;
            case ApiCode.captive: Stop(UploaderState.captive, e); lock (gate) failures.Add(Now); return true;
            case ApiCode.offline: Stop(UploaderState.offline, e); lock (gate) failures.Add(Now); return true;
            case ApiCode.timeout: Stop(UploaderState.backoff, e); lock (gate) failures.Add(Now); return true;
            case ApiCode.too_many: Stop(UploaderState.backoff, e); return true;
            case ApiCode.method_not_allowed: Stop(UploaderState.webNotReady, e); return true;
            case ApiCode.server_error: Stop(UploaderState.backoff, e); lock (gate) failures.Add(Now); return true;
            default: return false;
        }
    }

    async Task<ApiResult<T>> WithRetry<T>(Func<Task<ApiResult<T>>> op, CancellationToken ct)
    {
        // Offline gets exactly one extra try after the first wait; if that retry returns a
        // retryable code, the loop below goes on retrying it.
        var r = await op();
        if (!r.Ok && r.Error.Code == ApiCode.offline && !stopState.HasValue && !ct.IsCancellationRequested)
        {
            // ContinueWith absorbs the cancellation of Delay, so a cancelled wait ends without
            // throwing.
            await Task.Delay(TimeSpan.FromSeconds(PerRequestRetries.FirstOrDefault(2)), ct).ContinueWith(_ => { });
            r = await op();
        }
        foreach (var wait in PerRequestRetries)
        {
            bool retryable = !r.Ok && r.Error.Code is ApiCode.server_error or ApiCode.timeout or ApiCode.too_many;
            if (!retryable || stopState.HasValue || ct.IsCancellationRequested) return r;
            if (wait > 0) await Task.Delay(TimeSpan.FromSeconds(wait), ct).ContinueWith(_ => { });
            r = await op();
        }
        return r;
    }

    async Task<string?> EnsureJob(string folder, bool closing, CancellationToken ct)
    {
        // The job is dated with today's date text; existed says whether the web already had it,
        // and NewJobs stores the inverse as the job being new.
        var r = await WithRetry(() => api.CreateEvent(folder, JobDate.Text(Now)), ct);
        if (r.Ok)
        {
            var (meta, existed) = r.Value;
            ledger.SetJob(folder, meta.Code, Now);
            lock (gate) snap.NewJobs.Add((meta, !existed));
            if (!existed) log("+ สร้าง QR ให้งานใหม่แล้ว: " + folder);
            return meta.Code;
        }
        var e = r.Error;
        switch (e.Code)
        {
            // Only logged: no wait is set, so creation is tried again on the next pass.
            case ApiCode.in_trash:
                LogOnce("trash\t" + folder, "⚠ ไม่สร้าง QR ให้ " + folder + " — " + e.Thai);
                break;
            case ApiCode.bad_folder:
                badFolders.Add(folder);
                LogOnce("bf\t" + folder, "⚠ " + e.Thai);
                NoteError(e);
                break;
            case ApiCode.quota_jobs:
                // One wait for all folders, since the quota applies to job creation in general.
                quotaJobsUntil = Now.AddMinutes(10);
                LogOnce("qj\t" + folder, "⚠ ยังไม่สร้าง QR ให้ " + folder + " — " + e.Thai);
                NoteError(e);
                break;
            case ApiCode.studio_closing:
                closingJobsUntil[folder] = Now.AddMinutes(5);
                LogOnce("closing\t" + folder, "⚠ ยังไม่สร้าง QR ให้ " + folder + " — " + e.Thai);
                NoteError(e);
                break;
            default:
                // Other errors may stop the whole pass; in every failing case the folder stays
                // without a code.
                HandlePassError(e);
                break;
        }
        return null;
    }

    /// เทียบรายการรูปบนเว็บกับบัญชีในเครื่อง: รูปที่มีบนเว็บแล้วไม่ส่งซ้ำ รูปที่หายจากเว็บส่งใหม่
    async Task Reconcile(string code, CancellationToken ct)
    {
        var folder = ledger.FolderOf(code);
        if (folder == null) return;
        // Called once, without WithRetry.
        var r = await api.Photos(code);
        lastReconcile[code] = Now;
        reconcileWanted.Remove(code);
        if (!r.Ok)
        {
            // not_found drops the folder's mapping; any other error goes to HandlePassError and
            // the ledger is left as it was.
            if (r.Error.Code == ApiCode.not_found) ledger.ForgetJob(folder);
            else HandlePassError(r.Error);
            return;
        }
        var web = r.Value.ToDictionary(p => p.Name, p => p.Size);
        // Only files from this pass's scan are compared; a folder missing from the scan compares
        // nothing.
        var files = lastScan.FirstOrDefault(j => j.Folder == folder)?.Files ?? new List<LocalFile>();
        var at = StatusLine.Iso(Now);
        int found = 0, missing = 0;
        foreach (var f in files)
        {
            var row = ledger.Row(code, f.Name);
            // The ledger says this machine sent this exact file, but the web holds the same name
            // at another size, so another machine overwrote it; the row is left untouched.
            if (row != null && row.FullDone && row.Same(f) && web.TryGetValue(f.Name, out var webSize) && webSize != row.Size)
            {
                LogOnce($"clash\t{code}\t{f.Name}\t{webSize}", $"⚠ ชื่อไฟล์ {f.Name} ซ้ำกับอีกเครื่องในงาน {folder} — รูปของเครื่องนี้ถูกทับ");
                lock (gate) snap.NameClash = f.Name;
                continue;
            }
            if (row != null && row.FullDone && !web.ContainsKey(f.Name))
            {
                // Sent before but absent from the web: both times reset to "-", the same value
                // used for a file not yet sent, so the photo is queued again.
                ledger.SetRow(code, f.Name, row with { FullAt = "-", ThumbAt = "-" });
                missing++;
            }
            else if (web.TryGetValue(f.Name, out var size) && size == f.Size && (row == null || !row.Same(f) || !row.FullDone))
            {
                var thumbAt = row != null && row.Same(f) && row.ThumbDone ? row.ThumbAt : "-";
                ledger.SetRow(code, f.Name, new LedgerRow(f.Size, f.MtimeKey, "-", at, thumbAt));
                found++;
            }
        }
        if (found > 0) log($"↺ เทียบกับเว็บ: {folder} มีรูปเต็มบนเว็บแล้ว {found} รูป (ไม่ส่งซ้ำ)");
        if (missing > 0) log($"↺ เทียบกับเว็บ: {folder} ไม่พบบนเว็บ {missing} รูป — จะส่งใหม่");
    }

    /// ส่งรูปเต็ม (ถ้าต้อง) แล้วตามด้วยรูปย่อ
    async Task Pair(UploadItem it, CancellationToken ct)
    {
        bool skip;
        // Checked under gate because concurrent items add to skipJobs from HandleItemError.
        lock (gate) skip = skipJobs.Contains(it.Code);
        if (ct.IsCancellationRequested || stopState.HasValue || skip) return;
        // Starts true when only the thumbnail is needed, so the thumbnail goes without a full
        // upload.
        bool fullOk = !it.Full;
        if (it.Full)
        {
            // During the quota_bytes wait, both the full photo and its thumbnail are left for a
            // later pass.
            if (Waiting(quotaBytesUntil)) return;
            var outcome = await PutFull(it, ct);
            // The thumbnail follows only a full photo that was uploaded or skipped.
            fullOk = outcome is Outcome.Uploaded or Outcome.Skipped;
        }
        if (fullOk && it.Thumb && !stopState.HasValue && !ct.IsCancellationRequested)
            await PutThumb(it, true, ct);
    }

    static byte[]? Read(string path)
    {
        // Any read error gives null, which callers treat like an empty file.
        try { return File.ReadAllBytes(path); }
        catch { return null; }
    }

    async Task<Outcome> PutFull(UploadItem it, CancellationToken ct)
    {
        var data = Read(it.File.Path);
        // Unreadable or empty files fail without being marked, so they stay pending and are tried
        // again next pass.
        if (data == null || data.Length == 0)
        {
            NoteError(new ApiError(0, ApiCode.bad_request, ""));
            return Outcome.Failed;
        }
        // Anything not starting with the JPEG start-of-image bytes FF D8 FF is marked skipped and
        // never sent.
        if (data.Length < 3 || data[0] != 0xFF || data[1] != 0xD8 || data[2] != 0xFF)
        {
            lock (gate) ledger.SetSkip(it.Code, it.File, "not_jpeg", null);
            LogOnce("nj\t" + it.Code + "\t" + it.File.Name, "⚠ " + it.File.Name + ": ไฟล์ไม่ใช่ JPEG — ข้าม");
            return Outcome.Skipped;
        }
        var sum = WebApi.Md5(data);
        // bad_md5 and length_required each allow one resend of the same bytes and checksum before
        // the error is handled.
        bool retriedMd5 = false, retriedLen = false;
        while (true)
        {
            var r = await WithRetry(() => api.Upload(it.Code, it.File.Name, data, sum, it.File.Mtime, false), ct);
            if (r.Ok)
            {
                var at = Now;
                // The new row sets the thumbnail time to "-", so a new full photo always needs a
                // new thumbnail.
                lock (gate) ledger.SetRow(it.Code, it.File.Name, new LedgerRow(it.File.Size, it.File.MtimeKey, sum, StatusLine.Iso(at), "-"));
                NoteSuccess();
                lock (gate)
                {
                    passUploaded++;
                    snap.UploadedSession++;
                    RollToday(at);
                    snap.UploadedToday++;
                    // Records the delay in seconds between the photo's mtime and its upload.
                    usage.NoteUpload((at - DateTime.UnixEpoch).TotalSeconds - it.File.Mtime, at);
                }
                return Outcome.Uploaded;
            }
            var e = r.Error;
            if (e.Code == ApiCode.bad_md5 && !retriedMd5) { retriedMd5 = true; continue; }
            if (e.Code == ApiCode.length_required && !retriedLen) { retriedLen = true; continue; }
            return HandleItemError(e, it, false);
        }
    }

    void MarkThumb(UploadItem it, string at)
    {
        lock (gate)
        {
            // A row of all "-" values is made when the file has none yet, so a thumbnail can be
            // marked before any full record exists.
            var row = ledger.Row(it.Code, it.File.Name) ?? new LedgerRow(it.File.Size, it.File.MtimeKey, "-", "-", "-");
            ledger.SetRow(it.Code, it.File.Name, row with { ThumbAt = at });
        }
    }

    /// <summary>
    /// retryFull allows the no_full recovery only once, since the recursive call passes false.
    /// </summary>
    async Task<Outcome> PutThumb(UploadItem it, bool retryFull, CancellationToken ct)
    {
        byte[]? data = null;
        int quality = 70;
        // The cached thumbnail is used only if it is non-empty, within Thumbs.MaxBytes and written
        // no earlier than one second before the photo's mtime; a photo at 1000 accepts a thumbnail
        // written at 999.
        var cached = Path.Combine(Path.GetDirectoryName(it.File.Path)!, "thumbs", it.File.Name);
        try
        {
            var info = new FileInfo(cached);
            if (info.Exists && info.Length > 0 && info.Length <= Thumbs.MaxBytes
                && (info.LastWriteTimeUtc - DateTime.UnixEpoch).TotalSeconds >= it.File.Mtime - 1)
                data = Read(cached);
        }
        catch { }
        if (data == null)
        {
            // Built at quality 70 and rebuilt once at 50 if too big; the quality-50 result is used
            // even if still over the limit.
            data = await Task.Run(() => Thumbs.Make(it.File.Path, Thumbs.Edge, quality), ct);
            if (data != null && data.Length > Thumbs.MaxBytes)
            {
                quality = 50;
                data = await Task.Run(() => Thumbs.Make(it.File.Path, Thumbs.Edge, 50), ct);
            }
        }
        if (data == null || data.Length == 0)
        {
            var key = $"{it.Code}\t{it.File.Name}\t{it.File.MtimeKey}";
            int fails;
            // The first two failures return Failed and keep the file pending; the third marks the
            // thumbnail skipped.
            lock (gate) thumbFails[key] = fails = thumbFails.GetValueOrDefault(key) + 1;
            if (fails < 3)
            {
                NoteError(new ApiError(0, ApiCode.bad_request, ""));
                return Outcome.Failed;
            }
            lock (gate) thumbFails.Remove(key);
            LogOnce("thumb\t" + key, "⚠ ทำรูปย่อของ " + it.File.Name + " ไม่ได้ 3 ครั้ง — ข้ามรูปย่อ");
            MarkThumb(it, "skip");
            return Outcome.Skipped;
        }

        bool retriedMd5 = false, retriedLen = false, retriedLarge = false;
        while (true)
        {
            // A local copy for the lambda, since data can be replaced before the next resend.
            var bytes = data;
            // Recomputed each time round because the bytes may have been rebuilt at lower quality.
            var sum = WebApi.Md5(bytes);
            var r = await WithRetry(() => api.Upload(it.Code, it.File.Name, bytes, sum, it.File.Mtime, true), ct);
            if (r.Ok)
            {
                MarkThumb(it, StatusLine.Iso(Now));
                NoteSuccess();
                return Outcome.Uploaded;
            }
            var e = r.Error;
            switch (e.Code)
            {
                // The web has no full photo for this name: the row is reset, a comparison is
                // requested, the full photo is sent again and then the thumbnail once more.
                case ApiCode.no_full:
                    if (retryFull)
                    {
                        lock (gate)
                        {
                            ledger.SetRow(it.Code, it.File.Name, new LedgerRow(it.File.Size, it.File.MtimeKey, "-", "-", "-"));
                            reconcileWanted.Add(it.Code);
                        }
                        var full = await PutFull(it, ct);
                        if (full is Outcome.Uploaded or Outcome.Skipped) return await PutThumb(it, false, ct);
                        return full;
                    }
                    return HandleItemError(e, it, true);
                case ApiCode.bad_md5 when !retriedMd5:
                    retriedMd5 = true;
                    continue;
                case ApiCode.length_required when !retriedLen:
                    retriedLen = true;
                    continue;
                case ApiCode.too_large:
                    // A second too_large, or a failed or still-oversized rebuild, marks the
                    // thumbnail skipped instead of failing the file.
                    if (retriedLarge)
                    {
                        MarkThumb(it, "skip");
                        return Outcome.Skipped;
                    }
                    retriedLarge = true;
                    if (quality > 50)
                    {
                        var smaller = await Task.Run(() => Thumbs.Make(it.File.Path, Thumbs.Edge, 50), ct);
                        if (smaller != null && smaller.Length > 0)
                        {
                            quality = 50;
                            data = smaller;
                            continue;
                        }
                    }
                    MarkThumb(it, "skip");
                    LogOnce("tlt\t" + it.Code + "\t" + it.File.Name, "⚠ รูปย่อของ " + it.File.Name + " ใหญ่เกิน — ข้ามรูปย่อ");
                    return Outcome.Skipped;
                default:
                    return HandleItemError(e, it, true);
            }
        }
    }

    /// <summary>
    /// Skipped means the file is marked and not retried; Failed leaves it pending or stops more
    /// work on its job for this pass.
    /// </summary>
    Outcome HandleItemError(ApiError e, UploadItem it, bool thumb)
    {
        string name = it.File.Name;
        switch (e.Code)
        {
            case ApiCode.deleted_file:
                // Files the web reports as deleted go on the ledger's removed list and are not
                // sent again.
                lock (gate) ledger.AddRemoved(it.Code, name);
                LogOnce("del\t" + it.Code + "\t" + name, $"· {name}: {e.Thai} — ไม่ส่งซ้ำ");
                return Outcome.Skipped;
            case ApiCode.not_found:
                lock (gate) skipJobs.Add(it.Code);
                // Forgetting the mapping makes the next pass create the job again for this folder.
                lock (gate) ledger.ForgetJob(it.Folder);
                LogOnce("nf\t" + it.Code, "⚠ งาน " + it.Folder + " ไม่พบบนเว็บ (อาจถูกลบ) — รอบหน้าสร้างใหม่");
                NoteError(e);
                return Outcome.Failed;
            case ApiCode.in_trash:
                lock (gate) skipJobs.Add(it.Code);
                NoteError(e);
                return Outcome.Failed;
            case ApiCode.closed:
                lock (gate) skipJobs.Add(it.Code);
                // The job is skipped for the rest of this pass and for ten minutes after it.
                lock (gate) closedUntil[it.Code] = Now.AddMinutes(10);
                LogOnce("closed\t" + it.Code, "⚠ " + it.Folder + ": " + e.Thai);
                NoteError(e);
                return Outcome.Failed;
            case ApiCode.studio_closing:
                lock (gate) skipJobs.Add(it.Code);
                NoteError(e);
                return Outcome.Failed;
            case ApiCode.conflict:
            case ApiCode.no_full:
            case ApiCode.sweep_started:
            case ApiCode.bad_request:
            case ApiCode.bad_md5:
            case ApiCode.length_required:
                NoteError(e);
                return Outcome.Failed;
            case ApiCode.bad_name:
            case ApiCode.not_jpeg:
                // The error code's name is stored as the skip reason.
                lock (gate) ledger.SetSkip(it.Code, it.File, e.Code.ToString(), null);
                LogOnce("bn\t" + it.Code + "\t" + name, "⚠ " + name + ": " + e.Thai);
                NoteError(e);
                return Outcome.Skipped;
            case ApiCode.too_large:
                if (e.LimitMB.HasValue) tooLargeMB = e.LimitMB.Value;
                // Uses this error's limit if given, otherwise the last limit seen, which may be
                // null.
                lock (gate) ledger.SetSkip(it.Code, it.File, "too_large", tooLargeMB);
                LogOnce($"tl\t{it.Code}\t{name}\t{it.File.MtimeKey}", "⚠ " + name + ": " + e.Thai);
                NoteError(e);
                return Outcome.Skipped;
            case ApiCode.quota_bytes:
                quotaBytesUntil = Now.AddMinutes(10);
                // The log key changes every 600 seconds, so this message appears at most once per
                // ten-minute bucket.
                LogOnce($"qb\t{(long)(Now - DateTime.UnixEpoch).TotalSeconds / 600L}", "⚠ " + e.Thai);
                NoteError(e);
                lock (gate) failures.Add(Now);
                Stop(UploaderState.quotaBytes, e);
                return Outcome.Failed;
            default:
                HandlePassError(e);
                // Stop already notes the error, so it is noted here only when no stop is set.
                if (!stopState.HasValue) NoteError(e);
                return Outcome.Failed;
        }
    }
}
