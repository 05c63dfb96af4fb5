/*
 * Carries the name and description entered when creating a task status.
 */
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class CreateTaskStatusDTO
    {
        public string Name { get; set; }
        public string StatusDescription { get; set; }
    }
}
