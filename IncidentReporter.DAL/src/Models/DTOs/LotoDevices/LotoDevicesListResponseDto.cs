/*
 * Returns one batch of LotoDevices records with a TotalRecords count that is set separately from
 * the list.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.LotoDevices
{
    public class LotoDevicesListResponseDto
    {
        public List<LotoDevicesResponseDto> LotoDevicesList { get; set; }
        public int TotalRecords { get; set; }
    }
}
