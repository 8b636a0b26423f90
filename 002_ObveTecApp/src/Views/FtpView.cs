/*
 * Builds the FTP receive page as an Avalonia control tree, reading all live values from the
 * runtime object `H.Rt` and its `Ftp` server. `Key()` joins every value the page shows, plus the
 * view's own fields, into one string, so any change in them gives a different key. `Build()` then
 * stacks the cards from top to bottom, and stops after the steps, route and help cards while
 * receiving is off. The private fields hold page-only state that outlives each rebuild, such as
 * password visibility, the camera being renamed and the last self-test result. Button handlers
 * change that state and call `H.Repaint`. The two reused text boxes are pulled out of their old
 * parent before being placed again, so text being typed survives a rebuild.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ObveTec.Core;
using ObveTec.Core.Ftp;
using static ObveTec.Core.WinSys;
using System.IO;

namespace ObveTec.App.Views;

/// <summary>หน้าโหมด FTP — รับรูปจากกล้อง Wi‑Fi ตรง ๆ (กล้อง → เครื่องนี้)</summary>
public sealed class FtpView : PageView
{
    /// <summary>
    /// Flipped by the reveal button in ValuesCard. While false, the password tile shows one bullet
    /// per character instead of the text.
    /// </summary>
    private bool showPass;
    /// <summary>
    /// Created on the first direct-route build and then kept, so an unsaved job name survives
    /// rebuilds. Its Text is read from settings only at creation.
    /// </summary>
    private TextBox? jobBox;
    /// <summary>
    /// Its Tag holds the IP of the camera it was created for. CamerasCard replaces it when a
    /// different camera enters rename mode.
    /// </summary>
    private TextBox? nameBox;
    /// <summary>
    /// IP of the one camera row currently in rename mode. Null means every row shows its name and
    /// status pill.
    /// </summary>
    private string? editIp;
    /// <summary>
    /// Text returned by the last SelfTest. It is null before any test and while a test runs. A
    /// leading success word decides the ok or bad mark in TestCard.
    /// </summary>
    private string? testResult;
    /// <summary>
    /// True from the start of SelfTest until it returns. It disables the test button and swaps its
    /// caption.
    /// </summary>
    private bool testing;

    /// <summary>
    /// Besides server state, the key carries showPass, testResult, testing, editIp and H.Scale, so
    /// purely local toggles also change it. For events, only the count and the first event's ticks
    /// are included, not the whole list.
    /// </summary>
    protected override string Key()
    {
        var rt = H.Rt;
        var f = rt.Ftp; var st = f.Stats; var evs = f.Events;
        return $"{rt.Settings.FtpEnabled}|{f.PortState}|{string.Join(",", f.ListeningPorts)}|{f.CheckListening}|{f.LastError}|{st.ReceivedToday}|{st.Pending}|{st.Drops}|{st.ConnectedFrom}|{st.LiveSessions}|{st.LastConnectedAt}|{evs.Count}|{evs.FirstOrDefault()?.Time.Ticks}|{f.Cameras.Count}|{rt.FirewallState}|{rt.FirewallChecking}|{rt.FtpRoute}|{rt.Settings.FtpPass}|{showPass}|{testResult}|{testing}|{editIp}|{string.Join(",", FtpServer.LanIps())}|{f.Recent.Count}|{H.Scale}|{rt.Settings.FtpCameraNames.Count}|{f.LastTestAt}|{f.LastCheckAt}|{rt.Settings.FtpEverLoggedIn}|{rt.Settings.FtpEverReceived}|{rt.Settings.FtpEverDelivered}|{rt.Settings.FtpJob}";
    }

    protected override Control Build()
    {
        var rt = H.Rt;
        var ftp = rt.Ftp;
        var st = ftp.Stats;
        var on = rt.Settings.FtpEnabled;
        var now = H.Now;
        var ips = FtpServer.LanIps();
        // Only the first LAN address is used as the main one. It is null when there is none, which
        // ValuesCard and PhoneCard show as not connected to Wi‑Fi.
        var ip = ips.FirstOrDefault(); // แสดงแค่ชุดเดียว (อีก IP ที่เหลือดูในบัตรข้อมูล)

        var root = Ui.VStack(14);
        var sw = new ToggleSwitch { IsChecked = on, OnContent = "รับรูปจากกล้อง", OffContent = "รับรูปจากกล้อง" };
        // The comparison skips the call when the switch already matches the stored setting. This
        // covers the switch being created with IsChecked = on, so SetFtpEnabled only runs on a
        // real change.
        sw.IsCheckedChanged += (_, _) => { if ((sw.IsChecked == true) != rt.Settings.FtpEnabled) rt.SetFtpEnabled(sw.IsChecked == true); };
        root.Children.Add(Header("โหมด FTP", "กล้อง Wi‑Fi ส่งรูปเข้าเครื่องนี้ตรง ๆ ไม่ต้องต่อสาย · ปิดหน้าต่างโปรแกรมก็ยังรับอยู่", sw));

        root.Children.Add(StatusCard(on, ftp, st, now));

        // ไฟร์วอลล์ — แสดงเฉพาะตอนเปิดรับ
        if (on && Firewall.Supported)
            root.Children.Add(FirewallCard());

        // While off, the values, phone, test, cameras, recent and events cards are never built.
        // Only setup progress, the route choice and help remain.
        if (!on)
        {
            root.Children.Add(StepsCard());
            root.Children.Add(RouteCard());
            root.Children.Add(HelpRow());
            return root;
        }

        root.Children.Add(StepsCard());
        root.Children.Add(ValuesCard(ip, ips));

        // มือถือ + ทดสอบ คู่กัน
        var two = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 14 };
        two.Children.Add(PhoneCard(ip));
        // TestCard goes in the second star column. PhoneCard stays in the default column 0, so the
        // two split the width evenly.
        var t = TestCard(); Grid.SetColumn(t, 1); two.Children.Add(t);
        root.Children.Add(two);

        root.Children.Add(RouteCard());

        var cams = ftp.Cameras;
        // Cards for an empty camera list are left out.
        if (cams.Count > 0) root.Children.Add(CamerasCard(cams, now));

        var recent = ftp.Recent;
        // RecentCard reads recent[0] without a check, so it must only be called when the list has
        // at least one item, as here.
        if (recent.Count > 0) root.Children.Add(RecentCard(recent, now));
        root.Children.Add(EventsCard(ftp.Events, now));
        root.Children.Add(HelpRow());
        return root;
    }

    /// <summary>
    /// Changes the alignment of the given block and returns the same instance. This lets it sit
    /// inline inside object initializers.
    /// </summary>
    private static TextBlock Centered(TextBlock t)
    {
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    /// <summary>
    /// The guide button builds its link from Settings.Origin plus a fixed path and anchor. The
    /// second button opens the app data folder.
    /// </summary>
    private Control HelpRow() => Ui.HStack(8,
        Ui.Btn("คู่มือ: กล้อง Wi‑Fi บน Windows", () => H.OpenUrl(H.Rt.Settings.Origin + "/guide?os=win#win-ftp"), null, Ui.Icon("book", 14)),
        Ui.Btn("เปิดไฟล์บันทึก FTP", () => H.OpenPath(H.Rt.Paths.AppData), "sm", Ui.Icon("folder", 13)));

    // ── สถานะใหญ่ (ไฟบอกในพริบตา) ────────────────────────────────────────
    private Control StatusCard(bool on, FtpServer f, FtpStats st, DateTime now)
    {
        // Picks exactly one level, title and hint by fixed priority: off, then not listening, then
        // a recent failed login, then live sessions, then an earlier connection, then ready. The
        // level drives the icon bubble, the card's style class and its tint.
        var rt = H.Rt;
        string level; string title; string hint; Control? act = null;

        // ล็อกอินไม่ผ่านครั้งล่าสุด (ภายใน 15 นาที และหลังล็อกอินผ่านครั้งล่าสุด)
        var events = f.Events;
        // FirstOrDefault takes the first match of each kind in Events. The code treats that match
        // as the latest login success or failure.
        var loginOk = events.FirstOrDefault(e => e.Kind == FtpEventKind.login);
        var loginFail = events.FirstOrDefault(e => e.Kind == FtpEventKind.loginFailed);
        // A failure counts only if it is newer than the last success and under 15 minutes old.
        // Example: a failure 10 minutes ago after an older success is shown. Once a success comes
        // after it, or once it is 16 minutes old, it is not.
        var recentFail = loginFail is not null && (loginOk is null || loginFail.Time > loginOk.Time)
            && (now - loginFail.Time).TotalMinutes < 15 ? loginFail : null;

        if (!on)
        {
            level = "none"; title = "ตู้รับรูปจากกล้องปิดอยู่";
            hint = "เปิดแล้ว ถ่ายปุ๊บ กล้องส่งรูปเข้าเครื่องนี้ผ่าน Wi‑Fi เอง ไม่ต้องต่อสาย · ใช้ร่วมกับกล้องต่อสายได้ รูปรวมแกลเลอรีเดียว";
            act = Ui.Btn("เปิดรับรูปจากกล้อง", () => rt.SetFtpEnabled(true), "accent", Ui.Icon("camera", 15, Brushes.White, 1.8));
        }
        else if (!f.Listening)
        {
            level = "warn"; title = f.PortState == FtpPortState.busy
                ? "เปิดพอร์ตรับรูปไม่ได้ — มีโปรแกรมอื่นใช้อยู่"
                : "กำลังเปิดพอร์ตรับรูป…";
            // Only PortState busy is reported as a conflict. Any other state while not listening
            // is shown as still opening.
            hint = f.PortState == FtpPortState.busy ? "ปิดโปรแกรม FTP ตัวอื่นที่เปิดค้างไว้ · โปรแกรมลองเปิดใหม่ให้เอง ไม่ต้องกดอะไร" : "รอสักครู่";
        }
        else if (recentFail is not null)
        {
            level = "warn"; title = "กล้องมาถึงแล้ว · ล็อกอินไม่ผ่าน";
            // The hint joins the failure detail with the time of the failed attempt, so the user
            // can match it to their last try on the camera.
            hint = recentFail.Detail + " · เช็คช่อง User ID = syvenia และรหัสผ่านในกล้องให้ตรงกับด้านล่าง (" + Ui.Hm(recentFail.Time) + ")";
        }
        else if (st.LiveSessions > 0)
        {
            level = "ok"; title = $"กล้องต่ออยู่ {st.LiveSessions} ตัว · รับวันนี้ {st.ReceivedToday} รูป";
            // The average is appended only when AvgSeconds has a value, formatted to one decimal.
            // For example, 2.34 seconds shows as 2.3.
            hint = st.LastReceived is { } last
                ? $"รูปล่าสุด {st.LastFile} · {Ui.Hms(last)} ({Ui.Ago(last, now)})" + (st.AvgSeconds is { } sec ? $" · เฉลี่ย {sec:F1} วิ/รูป" : "")
                : "ยังไม่มีรูปเข้ามา · ถ่าย 1 รูปเพื่อทดสอบ";
        }
        else if (st.LastConnectedAt is { } conn)
        {
            level = "info"; title = "พร้อมรับ · กล้องต่อล่าสุด " + Ui.Hm(conn) + " ตอนนี้ยังไม่ได้ต่อ";
            // No live session but a past connection: the hint varies only by whether anything
            // arrived today.
            hint = st.ReceivedToday > 0
                ? $"รับวันนี้ {st.ReceivedToday} รูป · กล้องอาจพักหน้าจอ — กดชัตเตอร์ครึ่งหนึ่งให้กล้องตื่น"
                : "กล้องอาจพักหน้าจอ — กดชัตเตอร์ครึ่งหนึ่งให้กล้องตื่น · เช็คว่า อัปโหลดอัตโนมัติ (Auto upload) ในกล้องยังเปิดอยู่";
        }
        else
        {
            level = "info"; title = "พร้อมรับแล้ว · รอกล้องต่อเข้ามา";
            // Lists every listening port joined by slashes, matching the port tile in ValuesCard.
            hint = "พอร์ต " + string.Join(" / ", f.ListeningPorts) + " เปิดอยู่ · กรอก 4 ค่าด้านล่างในกล้อง แล้วถ่าย 1 รูป";
        }

        var inner = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 14 };
        inner.Children.Add(Ui.IconBubble("camera", level == "none" ? "none" : level, 44));
        var col = Ui.VStack(3, Ui.Text(title, null, 19, FontWeight.Bold), Ui.Text(hint, "muted"));
        col.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(col, 1);
        inner.Children.Add(col);
        // Only the off state creates an action button, so only that state gets a third column.
        if (act is not null) { act.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(act, 2); inner.Children.Add(act); }

        var stack = Ui.VStack(10, inner);
        // ข้อผิดพลาดล่าสุด ติดไว้ในบัตรนี้เลย
        if (on && f.LastError.Length > 0 && f.Listening)
        {
            var warn = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10 };
            warn.Children.Add(Ui.Mark("bad", 18));
            var msg = Ui.Text(f.LastError, null, 13, null, Ui.Res("Red"));
            Grid.SetColumn(msg, 1); warn.Children.Add(msg);
            var clear = Ui.Btn("ปิดเตือน", f.ClearError, "sm");
            Grid.SetColumn(clear, 2); warn.Children.Add(clear);
            stack.Children.Add(warn);
        }

        var card = new Border { Child = stack, CornerRadius = new CornerRadius(14), Padding = new Thickness(16, 14), BorderThickness = new Thickness(1) };
        // The off state uses the plain card class. The other levels reuse their level name as the
        // class.
        card.Classes.Add(level == "none" ? "card" : level);
        card.Background = Ui.Tint(level);
        return card;
    }

    // ── ไฟร์วอลล์ Windows: ตัวแจ้งพร้อมปุ่มทำให้ ─────────────────────────
    private Control FirewallCard()
    {
        // Called only when receiving is on and Firewall.Supported is true. The ok state returns a
        // single status line instead of a full card.
        var rt = H.Rt;
        var fw = rt.FirewallState;
        if (fw == Firewall.State.ok)
            return Ui.HStack(8, Ui.Dot("ok", 8), Ui.Text("ไฟร์วอลล์ Windows เปิดช่องให้โปรแกรมแล้ว (กล้องต่อเข้าพอร์ต FTP ได้)", "tiny"));

        // blocked and needsAllow are warnings. Any other state that is not ok is shown as info.
        var level = fw == Firewall.State.blocked || fw == Firewall.State.needsAllow ? "warn" : "info";
        // A check in progress overrides only the title. Level and hint still follow the last known
        // state.
        var title = rt.FirewallChecking ? "กำลังตรวจไฟร์วอลล์…"
            : fw == Firewall.State.blocked ? "ไฟร์วอลล์บล็อกโปรแกรมนี้อยู่"
            : fw == Firewall.State.needsAllow ? "ไฟร์วอลล์ยังไม่เปิดช่องให้กล้อง"
            : "ตรวจไฟร์วอลล์ไม่ได้";
        var hint = fw == Firewall.State.blocked
            ? "เคยกด Cancel ตอน Windows ถาม — กด เปิดช่องไฟร์วอลล์ โปรแกรมจะลบกฎบล็อกแล้วเพิ่มกฎอนุญาตให้ (Windows ถามสิทธิ์แอดมิน 1 ครั้ง)"
            : fw == Firewall.State.needsAllow
            ? "กล้องจะหาเครื่องนี้ไม่เจอ — กด เปิดช่องไฟร์วอลล์ (Windows ถามสิทธิ์แอดมิน 1 ครั้ง · ทำครั้งเดียว)"
            : "ถ้ากล้องต่อไม่ถึง ให้กด เปิดช่องไฟร์วอลล์";

        // The handler awaits AllowFirewall, shows a toast for success or failure, then repaints so
        // the updated state appears.
        var open = Ui.Btn("เปิดช่องไฟร์วอลล์", async () =>
        {
            var ok = await rt.AllowFirewall();
            H.Toast(ok ? "เปิดช่องไฟร์วอลล์แล้ว" : "ยังไม่สำเร็จ — ต้องกด Yes ตอน Windows ถามสิทธิ์");
            H.Repaint();
        }, level == "warn" ? "accent" : null, Ui.Icon("shield", 14, level == "warn" ? Brushes.White : null, 1.8));
        open.IsEnabled = !rt.FirewallChecking; // รอผลตรวจก่อน ไม่กดซ้ำ
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        row.Children.Add(Ui.Mark(level, 22));
        var col = Ui.VStack(2, Ui.Text(title, "h3"), Ui.Text(hint, "muted"));
        Grid.SetColumn(col, 1); row.Children.Add(col);
        // The recheck button is not disabled while a check runs. Only the allow button is.
        var actions = Ui.HStack(6, open, Ui.Btn("ตรวจอีกครั้ง", () => rt.RequestFirewallCheck(), "sm", Ui.Icon("refresh", 12, null, 1.8)));
        actions.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(actions, 2);
        row.Children.Add(actions);
        var card = new Border { Child = row, CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 12), BorderThickness = new Thickness(1) };
        card.Classes.Add(level);
        card.Background = Ui.Tint(level);
        return card;
    }

    // ── ตั้งครั้งแรก (4 ขั้น) ─────────────────────────────────────────────
    private Control StepsCard()
    {
        // Each tick combines a stored setting flag with the live server flag. A step stays ticked
        // after a restart and also ticks at once during the current session.
        var rt = H.Rt;
        var ftp = rt.Ftp;
        var route = rt.FtpRoute;
        var on = rt.Settings.FtpEnabled;
        var loggedIn = rt.Settings.FtpEverLoggedIn || ftp.EverLoggedIn;
        // A photo received today also counts as the test shot, even if the stored flag is still
        // false.
        var got = rt.Settings.FtpEverReceived || ftp.EverReceived || ftp.Stats.ReceivedToday > 0;
        var done = rt.FtpEverDelivered(route) || rt.FtpDeliveredNow(); // ความจำยาว หรือเป็นปัจจุบัน

        var steps = new List<(string t, string d, bool ok)>
        {
            ("เปิดรับรูปในเครื่องนี้", "สวิตช์มุมขวาบน · Windows ถามเรื่องไฟร์วอลล์ → อนุญาต", on),
            ("ต่อกล้องเข้า Wi‑Fi + กรอก 4 ค่า", "เมนูเครือข่าย (Network) ในกล้อง · โปรแกรมติ๊กให้เองเมื่อกล้องล็อกอินได้", loggedIn),
        };
        // The route decides the order of the last two steps. The local-import route puts delivery
        // before the test shot, while direct puts the test shot before the gallery step. There are
        // always four steps, matching the four grid columns.
        if (route == FtpRoute.lightroom)
        {
            steps.Add(("ตั้ง Lightroom Auto Import + ปลั๊กอิน Syvenia", "File → Auto Import · Watched Folder = FTP_IN · Move to = Tether_IN · ปลั๊กอินเฝ้า Tether_IN", done));
            steps.Add(("ถ่ายทดสอบ 1 รูป", "โปรแกรมติ๊กให้เองเมื่อรูปแรกเข้ามาถึงเครื่องนี้", got));
        }
        else
        {
            steps.Add(("ถ่ายทดสอบ 1 รูป", "โปรแกรมติ๊กให้เองเมื่อรูปแรกเข้ามาถึงเครื่องนี้", got));
            steps.Add(("รูปขึ้นคลาวด์", "โปรแกรมติ๊กให้เองเมื่อรูปจากกล้องขึ้นแกลเลอรีแล้ว", done));
        }
        // Example: receiving on and camera logged in, nothing received → 2 done, shown as "2/4"
        // with the info pill.
        var doneN = steps.Count(s => s.ok);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*"), ColumnSpacing = 12 };
        for (var i = 0; i < steps.Count; i++)
        {
            var (title, detail, ok) = steps[i];
            var inner = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8 };
            Control mark = ok
                ? Ui.Mark("ok", 20)
                : new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(10), Background = Ui.Res("Fill2"), Child = Centered(Ui.Text((i + 1).ToString(), null, 11, FontWeight.Bold, Ui.Res("Fg2"))) };
            mark.VerticalAlignment = VerticalAlignment.Top;
            inner.Children.Add(mark);
            var t = Ui.Text(title, "h3"); Grid.SetColumn(t, 1); inner.Children.Add(t);
            var cell = new Border
            {
                Child = Ui.VStack(4, inner, Ui.Text(detail, "tiny")),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 10),
                Background = ok ? Ui.Res("GreenTint") : Ui.Res("Fill"),
            };
            // Each step cell goes into the column matching its index.
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }
        // The pill turns ok and the subtitle changes only when every step is ticked.
        return Ui.Section("ตั้งครั้งแรก", grid, Ui.Pill($"{doneN}/{steps.Count}", doneN == steps.Count ? "ok" : "info"),
            doneN == steps.Count ? "ครบแล้ว · ทุกงานต่อไปแค่เปิดสวิตช์" : "ทำครั้งเดียว · โปรแกรมติ๊กให้เอง");
    }

    // ── ค่าที่ต้องกรอก 4 ค่า (ใหญ่ + ก๊อป) ─────────────────────────────────
    private Control ValuesCard(string? ip, List<string> ips)
    {
        var rt = H.Rt;
        var ftp = rt.Ftp;
        var ports = ftp.ListeningPorts;
        // "D5" pads the port to five digits, so 21 shows as "00021". The copy button in tile 2
        // copies the unpadded text "21".
        var mainPort = ports.Count > 0 ? ports[0].ToString("D5") : "—";
        var extra = ports.Skip(1).Select(p => p.ToString("D5")).ToList();
        var user = ftp.Username;
        var pass = ftp.Password;
        // Masking keeps the length, so the bullet count tells the user how many characters to
        // enter.
        var shown = showPass ? pass : new string('•', pass.Length);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*"), ColumnSpacing = 12 };
        // The hint has three cases. With no IP it asks to join Wi‑Fi. With several IPs it lists
        // the others. With one IP it keeps everything through the last dot and appends x, so
        // a.b.c.d becomes a.b.c.x.
        grid.Children.Add(Tile(1, "ที่อยู่", "Address", ip ?? "ยังไม่ต่อ Wi‑Fi",
            ip == null ? "ต่อเครื่องนี้เข้า Wi‑Fi วงเดียวกับกล้อง"
             : ips.Count > 1 ? "อีกวง: " + string.Join(", ", ips.Skip(1)) : "กล้องต้องอยู่วง " + ip[..(ip.LastIndexOf('.') + 1)] + "x",
            ip));
        // With no ports the tile shows a dash and has no copy button. With extra ports, the hint
        // lists them as alternatives.
        var t2 = Tile(2, "พอร์ต", "Port", mainPort,
            ports.Count == 0 ? "ยังเปิดพอร์ตไม่ได้ — รอโปรแกรมเปิดให้ก่อน" : extra.Count == 0 ? "ช่อง Port ในกล้องต้องเป็นเลขนี้" : "หรือ " + string.Join(" หรือ ", extra) + " ก็ได้",
            ports.Count > 0 ? ports[0].ToString() : null);
        Grid.SetColumn(t2, 1); grid.Children.Add(t2);
        var t3 = Tile(3, "ผู้ใช้", "User ID", user, "เลือก “ป้อนชื่อผู้ใช้ (Enter user ID)” ไม่ใช่ Anonymous", user);
        Grid.SetColumn(t3, 2); grid.Children.Add(t3);
        // Reveal only flips the local field and repaints. It is passed to tile 4 as its extra
        // action.
        var reveal = Ui.Btn(showPass ? "ซ่อน" : "ดู", () => { showPass = !showPass; H.Repaint(); }, "sm", Ui.Icon("eye", 12, null, 1.8));
        var t4 = Tile(4, "รหัส", "Password", shown,
            $"{pass.Length} ตัว · {(showPass ? "กด ซ่อน เมื่อกรอกเสร็จ" : "กด ดู เพื่อเห็นรหัส")}", pass, reveal);
        Grid.SetColumn(t4, 3); grid.Children.Add(t4);

        var others = Ui.VStack(4,
            Ui.Text("อีก 3 อย่างที่ต้องเปิดในกล้อง", "h3"),
            Ui.HStack(8, Ui.Mark("ok", 15), Ui.Text("โหมด PASV (PASV mode) — เปิด · ตั้งค่าเครือข่าย → โปรไฟล์ → แก้ไข (Edit) → FTP", "muted")),
            Ui.HStack(8, Ui.Mark("ok", 15), Ui.Text("Keep connection — เปิด (ON) · ตัวเลือก (Options) · กล้องไม่ตัดเองตอนว่าง", "muted")),
            Ui.HStack(8, Ui.Mark("ok", 15), Ui.Text("อัปโหลดอัตโนมัติ (Auto upload) — เปิด · Upload RAW + JPEG as → JPEG only · ขนาด JPEG S/M ส่งไวขึ้น", "muted")),
            Ui.HStack(8, Ui.Mark("info", 15), Ui.Text("เปลี่ยน Wi‑Fi แล้วที่อยู่เครื่องนี้อาจเปลี่ยน — เทียบช่องที่อยู่ในกล้องกับหน้านี้ทุกงาน", "muted")));

        // After RegenerateFtpPassword the stored FtpPass changes, and FtpPass is part of Key. The
        // toast reminds the user to enter the new password in the camera.
        var regen = Ui.Btn("ตั้งรหัสใหม่", () => { rt.RegenerateFtpPassword(); H.Toast("ตั้งรหัสใหม่แล้ว — กรอกรหัสใหม่ในกล้องด้วย"); }, "sm", Ui.Icon("key", 12, null, 1.8));
        return Ui.Section("กรอก 4 ค่านี้ในกล้อง",
            Ui.VStack(14, grid, Ui.Sep(), others),
            regen,
            "ในกล้อง: เมนูเครือข่าย (Network) → เชื่อมต่อกับเซิร์ฟเวอร์ FTP");
    }

    /// <summary>
    /// Builds one numbered value tile. A null copy hides the copy button, and extra, when given, is
    /// added after it.
    /// </summary>
    private Control Tile(int n, string label, string en, string value, string hint, string? copy, Control? extra = null)
    {
        var head = Ui.HStack(8,
            new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Background = Ui.Res("Accent"),
                Child = Centered(Ui.Text(n.ToString(), null, 12, FontWeight.Bold, Brushes.White)) },
            Ui.Text(label, "h3"), Ui.Text(en, "tiny"));
        var val = Ui.Text(value, "mono", 20, FontWeight.Bold);
        // NoWrap keeps long values such as the IP on one line.
        val.TextWrapping = TextWrapping.NoWrap;
        var actions = Ui.HStack(6);
        // The copied string is captured when the tile is built, not read again at click time.
        if (copy != null) actions.Children.Add(Ui.Btn("ก๊อป", () => { H.Copy(copy); H.Toast("ก๊อป" + label + "แล้ว"); }, "sm", Ui.Icon("copy", 12, null, 1.8)));
        if (extra != null) actions.Children.Add(extra);
        return new Border
        {
            Child = Ui.VStack(6, head, val, Ui.Text(hint, "tiny"), actions),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 12),
            Background = Ui.Res("Fill"),
        };
    }

    // ── มือถือ (สแกน QR ของเครื่องนี้ พร้อมบอกว่าเช็คทำไม) ─────────────────
    private Control PhoneCard(string? ip)
    {
        var ftp = H.Rt.Ftp;
        // Uses the actual check port when it is positive, otherwise 2122. A null IP gives no URL.
        var port = ftp.CheckPortActual > 0 ? ftp.CheckPortActual : 2122;
        var url = ip != null ? $"http://{ip}:{port}" : null;

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 14 };
        var qrBox = new Border
        {
            Width = 118, Height = 118, CornerRadius = new CornerRadius(10),
            Background = Brushes.White, BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(1),
            ClipToBounds = true, Padding = new Thickness(6),
        };
        // The QR code is shown only when there is a URL and Ui.Qr returns a bitmap. Otherwise a
        // placeholder icon fills the box.
        if (url != null && Ui.Qr(url) is { } bmp) qrBox.Child = new Avalonia.Controls.Image { Source = bmp, Stretch = Stretch.Uniform };
        else qrBox.Child = Ui.Icon("qr", 40, Ui.Res("Fg3"), 1.8);
        row.Children.Add(qrBox);

        var info = Ui.VStack(4,
            Ui.Text("ต่อมือถือเข้า Wi‑Fi วงเดียวกับกล้อง แล้วสแกน", "muted"),
            Ui.Text("ขึ้น ✅ = กล้องในวงเดียวกันหาเครื่องนี้เจอเหมือนกัน · ไม่ขึ้น = ไฟร์วอลล์กั้น หรือคนละวง Wi‑Fi", "tiny"),
            Ui.Text(ftp.LastCheckAt is { } a ? "มือถือเช็คล่าสุด " + Ui.Hm(a) + " จาก " + ftp.LastCheckFrom : "ยังไม่มีมือถือเช็ค", "tiny"));
        if (url != null) info.Children.Add(Ui.Text(url, "mono", 12));
        info.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(info, 1);
        row.Children.Add(info);
        return Ui.Section("เช็คด้วยมือถือ", row);
    }

    // ── ทดสอบ ────────────────────────────────────────────────────────────
    private Control TestCard()
    {
        var ftp = H.Rt.Ftp;
        // Before awaiting, the handler sets testing and clears the old result, so the repaint
        // shows the busy caption and a disabled button. After the await it stores the result and
        // repaints again.
        var btn = Ui.Btn(testing ? "กำลังทดสอบ…" : "ส่งรูปทดสอบ", async () =>
        {
            testing = true; testResult = null; H.Repaint();
            var r = await ftp.SelfTest();
            testing = false; testResult = r; H.Repaint();
        }, "accent", Ui.Icon("send", 14, Brushes.White, 1.8));
        // The button is also disabled while the server is not listening, since the test sends to
        // this machine's own server.
        btn.IsEnabled = !testing && ftp.Listening;

        var stack = Ui.VStack(8,
            Ui.Text("โปรแกรมยิงไฟล์ทดสอบเข้าตู้รับไฟล์ของตัวเอง ไม่ต้องใช้กล้อง · ผ่าน = เครื่องนี้รับและเขียนลงโฟลเดอร์ปลายทางได้", "muted"),
            btn);
        // A fresh result wins over the stored LastTestAt line. The older line shows only when this
        // view has no result of its own.
        if (testResult is { } r1)
            stack.Children.Add(Ui.HStack(8,
                Ui.Mark(r1.StartsWith("สำเร็จ") ? "ok" : "bad", 16),
                Ui.Text(r1, null, 13,  null, r1.StartsWith("สำเร็จ") ? Ui.Res("Fg2") : Ui.Res("Red"))));
        else if (ftp.LastTestAt is { } at)
            stack.Children.Add(Ui.Text("ทดสอบล่าสุดผ่าน " + Ui.Hm(at), "tiny"));
        stack.Children.Add(Ui.Text(
            "ยังต่อไม่ติด? กล้องกับเครื่องนี้ต้องอยู่ Wi‑Fi วงเดียวกัน — ใช้ hotspot/เราเตอร์ของตัวเอง อย่าใช้ Wi‑Fi แขกของสถานที่", "tiny"));
        return Ui.Section("ยังต่อไม่ติด?", stack);
    }

    // ── รูปที่รับมาไปไหน ──────────────────────────────────────────────────
    private Control RouteCard()
    {
        // Both radio buttons share one group. Each handler calls SetFtpRoute only when its button
        // becomes checked and the route differs, so setting IsChecked during a rebuild changes
        // nothing.
        var rt = H.Rt;
        var ftp = rt.Ftp;
        var route = rt.FtpRoute;

        var optLight = new RadioButton { Content = Ui.Text("ผ่าน Lightroom — มีพรีเซ็ต คัดรูปได้ (Auto Import จาก FTP_IN)"), IsChecked = route == FtpRoute.lightroom, GroupName = "ftpRoute" };
        var optDirect = new RadioButton { Content = Ui.Text("ส่งขึ้นคลาวด์เลย — ไม่ต้องเปิด Lightroom ไม่มีพรีเซ็ต (โปรแกรมย่อรูปเอง)"), IsChecked = route == FtpRoute.direct, GroupName = "ftpRoute" };
        optLight.IsCheckedChanged += (_, _) => { if (optLight.IsChecked == true && rt.FtpRoute != FtpRoute.lightroom) rt.SetFtpRoute(FtpRoute.lightroom); };
        optDirect.IsCheckedChanged += (_, _) => { if (optDirect.IsChecked == true && rt.FtpRoute != FtpRoute.direct) rt.SetFtpRoute(FtpRoute.direct); };

        var stack = Ui.VStack(10, optLight, optDirect, Ui.Sep());

        // The local-import route shows the inbox folder, the count of files still waiting in it,
        // and setup lines. The direct route shows the job name editor and the output folder.
        if (route == FtpRoute.lightroom)
        {
            stack.Children.Add(Ui.KV("โฟลเดอร์รับไฟล์",
                Ui.HStack(8,
                    new Border { Background = Ui.Res("Fill"), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6), Child = Ui.Text(rt.FtpInboxDir, "mono", 12) },
                    Ui.Btn("เปิด", () => H.OpenPath(rt.FtpInboxDir), "sm", Ui.Icon("folder", 12, null, 1.8)),
                    Ui.Btn("ก๊อป", () => { H.Copy(rt.FtpInboxDir); H.Toast("ก๊อปที่อยู่โฟลเดอร์แล้ว"); }, "sm", Ui.Icon("copy", 12, null, 1.8))), 140));
            // Pending above zero turns the dot to warn and asks whether the importing program is
            // running.
            stack.Children.Add(Ui.KV("รอ Lightroom หยิบ",
                Ui.HStack(8, Ui.Dot(ftp.Stats.Pending > 0 ? "warn" : "ok", 8),
                    Ui.Text(ftp.Stats.Pending > 0 ? $"{ftp.Stats.Pending} ไฟล์ค้างใน FTP_IN — Lightroom เปิดอยู่ไหม? Auto Import ติ๊ก Enable ไหม?" : "ไม่มีไฟล์ค้าง")), 140));
            stack.Children.Add(Ui.KV("ตั้งใน Lightroom", Lines(new[]
            {
                "File → Auto Import → Auto Import Settings… (เช็คว่า FTP_IN ว่างก่อน)",
                "Watched Folder = Pictures\\FTP_IN · Move to = Pictures\\Tether_IN · Subfolder Name = ชื่องาน · File Naming = Filename",
                "Develop Settings = พรีเซ็ต (ในปลั๊กอินช่อง พรีเซ็ตสี = ไม่ใส่) · ติ๊ก Enable Auto Import → OK",
                "ปลั๊กอิน Syvenia ① = Tether_IN ทั้งโฟลเดอร์ (เหมือนแบบต่อสาย · ไม่ใช่ FTP_IN)",
            }, "muted"), 140));
        }
        else
        {
            // Created once with the saved job name. Later rebuilds keep whatever the user has
            // typed until Save.
            jobBox ??= new TextBox { Text = rt.Settings.FtpJob, Watermark = "ชื่องาน เช่น งานแต่งแก้ว & ต้น", MinWidth = 300 };
            // A control can belong to only one parent panel, so the kept box is removed from the
            // panel of the previous build before being added again.
            if (jobBox.Parent is Panel old) old.Children.Remove(jobBox);
            // A null Text is saved as an empty string. The toast reads ftp.JobFolder after
            // SetFtpJob, so it shows the folder that results.
            var save = Ui.Btn("บันทึก", () => { rt.SetFtpJob(jobBox.Text ?? ""); H.Toast("รูปจากกล้องจะลง Syvenia_OUT\\" + ftp.JobFolder); }, "sm");
            stack.Children.Add(Ui.KV("ชื่องาน", Ui.HStack(8, jobBox, save), 140));
            stack.Children.Add(Ui.KV("รูปลงที่", Ui.HStack(8,
                Ui.Text($"Syvenia_OUT\\{ftp.JobFolder}  → แกลเลอรีชื่อ “{ftp.JobFolder}”", "mono", 12),
                Ui.Btn("เปิดโฟลเดอร์", () => H.OpenPath(Path.Combine(rt.Roots[0], ftp.JobFolder)), "sm", Ui.Icon("folder", 12, null, 1.8))), 140));
            stack.Children.Add(Ui.KV("", Ui.Text("เว้นว่าง = ใช้ชื่อ FTP · รูปเต็ม 2048 px / รูปย่อ 480 px โปรแกรมย่อให้ · RAW เก็บไว้ใน _raw ไม่ขึ้นเว็บ · ชื่องานที่เคยลบบนเว็บ ใช้ไม่ได้จนกว่าจะลบโฟลเดอร์เก่าในเครื่อง", "tiny"), 140));
            // In the direct route, pending counts images still being resized.
            if (ftp.Stats.Pending > 0)
                stack.Children.Add(Ui.KV("กำลังย่อรูป", Ui.Text($"{ftp.Stats.Pending} รูป", "muted"), 140));
        }
        return Ui.Section("รูปที่รับมาไปไหน", stack, null, route == FtpRoute.lightroom ? "ผ่าน Lightroom" : "ส่งเลย");
    }

    // ── กล้อง (รายกล้อง) ─────────────────────────────────────────────────
    private Control CamerasCard(IReadOnlyList<FtpCameraStats> cams, DateTime now)
    {
        // Builds one row per camera with a separator before every row but the first. It uses the
        // letter from CameraLetter and the name from CameraName, both looked up by IP.
        var rt = H.Rt;
        var rows = Ui.VStack(0);
        for (var i = 0; i < cams.Count; i++)
        {
            if (i > 0) rows.Children.Add(new Border { Classes = { "sep" }, Margin = new Thickness(0, 8) });

            var c = cams[i];
            var letter = rt.Ftp.CameraLetter(c.Ip);
            var name = rt.CameraName(c.Ip);

            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
            row.Children.Add(new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
                Background = c.Live ? Ui.Res("Accent") : Ui.Res("Fill2"),
                Child = Centered(Ui.Text(letter, null, 15, FontWeight.Bold, c.Live ? Brushes.White : Ui.Res("Fg2"))),
            });

            var col = Ui.VStack(2);
            // Only the row whose IP equals editIp shows the rename box and Save/Cancel. The rest
            // show the name, status pill and rename link.
            if (editIp == c.Ip)
            {
                // A new box is made when none exists or when it belongs to another camera.
                // Otherwise the same box, with any typed text, is detached from its old panel and
                // reused.
                if (nameBox is null || nameBox.Tag as string != c.Ip)
                    nameBox = new TextBox { Text = rt.Settings.FtpCameraNames.GetValueOrDefault(c.Ip, ""), Watermark = "ชื่อเล่นกล้อง " + letter, MinWidth = 200, Tag = c.Ip };
                else if (nameBox.Parent is Panel p) p.Children.Remove(nameBox);
                // Copies are captured so the lambdas keep this camera's IP and box even if the
                // fields change later.
                var ipLocal = c.Ip; var nb = nameBox;
                col.Children.Add(Ui.HStack(8, nb,
                    Ui.Btn("บันทึก", () => { rt.SetCameraName(ipLocal, nb.Text ?? ""); editIp = null; H.Repaint(); }, "accent sm"),
                    Ui.Btn("ยกเลิก", () => { editIp = null; H.Repaint(); }, "sm")));
            }
            else
            {
                var ipLocal = c.Ip;
                // Idle minutes since LastSeen set the pill. Under 60 it shows whole minutes with a
                // floor of 1, so 0.4 shows 1 and 37.9 shows 37. At 60 or more it shows only
                // "quiet" with no number.
                var idle = (now - c.LastSeen).TotalMinutes;
                col.Children.Add(Ui.HStack(8,
                    Ui.Text(name, "h2"),
                    Ui.Pill(c.Live ? "ต่ออยู่" : idle < 60 ? "เงียบ " + Math.Max(1, (int)idle) + " นาที" : "เงียบ", c.Live ? "ok" : "none"),
                    Ui.Btn("ตั้งชื่อ", () => { editIp = ipLocal; H.Repaint(); }, "link sm")));
            }
            // The speed, average and drop parts are appended only when each value exists or is
            // above zero.
            col.Children.Add(Ui.Text($"{c.Ip} · รับวันนี้ {c.ReceivedToday} รูป ({Ui.Gb(c.BytesToday)})"
                + (c.AvgSeconds is { } s2 ? $" · เฉลี่ย {s2:F1} วิ/รูป" : "")
                + (c.Kbps is { } k ? $" · {k} KB/วิ" : "")
                + (c.Drops > 0 ? $" · หลุด {c.Drops} ครั้ง" : ""), "muted"));
            if (c.LastReceived is { } last) col.Children.Add(Ui.Text($"รูปล่าสุด {c.LastFile} · {Ui.Hms(last)} ({Ui.Ago(last, now)})", "tiny"));
            Grid.SetColumn(col, 1);
            row.Children.Add(col);

            // Weak signal needs a known rate, more than 1,048,576 bytes today and under 300 KB/s.
            // Example: 2 MB at 250 → weak. 500 KB at 100 skips that test and falls to the drop
            // count: under 3 is good, otherwise frequent drops.
            Control badge = c.Kbps is { } kb && c.BytesToday > 1_048_576 && kb < 300
                ? Ui.Pill("สัญญาณอ่อน", "warn")
                : c.Drops < 3 ? Ui.Pill("สัญญาณดี", "ok") : Ui.Pill("หลุดบ่อย", "warn");
            Grid.SetColumn(badge, 2);
            row.Children.Add(badge);

            rows.Children.Add(row);
        }
        // The header shows the camera count and how many are live now.
        return Ui.Section("กล้องวันนี้", rows, Ui.Text("ไม่จำกัดจำนวนกล้อง · ชื่อเล่นจำตาม IP ของกล้อง", "tiny"), cams.Count + " ตัว · ต่ออยู่ " + cams.Count(c => c.Live));
    }

    // ── รูปที่เพิ่งรับ ────────────────────────────────────────────────────
    private Control RecentCard(IReadOnlyList<(string path, DateTime at, string cam)> recent, DateTime now)
    {
        // Shows at most six recent photos as tiles with a time and camera-letter caption.
        var rt = H.Rt;
        var strip = Ui.HStack(8);
        foreach (var (path, at, cam) in recent.Take(6))
        {
            // A missing file or a null thumbnail gives a plain placeholder with a photo icon.
            Control thumb = File.Exists(path) && Ui.Thumb(path, 240) is { } b
                ? new Avalonia.Controls.Image { Source = b, Stretch = Stretch.UniformToFill }
                : new Grid { Background = Ui.Res("Fill"), Children = { Ui.Icon("photo", 24, Ui.Res("Fg3"), 1.4) } };
            var tile = new Border
            {
                Width = 132, Height = 100, CornerRadius = new CornerRadius(10),
                ClipToBounds = true, Background = Ui.Res("Fill"), Child = thumb,
            };
            // The tooltip adds the file name, seconds-precision time and camera name that the
            // caption leaves out.
            ToolTip.SetTip(tile, $"{Path.GetFileName(path)} · {Ui.Hms(at)} · {rt.CameraName(cam)}");
            var cap = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#99000000")), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 1), Child = Ui.Text(Ui.Hm(at) + " · " + rt.Ftp.CameraLetter(cam), null, 11, null, Brushes.White),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(6),
            };
            var holder = new Grid();
            // The thumbnail was first set as the tile's child. Clearing it frees the thumbnail to
            // join the holder grid, since a control may have only one parent.
            tile.Child = null; // ย้าย thumb เข้า holder
            holder.Children.Add(thumb);
            holder.Children.Add(cap);
            // The holder stacks the caption over the thumbnail in one cell, pinned to the
            // bottom-right corner.
            tile.Child = holder;
            strip.Children.Add(tile);
        }
        // The first item is read as the latest photo. Build guarantees the list is not empty.
        var firstPath = recent[0].path;
        return Ui.Section("รูปที่เพิ่งรับจากกล้อง", strip,
            Ui.Text("ล่าสุด " + Path.GetFileName(firstPath) + " · " + Ui.Ago(recent[0].at, now), "tiny"),
            rt.FtpRoute == FtpRoute.lightroom ? "รอ Lightroom หยิบไปแต่ง" : "ย่อแล้ว รอส่งขึ้นเว็บ");
    }

    // ── เหตุการณ์ล่าสุด ───────────────────────────────────────────────────
    private Control EventsCard(IReadOnlyList<FtpEvent> events, DateTime now)
    {
        // Lists at most 12 events, but the footer counts all of them. An empty list shows a
        // waiting message instead.
        var rt = H.Rt;
        var rows = Ui.VStack(6);
        if (events.Count == 0) rows.Children.Add(Ui.Text("ยังไม่มีเหตุการณ์ · กล้องต่อเข้ามาเมื่อไร จะขึ้นที่นี่", "muted"));
        foreach (var e in events.Take(12))
        {
            // Maps each kind to a level and label. Any kind not listed falls to warn with a
            // generic error label.
            var (level, label) = e.Kind switch
            {
                FtpEventKind.connect => ("info", "ต่อเข้ามา"),
                FtpEventKind.login => ("ok", "ล็อกอิน"),
                FtpEventKind.loginFailed => ("warn", "ล็อกอินไม่ผ่าน"),
                FtpEventKind.upload => ("ok", "รับรูป"),
                FtpEventKind.suspect => ("warn", "ไฟล์น่าสงสัย"),
                FtpEventKind.failed => ("warn", "เก็บไม่ได้"),
                FtpEventKind.disconnect => ("info", "ตัดการเชื่อมต่อ"),
                FtpEventKind.drop => ("warn", "หลุด"),
                FtpEventKind.phoneCheck => ("ok", "มือถือเช็ค"),
                _ => ("warn", "ผิดพลาด"),
            };
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"), ColumnSpacing = 10 };
            // Uploads get a camera icon, warn levels get a bang, and all others get an info icon.
            row.Children.Add(Ui.IconBubble(e.Kind == FtpEventKind.upload ? "camera" : level == "warn" ? "bang" : "i", level, 24));
            var t = Ui.Text(Ui.Hms(e.Time), "mono", 12); t.Foreground = Ui.Res("Fg3"); Grid.SetColumn(t, 1); row.Children.Add(t);
            var who = e.Kind == FtpEventKind.phoneCheck ? "มือถือ " + e.Ip : rt.CameraName(e.Ip); // มือถือไม่ใช่กล้อง — ไม่ติดชื่อเล่น
            // Each row shows who, the mapped label, and the event's own detail text.
            var msg = Ui.Text($"{who} · {label} — {e.Detail}", null, 13); Grid.SetColumn(msg, 2); row.Children.Add(msg);
            rows.Children.Add(row);
        }
        // The footer shows the full event count, even though at most 12 rows are shown.
        return Ui.Section("ความเคลื่อนไหวล่าสุด", rows, Ui.Text(events.Count + " รายการ", "tiny"));
    }
}
