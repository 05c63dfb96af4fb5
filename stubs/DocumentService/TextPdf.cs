// Part of the DocumentService stand-in: lays out lines of text on A4 pages of a PDF 1.4 file
// (built-in Helvetica, WinAnsi text; characters outside it print as '?').
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DocumentService.Pdf
{
    internal static class TextPdf
    {
        private const int Columns = 100;
        private const int Rows = 64;

        internal static byte[] Render(List<string> lines)
        {
            var rows = new List<string>();
            foreach (string line in lines)
                for (int start = 0; start < line.Length; start += Columns)
                    rows.Add(line.Substring(start, Math.Min(Columns, line.Length - start)));

            int pageCount = Math.Max(1, (rows.Count + Rows - 1) / Rows);
            var bodies = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                null,
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };
            var pageRefs = new List<string>();
            for (int page = 0; page < pageCount; page++)
            {
                var stream = new StringBuilder("BT /F1 9 Tf 12 TL 36 806 Td\n");
                for (int row = page * Rows; row < Math.Min(rows.Count, (page + 1) * Rows); row++)
                    stream.Append('(').Append(rows[row].Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") '\n");
                stream.Append("ET");
                int pageObject = bodies.Count + 1;
                pageRefs.Add(pageObject + " 0 R");
                bodies.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (pageObject + 1) + " 0 R >>");
                bodies.Add("<< /Length " + Ansi.GetByteCount(stream.ToString()) + " >>\nstream\n" + stream + "\nendstream");
            }
            bodies[1] = "<< /Type /Pages /Kids [" + string.Join(" ", pageRefs) + "] /Count " + pageCount + " >>";

            using (var pdf = new MemoryStream())
            {
                var positions = new long[bodies.Count];
                Put(pdf, "%PDF-1.4\n");
                for (int i = 0; i < bodies.Count; i++)
                {
                    positions[i] = pdf.Length;
                    Put(pdf, (i + 1) + " 0 obj\n" + bodies[i] + "\nendobj\n");
                }
                long xrefAt = pdf.Length;
                var xref = new StringBuilder("xref\n0 " + (bodies.Count + 1) + "\n0000000000 65535 f \n");
                foreach (long position in positions) xref.Append(position.ToString("D10")).Append(" 00000 n \n");
                xref.Append("trailer\n<< /Size " + (bodies.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xrefAt + "\n%%EOF\n");
                Put(pdf, xref.ToString());
                return pdf.ToArray();
            }
        }

        private static readonly Encoding Ansi = Encoding.GetEncoding(1252, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback);

        private static void Put(Stream pdf, string text)
        {
            byte[] bytes = Ansi.GetBytes(text);
            pdf.Write(bytes, 0, bytes.Length);
        }
    }
}
