// Stand-in for DocumentService.Pdf.PdfDocumentGenerator of the maker's DocumentService library.
// The real library hands the filled HTML template to an HTML-to-PDF executable; none is to be had
// here, so the filled template is written as a text PDF: every "{Placeholder}" token is replaced by
// its content, the markup is reduced to its text (one line per block element) and the lines are laid
// out on A4 pages. The executable path is accepted and not used.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DocumentService.Pdf.Models;

namespace DocumentService.Pdf
{
    public static class PdfDocumentGenerator
    {
        public static bool GeneratePdfByTemplate(string executablePath, string templatePath, List<ContentMetaData> contentMetaDatas, string outputFilePath)
        {
            if (!File.Exists(templatePath))
                throw new FileNotFoundException("PDF template not found.", templatePath);

            string html = File.ReadAllText(templatePath, Encoding.UTF8);
            foreach (var item in contentMetaDatas ?? new List<ContentMetaData>())
            {
                if (string.IsNullOrEmpty(item?.Placeholder)) continue;
                html = html.Replace("{" + item.Placeholder + "}", item.Content ?? string.Empty);
            }

            string directory = Path.GetDirectoryName(outputFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllBytes(outputFilePath, TextPdf.Render(HtmlToLines(html)));
            return true;
        }

        private static List<string> HtmlToLines(string html)
        {
            string text = Regex.Replace(html, @"<(script|style|head)[^>]*>.*?</\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<img[^>]*src=['""]([^'""]*)['""][^>]*>", "[image: $1]", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</?(br|p|div|tr|h[1-6]|li|table|section)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</t[dh]>", "  ", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<[^>]+>", string.Empty);
            text = WebUtility.HtmlDecode(text);

            var lines = new List<string>();
            foreach (string raw in text.Split('\n'))
            {
                string line = Regex.Replace(raw, @"\s+", " ").Trim();
                if (line.Length > 0) lines.Add(line);
            }
            return lines;
        }
    }
}
