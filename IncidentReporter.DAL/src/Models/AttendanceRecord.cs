/*
 * Shapes for attendance check-in and check-out: a stored row, the create request, organisation
 * preferences, face recognition results, a list filter and read models for lists, single records
 * and current status. Three read models take the geofence data as a raw string and expose it
 * through a getter-only GeofenceConfig property that parses it with Json.NET on every read. The
 * raw string is marked JsonIgnore, so serialized output carries only the parsed object. Check-in
 * and check-out each keep their own time, comment, photo and coordinates, and SessionStatus
 * records the state of the session.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// GeofenceConfig is held as a string in this row, while CreateAttendanceDTO carries it as an
    /// AttendanceGeofenceConfigDto object.
    /// </summary>
    public class AttendanceRecordDBO
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int OrganisationId { get; set; }
        public int? SiteId { get; set; }
        public DateTime? CheckInTime { get; set; }
        public DateTime? CheckOutTime { get; set; }
        public string CheckInComment { get; set; }
        public string CheckOutComment { get; set; }
        public int? Duration { get; set; }
        public string CheckInPhoto { get; set; }
        public string CheckOutPhoto { get; set; }
        /// <summary>
        /// decimal? coordinates keep exact values and let a row be stored with no location at all.
        /// </summary>
        public decimal? CheckInLatitude { get; set; }
        public decimal? CheckInLongitude { get; set; }
        public decimal? CheckOutLatitude { get; set; }
        public decimal? CheckOutLongitude { get; set; }
        public string GeofenceConfig { get; set; }
        public SessionStatus SessionStatus { get; set; }
        public DateTime? Time { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? UpdatedOn { get; set; }
        public int CreatedBy { get; set; }
        public int UpdatedBy { get; set; }
    }

    public class UserAttendanceStatsDTO
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int OrganisationId { get; set; }
        public decimal KmsTravelled { get; set; }
        public string GoogleMapsPolyline { get; set; }
        /// <summary>
        /// Each location has non-nullable coordinates and times, unlike the nullable ones on the
        /// stored row.
        /// </summary>
        public IEnumerable<AttendanceLocationDTO> Locations { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public bool Status { get; set; }
    }

    public class CreateAttendanceDTO
    {
        [Required]
        public int UserId { get; set; }
        [Required]
        public ActionType AttendanceStatus { get; set; }
        /// <summary>
        /// Required on these nullable members (Latitude, Longitude and SiteId) makes model
        /// validation reject a request in which they are null.
        /// </summary>
        [Required]
        public decimal? Latitude { get; set; }
        [Required]
        public decimal? Longitude { get; set; }
        [Required]
        public int? SiteId { get; set; }
        /// <summary>
        /// RequiredAttribute also rejects an empty string by default, so a blank photo string fails
        /// validation.
        /// </summary>
        [Required]
        public string CheckInPhoto { get; set; }
        public string CheckOutPhoto { get; set; }
        public DateTime? CheckInTime { get; set; }
        public string CheckInComment { get; set; }
        public DateTime? CheckOutTime { get; set; }
        public string CheckOutComment { get; set; }
        public int? Duration { get; set; }
        public SessionStatus SessionStatus { get; set; }
        public int CreatedBy { get; set; }
        public int UpdatedBy { get; set; }
        public DateTime? UpdatedOn { get; set; }
        public decimal? CheckInLatitude { get; set; }
        public decimal? CheckInLongitude { get; set; }
        public decimal? CheckOutLatitude { get; set; }
        public decimal? CheckOutLongitude { get; set; }
        /// <summary>
        /// Sent as an object here; the stored row and the read models keep it as a string.
        /// </summary>
        public AttendanceGeofenceConfigDto GeofenceConfig { get; set; }
    }

    public class AttendancePreferences
    {
        /// <summary>
        /// JsonProperty fixes the camelCase key names, so these flags bind from those exact JSON
        /// keys whatever the serializer's naming settings.
        /// </summary>
        [JsonProperty("enableGeofenceAcrossSites")]
        public bool EnableGeofenceAcrossSites { get; set; }

        [JsonProperty("requireSignInPhoto")]
        public bool RequireSignInPhoto { get; set; }

        [JsonProperty("locationRequired")]
        public bool LocationRequired { get; set; }
    }

    /// <summary>
    /// The two per-action flags are nullable, so either can be absent from the stored JSON;
    /// IsAttendanceGeofenceValid is a plain bool and falls back to false when the key is missing.
    /// </summary>
    public class AttendanceGeofenceConfigDto
    {
        public bool? CheckInWithinGeofence { get; set; }
        public bool? CheckOutWithinGeofence { get; set; }
        public bool IsAttendanceGeofenceValid { get; set; }
    }

    public class FaceRecognitionResponse
    {
        public int UserId { get; set; }
        /// <summary>
        /// A match gives one user id but a list of organisations, so the matched user may be tied
        /// to several of them.
        /// </summary>
        public List<int> OrganisationIds { get; set; }
    }

    public class AttendanceLocationDTO
    {
        public decimal CheckInLatitude { get; set; }
        public decimal CheckInLongitude { get; set; }
        public decimal CheckOutLatitude { get; set; }
        public decimal CheckOutLongitude { get; set; }
        public DateTime CheckInTime { get; set; }
        public DateTime CheckOutTime { get; set; }
        public string SiteName { get; set; }
        public string SiteCode { get; set; }
    }

    public class AttendanceFilterParam
    {
        /// <summary>
        /// Date, FromDate and ToDate are all nullable, so any of them can be omitted.
        /// </summary>
        public DateTime? Date { get; set; }
        public int Orgid { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public int UserId { get; set; }
        public List<int> SiteId { get; set; }
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public string SearchTerm { get; set; }
        /// <summary>
        /// SortingColumn and SortingOrder are separate lists, and nothing in this class ties their
        /// lengths or positions together.
        /// </summary>
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
    }

    public class AttendanceResult
    {
        /// <summary>
        /// RecordCount and TotalRecordCount are set separately from the list, so neither is derived
        /// from its length.
        /// </summary>
        public List<AttendanceRecordDTO> AttendanceList { get; set; }
        public int RecordCount { get; set; }
        public int TotalRecordCount { get; set; }
    }

    public class AttendanceRecordDTO
    {
        public int AttendanceId { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public DateTime? CheckInTime { get; set; }
        public DateTime? CheckOutTime { get; set; }
        public string CheckInComment { get; set; }
        public string CheckOutComment { get; set; }
        public int? Duration { get; set; }
        public string DurationTime { get; set; }
        public string SessionStatus { get; set; }
        public string SiteName { get; set; }
        public DateTime? AttendanceTime { get; set; }
        public string CheckInPhoto { get; set; }
        public string CheckOutPhoto { get; set; }
        public decimal? CheckInLatitude { get; set; }
        public decimal? CheckInLongitude { get; set; }
        public decimal? CheckOutLatitude { get; set; }
        public decimal? CheckOutLongitude { get; set; }

        /// <summary>
        /// JsonIgnore keeps the raw geofence text out of the serialized output; it keeps a public
        /// setter, so it can be filled when the object is built.
        /// </summary>
        [JsonIgnore]
        public string GeofenceConfigRaw { get; set; }

        /// <summary>
        /// Computed on every read: a null or empty raw string gives null; otherwise Json.NET parses
        /// the string into a new object each time. Changes made to the returned object are
        /// therefore lost, and malformed JSON throws whenever the property is read, including
        /// during serialization. Example: raw
        /// {"CheckInWithinGeofence":true,"IsAttendanceGeofenceValid":true} gives
        /// CheckInWithinGeofence true, CheckOutWithinGeofence null and IsAttendanceGeofenceValid
        /// true.
        /// </summary>
        public AttendanceGeofenceConfigDto GeofenceConfig
        {
            get
            {
                if (string.IsNullOrEmpty(GeofenceConfigRaw))
                    return null;

                return JsonConvert.DeserializeObject<AttendanceGeofenceConfigDto>(GeofenceConfigRaw);
            }
        }

        public DateTime? CreatedOn { get; set; }
        public DateTime? UpdatedOn { get; set; }
    }

    public class AttendanceRecordByIdDTO
    {
        public int AttendanceId { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public DateTime? CheckInTime { get; set; }
        public DateTime? CheckOutTime { get; set; }
        public string CheckInComment { get; set; }
        public string CheckOutComment { get; set; }
        public string DurationTime { get; set; }
        public string SessionStatus { get; set; }
        public int? SiteId { get; set; }
        public string SiteName { get; set; }
        public DateTime? AttendanceTime { get; set; }
        public string CheckInPhoto { get; set; }
        public string CheckOutPhoto { get; set; }
        public decimal? CheckInLatitude { get; set; }
        public decimal? CheckInLongitude { get; set; }
        public decimal? CheckOutLatitude { get; set; }
        public decimal? CheckOutLongitude { get; set; }

        [JsonIgnore]
        public string GeofenceConfigRaw { get; set; }

        /// <summary>
        /// The same parse-on-read getter as in AttendanceRecordDTO, with the same null and error
        /// behaviour.
        /// </summary>
        public AttendanceGeofenceConfigDto GeofenceConfig
        {
            get
            {
                if (string.IsNullOrEmpty(GeofenceConfigRaw))
                    return null;

                return JsonConvert.DeserializeObject<AttendanceGeofenceConfigDto>(GeofenceConfigRaw);
            }
        }

        public int Status { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? UpdatedOn { get; set; }
        public int CreatedBy { get; set; }
        public int UpdatedBy { get; set; }
    }

    public class AttendanceStatusDTO
    {
        public int UserId { get; set; }
        public int OrganisationId { get; set; }
        public int? SiteId { get; set; }
        public string SiteName { get; set; }
        public string AttendanceStatus { get; set; }
        public string SessionStatus { get; set; }
        public DateTime? CheckInTime { get; set; }
        public DateTime? CheckOutTime { get; set; }
        /// <summary>
        /// Time is a string here, whereas Time on AttendanceRecordDBO is a DateTime?.
        /// </summary>
        public string Time { get; set; }
        public decimal? CheckInLatitude { get; set; }
        public decimal? CheckInLongitude { get; set; }
        public decimal? CheckOutLatitude { get; set; }
        public decimal? CheckOutLongitude { get; set; }

        [JsonIgnore]
        public string GeofenceConfigRaw { get; set; }

        /// <summary>
        /// The same parse-on-read getter again; with no setter, incoming JSON has nowhere to store
        /// this value.
        /// </summary>
        public AttendanceGeofenceConfigDto GeofenceConfig
        {
            get
            {
                if (string.IsNullOrEmpty(GeofenceConfigRaw))
                    return null;

                return JsonConvert.DeserializeObject<AttendanceGeofenceConfigDto>(GeofenceConfigRaw);
            }
        }
    }

    /// <summary>
    /// Adds RequireFaceRecognition, plus the owning Id and OrganisationId, to the three flags of
    /// AttendancePreferences; the two ids have no JsonProperty, so they use Json.NET's default name
    /// matching.
    /// </summary>
    public class ConfigurationAttendancePreference
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }

        [JsonProperty("enableGeofenceAcrossSites")]
        public bool EnableGeofenceAcrossSites { get; set; }

        [JsonProperty("requireSignInPhoto")]
        public bool RequireSignInPhoto { get; set; }

        [JsonProperty("locationRequired")]
        public bool LocationRequired { get; set; }

        [JsonProperty("requireFaceRecognition")]
        public bool RequireFaceRecognition { get; set; }
    }

    public class NotificationPermissionsDto
    {
        public bool CanSendTicketNotifications { get; set; }
        public bool CanSendPtwNotifications { get; set; }
    }
}
