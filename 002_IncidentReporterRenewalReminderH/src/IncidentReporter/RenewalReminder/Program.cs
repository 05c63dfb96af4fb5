namespace IncidentReporter.RenewalReminder
{
    using IncidentReporter.RenewalReminder.Helpers;

    using NLog;
    using System;
	using System.Configuration;
	using System.IO;

    using Models;
    public class Program : PelrivoHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
        public static void Main(string[] args)
        {
			var directoryPath = ConfigurationManager.AppSettings["DIRECTORY_PATH"];
			var envFilePath = ".env";
			// The .env file is loaded before anything else so helpers built below can read
			// settings from it; DIRECTORY_PATH must be set, since Path.Combine throws on a null
			// path.
			DotEnvLoader.Load(Path.Combine(directoryPath, envFilePath));

			// Registered after the .env load, so a failure while loading is not logged by this
			// handler.
			AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionTrapper;

			try
            {
				_logger.Debug("Process started.");
                // Running with no arguments does nothing and exits normally.
                if (args == null || args.Length == 0)
                {
                    _logger.Debug("No command line args passed.");
                    return;
                }

				// Arguments run in the order given, and a repeated argument runs its jobs again.
				for (int i = 0; i < args.Length; i++)
				{
					_logger.Debug("Processing command line args" + args[i]);

					// Each argument has its own try, so one failing job group is logged and the
					// remaining arguments still run.
					try
					{
						// Names are matched against the RemainderEvents member names exactly, so
						// case and spelling must match.
						if (args[i].Equals(RemainderEvents.CRON_EXECUTE.ToString()))
						{
							// These five jobs run one after another, and each starts only when the
							// previous one has returned.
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
							assetMaintenanceObj.AssetMaintenanceExecution();

							var l1PtwtatsObj = new PtwStatsHelper();
							// This task and the others discarded with "_ =" are not awaited, so
							// they run alongside the following jobs and may still be running when
							// Main returns. Their exceptions skip the catch below.
							_ = l1PtwtatsObj.PtwStatusStatsExecution().ConfigureAwait(false);
							var ptwstatsActiveObj = new PtwStatsHelper();
							 // Synchronous, unlike its neighbours, so it finishes before the total
							 // stats job starts.
							 ptwstatsActiveObj.AggregateAndInsertActivePtwStats();
							var ptwstatstotalobj = new PtwStatsHelper();
							_ = ptwstatstotalobj.AggregateAndInsertTotalPtwStatsAsync();

							var usageIncidentHelperObj = new UsageIncidentHelper();
							usageIncidentHelperObj.ExecuteUsageIncidentCheck();

							var safetyAlertEscalationHelperObj = new SafetyAlertEscalationHelper();
							safetyAlertEscalationHelperObj.ExecuteSafetyAlertEscalation();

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
							// The inspection reminder, creation and auto-creation tasks are not
							// awaited and may overlap each other and the attendance stats.
							_ = inspectionNextDueDateReminderHelperObj.InspectionNextDueDateReminderExecuteAsync();

							var batchSchedulerHelperObj = new BatchSchedulerHelper();
							batchSchedulerHelperObj.BatchSchedulerExecution();

							var userAttendanceStatsHelperObj = new UserAttendanceStatsHelper();
							_= userAttendanceStatsHelperObj.UserAttendanceStatsExecution().ConfigureAwait(false);

							var inspectionNextCreationDayReminderHelperObj = new InspectionNextDueDateReminderHelper();
							_ = inspectionNextCreationDayReminderHelperObj.NextInspectionCreationReminderExecuteAsync();

							var inspectionV2NextDueDateReminderHelperObj = new InspectionV2NextDueDateReminderHelper();
							_ = inspectionV2NextDueDateReminderHelperObj.NextInspectionV2CreationReminderExecuteAsync();

							var autoInspectionCreationHelper = new InspectionNextDueDateReminderHelper();
							_ = autoInspectionCreationHelper.AutoInspectionCreationAsync();

							var assetCertificationReminderHelperObj = new AssetCertificationReminderHelper();
							// Blocking on the result keeps the process alive until certificate
							// reminders finish, and lets their exceptions reach the per-argument
							// catch.
							assetCertificationReminderHelperObj.ExecuteAssetCertificationRemindersAsync().GetAwaiter().GetResult();
						}
						else if (args[i].Equals(RemainderEvents.MINUTE_EXECUTE.ToString()))
						{
							var tasksReminderObj = new TaskReminderHelper();
							tasksReminderObj.TaskReminderExecute();

							var inspectionReminderHelperObj = new InspectionReminderHelper();
							// Only TaskReminderExecute is synchronous here; the module reminders
							// after it are started and not awaited.
							_ = inspectionReminderHelperObj.InspectionReminderExecuteAsync();

							var hiraReminderHelperObj = new HiraReminderHelper();
							_ = hiraReminderHelperObj.HiraReminderExecuteAsync();

							var auditReminderHelperObj = new AuditReminderHelper();
							_ = auditReminderHelperObj.AuditReminderExecuteAsync();

							var pssrReminderHelperObj = new PssrReminderHelper();
							_ = pssrReminderHelperObj.PssrReminderExecuteAsync();

							var mocReminderHelperObj = new MocReminderHelper();
							_ = mocReminderHelperObj.MocReminderExecuteAsync();

							var ptwPendingWithReminderHelperObj = new PtwPendingWithReminderHelper();
							ptwPendingWithReminderHelperObj.ExecutePtwPendingWithReminder();

						}
						else if (args[i].Equals(RemainderEvents.EMPLOYEE_KPI.ToString()))
						{
							var employeeKpiHelperObj = new EmployeeKpiHelper();
							employeeKpiHelperObj.EmployeeKpiCalculation();
						}
						else if (args[i].Equals(RemainderEvents.PLANT_KPI.ToString()))
						{
							var plantKpiHelperObj = new PlantKpiHelper();
							plantKpiHelperObj.PlantKpiCalculation();

							var dailySiteKpiHelperObj = new DailySiteKpiHelper();
							dailySiteKpiHelperObj.ExecuteDailySiteKpiCalculation();

							var monthlySiteKpiHelperObj = new MonthlySiteKpiHelper();
							monthlySiteKpiHelperObj.ExecuteMonthlySiteKpiCalculation();
						}
						else if (args[i].Equals(RemainderEvents.NOTIFICATION_QUEUE_PROCESSOR.ToString()))
						{
							var notificationQueueHelperObj = new NotificationQueueHelper();
							notificationQueueHelperObj.ProcessPendingNotifications();
						}
						else if (args[i].Equals(RemainderEvents.WEEKLY_SUMMARY.ToString()))
						{
							var weeklySummaryEmailHelperObj = new WeeklySummaryEmailHelper();
							weeklySummaryEmailHelperObj.WeeklySummaryEmail();
						}
						else if (args[i].Equals(RemainderEvents.WEEKLY_REPORTS_REMINDERS.ToString()))
						{
							var sendWeeklyReportToUsersObj = new SendWeeklyReportToUsers();
							// The daily and weekly report arguments call the same method and
							// differ only in the ReportType they pass.
							_ = sendWeeklyReportToUsersObj.ExecuteSendingWeeklyReportToUsersAsync(DAL.Models.ReportType.Weekly);
						}

						else if (args[i].Equals(RemainderEvents.DAILY_REPORTS_REMINDERS.ToString()))
						{
							var sendWeeklyReportToUsersObj = new SendWeeklyReportToUsers();
							_ = sendWeeklyReportToUsersObj.ExecuteSendingWeeklyReportToUsersAsync(DAL.Models.ReportType.Daily);
						}
						else if (args[i].Equals(RemainderEvents.TASK_ESCALATIONS.ToString()))
						{
							var actionTrackerEscalationHelper = new ActionTrackerEscalationHelper();
							// Not awaited, so Main can return while escalations are still being
							// queued.
							_ = actionTrackerEscalationHelper.ExecuteActionTrackerEscalation();
						}
						else if (args[i].Equals(RemainderEvents.MONTHLY_SUMMARY.ToString()))
						{
							var monthlyReportEmailHelperObj = new MonthlyReportEmailHelper();
							monthlyReportEmailHelperObj.MonthlyReportEmail();
						}
						else if (args[i].Equals(RemainderEvents.HALF_HOURLY_EXECUTE.ToString()))
						{
							var workInjuryReminderHelperObj = new WorkInjuryReminderHelper();
							workInjuryReminderHelperObj.WorkInjuryReminderExecution();
						}
						else if (args[i].Equals(RemainderEvents.HEALTH_RECORDS_CRON.ToString()))
						{
							var draftHealthRecordsReminderHelperObj = new DraftHealthRecordsReminderHelper();
							draftHealthRecordsReminderHelperObj.ExecuteDraftHealthRecordsReminder();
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
						else {
							_logger.Error("Invalid command line argument: " + args[i]);
						}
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
                _logger.Error(ex.Message);
				LogError(ex);
				// Rethrown so the unhandled exception handler logs it again and ends the process
				// with exit code 1.
				throw;
			}

		}

		/// <summary>
		/// Logs any exception that reaches the AppDomain, including ones from threads other than
		/// Main, and ends the process with exit code 1.
		/// </summary>
		private static void UnhandledExceptionTrapper(object sender, UnhandledExceptionEventArgs e)
		{
			LogError((Exception)e.ExceptionObject);
			Environment.Exit(1);
		}
	}

}
