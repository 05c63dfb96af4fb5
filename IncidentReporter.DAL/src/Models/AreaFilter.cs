/*
 * Holds a request filter whose only field is a list of site ids.
 */
using System.Collections.Generic;
using System.Web;

namespace IncidentReporter.DAL.Models
{
    public class AreaFilter
    {
        public List<int> SiteId { get; set; }
    }    
}
