/*
 * Builds a JPEG thumbnail from a source image path. Make decodes the image and shrinks it so its
 * longer side is at most maxEdge, never enlarging smaller images. Orient then redraws it upright
 * according to the codec's EXIF origin before it is encoded. Orient returns a new bitmap for every
 * origin, so Make can dispose input and output separately.
 */
using SkiaSharp;

namespace ObveTec.Core.Uploader;

/// <summary>
///     Превью по длинной стороне + EXIF-ориентация: SkiaSharp разворачивает кадр
///     по orientation-тегу явно, иначе горизонтальное/вертикальное в превью
///     перепутается. Исходник не трогаем.
/// </summary>
public static class Thumbs
{
    public const int Edge = 480;

    public const int MaxBytes = 409_600;

    /// <summary>480px JPEG 70%; null на битом файле или невалидном кодеке.</summary>
    public static byte[]? Make(string src, int maxEdge = Edge, int quality = 70)
    {
        try
        {
            using var codec = SKCodec.Create(src);
            if (codec is null)
                return null;
            using var source = SKBitmap.Decode(codec);
            if (source is null)
                return null;
            int w = source.Width, h = source.Height;
            if (w <= 0 || h <= 0)
                return null;
            // Example: 4000×3000 gives scale 480/4000 = 0.12, so 480×360; a 300×200 image keeps
            // scale 1 and is only copied.
            var scale = Math.Min(1.0, (double)maxEdge / Math.Max(w, h));
            var tw = (int)Math.Max(1, Math.Round(w * scale));
            var th = (int)Math.Max(1, Math.Round(h * scale));
            using var shrunk = scale < 1
                ? source.Resize(new SKImageInfo(tw, th, source.ColorType, source.AlphaType),
                    new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear))!
                : source.Copy();
            // Shrinking comes first, so Orient draws the small bitmap; for quarter turns it
            // exchanges the thumbnail's width and height.
            using var oriented = Orient(shrunk, codec.EncodedOrigin);
            using var image = SKImage.FromBitmap(oriented);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality);
            // Null if the encoder produced no data.
            return data?.ToArray();
        }
        catch
        {
            // Any decode, resize or encode failure yields null instead of an exception.
            return null;
        }
    }

    private static SKBitmap Orient(SKBitmap b, SKEncodedOrigin o)
    {
        if (o == SKEncodedOrigin.TopLeft)
            return b.Copy();
        // The four origins that involve a quarter turn need a canvas with width and height
        // exchanged.
        var swap = o is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
                      or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        var canvas = new SKBitmap(swap ? b.Height : b.Width, swap ? b.Width : b.Height, b.ColorType, b.AlphaType);
        using var c = new SKCanvas(canvas);
        switch (o)
        {
            case SKEncodedOrigin.TopRight: // зеркало
                c.Scale(-1, 1, b.Width / 2f, 0);
                break;
            case SKEncodedOrigin.BottomRight: // 180
                c.RotateDegrees(180, b.Width / 2f, b.Height / 2f);
                break;
            case SKEncodedOrigin.BottomLeft: // зеркало по вертикали
                c.Scale(1, -1, 0, b.Height / 2f);
                break;
            case SKEncodedOrigin.LeftTop: // транспонирование
                // Canvas transforms act on the later draw from the last call back: shift up by the
                // height, flip vertically, rotate 90 degrees, shift right by the canvas width.
                // Together these map (x, y) to (y, x).
                c.Translate(canvas.Width, 0);
                c.RotateDegrees(90);
                c.Scale(1, -1);
                c.Translate(0, -b.Height);
                break;
            case SKEncodedOrigin.RightTop: // 90 по часовой
                c.Translate(canvas.Width, 0);
                // A point (x, y) ends at (canvas width − y, x), which turns the image clockwise.
                c.RotateDegrees(90);
                break;
            case SKEncodedOrigin.RightBottom: // транспонированное зеркало
                c.Translate(canvas.Width, 0);
                c.RotateDegrees(-90);
                c.Scale(1, -1);
                c.Translate(-b.Width, 0);
                break;
            case SKEncodedOrigin.LeftBottom: // 90 против часовой
                c.Translate(0, canvas.Height);
                c.RotateDegrees(-90);
                break;
        }

        // Drawn at the origin; the transforms set above place it inside the canvas.
        c.DrawBitmap(b, 0, 0);
        c.Flush();
        return canvas;
    }
}
