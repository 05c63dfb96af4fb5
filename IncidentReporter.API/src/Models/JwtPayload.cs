using System.Collections.Generic;

namespace IncidentReporter.API.Models
{
    /// <summary>
    /// The claims of the API's tokens (JWTHelper.GenerateToken and the other Generate* methods), as
    /// the access attributes and the logout read them back after the signature is checked.
    /// </summary>
    public class JwtPayload
    {
        public string jti { get; set; }
        public int userId { get; set; }
        public long? exp { get; set; }
        public long? iat { get; set; }
        /// <summary>JSON of the user's roles per organisation: organisation id to role ids.</summary>
        public string OrgRoles { get; set; }
        public bool IsPortalUser { get; set; }
        public bool IsAppClient { get; set; }
        /// <summary>OrgRoles parsed; filled by the reader, not a claim.</summary>
        public Dictionary<int, List<int>> OrgMimetoRoles { get; set; }
    }
}
