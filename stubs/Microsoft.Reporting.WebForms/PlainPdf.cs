// Part of the Microsoft.Reporting.WebForms stand-in: writes lines of text as a plain PDF
// (Helvetica, A4 pages, one text object per page).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.Reporting.WebForms
{
    internal static class PlainPdf
    {
        private const int LinesPerPage = 60;
        private const int MaxLineLength = 95;

        internal static byte[] Write(IList<string> lines)
        {
            var wrapped = new List<string>();
            foreach (var line in lines)
            {
                string rest = (line ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
                do
                {
                    wrapped.Add(rest.Length > MaxLineLength ? rest.Substring(0, MaxLineLength) : rest);
                    rest = rest.Length > MaxLineLength ? rest.Substring(MaxLineLength) : string.Empty;
                } while (rest.Length > 0);
            }

            var pages = new List<List<string>>();
            for (int i = 0; i < wrapped.Count || pages.Count == 0; i += LinesPerPage)
            {
                pages.Add(wrapped.GetRange(i, Math.Min(LinesPerPage, Math.Max(0, wrapped.Count - i))));
            }

            // Objects: 1 catalog, 2 pages, 3 font, then a page and its content stream per page.
            var objects = new List<string>();
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            var kids = new StringBuilder();
            for (int p = 0; p < pages.Count; p++)
            {
                kids.AppendFormat("{0} 0 R ", 4 + p * 2);
            }
            objects.Add(string.Format("<< /Type /Pages /Kids [{0}] /Count {1} >>", kids.ToString().Trim(), pages.Count));
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            for (int p = 0; p < pages.Count; p++)
            {
                var content = new StringBuilder("BT /F1 10 Tf 12 TL 40 800 Td\n");
                foreach (var line in pages[p])
                {
                    content.Append("(").Append(Escape(line)).Append(") Tj T*\n");
                }
                content.Append("ET");
                objects.Add(string.Format("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {0} 0 R >>", 5 + p * 2));
                objects.Add(string.Format("<< /Length {0} >>\nstream\n{1}\nendstream", Latin1(content.ToString()).Length, content));
            }

            var output = new MemoryStream();
            var offsets = new List<long>();
            WriteText(output, "%PDF-1.4\n");
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(output.Position);
                WriteText(output, string.Format("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]));
            }
            long xref = output.Position;
            var table = new StringBuilder();
            table.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n", objects.Count + 1);
            foreach (var offset in offsets)
            {
                table.AppendFormat("{0:D10} 00000 n \n", offset);
            }
            table.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", objects.Count + 1, xref);
            WriteText(output, table.ToString());
            return output.ToArray();
        }

        private static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }

        private static byte[] Latin1(string text)
        {
            return Encoding.GetEncoding(1252).GetBytes(text);
        }

        private static void WriteText(Stream stream, string text)
        {
            byte[] bytes = Latin1(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
