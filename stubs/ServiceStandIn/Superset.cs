// Stands in for the Superset server of the embedded dashboards (SUPERSET_URL = http://127.0.0.1:8086/superset) that
// the API's SupersetClient calls. It keeps no users, dashboards or datasets. POST api/v1/security/login with a user name
// and password answers an access token (HS256, signed with a key made when the program starts, valid an hour); POST
// api/v1/security/guest_token/ with that token as Bearer and {user, resources, rls} answers a guest token carrying the
// user, the dashboards and the row level rules (valid five minutes); a missing or bad token: 401, no user or no
// dashboard resource: 400. The dashboard endpoints (api/v1/telmevo/dashboard/{uuid}/...) check the X-GuestToken header
// (401 when missing or bad, 403 when it does not name that dashboard) and then answer 404: no dashboard has charts here.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    static class Superset
    {
        static readonly byte[] Key = Guid.NewGuid().ToByteArray();

        public static int Handle(string method, string path, string authorization, string guestToken, string body, out object json)
        {
            string route = path.Substring("/superset".Length).TrimEnd('/').ToLowerInvariant();
            if (route == "/api/v1/security/login" && method == "POST")
                return Login(body, out json);
            if (route == "/api/v1/security/guest_token" && method == "POST")
                return GuestToken(authorization, body, out json);
            if (route.StartsWith("/api/v1/telmevo/dashboard/"))
            {
                string uuid = route.Split('/')[5];
                var claims = Verify(guestToken);
                if (claims == null || (string)claims["type"] != "guest")
                {
                    json = new { message = "guest token missing or not valid" };
                    return 401;
                }
                if (!(claims["resources"] as JArray ?? new JArray()).Any(r => string.Equals((string)r["id"], uuid, StringComparison.OrdinalIgnoreCase)))
                {
                    json = new { message = "the guest token does not grant dashboard " + uuid };
                    return 403;
                }
                json = new { message = "dashboard " + uuid + " has no charts on this server" };
                return 404;
            }
            json = new { message = "not found" };
            return 404;
        }

        static int Login(string body, out object json)
        {
            var request = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            string user = (string)request["username"], password = (string)request["password"];
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(password))
            {
                json = new { message = "username and password are required" };
                return 401;
            }
            json = new { access_token = Sign(new JObject { ["sub"] = user, ["type"] = "access", ["exp"] = Now() + 3600 }) };
            return 200;
        }

        static int GuestToken(string authorization, string body, out object json)
        {
            var access = Verify(authorization != null && authorization.StartsWith("Bearer ") ? authorization.Substring(7) : null);
            if (access == null || (string)access["type"] != "access")
            {
                json = new { message = "not signed in" };
                return 401;
            }
            var request = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var resources = request["resources"] as JArray ?? new JArray();
            if (string.IsNullOrWhiteSpace((string)request["user"]?["username"]) || !resources.Any(r => (string)r["type"] == "dashboard" && !string.IsNullOrWhiteSpace((string)r["id"])))
            {
                json = new { message = "a user and a dashboard resource are required" };
                return 400;
            }
            long now = Now();
            json = new
            {
                token = Sign(new JObject
                {
                    ["user"] = request["user"],
                    ["resources"] = resources,
                    ["rls_rules"] = request["rls"] ?? new JArray(),
                    ["type"] = "guest",
                    ["iat"] = now,
                    ["exp"] = now + 300
                })
            };
            return 200;
        }

        static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        static string Sign(JObject claims)
        {
            string head = Encode(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            string payload = Encode(Encoding.UTF8.GetBytes(claims.ToString(Formatting.None)));
            using (var hmac = new HMACSHA256(Key))
                return head + "." + payload + "." + Encode(hmac.ComputeHash(Encoding.UTF8.GetBytes(head + "." + payload)));
        }

        /// <summary>The token's claims when its signature is this server's and it has not expired; else null.</summary>
        static JObject Verify(string token)
        {
            var parts = (token ?? string.Empty).Split('.');
            if (parts.Length != 3)
                return null;
            using (var hmac = new HMACSHA256(Key))
                if (Encode(hmac.ComputeHash(Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]))) != parts[2])
                    return null;
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload += new string('=', (4 - payload.Length % 4) % 4);
            var claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            return (long)claims["exp"] > Now() ? claims : null;
        }

        static string Encode(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
