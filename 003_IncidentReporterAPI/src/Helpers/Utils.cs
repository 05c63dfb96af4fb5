using System;
using System.Collections.Generic;
using System.Linq;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Reads one organisation page flag. PageFlags is a JSON array of objects; the value of the
    /// first object holding the key is converted to the asked type. Missing preferences, blank or
    /// unreadable flags, a missing key or a value that does not convert give the default.
    /// </summary>
    public static class Utils
    {
        public static T GetValueFromPageFlags<T>(OrganisationPreferences preferences, string key, T defaultValue = default(T))
        {
            if (preferences == null || string.IsNullOrWhiteSpace(preferences.PageFlags) || string.IsNullOrEmpty(key))
                return defaultValue;

            try
            {
                var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
                var flag = pageFlags?.FirstOrDefault(p => p != null && p.ContainsKey(key));
                if (flag == null || flag[key] == null)
                    return defaultValue;

                return JToken.FromObject(flag[key]).ToObject<T>();
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}
