/*
 * Each command-line argument is the name of a job group and is matched against RemainderEvents
 * names; every group runs a fixed sequence of helpers. Some jobs are blocked on synchronously with
 * GetAwaiter().GetResult(), while others are collected in a per-argument pending list and waited
 * for with Task.WaitAll before the next argument starts. Before any arguments are read, Main loads
 * a .env file from the configured directory and registers a process-wide handler for unhandled
 * exceptions. ADMIN_SETUP takes the two arguments after it, and any unmatched argument is logged
 * as invalid.
 */
namespace IncidentReporter.RenewalReminder
{
    using IncidentReporter.RenewalReminder.Helpers;

    using NLog;
    using System;
	using System.Collections.Generic;
	using System.Configuration;
	using System.IO;
	using System.Threading.Tasks;
	using IncidentReporter.API.Helpers;

    using Models;
    public class Program : PelrivoHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
        public static void Main(string[] args)
        {
			// This runs before the try block and before the handler below is registered, so a
			// missing DIRECTORY_PATH or a failed .env load ends the process without going through
			// LogError.
			var directoryPath = ConfigurationManager.AppSettings["DIRECTORY_PATH"];
			var envFilePath = ".env";
			DotEnvLoader.Load(Path.Combine(directoryPath, envFilePath));

			// From here on, any exception that escapes, including the one rethrown at the end of
			// Main, is logged and ends the process with exit code 1.
			AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionTrapper;

			try
            {
				_logger.Debug("Process started.");
                // With no arguments the process ends normally after the debug line, so nothing
                // runs.
                if (args == null || args.Length == 0)
                {
                    _logger.Debug("No command line args passed.");
                    return;
                }

				// An index loop is used instead of foreach because ADMIN_SETUP moves i past the
				// arguments it takes.
				for (int i = 0; i < args.Length; i++)
				{
					_logger.Debug("Processing command line args" + args[i]);

					// Each argument has its own try, so one failing job group is logged and the
					// remaining arguments still run. Jobs started without waiting go into pending,
					// and the argument ends only when they have all finished.
					var pending = new List<Task>();
					try
					{
						// The match is an exact, case-sensitive comparison with the enum member's
						// name: "CRON_EXECUTE" matches, while "cron_execute" reaches the final
						// else and is logged as invalid.
						if (args[i].Equals(RemainderEvents.CRON_EXECUTE.ToString()))
						{
							// These five jobs run one after another in this order; because they
							// share the argument's try, an exception from one skips the jobs after
							// it in this group.
							var cronHelperObj = new CronHelper();
							cronHelperObj.CronExecution();
							var ptwAutoSuspendHelper = new PTWTemporarilySuspendingHelper();
							ptwAutoSuspendHelper.PTWTemporarilySuspendingExcecution();
							var ptwAutoCloseHelper = new PTWAutoCloseHelper();
							ptwAutoCloseHelper.PTWAutoCloseExecution();
							var workAutoClosehelper = new WorkPermitV2AutoCloseHelper();
							workAutoClosehelper.WorkPermitV2AutoCloseExecution();
							var ptwAutoStatusChangeHelper = new PTWAutoStatusChangeHelper();
							ptwAutoStatusChangeHelper.PTWAutoStatusChangeExecution();
						}

						else if (args[i].Equals(RemainderEvents.CRON_EXECUTE_FOR_PTW_CLOSURE.ToString()))
						{
							var ptwObj = new PtwNotificationReminderForClosing();
							ptwObj.ExecutePtwNotificationReminderForClosing();
						}
						else if (args[i].Equals(RemainderEvents.SIMPLE_EXECUTE.ToString()))
						{
							// The renewal, contract-expiry and three expired-email passes run in
							// sequence, each on its own helper object.
							var reminderHelperObj = new ReminderHelper();
							reminderHelperObj.SendRenewalReminder();

							var contractExpiryReminderHelperObj = new ContractExpiryReminderHelper();
							contractExpiryReminderHelperObj.ContractExpiryReminderExecute();
							var expiredEmailObj = new ExpiredEmail();
							expiredEmailObj.SendTodayExpiredEmail();
							new ExpiredEmail().SendTwoTodaysExpiredEmail();
							new ExpiredEmail().SendOneWeekExpiredEmail();
						}
						else if (args[i].Equals(RemainderEvents.HOURLY_EXECUTE.ToString()))
						{
							var assetMaintenanceObj = new AssetMaintenanceHelper();
							// Asset maintenance is finished before any of the stats work below
							// starts.
							assetMaintenanceObj.AssetMaintenanceExecution().GetAwaiter().GetResult();

							var ptwStatusStatsObj = new PtwStatsHelper();
							// This task and the others put in pending run alongside the following
							// jobs; they are waited for, and their exceptions logged, once the
							// argument's jobs have all started.
							pending.Add(ptwStatusStatsObj.PtwStatusStatsExecution());
							var ptwstatsActiveObj = new PtwStatsHelper();
							 ptwstatsActiveObj.AggregateAndInsertActivePtwStats();
							var ptwstatstotalobj = new PtwStatsHelper();
							pending.Add(ptwstatstotalobj.AggregateAndInsertTotalPtwStatsAsync());

							var usageIncidentHelperObj = new UsageIncidentHelper();
							// From here on the hourly jobs block in turn while the two pending
							// stats tasks keep running.
							usageIncidentHelperObj.ExecuteUsageIncidentCheck().GetAwaiter().GetResult();

							var safetyAlertEscalationHelperObj = new SafetyAlertEscalationHelper();
							safetyAlertEscalationHelperObj.ExecuteSafetyAlertEscalation().GetAwaiter().GetResult();

							var safetyAlertEhsSummaryEmailHelperObj = new SafetyAlertEhsSummaryEmailHelper();
							safetyAlertEhsSummaryEmailHelperObj.ExecuteHourlyReport();

							var ptwDailySummaryEmailHelperObj = new PtwDailySummaryEmailHelper();
							ptwDailySummaryEmailHelperObj.ExecutePtwDailySummaryEmail();

						}
						else if (args[i].Equals(RemainderEvents.MONTHLY_EXECUTE.ToString()))
						{
							var incidentStatsHelperObj = new IncidentStatsHelper();
							incidentStatsHelperObj.IncidentStatsExecution();

							var userGraphStatsObj = new UserGraphStats();
							userGraphStatsObj.UserGraphStatsExecution();

							var assetsStatsHelperObj = new AssetsStatsHelper();
							assetsStatsHelperObj.AssetsStatsExecution();
						}
						else if (args[i].Equals(RemainderEvents.MIDNIGHT_EXECUTE.ToString()))
						{
							var inspectionNextDueDateReminderHelperObj = new InspectionNextDueDateReminderHelper();
							// The inspection reminder, creation and auto-creation tasks may overlap
							// each other and the attendance stats; they are waited for at the end.
							pending.Add(inspectionNextDueDateReminderHelperObj.InspectionNextDueDateReminderExecuteAsync());

							var batchSchedulerHelperObj = new BatchSchedulerHelper();
							// The batch scheduler runs synchronously while the inspection reminder
							// task started above keeps running.
							batchSchedulerHelperObj.BatchSchedulerExecution();

							var userAttendanceStatsHelperObj = new UserAttendanceStatsHelper();
							pending.Add(userAttendanceStatsHelperObj.UserAttendanceStatsExecution());

							var inspectionNextCreationDayReminderHelperObj = new InspectionNextDueDateReminderHelper();
							pending.Add(inspectionNextCreationDayReminderHelperObj.NextInspectionCreationReminderExecuteAsync());

							var inspectionV2NextDueDateReminderHelperObj = new InspectionV2NextDueDateReminderHelper();
							pending.Add(inspectionV2NextDueDateReminderHelperObj.NextInspectionV2CreationReminderExecuteAsync());

							var autoInspectionCreationHelper = new InspectionNextDueDateReminderHelper();
							pending.Add(autoInspectionCreationHelper.AutoInspectionCreationAsync());

							var assetCertificationReminderHelperObj = new AssetCertificationReminderHelper();
							// This is the last job of the group; it blocks here, and then the
							// pending inspection and attendance tasks are waited for below.
							assetCertificationReminderHelperObj.ExecuteAssetCertificationRemindersAsync().GetAwaiter().GetResult();
						}
						else if (args[i].Equals(RemainderEvents.MINUTE_EXECUTE.ToString()))
						{
							var tasksReminderObj = new TaskReminderHelper();
							// The task reminder runs first and synchronously, before any of the
							// inspection or module reminders are started.
							tasksReminderObj.TaskReminderExecute();

							var inspectionReminderHelperObj = new InspectionReminderHelper();
							// The HIRA, PSSR and MOC reminders are started and waited for at the
							// end of the argument.
							inspectionReminderHelperObj.InspectionReminderExecuteAsync();

							var hiraReminderHelperObj = new HiraReminderHelper();
							pending.Add(hiraReminderHelperObj.HiraReminderExecuteAsync());

							var auditReminderHelperObj = new AuditReminderHelper();
							auditReminderHelperObj.AuditReminderExecuteAsync();

							var pssrReminderHelperObj = new PssrReminderHelper();
							pending.Add(pssrReminderHelperObj.PssrReminderExecuteAsync());

							var mocReminderHelperObj = new MocReminderHelper();
							pending.Add(mocReminderHelperObj.MocReminderExecuteAsync());

							var ptwPendingWithReminderHelperObj = new PtwPendingWithReminderHelper();
							ptwPendingWithReminderHelperObj.ExecutePtwPendingWithReminder();

						}
						else if (args[i].Equals(RemainderEvents.EMPLOYEE_KPI.ToString()))
						{
							var employeeKpiHelperObj = new EmployeeKpiHelper();
							employeeKpiHelperObj.EmployeeKpiCalculation().GetAwaiter().GetResult();
						}
						else if (args[i].Equals(RemainderEvents.PLANT_KPI.ToString()))
						{
							var plantKpiHelperObj = new PlantKpiHelper();
							plantKpiHelperObj.PlantKpiCalculation().GetAwaiter().GetResult();

							var dailySiteKpiHelperObj = new DailySiteKpiHelper();
							dailySiteKpiHelperObj.ExecuteDailySiteKpiCalculation().GetAwaiter().GetResult();

							var monthlySiteKpiHelperObj = new MonthlySiteKpiHelper();
							monthlySiteKpiHelperObj.ExecuteMonthlySiteKpiCalculation().GetAwaiter().GetResult();
						}
						else if (args[i].Equals(RemainderEvents.NOTIFICATION_QUEUE_PROCESSOR.ToString()))
						{
							var notificationQueueHelperObj = new NotificationQueueHelper();
							notificationQueueHelperObj.ProcessPendingNotifications();
						}
						else if (args[i].Equals(RemainderEvents.WEEKLY_SUMMARY.ToString()))
						{
							var weeklySummaryEmailHelperObj = new WeeklySummaryEmailHelper();
							weeklySummaryEmailHelperObj.WeeklySummaryEmail().GetAwaiter().GetResult();
						}
						else if (args[i].Equals(RemainderEvents.WEEKLY_REPORTS_REMINDERS.ToString()))
						{
							var sendWeeklyReportToUsersObj = new SendWeeklyReportToUsers();
							// The daily and weekly report arguments share this helper and differ
							// only in the ReportType they pass.
							pending.Add(sendWeeklyReportToUsersObj.ExecuteSendingWeeklyReportToUsersAsync(DAL.Models.ReportType.Weekly));
						}

						else if (args[i].Equals(RemainderEvents.DAILY_REPORTS_REMINDERS.ToString()))
						{
							var sendWeeklyReportToUsersObj = new SendWeeklyReportToUsers();
							// This is the same helper as the weekly branch, with ReportType.Daily.
							pending.Add(sendWeeklyReportToUsersObj.ExecuteSendingWeeklyReportToUsersAsync(DAL.Models.ReportType.Daily));
						}
						else if (args[i].Equals(RemainderEvents.TASK_ESCALATIONS.ToString()))
						{
							var actionTrackerEscalationHelper = new ActionTrackerEscalationHelper();
							// Waited for at the end of the argument, so every escalation is queued
							// before Main returns.
							pending.Add(actionTrackerEscalationHelper.ExecuteActionTrackerEscalation());
						}
						else if (args[i].Equals(RemainderEvents.MONTHLY_SUMMARY.ToString()))
						{
							var monthlyReportEmailHelperObj = new MonthlyReportEmailHelper();
							monthlyReportEmailHelperObj.MonthlyReportEmail().GetAwaiter().GetResult();
						}
						else if (args[i].Equals(RemainderEvents.HALF_HOURLY_EXECUTE.ToString()))
						{
							var workInjuryReminderHelperObj = new WorkInjuryReminderHelper();
							workInjuryReminderHelperObj.WorkInjuryReminderExecution().GetAwaiter().GetResult();
						}
						else if (args[i].Equals(RemainderEvents.HEALTH_RECORDS_CRON.ToString()))
						{
							var draftHealthRecordsReminderHelperObj = new DraftHealthRecordsReminderHelper();
							draftHealthRecordsReminderHelperObj.ExecuteDraftHealthRecordsReminder().GetAwaiter().GetResult();
						}

						// BATCH ATTENDANCE CRON - OCR-based batch attendance processing
						else if (args[i].Equals(RemainderEvents.BATCH_ATTENDANCE_CRON.ToString()))
						{
							var batchAttendanceOcrBackgroundHelperObj = new BatchAttendanceOcrBackgroundHelper();
							batchAttendanceOcrBackgroundHelperObj.ProcessBatchAttendanceAsync().GetAwaiter().GetResult();
						}

						// weekly presentation CRON - Weekly presentation generation
						else if (args[i].Equals(RemainderEvents.PRESENTATION_CRON.ToString()))
						{
							var weeklyPresentationHelperObj = new WeeklyPresentationHelper();
							weeklyPresentationHelperObj.CallGeneratePresentation().GetAwaiter().GetResult();
						}
						else if (args[i].Equals(RemainderEvents.BATCH_REMINDER_CRON.ToString()))
						{
							var batchReminderHelperObj = new BatchReminderHelper();
							batchReminderHelperObj.ProcessBatchReminders().GetAwaiter().GetResult();
						}
						else if (args[i].Equals(RemainderEvents.WORK_PERMIT_V2_LIFECYCLE_AUTO_CLOSE.ToString()))
						{
							var lifecycleAutoClose = new WorkPermitV2LifecycleAutoCloseHelper();
							lifecycleAutoClose.WorkPermitV2LifecycleAutoCloseExecution();
						}
						else if (args[i].Equals(RemainderEvents.ADMIN_SETUP.ToString()) && i + 2 < args.Length)
						{
							// The admin portal's first user: ADMIN_SETUP <email> <password> (the two
							// arguments after it are taken here, not run as events).
							int adminUserId = new IncidentReporter.API.BLL.AdminBll(IncidentReporter.API.Handlers.AppConfig.Get("CONNECTION_STRING"))
								.SeedAdminSetupAsync(args[i + 1], args[i + 2]).GetAwaiter().GetResult();
							// This is reached only when at least two arguments follow; with fewer,
							// ADMIN_SETUP falls through to the invalid-argument branch.
							Console.WriteLine("Admin portal user " + adminUserId + " (" + args[i + 1] + ") set up with the Admin role.");
							i += 2;
						}
						else {
							// An unknown argument is only logged, and the loop moves on to the
							// next one.
							_logger.Error("Invalid command line argument: " + args[i]);
						}
					}
					catch(Exception ex)
					{
						// After the message, the full exception is logged too; tasks already added
						// to pending before the failure are still waited for below.
						_logger.Error(ex.Message);
						LogError(ex);
					}

					try
					{
						// WaitAll returns once every pending task has finished and throws an
						// AggregateException if any of them failed; an empty list returns at once.
						Task.WaitAll(pending.ToArray());
					}
					catch(Exception ex)
					{
						_logger.Error(ex.Message);
						LogError(ex);
					}
				}
			

			}
			catch(Exception ex)
            {
                // Only failures outside the per-argument handlers reach this block; they are
                // logged and rethrown, so the process ends through the unhandled-exception
                // handler.
                _logger.Error(ex.Message);
				LogError(ex);
				throw;
			}

		}

		/// <summary>
		/// Logs the exception that was not handled anywhere else and ends the process with exit
		/// code 1, without running any remaining arguments.
		/// </summary>
		private static void UnhandledExceptionTrapper(object sender, UnhandledExceptionEventArgs e)
		{
			LogError((Exception)e.ExceptionObject);
			Environment.Exit(1);
		}
	}

}
