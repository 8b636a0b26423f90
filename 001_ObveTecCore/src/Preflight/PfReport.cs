/*
 * Holds the outcome of a preflight check: a timestamped list of findings, each with a severity and
 * optional remedy text, plus readiness flags and texts for code and Lightroom.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObveTec.Core.Preflight;

public sealed class PfItem
{
    public string Id = "";
    public string Title = "";
    public string Detail = "";
    public PfLevel Level;
    public string? Fix;
    public PfItem(string id, string title, string detail, PfLevel level, string? fix = null)
    { Id = id; Title = title; Detail = detail; Level = level; Fix = fix; }
}

public sealed class PfReport
{
    public DateTime At;
    public List<PfItem> Items = new();
    public bool CodeReady;
    public bool LightroomReady;
    /// <summary>
    /// Bad and Warn are recounted from Items on every read.
    /// </summary>
    public int Bad => Items.Count(i => i.Level == PfLevel.bad);
    public int Warn => Items.Count(i => i.Level == PfLevel.warn);
    public string CodeText = "";
    public string LightroomText = "";
}
