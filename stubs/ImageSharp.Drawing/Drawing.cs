// Stand-in for SixLabors.ImageSharp.Drawing, whose served versions are paid: the SolidPen,
// DrawPolygon and DrawText that ComputerVision's Inferer calls. It draws for real: outlines as
// one-pixel-wide lines of the pen's width, text as its glyph outlines from SixLabors.Fonts, filled.
using System.Numerics;
using SixLabors.Fonts;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SixLabors.ImageSharp.Drawing.Processing
{
    public class SolidPen
    {
        public Color Color { get; }
        public float Width { get; }

        public SolidPen(Color color, float width)
        {
            Color = color;
            Width = width;
        }
    }

    public static class DrawingExtensions
    {
        /// <summary>
        /// Draws the closed outline through the points.
        /// </summary>
        public static IImageProcessingContext DrawPolygon(this IImageProcessingContext context, SolidPen pen, params PointF[] points)
        {
            var pixels = new HashSet<(int, int)>();
            // In this stub a pen of width 2 or 3 paints a square brush 3 pixels across with no
            // antialiasing. ImageSharp.Drawing instead strokes the pen's own width, antialiased.
            int half = (int)(pen.Width / 2);
            for (int i = 0; i < points.Length; i++)
            {
                var from = points[i];
                var to = points[(i + 1) % points.Length];
                int steps = (int)Math.Ceiling(Math.Max(Math.Abs(to.X - from.X), Math.Abs(to.Y - from.Y))) + 1;
                for (int step = 0; step <= steps; step++)
                {
                    int x = (int)Math.Round(from.X + (to.X - from.X) * step / steps);
                    int y = (int)Math.Round(from.Y + (to.Y - from.Y) * step / steps);
                    for (int dx = -half; dx <= half; dx++)
                    {
                        for (int dy = -half; dy <= half; dy++)
                        {
                            pixels.Add((x + dx, y + dy));
                        }
                    }
                }
            }
            return Paint(context, pixels, pen.Color);
        }

        /// <summary>
        /// Draws the text with its top left corner at location.
        /// </summary>
        public static IImageProcessingContext DrawText(this IImageProcessingContext context, string text, Font font, Color color, PointF location)
        {
            var outlines = new GlyphOutlines();
            TextRenderer.RenderTextTo(outlines, text, new TextOptions(font) { Origin = new Vector2(location.X, location.Y) });
            return Paint(context, outlines.Fill(), color);
        }

        private static IImageProcessingContext Paint(IImageProcessingContext context, HashSet<(int, int)> pixels, Color color)
        {
            var paint = color.ToPixel<RgbaVector>().ToVector4();
            return context.ProcessPixelRowsAsVector4((row, start) =>
            {
                for (int x = 0; x < row.Length; x++)
                {
                    if (pixels.Contains((start.X + x, start.Y)))
                    {
                        // This stub overwrites the pixel, alpha included, where ImageSharp.Drawing
                        // by default blends the colour over the image.
                        row[x] = paint;
                    }
                }
            });
        }

        /// <summary>
        /// Collects glyph outlines as closed polygons, curves flattened into short lines.
        /// </summary>
        private class GlyphOutlines : IGlyphRenderer
        {
            private readonly List<List<Vector2>> figures = new();
            private List<Vector2> figure = new();

            public void BeginFigure() => figure = new List<Vector2>();
            public void MoveTo(Vector2 point) => figure.Add(point);
            public void LineTo(Vector2 point) => figure.Add(point);

            public void QuadraticBezierTo(Vector2 control, Vector2 point)
            {
                var from = figure[^1];
                for (float t = 0.125f; t <= 1f; t += 0.125f)
                {
                    figure.Add((1 - t) * (1 - t) * from + 2 * (1 - t) * t * control + t * t * point);
                }
            }

            public void CubicBezierTo(Vector2 control1, Vector2 control2, Vector2 point)
            {
                var from = figure[^1];
                for (float t = 0.125f; t <= 1f; t += 0.125f)
                {
                    float u = 1 - t;
                    figure.Add(u * u * u * from + 3 * u * u * t * control1 + 3 * u * t * t * control2 + t * t * t * point);
                }
            }

            public void EndFigure() => figures.Add(figure);
            public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;
            public void EndGlyph() { }
            public void BeginText(in FontRectangle bounds) { }
            public void EndText() { }
            public TextDecorations EnabledDecorations() => TextDecorations.None;
            public void SetDecoration(TextDecorations textDecorations, Vector2 start, Vector2 end, float thickness) { }

            /// <summary>
            /// Pixels whose centre lies inside the outlines by the non-zero winding rule.
            /// </summary>
            public HashSet<(int, int)> Fill()
            {
                var pixels = new HashSet<(int, int)>();
                var points = figures.SelectMany(f => f).ToList();
                if (points.Count == 0)
                {
                    return pixels;
                }
                int top = (int)Math.Floor(points.Min(p => p.Y));
                int bottom = (int)Math.Ceiling(points.Max(p => p.Y));
                for (int y = top; y <= bottom; y++)
                {
                    float scanY = y + 0.5f;
                    var crossings = new List<(float x, int winding)>();
                    foreach (var f in figures)
                    {
                        for (int i = 0; i < f.Count; i++)
                        {
                            var a = f[i];
                            var b = f[(i + 1) % f.Count];
                            if ((a.Y <= scanY) != (b.Y <= scanY))
                            {
                                crossings.Add((a.X + (scanY - a.Y) / (b.Y - a.Y) * (b.X - a.X), b.Y > a.Y ? 1 : -1));
                            }
                        }
                    }
                    crossings.Sort((c1, c2) => c1.x.CompareTo(c2.x));
                    int winding = 0;
                    for (int i = 0; i < crossings.Count - 1; i++)
                    {
                        winding += crossings[i].winding;
                        if (winding != 0)
                        {
                            for (int x = (int)Math.Ceiling(crossings[i].x - 0.5f); x + 0.5f < crossings[i + 1].x; x++)
                            {
                                pixels.Add((x, y));
                            }
                        }
                    }
                }
                return pixels;
            }
        }
    }
}
