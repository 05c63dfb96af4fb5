/*
 * Holds a list of users together with a separately counted total of records.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class UsersResponseDto
    {
        public List<UserDBO> Users { get; set; }
        public int TotalRecords { get; set; }
    }
}
