/*
 * A user's id, name, email and status as text, for a list of eligible users.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.AuditV2
{
    public class EligibleUserDto
    {
        public string Email { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public int UserId { get; set; }
    }
}
