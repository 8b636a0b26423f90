/*
 * Shows the studio's web projects and galleries in one of two ways. On Windows, while embedding
 * has not failed, it hosts the site's /admin page inside the app. Otherwise it falls back to a job
 * list built from the runtime overview, with buttons that open pages in the external browser.
 * WebView2Host creates a STATIC child window and asynchronously builds a WebView2 environment and
 * controller inside it. It injects a script that stores the team key for the matching origin and
 * sends new-window requests to the external opener. If setup fails, Failed fires once; the page
 * records the reason, turns Fill off and repaints, so Key returns null and Build takes the
 * fallback branch.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Web.WebView2.Core;
using ObveTec.Core.Api;
using ObveTec.Core.Models;

namespace ObveTec.App.Views;

/// <summary>หน้า "โปรเจ็ค & แกลเลอรี" — งานทั้งหมดบนเว็บ / ฝังหน้าเว็บแอดมินในโปรแกรม (WebView2; fallback = เบราว์เซอร์ + รายการงาน)</summary>
public sealed class WebPageView : PageView
{
    // ── WebView2 บนเนทีฟ HWND
    private WebView2Host? host;
    /// <summary>
    /// Set only by the host's Failed handler and never cleared here, so once embedding fails this
    /// view stays in fallback mode.
    /// </summary>
    private bool embedFailed;
    /// <summary>
    /// Reason from Failed, shown as a prefix in the fallback info card when it is non-empty.
    /// </summary>
    private string? failWhy;
    private string? hostKey;

    /// <summary>
    /// Chooses the mode for both Key and Build: embedded only on Windows and only until a failure
    /// is reported.
    /// </summary>
    protected override bool Fill => !embedFailed && WebView2Host.Supported;

    protected override string? Key()
    {
        // Changes whenever the origin, the stored key's hash or H.Scale changes; a missing key
        // contributes an empty segment.
        if (Fill) return $"embed|{H.Rt.Settings.Origin}|{H.Rt.Keys.Read()?.GetHashCode()}|{H.Scale}";
        return null;
    }

    protected override Control Build()
    {
        var rt = H.Rt;
        var origin = rt.Settings.Origin;
        if (Fill) return BuildEmbedded(origin);

        // ── โหมดสำรอง: เปิดในเบราว์เซอร์ + รายการงาน
        var ov = rt.Overview;
        var col = Ui.VStack(14);

        var openBtn = Ui.Btn("เปิดหน้าจัดการงาน (เว็บ)", () => H.OpenUrl($"{origin}/admin"), "accent",
            Ui.Icon("external", 15, Brushes.White));
        var newBtn = Ui.Btn("โปรเจ็คใหม่", () => H.OpenUrl($"{origin}/admin#new"), null, Ui.Icon("qr", 15));
        col.Children.Add(Header("โปรเจ็ค & แกลเลอรี", "งานทั้งหมดของสตูดิโอบนเว็บ · แก้ปก ตั้งค่างาน ซ่อนรูป วันลบ ถังขยะ ทำที่หน้าจัดการงาน",
            newBtn, openBtn));

        // Null overview gives an empty list, but the null case is handled first below, so the
        // empty-list message only shows for a real overview with no jobs.
        var jobs = ov?.Jobs ?? new System.Collections.Generic.List<OverviewJob>();
        // Three messages here: no studio linked, a load error with its Thai text, or still
        // loading.
        if (ov == null)
        {
            col.Children.Add(Ui.Card(Ui.VStack(6,
                Ui.Text(rt.Studio == null
                    ? "ยังไม่ได้เชื่อมกับสตูดิโอ"
                    : (rt.OverviewError != null ? "โหลดรายการงานไม่ได้ — " + rt.OverviewError.Thai : "กำลังโหลดรายการงานจากเว็บ…"), "h3"),
                Ui.Text("รายการงานอัปเดตทุก 1 นาที", "muted"))));
        }
        else if (jobs.Count == 0)
        {
            col.Children.Add(Ui.Card(Ui.VStack(6,
                Ui.Text("ยังไม่มีงานบนเว็บ", "h3"),
                Ui.Text("งานสร้างเองเมื่อรูปแรกของโฟลเดอร์ใน Syvenia_OUT ขึ้นเว็บ · อยากพิมพ์ QR ก่อนวันงาน → โปรเจ็คใหม่ (ชื่อต้องตรงกับ Session Name ใน Lightroom)", "muted"))));
        }
        else
        {
            var list = Ui.VStack(0);
            for (int i = 0; i < jobs.Count; i++)
            {
                // A separator goes before every row except the first, so three jobs give two
                // separators.
                if (i > 0) list.Children.Add(new Border { Classes = { "sep" }, Margin = new Thickness(0, 10) });
                list.Children.Add(JobRow(jobs[i], origin));
            }
            col.Children.Add(Ui.Section("งานทั้งหมด", list,
                Ui.Text("อัปเดต " + Ui.Hm(ov.FetchedAt), "tiny"), $"{jobs.Count} งาน"));
        }

        // Always appended in fallback mode.
        col.Children.Add(Ui.Card(Ui.VStack(6,
            Ui.HStack(8, Ui.Mark("info", 18), Ui.Text("หน้าจัดการงานเปิดในเบราว์เซอร์", "h3")),
            Ui.Text((failWhy is { Length: > 0 } w ? $"ฝังหน้าเว็บในโปรแกรมไม่ได้ ({w}) · " : "") +
                    "ปุ่มทุกปุ่มในหน้านี้เปิด Chrome/Edge ไปหน้าเว็บของ Syvenia (ครั้งแรกเว็บอาจถามรหัสเชิญ — วางรหัสเดียวกัน)", "muted"))));
        return col;
    }

    private Control BuildEmbedded(string origin)
    {
        var rt = H.Rt;
        var url = $"{origin}/admin";
        // Title takes the stretching column and the toolbar sits in the Auto column at the right.
        var outer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(20, 12, 20, 8) };
        outer.Children.Add(Ui.HStack(10,
            Ui.Text("โปรเจ็ค & แกลเลอรี", "h1"), Ui.Text("หน้าจัดการงานของเว็บ · เหมือนแอพ Mac", "muted")));
        var toolbar = Ui.HStack(6,
            Ui.Btn("รีเฟรช", () => host?.Reload(), "sm", Ui.Icon("refresh", 13)),
            Ui.Btn("หน้าแรกของงาน", () => host?.Navigate(url), "sm", Ui.Icon("home", 13)),
            Ui.Btn("เปิดในเบราว์เซอร์", () => H.OpenUrl(url), "sm", Ui.Icon("external", 13)));
        Grid.SetColumn(toolbar, 1);
        outer.Children.Add(toolbar);

        // With no stored key an empty string is injected.
        var key = rt.Keys.Read() ?? "";
        // The WebView2 profile lives under AppData/webview2; H.OpenUrl receives links that ask for
        // a new window.
        host = new WebView2Host(url, origin, key, Path.Combine(rt.Paths.AppData, "webview2"), H.OpenUrl);
        // Failed can be raised from Init's async continuation, so the state change, log line and
        // repaint are posted to the UI thread.
        host.Failed += why => Dispatcher.UIThread.Post(() =>
        {
            embedFailed = true; failWhy = why;
            rt.AppendLog("⚠ ฝังหน้าเว็บไม่ได้: " + why + " — ใช้เบราว์เซอร์แทน");
            H.Repaint();
        });
        // Border only on the top and left with a rounded top-left corner; ClipToBounds keeps the
        // page inside that corner.
        var frame = new Border { Background = Brushes.White, BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(1, 1, 0, 0),
            CornerRadius = new CornerRadius(14, 0, 0, 0), ClipToBounds = true, Child = host };
        var doc = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        doc.Children.Add(outer);
        Grid.SetRow(frame, 1);
        doc.Children.Add(frame);
        return doc;
    }

    /// <summary>
    /// One row per job: cover thumbnail, text details, then action buttons in three columns.
    /// </summary>
    private Control JobRow(OverviewJob j, string origin)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 14 };
        // ภาพปก (จากคลังรูปในเครื่อง — ไม่มีก็ไอคอน)
        var thumb = new Border { Width = 64, Height = 64, CornerRadius = new CornerRadius(10), Background = Ui.Res("Fill"),
            Child = Ui.Icon("photo", 24, Ui.Res("Fg3"), 1.4), ClipToBounds = true };
        // Only the first 40 entries from RecentUploads are searched, matched by folder. With no
        // match the default tuple has a null path and the icon stays.
        var latest = H.Rt.RecentUploads(40).FirstOrDefault(r => r.job == j.Folder);
        // If Ui.Thumb yields nothing the photo icon stays.
        if (latest.path != null && Ui.Thumb(latest.path, 160) is { } bmp)
            thumb.Child = new Image { Source = bmp, Stretch = Stretch.UniformToFill };
        grid.Children.Add(thumb);

        var info = Ui.VStack(2, Ui.HStack(8,
                Ui.Text(j.DisplayTitle, "h2"),
                Ui.Pill(j.Active ? "เปิดให้แขกดู" : "ปิดแล้ว", j.Active ? "ok" : "none")),
            Ui.Text((j.Date.Length > 0 ? j.Date + " · " : "") +
                    $"{j.Photos} รูป · เซฟ {j.Savers} เครื่อง · {Ui.Gb(j.Bytes)}" +
                    (j.DeleteAt is { Length: > 0 } d ? " · ลบ " + ThaiDay.Text(d) : ""), "muted"),
            Ui.Text($"{origin}/e/{j.Code}", "tiny"));
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        // Every action builds its URL from the origin and the job code: /m/{code}#qr, /s/{code},
        // /e/{code} and /m/{code}.
        var acts = Ui.HStack(6,
            Ui.Btn("QR", () => H.OpenUrl($"{origin}/m/{j.Code}#qr"), "sm", Ui.Icon("qr", 13)),
            Ui.Btn("สไลด์โชว์", () => H.OpenUrl($"{origin}/s/{j.Code}"), "sm", Ui.Icon("play", 12)),
            Ui.Btn("แกลเลอรี", () => H.OpenUrl($"{origin}/e/{j.Code}"), "sm"),
            Ui.Btn("ก๊อปลิงก์", () => { H.Copy($"{origin}/e/{j.Code}"); H.Toast("ก๊อปลิงก์แขกแล้ว"); }, "sm", Ui.Icon("link", 13)),
            Ui.Btn("จัดการแกลเลอรี", () => H.OpenUrl($"{origin}/m/{j.Code}"), "sm", Ui.Icon("gear", 13)));
        acts.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(acts, 2);
        grid.Children.Add(acts);
        return grid;
    }
}

/// <summary>
/// WebView2 เนทีฟ HWND บน Windows ·
/// ตอนเริ่ม: ตั้ง localStorage.syveniaStudioKey เป็น "คีย์ทีม" (origin ตรงกับ origin ของระบบเท่านั้น) ·
/// ลิงก์ที่ขอเปิดหน้าต่างใหม่ (target _blank) เปิดเบราว์เซอร์ · fallback ถ้าโหลดไม่ได้ → เรียก Failed
/// </summary>
#pragma warning disable CA1416 // Windows-only by design — นอก Windows ไม่สร้าง (Supported) และใช้โหมดสำรอง (เบราว์เซอร์ + รายการงาน)
public sealed class WebView2Host : NativeControlHost
{
    /// <summary>
    /// Style bits for the host window: a visible child that does not paint over its children.
    /// </summary>
    private const int WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_CLIPCHILDREN = 0x02000000;
    private readonly string url, origin, key, userData;
    private readonly Action<string> openExternal;
    /// <summary>
    /// Zero means no window; Init compares this against its snapshot to detect teardown.
    /// </summary>
    private nint hwnd;
    private Microsoft.Web.WebView2.Core.CoreWebView2Controller? ctrl;
    /// <summary>
    /// Ensures Failed is raised at most once per host.
    /// </summary>
    private bool failed;

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowExW(int exStyle, string cls, string name, int style,
        int x, int y, int w, int h, nint parent, nint menu, nint inst, nint param);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint hwnd);

    public event Action<string>? Failed;
    public event Action? Ready;
    public static bool Supported => OperatingSystem.IsWindows();
    /// <summary>
    /// True from when Init stores the controller until DestroyNativeControlCore clears it.
    /// </summary>
    public bool IsReady => ctrl != null;

    public WebView2Host(string url, string origin, string key, string userData, Action<string> openExternal)
    { this.url = url; this.origin = origin; this.key = key; this.userData = userData; this.openExternal = openExternal; }

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        // After reporting failure, the base handle is returned so Avalonia still gets a native
        // control.
        if (!Supported) { Fail("ไม่ใช่ Windows"); return base.CreateNativeControlCore(parent); }
        hwnd = CreateWindowExW(0, "STATIC", "", WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN, 0, 0, 10, 10, parent.Handle, nint.Zero, nint.Zero, nint.Zero);
        if (hwnd == nint.Zero) { Fail("สร้างหน้าต่างย่อยไม่ได้"); return base.CreateNativeControlCore(parent); }
        // Not awaited; Init catches its own exceptions and reports them through Fail.
        _ = Init();
        return new PlatformHandle(hwnd, "HWND");
    }

    private async Task Init()
    {
        try
        {
            Directory.CreateDirectory(userData);
            // Snapshot of the window this Init belongs to.
            var h = hwnd;
            var env = await CoreWebView2Environment.CreateAsync(null, userData, null);
            // Leaving the page destroys the window while these wait. Init then ends quietly, and a
            // controller that comes too late is closed.
            if (hwnd != h) return;
            var c = await env.CreateCoreWebView2ControllerAsync(h);
            if (hwnd != h) { c.Close(); return; }
            ctrl = c;
            ctrl.DefaultBackgroundColor = System.Drawing.Color.White;
            var wv = ctrl.CoreWebView2;
            // DevTools, the status bar and default context menus are turned off, while zoom
            // controls stay on.
            wv.Settings.AreDevToolsEnabled = false;
            wv.Settings.IsStatusBarEnabled = false;
            wv.Settings.AreDefaultContextMenusEnabled = false;
            wv.Settings.IsZoomControlEnabled = true;
            // คีย์ทีม: ฝังในทุกหน้าของ origin นี้
            await wv.AddScriptToExecuteOnDocumentCreatedAsync(KeyScript());
            // target=_blank / หน้าต่างใหม่ → เปิดเบราว์เซอร์แทน
            wv.NewWindowRequested += (_, e) => { e.Handled = true; openExternal(e.Uri); };
            // Earlier size changes returned early while ctrl was null, so the bounds are applied
            // once here before navigating.
            Resize();
            wv.Navigate(url);
            // Raised once navigation has started, not when the page has loaded.
            Ready?.Invoke();
        }
        catch (Exception ex) { Fail(ex.Message); }
    }

    /// <summary>
    /// JsonSerializer.Serialize turns origin and key into quoted JavaScript string literals. The
    /// script writes syveniaStudioKey and removes syveniaAdminKey only when the page origin
    /// matches, and it swallows any storage error.
    /// </summary>
    private string KeyScript() =>
        $"(function(){{try{{if(location.origin==={JsonSerializer.Serialize(origin)}){{localStorage.setItem('syveniaStudioKey',{JsonSerializer.Serialize(key)});localStorage.removeItem('syveniaAdminKey');}}}}catch(e){{}}}})();";

    /// <summary>
    /// Later calls are ignored once failed is set.
    /// </summary>
    private void Fail(string why) { if (!failed) { failed = true; Failed?.Invoke(why); } }

    protected override void OnSizeChanged(SizeChangedEventArgs e) { base.OnSizeChanged(e); Resize(); }
    private void Resize()
    {
        if (ctrl == null) return;
        try
        {
            // Bounds are in device-independent units but the controller needs physical pixels:
            // 800×600 at scale 1.5 gives 1200×900, clamped to at least 1×1.
            double s = (VisualRoot as TopLevel)?.RenderScaling ?? 1;
            ctrl.Bounds = new System.Drawing.Rectangle(0, 0, Math.Max(1, (int)(Bounds.Width * s)), Math.Max(1, (int)(Bounds.Height * s)));
        }
        catch { }
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        // With no child window there is nothing of ours to tear down, so the base class handles
        // it.
        if (!Supported || hwnd == nint.Zero) { base.DestroyNativeControlCore(control); return; }
        // The controller is closed before its parent window is destroyed; zeroing hwnd makes a
        // pending Init stop or close its late controller.
        try { ctrl?.Close(); } catch { }
        ctrl = null;
        DestroyWindow(hwnd);
        hwnd = nint.Zero;
    }

    /// <summary>
    /// Both do nothing before the controller exists and swallow any WebView2 error.
    /// </summary>
    public void Navigate(string u) { try { ctrl?.CoreWebView2.Navigate(u); } catch { } }
    public void Reload() { try { ctrl?.CoreWebView2.Reload(); } catch { } }
}
#pragma warning restore CA1416
