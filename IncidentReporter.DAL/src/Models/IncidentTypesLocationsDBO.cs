/*
 * Holds a link row pairing an incident type id with a location id, and an incident type record
 * with its name, timestamps and non-nullable status.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class IncidentTypesLocationsDBO
    {
        public int Id { get; set; }
        public int IncidentTypeId { get; set; }
        public int IncidentLocationId { get; set; }
    }

    public class IncidentTypeDBO
    {
        public int Id { get; set; }
        public string IncidentType { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public RecordStatus Status { get; set; }
    }
}
