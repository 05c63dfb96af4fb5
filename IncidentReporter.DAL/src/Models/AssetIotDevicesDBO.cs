/*
 * Stores one link between an asset and an IoT device within an organisation, with a snapshot of
 * the device kept as a string and creation and modification times.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class AssetIotDevicesDBO
    {
        public int Id { get; set; }
        /// <summary>
        /// A new instance starts as Active unless a caller sets another RecordStatus.
        /// </summary>
        public RecordStatus Status { get; set; } = RecordStatus.Active;
        public int OrganisationId { get; set; }
        public int AssetId {  get; set; }
        public int DeviceId { get; set; }
        public IotDeviceTypes DeviceType { get; set; }
        public string DeviceSnapshot { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
    }
}
