using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class PssrApproverDBO
    {
    }

    public class PssrCheckResponseDTO
    {
    }

    public class PssrReminderDTO
    {
    }
}
