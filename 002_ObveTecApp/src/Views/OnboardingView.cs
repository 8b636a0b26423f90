/*
 * Builds the first-run setup page as three numbered steps (invite code, terms acceptance, plugin
 * and folders) and a start button, all drawn from the shared runtime state in H.Rt. The current
 * step comes from that state: without a usable key, or before the studio is loaded, it is step 1;
 * when the studio still has terms blocked or needs PDPA acceptance it is step 2; otherwise it is
 * step 3. Key() turns the same state into a string, and Build() lays out the page from it. The
 * input controls created in Build() are kept in fields so the async EnterCode and AcceptTerms
 * handlers can update them, and both handlers share one busy flag.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using ObveTec.Core;
using ObveTec.Core.Api;
using ObveTec.Core.Models;

namespace ObveTec.App.Views;

/// <summary>3 ขั้น: ใส่รหัสเชิญ → อ่าน/ยอมรับข้อตกลง → ปลั๊กอิน+โฟลเดอร์ (โปรแกรมทำให้) แล้ว “เริ่มใช้งาน”</summary>
public sealed class OnboardingView : PageView
{
    /// <summary>
    /// Set only when Build() draws the step 1 input (no usable key), so EnterCode checks for null
    /// before using it.
    /// </summary>
    private TextBox? code;
    private TextBlock? codeErr;
    private Button? enter;
    private CheckBox? agree;
    private Button? accept;
    private TextBlock? termsErr;
    /// <summary>
    /// Shared by EnterCode and AcceptTerms and read by the checkbox handler, so only one request
    /// runs at a time and a click on the checkbox cannot re-enable accept during a request.
    /// </summary>
    private bool busy;

    /// <summary>
    /// Returns a string that changes whenever the step, bad-key flag, studio name, plugin version,
    /// setup kind or scale changes. For example, a valid key with a studio needing PDPA gives a
    /// string starting with "2|False|".
    /// </summary>
    protected override string Key()
    {
        var rt = H.Rt;
        var studio = rt.Studio;
        // A stored key whose studio has not loaded yet still counts as step 1, the same as having
        // no key.
        int step = !rt.HasKey || rt.BadKey ? 1 : (studio is null ? 1 : (studio.TermsBlocked || studio.PdpaRequired ? 2 : 3));
        return $"{step}|{rt.BadKey}|{studio?.Name}|{rt.PluginVersion()}|{rt.PluginSetup?.Kind}|{H.Scale}";
    }

    protected override Control Build()
    {
        var rt = H.Rt;
        var studio = rt.Studio;
        bool hasKey = rt.HasKey && !rt.BadKey;
        // This must stay in line with the step rule in Key().
        int activeStep = !hasKey ? 1 : (studio is null ? 1 : (studio.TermsBlocked || studio.PdpaRequired ? 2 : 3));

        var page = Ui.VStack(0);
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        head.Children.Add(Ui.VStack(2, Ui.Text("ตั้งค่าครั้งแรก", cls: "h1"), Ui.Text("3 ขั้น ประมาณ 3 นาที (ไม่รวมตั้งค่า Lightroom) · โปรแกรมติดตั้งปลั๊กอินและสร้างโฟลเดอร์ให้เอง", cls: "muted")));
        page.Children.Add(head);
        page.Children.Add(Ui.Spacer(18));

        // ── step 1: invite code ──
        var step1Body = Ui.VStack(6);
        // If a key is valid but the studio is still null, the else branch shows the hint text, and
        // the key-entry row below is skipped because hasKey is true.
        if (hasKey && studio is not null)
        {
            step1Body.Children.Add(Ui.Text($"สตูดิโอ: {studio.Name} · รหัสใช้ได้ · เครื่องนี้จำรหัสไว้แล้ว", cls: "muted"));
        }
        else
        {
            step1Body.Children.Add(Ui.Text(rt.BadKey ? "รหัสใช้ไม่ได้แล้ว — ขอรหัสใหม่จากแอดมินทาง LINE แล้ววางใหม่" : "รหัสที่ได้ทาง LINE · ใส่ครั้งเดียว เครื่องนี้จะจำไว้", cls: "muted"));
        }
        if (!hasKey)
        {
            code = new TextBox { Watermark = "วางรหัส 24 ตัวที่ได้ทาง LINE", FontFamily = new FontFamily("Consolas, Menlo, monospace"), FontSize = 17, MinWidth = 420 };
            enter = Ui.Btn("เข้า", EnterCode, "accent");
            enter.MinWidth = 76; enter.FontSize = 15;
            // Starts with the bad-key message already filled in, so a revoked key is explained
            // before anything is typed.
            codeErr = Ui.Text(rt.BadKey ? "รหัสใช้ไม่ได้แล้ว — ขอรหัสใหม่จากแอดมิน" : "", size: 13, fg: Ui.Res("Red"));
            var codeRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10 };
            codeRow.Children.Add(code);
            Grid.SetColumn(enter, 1);
            codeRow.Children.Add(enter);
            step1Body.Children.Add(codeRow);
            step1Body.Children.Add(Ui.Text("พิมพ์ตัวใหญ่/เล็ก หรือมีขีด/เว้นวรรคปนมาได้ โปรแกรมจัดให้เอง · ไม่มีรหัส → ขอจากแอดมินทาง LINE", cls: "tiny"));
            step1Body.Children.Add(codeErr);
            // Pressing Return goes through EnterCode, whose busy check blocks a second submit
            // while one is still running.
            code.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Return) EnterCode(); };
        }
        else
        {
            // Logging out clears the key, and the repaint brings back the code input for step 1.
            step1Body.Children.Add(Ui.HStack(8, Ui.Btn("ใส่รหัสอื่น", () => { rt.Logout(); H.Repaint(); }, "sm")));
        }
        page.Children.Add(StepRow(1, "ใส่รหัสเชิญจากแอดมิน", step1Body, hasKey && studio is not null ? "ok" : (activeStep == 1 ? "cur" : "todo")));

        // ── step 2: terms ──
        bool agreedLatest = hasKey && studio is not null && !studio.TermsBlocked && !studio.PdpaRequired;
        var step2Body = Ui.VStack(8);
        if (agreedLatest)
        {
            step2Body.Children.Add(Ui.Text($"ยอมรับแล้ว{(studio!.PdpaVersion is { Length: > 0 } v ? $" · ฉบับ {v}" : "")} · ห้ามส่งรหัสต่อ", cls: "muted"));
        }
        else if (activeStep == 2)
        {
            // studio is non-null here because activeStep 2 can only come from a loaded studio.
            step2Body.Children.Add(Ui.Text($"สตูดิโอเป็นผู้รับผิดชอบรูปแขกที่ส่งขึ้นแกลเลอรี · ข้อตกลงฉบับ {studio!.PdpaCurrent} อ่านฉบับเต็มบนเว็บก่อนกดยอมรับ", cls: "muted"));
            agree = new CheckBox { Content = "ฉันอ่านและยอมรับข้อตกลงการใช้งานแล้ว" };
            accept = Ui.Btn("ยอมรับและไปต่อ", AcceptTerms, "accent");
            // Accept stays disabled until the box is ticked, and the handler below keeps it off
            // while a request is busy.
            accept.IsEnabled = false;
            agree.IsCheckedChanged += (_, _) => accept.IsEnabled = agree.IsChecked == true && !busy;
            termsErr = Ui.Text("", size: 13, fg: Ui.Res("Red"));
            step2Body.Children.Add(Ui.HStack(10, Ui.Btn("อ่านข้อตกลงฉบับเต็ม", () => H.OpenUrl(rt.Settings.Origin + "/terms"), icon: Ui.Icon("external")), agree));
            step2Body.Children.Add(Ui.HStack(10, accept, termsErr));
        }
        else
        {
            step2Body.Children.Add(Ui.Text("หลังใส่รหัส จะมีให้อ่านและกดยอมรับที่นี่", "muted"));
        }
        page.Children.Add(StepRow(2, "อ่านและยอมรับข้อตกลง", step2Body, agreedLatest ? "ok" : (activeStep == 2 ? "cur" : "todo")));

        // ── step 3: plugin install ──
        var pluginVer = rt.PluginVersion();
        var setup = rt.PluginSetup;
        var step3Body = Ui.VStack(8);
        // A detected plugin version wins. Otherwise the text tells a build that lacks the bundled
        // plugin apart from one that is simply not installed yet.
        string setupLine = pluginVer != null ? $"ติดตั้งปลั๊กอินแล้ว (เวอร์ชัน {pluginVer}) · ถ้า Lightroom เปิดอยู่ตอนนี้ ปิดแล้วเปิดใหม่ 1 ครั้ง"
            : setup?.Kind == PluginInstallKind.NotBundled ? "โปรแกรมรุ่นนี้ไม่มีปลั๊กอินแนบมา — เอา OBVETEC SCAN.exe กลับไปไว้ข้างโฟลเดอร์ plugin แล้วกด ติดตั้งใหม่"
            : "ยังไม่ได้ติดตั้ง — กด ติดตั้งปลั๊กอินใหม่";
        step3Body.Children.Add(Ui.Text(setupLine, "muted"));
        step3Body.Children.Add(Ui.Text("สร้างโฟลเดอร์ให้แล้ว · ใช้ตั้ง Tethered Capture กับปลั๊กอิน (ดูคู่มือ)", "muted"));
        // Each iteration's lambda captures its own p, so each copy button copies the path shown on
        // its own row.
        foreach (var p in new[] { rt.Paths.FtpIn, rt.Paths.TetherIn, rt.Paths.SyveniaOut })
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
            var pill = new Border { Background = Ui.Res("Fill"), CornerRadius = new Avalonia.CornerRadius(8), Padding = new Avalonia.Thickness(10, 6), Child = Ui.Text(p, "mono", size: 13) };
            row.Children.Add(pill);
            var copyBtn = Ui.Btn("ก๊อป", () => H.Copy(p), "sm", Ui.Icon("copy", 13));
            Grid.SetColumn(copyBtn, 1);
            row.Children.Add(copyBtn);
            step3Body.Children.Add(row);
        }
        // Reinstalls the plugin with true passed, writes the result text to the log and a toast,
        // then repaints so the version line updates.
        step3Body.Children.Add(Ui.HStack(8,
            Ui.Btn(pluginVer == null ? "ติดตั้งปลั๊กอินใหม่" : "ติดตั้งปลั๊กอินใหม่ (ซ่อม)", () => { var r = rt.InstallPlugin(true); rt.AppendLog(r.Thai); H.Toast(r.Thai); H.Repaint(); }, "sm", Ui.Icon("download", 14)),
            Ui.Btn("เปิดโฟลเดอร์ปลั๊กอิน", () => H.OpenPath(rt.Paths.LrModules), "sm", Ui.Icon("folder", 14))));
        // The ok mark depends only on the detected plugin, not on activeStep, so step 3 can show
        // ok while an earlier step is still current.
        page.Children.Add(StepRow(3, "ปลั๊กอิน Lightroom + โฟลเดอร์ (โปรแกรมทำให้เอง)", step3Body, pluginVer != null ? "ok" : (activeStep == 3 ? "cur" : "todo")));

        // ── footer ──
        page.Children.Add(Ui.Sep());
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        footer.Children.Add(Ui.Text("ส่งผ่านเว็บ · ตั้งค่าเพิ่มเติมได้ที่หน้า ตั้งค่า · รุ่น Windows (ทดสอบ)", "tiny"));
        var begin = Ui.Btn("เริ่มใช้งาน", () => { rt.FinishOnboarding(); H.Go("overview"); rt.Tick(); }, "accent");
        // Enabled at step 3 whether or not the plugin is installed. Clicking finishes onboarding,
        // moves to the overview page, then calls Tick.
        begin.IsEnabled = activeStep == 3;
        begin.FontSize = 15; begin.Padding = new Avalonia.Thickness(18, 9);
        Grid.SetColumn(begin, 1);
        footer.Children.Add(begin);
        page.Children.Add(footer);

        var card = Ui.Card(page);
        card.MaxWidth = 760; card.Padding = new Avalonia.Thickness(26, 22);
        card.HorizontalAlignment = HorizontalAlignment.Left;
        return Ui.VStack(0, card);
    }

    private Control StepRow(int n, string title, Control body, string state)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("40,*"), Margin = new Avalonia.Thickness(0, 0, 0, 18) };
        Control badge = state switch
        {
            "ok" => Ui.Mark("ok", 28),
            _ => new Grid
            {
                Width = 28,
                Height = 28,
                Children =
                {
                    new Ellipse { Fill = state == "cur" ? Ui.Res("Accent") : Ui.Res("Fill2") },
                    Ui.Text(n.ToString(), size: 14, weight: FontWeight.Bold, fg: state == "cur" ? Brushes.White : Ui.Res("Fg2")),
                },
            },
        };
        // Centers the number inside the circle. The type check skips the "ok" badge, which is not
        // this grid.
        if (badge is Grid g && g.Children.Count > 1 && g.Children[1] is TextBlock tb) { tb.HorizontalAlignment = HorizontalAlignment.Center; tb.VerticalAlignment = VerticalAlignment.Center; }
        badge.VerticalAlignment = VerticalAlignment.Top;
        row.Children.Add(badge);
        var content = Ui.VStack(6, Ui.Text(title, cls: "h2"), body);
        content.Opacity = state == "todo" ? 0.55 : 1;
        Grid.SetColumn(content, 1);
        row.Children.Add(content);
        return row;
    }

    /// <summary>
    /// Shows a neutral "checking" message, then sends the text as typed (empty if null) to TryCode.
    /// On success it clears the box and repaints. On failure it turns the message red and maps the
    /// error code to a specific hint.
    /// </summary>
    private async void EnterCode()
    {
        if (busy || code is null) return;
        busy = true; enter!.IsEnabled = false; codeErr!.Text = "กำลังตรวจรหัส…"; codeErr.Foreground = Ui.Res("Fg2");
        try
        {
            var r = await H.Rt.TryCode(code.Text ?? "");
            // The return inside try still runs the finally block, so busy is reset and the button
            // is enabled again.
            if (r.Ok) { code.Text = ""; H.Repaint(); return; }
            codeErr!.Foreground = Ui.Res("Red");
            // Bad or changed codes, outdated web, captive Wi-Fi and offline/timeout each get a
            // specific hint. Any other code falls back to the error's own Thai text.
            codeErr.Text = r.Error.Code switch
            {
                ApiCode.unauthorized or ApiCode.invalidCode => "รหัสไม่ถูกต้องหรือถูกเปลี่ยนแล้ว — ก๊อปจาก LINE มาวางใหม่ทั้งรหัส หรือขอรหัสใหม่จากแอดมิน",
                ApiCode.oldWeb or ApiCode.bad_version => "เว็บยังไม่อัปเดต — รอแอดมินอัปเดตเว็บก่อน แล้วลองใหม่",
                ApiCode.captive => "ติด Wi‑Fi ที่ต้องล็อกอิน — เปิดเบราว์เซอร์ล็อกอินก่อน แล้วกด เข้า อีกครั้ง",
                ApiCode.offline or ApiCode.timeout => "ต่อเน็ตไม่ได้ — เช็กเน็ตแล้วลองใหม่",
                _ => r.Error.Thai,
            };
        }
        finally { busy = false; if (enter != null) enter.IsEnabled = true; }
    }

    /// <summary>
    /// On success the profile is refreshed before repainting, so the studio's terms flags are
    /// current and the page can move to step 3. On failure the error text is shown under the
    /// button.
    /// </summary>
    private async void AcceptTerms()
    {
        if (busy || accept is null) return;
        busy = true; accept.IsEnabled = false;
        try
        {
            var r = await H.Rt.AcceptTerms();
            if (r.Ok) { await H.Rt.RefreshMe(); H.Repaint(); }
            else termsErr!.Text = r.Error.Thai;
        }
        finally { busy = false; if (accept != null) accept.IsEnabled = agree?.IsChecked == true; }
    }
}
