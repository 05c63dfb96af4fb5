/*
 * Describes one column of an incident check matrix: its field key, header text and type, whether
 * it is editable or required, and its options.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class IncidentCheckMatrixColumnItem
    {
        public string field { get; set; }

        public string header { get; set; }

        public string type { get; set; }

        public bool editable { get; set; }

        public bool required { get; set; }

        public List<CheckOption> options { get; set; }
    }
}
