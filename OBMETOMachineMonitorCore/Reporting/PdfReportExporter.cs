/*
 * Renders a ReportDocument as a PDF file. Export makes sure the directory exists and builds a file
 * name from the report kind and the local time. It then feeds the header lines, each section's
 * summary, key-values, bullets and tables, the disclaimers and the footer to the nested PdfWriter,
 * in that order. PdfWriter holds the current page and a vertical cursor that moves down as lines
 * are written; it wraps each text to the usable width and opens a new A4 page near the bottom
 * margin. Every Write passes its text through Printable, because the standard Helvetica fonts
 * cover only a Latin subset, and Build returns the bytes that Export writes in one call.
 */
using System.Globalization;
using System.Text;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace OBMETO.MachineMonitor.Core.Reporting;

/// <summary>
/// Writes a <see cref="ReportDocument"/> as an A4 PDF (PdfPig, standard Helvetica fonts, so no font
/// files are needed) into a caller-supplied directory and returns the full path. The file name
/// follows ReportExporter's pattern with a .pdf extension.
/// </summary>
public sealed class PdfReportExporter
{
    public string Export(ReportDocument doc, string directory)
    {
        ArgumentNullException.ThrowIfNull(doc);
        Directory.CreateDirectory(directory);
        var slug = doc.Kind.ToString().ToLowerInvariant();
        // The slug is the enum name in lower case. The timestamp is local time to the second.
        var path = Path.Combine(directory, $"obmeto-period-{slug}-{DateTime.Now:yyyyMMdd-HHmmss}.pdf");

        var pdf = new PdfWriter(doc.Title);
        pdf.Write(doc.BrandName, 10, bold: true);
        pdf.Write(doc.Title, 18, bold: true);
        if (!string.IsNullOrWhiteSpace(doc.Subtitle)) pdf.Write(doc.Subtitle, 10);
        pdf.Write($"Mode: {doc.ModeLabel}", 10);
        pdf.Write($"Range: {doc.DateRangeLabel}", 10);
        // Shown in local time with the current culture's short "g" format.
        pdf.Write($"Generated: {doc.GeneratedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)}", 10);
        pdf.Gap(10);
        // A document without sections still says why, as the preview does.
        if (doc.Sections.Count == 0)
            pdf.Write(string.IsNullOrWhiteSpace(doc.EmptyMessage) ? "Not enough data for this report." : doc.EmptyMessage, 10);

        // Sections keep their list order, and each one ends with an 8-point gap before the next
        // title.
        foreach (var section in doc.Sections)
        {
            pdf.Write(section.Title, 13, bold: true);
            if (!string.IsNullOrWhiteSpace(section.Summary)) pdf.Write(section.Summary, 10);
            foreach (var kv in section.KeyValues)
                pdf.Write($"{kv.Label}: {kv.Value}", 10, indent: 10);
            foreach (var bullet in section.Bullets)
                pdf.Write("• " + bullet, 10, indent: 10);
            foreach (var table in section.Tables)
            {
                pdf.Write(table.Title, 10, bold: true, indent: 10);
                // Tables become plain text lines joined with " | ", with no column alignment. The
                // bold header line is written only when headers exist.
                if (table.Headers.Count > 0) pdf.Write(string.Join(" | ", table.Headers), 9, bold: true, indent: 10);
                foreach (var row in table.Rows)
                    pdf.Write(string.Join(" | ", row), 9, indent: 10);
            }
            pdf.Gap(8);
        }

        foreach (var disclaimer in doc.Disclaimers)
            pdf.Write("Note: " + disclaimer, 8);
        pdf.Gap(6);
        pdf.Write(doc.Footer, 8);

        // Nothing is written to disk until the whole layout is built, so an exception during
        // layout leaves no file at the path.
        File.WriteAllBytes(path, pdf.Build());
        return path;
    }

    /// <summary>Top-down text flow: wraps lines to the page width and starts a new page at the bottom margin.</summary>
    private sealed class PdfWriter
    {
        /// <summary>
        /// Applies on all four sides. A4 is roughly 595 by 842 points, so the text width is about
        /// 495 points minus the indent.
        /// </summary>
        private const double Margin = 50;
        private readonly PdfDocumentBuilder _builder = new();
        private readonly PdfDocumentBuilder.AddedFont _regular;
        private readonly PdfDocumentBuilder.AddedFont _bold;
        /// <summary>
        /// Pages are only appended, never revisited, so each line goes onto whichever page is
        /// current when it is written.
        /// </summary>
        private PdfPageBuilder _page;
        /// <summary>
        /// The baseline of the last line written, counting down from the top. For example, a fresh
        /// page starts at about 842 - 50 = 792.
        /// </summary>
        private double _y;

        public PdfWriter(string title)
        {
            _builder.DocumentInformation.Title = Printable(title);
            _regular = _builder.AddStandard14Font(Standard14Font.Helvetica);
            _bold = _builder.AddStandard14Font(Standard14Font.HelveticaBold);
            // Opening the first page here means Write and Measure always have a page to work with.
            _page = NewPage();
        }

        public void Write(string text, double size, bool bold = false, double indent = 0)
        {
            var font = bold ? _bold : _regular;
            // Worked out per call from the current page, e.g. indent 10 gives about 595 - 100 - 10
            // = 485 points.
            var width = _page.PageSize.Width - 2 * Margin - indent;
            foreach (var line in Wrap(Printable(text), size, font, width))
            {
                // The break test uses the font size, but the step below is 1.3 × size. For
                // example, with _y = 62 and size 10 there is no break (52 ≥ 50), and the baseline
                // moves to 49.
                if (_y - size < Margin) _page = NewPage();
                _y -= size * 1.3;
                _page.AddText(line, size, new PdfPoint(Margin + indent, _y), font);
            }
        }

        /// <summary>
        /// Only moves the cursor and never starts a page itself; the next Write does the margin
        /// check.
        /// </summary>
        public void Gap(double points) => _y -= points;

        public byte[] Build() => _builder.Build();

        private PdfPageBuilder NewPage()
        {
            var page = _builder.AddPage(PageSize.A4);
            // Resets the cursor to the top margin of the new page.
            _y = page.PageSize.Height - Margin;
            return page;
        }

        /// <summary>Greedy word wrap; a single word wider than the line is cut by characters.</summary>
        private IEnumerable<string> Wrap(string text, double size, PdfDocumentBuilder.AddedFont font, double width)
        {
            var line = "";
            foreach (var word in text.Split(' '))
            {
                // Tries to add the next word to the current line and keeps the longer line while
                // it still fits.
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (Measure(candidate, size, font) <= width)
                {
                    line = candidate;
                    continue;
                }
                // The word did not fit, so the line built so far is emitted and the word starts a
                // new line.
                if (line.Length > 0) yield return line;
                line = word;
                // A word too wide on its own is cut into pieces. cut never drops below 1, so each
                // piece keeps at least one character and the loop always ends.
                while (line.Length > 1 && Measure(line, size, font) > width)
                {
                    var cut = line.Length - 1;
                    while (cut > 1 && Measure(line[..cut], size, font) > width) cut--;
                    yield return line[..cut];
                    line = line[cut..];
                }
            }
            // Always yields the last line, so empty text gives one empty line that still uses up a
            // line height.
            yield return line;
        }

        private double Measure(string text, double size, PdfDocumentBuilder.AddedFont font) =>
            text.Length == 0 ? 0 : _page.MeasureText(text, size, new PdfPoint(0, 0), font)[^1].EndBaseLine.X;
    }

    /// <summary>
    /// The standard fonts draw only a Latin subset: accents are dropped, a few symbols the reports
    /// use are spelled out, line breaks become spaces, and anything else becomes '?'.
    /// </summary>
    private static string Printable(string? text)
    {
        var sb = new StringBuilder();
        // FormD splits accented letters into a base letter plus combining marks, so the next line
        // can drop the marks. For example, "é" becomes "e", while "ß" does not decompose and
        // becomes "?".
        foreach (var c in (text ?? "").Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(c switch
            {
                >= ' ' and <= '~' or '—' or '–' or '·' or '•' or '‘' or '’' or '“' or '”' or '…' => c.ToString(),
                '≈' => "~",
                '≥' => ">=",
                '≤' => "<=",
                '≠' => "!=",
                '→' => "->",
                '↓' => "v",
                '↑' => "^",
                '×' => "x",
                '\r' or '\n' or '\t' => " ",
                _ => "?",
            });
        }
        return sb.ToString();
    }
}
