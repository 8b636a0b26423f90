/*
 * Declares the four possible results of handling a single upload item.
 */
namespace ObveTec.Core.Uploader;

public enum Outcome { Uploaded, AlreadyThere, Skipped, Failed }
