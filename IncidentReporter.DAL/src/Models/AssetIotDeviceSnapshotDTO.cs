/*
 * Data carrier holding one optional device value, unset by default.
 */
namespace IncidentReporter.DAL.Models
{
    public class AssetIotDeviceSnapshotDTO
    {
        /// <summary>
        /// Stays null until assigned; check before dereferencing.
        /// </summary>
        public AssociateMapMyIndiaIotDeviceInitialValueDTO MapMyIndiaDevice { get; set; } = null;
    }
}
