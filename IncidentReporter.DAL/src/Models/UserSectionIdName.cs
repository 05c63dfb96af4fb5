/*
 * Holds a single nullable SectionId, so null stays distinct from section 0.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class UserSectionIdName
    {
        public int? SectionId { get; set; }
    }
}
