/*
 * Turns chat message text in a Markdown-like syntax into a WPF element and checks server URLs.
 * Build walks the text line by line and sends each block (display math, fenced code, pipe table,
 * heading, list item, quote, paragraph) to its own renderer. It uses InlineText for bold, code,
 * links and inline math, and MathView to render TeX with a plain-text fallback. UriSafety accepts
 * only a bare HTTPS origin and resolves further paths only inside that origin. SelfTests runs
 * those URL checks on the console and returns a process exit code.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows.Controls;
using WpfMath;

namespace ObmeTia;

static class RichMessage
{
    private static System.Windows.Navigation.RequestNavigateEventHandler navigateHandler;
    /// <summary>
    /// Every block branch moves n past the lines it consumed and then continues, so the for loop's
    /// own increment lands on the next unread line.
    /// </summary>
    public static UIElement Build(string text, bool user)
    {
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Microsoft YaHei UI"), FontSize = 15, LineHeight = 25,
            PagePadding = new Thickness(0), Background = Brushes.Transparent
        };
        // Null becomes empty, and carriage returns are removed so CRLF and LF text split the same
        // way. Empty input gives one blank line, which is skipped, so the document has no blocks.
        var lines = (text ?? "").Replace("\r", "").Split('\n');
        var headings = new List<Paragraph>();
        for (int n = 0; n < lines.Length; n++)
        {
            string s = lines[n];
            if (s.TrimStart().StartsWith("$$") || s.TrimStart().StartsWith("\\["))
            {
                string m = s.Trim(), end = m.StartsWith("$$") ? "$$" : "\\]";
                // Both openers, "$$" and "\[", are two characters, so one Substring(2) strips
                // either. If the closer never appears, the loop takes every remaining line into
                // the formula. For example, "$$x^2$$" becomes "x^2$$" and then "x^2".
                m = m.Substring(2);
                while (!m.EndsWith(end) && n + 1 < lines.Length) m += "\n" + lines[++n];
                if (m.EndsWith(end)) m = m.Substring(0, m.Length - 2);
                doc.Blocks.Add(new BlockUIContainer(MathView(m)));
                continue;
            }
            if (s.StartsWith("```"))
            {
                // The closing fence line is never added to the code: the while stops on it, and
                // the for loop's increment steps past it. An unclosed fence takes the rest of the
                // message.
                string lang = s.Substring(3).Trim(), code = ""; while (++n < lines.Length && !lines[n].StartsWith("```")) code += lines[n] + "\n";
                var box = new StackPanel { Background = new SolidColorBrush(Color.FromRgb(246, 247, 249)) };
                var b = new Button { Content = (lang.Length == 0 ? "代码" : lang) + " · 复制", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(8, 3, 8, 3) };
                // Clipboard errors are swallowed so a failed copy cannot crash the UI.
                b.Click += (_, _) => { try { Clipboard.SetText(code); } catch { } };
                box.Children.Add(b);
                var cdoc = new FlowDocument
                {
                    PagePadding = new Thickness(8), FontFamily = new FontFamily("Consolas"), FontSize = 13
                };
                var cp = new Paragraph { Margin = new Thickness(0) };
                int last = 0;
                // Matches run left to right without overlapping, so a keyword or "#" inside a
                // quoted string is colored as part of that string. Text between matches is added
                // as plain runs.
                foreach (Match mm in Regex.Matches(code, @"(""[^""\r\n]*""|'[^'\r\n]*'|//[^\r\n]*|#[^\r\n]*|\b(?:if|else|return|def|class|import|from|for|while|try|catch|public|private|static|var|const|let|async|await|function|true|false|null|None|True|False)\b)"))
                {
                    cp.Inlines.Add(new Run(code.Substring(last, mm.Index - last)));
                    cp.Inlines.Add(new Run(mm.Value) { Foreground = mm.Value.StartsWith("#") || mm.Value.StartsWith("//") ? Brushes.SeaGreen : mm.Value.StartsWith("\"") || mm.Value.StartsWith("'") ? Brushes.Brown : Brushes.RoyalBlue });
                    last = mm.Index + mm.Length;
                }
                cp.Inlines.Add(new Run(code.Substring(last)));
                cdoc.Blocks.Add(cp);
                var tb = new RichTextBox { Document = cdoc, IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
                box.Children.Add(tb);
                doc.Blocks.Add(new BlockUIContainer(box));
                continue;
            }
            // A block counts as a table only when a line with a pipe is followed by a separator
            // such as "|---" or ":---|". A pipe line without that separator falls through to
            // paragraph handling.
            if (n + 1 < lines.Length && s.Contains("|") && Regex.IsMatch(lines[n + 1], @"^\s*\|?\s*:?-{3,}"))
            {
                var tab = new Table { CellSpacing = 0, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1) };
                var g = new TableRowGroup(); tab.RowGroups.Add(g);
                int r = 0;
                do
                {
                    // Row index 1 is the separator line. It is skipped without making a row, so
                    // only the header (row 0, AliceBlue) and the data rows are shown.
                    if (r == 1) { n++; r++; continue; }
                    var row = new TableRow();
                    foreach (string cell in lines[n].Trim().Trim('|').Split('|'))
                    {
                        var cp = new Paragraph { Margin = new Thickness(6) }; InlineText(cp, cell.Trim());
                        row.Cells.Add(new TableCell(cp) { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(.5), Background = r == 0 ? Brushes.AliceBlue : Brushes.Transparent });
                    }
                    g.Rows.Add(row);
                    n++; r++;
                } while (n < lines.Length && lines[n].Contains("|"));
                // n now points at the first line without a pipe. Stepping back one lets the for
                // loop's increment land on that line instead of skipping it.
                n--; doc.Blocks.Add(tab); continue;
            }
            if (string.IsNullOrWhiteSpace(s)) continue;
            var p = new Paragraph { Margin = new Thickness(0, 3, 0, 9) };
            var head = Regex.Match(s, @"^(#{1,6})\s+(.+)$");
            if (head.Success)
            {
                // Size shrinks 1.5 points per level: "#" gives 23.5 and "######" gives 16.
                p.FontSize = 25 - head.Groups[1].Length * 1.5;
                p.FontWeight = FontWeights.SemiBold; s = head.Groups[2].Value; headings.Add(p);
            }
            else if (Regex.IsMatch(s, @"^\s*[-*+]\s+")) s = Regex.Replace(s, @"^\s*[-*+]\s+", "•  ");
            else if (s.StartsWith("> "))
            {
                s = s.Substring(2); p.Foreground = Brushes.SlateGray; p.BorderBrush = Brushes.LightSteelBlue; p.BorderThickness = new Thickness(3, 0, 0, 0); p.Padding = new Thickness(10, 0, 0, 0);
            }
            InlineText(p, s); doc.Blocks.Add(p);
        }
        // The contents list appears only with three or more headings, and it goes above the first
        // block. Each entry uses the heading's rendered text, so inline markup is already stripped
        // out.
        if (headings.Count >= 3)
        {
            var toc = new Paragraph { Margin = new Thickness(0, 0, 0, 18) };
            toc.Inlines.Add(new Bold(new Run("目录\n")));
            foreach (var h in headings) { var a = new Hyperlink(new Run(new TextRange(h.ContentStart, h.ContentEnd).Text.Trim())); a.Click += (_, _) => h.BringIntoView(); toc.Inlines.Add(a); toc.Inlines.Add(new LineBreak()); }
            doc.Blocks.InsertBefore(doc.Blocks.FirstBlock, toc);
        }
        return new FlowDocumentScrollViewer { Document = doc, IsToolBarVisible = false, IsSelectionEnabled = true, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Background = Brushes.Transparent, Focusable = true };
    }
    private static void InlineText(Paragraph paragraph, string text)
    {
        int last = 0;
        // Capture groups: 2 is bold, 3 is inline code, 4 and 5 are link text and target, 6 is
        // $...$ math and 7 is \(...\) math. Any other match must be a link, because it is the only
        // alternative left.
        foreach (Match m in Regex.Matches(text, @"(\*\*(.+?)\*\*|`([^`]+)`|\[([^\]]+)\]\(([^)]+)\)|\$([^$\n]+)\$|\\\((.+?)\\\))"))
        {
            paragraph.Inlines.Add(new Run(text.Substring(last, m.Index - last)));
            if (m.Groups[2].Success) paragraph.Inlines.Add(new Bold(new Run(m.Groups[2].Value)));
            else if (m.Groups[3].Success) paragraph.Inlines.Add(new Run(m.Groups[3].Value) { FontFamily = new FontFamily("Consolas"), Background = Brushes.WhiteSmoke });
            else if (m.Groups[6].Success || m.Groups[7].Success) paragraph.Inlines.Add(new InlineUIContainer(MathView(m.Groups[6].Success ? m.Groups[6].Value : m.Groups[7].Value)) { BaselineAlignment = BaselineAlignment.Center });
            else if (Uri.TryCreate(m.Groups[5].Value, UriKind.Absolute, out var u) && (u.Scheme == "https" || u.Scheme == "http"))
            {
                var a = new Hyperlink(new Run(m.Groups[4].Value)) { NavigateUri = u };
                // Marking the event handled stops WPF's default navigation. The browser opens only
                // after the user confirms the full address in a dialog.
                a.RequestNavigate += (s, e) => { e.Handled = true; if (MessageBox.Show("在浏览器打开：\n" + e.Uri.AbsoluteUri, "外部链接", MessageBoxButton.OKCancel) == MessageBoxResult.OK) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); };
                paragraph.Inlines.Add(a);
            }
            else paragraph.Inlines.Add(new Run(m.Groups[4].Value));
            last = m.Index + m.Length;
        }
        // Adds whatever follows the last match. If there were no matches, this is the whole text.
        paragraph.Inlines.Add(new Run(text.Substring(last)));
    }
    internal static UIElement MathView(string formula)
    {
        try
        {
            // A formula over 4000 characters goes straight to the catch, so it is shown as raw
            // text and never parsed.
            if (formula.Length > 4000) throw new InvalidOperationException();
            var tex = WpfMath.Parsers.WpfTeXFormulaParser.Instance.Parse(formula);
            var png = tex.RenderToPng(20, 0, 0, "Arial");
            var bmp = new BitmapImage();
            // OnLoad reads the whole PNG before the stream is disposed. Freeze makes the bitmap
            // read-only so it can be shared across threads.
            using (var memory = new System.IO.MemoryStream(png)) { bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = memory; bmp.EndInit(); bmp.Freeze(); }
            return new System.Windows.Controls.Image { Source = bmp, Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(3), ToolTip = formula };
        }
        catch { return new System.Windows.Controls.TextBox { Text = formula, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), ToolTip = "此公式暂不支持排版，保留原文" }; }
    }
}
static class UriSafety
{
    public static Uri ParseOrigin(string text)
    {
        if (!Uri.TryCreate((text ?? "").Trim().TrimEnd('/'), UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) ||
            uri.AbsolutePath != "/" || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            throw new ArgumentException("服务器地址必须是纯 HTTPS 根地址。");
        return uri;
    }
    public static Uri SameOrigin(Uri origin, string relative)
    {
        // If relative is itself an absolute URL, TryCreate returns that URL instead of combining
        // it. The scheme, host and port checks therefore reject links to another site.
        if (!Uri.TryCreate(origin, relative, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
            uri.Host != origin.Host || uri.Port != origin.Port || !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Fragment))
            throw new InvalidOperationException("已阻止非本站下载地址。");
        return uri;
    }
}
static class SelfTests
{
    public static int Run()
    {
        int failed = 0;
        // Each check prints PASS or FAIL and counts failures. In the rejection tests, any
        // exception at all counts as a correct rejection.
        Action<bool, string> assert = (ok, name) => { Console.WriteLine((ok ? "PASS " : "FAIL ") + name); if (!ok) failed++; };
        try { assert(UriSafety.ParseOrigin("https://ai.gateway.example").Host == "ai.gateway.example", "HTTPS origin"); } catch { assert(false, "HTTPS origin"); }
        try { UriSafety.ParseOrigin("http://example.com"); assert(false, "reject HTTP"); } catch { assert(true, "reject HTTP"); }
        try
        { UriSafety.ParseOrigin("https://u:p@example.com"); assert(false, "reject userinfo"); }
        catch { assert(true, "reject userinfo"); }
        try { var origin = UriSafety.ParseOrigin("https://example.com"); assert(UriSafety.SameOrigin(origin, "/api/file").AbsoluteUri == "https://example.com/api/file", "same-origin relative"); } catch { assert(false, "same-origin relative"); }
        try { UriSafety.SameOrigin(new Uri("https://example.com"), "https://evil.invalid/a"); assert(false, "reject cross-origin"); } catch { assert(true, "reject cross-origin"); }
        Console.WriteLine(failed == 0 ? "SELF-TEST OK" : "SELF-TEST FAILED");
        // Returns 0 when every check passes and 1 otherwise, for use as a process exit code.
        return failed == 0 ? 0 : 1;
    }
}
