/*
 * Holds a user's last sign-in and app-open times, app and portal versions, last actions and last
 * login IP. UserHistoryDBO is the stored row with its own id and user id. UserHistoryDTO carries
 * the same fields without those ids and adds a device list.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class UserHistoryDBO
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public DateTime? LastSignedApp { get; set; }
        public DateTime? LastOpenedApp { get; set; }
        public DateTime? LastSignedPortal { get; set; }
        public string PortalVersion { get; set; }
        public string AppVersion { get; set; }
        public string LastActionApp { get; set; }
        public string LastActionPortal { get; set; }
        public string LastLoginIp { get; set; }
    }

    public class UserHistoryDTO
    {
        public DateTime? LastSignedApp { get; set; }
        public DateTime? LastOpenedApp { get; set; }
        public DateTime? LastSignedPortal { get; set; }
        public string PortalVersion { get; set; }
        public string AppVersion { get; set; }
        public string LastActionApp { get; set; }
        public string LastActionPortal { get; set; }
        public string LastLoginIp { get; set; }
        /// <summary>
        /// Devices starts as an empty list, so it can be enumerated without a null check unless it
        /// is set to null.
        /// </summary>
        public List<DeviceDTO> Devices { get; set; } = new List<DeviceDTO>();
    }

    /// <summary>
    /// One device, described by manufacturer, model and version strings.
    /// </summary>
    public class DeviceDTO
    {
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Version { get; set; }
    }
}
