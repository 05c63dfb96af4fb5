// Stands in for the face recognition service (FACE_RECOGNITION_BASE_URL = http://127.0.0.1:8086/face) that the API's
// FaceRecognitionHelper calls for the attendance capture: POST {base}/recognize, a multipart form with the picture under
// "groupPhoto", sent with an x-api-key header (FACE_RECOGNITION_API_KEY). The enrolled faces are the users' pictures
// the API saves through its own upload routes (user_photos, read from MariaDB, with the user's organisations from
// user_organisation); each picture's file is read from the media server's store or from the API's site folder over
// HTTP. No face model runs here: two pictures count as the same face when their grey-scale 16x16 thumbnails, each
// brought to zero mean and unit spread, correlate at 0.9 or more. The best match answers {UserId, OrganisationIds};
// none answers UserId 0 and no organisations. No key: 401; no readable picture: 400.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using MySql.Data.MySqlClient;

namespace ServiceStandIn
{
    static class FaceRecognition
    {
        const int Side = 16;
        const double SameFace = 0.9;

        public static int Recognize(string contentType, string apiKey, byte[] body, string connectionString, string records, out object json)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                json = new { detail = "missing x-api-key" };
                return 401;
            }
            var photo = Multipart.Read(contentType, body).FirstOrDefault(p => p.Name == "groupPhoto");
            double[] probe = photo == null ? null : Signature(photo.Data);
            if (probe == null)
            {
                json = new { detail = "groupPhoto is not a readable picture" };
                return 400;
            }

            int bestUser = 0;
            double best = SameFace;
            foreach (var enrolled in EnrolledPhotos(connectionString))
            {
                double[] face = Signature(ReadPhoto(enrolled.Value, records));
                if (face == null) continue;
                double score = Correlation(probe, face);
                if (score >= best)
                {
                    best = score;
                    bestUser = enrolled.Key;
                }
            }
            json = new { UserId = bestUser, OrganisationIds = bestUser == 0 ? new List<int>() : Organisations(connectionString, bestUser), Score = bestUser == 0 ? 0 : best };
            return 200;
        }

        // (user id, media url) of every active user picture.
        static List<KeyValuePair<int, string>> EnrolledPhotos(string connectionString)
        {
            var photos = new List<KeyValuePair<int, string>>();
            using (var db = new MySqlConnection(connectionString))
            {
                db.Open();
                var cmd = new MySqlCommand("SELECT user_id, media_url FROM user_photos WHERE status = 1 AND user_id IS NOT NULL AND media_url IS NOT NULL ORDER BY id", db);
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        photos.Add(new KeyValuePair<int, string>(reader.GetInt32(0), reader.GetString(1)));
            }
            return photos;
        }

        static List<int> Organisations(string connectionString, int userId)
        {
            var ids = new List<int>();
            using (var db = new MySqlConnection(connectionString))
            {
                db.Open();
                var cmd = new MySqlCommand("SELECT DISTINCT organisation_id FROM user_organisation WHERE user_id = @user AND organisation_id IS NOT NULL AND COALESCE(is_active, 1) = 1", db);
                cmd.Parameters.AddWithValue("@user", userId);
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        ids.Add(reader.GetInt32(0));
            }
            return ids;
        }

        // A picture's media url is a path under the site (or the media server's address followed by it).
        static byte[] ReadPhoto(string mediaUrl, string records)
        {
            string relative = mediaUrl.Replace("\\", "/");
            int media = relative.IndexOf("/media/", StringComparison.OrdinalIgnoreCase);
            if (relative.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                relative = media >= 0 ? relative.Substring(media + "/media/".Length) : new Uri(relative).AbsolutePath;
            relative = relative.TrimStart('/');
            string stored = Path.Combine(records, "media", relative);
            if (File.Exists(stored)) return File.ReadAllBytes(stored);
            try
            {
                using (var client = new WebClient())
                    return client.DownloadData((Environment.GetEnvironmentVariable("IR_API_URL") ?? "http://127.0.0.1:8085/").TrimEnd('/') + "/" + relative);
            }
            catch (WebException)
            {
                return null;
            }
        }

        // The picture as a normalised grey-scale thumbnail; null when it is no picture.
        static double[] Signature(byte[] data)
        {
            if (data == null || data.Length == 0) return null;
            try
            {
                using (var source = new Bitmap(new MemoryStream(data)))
                using (var small = new Bitmap(Side, Side))
                {
                    using (var g = Graphics.FromImage(small))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                        g.DrawImage(source, 0, 0, Side, Side);
                    }
                    var grey = new double[Side * Side];
                    for (int y = 0; y < Side; y++)
                        for (int x = 0; x < Side; x++)
                        {
                            Color c = small.GetPixel(x, y);
                            grey[y * Side + x] = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;
                        }
                    double mean = grey.Average();
                    double spread = Math.Sqrt(grey.Sum(v => (v - mean) * (v - mean)) / grey.Length);
                    return grey.Select(v => spread < 1e-6 ? 0 : (v - mean) / spread).ToArray();
                }
            }
            catch (Exception) // not a picture libgdiplus can read
            {
                return null;
            }
        }

        static double Correlation(double[] a, double[] b)
        {
            double sum = 0;
            for (int i = 0; i < a.Length; i++) sum += a[i] * b[i];
            return sum / a.Length;
        }
    }
}
