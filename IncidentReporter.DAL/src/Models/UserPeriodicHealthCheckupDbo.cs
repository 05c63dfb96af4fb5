/*
 * Stored periodic health checkup for a user: base audit fields, UID, user, process, site and
 * organisation ids, an optional department and checkup type, a data string and a date.
 */
using System;

namespace IncidentReporter.DAL.Models
{
public class UserPeriodicHealthCheckupDbo : BaseAuditEntity
{
	public string Uid { get; set; }
	
	public int UserId { get; set; }
	
	public int ProcessId { get; set; }

	public int SiteId { get; set; }
	
	public int? DepartmentId { get; set; }
	
	public int OrgId { get; set; }
	
	public int? HealthCheckupType { get; set; }
	
	public string CheckupData { get; set; }
	
	public DateTime? CheckupDate { get; set; }
}
}
