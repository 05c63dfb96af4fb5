/*
 * A sequence of role list items paired with a separate total count.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.Admin
{
    public class RolesPagedResultDto
    {
        public IEnumerable<RoleListItemDto> Items { get; set; }
        public int TotalCount { get; set; }
    }
}
