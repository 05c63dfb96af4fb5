/*
 * Issues HS256-signed JWTs carrying a user id, an organisation-roles string, a jti and an
 * issued-at time. GenerateToken expires after a number of days and adds IsPortalUser and
 * IsAppClient flags. GenerateImpersonationToken expires after a number of minutes and has no
 * IsAppClient claim. GeneratePermanentToken has no exp claim and no IsPortalUser flag, and all
 * timestamps come from ConvertToUnixTimeSeconds.
 */
using System;
using JWT;
using JWT.Serializers;
using JWT.Builder;
using JWT.Algorithms;

namespace IncidentReporter.API.Helpers
{
    public class JWTHelper
    {
        public static string GenerateToken(int userId, int validDays, string secret, string orgRoles, string jti, bool isPortalUser = false, bool isAppClient = false)
        {
            // Prepare the token claims
            DateTime currentTime = DateTime.UtcNow;
            // exp and iat come from the same UtcNow reading, so they differ by exactly validDays
            // days; for example, 7 days is 604800 seconds.
            var token = new JwtBuilder()
                .WithAlgorithm(new JWT.Algorithms.HMACSHA256Algorithm())
                .WithSecret(secret)
                .AddClaim("exp", ConvertToUnixTimeSeconds(currentTime.AddDays(validDays)))
                .AddClaim("iat", ConvertToUnixTimeSeconds(currentTime)) // add issued at claim
                .AddClaim("jti", jti)
                .AddClaim("userId", userId) // add other claims
                .AddClaim("OrgRoles", orgRoles)
                .AddClaim("IsPortalUser", isPortalUser)
                .AddClaim("IsAppClient", isAppClient)
                .Encode();

            return token;
        }

        public static string GenerateImpersonationToken(int userId, int validMinutes, string secret, string orgRoles, string jti, bool isPortalUser = false)
        {
            // Prepare the token claims
            DateTime currentTime = DateTime.UtcNow;
            // Lifetime here is counted in minutes, so 30 minutes puts exp 1800 seconds after iat.
            var token = new JwtBuilder()
                .WithAlgorithm(new JWT.Algorithms.HMACSHA256Algorithm())
                .WithSecret(secret)
                .AddClaim("exp", ConvertToUnixTimeSeconds(currentTime.AddMinutes(validMinutes)))
                .AddClaim("iat", ConvertToUnixTimeSeconds(currentTime)) // add issued at claim
                .AddClaim("jti", jti)
                .AddClaim("userId", userId) // add other claims
                .AddClaim("OrgRoles", orgRoles)
                .AddClaim("IsPortalUser", isPortalUser)
                .Encode();

            return token;
        }

        // Method to convert datetime to Unix time seconds
        public static long ConvertToUnixTimeSeconds(DateTime time)
        {
            // A non-UTC time is converted to UTC first, with Unspecified kind treated as local.
            // Convert.ToInt64 rounds fractional seconds to the nearest whole number, so the Unix
            // epoch plus one day gives 86400.
            DateTime unixRef = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return Convert.ToInt64((time.ToUniversalTime() - unixRef).TotalSeconds);
        }

        public static string GeneratePermanentToken(int userId, string secret, string orgRoles, string jti, bool isAppClient = false)
        {
            // Prepare the token claims
            DateTime currentTime = DateTime.UtcNow;
            // No exp claim is added, so this token carries no expiry time of its own.
            var token = new JwtBuilder()
                .WithAlgorithm(new JWT.Algorithms.HMACSHA256Algorithm())
                .WithSecret(secret)
                .AddClaim("iat", ConvertToUnixTimeSeconds(currentTime)) // add issued at claim
                .AddClaim("jti", jti)
                .AddClaim("userId", userId) // add other claims
                .AddClaim("OrgRoles", orgRoles)
                .AddClaim("IsAppClient", isAppClient)
                .Encode();

            return token;
        }
    }
}
