/*
 * Builds the settings page from the state in H.Rt. The page has a font-size picker, a studio
 * status and quota summary, login and report actions, autostart and keep-awake rows, a gallery URL
 * editor and a Lightroom plugin status block. Key() joins the same runtime values the page shows
 * into one string. A change in any of them gives a different key. Click handlers change runtime
 * state through H.Rt and then call H.Repaint or set H.Scale. The URL field and its message line
 * are kept as fields so the save handler can read and update them after Build returns.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ObveTec.Core;
using ObveTec.Core.Models;
using ObveTec.Core.Preflight;
using ObveTec.Core.Runtime;

namespace ObveTec.App.Views;

/// <summary>หน้า ตั้งค่า — ขนาดอักษร, สถานะสตูดิโอ/เว็บ, report, ปลั๊กอิน.</summary>
public sealed class SettingsView : PageView
{
    /// <summary>
    /// Assigned on each Build call, so the save handler always reads the text box of the page most
    /// recently built.
    /// </summary>
    private TextBox url = null!;
    private TextBlock urlMsg = null!;

    /// <summary>
    /// Joins studio name, status, subscription state, usage, active jobs, key state, plugin version
    /// and setup kind, autostart, scale, report time and web URL with "|". Null parts become empty
    /// text, so a missing studio still yields a stable string. Text typed into the URL box is not
    /// part of the key; only the saved WebUrl is.
    /// </summary>
    protected override string Key()
    {
        AppRuntime rt = H.Rt;
        StudioInfo? st = rt.Studio;
        return st?.Name + "|" + st?.Status + "|" + st?.Sub?.State + "|" + st?.UsageBytes + "|" + st?.JobsActive + "|" + rt.BadKey + "|" + rt.PluginVersion() + "|" + rt.PluginSetup?.Kind + "|" + ObveTec.Core.WinSys.Autostart.IsEnabled() + "|" + H.Scale + "|" + rt.ReportSentAt + "|" + rt.Settings.WebUrl;
    }

    protected override Control? Build()
    {
        AppRuntime rt = H.Rt;
        StudioInfo? st = rt.Studio;
        StackPanel page = Ui.VStack(14, Header("ตั้งค่า"));

        // ขนาดอักษร
        Grid sizes = new() { ColumnDefinitions = new ColumnDefinitions("*,*,*,*"), ColumnSpacing = 10 };
        (double sc, string label)[] opts =
        [
            (0.9, "เล็ก 90%"), (1.0, "ปกติ 100%"), (1.15, "ใหญ่ 115%"), (1.3, "ใหญ่มาก 130%"),
        ];
        // One card per preset, placed in columns 0–3. Each card's preview text is drawn at 15 ×
        // its scale, e.g. 13.5 for 90%.
        for (int i = 0; i < opts.Length; i++)
        {
            (double sc, string label) = opts[i];
            // Compares with a 0.01 tolerance rather than ==, so a stored scale such as 1.1500001
            // still marks the 115% card.
            bool on = Math.Abs(H.Scale - sc) < 0.01;
            Border card = new()
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 12),
                Background = on ? Ui.Res("AccentTint") : Ui.Res("Fill"),
                BorderBrush = on ? Ui.Res("Accent") : Ui.Res("Line"),
                BorderThickness = new Thickness(on ? 2 : 1),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            StackPanel inner = Ui.VStack(2,
                Ui.Text("กขค Aa", size: 15 * sc, weight: FontWeight.SemiBold, fg: on ? Ui.Res("Accent") : null),
                Ui.Text(label, "tiny"));
            foreach (Control ch in inner.Children) ch.HorizontalAlignment = HorizontalAlignment.Center;
            card.Child = inner;
            // sc is a fresh local on each pass, so every card's handler sets its own preset rather
            // than the last one.
            card.PointerPressed += (_, _) => { H.Scale = sc; };
            Grid.SetColumn(card, i);
            sizes.Children.Add(card);
        }
        page.Children.Add(Ui.Section("ขนาดตัวอักษร",
            Ui.VStack(8,
                Ui.Text("ขนาดตัวอักษรทั้งโปรแกรม · ตอนนี้: " + (int)Math.Round(H.Scale * 100) + "%", "muted"),
                sizes,
                Ui.Text("หรือกดปุ่ม A− / A+ มุมขวาบนของแต่ละหน้า", "tiny")
            )));

        // สตูดิโอ
        StackPanel studio = Ui.VStack(10);
        if (st != null)
        {
            // Expired wins over status: an expired studio is "bad" even if active. Active is "ok",
            // closing is "warn", and any other status is "bad".
            string tone = st.Expired ? "bad" : st.Status == StudioStatus.active ? "ok" : st.Status == StudioStatus.closing ? "warn" : "bad";
            Grid head = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            head.Children.Add(Ui.HStack(8, Ui.Mark(tone, 20), Ui.Text("สตูดิโอ: " + st.Name + " · " + (tone == "ok" ? "พร้อมส่งรูป" : AppRuntime.StatusThai(st)), "h2")));
            Border pill = Ui.Pill(AppRuntime.StatusThai(st), tone);
            Grid.SetColumn(pill, 1);
            head.Children.Add(pill);
            const double gap = 18;
            // The quota fact converts bytes to GB by dividing by 1024³ with no decimals, e.g.
            // 53,687,091,200 bytes shows "50 GB".
            StackPanel facts = Ui.HStack(gap,
                Fact("ติดต่อ", st.Contact.Length > 0 ? st.Contact : "-"),
                Fact("แพ็กเกจ", st.Sub?.Line ?? (st.BillingExempt ? "ไม่คิดเงิน" : "-")),
                Fact("เก็บรูป", st.Limits.RetentionDays + " วัน"),
                Fact("โควตา", st.Unlimited ? "ไม่จำกัด" : (st.Limits.MaxBytes / (1024.0 * 1024 * 1024)).ToString("F0") + " GB · " + st.Limits.MaxJobs + " งาน"));
            long used = st.UsageBytes;
            long max = st.Limits.MaxBytes;
            // Fraction of the byte limit in use, capped at 1. It is 0 when the limit is zero or
            // negative or the plan is unlimited, which avoids dividing by zero.
            double pct = max > 0 && !st.Unlimited ? Math.Min(1, (double)used / max) : 0;
            Grid meter = new() { Height = 6, Margin = new Thickness(0, 2) };
            meter.Children.Add(new Border { Background = Ui.Res("Fill2"), CornerRadius = new CornerRadius(3) });
            // Bar width is 600 × fraction with a 4 px floor, so an empty quota still shows a
            // sliver. Example: 25 GB used of 50 GB gives 300 px.
            meter.Children.Add(new Border { Background = Ui.Res("Accent"), CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Width = Math.Max(4, 600 * pct) });
            Border summary = new();
            summary.Child = Ui.VStack(8,
                head,
                facts,
                Ui.HStack(14,
                    Ui.Text("ใช้พื้นที่ " + Ui.Gb(used) + (!st.Unlimited ? " / " + (max / (1024.0 * 1024 * 1024)).ToString("F0") + " GB" : ""), null, 13, FontWeight.SemiBold),
                    Ui.Text("งานที่เปิด " + st.JobsActive + (st.Limits.MaxJobs > 0 ? " / " + st.Limits.MaxJobs : ""), null, 13, FontWeight.SemiBold),
                    Ui.Text("ไฟล์ละไม่เกิน " + (st.Limits.MaxFileMB <= 0 ? 30 : st.Limits.MaxFileMB) + " MB", "muted")),
                meter,
                Ui.Text("เครื่องนี้: " + rt.Device.Name + (st.Device != null ? " · ใช้อยู่ " + (st.Device.Used?.ToString() ?? "?") + " จาก " + st.Device.Max + " เครื่อง" : "") + " · ชื่อและ LINE มาจากที่แอดมินตั้งให้ แก้ไม่ได้ที่นี่", "tiny"));
            summary.CornerRadius = new CornerRadius(12);
            summary.Padding = new Thickness(14);
            summary.BorderThickness = new Thickness(1);
            // The tone name is added as a style class and also picks the background tint, so the
            // card's border and fill follow the same state.
            summary.Classes.Add(tone);
            summary.Background = Ui.Tint(tone);
            studio.Children.Add(summary);
            if (st.Sub?.ContactUri != null)
            {
                // Copied to a local so the click handler captures the URI present when the page
                // was built.
                Uri u = st.Sub.ContactUri!;
                studio.Children.Add(Ui.HStack(8, Ui.Btn("ทักแอดมินเพื่อต่ออายุ", () => H.OpenUrl(u.ToString()), "sm", Ui.Icon("external", 13))));
            }
        }
        else studio.Children.Add(Ui.Text(rt.BadKey ? "รหัสใช้ไม่ได้แล้ว — ขอรหัสใหม่จากแอดมิน แล้วกด ใส่รหัสใหม่" : rt.HasKey ? "กำลังติดต่อเว็บ…" : "ยังไม่ได้ใส่รหัสเชิญ", "muted"));
        // Used both for logging out and for entering a first key: it always calls Logout and then
        // goes to the "setup" page.
        studio.Children.Add(Ui.HStack(8, Ui.Btn(rt.HasKey ? "ออกจากระบบ / เปลี่ยนรหัส" : "ใส่รหัสเชิญ", () => { rt.Logout(); H.Go("setup"); }, null, Ui.Icon("logout", 15))));
        studio.Children.Add(Ui.Sep());
        studio.Children.Add(Ui.HStack(8,
            Ui.Btn((rt.ReportSentAt == null ? "ส่งรายงานให้แอดมิน" : "ส่งรายงานให้แอดมินแล้ว " + Ui.Hm(rt.ReportSentAt.Value)), async () =>
            {
                // Sends the report and shows either a success toast or the error's Thai text. It
                // then repaints so the label can show the send time from ReportSentAt.
                ObveTec.Core.Api.ApiResult<string> r = await rt.SendReport();
                H.Toast(r.Ok ? "ส่งรายงานให้แอดมินแล้ว" : "ส่งไม่ได้: " + r.Error.Thai);
                H.Repaint();
            }, null, Ui.Icon("send", 14)),
            Ui.Btn("ก๊อปรายงาน", async () => { await H.Copy(rt.BuildReport()); H.Toast("ก๊อปรายงานแล้ว"); }, "sm", Ui.Icon("copy", 13))));
        studio.Children.Add(Ui.Text("ส่งบันทึกล่าสุดของเครื่องนี้ให้แอดมินช่วยดูเมื่อส่งรูปไม่ได้ · ไม่มีรูปหรือรหัสผ่านในรายงาน · มีชื่อโฟลเดอร์งานและชื่อเครื่อง", "tiny"));
        page.Children.Add(Ui.Section("สตูดิโอ", studio));

        // autostart + กันหลับ
        ToggleSwitch auto = new() { IsChecked = ObveTec.Core.WinSys.Autostart.IsEnabled(), IsEnabled = ObveTec.Core.WinSys.Autostart.Supported, OnContent = "", OffContent = "" };
        // Applies the new toggle state to the system, logs whether it worked, and shows a toast
        // only on failure. The switch is disabled where autostart is unsupported.
        auto.IsCheckedChanged += (_, _) =>
        {
            bool r = ObveTec.Core.WinSys.Autostart.Set(auto.IsChecked == true);
            rt.AppendLog(r ? (auto.IsChecked == true ? "เปิด: เปิดโปรแกรมเองเมื่อเปิดเครื่อง" : "ปิด: เปิดโปรแกรมเองเมื่อเปิดเครื่อง") : "⚠ ตั้งค่าเปิดเองไม่ได้");
            if (!r) H.Toast("ตั้งค่าไม่ได้ — ลองเปิดโปรแกรมใหม่");
        };
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Children.Add(Ui.VStack(2, Ui.Text("เปิดโปรแกรมเองเมื่อเปิดเครื่อง", "h3"), Ui.Text(
            "เครื่องรีสตาร์ทเอง (เช่น Windows Update) โปรแกรมกลับมาส่งรูปต่อโดยไม่ต้องเปิดเอง · เปิดแบบย่ออยู่ที่ถาดระบบ"
            + (ObveTec.Core.WinSys.Autostart.Supported ? "" : " · (ตั้งได้เฉพาะบน Windows)"), "muted")));
        Grid.SetColumn(auto, 1);
        row.Children.Add(auto);
        // Shows "active" text only when KeepAwake.Active is true; otherwise it shows the
        // not-Windows text.
        StackPanel keepRow = Ui.VStack(2,
            Ui.Text("กันเครื่องหลับระหว่างเปิดโปรแกรม", "h3"),
            Ui.Text(ObveTec.Core.WinSys.KeepAwake.Active
                ? "เปิดอยู่ · ตราบใดที่โปรแกรมเปิด Windows จะไม่หลับเอง (ปิดฝาโน้ตบุ๊กยังหลับอยู่ — ตั้ง Choose what closing the lid does = Do nothing)"
                : "ยังไม่ทำงาน (ไม่ใช่ Windows)", "muted"));
        page.Children.Add(Ui.Section("เปิดเครื่อง", Ui.VStack(12, row, Ui.Sep(), keepRow)));

        // เว็บ
        url = new TextBox { Text = rt.Settings.WebUrl, MinWidth = 320 };
        urlMsg = Ui.Text("", "tiny");
        Button save = Ui.Btn("บันทึก", () =>
        {
            string u = (url.Text ?? "").Trim();
            if (u.StartsWith("https://") || u.StartsWith("http://"))
            {
                rt.SetWebUrl(u);
                urlMsg.Text = "บันทึกแล้ว · โปรแกรมจะติดต่อเว็บใหม่";
                H.Repaint();
            }
            else urlMsg.Text = "ต้องขึ้นต้นด้วย https://";
        }, "sm");
        // Every row uses a 130 px label column so the values line up.
        StackPanel sysRows = Ui.VStack(2,
            Ui.KV("เว็บแกลเลอรี", Ui.HStack(8, url, save, Ui.Btn("เปิดในเบราว์เซอร์", () => H.OpenUrl(rt.Settings.Origin), "sm", Ui.Icon("external", 13))), 130),
            Ui.KV("", urlMsg, 130),
            Ui.KV("สถานะเว็บ", Ui.HStack(6,
                Ui.Dot(rt.MeError == null && st != null ? "ok" : rt.HasKey ? "warn" : "none", 8),
                Ui.Text(rt.MeError != null ? "ติดต่อไม่ได้ — " + rt.MeError.Thai : st == null ? "ยังไม่ได้เชื่อม" : "ติดต่อได้ · ตรวจล่าสุด " + (rt.MeAt.HasValue ? Ui.Hm(rt.MeAt.Value) : "-"))), 130),
            Ui.KV("ที่เก็บข้อมูลโปรแกรม", Ui.HStack(8, Ui.Text(rt.Paths.AppData, "mono", 12), Ui.Btn("เปิด", () => H.OpenPath(rt.Paths.AppData), "link sm")), 130));
        page.Children.Add(Ui.Section("เว็บ", sysRows));

        // ปลั๊กอิน
        string? bv = rt.PluginVersion();
        PluginLog plog = rt.PluginLogInfo();
        string? bp = rt.BundledPlugin;
        // Reads the bundled plugin's version only when a bundled path exists.
        string? av = bp != null ? ObveTec.Core.PluginInstaller.VersionOf(bp) : null;
        (string tone, string label) status = plog.Last == null ? ("none", "ไม่พบ log ปลั๊กอิน (ยังไม่เคยกด ▶ เริ่ม)")
            : H.Now - plog.Last.Value <= TimeSpan.FromSeconds(45) && plog.Watching != false ? ("ok", "กำลังเฝ้า · ล่าสุด " + Ui.Ago(plog.Last.Value, H.Now))
            : plog.Watching == false ? ("warn", "หยุดเฝ้าแล้ว · ล่าสุด " + Ui.Ago(plog.Last.Value, H.Now))
            : ("warn", "เงียบ · ล่าสุด " + Ui.Ago(plog.Last.Value, H.Now));
        StackPanel plug = Ui.VStack(2,
            Ui.KV("สถานะ", Ui.HStack(6, Ui.Dot(status.tone, 8), Ui.Text(status.label)), 150),
            Ui.KV("เวอร์ชันที่ติดตั้ง", bv ?? "ยังไม่ได้ติดตั้ง", 150),
            Ui.KV("เวอร์ชันที่แนบมา", av ?? "ไม่มี (ไฟล์ .exe ถูกย้ายออกจากโฟลเดอร์ plugin)", 150),
            Ui.KV("ปลั๊กอินส่ง JPEG ไปที่", plog.Out ?? "— (ยังไม่เคยกด ▶ เริ่ม ในปลั๊กอิน)", 150),
            Ui.KV("ที่อยู่ปลั๊กอิน", Ui.HStack(8,
                new Border { Background = Ui.Res("Fill"), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6), Child = Ui.Text(rt.Paths.LrModules, "mono", 12) },
                Ui.Btn("ก๊อป", () => { H.Copy(rt.Paths.LrModules); H.Toast("ก๊อปแล้ว"); }, "sm", Ui.Icon("copy", 13)),
                Ui.Btn("เปิด", () => H.OpenPath(rt.Paths.LrModules), "sm", Ui.Icon("folder", 13))), 150),
            Ui.KV("", Ui.HStack(8, Ui.Btn("ติดตั้งปลั๊กอินใหม่", () =>
            {
                // Installs even over an existing copy (force: true). The same result text goes to
                // the log and the toast before repainting.
                ObveTec.Core.PluginInstallResult r = rt.InstallPlugin(force: true);
                rt.AppendLog(r.Thai);
                H.Toast(r.Thai);
                H.Repaint();
            }, null, Ui.Icon("download", 14)), Ui.Text("ติดตั้งแล้วปิด-เปิด Lightroom 1 ครั้ง", "tiny")), 150));
        page.Children.Add(Ui.Section("ปลั๊กอิน Lightroom", plug));

        // Footer with the app version, the OS text and the device name.
        page.Children.Add(Ui.Text("OBVETEC SCAN รุ่น Windows " + MainWindow.Version + " (ทดสอบ) · " + WinSys.OsText() + " · เครื่อง " + rt.Device.Name, "tiny"));
        return page;
    }

    /// <summary>
    /// One fact in the studio summary: a muted label followed by a 13 pt semibold value.
    /// </summary>
    private static Control Fact(string k, string v)
    {
        return Ui.HStack(4, Ui.Text(k, "muted"), Ui.Text(v, null, 13, FontWeight.SemiBold));
    }
}
