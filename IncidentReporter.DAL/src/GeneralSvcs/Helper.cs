using Newtonsoft.Json;

namespace IncidentReporter.GeneralSvcs
{
    public static class Helper
    {
        /// <summary>
        /// Reads a JSON text into T. A null or blank text, or one that is not valid JSON for T,
        /// gives default(T) instead of an exception.
        /// </summary>
        public static T JSONDeserializeWithHandling<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return default(T);
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException)
            {
                return default(T);
            }
        }
    }
}
