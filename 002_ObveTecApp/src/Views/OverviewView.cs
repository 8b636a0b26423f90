/*
 * Builds the overview page as one vertical stack of cards, all read from runtime and uploader
 * state at the moment Build runs: a header with a live-update dot, any banners, the current job
 * with its guest QR, the four-stage photo route, system status for the FTP camera and studio
 * quotas, recently uploaded photos, and a bottom row with today's counts and the activity log.
 * Build calls each card helper in display order and passes it the snapshot, studio info or job
 * list it needs, so cards built in one pass share the same values. Every status is reduced to a
 * level string such as ok, warn, bad, none or info, which the helpers turn into colors, rings,
 * marks and pills. Buttons either switch pages by key or open web addresses formed from the
 * settings origin and the job code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ObveTec.Core.Models;
using ObveTec.Core.Uploader;

namespace ObveTec.App.Views;

/// <summary>ภาพรวม — งานที่กำลังถ่าย QR แขก เส้นทางของรูป สถานะระบบ รูปที่ขึ้น ความเคลื่อนไหว</summary>
public sealed class OverviewView : PageView
{
    protected override Control Build()
    {
        var rt = H.Rt;
        var s = rt.Studio;
        // The snapshot is read once and handed to RouteCard and TodayCard, so the route, header
        // dot and today counts agree within one build.
        var sn = rt.Snapshot;

        var page = Ui.VStack(14);

        // หัวราง: ชื่อหน้า + ว/ด/ป ไทย + เวลาอัปเดต (ไม่ซ้ำ "อะไรกำลังเกิดอยู่" — นั่นย้ายไปเส้นทางของรูปแล้ว)
        var now = H.Now;
        // The dot turns to a warning only for offline and captive. Other failure states still
        // show "ok" here.
        var upd = Ui.HStack(6,
            Ui.Dot(sn.State is UploaderState.offline or UploaderState.captive ? "warn" : "ok"),
            Ui.Text("อัปเดตสด · " + Ui.Hms(now), "muted"));
        page.Children.Add(Header("ภาพรวม", Ui.ThaiDate(now), upd));

        // Each banner from the runtime gets its own row, placed between the header and the job
        // card.
        foreach (var b in rt.Banners()) page.Children.Add(BannerRow(b));

        // When the overview has not loaded, an empty list stands in, so act is null below and the
        // photo sum passed to RecentCard is 0.
        var jobs = rt.Overview?.Jobs ?? new List<OverviewJob>();
        // Prefers the first active job; if none is active the first listed job is still shown, and
        // the card then marks it as closed.
        var act = jobs.FirstOrDefault(j => j.Active) ?? jobs.FirstOrDefault();
        // Snapshot jobs are ordered by key descending, comparing the keys as strings; only the
        // first is used, as a title while the job details are still loading from the web.
        var recents = sn.Jobs.OrderByDescending(kv => kv.Key).ToList();
        // Three-way choice: the full job card, a loading placeholder named after the top snapshot
        // job, or an empty-state card with setup help when neither source has any job.
        if (act != null) page.Children.Add(JobCard(act, jobs.Count));
        else if (recents.Count > 0) page.Children.Add(Ui.Card(Ui.VStack(6,
            Ui.Text(recents[0].Key, "h2"), Ui.Text("กำลังโหลดรายละเอียดงานจากเว็บ…", "muted"))));
        else page.Children.Add(Ui.Card(Ui.VStack(8,
            Ui.Text("ยังไม่มีงาน", "h2"),
            Ui.Text("ตั้ง Lightroom → Tethered Capture ชื่อ Session = ชื่องาน แล้วถ่าย 1 รูป · ปลั๊กอินส่งออกลง Syvenia_OUT → โปรแกรมสร้างงาน + QR ให้เอง", "muted"),
            Ui.HStack(8,
                Ui.Btn("ดูวิธีตั้ง Lightroom", () => H.Go("manual"), "sm", Ui.Icon("book", 14)),
                Ui.Btn("เปิดโฟลเดอร์ Syvenia_OUT", () => H.OpenPath(rt.Roots[0]), "sm", Ui.Icon("folder", 14)))), null));

        page.Children.Add(RouteCard(sn, now));
        page.Children.Add(SystemCard(s, jobs));

        // รูปที่เพิ่งขึ้น (เฉพาะที่มีไฟล์ — ไม่โชว์ช่องว่าง)
        var recent = rt.RecentUploads(7);
        // The recent card is left out entirely when there are no uploads, which also keeps
        // RecentCard from reading recent[0] on an empty list. The photo count summed over all jobs
        // feeds its view-all button.
        if (recent.Count > 0) page.Children.Add(RecentCard(recent, now, jobs.Sum(j => j.Photos)));

        // Two equal columns: today's counts on the left and the activity log in column 1.
        var bottom = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 14 };
        bottom.Children.Add(TodayCard(sn));
        var activity = ActivityCard(rt);
        Grid.SetColumn(activity, 1);
        bottom.Children.Add(activity);
        page.Children.Add(bottom);

        return page;
    }

    /// <summary>"งานที่กำลังถ่าย" — QR ใหญ่ให้สแกนได้ทันที + งานอื่น ๆ ด้านล่าง</summary>
    private Control JobCard(OverviewJob j, int total)
    {
        var rt = H.Rt;
        var origin = rt.Settings.Origin;
        // The guest link is the settings origin plus /e/ and the job code; it feeds the QR image,
        // the gallery button and the copy button, so all three point to the same address.
        var guest = origin + "/e/" + j.Code;

        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 18 };

        // ซ้าย: ชื่องาน + ตัวเลข + ปุ่ม (อ้าง ~/m/{code} และ /m/{code}#qr ที่เว็บเดิม ไม่เขียนซ้ำ)
        var left = Ui.VStack(6);
        left.Children.Add(Ui.HStack(8,
            Ui.Text(total > 1 ? $"งานล่าสุด · ทั้งหมด {total} งาน" : "งานที่กำลังถ่าย", "muted"),
            Ui.Pill(j.Active ? "เปิดให้แขกดู" : "ปิดแล้ว", j.Active ? "ok" : "none")));
        left.Children.Add(Ui.Text(j.DisplayTitle, size: 30, weight: FontWeight.Bold));
        // Either part may be empty; a null or empty DeleteAt adds nothing to the line.
        left.Children.Add(Ui.Text((j.Date.Length > 0 ? j.Date : "")
            + (j.DeleteAt is { Length: > 0 } d ? " · ลบ " + ThaiDay.Text(d) : ""), "muted"));
        var stats = Ui.HStack(26, StatInline(j.Photos.ToString(), "รูป"),
            StatInline(j.Savers.ToString(), "คนเซฟ"), StatInline(Ui.Gb(j.Bytes), "ขนาด"));
        stats.Margin = new Avalonia.Thickness(0, 8, 0, 10);
        left.Children.Add(stats);
        // ไม่มีปุ่ม "เปลี่ยนงาน" — งานที่กำลังถ่ายคือ session ของ Lightroom ตัวเดียว เปลี่ยนแล้ว SaveImage สะกด slug ต่อรูปตามเดิม (ดู manual งาน)
        left.Children.Add(Ui.HStack(8,
            Ui.Btn("แสดง QR", () => H.OpenUrl(origin + "/m/" + j.Code + "#qr"), "accent", Ui.Icon("qr", 15, Brushes.White)),
            Ui.Btn("เปิดแกลเลอรี", () => H.OpenUrl(guest), null, Ui.Icon("external", 15)),
            Ui.Btn("สไลด์โชว์", () => H.OpenUrl(origin + "/s/" + j.Code), null, Ui.Icon("play", 14)),
            Ui.Btn("จัดการแกลเลอรี", () => H.OpenUrl(origin + "/m/" + j.Code), null, Ui.Icon("gear", 15))));
        g.Children.Add(left);

        // ขวา: QR ขนาดใหญ่ (จับกล่อง #qr ในหน้าจัดการของงาน — ไม่แกะ JS)
        var right = Ui.VStack(8);
        // When no QR bitmap comes back, the 150-pixel white box shows a large QR icon instead, so
        // the column keeps its size.
        var qr = Ui.Qr(guest);
        var qrHost = new Border
        {
            Width = 150, Height = 150, Background = Brushes.White, CornerRadius = new Avalonia.CornerRadius(12),
            ClipToBounds = true, Padding = new Avalonia.Thickness(6),
            Child = qr != null
                ? new Avalonia.Controls.Image { Source = qr, Stretch = Stretch.Uniform }
                : new Grid { Children = { Ui.Icon("qr", 64, Ui.Res("Fg3"), 1.2) } }
        };
        right.Children.Add(qrHost);
        right.Children.Add(Ui.Text("QR ของแขก", "h3"));
        right.Children.Add(Ui.Text("สแกนแล้วเห็นรูปทันที · กด แสดง QR เพื่อพิมพ์การ์ด", "tiny"));
        right.Children.Add(Ui.Btn("ก๊อปลิงก์แขก", () => { H.Copy(guest); H.Toast("ก๊อปลิงก์แขกแล้ว"); }, "sm",
            Ui.Icon("link", 13)));
        // Centers every child of the right column, the copy button included, under the 150-wide QR
        // box.
        foreach (var c in right.Children) c.HorizontalAlignment = HorizontalAlignment.Center;

        var side = new Border
        {
            Child = right, Background = Ui.Res("Bg"), CornerRadius = new Avalonia.CornerRadius(14),
            Padding = new Avalonia.Thickness(16), BorderBrush = Ui.Res("Line"), BorderThickness = new Avalonia.Thickness(1)
        };
        // The side panel sits in the Auto column, so its width comes from its content while the
        // text column takes the rest.
        Grid.SetColumn(side, 1);
        g.Children.Add(side);

        return Ui.Card(g);
    }

    /// <summary>
    /// Big bold number over a muted label; used for the photo, saver and size figures of the job
    /// card.
    /// </summary>
    private static Control StatInline(string v, string label) => Ui.VStack(0,
        Ui.Text(v, size: 28, weight: FontWeight.Bold), Ui.Text(label, "muted"));

    /// <summary>เส้นทางของรูป: Lightroom → เครื่องนี้ → คลาวด์ → แกลเลอรี · ปุ่มไปหน้าจุดตรวจ</summary>
    private Control RouteCard(UploaderSnapshot sn, DateTime now)
    {
        const bool onSite = true;                                     // ออกนอกสถานที่
        var rt = H.Rt;
        var log = rt.PluginLogInfo();
        var s = rt.Studio;

        // NaN marks that the plugin log has no last time at all, which selects the not-seen-yet
        // branch below.
        double gap = log.Last is { } l ? (now - l).TotalSeconds : double.NaN;
        string lrKind, lrVal, lrLine;
        // A log entry at most 45 seconds old counts as watching unless Watching is explicitly
        // false; a null Watching is treated as watching.
        if (!double.IsNaN(gap) && gap <= 45 && log.Watching != false) { lrKind = "ok"; lrVal = "กำลังเฝ้า"; lrLine = "ล่าสุด " + Ui.Hm(log.Last!.Value); }
        else if (double.IsNaN(gap)) { lrKind = "none"; lrVal = "ยังไม่เห็น"; lrLine = "เปิด Lightroom แล้วกด ▶ เริ่ม"; }
        else
        {
            // Older entries: up to 900 seconds is warn, beyond that bad. Example: last entry 600
            // seconds ago with Watching true gives warn and a silence of (int)(600/60) = 10
            // minutes; a fresh entry with Watching false also lands here, as warn with the stopped
            // text.
            lrKind = gap <= 900 ? "warn" : "bad";
            lrVal = log.Watching != false ? $"เงียบ {(int)(gap / 60)} นาที" : "หยุดเฝ้าแล้ว";
            lrLine = "กด ▶ เริ่ม ในหน้าควบคุม Syvenia";
        }

        // Arm order matters: idle with zero pending must be tested before the general idle arm.
        // Any state not listed falls to the last arm, which shows the studio status text and the
        // last error, or a pointer to the banners when the error is empty.
        var (netKind, netVal, netLine) = sn.State switch
        {
            UploaderState.running => ("ok", "กำลังส่ง", $"รอส่ง {sn.Pending} รูป"),
            UploaderState.idle when sn.Pending == 0 => ("ok", "ส่งครบแล้ว", sn.LastSuccessAt is { } a ? "ล่าสุด " + Ui.Hms(a) : "ยังไม่มีรูปวันนี้"),
            UploaderState.idle => ("warn", $"รอส่ง {sn.Pending} รูป", "รอบถัดไปไม่เกิน 20 วิ"),
            UploaderState.offline => ("bad", "ต่อเน็ตไม่ได้", $"รอส่ง {sn.Pending} รูป"),
            UploaderState.captive => ("bad", "ติด Wi‑Fi โรงแรม", "ล็อกอินในเบราว์เซอร์"),
            UploaderState.backoff => ("warn", "รอลองใหม่", sn.LastError),
            _ => ("bad", ObveTec.Core.Runtime.AppRuntime.StatusThai(s ?? new StudioInfo()), sn.LastError.Length > 0 ? sn.LastError : "ดูแถบเตือนด้านบน")
        };

        // A null studio is none; any profile fetch error is bad even when the cached studio is
        // active; otherwise only an active, non-expired studio is ok.
        var cloudKind = s == null ? "none"
            : rt.MeError != null ? "bad"
            : s.Status == StudioStatus.active && !s.Expired ? "ok" : "bad";
        string cloudVal, cloudLine;
        if (s != null)
        {
            // A fetch error overrides the cached status text, matching the bad kind chosen above.
            if (rt.MeError is { } me) { cloudVal = "ติดต่อไม่ได้"; cloudLine = me.Thai; }
            else
            {
                cloudVal = s.Status == StudioStatus.active && !s.Expired ? "พร้อมรับรูป" : ObveTec.Core.Runtime.AppRuntime.StatusThai(s);
                cloudLine = rt.MeAt is { } ma ? "ตรวจล่าสุด " + Ui.Hm(ma) : "ผ่านเว็บ Syvenia";
            }
        }
        else { cloudVal = "ยังไม่ได้เชื่อม"; cloudLine = "ใส่รหัสเชิญ"; }

        // The gallery stage reads the overview job list directly and is none whenever no job is
        // active, including before the overview has loaded.
        var jobNow = rt.Overview?.Jobs?.FirstOrDefault(j => j.Active);
        string galKind, galVal, galLine;
        if (jobNow != null) { galKind = "ok"; galVal = "แขกเข้าดูได้"; galLine = $"{jobNow.Photos} รูป · เซฟ {jobNow.Savers}"; }
        else { galKind = "none"; galVal = "ยังไม่มีงาน"; galLine = "สร้างเองเมื่อรูปแรกขึ้น"; }

        // The gallery stage is left out of allOk, so the pill and the green trail need only the
        // first three stages to be ok.
        var allOk = lrKind == "ok" && netKind == "ok" && cloudKind == "ok";

        // หัวขวา: เวลาชัตเตอร์ถึงเว็บ + ปุ่มไปหน้าจุดตรวจ
        var acc = Ui.HStack(10);
        var day = rt.Uploader.UsagePeek(now);
        // Latency text appears only after at least one success and when Lmax lies in 1..300; it
        // shows L50 when positive, else Lmax. Example: L50 of 0 and Lmax of 12 shows 12 seconds.
        if (sn.LastSuccessAt.HasValue && day.Lmax > 0 && day.Lmax <= 300)
            acc.Children.Add(Ui.Text($"ชัตเตอร์ถึงเว็บ ≈ {(day.L50 > 0 ? day.L50 : day.Lmax)} วิ", "muted"));
        var pf = rt.Preflight;
        // A null preflight means the check has not run; otherwise it fails if either the code
        // check or the capture-app check is not ready.
        var pfText = pf == null ? "ก่อนเริ่มงาน: ยังไม่ได้ตรวจ"
            : !pf.CodeReady || !pf.LightroomReady ? $"ก่อนเริ่มงาน: ไม่ผ่าน {pf.Bad}" : "ก่อนเริ่มงาน: พร้อม";
        acc.Children.Add(Ui.Btn(pfText, () => H.Go("preflight"), "sm"));

        var stages = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*") };
        var steps = new[]
        {
            ("aperture", "Lightroom", lrKind, lrVal, lrLine),
            ("laptop", "เครื่องนี้", netKind, netVal, netLine),
            ("cloud", "คลาวด์", cloudKind, cloudVal, cloudLine),
            ("photo", "แกลเลอรี", galKind, galVal, galLine)
        };
        // Each step becomes one of four columns: a 46-pixel bubble whose ring takes the kind's
        // color, with no ring and no corner mark when kind is none, then title, value and detail
        // lines.
        for (int i = 0; i < steps.Length; i++)
        {
            var (icon, title, kind, val, line) = steps[i];
            var bubble = new Grid { Width = 46, Height = 46, HorizontalAlignment = HorizontalAlignment.Center };
            bubble.Children.Add(new Avalonia.Controls.Shapes.Ellipse
            {
                Fill = Ui.Res("Fill"), Stroke = Ui.Color(kind), StrokeThickness = kind == "none" ? 0 : 2
            });
            bubble.Children.Add(Ui.Icon(icon, 22, Ui.Res("Fg"), 1.7));
            var mark = Ui.Mark(kind, 16);
            mark.HorizontalAlignment = HorizontalAlignment.Right;
            mark.VerticalAlignment = VerticalAlignment.Bottom;
            if (kind != "none") bubble.Children.Add(mark);

            var box = Ui.VStack(3, bubble, Ui.Text(title, "h3"),
                Ui.Text(val, null, 13, FontWeight.SemiBold, Ui.Color(kind)), Ui.Text(line, "tiny"));
            foreach (var ch in box.Children)
            {
                // Text blocks are stretched and center-aligned so wrapped lines stay centered in
                // their column; other children are only centered.
                if (ch is TextBlock tb) { tb.TextAlignment = TextAlignment.Center; tb.HorizontalAlignment = HorizontalAlignment.Stretch; }
                else ch.HorizontalAlignment = HorizontalAlignment.Center;
            }
            Grid.SetColumn(box, i);
            stages.Children.Add(box);
        }

        var trailBorder = new Border
        {
            Height = 2, Background = allOk ? Ui.Res("Green") : Ui.Res("Line"),
            // เส้นต่อเนื่องแบบเรียบ — opacity ต่ำ + พื้นหลังเป็นสี่เหลี่ยม ไม่ใช่ dash
            Margin = new Avalonia.Thickness(60, 0, 60, 0), VerticalAlignment = VerticalAlignment.Top,
            Opacity = 0.5
        };
        // This second margin replaces the one set in the initializer. The trail is added to host
        // before stages, so it draws under the bubbles; the top offset of 22 puts the 2-pixel line
        // across the middle of the 46-pixel bubbles.
        trailBorder.Margin = new Avalonia.Thickness(60, 22, 60, 0);
        var host = new Grid();
        host.Children.Add(trailBorder);
        host.Children.Add(stages);

        var sec = Ui.Section("เส้นทางของรูป", host, acc);
        // onSite is always true, so the "all fine" pill depends only on allOk.
        return onSite && allOk ? WithPill(sec, "ปกติทุกจุด", "ok") : sec;
    }

    /// <summary>
    /// Appends a pill to the section's heading area by walking the section's child tree.
    /// </summary>
    private static Border WithPill(Border section, string text, string level)
    {
        // The pill is added only if the section has the nested shape checked here (StackPanel,
        // first child Grid, its first child StackPanel); any other shape returns the section
        // unchanged.
        if (section.Child is StackPanel panel && panel.Children[0] is Grid g && g.Children[0] is StackPanel left)
            left.Children.Add(Ui.Pill(text, level));
        return section;
    }

    /// <summary>บล็อค ระบบ: กล้อง Wi‑Fi(FTP) + พื้นที่สตูดิโอ (พื้นที่ และ จำนวนงาน กรอบเดียวกัน คนละชุดค่า)</summary>
    private Control SystemCard(StudioInfo? s, List<OverviewJob> jobs)
    {
        var rt = H.Rt;

        var page = Ui.VStack(10);

        // แถวกล้อง Wi‑Fi(FTP): ซ้าย=กล้อง · กลาง=ข้อความ · ขวา=ปุ่ม → หน้า มาตรฐาน
        var camRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        // FTP branch order: disabled is none; enabled but not listening is warn with the last
        // error; listening with no live sessions is info; one or more live sessions is ok.
        var ftp = rt.Ftp; var fs = ftp.Stats; var ftpOn = rt.Settings.FtpEnabled;
        string ftpKind, ftpTitle, ftpLine;
        if (ftpOn)
        {
            if (!ftp.Listening) { ftpKind = "warn"; ftpTitle = "กล้อง Wi‑Fi (FTP) · เปิดพอร์ตไม่ได้"; ftpLine = ftp.LastError.Length > 0 ? ftp.LastError : "โปรแกรมลองใหม่เอง"; }
            else if (fs.LiveSessions <= 0) { ftpKind = "info"; ftpTitle = "กล้อง Wi‑Fi (FTP) · พร้อมรับ";
                ftpLine = fs.ReceivedToday > 0 ? $"รับวันนี้ {fs.ReceivedToday} รูป · ตอนนี้กล้องไม่ได้ต่อ" : "รอกล้องต่อเข้ามา · กรอก 4 ค่าในกล้องที่หน้า โหมด FTP"; }
            else { ftpKind = "ok"; ftpTitle = $"กล้อง Wi‑Fi ต่ออยู่ {fs.LiveSessions} ตัว";
                ftpLine = $"รับวันนี้ {fs.ReceivedToday} รูป" + (fs.LastReceived is { } lr ? " · ล่าสุด " + Ui.Ago(lr, H.Now) : ""); }
        }
        else { ftpKind = "none"; ftpTitle = "กล้อง Wi‑Fi (FTP) · ปิด"; ftpLine = "รูปมาทาง Lightroom (ต่อสาย) · เปิดเมื่อมีกล้อง Wi‑Fi"; }
        camRow.Children.Add(Ui.IconBubble("camera", ftpKind, size: 32));
        var mid = Ui.VStack(0, Ui.Text(ftpTitle, "h3"), Ui.Text(ftpLine, "muted"));
        Grid.SetColumn(mid, 1);
        camRow.Children.Add(mid);
        var dest = Ui.Btn(ftpOn ? "โหมด FTP ›" : "เปิดโหมด FTP", () => H.Go("ftp"), "sm");
        Grid.SetColumn(dest, 2);
        camRow.Children.Add(dest);
        page.Children.Add(camRow);
        page.Children.Add(Ui.Sep());

        // พื้นที่สตูดิโอ + จำนวนงาน · กรอบเดียวกัน คนละชุดค่า
        var limits = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 14 };
        int max = s?.Limits.MaxJobs ?? 0;
        // ไม่หลอกไว้ที่ 1/max — เซิร์ฟท็อปเปอ์ ได้ activeJobsCount สร้าง list ทีหลังไม่ทัน · newest-first นับ job ที่ getJob เห็น
        int have = jobs.Count(j => j.Active);
        if (have == 0 && s != null) have = s.JobsActive;
        // Example: with max 10, 9 open jobs reach 10 × 0.9 and give warn, 10 or more give bad; a
        // max of 0 means no limit, so the kind is ok and the bar fraction is 0.
        string jobsKind = max > 0 && have >= max ? "bad" : max > 0 && have >= max * 0.9 ? "warn" : "ok";
        limits.Children.Add(Meter("งานที่เปิด", have.ToString(), max > 0 ? $"/ {max} งาน" : "",
            max > 0 ? have / (double)max : 0, jobsKind,
            max > 0 ? $"เปิดได้อีก {Math.Max(0, max - have)} งาน" : "ไม่จำกัด",
            "งานที่ถึงวันลบแล้วไม่นับ · งานเต็ม = ลบงานเก่าก่อน หรือขอแอดมินเพิ่ม",
            icon: "grid"));

        // Usage becomes a fraction only when a positive byte limit exists and the studio is not
        // unlimited; otherwise pct2 stays 0 and kind2 is ok.
        long used = s?.UsageBytes ?? 0, max2 = s?.Limits.MaxBytes ?? 0;
        bool unlim = s?.Unlimited == true;
        double pct2 = max2 > 0 && !unlim ? used / (double)max2 : 0;
        // Example: 85 GB used of 100 GB gives 0.85, warn; 95 GB or more gives bad.
        string kind2 = pct2 >= 0.95 ? "bad" : pct2 >= 0.8 ? "warn" : "ok";
        // The limit is shown in whole gigabytes: 107374182400 bytes divided by 1024 three times
        // gives 100 GB.
        var storage = Meter("พื้นที่สตูดิโอ", Ui.Gb(used), unlim ? "ไม่จำกัด" : max2 > 0 ? $"/ {max2 / 1024.0 / 1024 / 1024:F0} GB" : "",
            pct2, kind2,
            unlim ? "" : (max2 > 0 ? $"เหลือ {Ui.Gb(Math.Max(0, max2 - used))} · ใช้ไป {pct2 * 100:F0}%" : ""),
            "พื้นที่ของสตูดิโอนี้ · ลบงานเก่าในหน้าจัดการงาน เพื่อคืนพื้นที่", icon: "cloud");
        Grid.SetColumn(storage, 1);
        limits.Children.Add(storage);
        page.Children.Add(limits);

        var btn = Ui.Btn("ตั้งค่า ›", () => H.Go("settings"), "link");
        // The subtitle shows the studio name only when a studio is present.
        return Ui.Section("ระบบ", page, btn, s != null ? "สตูดิโอ: " + s.Name : null);
    }

    /// <summary>Meter ยืม class จาก handoff (.callout-row/.label-big/.progress) — สีตรงกับ callout เดิม</summary>
    private static Control Meter(string title, string value, string of,
        double pct, string level, string line1, string line2, string icon)
    {
        // แถวหัว: [ วงกลม 26 ] ชื่อ · ชิปชิดขวา  (callout-row = icon + body + accessory)
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8 };
        head.Children.Add(Ui.IconBubble(icon, "info"));
        var t = Ui.Text(title, "h3");
        Grid.SetColumn(t, 1);
        head.Children.Add(t);
        // The chip text follows level: ok, warn, and any other level is shown as full.
        var chip = Ui.Pill(level == "ok" ? "ปกติ" : level == "warn" ? "ใกล้เต็ม" : "เต็ม", level);
        Grid.SetColumn(chip, 2);
        head.Children.Add(chip);

        var big = Ui.HStack(6, Ui.Text(value, size: 28, weight: FontWeight.Bold),
            Ui.Text(of, "muted"));
        ((big.Children[1] as TextBlock)!).VerticalAlignment = VerticalAlignment.Bottom;

        // progress track (.flex) = สี่เหลี่ยมขอบมน — ไม่ใช้แคปซูล
        var bar = new Grid { Height = 6, Margin = new Avalonia.Thickness(0, 4, 0, 6) };
        bar.Children.Add(new Border { Background = Ui.Res("Fill2"), CornerRadius = new Avalonia.CornerRadius(3) });
        // The fill width is measured against a fixed 300-pixel scale and clamped: pct 0.5 gives
        // 150, pct 1.4 gives 300, and pct 0 still gives a 4-pixel stub.
        bar.Children.Add(new Border
        {
            Background = Ui.Color(level), CornerRadius = new Avalonia.CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Left, Width = Math.Max(4, 300 * Math.Min(1, pct))
        });

        var page = Ui.VStack(4, head, big, bar, Ui.Text(line1, "muted"), Ui.Text(line2, "tiny"));
        return new Border { Child = page, Padding = new Avalonia.Thickness(4) };
    }

    /// <summary>รูปที่เพิ่งขึ้นคลาวด์ — รูปจริงจากโฟลเดอร์ · ล่าสุดตัวบนสุด (2 เท่า) แตะแล้วขึ้นแกลเลอรี ห้ามช่องว่าง</summary>
    private Control RecentCard(IReadOnlyList<(string Path, DateTime At, string Job)> recent, DateTime now, int total)
    {
        var page = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,*,*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 8, RowSpacing = 8
        };
        // recent must hold at least one item; Build only calls this when Count is above zero.
        var big = recent[0];
        // The 230-high big tile spans both rows: two small rows of 110 plus 8 spacing make 228, so
        // the two columns line up closely.
        var bigTile = Tile(big.Path, 230);
        // Tile always returns a Border, so the gradient, latest chip and file note are always
        // layered over the big image.
        if (bigTile is Border bt)
        {
            var note = Ui.VStack(2, Ui.Text(System.IO.Path.GetFileName(big.Path), null, 14, FontWeight.SemiBold, Brushes.White),
                Ui.Text($"ขึ้นแกลเลอรีเมื่อ {Ui.Hms(big.At)} · {Ui.Ago(big.At, now)} · {big.Job}", null, 12, null, Brushes.White));
            note.VerticalAlignment = VerticalAlignment.Bottom; note.Margin = new Avalonia.Thickness(10);
            var chipBig = Ui.Pill("ล่าสุด", "info");
            chipBig.Background = Ui.Res("Accent"); ((chipBig.Child as TextBlock)!).Foreground = Brushes.White;
            chipBig.HorizontalAlignment = HorizontalAlignment.Left; chipBig.VerticalAlignment = VerticalAlignment.Top;
            chipBig.Margin = new Avalonia.Thickness(10);
            // overlay เลเยอร์ 3 ชั้น (รูป · gradient · ชิป/หมายเหตุ) — Child เดิมถูกหุ้ม ไม่ใช้ Child ของ Border ตรง ๆ
            Overlay(bt, new Border
            {
                CornerRadius = new Avalonia.CornerRadius(10),
                Background = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops = { new GradientStop(Colors.Transparent, 0.4), new GradientStop(Avalonia.Media.Color.Parse("#99000000"), 1) } }
            }, chipBig, note);
        }
        Grid.SetRowSpan(bigTile, 2);
        page.Children.Add(bigTile);

        // At most six small tiles, three per row in columns 1 to 3: i = 1 goes to column 1 row 0,
        // i = 4 to column 1 row 1, i = 6 to column 3 row 1.
        for (int i = 1; i < Math.Min(7, recent.Count); i++)
        {
            var c = Tile(recent[i].Path, 110);
            var badge = new Border { Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#99000000"), 1), CornerRadius = new Avalonia.CornerRadius(6) };
            badge.Padding = new Avalonia.Thickness(6, 1); badge.Child = Ui.Text(Ui.Hm(recent[i].At), null, 11, null, Brushes.White);
            badge.HorizontalAlignment = HorizontalAlignment.Right; badge.VerticalAlignment = VerticalAlignment.Bottom; badge.Margin = new Avalonia.Thickness(6);
            if (c is Border b2) Overlay(b2, badge);
            Grid.SetColumn(c, 1 + (i - 1) % 3); Grid.SetRow(c, (i - 1) / 3);
            page.Children.Add(c);
        }
        // When the job list counts no photos, the button falls back to an open-gallery label.
        var btn = Ui.Btn(total > 0 ? $"ดูทั้งหมด {total} รูป ›" : "เปิดแกลเลอรี ›", () => H.Go("web"), "link");
        // The subtitle counts at most 7, matching the tiles drawn even if more items were passed
        // in.
        return Ui.Section("รูปที่เพิ่งขึ้นคลาวด์", page, btn, $"{Math.Min(7, recent.Count)} รูปล่าสุด");
    }

    /// <summary>overlay เลเยอร์บนของ Border โดย "ไม่ใช้ Child ของ Border ตรง ๆ" — Child เดิมถูกหุ้มเป็น Layer 0 แล้ว overlay ใส่บน Grid ทั้งชุด (รูป + gradient + ชิป/หมายเหตุ)</summary>
    private static void Overlay(Border b, params Control[] layers)
    {
        // ห้ามรับ Child เดิมเป็น Control parent เก่า — ถอด Child ของ Border ก่อน แล้วหุ้มใน Grid เพื่อ overlay เลเยอร์บน
        var c = b.Child; b.Child = null;
        var g = new Grid();
        if (c != null) g.Children.Add(c);
        // Layers are added after the old content, so later ones draw on top: in RecentCard the
        // gradient, then the chip and the note.
        foreach (var l in layers) g.Children.Add(l);
        b.Child = g;
    }

    private static Control Tile(string path, double h)
    {
        // When no bitmap comes back the tile shows a placeholder icon on the fill color, so
        // missing files keep the grid shape.
        var bmp = Ui.Thumb(path, 480);
        Control img = bmp != null
            ? new Avalonia.Controls.Image { Source = bmp, Stretch = Stretch.UniformToFill }
            : new Grid { Background = Ui.Res("Fill"), Children = { Ui.Icon("photo", 28, Ui.Res("Fg3"), 1.4) } };
        // ClipToBounds with the corner radius crops UniformToFill images to the rounded tile.
        return new Border { Height = h, CornerRadius = new Avalonia.CornerRadius(10), ClipToBounds = true, Background = Ui.Res("Fill"), Child = img };
    }

    private Control TodayCard(UploaderSnapshot sn)
    {
        // Reads the day usage afresh with the current time, the same source RouteCard uses for its
        // latency text.
        var day = H.Rt.Uploader.UsagePeek(H.Now);
        var nums = Ui.HStack(22,
            Ui.VStack(0, Ui.Text(sn.UploadedToday.ToString(), size: 30, weight: FontWeight.Bold),
                Ui.Text("ส่งวันนี้ (รูป)", "muted")),
            Ui.VStack(0, Ui.Text(sn.Failed24h.ToString(), size: 30, weight: FontWeight.Bold,
                    fg: sn.Failed24h > 0 ? Ui.Res("Red") : Ui.Res("Green")),
                Ui.Text("ล้มเหลว", "muted")),
            Ui.VStack(0, Ui.Text(sn.Pending.ToString(), size: 30, weight: FontWeight.Bold,
                    fg: sn.Pending > 0 ? Ui.Res("Orange") : Ui.Res("Fg")),
                Ui.Text("รอส่ง", "muted")));
        // Lmax of 0 or less, or above 300, is shown as no photos today; otherwise the range runs
        // from L50 (or Lmax when L50 is not positive) to Lmax, plus the longest stall.
        var tip = Ui.Text(day.Lmax <= 0 || day.Lmax > 300
            ? "ยังไม่มีรูปวันนี้"
            : $"รูปถึงเว็บภายใน {(day.L50 > 0 ? day.L50 : day.Lmax)}–{day.Lmax} วิ · ค้างนานสุด {day.Stall} วิ", "tiny");
        // กรอบนับรูป 24 ชม. คนละกรอบกับคิว (ค้าง 0) — ไม่ปะปน
        return Ui.Section("วันนี้", Ui.VStack(8, nums, tip), Ui.Btn("การส่งรูป ›", () => H.Go("sync"), "link"));
    }

    private Control ActivityCard(ObveTec.Core.Runtime.AppRuntime rt)
    {
        // Takes the last six log lines and reverses them, so the newest line is on top.
        var lines = rt.Log.TakeLast(6).Reverse().ToList();
        var page = Ui.VStack(6);
        if (lines.Count == 0) page.Children.Add(Ui.Text("ยังไม่มีความเคลื่อนไหว", "muted"));
        foreach (var ln in lines)
        {
            // A leading warning sign gives warn, an up arrow or check gives ok, anything else
            // info; the level picks both the icon and its color.
            var lv = ln.StartsWith("⚠") ? "warn" : ln.StartsWith("↑") || ln.StartsWith("✓") ? "ok" : "info";
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
            row.Children.Add(Ui.IconBubble(lv == "ok" ? "cloud-up" : lv == "warn" ? "bang" : "i", lv));
            // TrimStart removes any run of the three markers and spaces, so the marker is not
            // shown again beside its icon.
            var t = Ui.Text(ln.TrimStart('⚠', '↑', '✓', ' '), null, 13);
            Grid.SetColumn(t, 1);
            row.Children.Add(t);
            page.Children.Add(row);
        }
        return Ui.Section("ความเคลื่อนไหว", page, Ui.Btn("บันทึกทั้งหมด ›", () => H.Go("sync"), "link"));
    }
}
