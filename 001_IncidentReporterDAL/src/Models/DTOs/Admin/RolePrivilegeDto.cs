using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.Admin
{
    public class RolePrivilegeDto
    {
    }
}
