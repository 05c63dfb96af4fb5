/*
 * Input for creating one action tracker, plus small holders for building an identifier. These hold
 * organisation, category and per-site short codes, a single-site variant, format options
 * (attributes, separator, minimum serial, optional attributes), and the resulting parts with their
 * separator.
 */
using IncidentReporter.DAL.Models.DTOs.ActionTrackers.Enums;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.ActionTrackers
{
    public class CreateActionTrackersRequestDto
    {
        public int SiteId { get; set; }
        public int CategoryId { get; set; }
        public string Description { get; set; }
        public int ReportedBy { get; set; }
        public DateTime ActionTrackerTimestamp { get; set; }
        public DateTime? DueDate { get; set; }
        public List<int> AssignedTo { get; set; }

        public List<int> Department { get; set; }

        public JToken Checks { get; set; }

        /// <summary>
        /// Nullable, so an omitted priority stays null instead of taking the enum's default value.
        /// </summary>
        public ActionTrackerPriority? Priority { get; set; }

        /// <summary>
        /// These four references are optional, and null means the value was not supplied.
        /// </summary>
        public int? ModuleId { get; set; }
        public int? EntityId { get; set; }
        public int? SectionId { get; set; }
        public string CheckId { get; set; }
    }

    public class ActionTrackerShortCodesDto
    {
        public string OrganisationShortCode { get; set; }
        public string ActionTrackerCategoryShortCode { get; set; }

        /// <summary>
        /// Keyed by site id, so the short code for each of several sites can be looked up from one
        /// result.
        /// </summary>
        public Dictionary<int, string> SiteShortCodes { get; set; }
    }

    public class SingleSiteShortCodeDto
    {
        public string OrganisationShortCode { get; set; }
        public string ActionTrackerCategoryShortCode { get; set; }
        public string SiteShortCode { get; set; }
    }

    public class ActionTrackerUidFormatOptions
    {
        public List<string> Attributes { get; set; }

        public string Separator { get; set; }

        public string SerialNumberMin { get; set; }

        public List<string> OptionalAttributes { get; set; }
        public int NumberOfStandardShortCodes { get; set; }
    }

    public class UidPartsResult
    {
        public List<string> Parts { get; set; }
        public string Separator { get; set; }
    }


}
