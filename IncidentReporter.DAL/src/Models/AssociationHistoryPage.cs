/*
 * One page of association history: a total count and three id lists. Each list starts empty, so
 * callers can add to it without a null check.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AssociationHistoryPage
    {
        public int TotalCount { get; set; }
        public List<int> FirstRecordIds { get; set; } = new List<int>();
        public List<int> LastRecordIds { get; set; } = new List<int>();
        public List<int> TargetRecordIds { get; set; } = new List<int>();
    }
}
