/*
 * A user's id with first, last and display names kept as three separate strings.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class UsersInvolvedDetails
    {
        public int Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string DisplayName { get; set; }
    }
}
