/*
 * Filters risks by a high-risk-only flag, false by default, and a list of Hira type ids.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace IncidentReporter.DAL.Models
{
    public class RiskFilter
    {
        public bool HighRiskOnly { get; set; }

        public List<int> HiraTypeId { get; set; }
    }
}
