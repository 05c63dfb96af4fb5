// The parts of a multipart/form-data body, for the stand-ins that take uploads (OblaLio.cs, DocumentExtractor.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ServiceStandIn
{
    sealed class Multipart
    {
        public string Name, FileName, ContentType;
        public byte[] Data;

        public static List<Multipart> Read(string contentType, byte[] body)
        {
            var parts = new List<Multipart>();
            string boundary = Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)\"?").Groups[1].Value;
            if (boundary.Length == 0) return parts;
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            byte[] blank = Encoding.ASCII.GetBytes("\r\n\r\n");
            int start = IndexOf(body, delimiter, 0);
            while (start >= 0)
            {
                // Multipart/form-data allows spaces or tabs after a boundary before its line
                // break; this stub skips only two bytes there, so such padding is read as the
                // start of the part's headers.
                int from = start + delimiter.Length + 2;
                int next = IndexOf(body, delimiter, from);
                if (next < 0) break;
                int headerEnd = IndexOf(body, blank, from);
                if (headerEnd > 0 && headerEnd < next)
                {
                    string headers = Encoding.UTF8.GetString(body, from, headerEnd - from);
                    parts.Add(new Multipart
                    {
                        Name = Regex.Match(headers, "\\bname=\"?([^\";\r\n]+)\"?").Groups[1].Value,
                        FileName = Regex.Match(headers, "filename=\"?([^\";\r\n]+)\"?").Groups[1].Value,
                        ContentType = Regex.Match(headers, "Content-Type: *([^\r\n]+)", RegexOptions.IgnoreCase).Groups[1].Value.Trim(),
                        Data = body.Skip(headerEnd + 4).Take(Math.Max(0, next - 2 - headerEnd - 4)).ToArray(),
                    });
                }
                start = next;
            }
            return parts;
        }

        static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = Math.Max(from, 0); i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
