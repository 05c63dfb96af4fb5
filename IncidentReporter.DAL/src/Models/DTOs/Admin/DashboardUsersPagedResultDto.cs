/*
 * A sequence of dashboard users paired with a separate total count.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.Admin
{
    public class DashboardUsersPagedResultDto
    {
        public IEnumerable<DashboardUserResponseDto> Items { get; set; }
        public int TotalCount { get; set; }
    }
}
