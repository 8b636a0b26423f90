namespace ObveTec.Core.Runtime;

/// <summary>
/// One banner for the studio: a kind, a level, a title and a detail, with an optional link.
/// </summary>
public sealed record Banner(
    string Kind,
    BannerLevel Level,
    string Title,
    string Detail,
    Uri? Link = null,
    string? LinkText = null);
