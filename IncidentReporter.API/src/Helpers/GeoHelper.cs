using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Configuration;

namespace IncidentReporter.API.Helpers
{
    public class GeoHelper
    {
        public static Point GetCoordinatesFromAddress(string address, string apiKey)
        {
            string encodedAddress = System.Web.HttpUtility.UrlEncode(address);
            string baseUrl = ConfigurationManager.AppSettings["GOOGLE_MAPS_BASE_URL"];
            string url = $"{baseUrl}/geocode/json?address={encodedAddress}&key={apiKey}";

            using (var client = new HttpClient())
            {
                // Skip geocoding if the address is null or empty
                if (string.IsNullOrWhiteSpace(address))
                {
                    // Returned before any request is sent, so a blank or whitespace-only address
                    // never reaches the geocoding service.
                    return null;
                }

                // Blocks the calling thread until the response arrives; a non-success HTTP status
                // makes GetStringAsync throw before any JSON is read.
                var response = client.GetStringAsync(url).GetAwaiter().GetResult();
                var json = JObject.Parse(response);

                // Any status other than "OK", including a no-results status, ends in the exception
                // below rather than a null return.
                if (json["status"]?.ToString() == "OK")
                {
                    double lat = (double)json["results"][0]["geometry"]["location"]["lat"];
                    double lng = (double)json["results"][0]["geometry"]["location"]["lng"];

                    return new Point { Lat = lat, Lng = lng };
                }
                else
                {
                    throw new Exception($"Geocoding failed: {json["status"]}");
                }
            }
        }

        /// <summary>
        /// Extracts the Location object from a checks JObject.
        /// Returns null if there is no Location field present.
        /// Only "latitude" and "longitude" are expected within Location.
        /// </summary>
        public static JToken ExtractLocationFromChecks(JToken checks)
        {
            try
            {
                var locationToken = checks?["Location"];
                if (locationToken == null || locationToken.Type == JTokenType.Null)
                    return null;

                // Ensure the Location object contains at least one of the expected keys
                if (locationToken["latitude"] == null && locationToken["longitude"] == null)
                    return null;

                // The clone is detached from the checks document, so later edits to either token
                // do not affect the other.
                return locationToken.DeepClone();
            }
            catch
            {
                // Any failure reading the token, such as indexing a non-object value, is reported
                // as no location.
                return null;
            }
        }
    }
}
