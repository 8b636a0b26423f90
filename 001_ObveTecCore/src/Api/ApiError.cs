/*
 * ApiError describes a failed web call: its HTTP status, an ApiCode and optional details such as
 * folder, size limit, device maximum or reason. The Thai property turns these into a message for
 * the user. ApiResult<T> holds either a value or one of these errors.
 */
namespace ObveTec.Core.Api;

public sealed class ApiError
{
    /// <summary>
    /// Status and Raw can only be set at construction. Code and the detail fields can still be
    /// changed afterwards, and Thai reads them at the moment it is called.
    /// </summary>
    public int Status { get; init; }
    public ApiCode Code { get; set; }
    public string? Folder { get; set; }
    public int? LimitMB { get; set; }
    public int? Max { get; set; }
    public string? Until { get; set; }
    public string? GraceUntil { get; set; }
    public string? Version { get; set; }
    public string? Reason { get; set; }

    public string Raw { get; init; } = "";

    public ApiError(int status, ApiCode code, string raw = "")
    { Status = status; Code = code; Raw = raw; }

    /// <summary>
    /// Each code maps to a fixed Thai message. bad_folder, too_large and device_limit insert
    /// Folder, LimitMB or Max, and show "?" when that field is null. studio_paused picks its text
    /// by checking whether Reason is exactly "expired".
    /// </summary>
    public string Thai => Code switch
    {
        ApiCode.unauthorized     => "รหัสไม่ถูกต้องหรือถูกเปลี่ยนแล้ว — ขอรหัสใหม่จากแอดมิน",
        ApiCode.too_many         => "ลองผิดหลายครั้ง รอ 10 นาที",
        ApiCode.forbidden        => "ไม่มีสิทธิ์",
        ApiCode.studio_paused    => Reason == "expired" ? "แพ็กเกจหมดอายุ · ส่งรูปไม่ได้จนกว่าจะต่ออายุ" : "สตูดิโอถูกพักใช้งาน ติดต่อแอดมิน",
        ApiCode.studio_closing   => "สตูดิโอกำลังปิดใช้งาน สร้างงานใหม่ไม่ได้ ติดต่อแอดมิน",
        ApiCode.studio_blocked   => "สตูดิโอถูกบล็อก ติดต่อแอดมิน",
        ApiCode.studio_suspended => "สตูดิโอถูกระงับใช้งาน ติดต่อแอดมิน",
        ApiCode.not_found        => "ไม่พบข้อมูลนี้ (อาจถูกลบไปแล้ว)",
        ApiCode.method_not_allowed => "เว็บยังไม่รองรับคำสั่งนี้ — รอแอดมินอัปเดตเว็บ",
        ApiCode.in_trash         => "งานชื่อนี้อยู่ในถังขยะ — กู้คืนในหน้าจัดการงาน หรือใช้ชื่อโฟลเดอร์อื่น",
        ApiCode.deleted_file     => "ไฟล์นี้ถูกลบไว้",
        ApiCode.no_full          => "ยังไม่มีรูปเต็มของไฟล์นี้ — ส่งรูปเต็มก่อนรูปย่อ",
        ApiCode.closed           => "งานนี้ถึงวันลบแล้ว ส่งรูปเพิ่มไม่ได้",
        ApiCode.in_use           => "ชื่อนี้ยังมีงานใช้อยู่",
        ApiCode.conflict or ApiCode.sweep_started => "ลองใหม่อีกครั้ง",
        ApiCode.bad_folder       => $"ชื่อโฟลเดอร์ \"{Folder ?? "?"}\" ใช้ไม่ได้ (ยาวเกิน 60 ตัวอักษร หรือมีอักขระต้องห้าม)",
        ApiCode.bad_name         => "ชื่อไฟล์ใช้ไม่ได้",
        ApiCode.not_jpeg         => "ไฟล์ไม่ใช่ JPEG",
        ApiCode.bad_md5          => "ไฟล์ส่งมาไม่ครบ ลองใหม่",
        ApiCode.bad_request      => "ไฟล์ยังเขียนไม่เสร็จ — ลองใหม่รอบหน้า",
        ApiCode.bad_version      => "รูปแบบเวอร์ชันไม่ถูกต้อง",
        ApiCode.retention_limit  => "เลื่อนวันลบเกินจำนวนวันเก็บของสตูดิโอไม่ได้",
        ApiCode.length_required  => "ไม่ได้บอกขนาดไฟล์",
        ApiCode.too_large        => $"ไฟล์ใหญ่เกิน {LimitMB?.ToString() ?? "?"} MB — ปิด \"ต้นฉบับ ไม่ย่อ\" ในปลั๊กอิน",
        ApiCode.quota_jobs       => $"งานที่เปิดอยู่ครบโควตาแล้ว ลบงานเก่าก่อน",
        ApiCode.quota_bytes      => "พื้นที่ของสตูดิโอเต็ม",
        ApiCode.server_error     => "เว็บขัดข้องชั่วคราว — แอพลองใหม่เอง",
        ApiCode.device_limit     => $"รหัสนี้ใช้ครบ {Max?.ToString() ?? "?"} เครื่องแล้ว · ให้แอดมินเพิกถอนเครื่องเก่าก่อน",
        ApiCode.device_revoked   => "เครื่องนี้ถูกเพิกถอนสิทธิ์ · ติดต่อแอดมิน",
        ApiCode.device_required  => "เว็บไม่เห็นเลขเครื่องนี้ — กด ส่งรายงานให้แอดมิน",
        ApiCode.terms_required   => "ข้อตกลงมีฉบับใหม่ — อ่านและกดยอมรับก่อน แอพถึงจะส่งรูปได้",
        ApiCode.captive          => "ติด Wi‑Fi โรงแรม เปิดเบราว์เซอร์ล็อกอินใหม่",
        ApiCode.offline          => "ต่ออินเทอร์เน็ตไม่ได้ — รูปรอในเครื่อง",
        ApiCode.timeout          => "เน็ตช้า ส่งไม่ทัน — ลองใหม่",
        _                        => "เว็บตอบกลับไม่ถูกแบบ — ลองใหม่",
    };

    public override string ToString() => $"{Code} ({Status})";
}

/// <summary>
/// Ok depends only on Error being null, so Success with a null Value still counts as Ok. Fail
/// leaves Value at default.
/// </summary>
public readonly record struct ApiResult<T>(T? Value, ApiError? Error)
{
    public bool Ok => Error is null;
    public static ApiResult<T> Success(T v) => new(v, null);
    public static ApiResult<T> Fail(ApiError e) => new(default, e);
}
