/*
 * Three shapes of a process: a request holding only the name, the stored record with organisation,
 * audit and RecordStatus fields, and an id-and-name projection.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class ProcessRequestDTO
    {
        public string ProcessName { get; set; }
    }
    public class ProcessListDBO
    {
        public int Id { get; set; }
        public string ProcessName { get; set; }
        public int OrganisationId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        /// <summary>
        /// Nullable, so a record that was never modified keeps both modification fields null.
        /// </summary>
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class ProcessListDTO
    {
        public int Id { get; set; }
        public string ProcessName { get; set; }
    }
}
