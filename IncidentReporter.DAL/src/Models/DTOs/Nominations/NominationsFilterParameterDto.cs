/*
 * Defines list filters for nominations. A shared base holds sites, departments, paging, search and
 * sorting, and two subtypes extend it, one for nominations and one for users.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.Nominations
{
    public class BaseFilterParamDto
    {
        public List<int> SiteIds { get; set; }

        public List<int> DepartmentIds { get; set; }

        /// <summary>
        /// Paging is nullable, so a caller who leaves out page number and limit gets null here, not
        /// 0.
        /// </summary>
        public int? PageNumber { get; set; }

        public int? PageLimit { get; set; }

        public string SearchTerm { get; set; }

        /// <summary>
        /// SortingColumn and SortingOrder are separate lists, so any pairing of their entries is
        /// left to the code that reads them.
        /// </summary>
        public List<string> SortingColumn { get; set; }

        public List<string> SortingOrder { get; set; }
    }

    public class NominationsFilterParamDto : BaseFilterParamDto
    {
        public List<int> TrainingNeedIdentificationIds { get; set; }

        public List<int> NominationStatusIds { get; set; }

        public List<int> CourseIds { get; set; }

        public List<int> CreatedBy { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }
    }

    public class NominationsUsersFilterParamDto : BaseFilterParamDto
    {
        public List<int> RoleIds { get; set; }
    }
}
