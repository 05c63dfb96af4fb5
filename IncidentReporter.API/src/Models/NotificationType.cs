/*
 * Lists notification kinds. The single member is 1, so a default value of 0 matches no member.
 */
using System.Web;

namespace IncidentReporter.API.Models
{
    public enum NotificationType
    {
        INCIDENT_STATUS_UPDATE = 1
    }
}
