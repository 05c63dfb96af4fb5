/*
 * One booked audit allocation: which audit, check and user it belongs to, its state type id, and a
 * start-to-end date window in which both dates are required.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.AuditV2
{
    public class AllocationBookedAuditRow
    {
        public int AuditId { get; set; }
        public int CheckId { get; set; }
        public DateTime EndDate { get; set; }
        public DateTime StartDate { get; set; }
        public int StateTypeId { get; set; }
        public string Uid { get; set; }
        public int UserId { get; set; }
    }
}
