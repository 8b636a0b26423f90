/*
 * Plain bag of uploader state fields. Clone copies it shallowly: value fields are copied, but the
 * clone shares the Jobs dictionary and NewJobs list with the original.
 */
using ObveTec.Core.Api;
using ObveTec.Core.Models;

namespace ObveTec.Core.Uploader;

public sealed class UploaderSnapshot
{
    public Dictionary<string, string> Jobs = new(); // folder(NFC) → code
    public List<(EventMeta Meta, bool PartIsLast)> NewJobs = new();
    public int Pending;
    public UploaderState State;
    public int UploadedSession;
    public int UploadedToday;
    public string TodayKey = "";
    public DateTime? LastSuccessAt;
    public DateTime? StuckSince;
    public string LastError = "";
    public ApiCode? LastErrorCode;
    public int Failed24h;
    public DateTime? LastPassAt;
    public string? NameClash;

    public UploaderSnapshot Clone()
    {
        return (UploaderSnapshot)MemberwiseClone();
    }
}
