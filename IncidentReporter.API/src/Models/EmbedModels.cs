using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Models
{
    // The embedded (Superset) dashboards' requests and answers, used by EmbedController,
    // EmbedBll and EmbedMobileBll, and the Superset REST bodies those send (SupersetClient).

    /// <summary>A guest token for a dashboard: ResourceType "master_dashboard" (ResourceUuid is the master row id) or "wrapper" (its embed uuid).</summary>
    public class EmbedGuestTokenRequestDTO
    {
        public string ResourceType { get; set; }
        public string ResourceUuid { get; set; }
    }

    public class EmbedGuestTokenResponseDTO
    {
        public string GuestToken { get; set; }
        public string SupersetDomain { get; set; }
        public string ExpiresAt { get; set; }
        public string ResourceUuid { get; set; }
    }

    public class GrantDashboardAccessRequestDTO
    {
        public int MasterDashboardId { get; set; }
    }

    public class EmbedMasterDashboardRequestDTO
    {
        public int MasterDashboardId { get; set; }
    }

    /// <summary>The charts (slices) of a master dashboard to load, with the filters passed through to Superset.</summary>
    public class EmbedChartDataRequestDTO : EmbedMasterDashboardRequestDTO
    {
        public List<int> SliceIds { get; set; }
        public List<int> WithOptions { get; set; }
        public JArray Filters { get; set; }
        public JArray OptionFilters { get; set; }
        public string TimeRange { get; set; }
        public JObject UrlParams { get; set; }
    }

    public class EmbedChartSpecsResponseDTO
    {
        public List<EmbedChartSpecDTO> Charts { get; set; }
        public Dictionary<string, string> LabelColors { get; set; }
    }

    public class EmbedChartSpecDTO
    {
        public string MasterDashboardChartId { get; set; }
        public string ChartName { get; set; }
        public string VizType { get; set; }
        public int SliceId { get; set; }
        public JObject QueryContext { get; set; }
        public int? DatasetId { get; set; }
        public int DashboardId { get; set; }
        public List<string> DatasetColumns { get; set; }
        public List<string> Colors { get; set; }
    }

    public class EmbedDashboardFiltersResponseDTO
    {
        public int DashboardId { get; set; }
        public JArray Filters { get; set; }
    }

    /// <summary>One chart's data: its primary result and options, or the error it failed with.</summary>
    public class EmbedChartDataResultDTO
    {
        public JToken Primary { get; set; }
        public JToken Options { get; set; }
        public string Error { get; set; }

        public static EmbedChartDataResultDTO Failed(string message)
        {
            return new EmbedChartDataResultDTO { Error = message };
        }
    }

    /// <summary>The JSON settings of the mobile embed endpoints' bodies, in and out.</summary>
    public static class EmbedMobileJson
    {
        public static readonly JsonSerializerSettings Read = new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Ignore };
        public static readonly JsonSerializerSettings Write = new JsonSerializerSettings();
    }

    /// <summary>Superset's guest token request (POST /api/v1/security/guest_token/).</summary>
    public class SupersetGuestTokenRequest
    {
        [JsonProperty("user")]
        public SupersetGuestUser User { get; set; }

        [JsonProperty("resources")]
        public List<SupersetGuestResource> Resources { get; set; }

        [JsonProperty("rls")]
        public List<SupersetRlsClause> Rls { get; set; }
    }

    public class SupersetGuestUser
    {
        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("first_name")]
        public string FirstName { get; set; }

        [JsonProperty("last_name")]
        public string LastName { get; set; }
    }

    public class SupersetGuestResource
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }
    }

    /// <summary>A row level security rule of a guest token: an SQL condition on the dashboard's datasets.</summary>
    public class SupersetRlsClause
    {
        public SupersetRlsClause(string clause)
        {
            Clause = clause;
        }

        [JsonProperty("clause")]
        public string Clause { get; set; }
    }
}
