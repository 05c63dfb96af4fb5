/*
 * Pairs a MimetoRole id with its MimetoRole name.
 */
namespace IncidentReporter.DAL.Models
{
  public  class MimetoRoleDropDownDTO
    {
        public int MimetoRoleId { get; set; }
        public string MimetoRoleName { get; set; }
    }
}
