/*
 * Authorization kinds with explicit numbers 0 to 10, so their integer form stays stable when
 * stored or compared.
 */
namespace IncidentReporter.API.Models
{
    public enum AuthType
    {
        RESOURCE_OWNER = 0,
        ORG_OWNER = 1,
        ORG_CONNECTED = 2,
        OWNED_ORGS = 3,
        TOKEN_VALIDATION = 4,
        INCIDENT_OWNER = 5,
        CONNECTED_ORGS = 6,
        DIVISION_FIELDSTAFF = 7,
        OWNER_ORGS = 8,
        ADMIN_ONLY = 9,
        INTERNAL = 10
    }
}
