/*
 * Request body that attaches an IoT device by id and type; the nested object carries optional
 * starting readings for that kind of device.
 */
namespace IncidentReporter.DAL.Models
{
    public class AssociateIotDeviceRequestDTO
    {
        public int DeviceId { get; set; }
        public IotDeviceTypes DeviceType { get; set; }
        public AssociateMapMyIndiaIotDeviceInitialValueDTO MapMyIndiaDevice { get; set; }
    }

    public class AssociateMapMyIndiaIotDeviceInitialValueDTO
    {
        /// <summary>
        /// Both readings are nullable, so a missing reading stays null and does not become zero.
        /// </summary>
        public decimal? OdometerStartReading { get; set; }
        public decimal? UptimeStartReading { get; set; }
    }
}
