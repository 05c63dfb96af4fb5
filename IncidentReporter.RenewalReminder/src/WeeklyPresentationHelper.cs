/*
 * Builds a presentation report for one configured organisation and user, covering the last
 * GENERATE_REPORT_FOR_DAYS days, then announces the saved file on the notifications NSQ topic.
 * Settings are read and converted first. The BLL call then generates the file and returns its
 * path. Only after that succeeds is an event with the organisation id, date range and path pushed.
 * Any exception along the way is logged and swallowed.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.RenewalReminder.Models;
using Events = IncidentReporter.RenewalReminder.Models.Events;
using NLog;
using System;
using System.Configuration;
using System.Threading.Tasks;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class WeeklyPresentationHelper : PelrivoHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public async Task CallGeneratePresentation()
        {
            try
            {
                _logger.Info("[Presentation Job] Starting Generate Presentation Report Job");

                var conStr = AppConfig.Get("CONNECTION_STRING");
                var orgIdStr = AppConfig.Get("GALBETIA_ORG_ID");
                var userIdStr = AppConfig.Get("GALBETIA_USER_ID");
                var daysStr = AppConfig.Get("GENERATE_REPORT_FOR_DAYS");

                // Convert.ToInt32 returns 0 for a null setting and throws on non-numeric text; the
                // outer catch logs that.
                int orgId = Convert.ToInt32(orgIdStr);
                int userId = Convert.ToInt32(userIdStr);
                int days = Convert.ToInt32(daysStr);

				// Both bounds are UTC midnights with Kind set to Unspecified. With days = 7, the
				// range runs from midnight seven UTC days ago to today's UTC midnight.
				DateTime fromDate = DateTime.SpecifyKind(DateTime.UtcNow.AddDays(-days).Date, DateTimeKind.Unspecified);
				DateTime toDate = DateTime.SpecifyKind(DateTime.UtcNow.Date, DateTimeKind.Unspecified);

				var reqParams = new RequestParams
                {
                    OrgId = orgId,
                    CurentUserId = userId
                };

                var brirovelBLL = new BrirovelBLL(conStr, reqParams);

                var dto = new BrirovelPresentationRequestDTO
                {
                    FromDate = fromDate,
                    ToDate = toDate,
                    UserId = null
                };

                string filePath = await brirovelBLL.GeneratePresentationForUser(orgId, dto);

                _logger.Info("[Presentation Job] File successfully saved at : " + filePath);

                // The raw configuration string is sent as OrgId rather than the parsed int, and
                // both dates are formatted as yyyy-MM-dd.
                PushOcrNotification(orgIdStr, fromDate.ToString("yyyy-MM-dd"), toDate.ToString("yyyy-MM-dd"), filePath);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[Presentation Job] Error in Presentation Report Job");
            }
        }

        /// <summary>
        /// All four payload values are strings. This method has no catch, so a failed push reaches
        /// CallGeneratePresentation's catch after the file has already been saved.
        /// </summary>
        private static void PushOcrNotification(string orgId, string fromDate, string toDate, string filePath)
        {
            var eventObj = new IncidentReporter.DAL.Models.Event(Events.NOTIFICATION_FOR_WEEKLY_PRESENTATION_REPORT.ToString());

            eventObj.Add("OrgId", orgId);
            eventObj.Add("FromDate", fromDate);
            eventObj.Add("ToDate", toDate);
            eventObj.Add("FilePath", filePath);

            NsqHelper.AddToNSQ(eventObj, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);

            _logger.Info("[Presentation Job] Presentation Report | " + fromDate + " to " + toDate + " notification pushed | File Path=" + filePath);
        }
    }
}
