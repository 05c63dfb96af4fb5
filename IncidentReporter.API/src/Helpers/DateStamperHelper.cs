using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using ImageMagick;
using NLog;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Stamps capture times onto uploaded photos in place; the original file is overwritten, so a
    /// failed stamp leaves the file as it was only if the write itself never happened.
    /// </summary>
    public class DateStamperHelper
    {
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        /// <summary>
        /// Stamps the capture date/time onto an image using Magick.NET.
        /// </summary>
        public static bool AddTimestampToImage(string inputFilePath)
        {
            try
            {
                using (var image = new MagickImage(inputFilePath))
                {
                    // --- 1. Resolve timestamp ---
                    string timestamp = GetExifDate(image);

                    if (string.IsNullOrWhiteSpace(timestamp))
                    {
                        try
                        {
                            // With no EXIF date, the file's last write time stands in for capture
                            // time; that time is UTC, so it is converted to India time before
                            // formatting.
                            timestamp = ConvertToIST(File.GetLastWriteTimeUtc(inputFilePath))
                                .ToString("dd-MMM-yyyy hh:mm:ss tt");
                        }
                        catch
                        {
                            // If the file time can't be read, the stamp falls back to the current
                            // time in India, so every image still gets a label.
                            timestamp = ConvertToIST(DateTime.UtcNow)
                                .ToString("dd-MMM-yyyy hh:mm:ss tt");
                        }
                    }

                    // --- 2. Font size relative to image ---
                    int shortSide = (int)Math.Min(image.Width, image.Height);
                    // Font size is 4% of the shorter side with a floor of 12 points; a 1200x800
                    // photo gets 32 points, a 200x150 thumbnail gets 12.
                    double fontSize = Math.Max(12, shortSide * 0.04);

                    image.Settings.FontPointsize = fontSize;
                    image.Settings.FillColor = ImageMagick.MagickColors.White;
                    // The last byte is alpha, giving a half-transparent black band so white text
                    // stays readable on bright photos.
                    image.Settings.TextUnderColor = new MagickColor("#00000080");
                    image.Annotate(timestamp, Gravity.Southeast);

                    // --- 3. Save ---
                    image.Write(inputFilePath);

                    // Returns false instead of throwing on any failure, so callers must check the
                    // result to know whether the file was stamped.
                    return true;
                }
            }
            catch (Exception ex)
            {
                _exceptionLogger.Error($"[DateStamper] Exception occurred while " +
                                       $"processing file {inputFilePath}: {ex}");
                return false;
            }
        }

        // ---------------------------------------------------------------
        // EXIF HELPERS
        // ---------------------------------------------------------------

        /// <summary>
        /// Reads the original capture date/time from EXIF metadata.
        /// Tries DateTimeOriginal → DateTimeDigitized → DateTime.
        /// Returns null if none of the tags yields a date.
        /// </summary>
        private static string GetExifDate(MagickImage image)
        {
            try
            {
                IExifProfile profile = image.GetExifProfile();

                if (profile == null)
                    return null;

                // Try tags in priority order
                var tagsToTry = new[]
                {
                ExifTag.DateTimeOriginal,
                ExifTag.DateTimeDigitized,
                ExifTag.DateTime
            };

                foreach (var tag in tagsToTry)
                {
                    var value = profile.GetValue(tag);

                    // A present but blank tag is skipped so the next tag in priority order gets a
                    // chance.
                    if (value == null || string.IsNullOrWhiteSpace(value.ToString()))
                        continue;

                    // Value is already a formatted string: "2026:03:11 10:15:23"
                    string normalized = NormalizeDateString(value.ToString());

                    if (normalized != null)
                        return normalized;
                }
            }
            catch (Exception ex)
            {
                _exceptionLogger.Error($"[DateStamper] GetExifDate failed: {ex}");
            }

            return null;
        }

        /// <summary>
        /// Normalises an EXIF date string to our display format.
        /// EXIF uses "yyyy:MM:dd HH:mm:ss" which .NET won't parse directly.
        /// </summary>
        private static string NormalizeDateString(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            raw = raw.Trim();

            // EXIF standard: "2026:03:11 10:15:23"
            if (DateTime.TryParseExact(
                    raw,
                    "yyyy:MM:dd HH:mm:ss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime exifTime))
            {
                // EXIF times carry no zone and are taken as already being camera-local, so they
                // are formatted without any conversion to India time.
                return exifTime.ToString(
                    "dd-MMM-yyyy hh:mm:ss tt");
            }

            // Generic fallback for cameras that write standard .NET format
            if (DateTime.TryParse(
                    raw,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out DateTime genericTime))
            {
                // The fallback parse keeps any zone the string carries, so an offset or UTC value
                // is shifted to India time; a value with no zone is treated as local server time
                // by the conversion.
                return ConvertToIST(genericTime)
                    .ToString("dd-MMM-yyyy hh:mm:ss tt");
            }

            // Null lets the caller try the next tag or the file time.
            return null;
        }

        // ---------------------------------------------------------------
        // INDIA STANDARD TIME HELPER
        // ---------------------------------------------------------------

        /// <summary>
        /// Returns the TimeZoneInfo for India Standard Time.
        /// Falls back to the IANA ID when the Windows ID is not found.
        /// </summary>
        private static TimeZoneInfo GetISTTimeZone()
        {
            try
            {
                // Windows
                return TimeZoneInfo.FindSystemTimeZoneById("India Standard Time");
            }
            catch (TimeZoneNotFoundException)
            {
                // IANA
                return TimeZoneInfo.FindSystemTimeZoneById("Asia/Kolkata");
            }
        }

        /// <summary>
        /// Converts a DateTime (Local or Utc kind) to India Standard Time.
        /// </summary>
        private static DateTime ConvertToIST(DateTime dt)
        {
            // The zone is looked up on every call; the Windows ID is tried first and the IANA ID
            // is used if that throws TimeZoneNotFoundException.
            TimeZoneInfo ist = GetISTTimeZone();
            return TimeZoneInfo.ConvertTime(dt, ist);
        }
    }
}
