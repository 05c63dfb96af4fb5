/*
 * Data shapes for the skills feature: filters for the matrix and for the skill list, the list,
 * category and matrix responses, single-cell and per-user update items, views of user skills and
 * their history, and raw rows. MatrixUserRow and MatrixUserPage match the user page that
 * SkillMatrixResponseDto exposes. UserSkillCellRow carries a user id, skill id and level id
 * together, which is the same combination that a matrix cell relates.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class SkillMatrixFilterDto
    {
        public string SearchText { get; set; }
        public List<int> SiteIds { get; set; }
        public List<int> DepartmentIds { get; set; }
        public List<int> DesignationIds { get; set; }
        public List<string> SkillCategories { get; set; }
        /// <summary>
        /// A plain bool, so it is false when omitted.
        /// </summary>
        public bool OnlyUsersMissingSkill { get; set; }
        /// <summary>
        /// With these defaults, a request that omits paging asks for page 1 with 25 rows.
        /// </summary>
        public int PageNumber { get; set; } = 1;
        public int PageSize { get; set; } = 25;
        /// <summary>
        /// Nullable, so the value has three states: null, true or false.
        /// </summary>
        public bool? HasSkills { get; set; }
    }

    /// <summary>
    /// Filter for the skill list. Unlike the matrix filter, its paging values are nullable and have
    /// no defaults, so an omitted value is null rather than 1 or 25.
    /// </summary>
    public class SkillFilterParamDto
    {
        public List<int> SiteIds { get; set; }
        public List<string> Categories { get; set; }
        public string SearchTerm { get; set; }
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
    }

    public class SkillListResponseDto
    {
        /// <summary>
        /// Starts empty, so callers can add to it without a null check.
        /// </summary>
        public List<SkillDbo> Skills { get; set; } = new List<SkillDbo>();
        public int TotalRecords { get; set; }
    }

    /// <summary>
    /// The skill categories in use, each once; uncategorised skills show as the flag, not as an empty category.
    /// </summary>
    public class SkillCategoriesResponseDto
    {
        /// <summary>
        /// Starts empty, and is null only if it is replaced with null.
        /// </summary>
        public List<string> Categories { get; set; } = new List<string>();
        public bool HasUncategorised { get; set; }
    }

    /// <summary>
    /// The skills matrix: the organisation's levels and skills (the columns) and one page of user rows with the
    /// total that pages them.
    /// </summary>
    public class SkillMatrixResponseDto
    {
        /// <summary>
        /// All three lists start empty, so an empty matrix serialises as empty arrays rather than
        /// null.
        /// </summary>
        public List<SkillLevelDbo> Levels { get; set; } = new List<SkillLevelDbo>();
        public List<SkillDbo> Skills { get; set; } = new List<SkillDbo>();
        public List<SkillMatrixUserDto> Users { get; set; } = new List<SkillMatrixUserDto>();
        /// <summary>
        /// For example, a TotalCount of 60 with a PageSize of 25 spans three pages of 25, 25 and 10
        /// users.
        /// </summary>
        public int TotalCount { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }

    /// <summary>
    /// Updates one cell, naming the user explicitly.
    /// </summary>
    public class SkillMatrixUpdateItemDto
    {
        public int UserId { get; set; }
        public int SkillId { get; set; }
        /// <summary>
        /// Nullable here, so an update item can carry no level at all.
        /// </summary>
        public int? SkillLevelId { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// The same fields as SkillMatrixUpdateItemDto without UserId, so the user is not part of the
    /// item.
    /// </summary>
    public class UserSkillUpdateItemDto
    {
        public int SkillId { get; set; }
        public int? SkillLevelId { get; set; }
        public string Notes { get; set; }
    }

    public class SkillMatrixUserDto
    {
        public int UserId { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Maps integer keys to integer values, with at most one value per key; the dictionary
        /// starts empty.
        /// </summary>
        public Dictionary<int, int> Cells { get; set; } = new Dictionary<int, int>();
    }

    public class UserSkillResponseDto
    {
        public int SkillId { get; set; }
        public string SkillName { get; set; }
        public string SkillCategory { get; set; }
        /// <summary>
        /// Not nullable here, unlike the level id in the update items.
        /// </summary>
        public int SkillLevelId { get; set; }
        public string SkillLevelName { get; set; }
        public int Rank { get; set; }
        public string Notes { get; set; }
        public DateTime ModifiedOn { get; set; }
    }

    public class UserSkillHistoryResponseDto
    {
        public int SkillId { get; set; }
        public string SkillName { get; set; }
        /// <summary>
        /// The old and new level ids are both nullable, so a history entry can have no previous
        /// level or no new level.
        /// </summary>
        public int? OldSkillLevelId { get; set; }
        public int? NewSkillLevelId { get; set; }
        public string OldLevelName { get; set; }
        public string NewLevelName { get; set; }
        public string Notes { get; set; }
        public int ChangedBy { get; set; }
        public string ChangedByName { get; set; }
        public DateTime ChangedOn { get; set; }
    }

    public class UserSkillHistoryCommentDto
    {
        public int ChangedBy { get; set; }
        public string ChangedByName { get; set; }
        public DateTime ChangedOn { get; set; }
        /// <summary>
        /// A list of comment strings grouped under one author and change time; it is not
        /// initialised, so it stays null until set.
        /// </summary>
        public List<string> Comments { get; set; }
    }

    /// <summary>
    /// A bare user row with no cells; MatrixUserPage pairs a list of these rows with a total count.
    /// </summary>
    public class MatrixUserRow
    {
        public int UserId { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
    }

    public class MatrixUserPage
    {
        /// <summary>
        /// Not initialised, unlike the lists in the response types, so it is null until set.
        /// </summary>
        public List<MatrixUserRow> Users { get; set; }
        public int TotalCount { get; set; }
    }

    /// <summary>
    /// A flat row that ties one user, one skill and one level together with notes; the level id is
    /// not nullable here.
    /// </summary>
    public class UserSkillCellRow
    {
        public int UserId { get; set; }
        public int SkillId { get; set; }
        public int SkillLevelId { get; set; }
        public string Notes { get; set; }
    }
}
