/*
 * Links a PtwId to an InspectionId with audit fields. PtwInspectionStatus is a byte, so it holds
 * only 0 to 255.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class PtwInspectionDBO
    {
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int InspectionId { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int PtwId { get; set; }
        public byte PtwInspectionStatus { get; set; }
    }
}
