/*
 * Request body for a new energy type: a name, the site ids it covers, and a JSON token of
 * configuration.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    #region DTO
    public class CreateEnergyTypeRequestDTO
    {
        public string TypeName { get; set; }
        public List<int> SiteIds { get; set; }
        public Newtonsoft.Json.Linq.JToken Configuration { get; set; }
    }
    #endregion
}
