namespace ObveTec.Core.Api;

/// <summary>
/// Order matters: Classify accepts server names only below ordinal 32. New server codes go before
/// the client-side oldWeb and invalidCode, and captive, offline, timeout and unexpected stay last.
/// </summary>
public enum ApiCode
{
  unauthorized, too_many, forbidden, studio_paused, studio_closing, studio_blocked, studio_suspended,
  not_found, method_not_allowed, conflict, in_trash, in_use, deleted_file, no_full, closed, sweep_started,
  bad_request, bad_folder, bad_name, not_jpeg, bad_md5, bad_version, retention_limit, length_required,
  too_large, quota_jobs, quota_bytes, server_error, device_limit, device_revoked, device_required, terms_required,
  oldWeb, invalidCode,
  captive, offline, timeout, unexpected
}

/// <summary>
/// Unknown means the check could not decide, and is kept apart from Old.
/// </summary>
public enum WebGeneration { New, Old, Unknown }
