using System;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.API.Models
{
    /// <summary>A question put to the Brirovel assistant.</summary>
    public class BrirovelQueryRequestDTO
    {
        [Required(ErrorMessage = "Field is required")]
        public string Query { get; set; }
    }

    /// <summary>
    /// The period a presentation covers, for one user's records or, with no user, for the whole organisation.
    /// </summary>
    public class BrirovelPresentationRequestDTO
    {
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public int? UserId { get; set; }
    }
}
