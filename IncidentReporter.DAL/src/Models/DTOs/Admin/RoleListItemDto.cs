/*
 * One role as a list row: its id, name, description and creation time, without privileges.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.Admin
{
    public class RoleListItemDto
    {
        public DateTime CreatedOn { get; set; }
        public string Description { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
