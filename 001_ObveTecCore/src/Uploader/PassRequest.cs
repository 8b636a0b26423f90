using ObveTec.Core.Api;

namespace ObveTec.Core.Uploader;

/// <summary>
/// One pass: the roots to scan, the minimum file age in seconds, whether every recent job is
/// reconciled (Full), the largest full photo sent, the parallel transfers, and whether the studio
/// is closing.
/// </summary>
public sealed record PassRequest(
    IReadOnlyList<string> Roots, int MinAge, bool Full, long MaxBytes, int Transfers, bool Closing);

/// <summary>What a pass did: photos uploaded, the state it left, and the error that stopped it.</summary>
public sealed record PassResult(int Uploaded, UploaderState State, ApiError? Error);
