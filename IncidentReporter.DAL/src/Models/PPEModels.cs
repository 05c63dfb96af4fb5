/*
 * Three flat property bags: a history entry tied to an entity by id and type, a status-action row
 * linking a user to a PPE issuance status, and a per-organisation list of named statuses with a
 * display position. None holds logic, so values are exactly what the caller or mapper assigns.
 * Unset ints read as 0, unset DateTimes as DateTime.MinValue and unset strings as null.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class PpeHistory
    {
        public string Comments { get; set; }
        public int CreatedBy { get; set; }
        public string CreatedByName { get; set; }
        public string CreatedByPicture { get; set; }
        public DateTime CreatedOn { get; set; }
        public int EntityId { get; set; }
        /// <summary>
        /// EntityType is a plain int, not an enum, so any value is accepted here.
        /// </summary>
        public int EntityType { get; set; }
        public int Id { get; set; }
        public int ModifiedBy { get; set; }
        public string ModifiedByName { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int Status { get; set; }
    }

    public class PpeStatusAction
    {
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int Id { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int PpeIssuanceId { get; set; }
        public int PpeIssuanceStatusId { get; set; }
        public int Status { get; set; }
        public int UserId { get; set; }
    }

    public class PpeStatuses
    {
        public string StatusName { get; set; }
        public string StatusDisplayName { get; set; }
        public int OrganisationId { get; set; }
        public int Position { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public int Status { get; set; }
        public int Id { get; set; }
    }
}
