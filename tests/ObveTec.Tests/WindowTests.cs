/*
 * Drives the real main window on Avalonia's headless platform, which the assembly attribute starts
 * through BuildAvaloniaApp on this class. The test takes a runtime from Env through setup, visits
 * every tab by id and checks the page shown, then checks that a font scale change reaches the
 * settings file.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ObveTec.App;
using ObveTec.App.Views;
using ObveTec.Core.Runtime;

[assembly: AvaloniaTestApplication(typeof(ObveTec.Tests.WindowTests))]

namespace ObveTec.Tests;

/// <summary>The main window on Avalonia's headless platform.</summary>
public class WindowTests
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<ObveTec.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Runs queued dispatcher work first so a navigation has taken effect, then requires exactly
    /// one page in the window.
    /// </summary>
    private static PageView Shown(MainWindow w)
    {
        Dispatcher.UIThread.RunJobs();
        return Assert.Single(w.GetLogicalDescendants().OfType<PageView>());
    }

    [AvaloniaFact]
    public async Task Window_OpensOnSetup_EveryTabBuildsAfterSetup_FontScaleIsSaved()
    {
        await using var env = await Env.Start();
        var rt = env.Runtime();
        var w = new MainWindow(rt, startHidden: false);
        w.Show();
        Assert.IsType<OnboardingView>(Shown(w));

        // Until the code is accepted, the terms are accepted and onboarding is finished, the
        // window shows only onboarding.
        Assert.True((await rt.TryCode(env.Studio.Code)).Ok);
        Assert.True((await rt.AcceptTerms()).Ok);
        rt.FinishOnboarding();
        foreach (var (id, page) in new (string, Type)[]
                 {
                     ("overview", typeof(OverviewView)), ("preflight", typeof(PreflightView)), ("sync", typeof(SendingView)),
                     ("ftp", typeof(FtpView)), ("web", typeof(WebPageView)), ("manual", typeof(ManualView)),
                     ("settings", typeof(SettingsView)),
                 })
        {
            w.Go(id);
            Assert.IsType(page, Shown(w));
        }

        // The trial line is an info banner and takes the info style, not the error one.
        w.Go("overview");
        Assert.Contains(Shown(w).GetLogicalDescendants().OfType<Avalonia.Controls.Border>(), b => b.Classes.Contains("info"));

        // Setting Scale saves at once, so reloading the settings file sees the new value.
        w.Scale = 1.2;
        Assert.Equal(1.2, Settings.Load(env.Paths.SettingsFile).FontScale);
        w.QuitApp();
    }
}
