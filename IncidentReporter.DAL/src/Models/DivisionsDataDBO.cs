/*
 * A division reduced to just its id and its name.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class DivisionsDataDBO
    {
        public string DivisionName { get; set; }
        public int Id { get; set; }
    }
}
