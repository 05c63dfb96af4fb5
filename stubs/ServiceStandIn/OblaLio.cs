// Stands in for the OblaLio vision service (OBLALIO_API_BASE_URL = http://127.0.0.1:8086/oblalio, OBLALIO_API_ENDPOINT
// = describe) that OblaLioApiHelper calls: a multipart POST with the prompt in "description" and the images under
// "images", sent with an X-API-Key header. No vision model runs here: each image is described by what can be read
// from its bytes (its name, type, pixel size from the PNG/JPEG/GIF header, and size in bytes), answered in the
// envelope the helper parses ({"status":"success","data":[{"description":...}]}). No key: 401; no image: 400.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ServiceStandIn
{
    static class OblaLio
    {
        public static int Describe(string contentType, string apiKey, byte[] body, out object json)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                json = new { status = "error", message = "missing X-API-Key" };
                return 401;
            }
            var descriptions = new List<object>();
            foreach (var part in Multipart.Read(contentType, body).Where(p => p.Name == "images"))
                descriptions.Add(new { description = "Image " + (descriptions.Count + 1) + " (" + part.FileName + "): " + Kind(part.Data, part.ContentType) + ", " + part.Data.Length + " bytes." });
            if (descriptions.Count == 0)
            {
                json = new { status = "error", message = "no images" };
                return 400;
            }
            json = new { status = "success", data = descriptions };
            return 200;
        }

        // The picture's format and pixel size as its header gives them.
        static string Kind(byte[] d, string type)
        {
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
                return "PNG image " + BigEndian(d, 16) + "x" + BigEndian(d, 20) + " pixels";
            if (d.Length >= 10 && d[0] == 'G' && d[1] == 'I' && d[2] == 'F')
                return "GIF image " + (d[6] | d[7] << 8) + "x" + (d[8] | d[9] << 8) + " pixels";
            if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                for (int i = 2; i + 9 < d.Length;)
                {
                    if (d[i] != 0xFF) { i++; continue; }
                    byte marker = d[i + 1];
                    int length = d[i + 2] << 8 | d[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                        return "JPEG image " + (d[i + 7] << 8 | d[i + 8]) + "x" + (d[i + 5] << 8 | d[i + 6]) + " pixels";
                    i += 2 + length;
                }
                return "JPEG image";
            }
            return "image of type " + (type.Length > 0 ? type : "unknown");
        }

        static long BigEndian(byte[] d, int at)
        {
            return (long)d[at] << 24 | (long)d[at + 1] << 16 | (long)d[at + 2] << 8 | d[at + 3];
        }
    }
}
