/*
 * For one organisation, collects the training course batches that each report recipient has not
 * completed. Recipients are pooled from all report configurations and reduced to distinct user
 * ids. All their batches are fetched in a single repository call, and each user's non-completed
 * batches are mapped to DTOs. Logging goes through the inherited LogInfo/LogError and two static
 * NLog loggers.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.RenewalReminder.Helpers
{
	public class WeeklyReminderForTrainingModule: PelrivoHelper
	{
		private readonly string _connectionString;
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Named logger that receives unhandled errors from the catch below, in addition to
		/// LogError.
		/// </summary>
		private static readonly Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
		public WeeklyReminderForTrainingModule(string connectionString = null)
		{
			// A null argument falls back to the CONNECTION_STRING setting; the value is fixed for
			// the instance's lifetime.
			_connectionString = connectionString ?? AppConfig.Get("CONNECTION_STRING");
		}

		
		/// <summary>
		/// Returns the unfinished course batches for each recipient user, keyed by user id; on any
		/// error it returns whatever was built so far.
		/// </summary>
		public Dictionary<int, List<WeeklyReminderReportTrainingDTO>> ExecuteWeeklyReminderForTrainingModule(int orgId,List<ReportConfigurationDBO> configuration )
		{
			

			// Declared outside the try so that the final return can still reach it after an
			// exception has been caught.
			var pendingCoursesByUser = new Dictionary<int, List<WeeklyReminderReportTrainingDTO>>();

			try
			{
				LogInfo($"Starting WeeklyReminderForTrainingModule for OrgId: {orgId}",null,nameof(this.ExecuteWeeklyReminderForTrainingModule));

				var coursesRepo = new CoursesRepo(_connectionString);

				// Users are pooled across all configurations and modules; a null UsersByMimetoRoleId
				// or list inside it throws.
				var recipientUsers = configuration
					.SelectMany(cfg => cfg.UsersByMimetoRoleId.Values)
					.SelectMany(userList => userList)
					.ToList();
				LogInfo($"Total users fetched from configuration: {recipientUsers.Count}",null,nameof(this.ExecuteWeeklyReminderForTrainingModule));

				// Users without an Id are skipped, and duplicates are removed so each user gets
				// one entry.
				var userIds = recipientUsers
					.Where(u => u.Id.HasValue)
					.Select(u => u.Id.Value)
					.Distinct()
					.ToList();
				LogInfo($"Valid user IDs to process: {userIds.Count}",null,nameof(this.ExecuteWeeklyReminderForTrainingModule));

				// An empty id list returns before any database call is made.
				if (!userIds.Any())
				{
					_logger.Warn($"No valid user IDs found for OrgId {orgId}. Returning empty result.");
					return pendingCoursesByUser;
				}
				// One query for all users, filtered per user in memory below.
				var allBatches = coursesRepo.GetBatchesWhereUserIsParticipant(userIds, orgId);
				LogInfo($"Fetched {allBatches.Count} course batches from DB for OrgId {orgId}",null,nameof(this.ExecuteWeeklyReminderForTrainingModule));

				// Iterating over the distinct ids keeps output order and uniqueness: each user is
				// written at most once.
				foreach (var userId in userIds)
				{
					var pendingBatchesForUser = allBatches
						.Where(course =>
							course.BatchParticipantUserId == userId &&
							course.ParticipantStatus!= ParticipantCourseStatus.Completed)
						.ToList();

					if (pendingBatchesForUser.Any())
					{
						var courseDTOs = new List<WeeklyReminderReportTrainingDTO>();

						foreach (var course in pendingBatchesForUser)
						{
							// Each .Value here throws InvalidOperationException when the column is
							// null. Splitting StringSiteIds turns "3, 7,,12" into [3, 7, 12],
							// while a non-numeric entry throws FormatException. Either exception
							// leaves this loop for the catch, so users not yet processed are
							// missing from the result.
							var weeklyReminderDTO = new WeeklyReminderReportTrainingDTO
							{
								CourseId = course.CourseId,
								CourseName = course.CourseName,
								BatchId = course.BatchId.Value,
								IsOnlineTraining = course.IsOnlineTraining.Value,
								SiteIds = !string.IsNullOrWhiteSpace(course.StringSiteIds)
										? course.StringSiteIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
																		.Select(s => int.Parse(s.Trim()))
																		.ToList()
										: new List<int>(),
								SiteNames = course.SiteNames,
								CreatedByName = course.CreatedByName,
								CreatedOn = course.CreatedOn,
								OrganisationId = course.OrganisationId.Value,
								BatchStatus = course.BatchStatus,
								ParticipantStatus =(ParticipantCourseStatus) course.ParticipantStatus.Value
							};
						
							courseDTOs.Add(weeklyReminderDTO);
						}

						if (courseDTOs.Any())
						{
							// Users with no pending batches get no key at all.
							pendingCoursesByUser[userId] = courseDTOs;
						}
					}
				}

				
				LogInfo($"WeeklyReminderForTrainingModule completed for OrgId {orgId}. Users with pending courses: {pendingCoursesByUser.Count}",null,nameof(this.ExecuteWeeklyReminderForTrainingModule));
			}
			catch (Exception ex)
			{
				// The error goes to both the ExceptionLogger and LogError; the exception is not
				// rethrown, and execution continues to the return below.
				_exceptionLogger.Error(ex, "Unhandled error in ExecuteWeeklyReminderForTrainingModule for OrgId {0}", orgId);
				LogError(ex, null, nameof(this.ExecuteWeeklyReminderForTrainingModule));
			}

			return pendingCoursesByUser;
		}

	}

}
