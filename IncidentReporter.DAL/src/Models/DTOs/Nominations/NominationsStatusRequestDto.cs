/*
 * Carries a nomination status name, its past-tense form and an optional position, with no field
 * required.
 */
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.Nominations
{
    public class NominationsStatusRequestDto
    {
        public string Name { get; set; }

        public string PastTenseName { get; set; }

        public int? Position { get; set; }
    }
}
