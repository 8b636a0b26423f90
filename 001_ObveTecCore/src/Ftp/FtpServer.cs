// ตู้รับไฟล์ FTP — ให้กล้องยิง FTP ส่งรูปตรงเข้าโฟลเดอร์งานแทนเสียบ SD

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObveTec.Core.Ftp;

/// <summary>
/// Runs an FTP drop box that cameras upload to, plus a small HTTP check page a phone can open to
/// confirm it can reach this computer. Start launches one accept loop per distinct configured port
/// and one check-page loop. Each accepted connection becomes an FtpSession, which reports back
/// through SessionOpened, SessionAuthed, Store and SessionEnded. Store sends each file to one
/// place: test uploads are deleted, empty or incomplete JPEGs go to _suspect, the
/// FtpRoute.lightroom route moves files into the inbox, other images are resized in the background
/// into the job folder, and other files go to _raw. Every shared list, counter and the camera
/// ledger sit behind the single `gate` lock, and the Changed event is raised after that lock is
/// released. Stop cancels the loops and closes the listeners and sessions, and a later Start makes
/// a fresh token.
/// </summary>
public sealed class FtpServer
{
    /// <summary>
    /// Counted compares lastError to this exact text before clearing it, so an active-mode error is
    /// only wiped if no other error has replaced it since.
    /// </summary>
    public static readonly string ActiveFailedText = "เปิดช่องข้อมูลไปหากล้องไม่ได้ — ตั้ง PASV mode ON ในกล้อง";
    private readonly FtpConfig cfg;
    private readonly Func<DateTime> clock;
    private readonly Action<string> log;
    /// <summary>
    /// One lock for every mutable collection, the stats, the ledger and the log-file append.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Keyed by the configured port, which may be 0, while `listening` holds the port numbers
    /// actually bound.
    /// </summary>
    private readonly Dictionary<int, TcpListener> listeners = new();
    private readonly List<int> listening = new();   // พอร์ตที่ผูกจริง (เรียงจากน้อยไปมาก) — ขึ้นเมื่อไหร่ ตู้กลับมาทันที
    private readonly HashSet<FtpSession> sessions = new();
    private readonly FtpStats stats = new();
    private readonly FtpCameraLedger ledger = new();
    private readonly List<FtpEvent> events = new();
    /// <summary>
    /// Holds up to the last 50 (name, bytes) pairs for StoredSize. Remember keeps one entry per
    /// name and moves a repeated name to the end.
    /// </summary>
    private readonly List<(string Name, long Bytes)> sizes = new();   // กันส่งซ้ำ
    /// <summary>
    /// Destination paths picked for resizes still running. Without these, two images with the same
    /// base name arriving close together could be given the same output path.
    /// </summary>
    private readonly HashSet<string> reserved = new();                // ชื่อที่กำลังย่อค้าง — กันชนกัน
    /// <summary>
    /// Holds up to the last 50 transfer times, averaged into stats.AvgSeconds. It is cleared when
    /// the day changes.
    /// </summary>
    private readonly List<double> durations = new();
    /// <summary>
    /// Newest first, trimmed to 12 entries by Counted.
    /// </summary>
    private readonly List<(string Path, DateTime At, string Ip)> recent = new(13);
    private CancellationTokenSource? cts;
    private TcpListener? check;
    private string dayStamp = "";
    /// <summary>
    /// Set by NoteActiveFailed. It is cleared by ClearError or by the next upload that counts as a
    /// camera upload.
    /// </summary>
    private bool activeErr;
    private string lastError = "", errorFile = "";    // ตู้ใหญ่ขึ้นเป็นสีแดง จนกว่าไฟล์เสียจะมา complete หรือกดล้าง
    private FtpPortState portState;
    private bool enabled;
    /// <summary>
    /// Time of the first bind failure while no port is listening. It is kept across retries and
    /// cleared when a port binds or on Stop.
    /// </summary>
    private DateTime? busySince;
    /// <summary>
    /// All times come from the injected clock. Times shown to people and written to the log add 7
    /// hours to it.
    /// </summary>
    private DateTime Now => clock();

    /// <summary>
    /// Called with the final path, the route and the sender IP, for inbox moves and for successful
    /// resizes only. _raw files and test files never trigger it.
    /// </summary>
    public Action<string, FtpRoute, string>? OnReceived;

    public FtpServer(FtpConfig cfg, Func<DateTime>? clock = null, Action<string>? log = null)
    {
        this.cfg = cfg;
        // The clock defaults to UTC and the log defaults to a no-op. Nothing listens until Start
        // is called.
        this.clock = clock ?? (() => DateTime.UtcNow);
        this.log = log ?? (_ => { });
    }

    public bool Enabled { get { lock (gate) return enabled; } }
    /// <summary>
    /// Returns a copy made under the lock, already sorted ascending, so callers can hold it while
    /// ports come and go.
    /// </summary>
    public IReadOnlyList<int> ListeningPorts { get { lock (gate) return listening.ToList(); } }
    public bool Listening => ListeningPorts.Count > 0;
    public FtpPortState PortState { get { lock (gate) return portState; } }
    public bool CheckListening { get { lock (gate) return check is not null; } }

    /// <summary>พอร์ตหน้าเช็คที่ผูกจริง (0 = หน้าเช็คยังไม่เปิด)</summary>
    public int CheckPortActual { get { lock (gate) return check is { } c ? ((IPEndPoint)c.LocalEndpoint).Port : 0; } }
    public string LastError { get { lock (gate) return lastError; } }
    /// <summary>
    /// The counters are cloned, and LiveSessions is filled from the ledger at read time rather than
    /// stored.
    /// </summary>
    public FtpStats Stats { get { lock (gate) { var s = stats.Clone(); s.LiveSessions = ledger.LiveCount; return s; } } }

    /// <summary>แผงกล้อง — Roll ก่อน แล้วคืนสำเนาของทุกแถว</summary>
    public IReadOnlyList<FtpCameraStats> Cameras
    {
        // Rolls the ledger to the current time before copying, so a day change shows up even when
        // no traffic has arrived.
        get { lock (gate) { ledger.Roll(Now); return ledger.Rows.Select(c => c.Clone()).ToList(); } }
    }

    public string CameraLetter(string ip) { lock (gate) return ledger.Letter(ip); }
    public IReadOnlyList<FtpEvent> Events { get { lock (gate) return events.ToList(); } }
    public IReadOnlyList<(string Path, DateTime At, string Ip)> Recent { get { lock (gate) return recent.ToList(); } }
    /// <summary>
    /// These check and test markers are written by the check loop and Store without taking `gate`.
    /// </summary>
    public DateTime? LastCheckAt { get; private set; }
    public string LastCheckFrom { get; private set; } = "";
    public DateTime? LastTestAt { get; private set; }
    public bool EverLoggedIn { get; private set; }
    public bool EverReceived { get; private set; }

    public string Username => FtpPlan.Username;
    /// <summary>
    /// Read from cfg.Pass() on every access, not cached.
    /// </summary>
    public string Password => cfg.Pass();

    /// <summary>
    /// Clears the error text, the failed-file name and the active-mode flag together, then raises
    /// Changed outside the lock.
    /// </summary>
    public void ClearError() { lock (gate) { lastError = ""; errorFile = ""; activeErr = false; } Changed?.Invoke(); }

    private void Note(string s) => log(s);

    public event Action? Changed;

    internal void Record(FtpEventKind kind, string ip, string detail, bool local)
    {
        // Events from this machine are dropped unless TreatLocalAsCamera is set. That keeps
        // self-tests out of the camera history.
        if (local && !cfg.TreatLocalAsCamera) return;
        lock (gate)
        {
            events.Insert(0, new FtpEvent(Now, ip, kind, detail));
            // The list is newest first and capped at 40. FileLine runs after the lock is released
            // and takes `gate` itself for the append.
            if (events.Count > 40) events.RemoveRange(40, events.Count - 40);
        }
        FileLine(ip, kind.ToString(), detail);
    }

    /// <summary>บันทึกลงไฟล์ log — เวลา(+7) · ip · ชนิด · ข้อความ คั่นด้วยแท็บ</summary>
    internal void FileLine(string ip, string kind, string text)
    {
        // An empty LogPath turns file logging off.
        if (cfg.LogPath.Length == 0) return;
        // Every I/O failure is swallowed, so logging can never interrupt a transfer or a session.
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cfg.LogPath)!);
            // Tabs and line breaks in the text become spaces, so each event stays one
            // tab-separated line. For example, "a\tb\nc" is written as "a b c".
            var line = Now.AddHours(7).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                       + "\t" + ip + "\t" + kind + "\t" + text.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ') + "\n";
            // Appending under gate keeps lines from concurrent sessions from interleaving, and the
            // rotation runs under it too. It rotates at 1,000,000 bytes and overwrites the old
            // ".1", so the log and its backup together stay near 2 MB.
            lock (gate)
            {
                var fi = new System.IO.FileInfo(cfg.LogPath);
                if (fi.Exists && fi.Length > 1_000_000) System.IO.File.Move(cfg.LogPath, cfg.LogPath + ".1", true);
                System.IO.File.AppendAllText(cfg.LogPath, line);
            }
        }
        catch { }
    }

    public void Start()
    {
        lock (gate)
        {
            // A second Start while running does nothing, so loops are never doubled.
            if (enabled) return;
            enabled = true;
            portState = FtpPortState.starting;
            // Each Start makes a new token. Stop cancels the old one and drops it.
            cts = new CancellationTokenSource();
        }
        // One loop per distinct port, so ports [21, 2121, 21] give two loops. Port 0 lets the
        // system pick a free port. The loops run unawaited.
        foreach (var port in cfg.Ports.Distinct()) _ = ListenLoop(port, cts!.Token);             // ตู้ + สำรอง คนละสาย
        _ = CheckLoop(cts!.Token);                                   // เปิดหน้าเช็คจากมือถือได้เสมอ
        Note("เปิดตู้รับไฟล์ FTP (พอร์ต " + string.Join(", ", cfg.Ports.Distinct().Select(p => p == 0 ? "อัตโนมัติ" : p.ToString())) + ")");
        Changed?.Invoke();
    }

    public void Stop()
    {
        List<FtpSession> live;
        TcpListener? ck;
        lock (gate)
        {
            // Stop on a stopped server does nothing.
            if (!enabled) return;
            enabled = false;
            portState = FtpPortState.off;
            // Cancelling ends every loop. A loop still binding sees the cancel inside its own lock
            // and closes the listener it just opened.
            cts?.Cancel();
            cts = null;
            foreach (var l in listeners.Values) { try { l.Stop(); } catch { } }
            listeners.Clear();
            listening.Clear();
            ck = check; check = null;
            // Sessions and the check listener are taken out under the lock but closed after it is
            // released.
            live = sessions.ToList();
            sessions.Clear();
            busySince = null;
        }
        try { ck?.Stop(); } catch { }
        foreach (var s in live) s.Close("server stop");
        Note("ปิดตู้รับไฟล์ FTP");
        Changed?.Invoke();
    }

    private async Task ListenLoop(int port, CancellationToken ct)
    {
        // Retry waits after a bind failure are 3, 6, 12, 24 seconds, then 30 seconds from there
        // on.
        double backoff = 3;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var l = new TcpListener(IPAddress.Any, port);
                // Backlog of 8 pending connections.
                l.Start(8);
                // With port 0, `actual` is the port the system assigned, so `listening` always
                // holds real numbers.
                var actual = ((IPEndPoint)l.LocalEndpoint).Port;   // พอร์ต 0 = ให้ระบบเลือก

                lock (gate)
                {
                    // A Stop that came while the port was being bound has already cleared the
                    // table, so this listener is closed instead of registered.
                    if (ct.IsCancellationRequested) { l.Stop(); break; }
                    listeners[port] = l;
                    // For configured ports [0, 2121], if the system gives 51234, the list becomes
                    // [2121, 51234] after sorting.
                    if (!listening.Contains(actual)) listening.Add(actual);
                    listening.Sort();
                    portState = FtpPortState.ok;
                    busySince = null;
                    // Clears only port-binding errors, which start with that prefix. Errors about
                    // files stay visible.
                    if (lastError.StartsWith("เปิดพอร์ต")) lastError = "";
                }
                Changed?.Invoke();

                while (!ct.IsCancellationRequested)
                {
                    TcpClient c;
                    // Cancel or disposal ends the accept loop. Any other accept error waits 200 ms
                    // and retries, and ContinueWith swallows a cancelled delay so the while
                    // condition does the exiting.
                    try { c = await l.AcceptTcpClientAsync(ct); }
                    catch (OperationCanceledException) { break; }
                    catch (ObjectDisposedException) { break; }
                    catch { await Task.Delay(200, ct).ContinueWith(_ => { }); continue; }

                    // The session is given the bound port and the clock. It is added to `sessions`
                    // before it runs, so Stop can close it, and it is removed when Run finishes,
                    // however it ends.
                    var s = new FtpSession(this, cfg, c, actual, clock);
                    lock (gate) sessions.Add(s);
                    _ = s.Run().ContinueWith(_ => { lock (gate) sessions.Remove(s); });
                }
                // Getting here means the listener was cancelled or disposed, so the port is not
                // rebound.
                break;                                                  // ถูกหยุด
            }
            catch (SocketException e)
            {
                lock (gate)
                {
                    listeners.Remove(port); listening.Remove(port);
                    // The yellow flag and error text are set only when no other port is still
                    // bound.
                    if (listening.Count == 0)   // ยังมีพอร์ตอื่น = ตู้ยังเสิร์ฟได้ อย่าธงเหลือง
                    {
                        // `??=` keeps the time of the first failure across repeated retries.
                        busySince ??= Now;
                        // The retry interval in the message is the wait about to happen, because
                        // backoff doubles only after the delay.
                        lastError = e.SocketErrorCode == SocketError.AddressAlreadyInUse
                            ? $"เปิดพอร์ต {port} ไม่ได้ — มีโปรแกรมอื่นใช้อยู่ (ปิดโปรแกรม FTP ตัวอื่น · โปรแกรมลองเปิดใหม่เองทุก {(int)backoff} วิ)"
                            : $"เปิดพอร์ต {port} ไม่ได้ — {e.SocketErrorCode}";
                        portState = e.SocketErrorCode == SocketError.AddressAlreadyInUse ? FtpPortState.busy
                               : FtpPortState.dead;
                    }
                }
                Changed?.Invoke();
                // A Stop during the wait cancels the delay and ends the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(backoff), ct); } catch { break; }
                backoff = Math.Min(30, backoff * 2);
            }
            catch (Exception e)
            {
                // Any other exception ends this port's loop for good. Only a new Start brings it
                // back.
                Note("⚠ ตู้รับไฟล์ FTP พอร์ต " + port + ": " + e.Message);
                break;
            }
        }
    }

    // ---- หน้าเช็คมือถือ (พอร์ตสำรอง คำตอบเป็น HTTP) ----

    private async Task CheckLoop(CancellationToken ct)
    {
        TcpListener l;
        // The check page is bound once; if that fails it stays closed until the next Start.
        // A Stop during the bind has already taken the old listener, so this one is closed here.
        try { l = new TcpListener(IPAddress.Any, cfg.CheckPort); l.Start(4); lock (gate) { if (ct.IsCancellationRequested) { l.Stop(); return; } check = l; } }
        catch (Exception e) { Note("· หน้าเช็คมือถือเปิดไม่ได้ (พอร์ต " + cfg.CheckPort + "): " + e.Message); return; }
        // Changed is raised once the check page has bound, so CheckListening and CheckPortActual
        // refresh.
        Changed?.Invoke();

        while (!ct.IsCancellationRequested)
        {
            TcpClient c;
            // Any accept failure, including cancellation, ends the check loop.
            try { c = await l.AcceptTcpClientAsync(ct); } catch { return; }

            // Each request is served on its own task, so a slow phone does not block the next
            // accept.
            _ = Task.Run(async () =>
            {
                using (c)
                {
                    try
                    {
                        // The loop reads up to 8 KB until it sees the blank line that ends HTTP
                        // headers, or until 5 seconds pass. The request itself is otherwise
                        // ignored, and every request gets the same page.
                        c.ReceiveTimeout = 5000;
                        var ns = c.GetStream();
                        var buf = new byte[8192];
                        int n = 0;
                        using var to = new CancellationTokenSource(5000);
                        while (n < buf.Length)
                        {
                            int r = await ns.ReadAsync(buf.AsMemory(n), to.Token);
                            if (r <= 0) break;
                            n += r;
                            if (Encoding.ASCII.GetString(buf, 0, n).Contains("\r\n\r\n")) break;
                        }

                        var from = FtpSession.IpOf(c.Client.RemoteEndPoint);
                        // A request from loopback or from one of this machine's LAN addresses was
                        // opened on this computer itself, so it proves nothing about the network.
                        var selfTest = FtpPlan.IsLoopback(from) || LanIps().Contains(from);
                        var html = CheckPage(selfTest);

                        // Only requests from other devices update LastCheckAt and LastCheckFrom
                        // and are recorded as phone checks.
                        if (!selfTest)
                        {
                            LastCheckAt = Now; LastCheckFrom = from;
                            Record(FtpEventKind.phoneCheck, from, "มือถือเปิดหน้าเช็ค — ต่อถึงเครื่องนี้ได้", false);
                            Changed?.Invoke();
                        }

                        var body = Encoding.UTF8.GetBytes(html);
                        // Content-Length counts the UTF-8 bytes of the body, not its characters,
                        // because the page contains Thai text.
                        var hdr = Encoding.ASCII.GetBytes(
                            $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\nCache-Control: no-store\r\n\r\n");
                        await ns.WriteAsync(hdr);
                        await ns.WriteAsync(body);
                        await ns.FlushAsync();
                    }
                    catch { }
                }
            }, ct);
        }
    }

    /// <summary>หน้าเช็ค: fromSelf=true ถ้ามือถือชี้ IP ของเครื่องนี้เอง (เปิดในเครื่องตัวเอง) — นั่นไม่ใช่การเช็คเครือข่าย</summary>
    public string CheckPage(bool fromSelf)
    {
        // Shown in local time, which is the clock plus 7 hours.
        var now = Now.AddHours(7).ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        var ports = ListeningPorts;
        // D5 pads each port to five digits, so [21, 2121] shows as "00021 หรือ 02121".
        var portLbl = string.Join(" หรือ ", ports.Select(p => p.ToString("D5")));   // หลายพอร์ต = กล้องได้เลือก
        string Row(string k, string v) => $"<tr><td class=k>{k}</td><td class=v>{v}</td></tr>";
        // Uses the first address in LanIps order (wireless before wired), or a dash if there is
        // none.
        var ip = LanIps().FirstOrDefault() ?? "—";
        var head = "<!doctype html><html lang=\"th\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>SYVENIA เช็คการเชื่อมต่อ</title>"
                 + "<style>body{font-family:system-ui,sans-serif;margin:0;padding:28px 16px;background:#f5f5f7;color:#1d1d1f;text-align:center}"
                 + ".ok{font-size:80px;line-height:1}h1{font-size:26px;margin:12px 0 8px}p{font-size:17px;line-height:1.5;margin:8px auto;max-width:440px}"
                 + "table{width:100%;max-width:440px;margin:18px auto;border-collapse:collapse;background:#fff;border-radius:14px;overflow:hidden;text-align:left}"
                 + "td{padding:13px 14px;border-bottom:1px solid #e5e5ea;font-size:17px}td.k{color:#6e6e73;width:45%}td.v{font-weight:700}"
                 + ".s{color:#8e8e93;font-size:14px}@media(prefers-color-scheme:dark){body{background:#000;color:#f5f5f7}table{background:#1c1c1e}td{border-color:#38383a}}</style></head><body>";

        // The self-opened page has no settings table.
        if (fromSelf)
            return head + "<div class=ok>ℹ️</div><h1>หน้านี้เปิดจากเครื่องนี้เอง</h1>"
                 + "<p>ยังไม่ได้เช็คเครือข่าย — ต้องสแกน QR ด้วยมือถือที่ต่อ Wi‑Fi วงเดียวกับกล้อง</p>"
                 + "<p class=s>เวลาในเครื่องตอนนี้ " + now + "</p></body></html>";

        // If the phone reaches the page but no FTP port is bound, only the address is shown, not
        // the camera settings.
        if (ports.Count == 0)
            return head + "<div class=ok>⚠️</div><h1>มือถือถึงเครื่องนี้ได้ แต่ตู้รับไฟล์ยังเปิดพอร์ตรับรูปไม่ได้</h1>"
                 + "<p>ดูข้อความในโปรแกรม · ตอนนี้กล้องจะยังส่งรูปไม่ได้</p>"
                 + "<table>" + Row("ที่อยู่เครื่อง (Address)", ip) + "</table><p class=s>เวลาในเครื่องตอนนี้ " + now + "</p></body></html>";

        // ของจริง — หน้าเดียวกันทุกกล้อง
        return head + "<div class=ok>✅</div><h1>มือถือเครื่องนี้ต่อถึงคอมได้</h1>"
             + "<p>กล้องที่ต่อ Wi‑Fi วงเดียวกับมือถือเครื่องนี้ ก็จะหาคอมเจอเหมือนกัน</p>"
             + "<p><b>ค่าที่กรอกในกล้อง</b></p><table>"
             + Row("Server type", "FTP") + Row("ที่อยู่เครื่อง (Address)", ip) + Row("พอร์ต (Port)", portLbl)
             + Row("User ID", Username) + Row("รหัสผ่าน", "ดูในโปรแกรมบนคอม") + "</table>"
             + "<p class=s>เวลาในเครื่องตอนนี้ " + now + "</p></body></html>";
    }

    // ---- IP ที่ใช้ได้บน LAN (เรียงจริง wifi → สาย → อื่น ๆ กรองอแดปเตอร์ VPN/VM ออก) ----

    public static List<string> LanIps()
    {
        var found = new List<(int Rank, string Ip)>();
        try
        {
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only interfaces that are up are considered.
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType is System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                    or System.Net.NetworkInformation.NetworkInterfaceType.Ppp
                    or System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) continue;
                var name = (ni.Name + " " + ni.Description).ToLowerInvariant();
                // Interfaces whose name or description contains any of these words are skipped,
                // matched in lowercase.
                if (name.Contains("virtual") || name.Contains("vmware") || name.Contains("hyper-v")
                    || name.Contains("vethernet") || name.Contains("tailscale") || name.Contains("zerotier")
                    || name.Contains("utun") || name.Contains("bridge")) continue;

                // Rank 0 for wireless, 1 for wired Ethernet, 2 for anything else.
                var rank = ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 ? 0
                         : ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet ? 1
                         : 2;
                foreach (var a in ni.GetIPProperties().UnicastAddresses)
                {
                    // IPv4 only. Link-local 169.254.x.x and 127.x addresses are skipped, and an
                    // address seen on an earlier interface is not added again.
                    if (a.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var ip = a.Address.ToString();
                    if (ip.StartsWith("169.254") || ip.StartsWith("127.")) continue;
                    if (found.Any(x => x.Ip == ip)) continue;
                    found.Add((rank, ip));
                }
            }
        }
        catch { }
        // OrderBy is stable, so addresses with the same rank keep the order the interfaces were
        // listed in. An exception part-way returns what was found so far.
        return found.OrderBy(x => x.Rank).Select(x => x.Ip).ToList();
    }

    // ==================== งาน / แปะงาน ====================

    /// <summary>โฟลเดอร์งาน (ชื่อตาม FtpPlan)</summary>
    public string JobFolder => FtpPlan.JobFolder(cfg.Job());
    /// <summary>
    /// The FtpRoute.lightroom route writes straight to the inbox. Every other route writes to
    /// OutDir/JobFolder, the same directory Store later uses as jobDir.
    /// </summary>
    private string DestDir() => cfg.Route() != FtpRoute.lightroom ? System.IO.Path.Combine(cfg.OutDir(), JobFolder) : cfg.InboxDir();

    /// <summary>ไฟล์ชั่วคราว (ขึ้นต้นด้วยจุด) ในโฟลเดอร์ปลายทาง</summary>
    internal string TempPath(string name)
    {
        var where = DestDir();
        System.IO.Directory.CreateDirectory(where);
        // For example ".ftp-1a2b3c4d-IMG_0001.JPG.tmp": a leading dot, the first 8 hex characters
        // of a new GUID, then the name. Recount skips names that start with a dot.
        return System.IO.Path.Combine(where, ".ftp-" + Guid.NewGuid().ToString("N")[..8] + "-" + name + ".tmp");
    }

    /// <summary>ขนาดไฟล์ชื่อนี้ที่รับไปล่าสุด (null = ยังไม่เคยรับ)</summary>
    internal long? StoredSize(string raw)
    {
        // The raw name is passed through SafeName before the lookup, and the search runs from
        // newest to oldest.
        var name = FtpPlan.SafeName(raw, Now);
        lock (gate) for (int i = sizes.Count - 1; i >= 0; i--) if (sizes[i].Name == name) return sizes[i].Bytes;
        return null;
    }

    /// <summary>ไฟล์มาไม่ครบกลาง STOR (Wi‑Fi สะดุด)</summary>
    internal void NoteTruncated(string name)
    {
        // Sets lastError and errorFile. Both are cleared when a file with the same name is later
        // counted.
        FileError(name, $"ไฟล์ {name} มาไม่ครบ (Wi‑Fi สะดุด?) — ถ้ากล้องไม่ส่งซ้ำใน 1 นาที ให้ปิด-เปิดกล้อง (หรือเปิด Keep connection)");
    }

    /// <summary>เขียนไฟล์ลงดิสก์ไม่ได้ (ดิสก์เต็ม?)</summary>
    internal void NoteDiskError(string name) => FileError(name, $"เขียนไฟล์ {name} ลงดิสก์ไม่ได้ (ดิสก์เต็ม?) — เคลียร์พื้นที่แล้วให้กล้องส่งใหม่");

    internal void NoteActiveFailed()
    {
        // Does not raise Changed. The flag is cleared by the next upload counted from a camera, or
        // by ClearError.
        lock (gate) { lastError = ActiveFailedText; activeErr = true; }
    }

    internal enum StoreResult { ok, suspect, failed }

    internal StoreResult Store(string temp, string name, long bytes, double seconds, string ip, bool local)
    {
        // Rolls the day first, so this file is counted under today's counters.
        RollDay();
        var now = Now;
        var kb = Math.Max(1, bytes / 1024);   // KB เต็มเท่านั้น — 0 = ตัดขึ้น 1 (512 B → 1)

        // Test uploads are deleted at once and only stamp LastTestAt. They are not counted,
        // remembered or added to events.
        if (FtpPlan.IsTest(name))
        {
            try { System.IO.File.Delete(temp); } catch { }
            LastTestAt = now; Changed?.Invoke();       // ไม่นับเป็นรูป ไม่ใส่ events
            return StoreResult.ok;
        }

        // ไฟล์ว่าง หรือ JPEG ที่ไม่ครบ = แยกไว้ใน _suspect
        if (bytes <= 0 || (FtpPlan.IsJpeg(name) && !FtpPlan.LooksCompleteJpeg(temp)))
        {
            try
            {
                // _suspect sits under the destination folder, and UniquePath picks a name not
                // already on disk. If the move fails the temp file is deleted. Either way the file
                // is not remembered, so StoredSize does not report it.
                var dir = System.IO.Path.Combine(DestDir(), "_suspect");
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.Move(temp, FtpPlan.UniquePath(dir, name, System.IO.File.Exists));
            }
            catch { try { System.IO.File.Delete(temp); } catch { } }
            FileError(name, $"ไฟล์ {name} อาจไม่สมบูรณ์ — แยกไว้ในโฟลเดอร์ _suspect (ไม่ส่งให้แขก) · ถ้ารูปนี้สำคัญ ให้ส่งจากกล้องใหม่");
            Record(FtpEventKind.suspect, ip, $"{name} · {kb} KB — ไฟล์อาจไม่ครบ แยกไว้ใน _suspect", local);
            Changed?.Invoke();
            return StoreResult.suspect;
        }

        // The route is read once here and passed unchanged to OnReceived.
        var route = cfg.Route();
        if (route == FtpRoute.lightroom)
        {
            var dir = cfg.InboxDir();
            string final;
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                final = FtpPlan.UniquePath(dir, name, System.IO.File.Exists);
                System.IO.File.Move(temp, final);
            }
            catch { return StoreFailed(temp, name, ip, local); }
            // Remember, then count, then notify, then Recount, so Pending already includes this
            // file when Changed fires.
            Remember(name, bytes);
            Counted(name, bytes, seconds, ip, local, final);
            OnReceived?.Invoke(final, route, ip);
            Recount();
            return StoreResult.ok;
        }

        // ย่อแล้วลง
        var jobDir = System.IO.Path.Combine(cfg.OutDir(), JobFolder);

        if (FtpPlan.IsImage(name))
        {
            // ชื่อปลายทาง (กันชนกับรูปในงาน + ตัวเองที่กำลังย่อ)
            string full;
            // For example "IMG_0001.HEIC" gets the destination base "IMG_0001.jpg".
            var rawBase = System.IO.Path.GetFileNameWithoutExtension(name) + ".jpg";   // ปลายทางเป็น .jpg เสมอ
            // The free path is chosen and reserved in one locked step, checking both the disk and
            // in-flight resizes, and Pending goes up by one.
            lock (gate) { full = FtpPlan.UniquePath(jobDir, rawBase, p => System.IO.File.Exists(p) || reserved.Contains(p)); reserved.Add(full); stats.Pending++; }
            // The thumbnail goes in jobDir/thumbs under the same file name as the full-size
            // output.
            var thumb = System.IO.Path.Combine(jobDir, "thumbs", System.IO.Path.GetFileName(full));
            // The size is remembered before the resize finishes, so a resend of the same name
            // during the resize already sees it.
            Remember(name, bytes);

            // The resize runs in the background and Store returns ok at once. Success or failure
            // is reported later through Counted or FileError.
            _ = Task.Run(() =>
            {
                // On success the temp file is deleted. On failure the original is moved to the
                // job's _failed folder under a free name.
                var ok = FtpResize.Make(temp, full, thumb);
                if (ok) { try { System.IO.File.Delete(temp); } catch { } }
                else
                {
                    try
                    {
                        var failed = System.IO.Path.Combine(jobDir, "_failed");
                        System.IO.Directory.CreateDirectory(failed);
                        System.IO.File.Move(temp, FtpPlan.UniquePath(failed, name, System.IO.File.Exists));
                    }
                    catch { }
                }

                // Frees the reserved path and lowers Pending. The floor of 0 keeps Pending from
                // going negative.
                lock (gate) { reserved.Remove(full); stats.Pending = Math.Max(0, stats.Pending - 1); }

                // The upload is counted only after the resize succeeds, so ReceivedToday and
                // recent list the finished jpg path.
                if (ok)
                {
                    Counted(name, bytes, seconds, ip, local, full);
                    OnReceived?.Invoke(full, route, ip);
                }
                else
                {
                    FileError(name, $"ย่อรูป {name} ไม่ได้ (ไฟล์เสีย?) — เก็บต้นฉบับไว้ในโฟลเดอร์ _failed ของงาน");
                    Record(FtpEventKind.failed, ip, $"{name} ย่อรูปไม่ได้ → เก็บไว้ใน _failed", local);
                }
                Changed?.Invoke();
            });
            return StoreResult.ok;
        }
        else
        {
            // ไม่ใช่รูป (RAW ฯลฯ) — เก็บใน _raw ไม่ย่อ ไม่แจ้ง OnReceived
            try
            {
                // Files that are not images are kept unresized in _raw under a free name. They are
                // counted but do not trigger OnReceived.
                var raw = System.IO.Path.Combine(jobDir, "_raw");
                System.IO.Directory.CreateDirectory(raw);
                var final = FtpPlan.UniquePath(raw, name, System.IO.File.Exists);
                System.IO.File.Move(temp, final);
                Remember(name, bytes);
                Counted(name, bytes, seconds, ip, local, final);
            }
            catch { return StoreFailed(temp, name, ip, local); }
            return StoreResult.ok;
        }
    }

    /// <summary>
    /// Deletes the temp file, sets the file error, records a failed event and returns failed.
    /// </summary>
    private StoreResult StoreFailed(string temp, string name, string ip, bool local)
    {
        try { System.IO.File.Delete(temp); } catch { }
        FileError(name, $"เก็บไฟล์ {name} ไม่ได้ (โฟลเดอร์ปลายทางมีปัญหา?)");
        Record(FtpEventKind.failed, ip, $"{name} เก็บลงโฟลเดอร์ไม่ได้", local);
        Changed?.Invoke();
        return StoreResult.failed;
    }

    private void Remember(string name, long bytes)
    {
        lock (gate)
        {
            // Drops any earlier entry for this name and appends the new one. Past 50 entries the
            // oldest is removed.
            sizes.RemoveAll(s => s.Name == name);
            sizes.Add((name, bytes));
            if (sizes.Count > 50) sizes.RemoveAt(0);
        }
    }

    private void FileError(string name, string msg)
    {
        // Does not raise Changed. NoteTruncated and NoteDiskError leave that to their callers.
        lock (gate) { errorFile = name; lastError = msg; }
    }

    private void Counted(string name, long bytes, double seconds, string ip, bool local, string path)
    {
        RollDay();
        var now = Now;
        // Local uploads still update the daily counters, but they reach the ledger and clear the
        // active-mode error only when TreatLocalAsCamera is set.
        var countIt = !local || cfg.TreatLocalAsCamera;

        lock (gate)
        {
            stats.ReceivedToday++;
            stats.LastReceived = now;
            stats.LastFile = name;
            // Averaged right after adding, so the list is never empty at that point.
            durations.Add(seconds); if (durations.Count > 50) durations.RemoveAt(0);
            stats.AvgSeconds = durations.Average();
            // lastError is wiped only if it still names this file. An error about another file
            // that came later stays.
            if (errorFile.Length > 0 && name == errorFile)   // ไฟล์เดิม(ที่เล่าการเสีย)กลับมา complete/test แล้ว = หาย
            { if (lastError.Contains(name)) lastError = ""; errorFile = ""; }
            if (activeErr && countIt) { if (lastError == ActiveFailedText) lastError = ""; activeErr = false; }   // ช่อง active หายแล้ว (ตัวไหนก็ได้) = หาย
            if (countIt) ledger.Received(ip, bytes, seconds, name, now);
            // Newest first, capped at 12.
            recent.Insert(0, (path, now, ip));
            if (recent.Count > 12) recent.RemoveRange(12, recent.Count - 12);
            EverReceived = true;
        }
        // Recorded after the lock is released, because Record takes `gate` itself.
        Record(FtpEventKind.upload, ip, FtpPlan.UploadDetail(name, bytes, seconds), local);
        Changed?.Invoke();
    }

    // ==================== สถานะ ====================

    public void Recount()
    {
        // Pending is recomputed from the inbox only on the FtpRoute.lightroom route. Elsewhere the
        // resize bookkeeping in Store keeps it.
        if (cfg.Route() != FtpRoute.lightroom) return;
        int n = 0;
        // Entries starting with '.' (temp files) or '_' (such as _suspect) are not counted. An
        // inbox holding "a.jpg", ".ftp-x.tmp" and "_suspect" gives 1. Any error leaves the count
        // at 0.
        try { n = System.IO.Directory.Exists(cfg.InboxDir()) ? System.IO.Directory.EnumerateFileSystemEntries(cfg.InboxDir()).Count(p => !System.IO.Path.GetFileName(p).StartsWith('.') && !System.IO.Path.GetFileName(p).StartsWith('_')) : 0; }
        catch { }
        lock (gate) stats.Pending = n;
    }

    private void RollDay()
    {
        var d = FtpPlan.DayKey(Now);
        lock (gate)
        {
            // When the day key changes, ReceivedToday, Drops and the averages reset. The ledger is
            // rolled on every call.
            if (d != dayStamp)
            {
                dayStamp = d;
                stats.ReceivedToday = 0; stats.Drops = 0;
                durations.Clear(); stats.AvgSeconds = null;
            }
            ledger.Roll(Now);
        }
    }

    /// <summary>
    /// Meant to be called on a timer, so day rollover and the inbox count update without traffic.
    /// </summary>
    public void Tick() { RollDay(); Recount(); }

    internal void SessionOpened(string ip, bool local)
    {
        // Every accepted connection is logged, before any login.
        Record(FtpEventKind.connect, ip, "กล้องต่อเข้ามา", local);
        Changed?.Invoke();
    }

    internal void SessionAuthed(string ip, bool local)
    {
        var now = Now;
        var countIt = !local || cfg.TreatLocalAsCamera;
        lock (gate)
        {
            // A local login updates the ledger and ConnectedFrom only when TreatLocalAsCamera is
            // set.
            if (countIt)
            {
                ledger.Login(ip, now);
                stats.ConnectedFrom = ip;
                stats.LastConnectedAt = now;
                EverLoggedIn = true;
            }
        }
        Record(FtpEventKind.login, ip, "ล็อกอินสำเร็จ", local);
        Changed?.Invoke();
    }

    internal void SessionEnded(string ip, bool local, bool authed, bool midTransfer, string why, long kb, string file)
    {
        var now = Now;
        var countIt = !local || cfg.TreatLocalAsCamera;
        // DropInfo runs before the lock is taken.
        var (dropped, kind, detail) = DropInfo(why, midTransfer, kb, file);
        lock (gate)
        {
            // Only authenticated camera sessions touch the ledger. A drop also raises the daily
            // Drops count.
            if (countIt && authed)
            {
                ledger.Logout(ip, now);
                if (dropped) { stats.Drops++; ledger.Drop(ip, now); }
            }
            // ConnectedFrom becomes the first ledger row still live, or null if there is none.
            if (countIt) stats.ConnectedFrom = ledger.Rows.FirstOrDefault(c => c.Live)?.Ip;
        }
        // Connections that never logged in end without an event.
        if (authed) Record(kind, ip, detail, local);
        Changed?.Invoke();
    }

    /// <summary>หลุด vs ตัดปกติ — FIN/QUIT/local/server stop = ตัดปกติ · กลางไฟล์ = หลุดเสมอ</summary>
    public static (bool Dropped, FtpEventKind Kind, string Detail) DropInfo(string why, bool mid, long kb, string file)
        => mid ? (true, FtpEventKind.drop, $"หลุดกลางไฟล์ {file} ({kb} KB) — {why}")
           : (why is "FIN" or "QUIT" or "local" or "server stop")
                ? (false, FtpEventKind.disconnect, "กล้องตัดการเชื่อมต่อ (ปกติ)")
                : (true, FtpEventKind.drop, "หลุด — " + why);

    // ==================== ทดสอบตัวเอง ====================

    public async Task<string> SelfTest()
    {
        var ports = ListeningPorts;
        if (ports.Count == 0) return "ตู้รับไฟล์ยังไม่เปิด";
        // Uploads a test JPEG to the lowest bound port over loopback, named TestPrefix plus Unix
        // seconds plus ".jpg". Store recognises the name and deletes the file, and because it
        // comes from loopback Record skips it unless TreatLocalAsCamera is set.
        var r = await FtpProbe.Store("127.0.0.1", ports[0], Username, Password, FtpPlan.TestPrefix + (long)(Now - DateTime.UnixEpoch).TotalSeconds + ".jpg", FtpPlan.TestJpeg(), 8000);
        if (r.StartsWith("สำเร็จ")) return "สำเร็จ · เครื่องนี้รับไฟล์และเขียนลงโฟลเดอร์ปลายทางได้ (ไฟล์ทดสอบถูกลบแล้ว ไม่ปนกับรูปงาน) · ต่อไปลองยิงจากกล้องจริง";
        // Any result not starting with the success word is returned as the probe gave it.
        return r;
    }

    // ==================== ข้อมูลเดโม ====================

    /// <summary>ใส่ข้อมูลเดโมของกล้อง 1 เครื่อง — ผ่าน ledger เดียวกับตู้จริง</summary>
    public void SeedDemo(string ip, int received, long bytesEach, double seconds, bool live, string lastFile, DateTime now)
    {
        lock (gate)
        {
            // The given `now` is used instead of the clock, for the roll, the login and the
            // timestamps.
            ledger.Roll(now);
            ledger.Login(ip, now);                            // วันนี้
            if (!live) ledger.Logout(ip, now);
            // Uploads are spaced one minute apart and end one minute before `now`. With received =
            // 3 they land at now−3, now−2 and now−1 minutes.
            for (int i = 0; i < received; i++) ledger.Received(ip, bytesEach, seconds, lastFile, now.AddMinutes(-received + i));
            dayStamp = FtpPlan.DayKey(now);       // ให้ RollDay ของ Tick() ยังเห็นวันนี้ — ไม่งั้นจะล้างของเดโม
            stats.ReceivedToday += received;
            // LastReceived only moves forward, so seeding several cameras keeps the latest one.
            if (stats.LastReceived is null || now > stats.LastReceived) { stats.LastReceived = now; stats.LastFile = lastFile; }
            stats.LastConnectedAt = now;
            if (live) stats.ConnectedFrom = ip;
            stats.AvgSeconds = seconds;
            EverLoggedIn = true;
            EverReceived = received > 0;
            // Two events go to the top, upload first and login second. This insert does not apply
            // the cap of 40.
            events.Insert(0, new FtpEvent(now, ip, FtpEventKind.upload, FtpPlan.UploadDetail(lastFile, bytesEach, seconds)));
            events.Insert(1, new FtpEvent(now.AddMinutes(-received), ip, FtpEventKind.login, "ล็อกอินสำเร็จ"));
        }
    }

}
