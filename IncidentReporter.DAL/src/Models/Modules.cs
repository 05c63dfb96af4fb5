using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// IsMandatory and IsVisible are integers here, unlike the bool flags on
    /// CreateMimetoModuleRequestDBO.
    /// </summary>
    public class Modules
    {
        public int Id { get; set; }
        public string ModuleName { get; set; }
        public int IsMandatory { get; set; }
        public int IsVisible { get; set; }
        /// <summary>
        /// The app module ids linked to this module.
        /// </summary>
        public List<int> AppModuleIds { get; set; }
        public int Position { get; set; }
        public string GroupName { get; set; }
    }
}
