/*
 * Covers attendance in two scenarios: manual check-in and check-out sent as multipart forms, and
 * check-in by face recognition against a picture uploaded as the user's enrolled face. SendForm
 * posts JSON fields with an optional small file, and PhotoForm pairs optional fields with a PNG
 * that Picture generates from a seed. Picture writes the PNG chunks and zlib checksums by hand
 * through Chunk and BigEndian. The same seed always gives the same block pattern, so a noisy copy
 * can act as a later photo of the enrolled face.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class AttendanceTests
    {
        // A signed-in user with rights on Attendance checks in at a site (a form: its fields as JSON in "data", the photo
        // as its file) and out again; the session is listed, read, shown as the user's status and exported to a
        // spreadsheet; a second check-out, a check-in without a site and an unknown record get their error answers.
        [Fact]
        public async Task UserChecksInAndOutAndTheSessionIsListedAndExported()
        {
            var s = OrgSetupSession.Create("Attendance");
            string org = "Organisations/" + s.OrgId;

            // AttendanceStatus 1 is sent for the check-in and 2 for the check-out below, and only
            // the check-in carries a photo.
            var checkIn = await SendForm(org + "/Attendance", new { AttendanceStatus = 1, SiteId = s.SiteA, Latitude = 12.97m, Longitude = 77.59m, CheckInComment = "gate 2" }, "me.jpg", s.Token);
            Assert.True((string)checkIn.Body?["Status"] == "Success", "POST Attendance (in): " + TestEnv.Show(checkIn));
            int id = (int)checkIn.Body["Data"]["AttendanceId"];

            var status = await TestEnv.CallApi(HttpMethod.Get, "Users/" + s.UserId + "/Attendance/Status", null, s.Token);
            Assert.Equal("CheckIn", (string)status.Body["Data"]["AttendanceStatus"]);

            var checkOut = await SendForm(org + "/Attendance", new { AttendanceStatus = 2, SiteId = s.SiteA, Latitude = 12.98m, Longitude = 77.6m, CheckOutComment = "done" }, null, s.Token);
            Assert.True((string)checkOut.Body?["Status"] == "Success", "POST Attendance (out): " + TestEnv.Show(checkOut));

            var read = await TestEnv.CallApi(HttpMethod.Get, org + "/Attendance/" + id, null, s.Token);
            Assert.Equal("Completed", (string)read.Body["Data"]["SessionStatus"]);
            Assert.Equal("done", (string)read.Body["Data"]["CheckOutComment"]);
            Assert.EndsWith(".jpg", (string)read.Body["Data"]["CheckInPhoto"]);

            var list = await TestEnv.CallApi(HttpMethod.Post, org + "/GetAttendance", new { SearchTerm = "Set Up", PageNumber = 1, PageLimit = 10 }, s.Token);
            Assert.Equal(id, (int)list.Body["Data"]["AttendanceList"].Single()["AttendanceId"]);

            // The organisation id goes both in the query string and in the body as Orgid; Column
            // picks the sheet's columns by their display names.
            var export = await TestEnv.CallApi(HttpMethod.Post, "ExportAttendance?orgId=" + s.OrgId, new { Orgid = s.OrgId, Column = new[] { "User Name", "Site", "Status" } }, s.Token);
            string file = (string)export.Body?["Data"]?["ExportResponse"]?["FilePath"];
            Assert.True(file != null, "POST ExportAttendance: " + TestEnv.Show(export));
            // The returned path is relative and is resolved under out/site in the test root.
            byte[] sheet = File.ReadAllBytes(Path.Combine(TestEnv.Root, "out", "site", file));
            // Only the first four bytes are compared with a fixed signature, not the sheet's
            // contents.
            Assert.Equal(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }, sheet.Take(4).ToArray());

            // A second check-out after the session has been completed answers Fail.
            var again = await SendForm(org + "/Attendance", new { AttendanceStatus = 2, SiteId = s.SiteA }, null, s.Token);
            Assert.Equal("Fail", (string)again.Body["Status"]);
            Assert.Equal(400, (await SendForm(org + "/Attendance", new { AttendanceStatus = 1 }, null, s.Token)).Status);
            // Adding 100000 to the new id gives one that is not expected to exist, and it must
            // answer 404.
            Assert.Equal(404, (await TestEnv.CallApi(HttpMethod.Get, org + "/Attendance/" + (id + 100000), null, s.Token)).Status);
        }

        // The user's picture, saved through the API's own upload, is the enrolled face: a later photo of it (a little
        // noise on top) checks the user in through the face recognition route, and a photo of another face is refused.
        [Fact]
        public async Task EnrolledFaceMarksAttendanceAndUnknownFaceIsRefused()
        {
            var s = OrgSetupSession.Create("Attendance");
            // The seed is random; seed + 1 below gives an unrelated block pattern, which stands
            // for another person's face.
            int face = Guid.NewGuid().GetHashCode();
            var enrolled = await TestEnv.CallApi(HttpMethod.Post, "User/" + s.UserId + "/UserPictures", PhotoForm(null, Picture(face, 0)), s.Token);
            Assert.True((string)enrolled.Body?["Status"] == "Success", "POST UserPictures: " + TestEnv.Show(enrolled));

            var unknown = await TestEnv.CallApi(HttpMethod.Post, "Attendance/FaceRecognition", PhotoForm(new { SiteId = s.SiteA }, Picture(face + 1, 0)), s.Token);
            Assert.True(unknown.Status == 404 && (string)unknown.Body?["Message"] == "Face not recognised", "unknown face: " + TestEnv.Show(unknown));

            // Noise of 20 moves each pixel by up to 20 shades but keeps the blocks, so this photo
            // must match the enrolled one.
            var marked = await TestEnv.CallApi(HttpMethod.Post, "Attendance/FaceRecognition", PhotoForm(new { SiteId = s.SiteA }, Picture(face, 20)), s.Token);
            Assert.True((string)marked.Body?["Status"] == "Success", "POST Attendance/FaceRecognition: " + TestEnv.Show(marked));
            var status = await TestEnv.CallApi(HttpMethod.Get, "Users/" + s.UserId + "/Attendance/Status", null, s.Token);
            Assert.Equal("CheckIn", (string)status.Body["Data"]["AttendanceStatus"]);
            Assert.Equal(s.SiteA, (int)status.Body["Data"]["SiteId"]);
        }

        /// <summary>
        /// Returns a factory that builds a new form on each call; data is left out when null, since
        /// the enrolment upload sends only the file.
        /// </summary>
        static Func<HttpContent> PhotoForm(object data, byte[] png)
        {
            return () =>
            {
                var content = new MultipartFormDataContent();
                if (data != null)
                    content.Add(new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(data)), "data");
                var file = new ByteArrayContent(png);
                file.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                content.Add(file, "file", "face.png");
                return content;
            };
        }

        // A 64x64 grey PNG of 8x8 blocks whose shades come from the seed, with up to +-noise added to each pixel.
        static byte[] Picture(int seed, int noise)
        {
            var shades = new byte[64];
            // The seeded Random makes the 64 block shades repeatable for one seed, while jitter is
            // unseeded, so the noise differs on every call.
            new Random(seed).NextBytes(shades);
            var jitter = new Random();
            var raw = new MemoryStream();
            for (int y = 0; y < 64; y++)
            {
                // Each PNG scanline starts with a filter-type byte, and 0 leaves the row
                // unfiltered, giving 64 × 193 = 12352 raw bytes.
                raw.WriteByte(0);
                for (int x = 0; x < 64; x++)
                {
                    // y / 8 * 8 + x / 8 picks the block, e.g. y = 10 and x = 20 give 1 * 8 + 2 =
                    // 10. Next(-noise, noise + 1) spans -noise to +noise, and the sum is clamped
                    // to 0..255, so noise 0 adds nothing.
                    byte v = (byte)Math.Max(0, Math.Min(255, shades[y / 8 * 8 + x / 8] + jitter.Next(-noise, noise + 1)));
                    raw.Write(new[] { v, v, v }, 0, 3);
                }
            }
            var zlib = new MemoryStream();
            // DeflateStream writes bare deflate data, so the zlib header is written first and the
            // stream is left open to append the checksum.
            zlib.Write(new byte[] { 0x78, 0x01 }, 0, 2);
            using (var deflate = new System.IO.Compression.DeflateStream(zlib, System.IO.Compression.CompressionMode.Compress, true))
                deflate.Write(raw.ToArray(), 0, (int)raw.Length);
            uint a = 1, b = 0;
            // This is the Adler-32 checksum of the uncompressed bytes, which zlib requires
            // big-endian after the deflate data.
            foreach (byte c in raw.ToArray()) { a = (a + c) % 65521; b = (b + a) % 65521; }
            zlib.Write(BigEndian(b << 16 | a), 0, 4);
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            // The IHDR chunk gives a width and height of 64 and declares 8-bit samples in the
            // layout that matches the three bytes written per pixel.
            Chunk(png, "IHDR", BigEndian(64).Concat(BigEndian(64)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
            Chunk(png, "IDAT", zlib.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Chunk(Stream png, string type, byte[] data)
        {
            byte[] typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint crc = 0xFFFFFFFF;
            foreach (byte c in typed)
            {
                crc ^= c;
                // This is a bitwise CRC-32 over the type and the data, but not over the length,
                // and it is inverted when written, as PNG expects.
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            png.Write(BigEndian((uint)data.Length), 0, 4);
            png.Write(typed, 0, typed.Length);
            png.Write(BigEndian(~crc), 0, 4);
        }

        static byte[] BigEndian(uint value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        static Task<(int Status, JToken Body)> SendForm(string path, object data, string fileName, string token)
        {
            Func<HttpContent> form = () =>
            {
                var content = new MultipartFormDataContent();
                content.Add(new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(data)), "data");
                if (fileName != null)
                {
                    // The file part is only a few text bytes labelled image/jpeg; the test checks
                    // just that the saved photo name ends in .jpg.
                    var file = new ByteArrayContent(Encoding.UTF8.GetBytes("photo"));
                    file.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                    content.Add(file, "file", fileName);
                }
                return content;
            };
            return TestEnv.CallApi(HttpMethod.Post, path, form, token);
        }
    }
}
