/*
 * Provides the base for pages that draw into their own content. Attach stores the host, and then
 * each Paint asks the subclass for a key and either calls Refresh or rebuilds through Build and
 * wraps the result. Pages with Fill set get the built control edge to edge. Other pages get it in
 * a padded, width-capped column inside a scroll viewer. Shared helpers build a page header with
 * the host's zoom controls, a stack of text lines, and a notice row whose buttons depend on the
 * banner's kind.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using ObveTec.Core.Runtime;

namespace ObveTec.App.Views;

/// <summary>
/// A tab filled by Paint() on visit.  A page that returns a stable Key()
/// is rebuilt only when that key changes; otherwise Refresh() is called.
/// </summary>
public abstract class PageView : UserControl
{
    /// <summary>
    /// Null until Attach runs, yet Build, Header and the banner button handlers all dereference it,
    /// so Attach must come before the first Paint.
    /// </summary>
    protected IHost H = null!;
    protected abstract Control Build();

    public void Attach(IHost h) => H = h;

    /// <summary>Signature of the data Build() reads; null disables the cache.</summary>
    protected virtual string? Key() => null;

    /// <summary>
    /// Sentinel that stands for both "nothing built yet" and a null key; because it starts here,
    /// the first Paint with an ordinary key never matches and always builds.
    /// </summary>
    private string lastKey = "\0";

    public void Paint()
    {
        string? k = Key();
        // Only a non-null key equal to the previous one skips the rebuild; a null key always falls
        // through, so pages that keep the default Key() rebuild on every Paint.
        if (k != null && k == lastKey) { Refresh(); return; }
        lastKey = k ?? "\0";

        var inner = Build();
        Control outer;
        if (Fill)
        {
            outer = new Border { Padding = new Avalonia.Thickness(0), Child = inner };
        }
        else
        {
            // Non-fill pages scroll inside a column capped at 1040 wide and pinned left, so a wide
            // window leaves empty space on the right rather than stretching the content.
            var sv = new ScrollViewer();
            var col = new Border
            {
                Child = inner,
                Padding = new Avalonia.Thickness(28, 22, 28, 28),
                MaxWidth = 1040,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            };
            sv.Content = col;
            outer = sv;
        }

        Content = outer;
    }

    /// <summary>Called instead of a rebuild when the key is unchanged; default does nothing.</summary>
    protected virtual void Refresh() { }

    /// <summary>Fill = content fills the page without padding or scrolling.</summary>
    protected virtual bool Fill => false;

    protected Control Header(string title, string? sub = null, params Control[] right)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Avalonia.Thickness(0, 0, 0, 18) };
        var left = Ui.VStack(2, Ui.Text(title, "h1"));
        if (sub != null) left.Children.Add(Ui.Text(sub, "muted"));
        grid.Children.Add(left);

        var right2 = Ui.HStack(8, right);
        // Each click moves 0.1, rounded to two places to drop floating-point drift, then clamped:
        // from 1.4, zoom-in gives 1.5 and lands on 1.45; from 0.9, zoom-out gives 0.8 and lands on
        // 0.85.
        var zoomOut = Ui.Btn("A−", () => H.Scale = Math.Max(0.85, Math.Round(H.Scale - 0.1, 2)), "sm");
        var zoomIn = Ui.Btn("A+", () => H.Scale = Math.Min(1.45, Math.Round(H.Scale + 0.1, 2)), "sm");
        // The percent label is computed when the header is built, e.g. scale 1.1 shows 110%;
        // clicking it resets scale to exactly 1.
        var pct = Ui.Btn($"{Math.Round(H.Scale * 100)}%", () => H.Scale = 1, "sm");
        pct.Classes.Add("link");
        var pill = new Border
        {
            Background = Ui.Res("Fill"),
            CornerRadius = new CornerRadius(9),
            Padding = new Avalonia.Thickness(2),
            Child = Ui.HStack(0, zoomOut, pct, zoomIn),
            VerticalAlignment = VerticalAlignment.Top,
        };
        right2.Children.Add(pill);
        right2.VerticalAlignment = VerticalAlignment.Top;
        // Caller-supplied controls come first and the zoom pill last, all in the Auto column at
        // the top right.
        Grid.SetColumn(right2, 1);
        grid.Children.Add(right2);
        return grid;
    }

    /// <summary>
    /// Passing null for cls renders the lines with no style class instead of muted.
    /// </summary>
    protected static Control Lines(IEnumerable<string> lines, string? cls = "muted")
    {
        var col = Ui.VStack(3);
        foreach (var l in lines) col.Children.Add(Ui.Text(l, cls));
        return col;
    }

    /// <summary>One row of the notice stack: mark + prose + the matching actions.</summary>
    protected Control BannerRow(Banner b)
    {
        // The level's enum name drives the mark, the tint and the border class; any name other
        // than ok, warn or info falls back to the bad class, but the mark and tint still receive
        // the raw name.
        string lv = b.Level.ToString();
        var text = Ui.VStack(2, Ui.Text(b.Title, "h3"), Ui.Text(b.Detail, "muted"));
        var mid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        mid.Children.Add(Ui.Mark(lv, 22));
        Grid.SetColumn(text, 1);
        mid.Children.Add(text);

        var actions = Ui.HStack(6);
        // These kinds are mutually exclusive, giving at most one kind-specific button, and the
        // stuck action requests a pass then calls Tick straight away; the link and renewal buttons
        // below are added independently, so a row can carry up to three buttons.
        if (b.Kind == "terms")
            actions.Children.Add(Ui.Btn("อ่านและยอมรับ", () => H.Go("terms"), "accent sm"));
        else if (b.Kind is "noKey" or "badKey")
            actions.Children.Add(Ui.Btn("ใส่รหัส", () => H.Go("settings"), "accent sm"));
        else if (b.Kind == "captive")
            actions.Children.Add(Ui.Btn("เปิดเบราว์เซอร์", () => H.OpenUrl("http://captive.apple.com/"), "sm"));
        else if (b.Kind == "stuck")
            actions.Children.Add(Ui.Btn("ส่งเลยตอนนี้", () => { H.Rt.RequestPass(); H.Rt.Tick(); }, "sm"));
        if (b.Link is { } link)
            actions.Children.Add(Ui.Btn(b.LinkText ?? "เปิด", () => H.OpenUrl(link.ToString()), "sm"));
        // The renewal link is built from the configured Origin at click time, so it follows
        // whatever server Settings currently holds.
        if (b.Kind is "subInfo" or "subExpiring" or "subGrace" or "expired")
            actions.Children.Add(Ui.Btn("ดูวิธีต่ออายุ",
                () => H.OpenUrl(H.Rt.Settings.Origin + "/guide?os=win#plan-renew"), "sm"));
        Grid.SetColumn(actions, 2);
        actions.VerticalAlignment = VerticalAlignment.Center;
        mid.Children.Add(actions);

        return new Border
        {
            Child = mid,
            CornerRadius = new CornerRadius(12),
            Padding = new Avalonia.Thickness(14, 12),
            BorderThickness = new Avalonia.Thickness(1),
            Classes = { lv is "ok" or "warn" or "info" ? lv : "bad" },
            Background = Ui.Tint(lv),
        };
    }
}
