/*
 * Stored records for task categories and task statuses, and the rows linking a task to its
 * assignees and to its categories. Categories and statuses carry length-limited text, audit
 * fields, a nullable RecordStatus and a Clone method. Categories add checklists, site and
 * asset-type id lists and a short code, and statuses add a past-tense name. The two link records
 * hold organisation and task ids, a user or category id, audit fields and an int status.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class TaskCategoryDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }

        /// <summary>
        /// The limits apply only when DataAnnotations validation runs, and a failure reports the
        /// ErrorMessage key string rather than readable text.
        /// </summary>
        [StringLength(100, ErrorMessage = "TASK_NAME_MAX_LENGTH_EXCEEDED")]
        public string Name { get; set; }

        [StringLength(200, ErrorMessage = "CATEGORY_DESCRIPTION_MAX_LENGTH_EXCEEDED")]
        public string CategoryDescription { get; set; }

        public DateTime CreatedOn { get; set; }

        public int CreatedBy { get; set; }

        public DateTime? ModifiedOn { get; set; }

        public int? ModifiedBy { get; set; }

        public RecordStatus? Status { get; set; }
        public List<TaskChecklistDBO> Checklists { get; set; }
        public bool EnableAssetAssociation { get; set; }
        public List<int> SiteIds { get; set; }
        public List<int> AssetTypeIds { get; set; }

        public string ShortCode { get; set; }

        /// <summary>
        /// MemberwiseClone is shallow, so the clone shares the Checklists, SiteIds and AssetTypeIds
        /// lists with the original, and adding to one of these lists changes both objects.
        /// </summary>
        public TaskCategoryDBO Clone() => (TaskCategoryDBO)MemberwiseClone();

    }

    public class TaskStatusDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }


        [StringLength(100, ErrorMessage = "TASK_NAME_MAX_LENGTH_EXCEEDED")]
        public string Name { get; set; }

        [StringLength(200, ErrorMessage = "STATUS_DESCRIPTION_MAX_LENGTH_EXCEEDED")]
        public string StatusDescription { get; set; }

        public DateTime CreatedOn { get; set; }

        public int CreatedBy { get; set; }

        public DateTime? ModifiedOn { get; set; }

        public int? ModifiedBy { get; set; }

        public RecordStatus? Status { get; set; }
        public string PastTenseName { get; set; }

        /// <summary>
        /// A shallow copy, so after cloning, the strings, ints and dates on the copy can be
        /// reassigned without touching the original.
        /// </summary>
        public TaskStatusDBO Clone() => (TaskStatusDBO)MemberwiseClone();
    }

    public  class TaskAssigneesDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int TaskId { get; set; }
        public int UserId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int Status { get; set; }
    }

    public class TaskAssignedCategoriesDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int TaskId { get; set; }
        public int CategoryId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int Status { get; set; }
    }
}
