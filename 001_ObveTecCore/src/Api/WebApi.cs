/*
 * Acts as the client for the server's admin HTTP API and for two public pages. Every admin verb
 * goes through Send, which builds the URL, adds the key (read at send time), version and device
 * headers, and turns transport failures into ApiError codes. Classify then maps the status and
 * body to a Reply. Shape checks that reply against a per-verb JSON predicate before the verb
 * parses it into a model. GetWebGeneration and LatestVersion call the HttpClient directly, without
 * the key, and swallow their own failures. The HttpClient has no overall timeout, so each call
 * bounds itself with its own CancellationTokenSource.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ObveTec.Core.Device;
using ObveTec.Core.Models;
using ObveTec.Core.Status;

namespace ObveTec.Core.Api;

/// <summary>
/// One HttpClient is created per instance and reused by every verb. The key delegate is read again
/// on each request, so a changed key takes effect on the next call without building a new client.
/// </summary>
public sealed class WebApi
{
  readonly HttpClient http;
  readonly WebApiConfig cfg;
  /// <summary>
  /// Returns the current key or null. A null makes Send fail with unauthorized before any network
  /// traffic.
  /// </summary>
  readonly Func<string?> key;

  /// <summary>The client configuration (base URL, versions) — read-only per call.</summary>
  public WebApiConfig Config => cfg;

  public WebApi(WebApiConfig cfg, Func<string?> key, HttpMessageHandler? handler = null)
  {
    this.cfg = cfg;
    this.key = key;
    // Redirects are not followed, so a 3xx reaches Classify as captive. Cookies are off and pooled
    // connections are recycled every five minutes. A handler passed in replaces all of these
    // settings.
    var h = handler ?? new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, PooledConnectionLifetime = TimeSpan.FromMinutes(5) };
    // The timeout is infinite here because every call passes its own deadline, either cfg.Timeout
    // or a per-verb value. A finite client timeout would cap the longer upload and overview
    // limits.
    http = new HttpClient(h) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
  }

  public bool HasKey => key() != null;

  /// <summary>Hash of the key text that will actually be sent, so a key change can be noticed
  /// without holding the key itself.</summary>
  public int? KeyHash => key()?.GetHashCode();

  /// <summary>
  /// A version must be 1 to 20 letters, digits, dots or hyphens. For example "1.4.2-beta" passes,
  /// but "1.4 beta" fails and is left out of the headers.
  /// </summary>
  static readonly Regex VerOk = new(@"^[0-9A-Za-z.\-]{1,20}$");
  static bool Ok(string v) => VerOk.IsMatch(v);

  Uri? Url(string path, string? query)
    => Uri.TryCreate(cfg.Base.AbsoluteUri.TrimEnd('/') + "/api/admin/" + path + (query == null ? "" : "?" + query), UriKind.Absolute, out var u) ? u : null;

  /// <summary>
  /// Callers must escape codes and file names themselves, because Url inserts the path unchanged.
  /// </summary>
  public static string PathEscape(string s) => Uri.EscapeDataString(s);

  // ---- the one place a request is sent and a response classified --------------------------------

  sealed record Reply(JsonElement? Json, ApiError? Error, int Status, string Body);

  /// <summary>
  /// Returns a Reply for every outcome, including a missing key, a bad URL, a timeout and a
  /// transport failure. Client-side errors carry Status 0. If both json and body are given, json
  /// wins.
  /// </summary>
  async Task<Reply> Send(HttpMethod method, string path, string? query = null, object? json = null,
    byte[]? body = null, string? contentType = null, IDictionary<string, string>? headers = null, TimeSpan? timeout = null)
  {
    // Resolve the key at send time; a null key means not connected.
    var k = key();
    if (k == null) return new Reply(null, new ApiError(0, ApiCode.unauthorized, "no key"), 0, "");
    var u = Url(path, query);
    if (u == null) return new Reply(null, new ApiError(0, ApiCode.unexpected, "bad url"), 0, "");
    using var req = new HttpRequestMessage(method, u);
    req.Headers.TryAddWithoutValidation("x-admin-key", k);
    req.Headers.TryAddWithoutValidation("cache-control", "no-store");
    req.Headers.TryAddWithoutValidation("accept", "application/json");
    // PluginVersion is a delegate read on each request and may be null. Both versions are sent
    // only when they pass Ok.
    if (Ok(cfg.AppVersion)) req.Headers.TryAddWithoutValidation("x-syvenia-app", cfg.AppVersion);
    var pv = cfg.PluginVersion();
    if (pv != null && Ok(pv)) req.Headers.TryAddWithoutValidation("x-syvenia-plugin", pv);
    if (DeviceIdentity.Valid(cfg.Device.Id))
    {
      // Sent on every call, not only the ones that carry a status body.
      req.Headers.TryAddWithoutValidation("x-syvenia-device", cfg.Device.Id);
      var prev = cfg.DevicePrev();
      // The previous device id is sent only when it is valid and differs from the current one.
      if (prev != null && prev != cfg.Device.Id && DeviceIdentity.Valid(prev))
        req.Headers.TryAddWithoutValidation("x-syvenia-device-prev", prev);
    }

    if (json != null)
    {
      req.Content = new StringContent(JsonSerializer.Serialize(json, StatusBody.JsonOpts), Encoding.UTF8, "application/json");
    }
    else if (body != null)
    {
      req.Content = new ByteArrayContent(body);
      req.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType ?? "application/octet-stream");
      // The content type defaults to octet-stream, and the length is set from the byte count.
      req.Content.Headers.ContentLength = body.Length;
    }
    // Extra headers starting with content- go on the content headers when there is content.
    // Otherwise they are tried on the request headers.
    if (headers != null)
      foreach (var (k2, v2) in headers)
        if (k2.StartsWith("content-", StringComparison.OrdinalIgnoreCase) && req.Content != null)
          req.Content.Headers.TryAddWithoutValidation(k2, v2);
        else req.Headers.TryAddWithoutValidation(k2, v2);

    // The deadline covers connecting, sending and reading the whole body. When it runs out,
    // TaskCanceledException maps to timeout.
    using var cts = new CancellationTokenSource(timeout ?? cfg.Timeout);
    HttpResponseMessage resp;
    byte[] raw;
    // TLS authentication failures are reported as captive, the same as redirects. Any other
    // HttpRequestException or other exception becomes offline.
    try
    {
      // ResponseContentRead buffers the whole body before returning, so the token also bounds the
      // download.
      resp = await http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false);
      using (resp)
      {
        raw = await resp.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
        var ctype = resp.Content.Headers.ContentType?.MediaType ?? "";
        return Classify((int)resp.StatusCode, ctype, raw, resp.Headers.Location);
      }
    }
    catch (TaskCanceledException) { return new Reply(null, new ApiError(0, ApiCode.timeout, ""), 0, ""); }
    catch (HttpRequestException e) when (e.InnerException is System.Security.Authentication.AuthenticationException || e.HttpRequestError == HttpRequestError.SecureConnectionError)
      { return new Reply(null, new ApiError(0, ApiCode.captive, e.Message), 0, ""); }
    catch (HttpRequestException e) { return new Reply(null, new ApiError(0, ApiCode.offline, e.Message), 0, ""); }
    catch (Exception e) { return new Reply(null, new ApiError(0, ApiCode.offline, e.Message), 0, ""); }
  }

  /// <summary>
  /// Checks run in order. A redirect gives captive. Otherwise the body is parsed as JSON if
  /// possible: non-JSON is classified by status alone, and JSON with 2xx is success. A JSON error
  /// uses the server's error name when it names a server code.
  /// </summary>
  static Reply Classify(int status, string contentType, byte[] body, Uri? location)
  {
    // At most the first 400 bytes are decoded and kept as Body and the error message.
    var head = body.Length > 400 ? Encoding.UTF8.GetString(body, 0, 400) : Encoding.UTF8.GetString(body);
    if (status is >= 300 and < 400) return new Reply(null,
      new ApiError(status, ApiCode.captive, location?.ToString() ?? ""), status, head);

    JsonElement? j = null;
    // JSON is tried when the content type mentions json or the body starts with { or [. A parse
    // failure counts as non-JSON. Clone makes the element independent of the parsed document.
    if (contentType.Contains("json", StringComparison.OrdinalIgnoreCase) || (body.Length > 0 && (body[0] == '{' || body[0] == '[')))
      try { j = JsonDocument.Parse(body).RootElement.Clone(); } catch { j = null; }

    // For example, 200 with an HTML login page gives captive, 502 HTML gives server_error, and 404
    // HTML gives not_found.
    if (j == null)
    {
      // Not ours: a transparent proxy, a login page, an HTML error. The status number may well be 2xx.
      var code = status is >= 200 and < 300 ? ApiCode.captive
               : status >= 500 ? ApiCode.server_error
               : status switch { 401 => ApiCode.unauthorized, 404 => ApiCode.not_found, 405 => ApiCode.method_not_allowed, 413 => ApiCode.too_large, 429 => ApiCode.too_many, _ => ApiCode.unexpected };
      return new Reply(null, new ApiError(status, code, head), status, head);
    }

    if (status is >= 200 and < 300) return new Reply(j, null, status, head);

    var c = ApiCode.unexpected;
    var name = J.S(j.Value, "error");
    // The name is accepted only if it parses to a member before oldWeb, so a body saying "offline"
    // or "captive" can't pose as a client-side code. Enum.TryParse also accepts numeric strings,
    // which the same bound limits. Otherwise the status decides; for example, 403 with an unknown
    // name gives unexpected.
    if (name.Length > 0 && Enum.TryParse<ApiCode>(name, out var parsed) && parsed < ApiCode.oldWeb) c = parsed;
    else c = status switch { 401 => ApiCode.unauthorized, 403 or 402 => ApiCode.unexpected, 404 => ApiCode.not_found,
                            405 => ApiCode.method_not_allowed, 413 => ApiCode.too_large, 429 => ApiCode.too_many,
                            >= 500 => ApiCode.server_error, _ => ApiCode.unexpected };
    // Optional detail fields are copied from the error body onto the error for callers.
    var e = new ApiError(status, c, head) { LimitMB = J.IN(j.Value, "limitMB"), Max = J.IN(j.Value, "max"),
      Until = J.SN(j.Value, "until"), GraceUntil = J.SN(j.Value, "graceUntil"), Version = J.SN(j.Value, "version"), Reason = J.SN(j.Value, "reason") };
    return new Reply(j, e, status, head);
  }

  /// <summary>
  /// Errors pass through unchanged. A reply whose JSON fails the verb's predicate, such as a 2xx
  /// that is valid JSON but the wrong shape, becomes unexpected with up to 200 characters of the
  /// body.
  /// </summary>
  static ApiResult<JsonElement> Shape(Reply r, Func<JsonElement, bool> ok)
  {
    if (r.Error != null) return ApiResult<JsonElement>.Fail(r.Error);
    if (r.Json is { } j && ok(j)) return ApiResult<JsonElement>.Success(j);
    return ApiResult<JsonElement>.Fail(new ApiError(r.Status, ApiCode.unexpected, r.Body.Length > 200 ? r.Body[..200] : r.Body));
  }

  // ---- the verbs ---------------------------------------------------------------------------------

  public async Task<ApiResult<MeResult>> Me()
  {
    var r = await Send(HttpMethod.Get, "me");
    // Only role studio or owner counts as a valid reply.
    var s = Shape(r, j => { var role = J.S(j, "role"); return role == "studio" || role == "owner"; });
    if (s.Ok)
    {
      var j = s.Value;
      if (J.S(j, "role") == "owner") return ApiResult<MeResult>.Success(new MeResult(MeKind.Owner, null));
      // A studio reply that StudioInfo.Parse rejects is reported as unexpected.
      var info = StudioInfo.Parse(j, cfg.Clock());
      return info == null ? ApiResult<MeResult>.Fail(new ApiError(r.Status, ApiCode.unexpected, "")) : ApiResult<MeResult>.Success(new MeResult(MeKind.Studio, info));
    }
    // An old web app answers 404/405 — it predates /me.
    if (s.Error!.Code == ApiCode.not_found || s.Error.Code == ApiCode.method_not_allowed ||
        s.Error.Status == 404 || s.Error.Status == 405)
      if (s.Error.Code != ApiCode.captive) // a transparent proxy is not the studio's old endpoint
        return ApiResult<MeResult>.Success(new MeResult(MeKind.OldWeb, null));
    return ApiResult<MeResult>.Fail(s.Error);
  }

  public async Task<ApiResult<bool>> PdpaAccept(string version)
  {
    // Success requires ok to be true in the reply.
    var s = Shape(await Send(HttpMethod.Post, "pdpa-accept", json: new { version }), j => J.B(j, "ok"));
    return s.Ok ? ApiResult<bool>.Success(true) : ApiResult<bool>.Fail(s.Error!);
  }

  public async Task<ApiResult<(EventMeta meta, bool existing)>> CreateEvent(string folder, string date)
  {
    // The title copies the folder name, the message is empty and auto is true. The reply's
    // existing flag is returned alongside the meta.
    var r = await Send(HttpMethod.Post, "events", json: new { folder, title = folder, date, message = "", auto = true });
    var s = Shape(r, j => J.S(j, "code").Length > 0 && J.S(j, "folder").Length > 0);
    // bad_folder errors are tagged with the folder that was sent, so callers can say which one was
    // refused.
    if (!s.Ok) { var e = s.Error!; if (e.Code == ApiCode.bad_folder) e.Folder = folder; return ApiResult<(EventMeta, bool)>.Fail(e); }
    var meta = EventMeta.Parse(s.Value);
    return meta == null ? ApiResult<(EventMeta, bool)>.Fail(new ApiError(r.Status, ApiCode.unexpected, ""))
                        : ApiResult<(EventMeta, bool)>.Success((meta, J.B(s.Value, "existing")));
  }

  /// <summary>One upload job. <paramref name="code"/> and <paramref name="file"/> are escaped into the
  /// request path.</summary>
  public async Task<ApiResult<int>> Upload(string code, string file, byte[] data, string md5, double mtime, bool thumb)
  {
    // Thumbnails go under upload/thumbs/.
    var path = $"events/{PathEscape(code)}/upload/" + (thumb ? "thumbs/" : "") + PathEscape(file);
    var headers = new Dictionary<string, string> { ["content-md5"] = md5 };
    // mtime is sent with three decimals in the invariant culture, and only when it is finite and
    // positive. For example, 1700000000.5 becomes "1700000000.500".
    if (double.IsFinite(mtime) && mtime > 0) headers["x-syvenia-mtime"] = mtime.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
    // The timeout allows 100,000 bytes per second with a floor of 60 s. For example, 12 MB gets
    // 120 s and 3 MB gets 60 s.
    var timeout = TimeSpan.FromSeconds(Math.Max(60, data.Length / 100_000.0)); // at least 0.8 Mbps
    // The server must echo a size equal to the bytes sent; otherwise Shape reports unexpected.
    var s = Shape(await Send(HttpMethod.Put, path, null, null, data, "image/jpeg", headers, timeout),
      j => J.B(j, "ok") && J.L(j, "size", -1) == data.Length);
    return s.Ok ? ApiResult<int>.Success((int)J.L(s.Value, "size", data.Length)) : ApiResult<int>.Fail(s.Error!);
  }

  /// <summary>Content-MD5 of the bytes, base64-encoded.</summary>
  public static string Md5(byte[] d) => Convert.ToBase64String(System.Security.Cryptography.MD5.HashData(d));

  public async Task<ApiResult<List<WebPhoto>>> Photos(string code)
  {
    var r = Shape(await Send(HttpMethod.Get, $"events/{PathEscape(code)}/photos"),
      j => j.TryGetProperty("photos", out var p) && p.ValueKind == JsonValueKind.Array);
    if (!r.Ok) return ApiResult<List<WebPhoto>>.Fail(r.Error!);
    var list = new List<WebPhoto>();
    // Entries with no name are dropped. A missing size becomes -1.
    foreach (var o in r.Value.GetProperty("photos").EnumerateArray())
    {
      var name = J.S(o, "name"); if (name.Length == 0) continue;
      list.Add(new WebPhoto(name, J.L(o, "size", -1), J.S(o, "uploaded")));
    }
    return ApiResult<List<WebPhoto>>.Success(list);
  }

  /// <summary>Push the status body; the result tells whether the server skipped it.</summary>
  public async Task<ApiResult<bool>> Status(StatusBody body)
  {
    // The body is already serialized by ToJson and sent as raw bytes, so Send's own JsonOpts
    // serialization isn't applied.
    var r = Shape(await Send(HttpMethod.Post, "status", body: Encoding.UTF8.GetBytes(body.ToJson()), contentType: "application/json"), j => J.B(j, "ok"));
    // The success value is the skipped flag, not ok.
    return r.Ok ? ApiResult<bool>.Success(J.B(r.Value, "skipped")) : ApiResult<bool>.Fail(r.Error!);
  }

  public async Task<ApiResult<OverviewResult>> Overview()
  {
    var r = Shape(await Send(HttpMethod.Get, "overview", timeout: TimeSpan.FromSeconds(60)), j => j.ValueKind == JsonValueKind.Object && j.TryGetProperty("events", out _));
    return r.Ok ? ApiResult<OverviewResult>.Success(OverviewResult.Parse(r.Value, cfg.Clock())) : ApiResult<OverviewResult>.Fail(r.Error!);
  }

  public async Task<ApiResult<bool>> DeleteEvent(string code, bool photos)
  {
    // There is no predicate, so any JSON 2xx counts as success; a non-JSON 2xx has already become
    // captive. photos=1 is added only when photos is true.
    var r = await Send(HttpMethod.Delete, $"events/{PathEscape(code)}", photos ? "photos=1" : null, timeout: TimeSpan.FromSeconds(60));
    return r.Error == null ? ApiResult<bool>.Success(true) : ApiResult<bool>.Fail(r.Error);
  }

  public async Task<ApiResult<bool>> Release(string folder)
  {
    var r = await Send(HttpMethod.Post, "release", json: new { folder });
    return r.Error == null ? ApiResult<bool>.Success(true) : ApiResult<bool>.Fail(r.Error);
  }

  public async Task<ApiResult<string>> Report(string text)
  {
    var s = Shape(await Send(HttpMethod.Post, "report", body: Encoding.UTF8.GetBytes(text), contentType: "text/plain; charset=utf-8", timeout: TimeSpan.FromSeconds(60)), j => J.B(j, "ok"));
    return s.Ok ? ApiResult<string>.Success(J.S(s.Value, "id")) : ApiResult<string>.Fail(s.Error!);
  }

  /// <summary>Which web generation is deployed, judged from <c>GET /privacy</c>. A redirect or a request that
  /// can't be made is "unknown", distinct from "old".</summary>
  public async Task<WebGeneration> GetWebGeneration()
  {
    try
    {
      // Bypasses Send, so no key or version headers are sent, and /privacy is fetched from the
      // site root. Because redirects aren't followed, a 3xx gives Unknown. New needs 200 plus a
      // fixed phrase in the body; any other reply is Old. Any exception, including the timeout,
      // gives Unknown.
      var baseUrl = cfg.Base.AbsoluteUri.TrimEnd('/');
      using var cts = new CancellationTokenSource(cfg.Timeout);
      using var resp = await http.GetAsync(baseUrl + "/privacy", cts.Token);
      var code = (int)resp.StatusCode;
      if (code is >= 300 and < 400) return WebGeneration.Unknown;
      var body = await resp.Content.ReadAsStringAsync(cts.Token);
      return resp.StatusCode == HttpStatusCode.OK && body.Contains("นโยบายความเป็นส่วนตัว") ? WebGeneration.New : WebGeneration.Old;
    }
    catch { return WebGeneration.Unknown; }
  }

  /// <summary>The version the hosted manifest advertises, or <c>null</c> if there isn't one. <paramref name="file"/>
  /// is the per-platform pointer (<c>latest-win.json</c> by default).</summary>
  public async Task<string?> LatestVersion(string file = "latest-win.json")
  {
    try
    {
      var baseUrl = cfg.Base.AbsoluteUri.TrimEnd('/');
      using var cts = new CancellationTokenSource(cfg.Timeout);
      // GetStringAsync throws on a non-success status, including an unfollowed redirect. That, a
      // timeout or bad JSON all end in null.
      var j = await http.GetStringAsync(baseUrl + "/download/" + file, cts.Token);
      using var doc = JsonDocument.Parse(j);
      return J.SN(doc.RootElement, "version");
    }
    catch { return null; }
  }
}
