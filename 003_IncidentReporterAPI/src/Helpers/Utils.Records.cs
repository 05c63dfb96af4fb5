using System;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// The part of Utils the module BLLs call when they save a record's checks and mail about it:
    /// the record link written into the QR code checks, and one value of the organisation's
    /// additional settings.
    /// </summary>
    public partial class Utils
    {
        /// <summary>
        /// Writes the link of the record (portal origin + recordPath) as the Value of every check
        /// whose Type names a QR code, in the checks' sections (Sections[].Checks[]) or in a plain
        /// list of checks. The portal origin is the referrer's scheme and host; without a referrer
        /// it is the organisation's subdomain.
        /// </summary>
        public void UpdateQrCodePath(JToken checks, string moduleName, int recordId, string recordPath, string subDomain, string returnUrl)
        {
            if (checks == null || string.IsNullOrWhiteSpace(recordPath))
                return;

            string origin = null;
            if (!string.IsNullOrWhiteSpace(returnUrl) && Uri.TryCreate(returnUrl, UriKind.Absolute, out Uri referrer))
                origin = referrer.GetLeftPart(UriPartial.Authority);
            else if (!string.IsNullOrWhiteSpace(subDomain))
                origin = subDomain.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? subDomain.TrimEnd('/') : "https://" + subDomain.TrimEnd('/');

            string link = (origin ?? string.Empty) + recordPath;

            foreach (var check in checks.SelectTokens("$..Checks[*]"))
                SetQrCodeValue(check, link);
            if (checks is JArray)
                foreach (var check in checks.Children())
                    SetQrCodeValue(check, link);
        }

        private static void SetQrCodeValue(JToken check, string link)
        {
            if (!(check is JObject obj))
                return;
            string type = obj["Type"]?.ToString();
            if (!string.IsNullOrEmpty(type) && type.Replace("_", "").Replace("-", "").IndexOf("qrcode", StringComparison.OrdinalIgnoreCase) >= 0)
                obj["Value"] = link;
        }

        /// <summary>
        /// The string value of key in the organisation's additional settings JSON; "TELMEVO Team"
        /// when the settings are empty or the key is missing or not a string.
        /// </summary>
        public static string GetValueFromAdditionalSettings(string additionalSettingsJson, string key)
        {
            if (!string.IsNullOrWhiteSpace(additionalSettingsJson))
            {
                var json = JObject.Parse(additionalSettingsJson);
                var token = json?[key];
                if (token != null && token.Type == JTokenType.String)
                    return token.ToString();
            }
            return "TELMEVO Team";
        }
    }
}
