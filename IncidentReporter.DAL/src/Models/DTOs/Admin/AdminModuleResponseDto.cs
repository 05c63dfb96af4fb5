/*
 * Output shape of a module: its id, name and description.
 */
namespace IncidentReporter.DAL.Models.DTOs.Admin
{
    public class AdminModuleResponseDto
    {
        public int Id { get; set; }
        public string ModuleName { get; set; }
        public string Description { get; set; }
    }
}
