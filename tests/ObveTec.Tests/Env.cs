using System.Reflection;
using Microsoft.AspNetCore.Builder;
using ObveTec.Core.Runtime;
using ObveTec.Core.Uploader;
using ObveTec.WebStub;
using SkiaSharp;

namespace ObveTec.Tests;

/// <summary>
/// One test's world: temp folders, the web stand-in in-process on 127.0.0.1 with port 0, a studio,
/// and a clock shared by the stand-in and the program.
/// </summary>
public sealed class Env : IAsyncDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("obvetec-test-").FullName;
    public DateTime Now = DateTime.UtcNow;
    public readonly Store Store;
    public readonly Studio Studio;
    public readonly AppPaths Paths;
    private readonly WebApplication web;
    public string Url { get; }

    private Env(Store store, WebApplication web)
    {
        Store = store;
        store.Clock = () => Now;
        Studio = store.AddStudio("สตูดิโอทดสอบ");
        this.web = web;
        Url = web.Urls.First();
        Paths = new AppPaths(Path.Combine(Root, "Pictures"), Path.Combine(Root, "local"), Path.Combine(Root, "roaming"));
        var settings = Settings.Load(Paths.SettingsFile);
        settings.WebUrl = Url;
        settings.Save();
    }

    public static async Task<Env> Start()
    {
        var dir = Directory.CreateTempSubdirectory("obvetec-web-").FullName;
        var store = new Store(dir);
        var web = ObveTec.WebStub.Program.Build(store, ["--urls", "http://127.0.0.1:0"]);
        await web.StartAsync();
        return new Env(store, web);
    }

    public AppRuntime Runtime(string? bundledPlugin = null, HttpMessageHandler? handler = null, string version = "1.0.0.0") =>
        new(Paths, version, () => Now, handler, bundledPlugin) { MinAge = 0 };

    /// <summary>A runtime that has entered the studio's code and accepted the terms.</summary>
    public async Task<AppRuntime> Ready(HttpMessageHandler? handler = null, string version = "1.0.0.0")
    {
        var rt = Runtime(null, handler, version);
        Assert.True((await rt.TryCode(Studio.Code)).Ok);
        Assert.True((await rt.AcceptTerms()).Ok);
        await rt.RefreshMe();
        return rt;
    }

    /// <summary>A JPEG in Syvenia_OUT/job, written at the shared clock's time.</summary>
    public string Photo(string job, string name, int w = 640, int h = 480, bool noise = false)
    {
        var path = Path.Combine(Paths.SyveniaOut, job, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Jpeg(w, h, noise));
        File.SetLastWriteTimeUtc(path, Now);
        return path;
    }

    public static byte[] Jpeg(int w, int h, bool noise = false)
    {
        using var bm = new SKBitmap(w, h);
        var rnd = new Random(1);
        for (var y = 0; y < h; y += noise ? 1 : 16)
            for (var x = 0; x < w; x += noise ? 1 : 16)
                bm.SetPixel(x, y, new SKColor((byte)rnd.Next(256), (byte)(y % 256), (byte)(x % 256)));
        using var img = SKImage.FromBitmap(bm);
        return img.Encode(SKEncodedImageFormat.Jpeg, 100).ToArray();
    }

    /// <summary>One tick with a pass asked for; returns once the pass and its follow-up have ended.</summary>
    public static async Task<UploaderSnapshot> Pass(AppRuntime rt)
    {
        rt.RequestPass();
        await rt.Tick();
        if (typeof(AppRuntime).GetField("passTask", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(rt) is Task t)
            await t;
        return rt.Snapshot;
    }

    /// <summary>Waits, at most 30 s, for something another thread does.</summary>
    public static async Task<bool> WaitFor(Func<bool> done)
    {
        for (var i = 0; i < 600 && !done(); i++)
            await Task.Delay(50);
        return done();
    }

    public async ValueTask DisposeAsync()
    {
        await web.StopAsync();
        await web.DisposeAsync();
    }
}
