/*
 * Declares an empty class with no members, so it serialises to an empty object.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class RoleModuleAuditDTO
    {
    }
}
