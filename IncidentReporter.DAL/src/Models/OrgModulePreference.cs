/*
 * Per-module preference row with integer mandatory and visible flags and a display position.
 */
namespace IncidentReporter.DAL.Models
{
    public class OrgModulePreference
    {
        public int Id { get; set; }

        public string ModuleName { get; set; }

        public int IsMandatory { get; set; }

        public int IsVisible { get; set; }

        public int Position { get; set; }
    }
}
