// Stand-in for the WpfMath formula renderer, which NuGet does not serve: it lays out no TeX, it
// draws the formula's text as it is, so that the client's formula path (RichMessage.MathView) runs.
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WpfMath.Parsers
{
    /// <summary>
    /// Stub parse check: only brace balance is checked, and a failure throws ArgumentException,
    /// whereas WpfMath parses the TeX and reports malformed input with its own TexParseException.
    /// </summary>
    public sealed class WpfTeXFormulaParser
    {
        public static WpfTeXFormulaParser Instance { get; } = new WpfTeXFormulaParser();

        public TexFormula Parse(string source)
        {
            int depth = 0;
            foreach (char c in source)
            {
                if (c == '{') depth++;
                else if (c == '}' && --depth < 0) break;
            }
            if (depth != 0) throw new ArgumentException("Unbalanced braces in formula.");
            return new TexFormula(source);
        }
    }
}

namespace WpfMath
{
    public sealed class TexFormula
    {
        readonly string text;

        internal TexFormula(string text) { this.text = text; }

        public byte[] RenderToPng(double scale, double x, double y, string fontName)
        {
            var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(fontName), scale, Brushes.Black, 1.0);
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen()) context.DrawText(formatted, new Point(x, y));
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(x + formatted.WidthIncludingTrailingWhitespace) + 1, (int)Math.Ceiling(y + formatted.Height) + 1, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }
    }
}
