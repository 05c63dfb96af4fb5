/*
 * Has the same fields as ModulePermissionDTO: a MimetoModule's read, create and update values as
 * integers.
 */
namespace IncidentReporter.DAL.Models
{
 public   class UserModulePermissionDTO
    {
        public int MimetoModuleId { get; set; }
        public string MimetoModuleName { get; set; }
        public int Read { get; set; }
        public int Create { get; set; }
        public int Update { get; set; }
    }
}
