/*
 * Returns one batch of activities records with a TotalRecords count that is set separately from
 * the list.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.Activities
{
    public class ActivitiesListResponseDto
    {
        public List<ActivitiesResponseDto> ActivitiesList { get; set; }
        public int TotalRecords { get; set; }
    }
}
