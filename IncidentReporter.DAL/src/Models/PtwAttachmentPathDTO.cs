/*
 * Holds two small permit rows: one pairs a permit id with an attachment path, the other pairs a
 * permit id with a job type id and name.
 */
namespace IncidentReporter.DAL.Models
{
    public class PtwAttachmentPathDTO
    {
        public int PtwId { get; set; }
        public string Path { get; set; }
    }

    public class PtwJobTypeMinimumDTO
    {
        /// <summary>
        /// A permit with several job types gives several rows that share one PtwId.
        /// </summary>
        public int PtwId { get; set; }
        public int JobTypeId { get; set; }
        public string JobTypeName { get; set; }
    }
}
