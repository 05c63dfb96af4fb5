/*
 * Minimal category projection for dropdowns: id, name, integer status and short code.
 */
namespace IncidentReporter.DAL.Models
{
    public class SafetyKaizenCategoryDropDown 
    {
        public int Id { get; set; }

        public string CategoryName { get; set; }

        public int Status { get; set; }

        public string ShortCode { get; set; }
    }
}
