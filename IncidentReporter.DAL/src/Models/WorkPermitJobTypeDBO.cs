/*
 * Maps a row joining a work permit to a category id, with creation fields, optional modification
 * fields and a record status.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitJobTypeDBO
    {
        public int Id { get; set; }
        public int WorkPermitId { get; set; }
        public int CategoryId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }
}
