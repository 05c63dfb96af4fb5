/*
 * Looks up the module ids tied to an event name through UsersRepo and keeps them per name for the
 * life of the process, so only the first call for a name queries the database.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;

namespace IncidentReporter.NotificationSender.Helpers
{
    public static class NotificationModuleMapper
    {
        private static readonly ConcurrentDictionary<string, List<int>> _eventModuleCache = new();

        public static List<int> GetModuleIdsForEvent(string eventName, MySqlConnection conn)
        {
            if (string.IsNullOrWhiteSpace(eventName))
                return new List<int>();

            List<int> cachedValue = new List<int>();
            if (_eventModuleCache.TryGetValue(eventName, out cachedValue))
                return cachedValue;

            var result = new UsersRepo(conn).GetMimetoModuleIdsByEventName(eventName);

            // If another thread stored this name first, TryAdd keeps that entry and this caller
            // still returns its own query result.
            _eventModuleCache.TryAdd(eventName, result);

            return result;
        }
    }

}
