/*
 * A dashboard user's id, name, email and password as one row holds them.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class DashBoardUserDBO
    {
        public string Password { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public int UserId { get; set; }
    }
}
