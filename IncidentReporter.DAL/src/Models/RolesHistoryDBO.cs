/*
 * Data shapes for role management: a history comment attached to an entity, a role snapshot for
 * audit logs, small module id and name pairs, module positions, and a paged role filter. The
 * classes hold no logic.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class RolesHistoryDBO
    {
        public int Id { get; set; }
        public int EntityId { get; set; }
        public RolesCommentEntityType EntityType { get; set; }
        [NoEmoji]
        public string Comment { get; set; }
        public DateTime CreatedOn { get; set; }
        /// <summary>
        /// The modification fields are nullable while CreatedBy is not, so a comment that was never
        /// edited can leave both of them null.
        /// </summary>
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public int CreatedBy { get; set; }

        public string CommentedByName { get; set; }
        public int Status { get; set; }
        public string CreatedByPicture { get; set; }

    }

    public class AuditLogRoleDTO
    {
        public string RoleName { get; set; }
        public string RoleDescription { get; set; }
        public List<RoleModuleAuditDTO> Modules { get; set; }
    }

    public class ModuleDTO
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class AppModulePosition
    {
        public int AppModuleId { get; set; }
        public int Position { get; set; }
        public string AppModuleName { get; set; }
    }

    public class RolesFilterDTO
    {
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        /// <summary>
        /// Plain ints here, so an omitted page number or size binds as zero, unlike the nullable
        /// paging fields of the safety review filter.
        /// </summary>
        public int PageNumber { get; set; }
        public int PageSize { get; set; }

    }
}
