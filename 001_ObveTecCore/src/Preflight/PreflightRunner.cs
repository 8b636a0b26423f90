using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ObveTec.Core.Api;
using ObveTec.Core.Ftp;
using ObveTec.Core.Models;
using ObveTec.Core.Runtime;
using ObveTec.Core.Uploader;

namespace ObveTec.Core.Preflight;

/// <summary>
/// Preflight · ตรวจความพร้อมของโน้ตบุ๊กอีเวนต์ก่อนเริ่มรับรูป
/// </summary>
public static class PreflightRunner {
    /// <summary>
    /// Used both as the folder name when the test job is created and as the key released
    /// afterwards, so the create and release calls always refer to the same test job.
    /// </summary>
    public const string TestFolder = "syvenia-preflight";

    /// <summary>ตรวจทุกแถว แล้วสรุปความพร้อมฝั่งรหัส และฝั่ง Lightroom.</summary>
    public static async Task<PfReport> Run(AppRuntime rt, DateTime now) {
        var r = new PfReport { At = now };
        // Rows are appended in a fixed order, and that order matters: the summary texts at the end
        // pick the first failing row among a group. The app row compares the running version with
        // the studio's minimum only when a minimum is set; otherwise it is always ok.
        var items = r.Items;

        // ── code
        if (rt.Studio != null && rt.Studio.Versions.MinApp.Length > 0
            && PluginInstaller.Compare(rt.AppVersion, rt.Studio.Versions.MinApp) < 0)
            items.Add(new PfItem("app", "รุ่นโปรแกรม", $"{rt.AppVersion} · เก่ากว่าขั้นต่ำ {rt.Studio.Versions.MinApp}", PfLevel.bad,
                "ดาวน์โหลดรุ่นใหม่จากหน้า Windows บนเว็บ แล้วติดตั้งทับ"));
        else items.Add(new PfItem("app", "รุ่นโปรแกรม", $"{rt.AppVersion} · รุ่น Windows (ทดสอบ)", PfLevel.ok, null));

        // The branches are checked in priority order: missing key, rejected key, studio info not
        // loaded (showing the web error if one was recorded, else "checking"), and only then
        // studio status. Only the last branch can produce a non-bad level.
        if (!rt.HasKey)
            items.Add(new PfItem("code", "รหัสเชิญ", "ยังไม่ได้ใส่รหัส", PfLevel.bad,
                "ใส่รหัสเชิญ 24 ตัวที่ได้จากแอดมินทาง LINE"));
        else if (rt.BadKey)
            items.Add(new PfItem("code", "รหัสเชิญ", "รหัสใช้ไม่ได้ (ถูกเปลี่ยนหรือถูกลบ)", PfLevel.bad,
                "ขอรหัสใหม่จากแอดมิน แล้วกด ใส่รหัสใหม่ ในหน้า ตั้งค่า"));
        else if (rt.Studio == null)
            items.Add(new PfItem("code", "รหัสเชิญ",
                rt.MeError != null ? $"ติดต่อเว็บไม่ได้ — {rt.MeError.Thai}" : "กำลังตรวจ…", PfLevel.bad,
                "เช็กเน็ต แล้วกด ตรวจอีกครั้ง"));
        else {
            var s = rt.Studio;
            var name = AppRuntime.StatusThai(s);
            // An expired studio is bad whatever its status; otherwise active is ok, closing is
            // warn, and any other status is bad. The fix text points to the plan row when expired
            // and to the admin for anything else.
            var lv = s.Expired ? PfLevel.bad : s.Status switch {
                StudioStatus.active => PfLevel.ok, StudioStatus.closing => PfLevel.warn, _ => PfLevel.bad };
            items.Add(new PfItem("code", "รหัสเชิญ", $"สตูดิโอ: {s.Name} · {name}", lv,
                lv == PfLevel.ok ? null : s.Expired ? "ต่ออายุแพ็กเกจ (ดูแถว แพ็กเกจ)" : "ติดต่อแอดมินทาง LINE"));
        }

        // Without studio info the terms row is only info, which does not block readiness. When the
        // studio does not require acceptance, the accepted version is appended only if it is
        // non-empty.
        if (rt.Studio == null)
            items.Add(new PfItem("pdpa", "ข้อตกลงการใช้งาน", "ตรวจไม่ได้ (ยังอ่านข้อมูลสตูดิโอไม่ได้)", PfLevel.info, null));
        else if (!rt.Studio.PdpaRequired)
            items.Add(new PfItem("pdpa", "ข้อตกลงการใช้งาน",
                "ยอมรับแล้ว" + (rt.Studio.PdpaVersion is { Length: > 0 } v ? $" (ฉบับ {v})" : ""), PfLevel.ok));
        else
            items.Add(new PfItem("pdpa", "ข้อตกลงการใช้งาน", $"ข้อตกลงมีฉบับใหม่ ({rt.Studio.PdpaCurrent}) — อ่านและกดยอมรับ", PfLevel.warn,
                "กด อ่านและยอมรับ ในแถบเตือนหน้า ภาพรวม"));

        // ── plan
        var sub = rt.Studio?.Sub;
        if (sub != null) {
            // Only the expired state is bad, so only an expired plan can block code readiness.
            // Expiring and grace are warnings with renewal advice, and unknown states fall back to
            // info.
            var (lv, name, fix) = sub.State switch {
                SubState.exempt => (PfLevel.ok, "ไม่คิดเงิน", (string?)null),
                SubState.active => (PfLevel.ok, sub.Line, null),
                SubState.trial or SubState.free => (PfLevel.ok, sub.Line, null),
                SubState.expiring => (PfLevel.warn, sub.Line, "ต่ออายุก่อนวันงาน (โอนแล้วส่งสลิปให้แอดมินทาง LINE)"),
                SubState.grace => (PfLevel.warn, sub.Line, "ต่ออายุทันที พ้นช่วงผ่อนผันจะส่งรูปไม่ได้"),
                SubState.expired => (PfLevel.bad, "หมดอายุ · ส่งรูปไม่ได้จนกว่าจะต่ออายุ", "ต่ออายุแล้วแอดมินกดยืนยัน โปรแกรมส่งต่อเอง"),
                _ => (PfLevel.info, sub.Line, null),
            };
            items.Add(new PfItem("plan", "แพ็กเกจ", name, lv, fix));
        }

        // ── device
        var dev = rt.Studio?.Device;
        // The device row is added only when the studio reports device data. A blocked device shows
        // "revoked" wording only for that exact reason, otherwise the seat limit; an unknown used
        // count prints as "?".
        if (dev != null) {
            if (dev.Blocked) items.Add(new PfItem("device", "เครื่องนี้",
                dev.Reason == "revoked" ? "ถูกเพิกถอนสิทธิ์" : $"รหัสนี้ใช้ครบ {dev.Max} เครื่องแล้ว", PfLevel.bad,
                "ให้แอดมินเพิกถอนเครื่องเก่า หรือคืนสิทธิ์ให้เครื่องนี้ แล้วกด ตรวจอีกครั้ง"));
            else items.Add(new PfItem("device", "เครื่องนี้", $"{rt.Device.Name} · ใช้อยู่ {(dev.Used?.ToString() ?? "?")} จาก {dev.Max} เครื่อง",
                PfLevel.ok));
        }

        // ── plugin
        var pv = rt.PluginVersion();
        // Reports a missing plugin as bad. An installed plugin is a warning only when the studio
        // says its version is older, so an unknown studio leaves an installed plugin ok.
        if (pv == null)
            items.Add(new PfItem("plugin", "ปลั๊กอิน Lightroom", "ยังไม่ได้ติดตั้ง", PfLevel.bad,
                "กด ติดตั้งปลั๊กอินใหม่ ในหน้า ตั้งค่า แล้วปิด-เปิด Lightroom"));
        else if (rt.Studio != null && rt.Studio.PluginState == VersionState.older)
            items.Add(new PfItem("plugin", "ปลั๊กอิน Lightroom", $"ติดตั้งแล้ว · เวอร์ชัน {pv} · มีเวอร์ชันใหม่", PfLevel.warn,
                "ดาวน์โหลดโปรแกรมรุ่นใหม่จากหน้า Windows บนเว็บ โปรแกรมจะติดตั้งปลั๊กอินให้เอง"));
        else items.Add(new PfItem("plugin", "ปลั๊กอิน Lightroom", $"ติดตั้งแล้ว · เวอร์ชัน {pv}", PfLevel.ok));

        // ── pluginLog / watching
        var log = PluginLog.Read(rt.Paths.PluginLog, now);
        // The age is NaN when the plugin log has no last entry, which sends control to the else
        // branch below.
        double age = log.Last is { } lastLog ? (now - lastLog).TotalSeconds : double.NaN;
        // The log counts as live when its last entry is at most 45 seconds old and watching is not
        // explicitly false (null passes). Otherwise the row is bad: a log that is present but
        // silent shows whole minutes, for example 130 s gives 2; no entry reads "never seen";
        // watching false reads "stopped".
        if (!double.IsNaN(age) && age <= 45d && log.Watching != false) {
            // A missing export path is treated as matching. SamePath also accepts a subfolder of
            // the first root, so exporting into a job folder inside it still counts as the same
            // place.
            bool same = log.Out == null || SamePath(log.Out, rt.Roots[0]);
            // The age is clamped at zero so a log timestamp slightly ahead of now does not print a
            // negative number of seconds.
            items.Add(same
                ? new PfItem("pluginLog", "Lightroom กำลังเฝ้าโฟลเดอร์", $"กำลังเฝ้า · ล่าสุด {Math.Max(0, (int)age)} วิที่แล้ว", PfLevel.ok)
                : new PfItem("pluginLog", "Lightroom กำลังเฝ้าโฟลเดอร์", $"กำลังเฝ้า · แต่ส่งออกไปที่ {log.Out}", PfLevel.warn,
                    $"ในหน้าควบคุม Syvenia (② ส่ง JPEG ไปที่ไหน) เลือก {rt.Roots[0]}"));
        } else items.Add(new PfItem("pluginLog", "Lightroom กำลังเฝ้าโฟลเดอร์",
            log.Last != null && log.Watching != false ? $"เงียบ {(int)(age / 60d)} นาที" :
            log.Last == null ? "ยังไม่เคยเห็น Lightroom ทำงาน" : "หยุดเฝ้าแล้ว", PfLevel.bad,
            "เปิด Lightroom → File → Plug-in Extras → Syvenia Auto Export — เปิดหน้าควบคุม แล้วกด ▶ เริ่ม"));

        // ── testUpload (เริ่ม "ไม่ผ่าน" แบบ fail-closed · ผ่านถึงนับ)
        var upResult = new PfItem("testUpload", "ส่งรูปทดสอบขึ้นเว็บ", "", PfLevel.bad);
        // Starts false and the row starts bad, so every path that does not set them explicitly
        // fails closed.
        var testUploadOk = false;
        // A blocked device or unaccepted terms skips the test entirely, leaving it bad and not
        // passed. Only an active, unexpired studio actually runs the upload.
        if (rt.Studio != null && ((rt.Studio.Device?.Blocked ?? false) || rt.Studio.TermsBlocked)) {
            upResult.Detail = "ไม่ได้ทดสอบ — " + ((rt.Studio.Device?.Blocked ?? false)
                ? "เครื่องนี้ยังส่งรูปไม่ได้ (ดูแถว เครื่องนี้)" : "ต้องยอมรับข้อตกลงก่อน");
            upResult.Fix = (rt.Studio.Device?.Blocked ?? false)
                ? "ให้แอดมินเพิกถอนเครื่องเก่า แล้วกด ตรวจอีกครั้ง" : "กดยอมรับข้อตกลง แล้วกด ตรวจอีกครั้ง";
        }
        else if (rt.Studio is { Status: StudioStatus.active, Expired: false }) {
            (testUploadOk, upResult) = await TestUpload(rt.Api, now);
        } else if (rt.Studio?.Status == StudioStatus.closing) {
            // Closing is shown as a warning without running the test, yet it counts as passed so
            // code readiness is not blocked.
            upResult.Level = PfLevel.warn;  // งานเดิมยังส่งได้ แต่งานใหม่จะไม่ได้ QR → ไม่ใช่บั๊ก แต่ต้องบอกช่าง
            testUploadOk = true;            // อย่าดับไฟเขียวของงานเดิมเพราะเหตุนี้
            upResult.Detail = "ไม่ได้ทดสอบ — สตูดิโอกำลังปิด: งานเดิมยังส่งได้ แต่งานใหม่จะไม่ได้ QR";
            upResult.Fix = "ติดต่อแอดมิน ถ้าต้องถ่ายงานใหม่";
        }
        else {
            // The remaining cases are no studio info (bad) or an expired or otherwise inactive
            // studio (warn). In all of them testUploadOk stays false, so code readiness fails.
            upResult.Level = rt.Studio == null ? PfLevel.bad : PfLevel.warn;
            upResult.Detail = "ไม่ได้ทดสอบ — " + (rt.Studio == null ? "รหัสยังใช้ไม่ได้" : rt.Studio.Expired ? "แพ็กเกจหมดอายุ"
                : $"สตูดิโอ{AppRuntime.StatusThai(rt.Studio)}");
        }
        // Added once after any branch, so the report always has exactly one testUpload row.
        items.Add(upResult);

        // ── power / lid / login / disk / folder / ftp
        if (WinSys.OnAC() is { } ac) items.Add(ac ? new PfItem("power", "สายชาร์จ", "เสียบไฟอยู่", PfLevel.ok)
            : new PfItem("power", "สายชาร์จ", "ใช้แบตอยู่", PfLevel.warn, "เสียบสายชาร์จตลอดงาน — แบตหมด/เครื่องหลับ = หยุดส่ง"));
        else items.Add(new PfItem("power", "สายชาร์จ", "ตรวจไม่ได้ (เครื่องตั้งโต๊ะ หรือไม่ใช่ Windows)", PfLevel.info,
            null));

        // ฝาปิดตรวจจากระบบไม่ได้ → บอกเป็นขั้นตอนให้ทำเอง
        items.Add(new PfItem("lid", "เครื่องหลับ / ฝาโน้ตบุ๊ก", "ห้ามปิดฝาและห้ามให้เครื่องหลับระหว่างงาน — โปรแกรมกันเครื่องหลับให้เฉพาะตอนเปิดอยู่",
            PfLevel.info, "Settings → System → Power & battery → Screen and sleep → ตอนเสียบปลั๊ก = Never · Control Panel → Power Options → Choose what closing the lid does → Do nothing"));

        // The row is omitted completely where autostart is unsupported, rather than reported as
        // info.
        if (WinSys.Autostart.Supported)
            items.Add(WinSys.Autostart.IsEnabled() ? new PfItem("login", "เปิดโปรแกรมเองตอนเปิดเครื่อง", "เปิดอยู่", PfLevel.ok)
                : new PfItem("login", "เปิดโปรแกรมเองตอนเปิดเครื่อง", "ปิดอยู่", PfLevel.warn, "เปิดสวิตช์ในหน้า ตั้งค่า → เปิดเครื่อง (เครื่องรีสตาร์ทแล้วโปรแกรมกลับมาส่งรูปต่อ)"));

        // The threshold 10L << 30 is 10 GiB, 10,737,418,240 bytes. Free space is shown in GiB with
        // one decimal, for example 5,368,709,120 bytes prints 5.0 GB and is a warning. No row is
        // added when the free space cannot be read.
        if (WinSys.FreeBytes(rt.Paths.Pictures) is { } free)
            items.Add(free >= 10L << 30
                ? new PfItem("disk", "พื้นที่ว่างในเครื่อง", $"ว่าง {free / (double)(1L << 30):F1} GB", PfLevel.ok)
                : new PfItem("disk", "พื้นที่ว่างในเครื่อง", $"ว่าง {free / (double)(1L << 30):F1} GB", PfLevel.warn,
                    "ย้ายโฟลเดอร์งานเก่าใน Syvenia_OUT / Tether_IN ไปดิสก์นอก (อย่าย้ายกลับ)"));

        // The same first root is the target checked by the plugin-log row, so both rows describe
        // one folder.
        var folder = rt.Roots[0];
        items.Add(Directory.Exists(folder)
            ? new PfItem("folder", "โฟลเดอร์ Syvenia_OUT", "พร้อม · โปรแกรมเฝ้าอยู่", PfLevel.ok)
            : new PfItem("folder", "โฟลเดอร์ Syvenia_OUT", "ไม่พบโฟลเดอร์", PfLevel.bad, $"สร้างโฟลเดอร์ {folder} หรือกด ติดตั้งปลั๊กอินใหม่ (โปรแกรมสร้างให้)"));

        // The FTP checks stop at the first problem: disabled is info, a port that will not open is
        // bad (showing the server's last error when present), a possibly blocked firewall is a
        // warning, and only then are ports and address listed.
        if (!rt.Settings.FtpEnabled)
            items.Add(new PfItem("ftp", "ตู้รับไฟล์ FTP (กล้อง Wi‑Fi)", "ปิดอยู่ — ใช้เฉพาะงานที่มีกล้อง Wi‑Fi", PfLevel.info,
                "เปิดสวิตช์ในหน้า โหมด FTP ถ้าจะใช้กล้อง Wi‑Fi"));
        else if (!rt.Ftp.Listening)
            items.Add(new PfItem("ftp", "ตู้รับไฟล์ FTP (กล้อง Wi‑Fi)", "เปิดพอร์ตรับรูปไม่ได้", PfLevel.bad,
                rt.Ftp.LastError.Length > 0 ? rt.Ftp.LastError : "ปิดโปรแกรม FTP ตัวอื่น แล้วปิด-เปิดสวิตช์ในหน้า โหมด FTP"));
        else if (rt.FirewallState is WinSys.Firewall.State.maybeBlocked or WinSys.Firewall.State.blocked)
            items.Add(new PfItem("ftp", "ตู้รับไฟล์ FTP (กล้อง Wi‑Fi)", "เปิดอยู่ · แต่ไฟร์วอลล์ยังไม่เปิดช่อง", PfLevel.warn,
                "หน้า โหมด FTP → กด เปิดช่องไฟร์วอลล์ (Windows ถามสิทธิ์แอดมิน 1 ครั้ง)"));
        else {
            // Only the first LAN address is shown. With no address the row is a warning telling
            // the user to join the camera's Wi‑Fi.
            var ips = FtpServer.LanIps();
            items.Add(new PfItem("ftp", "ตู้รับไฟล์ FTP (กล้อง Wi‑Fi)",
                $"เปิดอยู่ · พอร์ต {string.Join(", ", rt.Ftp.ListeningPorts)} · ที่อยู่ {(ips.Count > 0 ? ips[0] : "ยังไม่ต่อ Wi‑Fi")} · {(rt.FtpRoute == FtpRoute.direct ? $"ส่งเลย → {rt.Ftp.JobFolder}" : $"ผ่าน Lightroom")}",
                ips.Count > 0 ? PfLevel.ok : PfLevel.warn, ips.Count > 0 ? null : "ต่อ Wi‑Fi วงเดียวกับกล้องก่อน แล้วกด ตรวจอีกครั้ง"));
        }

        // A missing row reads as info through Lvl, so an absent plan or device row never blocks
        // readiness. Warnings do not block either; only bad rows and a failed test do.
        r.CodeReady = Lvl("code") != PfLevel.bad && Lvl("pdpa") != PfLevel.bad && Lvl("plan") != PfLevel.bad && Lvl("device") != PfLevel.bad && testUploadOk;
        // When not ready, the first warn or bad row among the code-related ids, in the order
        // added, becomes the summary. The generic text is used only if none qualifies, such as a
        // passing row with a false test flag.
        r.CodeText = r.CodeReady ? "รหัสใช้ได้ · สตูดิโอใช้งานอยู่ · รูปทดสอบขึ้นเว็บแล้ว"
            : items.Where(i => i.Id is "code" or "pdpa" or "plan" or "device" or "testUpload")
                   .Where(i => i.Level is PfLevel.warn or PfLevel.bad)
                   .Select(i => $"{i.Title}: {i.Detail}").FirstOrDefault() ?? "ตรวจไม่ผ่าน";
        // Any plugin level except bad passes, so an older plugin still counts, but the watching
        // row must be exactly ok.
        r.LightroomReady = Lvl("plugin") != PfLevel.bad && Lvl("pluginLog") == PfLevel.ok;
        r.LightroomText = r.LightroomReady ? "ปลั๊กอินติดตั้งแล้ว · กำลังเฝ้าโฟลเดอร์"
            : items.Where(i => i.Id is "plugin" or "pluginLog")
                   .Where(i => i.Level != PfLevel.ok)
                   .Select(i => $"{i.Title}: {i.Detail}").FirstOrDefault() ?? "ตรวจไม่ผ่าน";
        return r;

        // Looks up the first row with the id and treats an absent row as info.
        PfLevel Lvl(string id) => items.FirstOrDefault(i => i.Id == id)?.Level ?? PfLevel.info;
    }

    /// <summary>สร้างงานทดสอบ → ส่งรูปเต็ม + ย่อ → GET รูปบนเว็บ → ลบ + ปล่อยรหัส.</summary>
    public static async Task<(bool Ok, PfItem Item)> TestUpload(WebApi api, DateTime now) {
        // The row starts bad and is reused by every exit path, including the Bad helper, which
        // fills in its text.
        var item = new PfItem("testUpload", "ส่งรูปทดสอบขึ้นเว็บ", "", PfLevel.bad);
        var cr = await api.CreateEvent(TestFolder, JobDate.Text(now));
        if (!cr.Ok) {
            var e = cr.Error!;
            // งานลด/เต็มโควตา: ทดสอบไม่ได้ ≠ ตัวช่างพัง → เหลือง + เหตุจริง · แดงคงไว้สำหรับ "เครื่อง/โปรแกรม"
            if (e.Code is ApiCode.studio_closing or ApiCode.quota_jobs) {
                item.Level = PfLevel.warn;
                item.Detail = (e.Code == ApiCode.quota_jobs ? "งานเต็มโควตา" : "สตูดิโอกำลังปิด") + " — งานเดิมยังส่งได้ แต่งานใหม่จะไม่ได้ QR";
                item.Fix = e.Code == ApiCode.quota_jobs ? "ลบงานเก่าในหน้า โปรเจ็ค & แกลเลอรี หรือติดต่อแอดมิน" : "ติดต่อแอดมิน ถ้าต้องถ่ายงานใหม่";
                return (true, item);
            }
            // Any other create failure returns immediately with an empty step prefix. Nothing was
            // created, so the delete and release at the end are skipped.
            return Bad(e, "");
        }
        var code = cr.Value.meta.Code;
        // The photo name uses whole Unix seconds, for example 100 s after the epoch gives
        // preflight-100.jpg. The photo-list check below matches on this exact name.
        var name = $"preflight-{(long)(now - DateTime.UnixEpoch).TotalSeconds}.jpg";
        var data = TinyJpeg();
        var md5 = WebApi.Md5(data);
        var mtime = (now - DateTime.UnixEpoch).TotalSeconds;
        // Timing starts after the event is created, so the reported milliseconds cover the two
        // uploads and the listing only.
        var t0 = DateTime.UtcNow;
        (bool, PfItem) result;
        // The same bytes and hash are sent twice, with the last argument false for the full image
        // and true for the thumbnail. The thumbnail is attempted only after the full image
        // succeeds.
        var full = await api.Upload(code, name, data, md5, mtime, false);
        if (!full.Ok) result = Bad(full.Error!, "ส่งรูปเต็ม");
        else {
            var thumb = await api.Upload(code, name, data, md5, mtime, true);
            if (!thumb.Ok) result = Bad(thumb.Error!, "ส่งรูปย่อ");
            else {
                var photos = await api.Photos(code);
                // Passing requires the uploaded name to appear in the event's photo list. A
                // successful listing without it is a distinct failure from a failed listing.
                if (photos.Ok && photos.Value!.Any(p => p.Name == name)) {
                    item.Level = PfLevel.ok;
                    item.Detail = $"ขึ้นเว็บแล้ว · {(int)(DateTime.UtcNow - t0).TotalMilliseconds} ms";
                    result = (true, item);
                } else if (photos.Ok) {
                    item.Detail = "ส่งแล้วแต่ไม่เห็นบนเว็บ";
                    item.Fix = "กด ตรวจอีกครั้ง ถ้ายังไม่ได้ ถ่ายหน้าจอส่งแอดมิน";
                    result = (false, item);
                } else result = Bad(photos.Error!, "ตรวจรูปบนเว็บ");
            }
        }
        // ต้องลบทั้งรูป+event แล้วปล่อย job id ทุกครั้งที่สร้างงานทดสอบได้
        await api.DeleteEvent(code, photos: true);
        await api.Release(TestFolder);
        return result;

        (bool, PfItem) Bad(ApiError e, string step) {
            item.Detail = step + "ไม่สำเร็จ — " + e.Thai;
            item.Fix = e.Code == ApiCode.captive ? "เปิดเบราว์เซอร์ ล็อกอิน Wi‑Fi แล้วกด ตรวจอีกครั้ง" : "ลองใหม่อีกครั้ง ถ้ายังไม่ได้ ถ่ายหน้าจอส่งแอดมิน";
            return (false, item);
        }
    }

    private static string Norm(string p) {
        // Normalizes to a full, lowercased path with backslashes and no trailing separator. If
        // GetFullPath throws, it falls back to the trimmed, lowercased input.
        try { return Path.GetFullPath(p.Trim()).TrimEnd('\\', '/').Replace('/', '\\').ToLowerInvariant(); }
        catch { return p.Trim().ToLowerInvariant(); }
    }
    /// <summary>
    /// Not symmetric: a counts as the same when equal to b or inside it. Adding the separator
    /// before StartsWith keeps C:\X\OUT2 from matching C:\X\OUT, while C:\X\OUT\job1 does match.
    /// </summary>
    public static bool SamePath(string a, string b) { var na = Norm(a); var nb = Norm(b); return na == nb || na.StartsWith(nb + "\\"); }

    /// <summary>JPEG 64×48 ที่เข้ารหัสจริง สำหรับรูปทดสอบ.</summary>
    public static byte[] TinyJpeg() {
        // The gradient channel values stay within byte range: red x*4 reaches 252, green 120+y*2
        // reaches 214, and blue 220-x*2 falls to 94.
        using var bm = new SkiaSharp.SKBitmap(64, 48, false);
        for (var y = 0; y < 48; y++) for (var x = 0; x < 64; x++)
            bm.SetPixel(x, y, new SkiaSharp.SKColor((byte)(x * 4), (byte)(120 + y * 2), (byte)(220 - x * 2)));
        using var img = SkiaSharp.SKImage.FromBitmap(bm);
        // Encoded as JPEG at quality 70. The disposable Skia objects are released by the using
        // declarations after the bytes are copied out.
        using var data = img.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 70);
        return data.ToArray();
    }
}
