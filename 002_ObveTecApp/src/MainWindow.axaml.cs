/*
 * Runs the main desktop window: a fixed sidebar of navigation buttons and status lines beside a
 * zoomable content area, with the AppRuntime driven on a five-second timer. Runtime change events,
 * timer ticks, navigation and tray commands all lead into Paint. Paint picks the page to show,
 * forcing the setup page until the key is present and valid and onboarding is done. It also
 * rebuilds the sidebar footer and asks the current page to repaint itself. A FileSystemWatcher on
 * the first runtime root asks for an upload pass when files are created, changed or renamed.
 * Closing only hides the window unless QuitApp set the quitting flag, and the pages call back into
 * the window through IHost.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ObveTec.Core;
using ObveTec.Core.Runtime;
using ObveTec.Core.Uploader;
using static ObveTec.Core.WinSys;
using ObveTec.App.Views;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace ObveTec.App;

public partial class MainWindow : Window, IHost
{
    public static string Version => Assembly.GetEntryAssembly()?.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}" : "0.0.0.0";

    /// <summary>
    /// Builds a runtime on the live paths and the current version, with the plugin folder resolved
    /// under the application's base directory.
    /// </summary>
    public static AppRuntime LiveRuntime()
        => new(AppPaths.Live(), Version, null, null,
            Path.Combine(AppContext.BaseDirectory, "plugin", "Syvenia Auto Export.lrplugin"));

    private readonly AppRuntime rt;
    private readonly DispatcherTimer timer;
    private FileSystemWatcher? fsw;
    /// <summary>
    /// Tab the user asked for; Paint may show a different page, because onboarding overrides it
    /// with "setup".
    /// </summary>
    private string tab = "overview";
    /// <summary>
    /// Set only by QuitApp; the Closing handler reads it to choose between hiding to the tray and
    /// really closing.
    /// </summary>
    private bool quitting;

    private readonly Dictionary<string, PageView> pages = new();
    private readonly Dictionary<string, Button> navButtons = new();
    private readonly ContentControl host = new();
    private readonly LayoutTransformControl zoom = new();
    private readonly StackPanel nav = new() { Spacing = 2 };
    private readonly StackPanel foot = new() { Spacing = 4 };
    private readonly TextBlock sideStudio = Ui.Text("QR SCAN", "muted");
    private readonly Border toast = new Border { IsVisible = false };
    private readonly TextBlock toastText = Ui.Text("", null, 14, FontWeight.SemiBold, Brushes.White);
    private DispatcherTimer? toastTimer;
    private double scale = 1.0;
    /// <summary>
    /// Id of the page currently placed in the host, so Paint swaps host content only when the page
    /// changes.
    /// </summary>
    private string shownTab = "";
    private readonly bool startHidden;

    /// <summary>
    /// Order here is the order of the sidebar buttons, and each id keys both pages and navButtons;
    /// "setup" has no button and is reached only through Go or onboarding.
    /// </summary>
    private static readonly (string id, string label, string icon)[] Tabs =
    {
        ("overview", "ภาพรวม", "grid"),
        ("preflight", "ก่อนวันงาน", "checklist"),
        ("sync", "การส่งรูป", "cloud-up"),
        ("ftp", "โหมด FTP", "camera"),
        ("web", "โปรเจ็ค & แกลเลอรี", "photo"),
        ("manual", "คู่มือ", "book"),
        ("settings", "ตั้งค่า", "gear"),
    };

    public MainWindow() : this(LiveRuntime(), startHidden: false) { }

    public MainWindow(AppRuntime runtime, bool startHidden)
    {
        InitializeComponent();
        this.startHidden = startHidden;
        rt = runtime;
        var s = rt.Settings.FontScale;
        // Accepts a saved scale strictly between 0.5 and 2.0; for example 1.2 is kept, while 0 or
        // 2.0 fall back to 1.0.
        scale = s is > 0.5 and < 2.0 ? rt.Settings.FontScale : 1.0;
        // Post queues Paint on the UI thread, so the runtime may raise Changed from any thread.
        rt.Changed += () => Dispatcher.UIThread.Post(Paint);

        BuildShell();

        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // Each tick re-asserts keep-awake, waits for the runtime tick, then repaints with the new
        // state.
        timer.Tick += async (_, _) => { KeepAwake.Set(true); await rt.Tick(); Paint(); };
        // Paints once before the first awaited tick so the window shows current state at once,
        // then again when the tick finishes.
        Opened += async (_, _) =>
        {
            KeepAwake.Set(true);
            Paint();
            Watch();
            timer.Start();
            await rt.Tick();
            Paint();
        };
        // Unless quitting, cancelling the close keeps the process and the timer running in the
        // tray; only a real quit releases the timer, watcher and keep-awake.
        Closing += (_, e) =>
        {
            if (!quitting)
            {
                e.Cancel = true;
                Hide(); // ปิด = ซ่อนลงถาด ไม่ใช่ฆ่าโปรแกรม
                rt.AppendLog("ซ่อนหน้าต่างลงถาดระบบ · โปรแกรมยังส่งรูปต่อ (เปิดจากไอคอนมุมขวาล่าง)");
                return;
            }
            timer.Stop();
            fsw?.Dispose();
            KeepAwake.Set(false);
        };
        // A hidden start gets no Opened event until the window is shown, so watching and the timer
        // begin here; the first tick is not awaited.
        if (startHidden) { Watch(); timer.Start(); rt.Tick(); }
    }

    public AppRuntime Rt => rt;
    public DateTime Now => DateTime.UtcNow;

    public double Scale
    {
        get => scale;
        set
        {
            // Clamped to 0.85–1.45, so setting 2.0 stores 1.45; the value is saved, applied to the
            // zoom transform, and the current page is repainted.
            scale = Math.Clamp(value, 0.85, 1.45);
            rt.Settings.FontScale = scale;   // จำขนาดข้ามรีสตาร์ท
            rt.Settings.Save();
            zoom.LayoutTransform = new ScaleTransform(scale, scale);
            Paint(force: true);
        }
    }

    /// <summary>
    /// "terms" and "setup" both lead to the setup page; Paint sends setup back to overview once
    /// onboarding is complete.
    /// </summary>
    public void Go(string id)
    {
        if (id == "terms" || id == "setup")
        {
            tab = "setup";
            Paint(force: true);
            return;
        }
        tab = id;
        Paint(force: true);
        // Starts preflight automatically on the first visit only: when a key exists, no result is
        // stored and no run is in progress.
        if (id == "preflight" && rt.Preflight == null && !rt.PreflightRunning && rt.HasKey)
            rt.RunPreflight();
    }

    public void OpenUrl(string url)
    {
        // Shell execution hands the URL to the system's default handler; failures are logged
        // instead of thrown.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { rt.AppendLog("⚠ เปิดเว็บไม่ได้: " + e.Message); }
    }

    public void OpenPath(string path)
    {
        try
        {
            // Creates the folder first so there is always something to open; on non-Windows
            // systems the "open" command is used.
            Directory.CreateDirectory(path);
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo("open", $"\"{path}\"") { UseShellExecute = false });
        }
        catch (Exception e) { rt.AppendLog("⚠ เปิดโฟลเดอร์ไม่ได้: " + e.Message); }
    }

    /// <summary>
    /// Does nothing when no clipboard is available, and swallows clipboard errors.
    /// </summary>
    public async Task Copy(string text)
    {
        try
        {
            var cb = TopLevel.GetTopLevel(this)?.Clipboard;
            if (cb != null) await cb.SetTextAsync(text);
        }
        catch { }
    }

    public void Repaint() => Paint(force: true);

    /// <summary>
    /// A new toast stops the previous timer, so the latest message always stays visible for the
    /// full 3.5 seconds.
    /// </summary>
    public void Toast(string text)
    {
        toastText.Text = text;
        toast.IsVisible = true;
        toastTimer?.Stop();
        toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.5) };
        toastTimer.Tick += (_, _) => { toast.IsVisible = false; toastTimer.Stop(); };
        toastTimer.Start();
    }

    private void BuildShell()
    {
        var g = Shell;
        // Sidebar column is fixed at 236 pixels; the content area takes the rest.
        g.ColumnDefinitions = new ColumnDefinitions("236,*");

        // nav
        var sideInner = new DockPanel { Margin = new Thickness(12, 14, 12, 12) };

        var brand = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(10),
            ClipToBounds = true, Background = Ui.Res("Accent"),
        };
        // If the icon asset fails to load, the brand box keeps only its accent background.
        try
        {
            brand.Child = new Image
            {
                Source = new Bitmap(AssetLoader.Open(new Uri("avares://OBVETEC SCAN/Assets/icon.png"))),
                Stretch = Stretch.UniformToFill,
            };
        }
        catch { }
        var brandRow = Ui.HStack(10, brand, Ui.VStack(0,
            Ui.Text("SYVENIA", null, 18, FontWeight.Bold), sideStudio));
        brandRow.Margin = new Thickness(6, 0, 0, 16);
        DockPanel.SetDock(brandRow, Dock.Top);
        sideInner.Children.Add(brandRow);

        foot.Margin = new Thickness(6, 12, 6, 0);
        DockPanel.SetDock(foot, Dock.Bottom);
        sideInner.Children.Add(foot);

        // The foreach variable is fresh on each pass, so each button's lambda navigates to its own
        // tab id.
        foreach (var (id, label, icon) in Tabs)
        {
            var dot = Ui.Icon(icon, 20, Ui.Res("Fg"), 1.7);
            var b = Ui.Btn(label, () => Go(id), "nav", dot);
            navButtons[id] = b;
            nav.Children.Add(b);
        }
        sideInner.Children.Add(nav); // วางหลัง foot → ยืดกินที่ว่างที่เหลือ

        var side = new Border
        {
            Child = sideInner,
            Background = new SolidColorBrush(Color.Parse("#ECECF0")),
            BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(0, 0, 1, 0),
        };
        g.Children.Add(side);

        // host (zoom)
        zoom.Child = host;
        zoom.LayoutTransform = new ScaleTransform(scale, scale);
        zoom.HorizontalAlignment = HorizontalAlignment.Stretch;
        zoom.VerticalAlignment = VerticalAlignment.Stretch;

        toast.Child = toastText;
        toast.Background = new SolidColorBrush(Color.Parse("#DD1D1D1F"));
        toast.CornerRadius = new CornerRadius(12);
        toast.Padding = new Thickness(16, 10);
        toast.HorizontalAlignment = HorizontalAlignment.Center;
        toast.VerticalAlignment = VerticalAlignment.Bottom;
        toast.Margin = new Thickness(0, 0, 0, 22);

        // Toast sits in the same grid cell as the zoomed content, overlaying it at the bottom, and
        // is not scaled by the zoom.
        var area = new Grid();
        area.Children.Add(zoom);
        area.Children.Add(toast);
        Grid.SetColumn(area, 1);
        g.Children.Add(area);

        // Every page is created once, kept for the window's lifetime and attached to this window
        // as its host.
        pages["overview"] = new OverviewView();
        pages["preflight"] = new PreflightView();
        pages["sync"] = new SendingView();
        pages["ftp"] = new FtpView();
        pages["web"] = new WebPageView();
        pages["manual"] = new ManualView();
        pages["settings"] = new SettingsView();
        pages["setup"] = new OnboardingView();
        foreach (var p in pages.Values) p.Attach(this);
    }

    private void Watch()
    {
        try
        {
            // Only the first root is watched, and it is created if it does not exist yet.
            var root = rt.Roots[0];
            Directory.CreateDirectory(root);
            // Opened runs again each time the window is shown from the tray; one watcher is kept.
            fsw?.Dispose();
            fsw = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            // Deletions are not subscribed; only creates, changes and renames request a pass.
            FileSystemEventHandler h = (_, _) => rt.RequestPass();
            fsw.Created += h; fsw.Changed += h;
            fsw.Renamed += (_, _) => rt.RequestPass();
            fsw.EnableRaisingEvents = true;
        }
        catch (Exception e)
        {
            rt.AppendLog("⚠ เฝ้าโฟลเดอร์ไม่ได้: " + e.Message);
        }
    }

    void Paint() => Paint(force: false);

    void Paint(bool force)
    {
        var st = rt.Studio;
        var snap = rt.Snapshot;

        // Onboarding wins whenever the key is missing, flagged bad, or setup has not been
        // finished.
        var onboarding = !rt.HasKey || !rt.Settings.OnboardingDone || rt.BadKey;
        // For example, tab "sync" without a key shows "setup"; with a valid key and tab "setup",
        // "overview" is shown and tab is reset to it.
        var effective = onboarding ? "setup" : (tab == "setup" ? "overview" : tab);
        if (!onboarding && tab == "setup") tab = "overview";

        sideStudio.Text = st == null ? "QR SCAN · รุ่น Windows" : "QR SCAN · " + st.Name;
        nav.IsVisible = !onboarding;
        nav.Opacity = onboarding ? 0.4 : 1;

        foreach (var (id, b) in navButtons)
        {
            // "on" marks the selected button; checking first avoids adding the class twice.
            if (id == effective) { if (!b.Classes.Contains("on")) b.Classes.Add("on"); }
            else b.Classes.Remove("on");
            // ไอคอน: ดำปกติ · ขาวเมื่อเลือกอยู่
            if (b.Content is StackPanel sp && sp.Children[0] is Avalonia.Controls.Shapes.Path p)
                p.Stroke = id == effective ? Brushes.White : Ui.Res("Fg");
        }

        // ===== sidebar footer
        foot.Children.Clear();
        var banners = rt.Banners();
        // Worst level across all banners: any bad gives "bad", otherwise any warn gives "warn",
        // else "ok".
        var worst = banners.Any(b => b.Level == BannerLevel.bad) ? "bad"
            : banners.Any(b => b.Level == BannerLevel.warn) ? "warn" : "ok";

        var ftp = rt.Ftp;
        var fs = ftp.Stats;
        string fdot; string fline;
        // Reports FTP, in priority order: off, port not open, live camera sessions, pictures
        // received today, or waiting.
        if (rt.Settings.FtpEnabled)
        {
            if (ftp.Listening)
                if (fs.LiveSessions > 0) { fdot = "ok"; fline = $"กล้องต่ออยู่ {fs.LiveSessions} ตัว · {fs.ReceivedToday} รูป"; }
                else if (fs.ReceivedToday > 0) { fdot = "ok"; fline = $"รับรูป FTP · วันนี้ {fs.ReceivedToday} รูป"; }
                else { fdot = "ok"; fline = "รับรูป FTP · รอกล้อง"; }
            else { fdot = "warn"; fline = "รับรูป FTP · เปิดพอร์ตไม่ได้"; }
        }
        else { fdot = "none"; fline = "รับรูป FTP · ปิด"; }
        foot.Children.Add(Ui.HStack(6, Ui.Dot(fdot, 8), Ui.Text(fline, "tiny")));

        {
            string dot2; string line2;
            // Upload status line: no key, paused, or the uploader state, with the pending count
            // shown when idle.
            if (!rt.HasKey) { dot2 = "none"; line2 = "ยังไม่ได้ใส่รหัส"; }
            else if (!rt.Running)
            {
                // A bad banner turns the dot red. Otherwise offline or captive gives a warning and
                // every other state shows ok.
                dot2 = worst == "bad" ? "bad" : (snap.State is UploaderState.offline or UploaderState.captive ? "warn" : "ok");
                line2 = "หยุดส่งชั่วคราว";
            }
            else
            {
                dot2 = worst == "bad" ? "bad" : (snap.State is UploaderState.offline or UploaderState.captive ? "warn" : "ok");
                line2 = snap.State switch
                {
                    UploaderState.running => "กำลังส่ง…",
                    UploaderState.offline => "ต่อเน็ตไม่ได้",
                    UploaderState.captive => "ติด Wi‑Fi โรงแรม",
                    _ => snap.Pending > 0 ? $"รอส่ง {snap.Pending} รูป" : "กำลังส่งอัตโนมัติ",
                };
            }
            foot.Children.Add(Ui.HStack(6, Ui.Dot(dot2, 8), Ui.Text(line2, "tiny")));
            // Limit is converted from bytes with 2^30 and no decimals, so 53687091200 shows as 50
            // GB; unlimited studios show usage only.
            if (st != null)
                foot.Children.Add(Ui.Text(
                    $"พื้นที่สตูดิโอ {Ui.Gb(st.UsageBytes)}{(st.Unlimited ? "" : $" / {st.Limits.MaxBytes / 1073741824.0:F0} GB")}", "tiny"));
            foot.Children.Add(Ui.Text($"รุ่น {Version} · ทดสอบ", "tiny"));
        }

        // ===== host
        var page = pages[effective];
        // The page is reattached only on a tab change or a forced paint, but its own Paint runs on
        // every call.
        if (force || shownTab != effective)
        {
            shownTab = effective;
            host.Content = page;
        }
        page.Paint();

        Title = st == null ? "OBVETEC SCAN" : "OBVETEC SCAN · " + st.Name;
    }

    public void ShowFromTray()
    {
        // Restores from minimized, brings the window to the front and forces a full repaint.
        Show(); WindowState = WindowState.Normal; Activate(); Paint(force: true);
    }

    /// <summary>
    /// Requests an upload pass, then ticks at once without waiting for the next timer tick; the
    /// tick is not awaited.
    /// </summary>
    public void SendNowFromTray() { rt.RequestPass(); rt.Tick(); }

    public void QuitApp()
    {
        // Set before shutdown so the Closing handler lets the close through and runs its cleanup.
        quitting = true;
        rt.AppendLog("ออกจากโปรแกรม");
        if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d)
            d.Shutdown();
        else Close();
    }
}
