/*
 * Builds the upload page from one read of the runtime and its snapshot: a header with a send-now
 * button, a four-column status grid, a settings section, the list of known jobs with gallery, copy
 * and manage buttons, and a read-only log box. Text is set from values read during the build, so
 * the page shows state as of that moment. Only the toggle and the buttons act on the runtime or
 * open paths and links.
 */
using System.Linq;
using Avalonia.Controls;
using ObveTec.Core.Models;
using ObveTec.Core.Uploader;

namespace ObveTec.App.Views;

public sealed class SendingView : PageView
{
    protected override Control Build()
    {
        // Every section below reads these locals, so a single build uses one snapshot and one
        // current time.
        var rt = H.Rt; var snap = rt.Snapshot; var now = H.Now;
        var root = Ui.VStack(14);
        root.Children.Add(Header("การส่งรูป", null,
            Ui.Btn("ส่งทั้งหมดตอนนี้", () => { rt.RequestPass(); rt.Tick(); H.Toast("เริ่มรอบส่งรูปแล้ว"); }, null, Ui.Icon("cloud-up"))));

        // The idle state splits on rt.Running: idle while running shows the ok tone, idle while
        // stopped shows warn. Any state not listed falls back to its enum name with the bad tone.
        var (label, tone) = snap.State switch
        {
            UploaderState.running => ("กำลังส่ง", "ok"),
            UploaderState.idle => rt.Running ? ("ทำงาน", "ok") : ("หยุดชั่วคราว", "warn"),
            UploaderState.offline => ("ต่อเน็ตไม่ได้", "bad"),
            UploaderState.captive => ("ติด Wi‑Fi โรงแรม", "bad"),
            UploaderState.backoff => ("รอลองใหม่", "warn"),
            UploaderState.noKey => ("ยังไม่มีรหัส", "warn"),
            UploaderState.badKey => ("รหัสใช้ไม่ได้", "bad"),
            _ => (snap.State.ToString(), "bad"),
        };

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*"), ColumnSpacing = 12 };

        var stat0 = Ui.Stat("สถานะ", label, snap.LastPassAt is { } last ? "รอบล่าสุด " + Ui.Ago(last, now) : "ยังไม่เริ่มรอบ", Ui.Color(tone));
        (((stat0.Child as StackPanel)!.Children[1]) as TextBlock)!.FontSize = 24;
        // No Grid.SetColumn call here, so this first stat stays in the default column 0 of the
        // four equal columns.
        grid.Children.Add(stat0);

        var s1 = Ui.Stat("รอส่ง", snap.Pending.ToString(), "ในโฟลเดอร์ต้นทาง", null);
        grid.Children.Add(s1); Grid.SetColumn(s1, 1);
        var s2 = Ui.Stat("ส่งแล้ว", snap.UploadedSession.ToString(), "ตั้งแต่เปิดโปรแกรม", null);
        grid.Children.Add(s2); Grid.SetColumn(s2, 2);
        // The failed count gets the Red resource only when it is above zero; at zero the brush
        // argument is null.
        var s3 = Ui.Stat("ล้มเหลว", snap.Failed24h.ToString(), "24 ชม. · ลองใหม่อัตโนมัติ",
            snap.Failed24h > 0 ? Ui.Res("Red") : null);
        grid.Children.Add(s3); Grid.SetColumn(s3, 3);
        root.Children.Add(grid);

        // ===== การตั้งค่า =====
        var auto = new ToggleSwitch { IsChecked = rt.Running, OnContent = "กำลังส่งทุก 20 วินาที เมื่อมีรูปใหม่", OffContent = "หยุดส่งชั่วคราว (รูปรอในเครื่อง)" };
        // The handler is attached after IsChecked is set in the initializer, so building the view
        // neither changes rt.Running nor writes a log line.
        auto.IsCheckedChanged += (_, _) => { rt.Running = auto.IsChecked == true; rt.AppendLog(rt.Running ? "เปิดส่งอัตโนมัติ" : "หยุดส่งชั่วคราว"); };
        // Only the first entry of rt.Roots is shown and opened.
        var folder = Ui.HStack(8, Ui.Icon("folder", 15, Ui.Res("Accent")), Ui.Text(rt.Roots[0], "mono", 13),
            Ui.Btn("เปิด", () => H.OpenPath(rt.Roots[0]), "link sm"));
        // For the size limit, a MaxFileMB of zero or below shows 30, for example 0 gives "30 MB".
        // "Ready to send" appears only when the studio is active and not expired; otherwise
        // StatusThai supplies the text.
        var cfg = Ui.VStack(2,
            Ui.KV("ส่งอัตโนมัติ", auto, 130),
            Ui.KV("โฟลเดอร์ต้นทาง", Ui.VStack(2, folder, Ui.Text("ทุกโฟลเดอร์ย่อยชั้นแรก = 1 งาน (ชื่อโฟลเดอร์ = ชื่อ Session ใน Lightroom) · ปลั๊กอินส่ง JPEG ลงที่นี่ให้เอง", "tiny")), 130),
            Ui.KV("ปลายทาง", Ui.HStack(6, Ui.Dot(rt.Studio is null ? "warn" : "ok"),
                Ui.Text(rt.Studio is null ? "ยังไม่ได้เชื่อมกับสตูดิโอ"
                    : "ส่งผ่านเว็บ · สตูดิโอ: " + rt.Studio.Name + " · " +
                      (rt.Studio.Status == StudioStatus.active && !rt.Studio.Expired ? "พร้อมส่ง" : ObveTec.Core.Runtime.AppRuntime.StatusThai(rt.Studio)))), 130),
            Ui.KV("ตรวจไฟล์ใหม่ทุก", "20 วินาที (มีรูปรอ) · 60 วินาที (ว่าง) · ทันทีเมื่อมีไฟล์ใหม่", 130),
            Ui.KV("รอไฟล์เขียนเสร็จ", $"{rt.MinAge} วินาที", 130),
            Ui.KV("ส่งพร้อมกัน", "3 ไฟล์ · รูปเต็มก่อน แล้วรูปย่อ 480 px", 130),
            Ui.KV("ขนาดไฟล์สูงสุด", rt.Studio is { } m ? $"{(m.Limits.MaxFileMB <= 0 ? 30 : m.Limits.MaxFileMB)} MB ต่อไฟล์ (ตั้งโดยแอดมิน)" : "30 MB ต่อไฟล์", 130));
        root.Children.Add(Ui.Section("การตั้งค่า", cfg));

        // ===== งาน (Session) =====
        var jobs = snap.Jobs.OrderByDescending(kv => kv.Key).ToList();
        // Jobs are sorted by session name in descending order. Each pair is then split into the
        // session name and its code.
        var joblist = Ui.VStack(4);
        if (jobs.Count == 0)
            joblist.Children.Add(Ui.Text("ยังไม่มีงาน (ยังไม่มีโฟลเดอร์ใน Syvenia_OUT)", "muted"));
        foreach (var (session, code) in jobs)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"), ColumnSpacing = 6 };
            var t = Ui.Text(session, "h3"); t.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            row.Children.Add(t);
            // Gallery, copy and manage all join Settings.Origin with the job code. The gallery and
            // copied links use "/e/", while manage uses "/m/".
            var open = Ui.Btn("แกลเลอรี", () => H.OpenUrl(rt.Settings.Origin + "/e/" + code), "sm");
            Grid.SetColumn(open, 1); row.Children.Add(open);
            var copy = Ui.Btn("ก๊อปลิงก์", () => { H.Copy(rt.Settings.Origin + "/e/" + code); H.Toast("ก๊อปลิงก์แล้ว"); }, "sm");
            Grid.SetColumn(copy, 2); row.Children.Add(copy);
            var manage = Ui.Btn("จัดการ", () => H.OpenUrl(rt.Settings.Origin + "/m/" + code), "sm");
            Grid.SetColumn(manage, 3); row.Children.Add(manage);
            joblist.Children.Add(row);
        }
        // The clash warning is added only when NameClash is non-null and non-empty.
        if (snap.NameClash is { Length: > 0 })
            joblist.Children.Add(Ui.Text("⚠ ชื่อไฟล์ซ้ำกับอีกเครื่องในงานเดียวกัน: " + snap.NameClash, null, 13, null, Ui.Res("Orange")));
        root.Children.Add(Ui.Section("งานที่โปรแกรมรู้จัก", joblist, null, jobs.Count + " งาน"));

        // ===== บันทึก =====
        var log = string.Join("\n", rt.Log.TakeLast(300));
        // Only the last 300 log entries are joined; an empty result shows a placeholder instead.
        var box = new TextBox { Text = log.Length == 0 ? "ยังไม่มีบันทึก" : log, IsReadOnly = true, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12, FontFamily = new Avalonia.Media.FontFamily("Consolas, Menlo, monospace"), MinHeight = 200, MaxHeight = 380, Background = Ui.Res("Fill") };
        // Puts the caret after the last character, where the newest entries are.
        box.CaretIndex = box.Text?.Length ?? 0;
        // The copy button copies the log string captured during the build, so entries added later
        // are not included.
        var foot = Ui.HStack(6,
            Ui.Btn("ก๊อปบันทึก", async () => { await H.Copy(log); H.Toast("ก๊อปบันทึกแล้ว"); }, "link sm"),
            Ui.Btn("เปิดไฟล์บันทึก", () => H.OpenPath(rt.Paths.AppData), "link sm"));
        // The latest-error note appears only when LastError is non-empty.
        root.Children.Add(Ui.Section("บันทึกการทำงาน", box, foot, snap.LastError.Length > 0 ? "ข้อผิดพลาดล่าสุด: " + snap.LastError : null));

        return root;
    }
}
