using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class UsersInvolvedDetails
    {
        public int Id { get; set; }
    }
}
