/*
 * Builds Avalonia controls, icons, formatted strings and cached bitmaps for the app's views
 * through static helpers. Colours come from theme brushes looked up by key, and a level string
 * ("ok", "warn", "bad", "info", anything else) picks both a strong colour and a pale tint. The
 * composite builders (Section, Stat, Mark, IconBubble, Btn) nest the primitives Text, VStack,
 * HStack, Card and Icon. Time helpers take UTC values and shift them by seven hours before
 * formatting. QR codes and image thumbnails are rendered once and kept in small dictionaries, each
 * guarded by a lock and emptied wholesale when it grows past its limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Controls.Shapes;
using QRCoder;
using SkiaSharp;

namespace ObveTec.App.Views
{
    /// <summary>
    /// ตัวช่วยสร้าง UI แนว Mac-like (Apple HIG). ส่วนใหญ่อ้าง brush key ของ theme
    /// ผ่าน Ui.Res(key) / Ui.Color(level).
    /// level = "ok" | "warn" | "bad" | "info" | default(เทาหม่น)
    /// </summary>
    public static class Ui
    {
        // ---- color ----
        public static IBrush Res(string key) => Application.Current!.FindResource(key) as IBrush ?? Brushes.Gray;
        /// <summary>
        /// Any unrecognised or mistyped level falls through to the "Fg3" brush. Because Res returns
        /// gray when a key is missing, a theme lacking one of these keys gives gray instead of an
        /// error, as long as Application.Current is set.
        /// </summary>
        public static IBrush Color(string level) => level switch
        {
            "ok" => Res("Green"),
            "warn" => Res("Orange"),
            "bad" => Res("Red"),
            "info" => Res("Accent"),
            _ => Res("Fg3"),
        };
        /// <summary>สีพื้นจาง ๆ ของ level (อ่านง่ายบนพื้นขาว)</summary>
        public static IBrush Tint(string level) => level switch
        {
            "ok" => Res("GreenTint"),
            "warn" => Res("OrangeTint"),
            "bad" => Res("RedTint"),
            "info" => Res("AccentTint"),
            _ => Res("Fill"),
        };

        // ---- primitives ----
        public static TextBlock Text(string s, string? cls = null, double? size = null,
            FontWeight? weight = null, IBrush? fg = null)
        {
            var t = new TextBlock { Text = s };
            // Splitting on spaces with RemoveEmptyEntries lets callers pass several style classes
            // at once. For example, "h2 muted" or "h2  muted" both add exactly two classes.
            if (cls != null) foreach (var c in cls.Split(' ', StringSplitOptions.RemoveEmptyEntries)) t.Classes.Add(c);
            // Only the arguments actually given override the style, so a class-set font size stays
            // unless size is supplied.
            if (size.HasValue) t.FontSize = size.Value;
            if (weight.HasValue) t.FontWeight = weight.Value;
            if (fg != null) t.Foreground = fg;
            return t;
        }
        public static StackPanel VStack(double spacing, params Control[] kids)
        {
            var p = new StackPanel { Spacing = spacing };
            foreach (var k in kids) p.Children.Add(k);
            return p;
        }
        public static StackPanel HStack(double spacing, params Control[] kids)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
            // Each child's VerticalAlignment is changed to Center before it is added, so controls
            // passed in are changed in place as well as placed in the row.
            foreach (var k in kids) { k.VerticalAlignment = VerticalAlignment.Center; p.Children.Add(k); }
            return p;
        }
        /// <summary>การ์ดพื้นขาว+เงาอ่อน</summary>
        public static Border Card(Control content, string? cls = null, Thickness? margin = null)
        {
            var b = new Border { Child = content };
            b.Classes.Add("card");
            // Extra classes go on after "card", so style selectors can combine them with the base
            // card look.
            if (cls != null) foreach (var c in cls.Split(' ', StringSplitOptions.RemoveEmptyEntries)) b.Classes.Add(c);
            if (margin.HasValue) b.Margin = margin.Value;
            return b;
        }
        /// <summary>แถบหัวข้อ + เส้นคั่น ในการ์ด</summary>
        public static Border Section(string title, Control body, Control? right = null, string? sub = null)
        {
            // Two columns: the star column holds the title and optional subtitle, and the Auto
            // column keeps the optional right-hand control at its natural width on the far edge.
            var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 12) };
            var left = HStack(8, Text(title, "h2"));
            if (sub != null) left.Children.Add(Text(sub, "muted"));
            head.Children.Add(left);
            if (right != null) { Grid.SetColumn(right, 1); head.Children.Add(right); }
            // The separator's negative horizontal margin pushes it 16 units past the content edge
            // on each side. Its bottom margin of 14 spaces it from the body.
            return Card(VStack(0, head, new Border { Classes = { "sep" }, Margin = new Thickness(-16, 0, -16, 14) }, body));
        }
        /// <summary>ชิป/ป้าย level</summary>
        public static Border Pill(string s, string level)
        {
            // The background uses the pale tint. The label does not use the strong colour in fg,
            // and instead uses the literal brushes chosen below for known levels, or "Fg2"
            // otherwise.
            var bg = Tint(level); var fg = Color(level);
            // A corner radius of 999 exceeds half of any realistic height, so the border always
            // draws as a rounded capsule.
            return new Border
            {
                Background = bg, CornerRadius = new CornerRadius(999),
                Padding = new Thickness(9, 2),
                Child = Text(s, null, 12, FontWeight.SemiBold,
                    level switch { "ok" => new SolidColorBrush(Avalonia.Media.Color.Parse("#1F8F3D")),
                                   "warn" => new SolidColorBrush(Avalonia.Media.Color.Parse("#B35F00")),
                                   "bad" => new SolidColorBrush(Avalonia.Media.Color.Parse("#C7261B")),
                                   "info" => new SolidColorBrush(Avalonia.Media.Color.Parse("#0A5BC4")),
                                   _ => Res("Fg2") }),
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        /// <summary>จุดสถานะสี (วงกลม)</summary>
        public static Ellipse Dot(string level, double size = 10) =>
            new Ellipse { Width = size, Height = size, Fill = Color(level), VerticalAlignment = VerticalAlignment.Center };
        /// <summary>เครื่องหมาย ✓ ✕ ! บนวงกลมสี</summary>
        public static Control Mark(string level, double size = 20)
        {
            var g = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Top };
            g.Children.Add(new Ellipse { Fill = Color(level) });
            // Only "ok", "bad" and "warn" have dedicated glyphs. Every other level, including
            // unknown strings, shows the "i" glyph on the Fg3-coloured circle.
            string icon = level == "ok" ? "check" : level == "bad" ? "x" : level == "warn" ? "bang" : "i";
            // The check and cross take 55% of the circle with a 2.4 stroke. The "bang" and "i"
            // glyphs take 60% with a heavier 3.2 stroke, since they are only short vertical
            // strokes.
            g.Children.Add(Icon(icon, size * (level == "ok" || level == "bad" ? 0.55 : 0.6),
                Brushes.White, level == "ok" || level == "bad" ? 2.4 : 3.2));
            return g;
        }
        /// <summary>แถวคู่ key → value (label ซ้าย / ค่าขวา)</summary>
        public static Grid KV(string key, Control value, double keyWidth = 150)
        {
            // The column spec is built as text. The default width of 150 gives "150,*", a fixed
            // key column with the value filling the rest.
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions($"{keyWidth}," + "*"), Margin = new Thickness(0, 4) };
            var k = Text(key, "muted"); k.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(k);
            // The value goes in column 1 and is vertically centred, so multi-line values and
            // single-line keys line up on their middles.
            value.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(value, 1); g.Children.Add(value);
            return g;
        }
        /// <summary>
        /// Wraps the plain string in a default-styled TextBlock and delegates to the Control
        /// overload.
        /// </summary>
        public static Grid KV(string key, string value, double keyWidth = 150) =>
            KV(key, Text(value), keyWidth);

        /// <summary>ปุ่ม (ใช้คลาส primary/ghost/danger/sm)</summary>
        public static Button Btn(string text, Action onClick, string? cls = null, Control? icon = null)
        {
            var b = new Button();
            if (cls != null) foreach (var c in cls.Split(' ', StringSplitOptions.RemoveEmptyEntries)) b.Classes.Add(c);
            if (icon != null)
            {
                // With an icon, the content becomes a six-unit-spaced row of icon plus label.
                // Without one, the raw string is used and Avalonia supplies its own text
                // presenter.
                var sp = HStack(6, icon, new TextBlock { Text = text });
                ((TextBlock)sp.Children[1]).VerticalAlignment = VerticalAlignment.Center;
                b.Content = sp;
            }
            else b.Content = text;
            // The click arguments are dropped, so onClick receives no sender or event data.
            b.Click += (_, _) => onClick();
            return b;
        }
        public static Border Sep() => new Border { Classes = { "sep" }, Margin = new Thickness(0, 6) };
        /// <summary>
        /// A border with only a height is an empty fixed-size gap, for example 12 units between
        /// stacked sections.
        /// </summary>
        public static Control Spacer(double h) => new Border { Height = h };

        /// <summary>ไทล์ตัวเลข (ตัวเลขใหญ่ + ป้าย) สำหรับ Overview</summary>
        public static Border Stat(string label, string value, string? sub = null, IBrush? fg = null)
        {
            // A colour passed as fg overrides the "big" class foreground for the value only. The
            // label and subtitle keep their class colours.
            var v = Text(value, "big"); if (fg != null) v.Foreground = fg;
            var p = VStack(2, Text(label, "muted"), v);
            if (sub != null) p.Children.Add(Text(sub, "tiny"));
            return new Border { Child = p, Classes = { "tile" } };
        }

        /// <summary>ไอคอนเส้น (stroke-outline) แบบ Lucide — geometry "M ..." วาดด้วย Avalonia Path</summary>
        public static Avalonia.Controls.Shapes.Path Icon(string name, double size = 18, IBrush? stroke = null, double thickness = 1.8)
        {
            // Names map to SVG-style path data on a 24-unit grid. An unknown name draws a single
            // near-zero-length segment, which with round caps appears as a small dot.
            string d = name switch
            {
                "grid" => "M4 4h6v6H4zM14 4h6v6h-6zM4 14h6v6H4zM14 14h6v6h-6z",
                "checklist" => "M4 6h3M4 12h3M4 18h3M10 6h10M10 12h10M10 18h10",
                "cloud-up" => "M7 18a4 4 0 0 1-.5-8A6 6 0 0 1 18 9.5a3.5 3.5 0 0 1-.5 8.5zM12 20v-7M9 16l3-3 3 3",
                "camera" => "M4 8h3l2-3h6l2 3h3a1 1 0 0 1 1 1v9a1 1 0 0 1-1 1H4a1 1 0 0 1-1-1V9a1 1 0 0 1 1-1zM12 16.5a3.5 3.5 0 1 0 0-7 3.5 3.5 0 0 0 0 7z",
                "photo" => "M4 6h16v12H4zM4 15l5-5 4 4 3-3 4 4M15 9.5a1 1 0 1 0 0-.01",
                "book" => "M4 5h6a2 2 0 0 1 2 2v12a2 2 0 0 0-2-2H4zM20 5h-6a2 2 0 0 0-2 2v12a2 2 0 0 1 2-2h6z",
                "gear" => "M12 15.5a3.5 3.5 0 1 0 0-7 3.5 3.5 0 0 0 0 7zM19 12a7 7 0 0 0-.1-1.2l2-1.5-2-3.5-2.3 1a7 7 0 0 0-2-1.2L14 3h-4l-.6 2.6a7 7 0 0 0-2 1.2l-2.3-1-2 3.5 2 1.5A7 7 0 0 0 5 12a7 7 0 0 0 .1 1.2l-2 1.5 2 3.5 2.3-1a7 7 0 0 0 2 1.2L10 21h4l.6-2.6a7 7 0 0 0 2-1.2l2.3 1 2-3.5-2-1.5A7 7 0 0 0 19 12z",
                "check" => "M5 12.5l4.5 4.5L19 7.5",
                "x" => "M7 7l10 10M17 7L7 17",
                "bang" => "M12 6v7.5M12 17.5v.2",
                "i" => "M12 10.5v7M12 6.5v.2",
                "qr" => "M4 4h6v6H4zM14 4h6v6h-6zM4 14h6v6H4zM14 14h2v2h-2zM18 14h2v2h-2zM14 18h2v2h-2zM18 18h2v2h-2z",
                "link" => "M10 14a4 4 0 0 0 5.7 0l3-3a4 4 0 0 0-5.7-5.7l-1 1M14 10a4 4 0 0 0-5.7 0l-3 3a4 4 0 0 0 5.7 5.7l1-1",
                "play" => "M6 4l14 8-14 8z",
                "folder" => "M3 7a2 2 0 0 1 2-2h4l2 2h8a2 2 0 0 1 2 2v9a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2z",
                "send" => "M4 12l16-8-6 16-2-6z",
                "copy" => "M8.5 8.5h11v11h-11zM15.5 8.5V6a2 2 0 0 0-2-2H6a2 2 0 0 0-2 2v7.5a2 2 0 0 0 2 2h2.5",
                "refresh" => "M20 12a8 8 0 0 1-14.5 4.6M4 12a8 8 0 0 1 14.5-4.6M18 4v4h-4M6 20v-4h4",
                "external" => "M14 4h6v6M20 4l-9 9M19 14v5a1 1 0 0 1-1 1H5a1 1 0 0 1-1-1V6a1 1 0 0 1 1-1h5",
                "laptop" => "M3 5h18v11H3zM1 19h22",
                "cloud" => "M7 18a4 4 0 0 1-.5-8A6 6 0 0 1 18 9.5a3.5 3.5 0 0 1-.5 8.5z",
                "aperture" => "M12 21a9 9 0 1 0 0-18 9 9 0 0 0 0 18zM12 3l4 7M20 8l-8 0M20 16l-4-7M12 21l-4-7M4 16l8 0M4 8l4 7",
                "download" => "M12 4v11M7 10.5l5 5 5-5M5 20h14",
                "home" => "M4 11l8-6.5L20 11M6 9.5V19a1 1 0 0 0 1 1h3.5v-5.5h3V20H17a1 1 0 0 0 1-1V9.5",
                "key" => "M8 19.5a4.5 4.5 0 1 0 0-9 4.5 4.5 0 0 0 0 9zM11.2 11.8l8.3-8.3M16.5 6.5l2.5 2.5M14 9l2 2",
                "logout" => "M10 4H5a1 1 0 0 0-1 1v14a1 1 0 0 0 1 1h5M15 8l4 4-4 4M19 12H9",
                "monitor" => "M4 5h16v11H4zM2 19h20M12 16v3",
                "eye" => "M2 12s4-7 10-7 10 7 10 7-4 7-10 7S2 12 2 12zM12 15a3 3 0 1 0 0-6 3 3 0 0 0 0 6z",
                "shield" => "M12 3l8 3v6c0 5-3.5 8-8 9-4.5-1-8-4-8-9V6zM9 12l2 2 4-4",
                "wifi" => "M2 9a15 15 0 0 1 20 0M5.5 12.5a10 10 0 0 1 13 0M9 16a5 5 0 0 1 6 0M12 19.5v.1",
                _ => "M12 12h.01",
            };
            // Uniform stretch scales the path's bounds into the size square, and a transparent
            // fill keeps the shapes outline-only. The stroke defaults to the theme "Fg" brush.
            return new Avalonia.Controls.Shapes.Path
            {
                Data = Avalonia.Media.Geometry.Parse(d),
                Stroke = stroke ?? Res("Fg"),
                StrokeThickness = thickness,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        /// <summary>ไอคอนในฟองสีอ่อน (สำหรับไทล์บนหน้าหลัก/สถานะ)</summary>
        public static Control IconBubble(string name, string level = "info", double size = 34)
        {
            var g = new Grid { Width = size, Height = size };
            g.Children.Add(new Ellipse { Fill = Tint(level) });
            // The glyph is half the bubble's diameter and drawn in the level's strong colour over
            // its pale tint. For example, a size of 34 gives a 17-unit icon.
            g.Children.Add(Icon(name, size * 0.5, Color(level), 1.9));
            return g;
        }

        // ---- helpers ----
        public static string Gb(long bytes) => bytes >= 1024L * 1024 * 1024
            ? $"{bytes / (1024.0 * 1024 * 1024):F2} GB"
            : bytes >= 1024L * 1024
                ? $"{bytes / (1024.0 * 1024):F0} MB"
                : $"{bytes / 1024.0:F0} KB";
        /// <summary>
        /// A fixed seven-hour offset is added with no daylight rule. The Kind of the input is not
        /// checked, so a local time passed in is shifted as well.
        /// </summary>
        public static string ThaiDate(DateTime utc)
        {
            var d = utc.AddHours(7);
            string[] days = { "อาทิตย์", "จันทร์", "อังคาร", "พุธ", "พฤหัส", "ศุกร์", "เสาร์" };
            string[] mons = { "มกราคม", "กุมภาพันธ์", "มีนาคม", "เมษายน", "พฤษภาคม", "มิถุนายน", "กรกฎาคม", "สิงหาคม", "กันยายน", "ตุลาคม", "พฤศจิกายน", "ธันวาคม" };
            // DayOfWeek is Sunday=0, which matches the order of the days array. The year is
            // printed as the DateTime year, with no era conversion.
            return $"วัน{days[(int)d.DayOfWeek]} {d.Day} {mons[d.Month - 1]} {d.Year}";
        }
        /// <summary>
        /// Invariant culture keeps the digits and separators fixed whatever the machine's culture
        /// is.
        /// </summary>
        public static string Hm(DateTime utc) => utc.AddHours(7).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        public static string Hms(DateTime utc) => utc.AddHours(7).ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        public static string Ago(DateTime utc, DateTime now)
        {
            // A timestamp later than now gives a negative span. The first branch clamps that to
            // "0".
            var s = (now - utc).TotalSeconds;
            // Each unit is truncated, not rounded. For example, 90 s gives 1 minute, 7199 s gives
            // 1 hour, and 172800 s gives 2 days.
            if (s < 60) return $"{Math.Max(0, (int)s)} วิที่แล้ว";
            if (s < 3600) return $"{(int)(s / 60)} นาทีที่แล้ว";
            if (s < 86400) return $"{(int)(s / 3600)} ชม.ที่แล้ว";
            return $"{(int)(s / 86400)} วันที่แล้ว";
        }

        // ---- QR cache ----
        // สร้าง QR เป็น PNG ผ่าน QRCoder (สีเข้ม #1D1D1F บนพื้นขาว) แล้วแคชไว้ตามข้อความ
        static readonly Dictionary<string, Bitmap> qrCache = new Dictionary<string, Bitmap>();
        public static Bitmap? Qr(string text)
        {
            try
            {
                // Only the lookup and the insert are locked. Generation runs outside the lock, so
                // two concurrent calls for the same text may each build a bitmap, and the one
                // stored last stays in the cache.
                lock (qrCache) { if (qrCache.TryGetValue(text, out var hit)) return hit; }
                using var gen = new QRCodeGenerator();
                // Error-correction level M is used. Text too long for a QR code throws, which the
                // catch turns into null.
                using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
                // A pixel-per-module value of 8 scales each QR cell to 8×8 pixels. The two byte
                // arrays give the dark and light RGB colours.
                var png = new PngByteQRCode(data).GetGraphic(8, new byte[] { 29, 29, 31 }, new byte[] { 255, 255, 255 });
                using var ms = new MemoryStream(png);
                var bmp = new Bitmap(ms);
                // When more than 40 entries are present, the whole cache is cleared before
                // inserting, so it never holds more than 41 bitmaps. Bitmaps handed out earlier
                // stay with their callers.
                lock (qrCache) { if (qrCache.Count > 40) qrCache.Clear(); qrCache[text] = bmp; }
                return bmp;
            }
            catch { return null; }
        }

        // ---- thumbnail downscale ----
        static readonly Dictionary<string, (DateTime mtime, Bitmap bmp)> thumbCache = new Dictionary<string, (DateTime mtime, Bitmap bmp)>();
        /// <summary>
        /// ย่อภาพด้วย SkiaSharp: สเกลลงตั้งแต่ตอน decode (ด้านยาวราว max พิกเซล)
        /// แล้วแคชไว้ตาม path + เวลาแก้ไขไฟล์
        /// </summary>
        public static Bitmap? Thumb(string path, int max = 320)
        {
            try
            {
                // The file's last write time is part of the cache key, so an overwritten file at
                // the same path is decoded again instead of served stale.
                var mtime = File.GetLastWriteTimeUtc(path);
                lock (thumbCache) { if (thumbCache.TryGetValue(path, out var c) && c.mtime == mtime) return c.bmp; }
                using var data = SKData.Create(path);
                using var codec = SKCodec.Create(data);
                // A file the codec cannot recognise gives a null codec and therefore no thumbnail.
                // Read or decode exceptions also end in null through the catch.
                if (codec == null) return null;
                var info = codec.Info;
                // The factor is the integer shrink ratio of the longer side against max. For
                // example, 4000×3000 with max 320 gives floor(12.5)=12. An image whose longer side
                // is under 2×max gets factor 1 and is decoded at full size.
                int factor = Math.Max(1, (int)Math.Floor((double)Math.Max(info.Width, info.Height) / max));
                // The codec reports the dimensions it can actually produce for a 1/factor scale,
                // so the result is only roughly max on the long side.
                var s = codec.GetScaledDimensions(1f / factor);
                // The target info uses the scaled size, so the downscale happens during decode
                // instead of decoding full size and resizing afterwards.
                using var small = SKBitmap.Decode(codec, new SKImageInfo(s.Width, s.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
                if (small == null) return null;
                using var img = SKImage.FromBitmap(small);
                // Re-encoding to PNG produces a byte stream that Avalonia's Bitmap constructor can
                // load. PNG ignores the quality value of 90.
                using var enc = img.Encode(SKEncodedImageFormat.Png, 90);
                using var ms = new MemoryStream(enc.ToArray());
                var bmp = new Bitmap(ms);
                // The same clear-all rule as the QR cache applies here with a limit of 60 entries.
                // A changed file's newer entry replaces the old one under the same path key.
                lock (thumbCache) { if (thumbCache.Count > 60) thumbCache.Clear(); thumbCache[path] = (mtime, bmp); }
                return bmp;
            }
            catch { return null; }
        }
    }
}
