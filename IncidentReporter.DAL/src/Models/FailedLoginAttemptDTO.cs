/*
 * Carries only the nullable BlockedUntil time of a failed login attempt.
 */
using System;

namespace IncidentReporter.DAL.Models
{
  public  class FailedLoginAttemptDTO
  {
      public DateTime? BlockedUntil { get; set; }
  }
}
