/*
 * Shapes data for assets reached over a streaming connection: metadata, connection credentials,
 * model class ids and usage timings. LorviRioApiRequest and LorviRioApiResponse carry a tenant id
 * and the asset fields with no location data. LorviRioAssetRequest and LorviRioAssetResponse add
 * organisation, location and division ids, and the response also adds names. LorviRioAssetDBO
 * stores a row holding one site and one division. The filter adds paging, sorting, a search term
 * and a date range.
 */
using System;
using System.Collections.Generic;


namespace IncidentReporter.DAL.Models
{
    public class ModelClasses
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }   
    }
    public class UsageTimings
    {
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
    }
    public class AssetMetadata
    {
        public string Name { get; set; }
        public string Model { get; set; }
        public string Brand { get; set; }
        public string Description { get; set; }
    }
    public class ConnectionDetails
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public string Ip { get; set; }

        public int Port { get; set; }

        public string StreamPath { get; set; }
    }

    public class ConnectionCreds
    {
        /// <summary>
        /// Protocol defaults to rtsp, so credentials built without setting it still name a
        /// protocol.
        /// </summary>
        public string Protocol { get; set; } = "rtsp";
        public ConnectionDetails Connection { get; set; }
    }

    public class LorviRioAssetFilters
    {
        public List<int> LocationId { get; set; }
        public List<int> DivisionId { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// PageNumber and PageLimit are nullable here, unlike the PPE filters, so paging can be
        /// left unset.
        /// </summary>
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        public string SearchTerm { get; set; }
        public List <string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
    }
    public class LorviRioApiRequest
    {
        public string AssetUid { get; set; } = null;
        public int TenantId { get; set; }
        public AssetMetadata AssetMetadata { get; set; }
        public ConnectionCreds ConnectionCreds { get; set; }
        /// <summary>
        /// ModelClasses holds plain integer ids here rather than ModelClasses objects.
        /// </summary>
        public List<int> ModelClasses { get; set; }
        /// <summary>
        /// UsageTimings starts as an empty dictionary rather than null, so entries can be added
        /// straight away; its values are object-typed, unlike the TimeSpan pair on the UsageTimings
        /// class.
        /// </summary>
        public Dictionary<string, object> UsageTimings { get; set; } = new Dictionary<string, object>();
    }

    public class LorviRioApiResponse
    {
        public int Id { get; set; }
        public string AssetUid { get; set; }
        public AssetMetadata AssetMetadata { get; set; }
        public ConnectionCreds ConnectionCreds { get; set; }
        public string AssetStatus { get; set; }
        public List<int> ModelClasses { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime UpdatedOn { get; set; }

    }

    public class LorviRioAssetRequest
    {
        public int Id {get;set;}
        public string AssetUid { get; set; }
        /// <summary>
        /// The asset request takes lists of location and division ids, while each LorviRioAssetDBO
        /// row holds one SiteId and one DivisionId.
        /// </summary>
        public List<int> LocationId { get; set; }
        public List<int> DivisionId { get; set; }
        public int OrganisationId { get; set; }
        public AssetMetadata AssetMetadata { get; set; }
        public ConnectionCreds ConnectionCreds { get; set; }
        public List<int> ModelClasses { get; set; }
    }

    public class LorviRioAssetResponse
    {
        public int Id { get; set; }
        public string AssetUid { get; set; }
        public List<int> LocationId { get; set; }
        /// <summary>
        /// LocationName and DivisionName are name lists kept apart from the id lists; the types do
        /// not pair them.
        /// </summary>
        public List<string> LocationName { get; set; }
        public List<int> DivisionId { get; set; }
        public List<string> DivisionName { get; set; }
        public int OrganisationId { get; set; }
        public AssetMetadata AssetMetadata { get; set; }
        public ConnectionCreds ConnectionCreds { get; set; }
        public List<int> ModelClasses { get; set; }
        public string AssetStatus { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
    }

    public class LorviRioAssetDBO
    {
        public int Id { get; set; }
        /// <summary>
        /// AssetId and AssetUid sit beside the row's own Id, and location and division names are
        /// stored on the row.
        /// </summary>
        public int AssetId { get; set; }
        public string AssetUid { get; set; }
        public int SiteId { get; set; }
        public string LocationName { get; set; }
        public int DivisionId { get; set; }
        public string DivisionName { get; set; }
        public int OrganisationId { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int Status { get; set; }
    }
}
