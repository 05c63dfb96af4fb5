/*
 * Shapes for a list of SNS push endpoints. Each endpoint has its ARN and attributes, and the
 * Enabled flag, token and custom user data are all held as strings.
 */
using System.Collections.Generic;
using System.Web;

namespace IncidentReporter.API.Models
{
    public class EndpointsRoot
    {
        public List<SnsEndpoint> Endpoints { get; set; }
    }

    public class SnsEndpoint
    {
        public string EndpointArn { get; set; }
        public SnsAttributes Attributes { get; set; }
    }

    public class SnsAttributes
    {
        public string Enabled { get; set; }
        public string Token { get; set; }
        public string CustomUserData { get; set; }
    }
}
