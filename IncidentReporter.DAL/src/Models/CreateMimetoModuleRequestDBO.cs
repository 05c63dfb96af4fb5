/*
 * Carries the values for creating a module; the three flags are plain bools and Position is an int
 * that is zero unless set.
 */
namespace IncidentReporter.DAL.Models
{
    public class CreateMimetoModuleRequestDBO
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool CreateAppVariant { get; set; }
        public bool IsVisible { get; set; }
        public bool IsMandatory { get; set; }
        public int Position { get; set; }
    }
}
