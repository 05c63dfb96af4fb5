/*
 * Describes one injured person on an incident report, including shift, company, name, gender, age
 * and experience.
 */
namespace IncidentReporter.DAL.Models
{
    public class IncidentFIRInjuredPersonResponseDTO
    {
        public int Id { get; set; }
        public string InjuredPersonUserType { get; set; }
        public string InjuredHappenedShift { get; set; }
        /// <summary>
        /// Nullable, like Age and the two experience counts, so a person can be recorded without a
        /// linked user id or with those numbers unknown.
        /// </summary>
        public int? UserId { get; set; }
        public string UserName { get; set; }
        public string CompanyName { get; set; }
        public string PersonName { get; set; }
        public string Gender { get; set; }
        public int? Age { get; set; }
        public int? YearsOfExperience { get; set; }
        public int? YearsInTheProcess { get; set; }
    }
}
