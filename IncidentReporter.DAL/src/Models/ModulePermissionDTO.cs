/*
 * Gives one MimetoModule's read, create and update permissions as integers rather than booleans.
 */
namespace IncidentReporter.DAL.Models
{
 public   class ModulePermissionDTO
    {
        public int MimetoModuleId { get; set; }
        public string MimetoModuleName { get; set; }
        public int Read { get; set; }
        public int Create { get; set; }
        public int Update { get; set; }
    }
}
