/*
 * Adds GetValueOrDefault to any IDictionary, returning the value type's default instead of
 * throwing when the dictionary is null or lacks the key.
 */
using System.Collections.Generic;

namespace IncidentReporter.NotificationSender.Helpers
{
    public static class DictionaryExtensions
    {
        public static TValue GetValueOrDefault<TKey, TValue>(
            this IDictionary<TKey, TValue> dict,
            TKey key)
        {
            TValue result;
            return dict != null && dict.TryGetValue(key, out result) ? result : default(TValue);
        }
    }
}
