using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Small helpers the BLLs share: the organisation subdomain a request comes from, password
    /// checks, WKT text of map points and areas, the organisation's page flags and additional
    /// settings, and the QR links written into a new record's checks (the one instance member).
    /// </summary>
    public class Utils
    {
        private const string DomainPlaceholder = "{domain}";

        /// <summary>
        /// The subdomain of the portal the request was sent from: the host of its Origin (else its
        /// Referer) matched against the tenant patterns of SUBDOMAIN_HOST_PATTERNS, e.g. with
        /// "portal.example.com={domain}.portal.example.com" a request from acme.portal.example.com gives
        /// "acme". Null when there is no request, no such header or no pattern matches.
        /// </summary>
        public static string GetSubdomainFromRequest()
        {
            var request = HttpContext.Current?.Request;
            if (request == null)
                return null;

            string source = request.Headers["Origin"];
            if (string.IsNullOrWhiteSpace(source))
                source = request.UrlReferrer?.ToString();

            Uri uri;
            if (string.IsNullOrWhiteSpace(source) || !Uri.TryCreate(source, UriKind.Absolute, out uri))
                return null;

            string host = uri.Host;
            foreach (var pattern in SubDomainUrlHelper.ParseHostPatterns(AppConfig.Get("SUBDOMAIN_HOST_PATTERNS")).Values)
            {
                int index = pattern.IndexOf(DomainPlaceholder, StringComparison.OrdinalIgnoreCase);
                string prefix = pattern.Substring(0, index);
                string suffix = pattern.Substring(index + DomainPlaceholder.Length);
                if (host.Length > prefix.Length + suffix.Length
                    && host.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    string label = host.Substring(prefix.Length, host.Length - prefix.Length - suffix.Length);
                    if (label.IndexOf('.') < 0)
                        return label.ToLowerInvariant();
                }
            }

            return null;
        }

        /// <summary>Whether the plain password matches the stored BCrypt hash.</summary>
        public static bool ValidatePassword(string password, string passwordHash)
        {
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(passwordHash))
                return false;
            return PasswordHelper.VerifyPassword(password, passwordHash);
        }

        /// <summary>"POINT(lat lng)", the text MySQL's ST_GeomFromText reads.</summary>
        public static string ConvertPointToText(Point point)
        {
            if (point == null || !point.Lat.HasValue || !point.Lng.HasValue)
                return null;
            return string.Format(CultureInfo.InvariantCulture, "POINT({0} {1})", point.Lat.Value, point.Lng.Value);
        }

        /// <summary>"POLYGON((lat lng, ...))"; the ring is closed on its first point.</summary>
        public static string ConvertPolygonToText(List<Point> polygon)
        {
            if (polygon == null || polygon.Count == 0)
                return null;
            var ring = polygon.Where(p => p.Lat.HasValue && p.Lng.HasValue).ToList();
            if (ring.Count == 0)
                return null;
            if (ring[0].Lat != ring[ring.Count - 1].Lat || ring[0].Lng != ring[ring.Count - 1].Lng)
                ring.Add(ring[0]);
            return "POLYGON((" + string.Join(", ", ring.Select(p => string.Format(CultureInfo.InvariantCulture, "{0} {1}", p.Lat.Value, p.Lng.Value))) + "))";
        }

        /// <summary>The point of ST_AsText's "POINT(lat lng)"; null for other text.</summary>
        public static Point ConvertTextToPoint(string text)
        {
            var points = ParseCoordinates(text, "POINT");
            return points.Count == 1 ? points[0] : null;
        }

        /// <summary>The outer ring of ST_AsText's "POLYGON((lat lng, ...))"; null for other text.</summary>
        public static List<Point> ConvertTextToPolygon(string text)
        {
            var points = ParseCoordinates(text, "POLYGON");
            return points.Count > 0 ? points : null;
        }

        private static List<Point> ParseCoordinates(string text, string kind)
        {
            var points = new List<Point>();
            if (string.IsNullOrWhiteSpace(text) || !text.TrimStart().StartsWith(kind, StringComparison.OrdinalIgnoreCase))
                return points;

            // Only the first ring of a polygon (the outer boundary) is read.
            var body = text.Substring(text.IndexOf('(') + 1).TrimStart('(');
            int end = body.IndexOf(')');
            if (end >= 0)
                body = body.Substring(0, end);

            foreach (var pair in body.Split(','))
            {
                var parts = Regex.Split(pair.Trim(), @"\s+");
                double lat, lng;
                if (parts.Length == 2
                    && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
                    && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lng))
                {
                    points.Add(new Point { Lat = lat, Lng = lng });
                }
            }
            return points;
        }

        /// <summary>
        /// A flag of one module in the organisation's PageFlags (a JSON array with one object per
        /// module, keyed by mimetoModuleId); defaultValue when the module or the flag is absent or
        /// not a boolean.
        /// </summary>
        public static bool GetModuleScopedBooleanFlagFromPageFlags(OrganisationPreferences preferences, int moduleId, string flagName, bool defaultValue = false)
        {
            var value = ModulePageFlags(preferences, moduleId)?[flagName];
            if (value == null || value.Type == JTokenType.Null)
                return defaultValue;
            if (value.Type == JTokenType.Boolean)
                return value.Value<bool>();
            bool parsed;
            return bool.TryParse(value.ToString(), out parsed) ? parsed : defaultValue;
        }

        /// <summary>
        /// A flag of one module in the organisation's PageFlags, as T; defaultValue when the module
        /// or the flag is absent or the value does not convert.
        /// </summary>
        public static T GetModuleScopedValueFromPageFlags<T>(OrganisationPreferences preferences, int moduleId, string flagName, T defaultValue = default(T))
        {
            var value = ModulePageFlags(preferences, moduleId)?[flagName];
            if (value == null || value.Type == JTokenType.Null)
                return defaultValue;
            try
            {
                return value.ToObject<T>();
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>Whether the module's exports carry all columns unless the request names some.</summary>
        public static bool GetExportAllColumnsByDefaultFlag(OrganisationPreferences preferences, int moduleId)
        {
            return GetModuleScopedBooleanFlagFromPageFlags(preferences, moduleId, "ExportAllColumnsByDefault", false);
        }

        /// <summary>
        /// Whether the organisation's preferences (a JSON list of modules) show the named module; false when the
        /// preferences, the module or its flag are absent.
        /// </summary>
        public static bool IsOrgModuleVisible(OrganisationPreferences preferences, string moduleName)
        {
            if (string.IsNullOrWhiteSpace(preferences?.Preferences))
                return false;
            try
            {
                var modules = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Modules>>(preferences.Preferences);
                return modules?.Any(m => string.Equals(m.ModuleName, moduleName, StringComparison.OrdinalIgnoreCase) && m.IsVisible == 1) == true;
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// A flag from the organisation's PageFlags, whatever module it sits under: the value of the
        /// first object holding the key, as T; defaultValue when the preferences, the flags or the
        /// key are absent or the value does not convert.
        /// </summary>
        public static T GetValueFromPageFlags<T>(OrganisationPreferences preferences, string key, T defaultValue = default(T))
        {
            if (string.IsNullOrWhiteSpace(preferences?.PageFlags) || string.IsNullOrEmpty(key))
                return defaultValue;
            try
            {
                var flags = JToken.Parse(preferences.PageFlags) as JArray;
                var value = flags?.OfType<JObject>().Select(flag => flag[key]).FirstOrDefault(v => v != null);
                if (value == null || value.Type == JTokenType.Null)
                    return defaultValue;
                return value.ToObject<T>();
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// A value of the organisation's AdditionalSettings JSON object, as text; null when the settings
        /// are blank, not an object or do not hold the key.
        /// </summary>
        public static string GetValueFromAdditionalSettings(string additionalSettings, string key)
        {
            if (string.IsNullOrWhiteSpace(additionalSettings) || string.IsNullOrEmpty(key))
                return null;
            try
            {
                var value = (JToken.Parse(additionalSettings) as JObject)?[key];
                return value == null || value.Type == JTokenType.Null ? null : value.ToString();
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                return null;
            }
        }

        /// <summary>
        /// Points the QR code checks of a record just created at it: each check whose Type names a QR
        /// code gets baseUrlQrRecords, the record's link on the organisation's portal
        /// (TELMEVO_BASE_LINK_DOMAIN for the subdomain, then recordLink), and baseUrlQrWebview, the same
        /// link on the site the request came from (its scheme and host). The checks are changed in place.
        /// </summary>
        public void UpdateQrCodePath(JToken checks, string moduleName, int recordId, string recordLink, string subDomain, string sourceUrl)
        {
            if (checks == null)
                return;

            string portalBase = System.Configuration.ConfigurationManager.AppSettings["TELMEVO_BASE_LINK_DOMAIN"];
            string recordsUrl = string.IsNullOrWhiteSpace(portalBase) ? recordLink : string.Format(portalBase, subDomain ?? string.Empty).TrimEnd('/') + recordLink;
            Uri source;
            string webviewUrl = Uri.TryCreate(sourceUrl, UriKind.Absolute, out source)
                ? source.GetLeftPart(UriPartial.Authority) + recordLink
                : recordsUrl;

            foreach (var check in checks.SelectTokens("$..Checks[*]").OfType<JObject>())
            {
                string type = check.Value<string>("Type") ?? string.Empty;
                if (type.IndexOf("qr", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                check["baseUrlQrRecords"] = recordsUrl;
                check["baseUrlQrWebview"] = webviewUrl;
            }
        }

        private static JObject ModulePageFlags(OrganisationPreferences preferences, int moduleId)
        {
            if (string.IsNullOrWhiteSpace(preferences?.PageFlags))
                return null;
            var flags = JToken.Parse(preferences.PageFlags) as JArray;
            return flags?.OfType<JObject>().FirstOrDefault(flag => (int?)flag["mimetoModuleId"] == moduleId);
        }

        /// <summary>The date and time in the given .NET format (invariant culture); the round-trip form without one.</summary>
        public static string FormatDateTime(DateTime value, string format)
        {
            return string.IsNullOrWhiteSpace(format)
                ? value.ToString("o", CultureInfo.InvariantCulture)
                : value.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>As FormatDateTime, or null when there is no value.</summary>
        public static string FormatDateTime(DateTime? value, string format)
        {
            return value.HasValue ? FormatDateTime(value.Value, format) : null;
        }
    }
}
