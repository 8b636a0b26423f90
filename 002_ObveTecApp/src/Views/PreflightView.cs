/*
 * Draws the pre-event check page from the runtime's latest preflight report: a run button, two
 * large readiness lights, the itemised results, a fixed reminder card, and a help section for
 * sending or copying a diagnostic report. All state is read from H.Rt during Build. Key() isn't
 * overridden, so every Paint rebuilds the whole page from current state. Buttons call back into
 * the runtime to run the check, send the report or install the plugin, or navigate through the
 * host. The async send handler repaints afterwards so its label picks up the new sent time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ObveTec.Core;
using ObveTec.Core.Preflight;
using ObveTec.Core.Runtime;

namespace ObveTec.App.Views;

public sealed class PreflightView : PageView
{
    protected override Control Build()
    {
        var rt = H.Rt;
        var rep = rt.Preflight;
        // Both values are captured once per build; the button label, its enabled state and the
        // placeholder only change when the page is painted again.
        bool running = rt.PreflightRunning;

        var col = Ui.VStack(14);

        // The label has three states: running, never run, and run before. The accent style and
        // white icon apply only while no report exists.
        var btn = Ui.Btn(
            running ? "กำลังตรวจ…" : rep == null ? "เริ่มตรวจ" : "ตรวจอีกครั้ง",
            () => rt.RunPreflight(),
            rep == null ? "accent" : null,
            Ui.Icon("refresh", 15, rep == null ? Brushes.White : null, 1.8));
        // Disabled while a check is in progress, so this button can't start RunPreflight a second
        // time.
        btn.IsEnabled = !running;

        col.Children.Add(Header("ก่อนวันงาน",
            "ตรวจเครื่องนี้ก่อนออกงาน 1 ครั้ง (ทำที่บ้านได้) · โปรแกรมส่งรูปทดสอบเล็ก ๆ 1 รูปขึ้นเว็บ ดูว่าเห็นจริง แล้วลบทิ้งให้เอง",
            btn));

        // Before the first report there are no lights or items to show, only a placeholder whose
        // heading also changes while a check runs.
        if (rep == null)
        {
            col.Children.Add(Ui.Card(Ui.VStack(8,
                Ui.Text(running ? "กำลังตรวจ… (ไม่เกิน 1 นาที)" : "ยังไม่ได้ตรวจ", "h2"),
                Ui.Text("กด เริ่มตรวจ · ก่อนตรวจให้เปิด Lightroom และกด ▶ เริ่ม ในหน้าควบคุม Syvenia ไว้ก่อน ไฟ Lightroom ถึงจะเขียว", "muted"))));
        }
        else
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 14 };
            grid.Children.Add(Light("รหัสพร้อม", rep.CodeText, rep.CodeReady));
            var lr = Light("Lightroom พร้อม", rep.LightroomText, rep.LightroomReady);
            Grid.SetColumn(lr, 1);
            grid.Children.Add(lr);
            col.Children.Add(grid);

            var list = Ui.VStack(0);
            for (int i = 0; i < rep.Items.Count; i++)
            {
                // Separators go only between rows, so n items get n−1 separators and a single item
                // gets none.
                if (i > 0) list.Children.Add(new Border { Classes = { "sep" }, Margin = new Thickness(0, 8) });
                list.Children.Add(ItemRow(rep.Items[i]));
            }
            col.Children.Add(Ui.Section("รายการตรวจ", list,
                Ui.Text("ตรวจล่าสุด " + Ui.Hm(rep.At), "tiny"), null));
        }

        // A null class renders the reminders in the default text style rather than muted.
        var reminders = Lines(new[]
        {
            "• เสียบสายชาร์จตลอดงาน · ตั้ง Windows ไม่ให้หลับตอนเสียบปลั๊ก (Settings → System → Power & battery → Screen and sleep → Never)",
            "• ห้ามปิดฝาโน้ตบุ๊กระหว่างงาน — ปิดฝา = เครื่องหลับ = หยุดส่ง",
            "• ปิดหน้าต่างโปรแกรมได้ โปรแกรมยังส่งรูปต่อ (ดูไอคอนที่ถาดระบบมุมขวาล่าง) · อย่ากด ออกจากโปรแกรม",
            "• ติด Wi‑Fi โรงแรม (เน็ตต้องล็อกอิน) → เปิดเบราว์เซอร์ ล็อกอินใหม่ แล้วโปรแกรมส่งต่อเอง",
            "• ถ่ายเสร็จ → หน้าควบคุม Syvenia กด ■ หยุด",
        }, null);
        col.Children.Add(new Border
        {
            Background = Ui.Res("OrangeTint"),
            BorderBrush = new SolidColorBrush(Color.Parse("#f6d9a8")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16),
            Child = Ui.VStack(8,
                Ui.HStack(8, Ui.Mark("warn", 18), Ui.Text("วันงาน", "h3")),
                reminders),
        });

        // The label embeds the last send time only when ReportSentAt has a value, so the label
        // changes only after a repaint that follows a send.
        var sendBtn = Ui.Btn(
            rt.ReportSentAt is { } sa ? "ส่งรายงานให้แอดมินแล้ว " + Ui.Hm(sa) : "ส่งรายงานให้แอดมิน",
            async () =>
            {
                var r = await rt.SendReport();
                // On failure the toast reads Error's Thai text; the handler expects Error to be
                // set whenever Ok is false.
                H.Toast(r.Ok ? "ส่งรายงานให้แอดมินแล้ว" : "ส่งไม่ได้: " + r.Error!.Thai);
                // Rebuilds the page so the send button label reflects the new ReportSentAt.
                H.Repaint();
            }, null, Ui.Icon("send", 14, null, 1.8));
        var copyBtn = Ui.Btn("ก๊อปรายงาน (วางใน LINE)", async () =>
        {
            // The report text is built at click time, not when the page was built, so it reflects
            // the latest log.
            await H.Copy(rt.BuildReport());
            H.Toast("ก๊อปรายงานแล้ว · วางในแชต LINE ได้เลย");
        }, "sm", Ui.Icon("copy", 13, null, 1.8));

        col.Children.Add(Ui.Section("ติดปัญหา?", Ui.VStack(10,
            Ui.Text("กดส่งรายงาน แอดมินจะเห็นบันทึกล่าสุดของเครื่องนี้ (ไม่มีรูป ไม่มีรหัส) แล้วทักกลับทาง LINE · ส่งไม่ได้ → ก๊อปรายงานไปวางในแชต", "muted"),
            Ui.HStack(8, sendBtn, copyBtn)), null, null));

        return col;
    }

    /// <summary>
    /// A large status tile in which one boolean picks the 44px mark, the border class and the tint
    /// together; it has no warn state, only ok or bad.
    /// </summary>
    private static Control Light(string title, string text, bool ok)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 14 };
        grid.Children.Add(Ui.Mark(ok ? "ok" : "bad", 44));
        var col = Ui.VStack(2, Ui.Text(title, null, 19, FontWeight.Bold), Ui.Text(text, "muted"));
        col.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(col, 1);
        grid.Children.Add(col);
        return new Border
        {
            Classes = { ok ? "ok" : "bad" },
            Background = Ui.Tint(ok ? "ok" : "bad"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16, 14),
            Child = grid,
        };
    }

    private Control ItemRow(PfItem it)
    {
        string level = it.Level.ToString();
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        var mark = Ui.Mark(level, 18);
        // Top alignment plus a 2px top margin keeps the mark level with the title's first line
        // when fix text or a button makes the row taller.
        mark.VerticalAlignment = VerticalAlignment.Top;
        mark.Margin = new Thickness(0, 2, 0, 0);
        grid.Children.Add(mark);

        var left = Ui.VStack(2, Ui.Text(it.Title, "h3"));
        // Fix text appears only for levels that call for action. Ok and info rows show just the
        // title, even if Fix is set.
        if (!string.IsNullOrEmpty(it.Fix) && it.Level is PfLevel.bad or PfLevel.warn)
            left.Children.Add(Ui.Text(it.Fix!, "muted"));
        Grid.SetColumn(left, 1);
        grid.Children.Add(left);

        // Info rows use the secondary foreground so neutral details stay quiet; every other level
        // colours the detail with its own level colour.
        var tag = Ui.Text(it.Detail, null, 13, null,
            it.Level == PfLevel.info ? Ui.Res("Fg2") : Ui.Color(level));
        tag.TextAlignment = TextAlignment.Right;
        // The width cap keeps a long detail from taking over the row and crowding the title
        // column.
        tag.MaxWidth = 380;
        tag.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(tag, 2);
        grid.Children.Add(tag);

        // Only these two item and level pairs get an inline button, placed under the title and fix
        // text in the middle column.
        if (it.Id == "login" && it.Level == PfLevel.warn)
        {
            var turnOn = Ui.Btn("เปิดสวิตช์", () => H.Go("settings"), "sm");
            left.Children.Add(turnOn);
            turnOn.HorizontalAlignment = HorizontalAlignment.Left;
        }
        if (it.Id == "plugin" && it.Level == PfLevel.bad)
        {
            var fix = Ui.Btn("ติดตั้งปลั๊กอินใหม่", () =>
            {
                // The result's Thai text is toasted whether or not the install succeeded; this
                // handler doesn't repaint, so the row keeps its current state on screen.
                var r = H.Rt.InstallPlugin(true);
                H.Toast(r.Thai);
            }, "sm");
            left.Children.Add(fix);
            fix.HorizontalAlignment = HorizontalAlignment.Left;
        }
        return grid;
    }
}
