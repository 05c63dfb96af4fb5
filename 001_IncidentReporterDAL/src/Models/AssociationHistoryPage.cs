using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AssociationHistoryPage
    {
        public int TotalCount { get; set; }
        public List<int> FirstRecordIds { get; set; }
        public List<int> LastRecordIds { get; set; }
        public List<int> TargetRecordIds { get; set; }
    }
}
