using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ObveTec.Core.Runtime;

namespace ObveTec.App;

public class App : Application
{
    public static MainWindow? Main { get; private set; }

    public override void Initialize() { AvaloniaXamlLoader.Load(this); }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
        {
            // Closing the main window leaves the process and tray running; only an explicit
            // shutdown ends it.
            d.ShutdownMode = ShutdownMode.OnExplicitShutdown;   // background-safe
            var rt = MainWindow.LiveRuntime();
            Main = new MainWindow(rt, d.Args?.Contains("--minimized") == true);
            // With "--minimized" the window is created but never shown: the lifetime shows the
            // window it is handed, so it gets one only for a normal start. The tray handlers still
            // reach it through Main.
            if (d.Args?.Contains("--minimized") != true) d.MainWindow = Main;
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Wired by name from App.axaml; Main stays null outside a desktop lifetime.
    /// </summary>
    private void TrayClicked(object? s, EventArgs e) => Main?.ShowFromTray();
    private void TrayOpen(object? s, EventArgs e) => Main?.ShowFromTray();
    private void TraySend(object? s, EventArgs e) => Main?.SendNowFromTray();
    private void TrayQuit(object? s, EventArgs e) => Main?.QuitApp();
}
