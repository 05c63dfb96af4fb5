/*
 * Outcome codes for a response: Success 0, Fail 1, Error 2. An unset value reads as Success.
 */
using System.Web;

namespace IncidentReporter.API.Models
{
    public enum ResponseStatus
    {
        Success = 0,
        Fail = 1,
        Error = 2
    }
}
