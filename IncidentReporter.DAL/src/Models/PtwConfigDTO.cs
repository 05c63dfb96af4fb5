/*
 * Plain data classes carrying filter criteria: id lists for sites and job types, or one id.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class PtwConfigurationFilter
    {
        /// <summary>
        /// Both lists start null until a caller assigns them.
        /// </summary>
        public List<int> Sites { get; set; }
        public List<int> JobTypeIds { get; set; }
    }
    public class PtwConfigurationByIdFilter
    {
        public int PtwId { get; set; }
    }
}
