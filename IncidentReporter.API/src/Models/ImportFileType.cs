/*
 * Assigns import file kinds fixed integer codes (0, 8, 11, 12) and display labels through
 * Description attributes.
 */
using System.ComponentModel;

namespace IncidentReporter.API.Models
{
    public enum ImportFileType
    {
        [Description("Asset Not Used")]
        AssetUsage = 0,
        [Description("User")]
        Users = 12,
        [Description("Asset")]
        Assets = 8,
        [Description("Incidents")]
        Incidents = 11,
    }
}
