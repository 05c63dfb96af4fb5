/*
 * Module codes for tickets, tasks, inspections and preventive maintenance, each with an explicit,
 * non-sequential value.
 */
namespace IncidentReporter.DAL.Models
{
    public enum AssetMimetoModules
    {
        TICKET = 12,
        TASK=27,
        INSPECTION=29,
        PREVENTIVE_MAINTENANCE = 107,
        INSPECTION_V2 = 87,
    }
}
