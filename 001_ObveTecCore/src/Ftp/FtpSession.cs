/*
 * Runs one FTP control connection for camera uploads and keeps per-day upload statistics.
 * FtpSession reads command lines into a byte buffer and dispatches each one through Handle. It
 * reports the session's opening, login, failures and end to the owning FtpServer. Only STOR writes
 * anything: it fills a temp file and hands it to the server once the upload ends cleanly. Data
 * connections come from a one-shot passive listener or from an active target set by PORT or EPRT,
 * and both must match the control peer's address. FtpProbe drives the same exchange from the
 * client side, and the ledger rolls to the current day inside each of its updating methods.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace ObveTec.Core.Ftp;

/// <summary>
/// Holds the state of one control connection. Run reads lines and awaits Handle for each in turn,
/// so command handling, including a whole STOR transfer, never overlaps within a session.
/// </summary>
internal sealed class FtpSession
{
    private readonly FtpServer server;
    private readonly FtpConfig cfg;
    private readonly TcpClient client;
    /// <summary>
    /// Set in Run once the stream is taken. Send does nothing while it is null or after the session
    /// is closed.
    /// </summary>
    private NetworkStream? ns;
    private readonly int port;
    private readonly Func<DateTime> clock;
    private readonly string remoteIp;
    private readonly bool isLocal;
    private readonly IPAddress localAddr;
    /// <summary>
    /// Stays false until a PASS matches. Until then only a few commands get past the first switch
    /// in Handle.
    /// </summary>
    private bool authed;
    private string user = "", cwd = "/";
    /// <summary>
    /// At most one passive listener exists at a time. Passive, PORT, EPRT, ABOR, OpenData and End
    /// all stop it through DropPassive.
    /// </summary>
    private TcpListener? pasv;
    /// <summary>
    /// Set by PORT or EPRT and cleared only by Passive. A later transfer reuses the same target
    /// until PASV or EPSV replaces it.
    /// </summary>
    private IPEndPoint? activeTarget;
    private bool closed;
    /// <summary>
    /// Counts logged commands, so only the first 30 commands of a non-loopback session reach the
    /// server's file log.
    /// </summary>
    private int cmdCount;
    /// <summary>
    /// Each distinct unknown command is recorded as an error once per session, not once per use.
    /// </summary>
    private readonly HashSet<string> unknownSeen = [];
    /// <summary>
    /// Together with xferBytes and curName, this is read by End to tell the server whether the
    /// session ended during an upload, how far it got and which file it was.
    /// </summary>
    private bool midTransfer;
    private long xferBytes;
    private string curName = "";

    public FtpSession(FtpServer s, FtpConfig c, TcpClient cl, int p, Func<DateTime> clock)
    {
        server = s; cfg = c; client = cl; port = p; this.clock = clock;
        // The remote address is normalised once. IsPeer compares data-connection addresses against
        // this string, so an IPv4-mapped IPv6 peer still matches its plain IPv4 form.
        remoteIp = IpOf(cl.Client.RemoteEndPoint);
        isLocal = FtpPlan.IsLoopback(remoteIp);
        if (cl.Client.LocalEndPoint is IPEndPoint l)
            localAddr = l.Address.IsIPv4MappedToIPv6 ? l.Address.MapToIPv4() : l.Address;
        else localAddr = IPAddress.Loopback;
    }

    public static string IpOf(EndPoint? ep)
    {
        // A missing or non-IP endpoint gives "?". IsPeer can never match that for a real address.
        if (ep is not IPEndPoint ip) return "?";
        return (ip.Address.IsIPv4MappedToIPv6 ? ip.Address.MapToIPv4() : ip.Address).ToString();
    }

    public async Task Run()
    {
        string why = "FIN";
        try
        {
            try
            {
                // Keepalive lets a silently vanished camera surface as a read error, not an
                // endless wait. The Windows-only tuning (60 s idle, 15 s between probes, 8 probes)
                // is best effort, and any failure is ignored.
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                if (OperatingSystem.IsWindows())
                {
                    client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 60);
                    client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 15);
                    client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 8);
                }
            }
            catch { }
            ns = client.GetStream();
            server.SessionOpened(remoteIp, isLocal);
            await Send("220 OBVETEC SCAN FTP");
            // A command line must fit in 4096 bytes. Bytes after the first LF stay in the buffer
            // for the next pass, so several pipelined commands in one read are handled in order.
            byte[] buf = new byte[4096];
            int have = 0;
            while (!closed)
            {
                int nl = Array.IndexOf(buf, (byte)10, 0, have);
                if (nl < 0)
                {
                    // When the buffer is full and still has no LF, its whole contents are dropped
                    // after the 500 reply, and reading starts over from empty.
                    if (have >= buf.Length) { await Send("500 Line too long"); have = 0; continue; }
                    int n;
                    try { n = await ns.ReadAsync(buf.AsMemory(have)); }
                    catch (IOException ex) { why = Why(ex); return; }
                    catch { why = "closed"; return; }
                    // A zero-byte read means the peer closed its side. Leaving the loop keeps why
                    // as "FIN".
                    if (n <= 0) break;
                    have += n; continue;
                }
                string line = Encoding.UTF8.GetString(buf, 0, nl).TrimEnd('\r', '\n');
                // Shifts the unread tail to the front. For example, with have = 10 and the LF at
                // index 4, five bytes move from index 5, and have becomes 5.
                Array.Copy(buf, nl + 1, buf, 0, have - nl - 1);
                have -= nl + 1;
                if (line.Length == 0) continue;
                // Handle returns false only for QUIT. That ends the loop, and finally still runs
                // End.
                if (!await Handle(line)) { why = "QUIT"; return; }
            }
        }
        catch (Exception ex) { why = Why(ex); }
        finally { End(why); }
    }

    /// <summary>
    /// Turns an exception into the short reason passed to SessionEnded. Common socket errors become
    /// names such as "ECONNRESET". Other socket errors keep their enum name, cancellation becomes
    /// "closed", and anything else gives its exception type name.
    /// </summary>
    private static string Why(Exception e) => (e is IOException { InnerException: SocketException se }
        ? se.SocketErrorCode switch { SocketError.TimedOut => "ETIMEDOUT", SocketError.ConnectionReset => "ECONNRESET",
            SocketError.ConnectionAborted => "ECONNABORTED", SocketError.NetworkDown => "ENETDOWN",
            SocketError.HostUnreachable => "EHOSTUNREACH", _ => se.SocketErrorCode.ToString() }
        : e is SocketException se2 ? se2.SocketErrorCode.ToString() : e is OperationCanceledException ? "closed" : e.GetType().Name);

    /// <summary>
    /// Marks the session as closed and shuts the socket. The pending read in Run then fails, and
    /// End reports the reason as "local" rather than a peer FIN.
    /// </summary>
    public void Close(string why = "local")
    {
        if (closed) return;
        closed = true;
        try { client.Close(); } catch { }
    }

    /// <summary>session จบ (ฝั่งเขา FIN หรือเราตัดเอง) → แจ้ง server ว่าจบอย่างไร และหลุดกลางไฟล์หรือไม่</summary>
    private void End(string why)
    {
        if (closed && why == "FIN") why = "local"; // เราตัดเอง (takeover/ค้าง) — ไม่นับความผิดกล้อง
        closed = true;
        DropPassive();
        try { client.Close(); } catch { }
        // The transfer size is reported in whole KB, so 1500 bytes reports as 1.
        server.SessionEnded(remoteIp, isLocal, authed, midTransfer, why, xferBytes / 1024, curName);
    }

    /// <summary>
    /// Write and flush errors are swallowed. A dead connection shows up instead as a failed read in
    /// Run.
    /// </summary>
    private async Task Send(string line)
    {
        if (ns == null || closed) return;
        try { await ns.WriteAsync(Encoding.UTF8.GetBytes(line + "\r\n")); await ns.FlushAsync(); }
        catch { }
    }

    // ---- คำสั่ง FTP ----

    private async Task<bool> Handle(string raw)
    {
        // The command is the text before the first space, upper-cased, and the argument is
        // everything after that space, left untrimmed. "stor a b.jpg" gives STOR with "a b.jpg".
        int sp = raw.IndexOf(' ');
        string cmd = (sp < 0 ? raw : raw[..sp]).ToUpperInvariant();
        string arg = sp < 0 ? "" : raw[(sp + 1)..];
        // Loopback sessions are not logged. Logged lines are cut to 200 characters.
        if (!isLocal && cmdCount < 30)
        {
            cmdCount++;
            bool hide = cmd == "PASS" || cmd == "USER" && arg == cfg.Pass(); // รหัสไม่ลง log
            server.FileLine(remoteIp, "cmd", hide ? cmd + " ****" : raw[..Math.Min(raw.Length, 200)]);
        }
        // Before login, USER only stores the name. PASS must match FtpPlan.Username, compared
        // without case, and cfg.Pass(), compared exactly. A failed PASS keeps the stored name, so
        // a client can retry PASS alone.
        if (!authed)
        {
            switch (cmd)
            {
                case "USER": user = arg.Trim(); await Send("331 Password required"); return true;
                case "PASS":
                    if (user.Equals(FtpPlan.Username, StringComparison.OrdinalIgnoreCase) && arg == cfg.Pass())
                    {
                        authed = true;
                        server.SessionAuthed(remoteIp, isLocal);
                        await Send("230 Logged in");
                    }
                    else
                    {
                        // ชื่อผู้ใช้ที่ตรงกับรหัสผ่านไม่ใส่ลงข้อความ
                        string extra = user.Length == 0 || user == cfg.Pass() ? "" : " (ชื่อผู้ใช้ที่กล้องส่งมา: " + (user.Length > 32 ? user[..32] : user) + ")";
                        server.Record(FtpEventKind.loginFailed, remoteIp, "รหัสผ่าน/ชื่อผู้ใช้ไม่ตรง" + extra, isLocal);
                        await Send("530 Login incorrect");
                    }
                    return true;
                case "QUIT": await Send("221 Bye"); return false;
                case "AUTH": case "PBSZ": case "PROT": await Send("502 TLS not supported"); return true;
                // These fall through to the second switch, so they get the same replies before and
                // after login.
                case "SYST": case "FEAT": case "NOOP": case "OPTS": break;
                default: await Send("530 Please login"); return true;
            }
        }
        switch (cmd)
        {
            case "USER": case "PASS": await Send("230 Already logged in"); break;
            case "AUTH": case "PBSZ": case "PROT": await Send("502 TLS not supported"); break;
            case "SYST": await Send("215 UNIX Type: L8"); break;
            // One multi-line reply. The continuation lines start with a space, and the closing
            // line repeats code 211.
            case "FEAT": await Send("211-Features\r\n UTF8\r\n SIZE\r\n EPSV\r\n PASV\r\n211 End"); break;
            case "OPTS": case "NOOP": case "MODE": case "STRU": await Send("200 OK"); break;
            case "TYPE": await Send("200 Type set"); break;
            case "PWD": case "XPWD": await Send("257 \"" + cwd + "\""); break;
            // Only the string is tracked, and no directory is checked. From cwd "/a", CWD b gives
            // "/a/b", and CWD /x gives "/x".
            case "CWD": case "XCWD": cwd = arg.StartsWith('/') ? arg : (cwd == "/" ? "/" + arg : cwd + "/" + arg); await Send("250 OK"); break;
            // CDUP always goes back to the root, not to the parent.
            case "CDUP": case "XCUP": cwd = "/"; await Send("250 OK"); break;
            // Claims success without creating anything.
            case "MKD": case "XMKD": await Send("257 \"" + arg + "\" created"); break;
            case "RMD": case "XRMD": case "DELE": case "RNFR": case "RNTO": await Send("550 Not permitted"); break;
            // Asks the server for a stored size by the raw argument, which lets a client check
            // whether a file already exists.
            case "SIZE": { long? sz = server.StoredSize(arg); await Send(sz.HasValue ? $"213 {sz.Value}" : "550 No such file"); break; }
            // Only a restart at offset 0 is accepted, so resumed uploads are refused.
            case "REST": await Send(arg.Trim() == "0" ? "350 Restarting at 0" : "502 REST not supported"); break;
            case "PASV": await Passive(false); break;
            case "EPSV": await Passive(true); break;
            case "PORT":
                // Each of the six parts must parse as 0 to 255, or it becomes -1. The port is
                // hp[4]*256 + hp[5], so "192,168,1,20,19,136" gives port 5000. Port 0 is rejected.
                int[] hp = arg.Split(',').Select(x => int.TryParse(x.Trim(), out int v) && v is >= 0 and <= 255 ? v : -1).ToArray();
                if (hp.Length != 6 || hp.Any(v => v < 0) || hp[4] * 256 + hp[5] == 0) { await Send("501 Bad PORT"); break; }
                IPAddress portIp = IPAddress.Parse($"{hp[0]}.{hp[1]}.{hp[2]}.{hp[3]}");
                if (!IsPeer(portIp)) { await Send("501 Bad PORT"); break; }
                // A valid PORT replaces any pending passive listener, so OpenData connects out.
                DropPassive();
                activeTarget = new IPEndPoint(portIp, hp[4] * 256 + hp[5]);
                await Send("200 PORT OK"); break;
            case "EPRT":
                char sep = arg.Length > 0 ? arg[0] : '|';
                string[] ep = arg.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                if (ep.Length != 3 || !int.TryParse(ep[2], out int epPort) || epPort is < 1 or > 65535
                    || !IPAddress.TryParse(ep[1], out IPAddress? epIp) || !IsPeer(epIp)) { await Send("501 Bad EPRT"); break; }
                DropPassive();
                activeTarget = new IPEndPoint(epIp, epPort);
                await Send("200 EPRT OK"); break;
            case "LIST": case "NLST": case "MLSD":
                // Clears the transfer fields so that a listing is not reported by End as part of
                // an earlier upload.
                curName = "";
                xferBytes = 0;
                TcpClient? data = await OpenData();
                if (data == null) { await Send("425 Can't open data connection"); break; }
                await Send("150 Here comes the listing");
                // The data connection is closed without writing any entries, so the client
                // receives an empty listing.
                try { data.Close(); } catch { }
                await Send("226 Done");
                break;
            case "STOR":
                await Stor(arg); break;
            case "QUIT": await Send("221 Bye"); return false;
            case "ABOR": DropPassive(); await Send("226 Abort successful"); break;
            default:
                // Only the first 16 characters are kept, which limits both the event text and the
                // unknownSeen set.
                string unknown = cmd.Length > 16 ? cmd[..16] : cmd;
                if (unknownSeen.Add(unknown)) server.Record(FtpEventKind.error, remoteIp, "คำสั่งที่ไม่รู้จัก: " + unknown, isLocal);
                await Send("502 Not implemented"); break;
        }
        return true;
    }

    /// <summary>
    /// Stop errors are ignored, and pasv is always nulled, so calling this twice is harmless.
    /// </summary>
    private void DropPassive() { try { pasv?.Stop(); } catch { } pasv = null; }

    /// <summary>ปลายทาง active mode และสายข้อมูล passive ต้องเป็นเครื่องเดียวกับที่ต่อสายควบคุมเข้ามา</summary>
    private bool IsPeer(IPAddress a) => (a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a).ToString() == remoteIp;

    private async Task Passive(bool extended)
    {
        DropPassive();
        activeTarget = null;
        // Listens on an ephemeral port on all interfaces with a backlog of 1. It also clears
        // activeTarget, so passive mode wins.
        try { pasv = new TcpListener(IPAddress.Any, 0); pasv.Start(1); }
        catch { pasv = null; await Send("425 Can't open passive port"); return; }
        int pp = ((IPEndPoint)pasv.LocalEndpoint).Port;
        if (extended) { await Send($"229 Entering Extended Passive Mode (|||{pp}|)"); return; }
        // PASV can only carry IPv4. The control connection's local address is used when it is
        // IPv4, and otherwise the loopback bytes are used.
        byte[] b = localAddr.AddressFamily == AddressFamily.InterNetwork ? localAddr.GetAddressBytes() : IPAddress.Loopback.GetAddressBytes();
        // The port is split into high and low bytes. Port 50000 is sent as 195,80, since 195*256 +
        // 80 = 50000.
        await Send($"227 Entering Passive Mode ({b[0]},{b[1]},{b[2]},{b[3]},{pp / 256},{pp % 256})");
    }

    private async Task<TcpClient?> OpenData()
    {
        if (pasv != null)
        {
            // Waits up to 30 s for the client. The listener is dropped after one accept, so each
            // transfer needs a fresh PASV or EPSV. A connection from another host is closed, and
            // the transfer gets 425.
            try { using var cts = new CancellationTokenSource(30000); TcpClient c = await pasv.AcceptTcpClientAsync(cts.Token); DropPassive(); if (IsPeer(((IPEndPoint)c.Client.RemoteEndPoint!).Address)) return c; c.Dispose(); return null; }
            catch { DropPassive(); return null; }
        }
        // The active connection to the PORT or EPRT target has a 10 s timeout. A failure is
        // counted with the server and recorded as an error event.
        if (activeTarget != null)
        {
            var c = new TcpClient(activeTarget.AddressFamily);
            try { using var cts = new CancellationTokenSource(10000); await c.ConnectAsync(activeTarget.Address, activeTarget.Port, cts.Token); return c; }
            catch { c.Dispose(); server.NoteActiveFailed(); server.Record(FtpEventKind.error, remoteIp, FtpServer.ActiveFailedText, isLocal); return null; }
        }
        // With no PASV, EPSV, PORT or EPRT since the last passive transfer, there is no data
        // connection, and callers reply 425.
        return null;
    }

    private async Task Stor(string arg)
    {
        // The stored name comes from FtpPlan.SafeName using the argument and the current clock
        // time. The temp file is opened with CreateNew, so an existing temp path fails and gets a
        // 550 reply before any data connection is opened.
        string name = FtpPlan.SafeName(arg, clock());
        string temp;
        FileStream fs;
        try { temp = server.TempPath(name); fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536); }
        catch { server.NoteDiskError(name); server.Record(FtpEventKind.failed, remoteIp, name + " สร้างไฟล์ในโฟลเดอร์ปลายทางไม่ได้", isLocal); await Send("550 Cannot write"); return; }
        TcpClient? data = await OpenData();
        // Without a data connection, the empty temp file is removed so that nothing half-made
        // remains.
        if (data == null) { fs.Dispose(); try { File.Delete(temp); } catch { } await Send("425 Can't open data connection"); return; }
        await Send("150 Ready to receive");
        DateTime t0 = clock();
        curName = name;
        xferBytes = 0;
        // The transfer fields are set only after the 150 reply, so End counts a session as
        // mid-file only once bytes may flow.
        midTransfer = true;
        bool ok = true;
        string why = "";
        try
        {
            using TcpClient dc = data;
            using FileStream _ = fs;
            NetworkStream ds = dc.GetStream();
            byte[] buf = new byte[65536];
            // A stall timer, not a total limit. Each successful read pushes the deadline
            // StallSeconds further, so a slow but steady upload is never cut off.
            using var stall = new CancellationTokenSource(TimeSpan.FromSeconds(cfg.StallSeconds));
            while (true)
            {
                int n;
                try { n = await ds.ReadAsync(buf, stall.Token); }
                catch (OperationCanceledException) { ok = false; why = "stall"; break; }
                catch (Exception ex) { ok = false; why = Why(ex); break; }
                // The client closing the data connection marks the end of the file. This is the
                // only way the loop ends with ok still true.
                if (n <= 0) break;
                stall.CancelAfter(TimeSpan.FromSeconds(cfg.StallSeconds));
                try { await fs.WriteAsync(buf.AsMemory(0, n)); }
                catch { ok = false; why = "disk"; break; }
                xferBytes += n;
            }
        }
        catch (Exception ex) { ok = false; why = Why(ex); }
        midTransfer = false;
        if (!ok)
        {
            // Any failure deletes the temp file. A write error is reported as a disk problem with
            // 451, and everything else counts as a truncated upload with 426 and a drop event.
            try { File.Delete(temp); } catch { }
            if (why == "disk") { server.NoteDiskError(name); await Send("451 Write failed"); }
            else { server.NoteTruncated(name); server.Record(FtpEventKind.drop, remoteIp, $"หลุดกลางไฟล์ {name} ({xferBytes / 1024} KB) — {why}", isLocal); await Send("426 Transfer aborted"); }
            return;
        }
        // A floor of 1 ms keeps later speed figures from dividing by zero on near-instant uploads.
        double secs = Math.Max(0.001, (clock() - t0).TotalSeconds);
        FtpServer.StoreResult stored = server.Store(temp, name, xferBytes, secs, remoteIp, isLocal);
        // Only the failed result changes the reply. Any other StoreResult is answered 226.
        await Send(stored == FtpServer.StoreResult.failed ? "451 Store failed" : "226 Transfer complete");
    }
}

/// <summary>ทดสอบส่งไฟล์ผ่าน FTP จริง (USER/PASS → PASV/EPSV → STOR)</summary>
public static class FtpProbe
{
    /// <summary>
    /// Connect, log in, binary type, passive setup, STOR, then QUIT. One token with timeoutMs
    /// bounds every step together, not each step on its own. Results come back as text, and no
    /// exception escapes.
    /// </summary>
    public static async Task<string> Store(string host, int port, string user, string pass, string name, byte[] data, int timeoutMs = 8000, bool pasvClassic = false)
    {
        using var to = new CancellationTokenSource(timeoutMs);
        using var c = new TcpClient();
        try
        {
            await c.ConnectAsync(host, port, to.Token);
            NetworkStream ns = c.GetStream();
            var rd = new StreamReader(ns, Encoding.UTF8, false, 1024, leaveOpen: true);
            // Skips continuation lines of a multi-line reply, those whose fourth character is '-'.
            // It checks the final line's code and throws IOException carrying the reply. A closed
            // stream also throws.
            async Task<string> Expect(string code)
            {
                string? l;
                do { l = await rd.ReadLineAsync(to.Token) ?? throw new IOException("closed"); }
                while (l.Length >= 4 && l[3] == '-');
                return l.StartsWith(code) ? l : throw new IOException("คำตอบ " + l);
            }
            async Task Send(string s) => await ns.WriteAsync(Encoding.UTF8.GetBytes(s + "\r\n"), to.Token);
            await Expect("220");
            await Send("USER " + user); await Expect("331");
            await Send("PASS " + pass);
            // A 530 reply becomes its own result. Any other unexpected reply falls through to the
            // general catch.
            try { await Expect("230"); } catch (IOException ex) when (ex.Message.Contains("530")) { return "ล้มเหลว: ชื่อผู้ใช้/รหัสไม่ตรง"; }
            await Send("TYPE I"); await Expect("200");
            int dport;
            if (pasvClassic)
            {
                await Send("PASV");
                string r = await Expect("227");
                // The address in the 227 reply is ignored, and the data connection goes to the
                // same host as the control connection, using only the two port bytes.
                Match m = Regex.Match(r, @"\((\d+),(\d+),(\d+),(\d+),(\d+),(\d+)\)");
                dport = int.Parse(m.Groups[5].Value) * 256 + int.Parse(m.Groups[6].Value);
            }
            else
            {
                await Send("EPSV");
                string r = await Expect("229");
                dport = int.Parse(Regex.Match(r, @"\|\|\|(\d+)\|").Groups[1].Value);
            }
            using var dc = new TcpClient();
            await dc.ConnectAsync(host, dport, to.Token);
            await Send("STOR " + name); await Expect("150");
            await dc.GetStream().WriteAsync(data, to.Token);
            await dc.GetStream().FlushAsync(to.Token);
            // Closing the data connection marks end of file for the server, which must happen
            // before the 226 reply can arrive.
            dc.Close();
            string fin = await Expect("226");
            await Send("QUIT");
            return "สำเร็จ · " + fin;
        }
        catch (OperationCanceledException) { return "ล้มเหลว: หมดเวลารอ (ต่อไม่ถึง / ไฟร์วอลล์กั้น)"; }
        catch (Exception ex) { return "ล้มเหลว: " + ex.Message; }
    }
}

/// <summary>หน้าปก FTP</summary>
public sealed class FtpStats
{
    public int ReceivedToday, Pending;
    public double? AvgSeconds;
    public int Drops;
    public DateTime? LastReceived;
    public string? ConnectedFrom;
    public DateTime? LastConnectedAt;
    public string LastFile = "";
    public int LiveSessions;
    /// <summary>
    /// A shallow copy. The value fields are copied, so readers can use the snapshot without the
    /// lock.
    /// </summary>
    public FtpStats Clone() => (FtpStats)MemberwiseClone(); // สแนปช็อตนอกล็อก
}

/// <summary>สถิติรายกล้องของวันนี้</summary>
public sealed class FtpCameraStats
{
    public string Ip = "";
    public int ReceivedToday;
    public long BytesToday;
    public int Drops;        // หลุดกลางไฟล์
    public string LastFile = "";
    public int LiveSessions;
    public DateTime FirstSeen, LastSeen;
    public DateTime? LastReceived, LastConnectedAt;
    /// <summary>เวลาเฉลี่ยต่อไฟล์ (วินาที)</summary>
    public double? AvgSeconds;
    /// <summary>ความเร็วเฉลี่ย (KB/s) — ใช้เฉพาะรูปโตถ้ามี</summary>
    public int? Kbps;
    public bool Live => LiveSessions > 0;

    /// <summary>
    /// The average per-file time covers at most the last 50 uploads, with the oldest dropped first.
    /// </summary>
    private readonly List<double> durations = []; // เวลาเฉลี่ย = mean ของ 50 ไฟล์ล่าสุด
    private readonly List<int> speedsAll = [], speedsBig = []; // KB/s ต่อไฟล์ (สองชุด)

    public void Received(long bytes, double seconds, string file, DateTime now)
    {
        ReceivedToday++;
        LastReceived = now;
        LastFile = file;
        BytesToday += bytes;
        durations.Add(seconds);
        if (durations.Count > 50) durations.RemoveAt(0);
        // Sizes are floored at 1 KB. A 3,000,000-byte file taking 2 s gives kb = 2929 and a speed
        // of 1464 KB/s.
        long kb = Math.Max(1, bytes / 1024);
        int speed = (int)(kb / Math.Max(seconds, 0.001));
        speedsAll.Add(speed);
        if (speedsAll.Count > 10) speedsAll.RemoveAt(0);
        // Files over 1024 KB also go into the large-file window. Both speed windows keep the last
        // 10 entries.
        if (kb > 1024) // รูปโตกว่า 1 MB
        {
            speedsBig.Add(speed);
            if (speedsBig.Count > 10) speedsBig.RemoveAt(0);
        }
        AvgSeconds = durations.Average();
        // Kbps uses the large-file window once it has any entry, so small files stop affecting the
        // figure from then on.
        List<int> basis = speedsBig.Count > 0 ? speedsBig : speedsAll;
        Kbps = basis.Count == 0 ? null : (int)basis.Average();
    }

    /// <summary>
    /// A shallow copy. The private history lists stay shared with the original, but the copied
    /// averages are plain values.
    /// </summary>
    public FtpCameraStats Clone() => (FtpCameraStats)MemberwiseClone(); // สแนปช็อตนอกล็อก
}

/// <summary>
/// ทะเบียนกล้อง — ล้างทุกเที่ยงคืน; กล้องที่ยังมีสายเปิดอยู่ถูกย้ายไปวันใหม่ด้วย
/// (สายที่ปิดไปแล้วไม่ถูกย้าย)
/// </summary>
public sealed class FtpCameraLedger
{
    private readonly Dictionary<string, FtpCameraStats> cams = [];
    private readonly List<string> order = []; // A,B,… ตามลำดับที่เห็นครั้งแรก (คงที่)
    public string Day { get; private set; } = "";

    /// <summary>
    /// Rows follow first-seen order, which also decides each camera's letter.
    /// </summary>
    public IReadOnlyList<FtpCameraStats> Rows => order.Where(cams.ContainsKey).Select(ip => cams[ip]).ToList();
    public string Letter(string ip) { int i = order.IndexOf(ip); return i >= 0 ? FtpPlan.Letter(i) : "?"; }

    /// <summary>ถึงเที่ยงคืนแล้วหรือยัง — เรียกก่อนทุกการแตะ</summary>
    public bool Roll(DateTime now)
    {
        // The first call only records the day and keeps everything. Later day changes keep just
        // the cameras that still have live sessions.
        string d = FtpPlan.DayKey(now);
        if (d == Day) return false;
        bool first = Day.Length == 0;
        Day = d;
        if (first) return false;
        var keep = new Dictionary<string, FtpCameraStats>();
        var keepOrder = new List<string>();
        // Kept cameras start fresh, with zero counts and new first and last seen times, and only
        // their live session count and last connect time carry over. Because only kept cameras are
        // re-added, letters are packed again. If only the second camera B is live at midnight, it
        // becomes A on the new day.
        foreach (string ip in order) // คงลำดับเดิม
            if (cams.TryGetValue(ip, out FtpCameraStats? c) && c.Live)
            { keep[ip] = new FtpCameraStats { Ip = ip, FirstSeen = now, LastSeen = now,
                LiveSessions = c.LiveSessions, LastConnectedAt = c.LastConnectedAt }; keepOrder.Add(ip); }
        cams.Clear();
        order.Clear();
        foreach (var kv in keep) cams[kv.Key] = kv.Value;
        order.AddRange(keepOrder);
        return true;
    }

    /// <summary>
    /// Every update goes through here, so the day is rolled first. An unseen address gets a new row
    /// at the end of the order.
    /// </summary>
    private FtpCameraStats Touch(string ip, DateTime now)
    {
        Roll(now);
        if (!cams.TryGetValue(ip, out FtpCameraStats? c))
        {
            c = new FtpCameraStats { Ip = ip, FirstSeen = now, LastSeen = now };
            cams[ip] = c;
            order.Add(ip); // ต่อท้าย — ตัวอักษรของกล้องเดิมไม่เปลี่ยน
        }
        // LastSeen only moves forward, even if an earlier time arrives.
        if (now > c.LastSeen) c.LastSeen = now;
        return c;
    }

    /// <summary>
    /// Each login adds one live session, and Logout takes it away, never going below zero.
    /// </summary>
    public void Login(string ip, DateTime now) { var c = Touch(ip, now); c.LiveSessions++; c.LastConnectedAt = now; }
    /// <summary>วันข้ามไปแล้ว → ไม่สร้างแถวใหม่ให้กล้องที่ไม่อยู่ในทะเบียนวันนี้</summary>
    public void Logout(string ip, DateTime now) { Roll(now); if (cams.ContainsKey(ip)) { var c = Touch(ip, now); c.LiveSessions = Math.Max(0, c.LiveSessions - 1); } }
    /// <summary>
    /// Drops and received files create the camera's row if it is missing.
    /// </summary>
    public void Drop(string ip, DateTime now) => Touch(ip, now).Drops++;
    public void Received(string ip, long bytes, double seconds, string file, DateTime now)
        => Touch(ip, now).Received(bytes, seconds, file, now);

    /// <summary>
    /// Neither total rolls the day, so they can still show yesterday's figures until the next
    /// update.
    /// </summary>
    public int LiveCount => cams.Values.Count(c => c.Live);
    public int TotalReceived => cams.Values.Sum(c => c.ReceivedToday);
}
