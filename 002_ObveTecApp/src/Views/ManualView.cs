/*
 * Shows the guide page in one of two modes: the web guide embedded in a WebView2 host under a bar
 * of quick-jump buttons, or, when WebView2 is unsupported or embedding has failed, a built-in
 * guide with a topic menu and numbered steps. Fill decides which mode Build produces, and Key
 * returns a string that changes with that mode. A failure reported by the host is passed to the UI
 * thread, where it sets embedFailed and repaints, so the next Build falls back to the built-in
 * guide. Choosing a topic stores its Id in topic and repaints, and Build then draws that topic's
 * steps.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace ObveTec.App.Views;

/// <summary>หน้าคู่มือ — ไม่มี WebView2 Runtime หรือฝังไม่สำเร็จ ตกไปโหมดแนะนำ</summary>
public sealed class ManualView : PageView
{
    /// <summary>
    /// Holds the Id of the selected entry in Topics. It is only ever set from a Topics Id, and it
    /// must match one, because Build looks it up with First, which throws when nothing matches.
    /// </summary>
    private string topic = "start";

    /// <summary>
    /// Replaced on every BuildEmbedded call. The quick buttons read this field when clicked and use
    /// ?., so a null host makes a click do nothing.
    /// </summary>
    private WebView2Host? host;
    /// <summary>ฝั่ง native โยน exception → สลับแสดงโหมดแนะนำ</summary>
    private bool embedFailed;

    /// <summary>ฝัง WebView2 พร้อมแถบเมนูเรียกหัวข้อในหน้าเว็บ — ล้มเหลว/ไม่มี Runtime = การ์ดแนะนำ</summary>
    protected override bool Fill => !embedFailed && WebView2Host.Supported;

    /// <summary>
    /// In fallback mode the string combines the selected topic and the scale, so a topic change
    /// gives a new key. In embedded mode the web page handles its own navigation, so the topic is
    /// left out and the origin is used instead.
    /// </summary>
    protected override string Key()
        => !Fill ? (topic + "|" + H.Scale) : ("embed|" + H.Rt.Settings.Origin + "|" + H.Scale);

    private Control BuildEmbedded()
    {
        var origin = H.Rt.Settings.Origin;
        // The quick buttons reuse this exact URL, adding fragments such as "#faq" or "#lightroom"
        // to jump within the web page.
        var url = origin + "/guide?os=win";

        // The title sits in the star column and fills the remaining width; the buttons go into the
        // Auto column on the right.
        var bar = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new Thickness(20, 12, 20, 8) };
        bar.Children.Add(Ui.HStack(10, Ui.Text("คู่มือ", "h1"), Ui.Text("คู่มือสมาชิกบนเว็บ · แท็บ Windows", "muted")));
        var quick = Ui.HStack(6,
            Ui.Btn("แก้ปัญหา", () => host?.Navigate(url + "#faq"), "sm"),
            Ui.Btn("ตั้ง Lightroom", () => host?.Navigate(url + "#lightroom"), "sm"),
            Ui.Btn("กลับหัวข้อแรก", () => host?.Navigate(url), "sm", Ui.Icon("home", 13)),
            Ui.Btn("เปิดในเบราว์เซอร์", () => H.OpenUrl(url), "sm", Ui.Icon("external", 13)));
        Grid.SetColumn(quick, 1);
        bar.Children.Add(quick);

        // Browser data is kept in a "webview2" folder under AppData, and H.OpenUrl is handed to
        // the host as a callback.
        host = new WebView2Host(url, origin, "", Path.Combine(H.Rt.Paths.AppData, "webview2"), H.OpenUrl);
        host.Failed += why =>
        {
            // Post queues the change on the UI thread, so the field is set and the repaint happens
            // there whichever thread raised Failed.
            Dispatcher.UIThread.Post(() =>
            {
                // Nothing in this class resets the flag, so once set, Fill stays false and the
                // page keeps the built-in guide.
                embedFailed = true;
                H.Repaint();
            });
        };

        // The border is drawn only on the top and left, with a rounded top-left corner;
        // ClipToBounds keeps the host inside that corner.
        var frame = new Border
        {
            Child = host,
            Background = Brushes.White,
            BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(1, 1, 0, 0),
            CornerRadius = new CornerRadius(14, 0, 0, 0), ClipToBounds = true
        };

        // The Auto row takes the bar's height and the star row gives the browser frame all the
        // remaining space.
        var grid = new Grid { RowDefinitions = new("Auto,*") };
        grid.Children.Add(bar);
        Grid.SetRow(frame, 1);
        grid.Children.Add(frame);
        return grid;
    }

    /// <summary>
    /// Each tuple has four parts: Id is matched against topic, Title labels the menu button, Anchor
    /// is the fragment for the web link, and Lines become the numbered steps. Anchors do not always
    /// equal Ids; for example "fix" uses "faq", the same fragment as the embedded troubleshooting
    /// button.
    /// </summary>
    private static readonly (string Id, string Title, string Anchor, string[] Lines)[] Topics =
    [
        ("start", "เริ่มต้น", "win-setup", [
            "ใส่รหัสเชิญ → ยอมรับข้อตกลง → โปรแกรมติดตั้งปลั๊กอิน + สร้างโฟลเดอร์ Pictures\\Tether_IN · Syvenia_OUT ให้เอง",
            "ถ้า Lightroom เปิดอยู่ตอนติดตั้ง ปิดแล้วเปิดใหม่ 1 ครั้ง ปลั๊กอินถึงจะโผล่ที่ File → Plug-in Extras",
            "ปล่อยโปรแกรมเปิดไว้ระหว่างงาน · ปิดหน้าต่างได้ (ไปอยู่ที่ถาดระบบ) แต่อย่ากด ออกจากโปรแกรม",
        ]),
        ("lightroom", "ตั้ง Lightroom", "lightroom", [
            "File → Tethered Capture → Start Tethered Capture… · Session Name = ชื่องาน · ไม่ติ๊ก Segment Photos By Shots",
            "Destination → Pictures\\Tether_IN · ถ่าย 1 รูปให้โฟลเดอร์งานเข้าแคตตาล็อก",
            "File → Plug-in Extras → Syvenia Auto Export — เปิดหน้าควบคุม · ① เลือก Tether_IN ทั้งโฟลเดอร์ · ③ 2048 px / 80 · กด ▶ เริ่ม",
            "ทุกงานใหม่: แค่เปลี่ยน Session Name แล้วถ่ายต่อ ปลั๊กอินเฝ้าอยู่แล้ว",
        ]),
        ("before", "ก่อนวันงาน", "before-day", [
            "เปิด Lightroom + กด ▶ เริ่ม ไว้ก่อน แล้วไปหน้า ก่อนวันงาน กด เริ่มตรวจ → ไฟ 2 ดวงต้องเขียว",
            "ตั้ง Windows ไม่ให้หลับตอนเสียบปลั๊ก (Settings → System → Power & battery → Screen and sleep → Never)",
            "อยากพิมพ์ QR ก่อนวันงาน → โปรเจ็ค & แกลเลอรี → โปรเจ็คใหม่ (ชื่อต้องตรงกับ Session Name)",
        ]),
        ("event", "วันงาน", "event-day", [
            "เสียบสายชาร์จ · เปิดฝาจอไว้ · โปรแกรมเปิดอยู่ (ไอคอนที่ถาดระบบ)",
            "แถบสีบนหน้า ภาพรวม: เขียว = ปกติ · เหลือง = มีเวอร์ชันใหม่/แพ็กเกจใกล้หมด · ส้ม = มีจุดต้องดู · แดง = รูปส่งไม่ได้ แก้ตามข้อความ",
            "ซ่อนรูปที่ไม่สวย: จัดการแกลเลอรี → รูปภาพ → เลือก → ซ่อนจากแขก · ถ่ายเสร็จ → หน้าควบคุม Syvenia กด ■ หยุด",
        ]),
        ("ftp", "กล้อง Wi‑Fi (FTP)", "win-ftp", [
            "หน้า โหมด FTP → เปิดสวิตช์ รับรูปจากกล้อง → ถ้าไฟร์วอลล์ยังไม่เปิดช่อง กด เปิดช่องไฟร์วอลล์ (Windows ถามสิทธิ์แอดมิน 1 ครั้ง)",
            "ในกล้อง: เมนูเครือข่าย → FTP → กรอก 4 ค่าจากหน้า โหมด FTP (ที่อยู่ · พอร์ต · ผู้ใช้ syvenia · รหัส) · เปิด PASV mode · Auto upload · JPEG only",
            "เลือกทาง: ผ่าน Lightroom (ตั้ง Auto Import: Watched = FTP_IN · Move to = Tether_IN) หรือ ส่งขึ้นคลาวด์เลย (ตั้งชื่องาน)",
            "ถ่าย 1 รูปทดสอบ → หน้า โหมด FTP ขึ้น รับวันนี้ 1 · ต่อไม่ติด → สแกน QR เช็คด้วยมือถือ หรือกด ส่งรูปทดสอบ",
            "กล้องกับคอมต้องอยู่ Wi‑Fi วงเดียวกัน — ใช้ hotspot/เราเตอร์ของตัวเอง · เปลี่ยน Wi‑Fi แล้วที่อยู่คอมอาจเปลี่ยน ให้เทียบกับหน้า โหมด FTP ทุกงาน",
        ]),
        ("after", "หลังงาน", "after", [
            "ลิงก์บ่าวสาว: การ์ดงาน → QR → ก๊อปลิงก์บ่าวสาว (ลิงก์ลับ)",
            "วันลบ: ค่าเริ่มต้น 60 วัน · เปลี่ยนได้ที่ปุ่มวันลบบนการ์ดงาน · ถึงวันลบแขกเปิดไม่ได้ รูปในเครื่องยังอยู่",
            "ดิสก์ใกล้เต็ม → ย้ายโฟลเดอร์งานเก่าใน Syvenia_OUT ไปดิสก์นอก อย่าย้ายกลับ",
        ]),
        ("plan", "แพ็กเกจ · ต่ออายุ", "plan", [
            "รายเดือน 299 บาท (30 GB) · รายปี 1,900 บาท (60 GB) · สมาชิกใหม่ทดลองฟรี 15 วัน · รหัสเดียวใช้ได้ 3 เครื่อง",
            "ต่ออายุ: โอนตามข้อมูลในการ์ด แพ็กเกจ (หน้าจัดการงาน) → ส่งสลิปให้แอดมินทาง LINE → แอดมินกดยืนยัน โปรแกรมเห็นเอง",
            "หมดอายุแล้วส่งรูปไม่ได้จนกว่าจะต่ออายุ · รูปรอในเครื่อง ไม่หาย · แขกยังดูงานเดิมได้",
        ]),
        ("fix", "แก้ปัญหา", "faq", [
            "Windows เตือนตอนเปิดโปรแกรม → More info → Run anyway (Smart App Control เปิดอยู่ → ปิดที่ Windows Security → App & browser control)",
            "ไม่เจอเมนู Syvenia ใน Lightroom → ปิด-เปิด Lightroom · ยังไม่เจอ → ตั้งค่า → ติดตั้งปลั๊กอินใหม่",
            "ถ่ายแล้วรูปไม่ขึ้น → ดูเส้นทางของรูปในหน้า ภาพรวม จุดไหนไม่เขียวคือจุดที่ติด · กด ส่งทั้งหมดตอนนี้ 1 ครั้ง",
            "รูปหยุดส่งหลังปิดหน้าต่าง → รุ่นนี้ปิดหน้าต่างแล้วยังส่งต่อ (ถาดระบบ) · ถ้ากด ออกจากโปรแกรม ต้องเปิดใหม่",
            "ติด Wi‑Fi โรงแรม → เปิดเบราว์เซอร์ เข้าเว็บอะไรก็ได้ ล็อกอิน แล้วโปรแกรมส่งต่อเอง",
            "รหัสใช้ไม่ได้ → ขอรหัสใหม่จากแอดมิน → ตั้งค่า → ใส่รหัสใหม่",
        ]),
    ];

    protected override Control Build()
    {
        // When embedding is possible, the built-in guide is not built at all.
        if (Fill) return BuildEmbedded();

        var root = Ui.VStack(14);
        var openBtn = Ui.Btn("เปิดคู่มือเต็มบนเว็บ (แท็บ Windows)",
            () => H.OpenUrl(H.Rt.Settings.Origin + "/guide?os=win"), "accent", Ui.Icon("book", 15, Brushes.White));
        root.Children.Add(Header("คู่มือ", "ฉบับย่อในโปรแกรม · รายละเอียดพร้อมรูปอยู่บนเว็บ", openBtn));

        // เมนูหัวข้อซ้าย + รายการสเต็ปขวา
        var grid = new Grid { ColumnDefinitions = new("200,*"), ColumnSpacing = 14 };

        var menu = Ui.VStack(2);
        // The foreach variable is new on each iteration, so each button's closure keeps its own
        // id.
        foreach (var (id, title, _, _) in Topics)
        {
            var b = Ui.Btn(title, () => { topic = id; H.Repaint(); }, "nav");
            // Adding the "on" class highlights the currently selected topic.
            if (id == topic) b.Classes.Add("on");
            menu.Children.Add(b);
        }
        grid.Children.Add(Ui.Card(menu));

        var cur = Topics.First(t => t.Id == topic);
        var detail = Ui.VStack(10);
        detail.Children.Add(Ui.Text(cur.Title, "h2"));
        for (int i = 0; i < cur.Lines.Length; i++)
        {
            // Column widths are 28 and star: a 24×24 circle badge, then the step text. With
            // zero-based i, the first line shows "1".
            var step = new Grid { ColumnDefinitions = new("28,*"), ColumnSpacing = 8 };
            var num = new Grid { Width = 24, Height = 24 };
            num.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Fill = Ui.Res("Accent") });
            num.Children.Add(Ui.Text((i + 1).ToString(), size: 13, weight: FontWeight.Bold, fg: Brushes.White));
            // Children[1] is the number text, because the ellipse was added first at index 0.
            num.Children[1].HorizontalAlignment = HorizontalAlignment.Center;
            num.Children[1].VerticalAlignment = VerticalAlignment.Center;
            num.VerticalAlignment = VerticalAlignment.Top;
            step.Children.Add(num);
            var t = Ui.Text(cur.Lines[i]);
            Grid.SetColumn(t, 1);
            step.Children.Add(t);
            detail.Children.Add(step);
        }
        detail.Children.Add(Ui.Spacer(4));
        // Builds the link from the topic's Anchor; for example, topic "ftp" opens
        // "/guide?os=win#win-ftp" under the origin.
        detail.Children.Add(Ui.HStack(8, Ui.Btn("ดูหัวข้อนี้บนเว็บ (มีรูป)",
            () => H.OpenUrl(H.Rt.Settings.Origin + "/guide?os=win#" + cur.Anchor),
            null, Ui.Icon("external", 14))));
        var card = Ui.Card(detail);
        Grid.SetColumn(card, 1);
        grid.Children.Add(card);

        root.Children.Add(grid);
        return root;
    }
}
