/*
 * For each user with attendance records and each organisation that user belongs to, computes the
 * distance and route polyline between the user's attendance locations and stores one stats row.
 * Distinct user IDs come from the attendance repository, organisations from the organisation
 * repository, and the route from the Google Maps Directions JSON endpoint. The private helpers
 * catch their own repository errors and fall back to empty results, so one bad user or insert does
 * not stop the run. A failure in the directions call is caught only by the outer handler.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Handlers;
using Newtonsoft.Json.Linq;
using MySql.Data.MySqlClient;
using NLog;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class UserAttendanceStatsHelper : PelrivoHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        /// <summary>
        /// These static configuration values are read once, when the type is first used, and shared
        /// by every instance.
        /// </summary>
        private static readonly string _connectionString = AppConfig.Get("CONNECTION_STRING");
        private static readonly string _googleMapsApiKey = AppConfig.Get("GOOGLE_MAPS_API_KEY");
        private static readonly string _googleMapsBaseUrl = ConfigurationManager.AppSettings["GOOGLE_MAPS_BASE_URL"];

        private readonly AttendanceRepo _attendanceRepo;
        private readonly OrganisationRepo _organisationRepo;

        public UserAttendanceStatsHelper()
        {
            // Both repositories share this single connection for the lifetime of the helper.
            var connection = new MySqlConnection(_connectionString);
            _attendanceRepo = new AttendanceRepo(connection);
            _organisationRepo = new OrganisationRepo(connection);
        }

        public async Task UserAttendanceStatsExecution()
        {
            try
            {
                LogInfo("## Started User Attendance Stats Execution ##");

                List<int> distinctUserIds = await GetDistinctUserIds();
                LogInfo($"## Found {distinctUserIds.Count} unique users ##");

                foreach (int userId in distinctUserIds)
                {
                    LogInfo($"## Processing attendance records for User ID: {userId} ##");

                    List<int> orgIds = _organisationRepo.GetAssociatedOrganisation(userId);

                    foreach (var orgId in orgIds)
                    {
                        List<string> attendanceLocations = await GetUserAttendanceRecords(userId, orgId);

                        if (attendanceLocations == null || attendanceLocations.Count == 0)
                        {
                            LogInfo($"## No attendance records found for User ID: {userId} in Org ID: {orgId}. Skipping. ##");
                            continue;
                        }

                        double distance = 0.0;
                        string encodedPolyline = null;

                        // A route needs an origin and a destination, so a single location is
                        // stored with zero distance and a null polyline, and the directions
                        // service is not called.
                        if (attendanceLocations.Count >= 2)
                        {
                            (distance, encodedPolyline) = await GetDistanceAndPath(attendanceLocations);
                            LogInfo($"## Calculated distance: {distance} km for User ID: {userId} ##");
                        }
                        else
                        {
                            LogInfo($"## User ID: {userId} has only 1 attendance record. Setting distance = 0 and polyline = null. ##");
                        }

                        await InsertUserAttendanceStats(userId, distance, encodedPolyline, orgId);
                        LogInfo($"## Inserted attendance stats for User ID: {userId} ##");
                    }
                }

                LogInfo("## Completed User Attendance Stats Execution ##");
            }
            catch (Exception ex)
            {
                // An exception from the directions request or its parsing lands here and ends the
                // run, leaving later users and organisations unprocessed.
                _logger.Error("Error in UserAttendanceStatsExecution");
                LogError(ex);
            }
        }

        /// <summary>
        /// The first location is the origin, the last is the destination, and everything in between
        /// becomes pipe-separated waypoints. For locations A, B, C, D the waypoints are "B|C"; for
        /// exactly two locations the Take count is zero, so waypoints is empty.
        /// </summary>
        private Task<(double distanceKm, string polyline)> GetDistanceAndPath(List<string> locations)
        {
            string origin = locations.First();
            string destination = locations.Last();
            string waypoints = string.Join("|", locations.Skip(1).Take(locations.Count - 2));

            string requestUrl =
                $"{_googleMapsBaseUrl}/directions/json?origin={origin}&destination={destination}" +
                $"&waypoints={waypoints}&key={_googleMapsApiKey}";

            using (var client = new WebClient())
            {
                var response = client.DownloadString(requestUrl);
                var jsonResponse = JObject.Parse(response);

                double totalDistanceMeters = 0;
                // Only the first route is read, and its legs are summed: legs of 1500 m and 2300 m
                // give 3800 m, which divides to 3.8 km.
                foreach (var leg in jsonResponse["routes"][0]["legs"])
                {
                    totalDistanceMeters += (double)leg["distance"]["value"];
                }
                double totalDistanceKm = totalDistanceMeters / 1000.0;

                string polyline = jsonResponse["routes"][0]["overview_polyline"]["points"].ToString();

                // The request runs synchronously, and the finished result is wrapped in a
                // completed task.
                return Task.FromResult((totalDistanceKm, polyline));
            }
        }

        private async Task<List<int>> GetDistinctUserIds()
        {
            try
            {
                var ids = await _attendanceRepo.GetDistinctUserIdsAsync();
                var userIds = new List<int>(ids);

                LogInfo($"## Retrieved {userIds.Count} distinct User IDs ##");
                return userIds;
            }
            catch (Exception ex)
            {
                // Returning an empty list on failure makes the main loop process no users and
                // still log completion.
                LogError("Error retrieving distinct user IDs: " + ex.Message);
                return new List<int>();
            }
        }

        private async Task<List<string>> GetUserAttendanceRecords(int userId, int orgId)
        {
            try
            {
                var locations = await _attendanceRepo.GetUserAttendanceRecordsAsync(userId, orgId);
                LogInfo($"## Retrieved {locations.Count} attendance records for User ID: {userId} for Org ID: {orgId} ##");
                return locations;
            }
            catch (Exception ex)
            {
                LogError($"Error retrieving attendance records for User ID {userId}: {ex.Message}");
                // An empty list here makes the caller skip this user and organisation without
                // inserting a row.
                return new List<string>();
            }
        }

        private async Task InsertUserAttendanceStats(int userId, double distance, string polyline, int orgId)
        {
            try
            {
                await _attendanceRepo.InsertUserAttendanceStatsAsync(userId, distance, polyline, orgId);
                LogInfo($"## Inserted attendance stats for User ID: {userId}, Distance: {distance} km ##");
            }
            catch (Exception ex)
            {
                // A failed insert is logged and swallowed, so the loop moves on to the next
                // organisation.
                LogError($"Error inserting attendance stats for User ID {userId}: {ex.Message}");
            }
        }
    }
}
