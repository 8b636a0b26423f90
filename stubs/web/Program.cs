// Stand-in for the studio's web service, which is not in this repository: the admin API under
// /api/admin/ that WebApi calls, the /privacy page and the download pointer, answering on loopback
// only. Start: dotnet run --project stubs/web -- --data DIR --urls http://127.0.0.1:5080
// Add a studio and print its invite code: dotnet run --project stubs/web -- --data DIR --add-studio NAME
using System.Security.Cryptography;
using System.Text.Json;

namespace ObveTec.WebStub;

public static class Program
{
    public static int Main(string[] args)
    {
        string Opt(string name, string d)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : d;
        }
        var store = new Store(Opt("--data", Path.Combine(Path.GetTempPath(), "obvetec-web")))
        {
            LatestVersion = Opt("--latest", "1.0.0.0"),
            TermsVersion = Opt("--terms", "1"),
        };
        if (Array.IndexOf(args, "--add-studio") >= 0)
        {
            Console.WriteLine(store.AddStudio(Opt("--add-studio", "Studio")).Code);
            return 0;
        }
        Build(store, args.Contains("--urls") ? args : [.. args, "--urls", "http://127.0.0.1:5080"]).Run();
        return 0;
    }

    public static WebApplication Build(Store store, string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
        var app = builder.Build();

        app.MapGet("/privacy", () => Results.Content(
            "<!doctype html><html lang=\"th\"><head><meta charset=\"utf-8\"><title>นโยบายความเป็นส่วนตัว</title></head>"
            + "<body><h1>นโยบายความเป็นส่วนตัว</h1></body></html>", "text/html; charset=utf-8"));
        app.MapGet("/download/latest-win.json", () => Results.Json(new { version = store.LatestVersion }));

        var api = app.MapGroup("/api/admin").AddEndpointFilter(async (c, next) =>
        {
            var ctx = c.HttpContext;
            var key = ctx.Request.Headers["x-admin-key"].ToString();
            Studio? s;
            lock (store.Gate) s = store.Studios.FirstOrDefault(x => x.Code == key);
            if (s is null)
                return Err(401, "unauthorized");
            ctx.Items["studio"] = s;
            var device = ctx.Request.Headers["x-syvenia-device"].ToString();
            lock (store.Gate) ctx.Items["allowed"] = device.Length == 0 || store.DeviceIndex(s, device) < s.MaxDevices;
            return await next(c);
        });

        api.MapGet("/me", (HttpContext ctx) =>
        {
            var s = (Studio)ctx.Items["studio"]!;
            lock (store.Gate)
            {
                var now = store.Clock();
                var today = Store.ThaiDay(now);
                var expired = store.Expired(s);
                var paid = store.Paid(s);
                var trialUntil = store.TrialUntil(s);
                var until = paid ? Store.ThaiDay(now.AddDays(30)) : trialUntil;
                store.State.Accepted.TryGetValue(s.Code, out var acc);
                var events = store.State.Events.Where(e => e.Studio == s.Code && !e.Deleted).ToList();
                var devices = store.State.Devices.GetValueOrDefault(s.Code) ?? new();
                var allowed = (bool)ctx.Items["allowed"]!;
                return Results.Json(new
                {
                    role = "studio",
                    id = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s.Code)))[..12].ToLowerInvariant(),
                    name = s.Name,
                    contact = "",
                    status = expired ? "paused" : "active",
                    statusAt = expired ? trialUntil : Store.ThaiDay(s.Created),
                    pdpaRequired = acc?.Version != store.TermsVersion,
                    pdpaCurrent = store.TermsVersion,
                    pdpaVersion = acc?.Version,
                    pdpaAcceptedAt = acc?.At,
                    limits = new { maxBytes = 26843545600L, maxJobs = s.MaxJobs, retentionDays = 60, maxFileMB = s.MaxFileMB, maxEdge = "2048" },
                    usageBytes = events.Sum(e => e.Photos.Values.Sum(p => p.Size)),
                    jobsActive = events.Count,
                    versions = new { latestApp = store.LatestVersion, minApp = store.MinVersion, downloadUrl = "", latestPlugin = "" },
                    today,
                    sub = new
                    {
                        state = paid ? "active" : expired ? "expired" : "trial",
                        source = paid ? "paid" : "trial",
                        until,
                        trialUntil,
                        daysLeft = (DateTime.Parse(until) - DateTime.Parse(today)).Days,
                        plan = paid ? "monthly" : "none",
                        today,
                    },
                    device = new { allowed, reason = allowed ? "" : "limit", max = s.MaxDevices, used = Math.Min(devices.Count, s.MaxDevices) },
                    pausedReason = expired ? "expired" : null,
                    termsVersion = store.TermsVersion,
                });
            }
        });

        api.MapPost("/pdpa-accept", (HttpContext ctx, JsonElement body) =>
        {
            var s = (Studio)ctx.Items["studio"]!;
            var version = body.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
            lock (store.Gate)
            {
                if (version != store.TermsVersion)
                    return Err(400, "bad_version");
                store.State.Accepted[s.Code] = new Acceptance(version, Iso(store.Clock()));
                store.Save();
            }
            return Results.Json(new { ok = true });
        });

        api.MapPost("/events", (HttpContext ctx, JsonElement body) =>
        {
            var s = (Studio)ctx.Items["studio"]!;
            if (Refused(ctx, s) is { } refused)
                return refused;
            var folder = body.TryGetProperty("folder", out var f) ? f.GetString() ?? "" : "";
            var title = body.TryGetProperty("title", out var t) ? t.GetString() ?? folder : folder;
            var date = body.TryGetProperty("date", out var d) ? d.GetString() ?? "" : "";
            if (folder.Trim().Length == 0 || folder.Length > 60 || folder.Any(c => char.IsControl(c) || "/\\:*?\"<>|".Contains(c)))
                return Err(400, "bad_folder");
            lock (store.Gate)
            {
                var mine = store.State.Events.Where(e => e.Studio == s.Code).ToList();
                if (mine.FirstOrDefault(e => e.Folder == folder) is { } held)
                    return held.Deleted ? Err(409, "in_trash") : Results.Json(Meta(held, true));
                if (mine.Count(e => !e.Deleted) >= s.MaxJobs)
                    return Err(409, "quota_jobs", ("max", s.MaxJobs));
                var ev = new Event { Code = Store.Random(8), Studio = s.Code, Folder = folder, Title = title, Date = date, Created = Iso(store.Clock()) };
                store.State.Events.Add(ev);
                store.Save();
                return Results.Json(Meta(ev, false));
            }
        });

        api.MapPut("/events/{code}/upload/{file}", (HttpContext ctx, string code, string file) => Upload(ctx, code, file, false));
        api.MapPut("/events/{code}/upload/thumbs/{file}", (HttpContext ctx, string code, string file) => Upload(ctx, code, file, true));

        api.MapGet("/events/{code}/photos", (HttpContext ctx, string code) =>
        {
            lock (store.Gate)
                return Find(ctx, code) is { } ev
                    ? Results.Json(new { photos = ev.Photos.Select(p => new { name = p.Key, size = p.Value.Size, uploaded = p.Value.Uploaded }) })
                    : Err(404, "not_found");
        });

        api.MapDelete("/events/{code}", (HttpContext ctx, string code, string? photos) =>
        {
            lock (store.Gate)
            {
                if (Find(ctx, code) is not { } ev)
                    return Err(404, "not_found");
                ev.Deleted = true;
                if (photos == "1")
                {
                    ev.Photos.Clear();
                    ev.Thumbs.Clear();
                    if (Directory.Exists(store.PhotoDir(code)))
                        Directory.Delete(store.PhotoDir(code), true);
                }
                store.Save();
            }
            return Results.Json(new { ok = true });
        });

        api.MapPost("/release", (HttpContext ctx, JsonElement body) =>
        {
            var s = (Studio)ctx.Items["studio"]!;
            var folder = body.TryGetProperty("folder", out var f) ? f.GetString() ?? "" : "";
            lock (store.Gate)
            {
                store.State.Events.RemoveAll(e => e.Studio == s.Code && e.Folder == folder && e.Deleted);
                store.Save();
            }
            return Results.Json(new { ok = true });
        });

        api.MapPost("/status", async (HttpContext ctx) =>
        {
            var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            lock (store.Gate)
            {
                store.State.Status[ctx.Request.Headers["x-syvenia-device"].ToString()] = text;
                store.Save();
            }
            return Results.Json(new { ok = true, skipped = false });
        });

        api.MapGet("/overview", (HttpContext ctx) =>
        {
            var s = (Studio)ctx.Items["studio"]!;
            lock (store.Gate)
            {
                var events = store.State.Events.Where(e => e.Studio == s.Code && !e.Deleted).ToList();
                return Results.Json(new
                {
                    today = Store.ThaiDay(store.Clock()),
                    events = events.Select(e => Meta(e, null)),
                    counts = events.ToDictionary(e => e.Folder, e => e.Photos.Count),
                    bytes = events.ToDictionary(e => e.Folder, e => e.Photos.Values.Sum(p => p.Size)),
                    oldest = events.Where(e => e.Photos.Count > 0).ToDictionary(e => e.Folder, e => e.Photos.Values.Min(p => p.Uploaded)),
                });
            }
        });

        api.MapPost("/report", async (HttpContext ctx) =>
        {
            var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            lock (store.Gate)
            {
                store.State.Reports.Add(text);
                store.Save();
                return Results.Json(new { ok = true, id = "r" + store.State.Reports.Count });
            }
        });

        return app;

        // A paused (expired) studio or a device past the studio's limit may not send.
        IResult? Refused(HttpContext ctx, Studio s)
        {
            lock (store.Gate)
                if (store.Expired(s))
                    return Err(403, "studio_paused", ("reason", "expired"));
            return (bool)ctx.Items["allowed"]! ? null : Err(403, "device_limit", ("max", s.MaxDevices));
        }

        Event? Find(HttpContext ctx, string code)
        {
            var s = (Studio)ctx.Items["studio"]!;
            return store.State.Events.FirstOrDefault(e => e.Code == code && e.Studio == s.Code && !e.Deleted);
        }

        async Task<IResult> Upload(HttpContext ctx, string code, string file, bool thumb)
        {
            var s = (Studio)ctx.Items["studio"]!;
            if (Refused(ctx, s) is { } refused)
                return refused;
            using var ms = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(ms);
            var data = ms.ToArray();
            lock (store.Gate)
            {
                if (Find(ctx, code) is not { } ev)
                    return Err(404, "not_found");
                if (file.Length == 0 || file.IndexOfAny(['/', '\\']) >= 0 || file.StartsWith('.'))
                    return Err(400, "bad_name");
                if (ctx.Request.Headers["content-md5"].ToString() != Convert.ToBase64String(MD5.HashData(data)))
                    return Err(400, "bad_md5");
                if (data.Length < 3 || data[0] != 0xFF || data[1] != 0xD8 || data[2] != 0xFF)
                    return Err(400, "not_jpeg");
                if (data.Length > s.MaxFileMB * 1024L * 1024)
                    return Err(413, "too_large", ("limitMB", s.MaxFileMB));
                if (thumb && !ev.Photos.ContainsKey(file))
                    return Err(409, "no_full");
                var folder = thumb ? Path.Combine(store.PhotoDir(code), "thumbs") : store.PhotoDir(code);
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, file), data);
                if (thumb)
                    ev.Thumbs.Add(file);
                else
                    ev.Photos[file] = new Photo { Size = data.Length, Uploaded = Iso(store.Clock()) };
                store.Save();
            }
            return Results.Json(new { ok = true, size = data.Length });
        }
    }

    private static object Meta(Event e, bool? existing) => new
    {
        code = e.Code, folder = e.Folder, title = e.Title, date = e.Date, created = e.Created, active = true, existing,
    };

    private static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

    private static IResult Err(int status, string code, params (string Key, object Value)[] detail)
    {
        var body = new Dictionary<string, object> { ["error"] = code };
        foreach (var (k, v) in detail)
            body[k] = v;
        return Results.Json(body, statusCode: status);
    }
}
