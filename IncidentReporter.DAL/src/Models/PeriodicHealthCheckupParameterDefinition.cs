/*
 * Describes one checkup parameter with its section, rank and unit; NormalRange is free text and is
 * not parsed into numbers here.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class PeriodicHealthCheckupParameterDefinition
    {
        public string CheckId { get; set; }
        public string Name { get; set; }
        public string NormalRange { get; set; }
        public string SectionName { get; set; }
        public int SectionRank { get; set; }
        public string Unit { get; set; }
    }
}
