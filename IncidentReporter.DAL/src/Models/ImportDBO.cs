/*
 * Holds rows read from bulk imports. ImportDBO is one wide row whose fields cover users, incidents
 * and assets, and it keeps most values as raw text. ImportUsageDBO is one asset usage reading.
 * Each class has an Errors string next to its data.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class ImportDBO
    {
        public string MobileNumber { get; set; }
        public string WhatsAppNumber { get; set; }
        public string CountryCode { get; set; }
        /// <summary>
        /// CountryId is a non-nullable int, so it reads 0 until set, unlike the text CountryCode.
        /// </summary>
        public int CountryId { get; set; }
        public string Sites { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Address { get; set; }
        public string OrganisationName { get; set; }
        /// <summary>
        /// These three flags are nullable, so a value that was never given stays distinct from
        /// false.
        /// </summary>
        public bool? IsPortalUser { get; set; }
        public bool? IsFieldStaff { get; set; }
        public bool? IsAppUser { get; set; }
        /// <summary>
        /// Sites above is a single string while IncidentSites is an array, and nothing here splits
        /// one into the other.
        /// </summary>
        public string[] IncidentSites { get; set; }
        /// <summary>
        /// Roles is text and RoleIds is the numeric form, and the two properties are set
        /// independently.
        /// </summary>
        public string Roles { get; set; }
        public int[] RoleIds { get; set; }
        public string FieldStaff { get; set; }
        public string[] FieldStaffIncidents { get; set; }
        public string Appuser { get; set; }
        public string[] AppUserIncidents { get; set; }
        public string Errors { get; set; }
        public string Division { get; set; }
        public string ReportedBy { get; set; }
        public string Description { get; set; }

        public string Site { get; set; }

        /// <summary>
        /// Created, Latitude, Longitude and AnonymouslyReported are raw strings, so this type does
        /// no date, number or boolean parsing.
        /// </summary>
        public string Created { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string AnonymouslyReported { get; set; }
        public string AssetId { get; set; }
        public string AssetType { get; set; }
        public string Model { get; set; }
        public string Brand { get; set; }
        public string AssetName { get; set; }
        public List<string> AssetSites { get; set; }

        public string UserType { get; set; }
        /// <summary>
        /// Unlike the text fields, the contract dates are typed as DateTime? values.
        /// </summary>
        public DateTime? ContractStartedOn { get; set; }
        public DateTime? ContractEndsOn { get; set; }
        public int[] MimetoRoleId { get; set; }
        public bool? IsActive { get; set; }
        public string UserUid { get; set; }
        public string CompanyName { get; set; }
    }

    /// <summary>
    /// One usage reading for an asset: a decimal quantity, a unit id and the time it was recorded.
    /// </summary>
    public class ImportUsageDBO
    {
        public int OrganisationId { get; set; }
        public int AssetId { get; set; }
        public decimal AssetUsage { get; set; }
        public int UnitId { get; set; }
        public DateTime RecordedOn { get; set; }
        /// <summary>
        /// The numeric fields read zero and RecordedOn reads DateTime.MinValue until they are set.
        /// </summary>
        public string Errors { get; set; }
    }
}
