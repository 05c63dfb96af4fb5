/*
 * Builds and queues a weekly safety summary email for every organisation that has summary emails
 * turned on. It loads all activity data and all recipient lists up front on one shared MySQL
 * connection, then builds the emails in memory. Each organisation's data goes into one HTML
 * template, filled once with organisation-wide figures for role-based recipients and once per
 * user, limited to that user's sites, for site-based recipients. The notifications are then
 * de-duplicated per user and organisation and pushed as one serialized batch to an NSQ topic. Each
 * email body is built by text replacement of {Placeholder} tokens and of marked regions inside
 * HTML comments.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.RenewalReminder.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// OrganisationSummaryEmail is the only public member; every other method here is private and
    /// reached from it.
    /// </summary>
    public class OrganisationSummaryEmailHelper : PelrivoHelper
    {
        /// <summary>
        /// Order matters: date ranges, then org IDs, then bulk data and user mappings, then
        /// in-memory email building, then one send. An exception anywhere before
        /// SendSummaryNotifications means nothing is queued for any organisation.
        /// </summary>
        public async Task OrganisationSummaryEmail()
        {
            // AppSettings returns null for a missing key, so a missing CONNECTION_STRING throws
            // NullReferenceException here, before any logging.
            string connectionString = ConfigurationManager.AppSettings["CONNECTION_STRING"].ToString();

            // This one connection is handed to every repository created below and is disposed when
            // the method ends.
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                LogInfo("Starting organisation summary email process...");

                try
                {
                    // Get date ranges
                    var dateRanges = GetWeekDateRanges();
                    // The whole dateRanges object is also passed to the template builders, which
                    // print these four dates.
                    var currentWeekStart = dateRanges.CurrentWeekStart;
                    var currentWeekEnd = dateRanges.CurrentWeekEnd;
                    var nextWeekStart = dateRanges.NextWeekStart;
                    var nextWeekEnd = dateRanges.NextWeekEnd;

                    // Get all organizations with weekly summary email enabled
                    OrganisationRepo orgRepo = new OrganisationRepo(conn);
                    // A null or empty result ends the run early, with no user lookups and no NSQ
                    // message.
                    List<int> orgIds = await orgRepo.GetOrgIdsWithSummaryEmailsEnabled();

                    if (orgIds == null || !orgIds.Any())
                    {
                        LogInfo("No organisations found with summary emails enabled.");
                        return;
                    }

                    LogInfo($"Found {orgIds.Count} organisations with summary emails enabled.");

                    // Both loads cover every organisation at once, so the loop below does no
                    // database work.
                    var bulkData = await GetBulkSummaryData(conn, orgIds, currentWeekStart, currentWeekEnd, nextWeekStart, nextWeekEnd);
                    var userMappings = await GetUserMappings(conn, orgIds);
                    var allNotifications = new List<SummaryEmailNotification>();

                    // Process each organization
                    foreach (var orgId in orgIds)
                    {
                        // GetBulkSummaryData returns one entry per ID in orgIds, so this normally
                        // finds a match; an organisation without an entry gets no emails.
                        var orgData = bulkData.FirstOrDefault(x => x.OrganisationId == orgId);

                        if (orgData != null)
                        {
                            // Process role-based users first
                            var roleUsers = userMappings.RoleBasedUsers.Where(u => u.OrganisationId == orgId).ToList();
                            // The role-based template is built once per organisation and shared by
                            // all its role-based users; only {DisplayName} differs between them.
                            if (roleUsers.Any())
                            {
                                var roleTemplate = ConstructRoleBasedEmailTemplate(orgData, dateRanges);
                                foreach (var user in roleUsers)
                                {
                                    // Role-based notifications are added before site-based ones.
                                    // SendSummaryNotifications keeps the first entry for each user
                                    // and organisation, so a user found in both lists receives the
                                    // role-based email.
                                    allNotifications.Add(new SummaryEmailNotification
                                    {
                                        UserId = user.UserId,
                                        UserEmail = user.Email,
                                        OrganisationId = orgId,
                                        EmailBody = roleTemplate.Replace("{DisplayName}", Encode(user.DisplayName)),
                                        EmailType = "RoleBased"
                                    });
                                }
                            }

                            // Process site-based users
                            var siteUserGroups = userMappings.SiteBasedUsers
                                .Where(u => u.OrganisationId == orgId)
                                .GroupBy(u => u.UserId)
                                .ToList();

                            // Grouping by UserId turns a user's several site rows into one email.
                            // For example, rows (user 5, site 10) and (user 5, site 12) give one
                            // notification covering sites 10 and 12.
                            foreach (var userGroup in siteUserGroups)
                            {
                                var userId = userGroup.Key;
                                var userSites = userGroup.ToList();
                                // Email and display name come from the first row of the group.
                                var primaryUser = userSites.First();

                                // Create multi-site summary for this user
                                var userSiteIds = userSites.Select(s => s.SiteId).ToList();
                                // Unlike the role-based template, the site template is rebuilt per
                                // user because its counts and tables depend on that user's own set
                                // of sites.
                                var userSiteData = GetUserMultiSiteSummaryData(orgData, userSiteIds);

                                var siteTemplate = ConstructMultiSiteEmailTemplate(orgData, userSiteData, dateRanges);

                                allNotifications.Add(new SummaryEmailNotification
                                {
                                    UserId = userId,
                                    UserEmail = primaryUser.Email,
                                    OrganisationId = orgId,
                                    EmailBody = siteTemplate.Replace("{DisplayName}", Encode(primaryUser.DisplayName)),
                                    EmailType = "SiteBased"
                                });
                            }
                        }
                    }

                    // All organisations' notifications go out together in one call, after every
                    // email body has been built.
                    await SendSummaryNotifications(allNotifications);

                    LogInfo($"Summary email process completed. Total notifications: {allNotifications.Count}");
                }
                catch (Exception ex)
                {
                    // Only the message is logged; the rethrow passes the full exception to the
                    // caller.
                    LogError($"Error in OrganisationSummaryEmail: {ex.Message}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Narrows the organisation-wide lists to the given site IDs. Each item's site ID is read
        /// with .Value where it is nullable, so a null there throws InvalidOperationException.
        /// </summary>
        private UserMultiSiteSummaryData GetUserMultiSiteSummaryData(OrganisationSummaryData orgData, List<int> userSiteIds)
        {
            // Site names keep the order of orgData.Sites. For example, sites North and South give
            // a SiteNamesDisplay of "North, South". IDs with no matching site add no name.
            var userSiteNames = orgData.Sites
                .Where(s => userSiteIds.Contains(s.Id.Value))
                .Select(s => s.LocationName)
                .ToList();

            // A null source list becomes an empty list, so the Count and Any calls later never
            // meet null.
            return new UserMultiSiteSummaryData
            {
                SiteNames = userSiteNames,
                SiteNamesDisplay = string.Join(", ", userSiteNames),
                SafetyAlertsClosed = orgData.SafetyAlertsClosed?.Where(x => userSiteIds.Contains(x.LocationId.Value)).ToList()
                    ?? new List<IncidentDBO>(),
                ActionTrackersClosed = orgData.ActionTrackersClosed?.Where(x => userSiteIds.Contains(x.SiteId)).ToList()
                    ?? new List<TaskByIdDTO>(),
                InspectionsApproved = orgData.InspectionsApproved?.Where(x => userSiteIds.Contains(x.SiteId)).ToList()
                    ?? new List<InspectionResponseDBO>(),
                MOCsApproved = orgData.MOCsApproved?.Where(x => userSiteIds.Contains(x.SiteId.Value)).ToList()
                    ?? new List<MocDBO>(),
                HIRAsApproved = orgData.HIRAsApproved?.Where(x => userSiteIds.Contains(x.SiteId.Value)).ToList()
                    ?? new List<RiskAssessmentResponseDTO>(),
                TrainingCompleted = orgData.TrainingCompleted?.Where(x => userSiteIds.Contains(x.SiteId.Value)).ToList()
                    ?? new List<CourseBatchesDBO>(),
                ActionTrackersDue = orgData.ActionTrackersDue?.Where(x => userSiteIds.Contains(x.SiteId)).ToList()
                    ?? new List<TaskByIdDTO>(),
                InspectionsDue = orgData.InspectionsDue?.Where(x => userSiteIds.Contains(x.SiteId)).ToList()
                    ?? new List<InspectionResponseDBO>()
            };
        }

        /// <summary>
        /// Same template as the role-based email, but scoped to one user's sites, with the site
        /// line shown.
        /// </summary>
        private string ConstructMultiSiteEmailTemplate(OrganisationSummaryData orgData, UserMultiSiteSummaryData userSiteData, WeekDateRanges dateRanges)
        {
            string htmlTemplate = GetEmailTemplate();

            // {SiteName} and {LocationName} both get the joined list of site names, and "block"
            // makes the site information element visible.
            htmlTemplate = htmlTemplate.Replace("{OrganisationName}", Encode(orgData.OrganisationName))
                .Replace("{SiteName}", Encode(userSiteData.SiteNamesDisplay))
                .Replace("{LocationName}", Encode(userSiteData.SiteNamesDisplay))
                .Replace("{WeekStartDate}", dateRanges.CurrentWeekStart.ToString("MMM dd, yyyy"))
                .Replace("{WeekEndDate}", dateRanges.CurrentWeekEnd.ToString("MMM dd, yyyy"))
                .Replace("{NextWeekStartDate}", dateRanges.NextWeekStart.ToString("MMM dd, yyyy"))
                .Replace("{NextWeekEndDate}", dateRanges.NextWeekEnd.ToString("MMM dd, yyyy"))
                .Replace("{SiteInfoDisplay}", "block");

            // Counts come from the filtered lists, so they always match the rows in the tables
            // that follow.
            htmlTemplate = ReplaceMultiSiteCountPlaceholders(htmlTemplate, userSiteData);
            // Pass true for isMultiSite parameter
            htmlTemplate = ReplaceTableData(htmlTemplate, userSiteData, false, true);

            return htmlTemplate;
        }

        private string ReplaceMultiSiteCountPlaceholders(string template, UserMultiSiteSummaryData userSiteData)
        {
            // Each placeholder gets the size of the matching filtered list; for example, 3 alerts
            // at the user's sites print as "3".
            return template.Replace("{SafetyAlertsClosedCount}", userSiteData.SafetyAlertsClosed.Count.ToString())
                .Replace("{ActionTrackersClosedCount}", userSiteData.ActionTrackersClosed.Count.ToString())
                .Replace("{InspectionsApprovedCount}", userSiteData.InspectionsApproved.Count.ToString())
                .Replace("{MOCsApprovedCount}", userSiteData.MOCsApproved.Count.ToString())
                .Replace("{HIRAsApprovedCount}", userSiteData.HIRAsApproved.Count.ToString())
                .Replace("{TrainingCompletedCount}", userSiteData.TrainingCompleted.Count.ToString())
                .Replace("{ActionTrackersDueCount}", userSiteData.ActionTrackersDue.Count.ToString())
                .Replace("{InspectionsDueCount}", userSiteData.InspectionsDue.Count.ToString());
        }

        /// <summary>
        /// Runs eleven repository queries per organisation and packages them, including a per-site
        /// breakdown, into one OrganisationSummaryData.
        /// </summary>
        private async Task<List<OrganisationSummaryData>> GetBulkSummaryData(MySqlConnection conn, List<int> orgIds, DateTime currentWeekStart, DateTime currentWeekEnd, DateTime nextWeekStart, DateTime nextWeekEnd)
        {
            // Results are appended in await order, which matches orgIds order.
            var result = new List<OrganisationSummaryData>();
            // One task is created per organisation. Each is started and awaited in turn, and each
            // builds its own repository instances on the shared connection.
            var tasks = orgIds.Select(async orgId =>
            {
                // Create repository instances inside the lambda
                var orgRepo = new OrganisationRepo(conn);
                var incidentRepo = new IncidentsRepo(conn);
                var taskRepo = new TaskRepo(conn);
                var inspectionRepo = new InspectionsRepo(conn);
                var mocRepo = new MocRepo(conn);
                var hiraRepo = new RiskAssessmentRepo(conn);
                var trainingRepo = new CoursesRepo(conn);

                // Get organization basic info
                var orgName = orgRepo.GetOrganisationName(orgId);
                // Sites supply both the names for site-based emails and the keys for the SiteData
                // breakdown below.
                var sites = await orgRepo.GetSiteIdsAndNamesByOrgId(orgId);

                // Get current week data
                var safetyAlertsClosed = await incidentRepo.GetClosedSafetyAlertsForPeriod(orgId, currentWeekStart, currentWeekEnd);
                // Each query is awaited before the next begins, so only one command is outstanding
                // on the shared connection at a time.
                var actionTrackersClosed = await taskRepo.GetClosedActionTrackersForPeriod(orgId, currentWeekStart, currentWeekEnd);
                var inspectionsApproved = await inspectionRepo.GetClosedInspectionsForPeriod(orgId, currentWeekStart, currentWeekEnd);
                var mocsApproved = await mocRepo.GetClosedMocRequestsForPeriod(orgId, currentWeekStart, currentWeekEnd);
                var hirasApproved = await hiraRepo.GetClosedRiskAssessmentsForPeriod(orgId, currentWeekStart, currentWeekEnd);
                var trainingCompleted = await trainingRepo.GetCompletedCourseBatchesForPeriod(orgId, currentWeekStart, currentWeekEnd);

                // Get next week data
                var actionTrackersDue = await taskRepo.GetActionTrackersDueForPeriod(orgId, nextWeekStart, nextWeekEnd);
                var inspectionsDue = await inspectionRepo.GetInspectionsDueForPeriod(orgId, nextWeekStart, nextWeekEnd);

                // Construct data for this organization
                var orgData = new OrganisationSummaryData
                {
                    OrganisationId = orgId,
                    OrganisationName = orgName,
                    Sites = sites,
                    SafetyAlertsClosed = safetyAlertsClosed,
                    ActionTrackersClosed = actionTrackersClosed,
                    InspectionsApproved = inspectionsApproved,
                    MOCsApproved = mocsApproved,
                    HIRAsApproved = hirasApproved,
                    TrainingCompleted = trainingCompleted,
                    ActionTrackersDue = actionTrackersDue,
                    InspectionsDue = inspectionsDue,
                    SiteData = sites.Select(site => new SiteSummaryData
                    {
                        SiteId = site.Id.Value,
                        SiteName = site.LocationName,
                        SafetyAlertsClosed = safetyAlertsClosed.Where(x => x.LocationId == site.Id).ToList(),
                        ActionTrackersClosed = actionTrackersClosed.Where(x => x.SiteId == site.Id).ToList(),
                        InspectionsApproved = inspectionsApproved.Where(x => x.SiteId == site.Id).ToList(),
                        MOCsApproved = mocsApproved.Where(x => x.SiteId == site.Id).ToList(),
                        HIRAsApproved = hirasApproved.Where(x => x.SiteId == site.Id).ToList(),
                        TrainingCompleted = trainingCompleted.Where(x => x.SiteId == site.Id).ToList(),
                        ActionTrackersDue = actionTrackersDue.Where(x => x.SiteId == site.Id).ToList(),
                        InspectionsDue = inspectionsDue.Where(x => x.SiteId == site.Id).ToList()
                    }).ToList()
                };

                // SiteData splits each list by site using lifted nullable equality against
                // site.Id. An item whose site ID matches no listed site appears only in the
                // organisation-wide lists.
                return orgData;
            });

            // Results are returned in the same order as orgIds. If any organisation's task
            // throws, the exception propagates and no emails are built.
            foreach (var task in tasks)
            {
                // The task for the next organisation is not created until this await finishes,
                // because Select is enumerated lazily.
                result.Add(await task);
            }
            return result;
        }

        /// <summary>
        /// Loads both recipient groups for all organisations in two queries.
        /// </summary>
        private async Task<UserMappings> GetUserMappings(MySqlConnection conn, List<int> orgIds)
        {
            // The setting is expected to hold a JSON array of integers such as [2,5]. A missing or
            // malformed value makes DeserializeObject throw or return null before any query runs.
            UsersRepo userRepo = new UsersRepo(conn);

            // Get role IDs from config
            string rolesJson = ConfigurationManager.AppSettings["MIMETO_ROLES_FOR_ORGANISATION_SUMMARY"];

            // Deserialize to list
            List<int> summaryEmailRoleIds = JsonConvert.DeserializeObject<List<int>>(rolesJson);

            // The same role ID list is passed to both queries.
            var result = new UserMappings();

            // Get role-based users
            result.RoleBasedUsers = await userRepo.GetUsersByRoles(orgIds, summaryEmailRoleIds);

            // Get site-based users
            result.SiteBasedUsers = await userRepo.GetSiteBasedUsers(orgIds, summaryEmailRoleIds);

            return result;
        }

        private string ConstructRoleBasedEmailTemplate(OrganisationSummaryData orgData, WeekDateRanges dateRanges)
        {
            // The file is re-read from disk on every call, once per organisation here and once per
            // site-based user.
            string htmlTemplate = GetEmailTemplate();

            // Replace per-organization data (same for all role-based users in this org)
            htmlTemplate = htmlTemplate.Replace("{OrganisationName}", Encode(orgData.OrganisationName))
                .Replace("{WeekStartDate}", dateRanges.CurrentWeekStart.ToString("MMM dd, yyyy"))
                .Replace("{WeekEndDate}", dateRanges.CurrentWeekEnd.ToString("MMM dd, yyyy"))
                .Replace("{NextWeekStartDate}", dateRanges.NextWeekStart.ToString("MMM dd, yyyy"))
                .Replace("{NextWeekEndDate}", dateRanges.NextWeekEnd.ToString("MMM dd, yyyy"))
                .Replace("{SiteInfoDisplay}", "none");

            // Replace count placeholders with organization totals
            htmlTemplate = ReplaceCountPlaceholders(htmlTemplate, orgData);

            // Replace table data with organization-wide data
            // Pass false for isSiteBased and isMultiSite
            htmlTemplate = ReplaceTableData(htmlTemplate, orgData, false, false);

            return htmlTemplate;
        }

        /// <summary>
        /// Uses the unfiltered organisation lists. Unlike the multi-site path, these lists are not
        /// null-coalesced, so they must be non-null.
        /// </summary>
        private string ReplaceCountPlaceholders(string template, OrganisationSummaryData orgData)
        {
            return template.Replace("{SafetyAlertsClosedCount}", orgData.SafetyAlertsClosed.Count.ToString())
                .Replace("{ActionTrackersClosedCount}", orgData.ActionTrackersClosed.Count.ToString())
                .Replace("{InspectionsApprovedCount}", orgData.InspectionsApproved.Count.ToString())
                .Replace("{MOCsApprovedCount}", orgData.MOCsApproved.Count.ToString())
                .Replace("{HIRAsApprovedCount}", orgData.HIRAsApproved.Count.ToString())
                .Replace("{TrainingCompletedCount}", orgData.TrainingCompleted.Count.ToString())
                .Replace("{ActionTrackersDueCount}", orgData.ActionTrackersDue.Count.ToString())
                .Replace("{InspectionsDueCount}", orgData.InspectionsDue.Count.ToString());
        }

        private async Task SendSummaryNotifications(List<SummaryEmailNotification> notifications)
        {
            // A null or empty list only logs; no event is published.
            if (notifications == null || !notifications.Any())
            {
                LogInfo("No summary email notifications to send.");
                return;
            }

            // Remove duplicates, keeping the first notification for each user/org
            var distinctNotifications = notifications
                .GroupBy(n => new { n.UserId, n.OrganisationId })
                .Select(g => g.First())
                .ToList();
                
            // Example: user 7 in organisation 3 with a RoleBased and a SiteBased entry keeps only
            // the RoleBased one, since it was added first. The same user in organisation 4 still
            // gets a separate entry.
            if (distinctNotifications.Any())
            {
                // All remaining notifications travel as one JSON string in a single event, not as
                // one message per user.
                Event notifEvent = new Event(Models.Events.WEEKLY_SUMMARY_EMAIL_NOTIFICATION.ToString());
                notifEvent.Add("WeeklySummaryNotifications", JsonConvert.SerializeObject(distinctNotifications));

                LogInfo($"Pushing {distinctNotifications.Count} Weekly Summary Notifications to NSQ");   
                LogInfo("NotificationObject: {@Object}", notifEvent);

                // The topic name comes from configuration at send time.
                NsqHelper.AddToNSQ(notifEvent, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
            }
        }

        /// <summary>
        /// Both ranges are seven calendar days at midnight, meeting at today. If today is day 10 of
        /// a month, the current range is day 4 to day 10 and the next range is day 11 to day 17.
        /// </summary>
        private WeekDateRanges GetWeekDateRanges()
        {
            DateTime today = DateTime.Today;
            
            // Current week: previous 7 days including today
            DateTime currentWeekEnd = today;
            // -6 rather than -7, so today itself is the seventh day of the current range.
            DateTime currentWeekStart = today.AddDays(-6);
       
            // Next week: next 7 days starting from tomorrow
            DateTime nextWeekStart = today.AddDays(1);
            // +6 from tomorrow keeps the next range at exactly seven days, with no overlap with
            // the current one.
            DateTime nextWeekEnd = nextWeekStart.AddDays(6);
            
            return new WeekDateRanges
            {
                CurrentWeekStart = currentWeekStart,
                CurrentWeekEnd = currentWeekEnd,
                NextWeekStart = nextWeekStart,
                NextWeekEnd = nextWeekEnd
            };
        }

        private string GetEmailTemplate()
        {
            string templateName = ConfigurationManager.AppSettings["ORGANISATION_SUMMARY_EMAIL_TEMPLATE"];
            // The path is a plain concatenation, so DIRECTORY_PATH must end with a directory
            // separator. A missing file makes File.ReadAllText throw and stops the whole run.
            string templateContent = File.ReadAllText(ConfigurationManager.AppSettings["DIRECTORY_PATH"] + templateName);
                        
            return templateContent;
        }

        /// <summary>
        /// The flags pick the runtime type of data: isMultiSite is checked first, then isSiteBased,
        /// and otherwise it is treated as organisation data. A flag that does not match the object
        /// throws InvalidCastException at the cast.
        /// </summary>
        private string ReplaceTableData(string template, object data, bool isSiteBased = false, bool isMultiSite = false)
        {
            // Only the variable matching the flags is assigned; the ternaries below read only that
            // one.
            OrganisationSummaryData orgData = null;
            SiteSummaryData siteData = null;
            UserMultiSiteSummaryData multiSiteData = null;

            if (isMultiSite)
            {
                multiSiteData = (UserMultiSiteSummaryData)data;
            }
            else if (isSiteBased)
            {
                siteData = (SiteSummaryData)data;
            }
            else
            {
                orgData = (OrganisationSummaryData)data;
            }

            // Safety Alerts Closed
            var safetyAlerts = isMultiSite ? multiSiteData.SafetyAlertsClosed :
                               isSiteBased ? siteData.SafetyAlertsClosed : orgData.SafetyAlertsClosed;
            // Each section name must match the marker and display tokens in the template file. For
            // "SafetyAlerts" these are {SafetyAlertsDisplay}, <!-- {SafetyAlertsRows} --> and <!--
            // {SafetyAlertsNoData} -->.
            template = this.BuildTableSection(template, "SafetyAlerts", safetyAlerts, item =>
            {
                // The incident link is built by appending /organisationId/id to the configured
                // base. The other record links below use string.Format, so their settings must
                // contain a {0} slot for the ID.
                string link = $"{ConfigurationManager.AppSettings["INCIDENT_VIEW_LINK"]}/{item.OrganisationId}/{item.Id}";
                return $@"<tr>
                            <td>{Encode(item.IncidentUid)}</td>
                            <td>{item.CreatedOn:MMM dd, yyyy}</td>
                            <td>{Encode(item.LocationName)}</td>
                            <td>{Encode(item.DivisionName)}</td>
                            <td>{Encode(item.ReportedBy)}</td>
                            <td><a href=""{link}"" class=""link-btn"">View</a></td>
                        </tr>";
            });

            // Action Trackers Closed
            var actionTrackersClosed = isMultiSite ? multiSiteData.ActionTrackersClosed :
                                       isSiteBased ? siteData.ActionTrackersClosed : orgData.ActionTrackersClosed;
            template = this.BuildTableSection(template, "ActionTrackers", actionTrackersClosed, item =>
            {
                // Closed and due action trackers share TASK_VIEW_LINK; the two inspection sections
                // share INSPECTION_VIEW_LINK.
                string link = string.Format(ConfigurationManager.AppSettings["TASK_VIEW_LINK"], item.Id);
                return $@"<tr>
                            <td>{Encode(item.TaskUid)}</td>
                            <td>{item.CreatedOn:MMM dd, yyyy}</td>
                            <td>{Encode(item.SiteName)}</td>
                            <td>{Encode(item.CategoryName)}</td>
                            <td>{Encode(item.CreatedByName)}</td>
                            <td><a href=""{link}"" class=""link-btn"">View</a></td>
                        </tr>";
            });

            // Inspections Approved
            var inspectionsApproved = isMultiSite ? multiSiteData.InspectionsApproved :
                                      isSiteBased ? siteData.InspectionsApproved : orgData.InspectionsApproved;
            template = this.BuildTableSection(template, "Inspections", inspectionsApproved, item =>
            {
                string link = string.Format(ConfigurationManager.AppSettings["INSPECTION_VIEW_LINK"], item.Id);
                return $@"<tr>
                            <td>{Encode(item.Uid)}</td>
                            <td>{item.CreatedOn:MMM dd, yyyy}</td>
                            <td>{Encode(item.SiteName)}</td>
                            <td>{Encode(item.InspectionType)}</td>
                            <td>{Encode(item.RaisedByName)}</td>
                            <td><a href=""{link}"" class=""link-btn"">View</a></td>
                        </tr>";
            });

            // MOCs Approved
            var mocsApproved = isMultiSite ? multiSiteData.MOCsApproved :
                               isSiteBased ? siteData.MOCsApproved : orgData.MOCsApproved;
            template = this.BuildTableSection(template, "MOCs", mocsApproved, item =>
            {
                string link = string.Format(ConfigurationManager.AppSettings["MOC_VIEW_LINK"], item.Id);
                return $@"<tr>
                            <td>{Encode(item.Uid)}</td>
                            <td>{item.CreatedOn:MMM dd, yyyy}</td>
                            <td>{Encode(item.SiteName)}</td>
                            <td>{Encode(item.CategoryName)}</td>
                            <td>{Encode(item.InitiatedByName)}</td>
                            <td><a href=""{link}"" class=""link-btn"">View</a></td>
                        </tr>";
            });

            // HIRAs Approved
            var hirasApproved = isMultiSite ? multiSiteData.HIRAsApproved :
                                isSiteBased ? siteData.HIRAsApproved : orgData.HIRAsApproved;
            template = this.BuildTableSection(template, "HIRAs", hirasApproved, item =>
            {
                string link = string.Format(ConfigurationManager.AppSettings["HIRA_VIEW_LINK"], item.Id);
                return $@"<tr>
                            <td>{Encode(item.Uid)}</td>
                            <td>{item.CreatedOn:MMM dd, yyyy}</td>
                            <td>{Encode(item.SiteName)}</td>
                            <td>{Encode(item.RiskAssessmentTypeName)}</td>
                            <td>{Encode(item.CreatedByName)}</td>
                            <td><a href=""{link}"" class=""link-btn"">View</a></td>
                        </tr>";
            });

            // Training Completed
            var training = isMultiSite ? multiSiteData.TrainingCompleted :
                           isSiteBased ? siteData.TrainingCompleted : orgData.TrainingCompleted;
            template = this.BuildTableSection(template, "Training", training, item =>
            {
                string link = $"{ConfigurationManager.AppSettings["BATCH_VIEW_LINK"]}{item.OrganisationId}/{item.CourseId}/{item.Id}?dlType=viewBatch";
                // The first column shows a 1-based position rather than an ID; the third batch in
                // the list shows 3.
                int index = training.IndexOf(item) + 1;
                return $@"<tr>
                            <td>{index}</td>
                            <td>{item.CreatedOn:MMM dd, yyyy}</td>
                            <td>{Encode(item.SiteName)}</td>
                            <td>{Encode(item.CourseName)}</td>
                            <td>{Encode(item.CreatedByName)}</td>
                            <td><a href=""{link}"" class=""link-btn"">View</a></td>
                        </tr>";
            });

            // Action Trackers Due
            var actionTrackersDue = isMultiSite ? multiSiteData.ActionTrackersDue :
                                    isSiteBased ? siteData.ActionTrackersDue : orgData.ActionTrackersDue;
            // The "Due" sections print DueDate instead of CreatedOn in the date column.
            template = this.BuildTableSection(template, "ActionTrackersDue", actionTrackersDue, item =>
            {
                string link = string.Format(ConfigurationManager.AppSettings["TASK_VIEW_LINK"], item.Id);
                return $@"<tr>
                            <td>{Encode(item.TaskUid)}</td>
                            <td>{item.DueDate:MMM dd, yyyy}</td>
                            <td>{Encode(item.SiteName)}</td>
                            <td>{Encode(item.CategoryName)}</td>
                            <td>{Encode(item.CreatedByName)}</td>
                            <td><a href=""{link}"" class=""link-btn"">View</a></td>
                        </tr>";
            });

            // Inspections Due
            var inspectionsDue = isMultiSite ? multiSiteData.InspectionsDue :
                                 isSiteBased ? siteData.InspectionsDue : orgData.InspectionsDue;
            template = this.BuildTableSection(template, "InspectionsDue", inspectionsDue, item =>
            {
                string link = string.Format(ConfigurationManager.AppSettings["INSPECTION_VIEW_LINK"], item.Id);
                return $@"<tr>
                            <td>{Encode(item.Uid)}</td>
                            <td>{item.DueDate:MMM dd, yyyy}</td>
                            <td>{Encode(item.SiteName)}</td>
                            <td>{Encode(item.InspectionType)}</td>
                            <td>{Encode(item.RaisedByName)}</td>
                            <td><a href=""{link}"" class=""link-btn"">View</a></td>
                        </tr>";
            });

            return template;
        }

        /// <summary>
        /// Every user-supplied text is passed through here before it goes into HTML. A null value
        /// yields null, which interpolation prints as empty text and String.Replace treats as
        /// removing the placeholder.
        /// </summary>
        private static string Encode(object value)
        {
            return WebUtility.HtmlEncode(value?.ToString());
        }

        /// <summary>
        /// Fills one template section in three steps: set its display token, replace its sample
        /// rows with generated rows, then drop its empty-state block. Only the first pair of
        /// markers for the section is touched.
        /// </summary>
        private string BuildTableSection<T>(string template, string sectionName, List<T> data, Func<T, string> rowBuilder)
        {
            // An empty list hides the section with "none"; any item shows it with "block".
            string displayValue = data.Any() ? "block" : "none";
            // The triple braces give a literal token such as {ActionTrackersDisplay}. Because the
            // closing brace is part of the token, it does not match inside
            // {ActionTrackersDueDisplay}.
            template = template.Replace($"{{{sectionName}Display}}", displayValue);

            if (data.Any())
            {
                // Get table rows content
                string rowsContent = string.Join("\n            ", data.Select(rowBuilder));

                // Find the section markers
                string rowsStartMarker = $"<!-- {{{sectionName}Rows}} -->";
                // Start and end markers, and everything between them, are replaced. Any sample
                // rows the template keeps between them are therefore discarded.
                string rowsEndMarker = $"<!-- {{/{sectionName}Rows}} -->";

                int startMarkerPos = template.IndexOf(rowsStartMarker);
                int endMarkerPos = template.IndexOf(rowsEndMarker);

                // If either marker is missing, the rows are silently left out while the display
                // token still shows "block".
                if (startMarkerPos != -1 && endMarkerPos != -1)
                {
                    // Calculate the exact section to replace
                    int replaceStart = startMarkerPos;
                    // Adding the end marker's length makes the removal include the closing comment
                    // too. With the start at 100 and the end marker's 29 characters at 400,
                    // characters 100 to 428 are removed.
                    int replaceEnd = endMarkerPos + rowsEndMarker.Length;

                    // Replace the entire section including markers
                    template = template.Remove(replaceStart, replaceEnd - replaceStart);
                    // Rows are inserted where the start marker was, so they land in the same table
                    // position.
                    template = template.Insert(replaceStart, rowsContent);
                }

                // Remove no data section
                string noDataStartMarker = $"<!-- {{{sectionName}NoData}} -->";
                string noDataEndMarker = $"<!-- {{/{sectionName}NoData}} -->";

                // The empty-state block is removed only when the section has rows; when it is
                // empty, the else branch leaves this block in place.
                int noDataStartPos = template.IndexOf(noDataStartMarker);
                int noDataEndPos = template.IndexOf(noDataEndMarker);

                if (noDataStartPos != -1 && noDataEndPos != -1)
                {
                    // Same span arithmetic as the rows block, covering the start marker through
                    // the end of the end marker.
                    int removeLength = (noDataEndPos + noDataEndMarker.Length) - noDataStartPos;
                    template = template.Remove(noDataStartPos, removeLength);
                    template = template.Insert(noDataStartPos, "");
                }
            }
            else
            {
                // Remove the rows section
                string rowsStartMarker = $"<!-- {{{sectionName}Rows}} -->";
                string rowsEndMarker = $"<!-- {{/{sectionName}Rows}} -->";

                // With no items, the row placeholders are removed and the NoData block stays, so
                // the template's empty-state content shows.
                int startMarkerPos = template.IndexOf(rowsStartMarker);
                int endMarkerPos = template.IndexOf(rowsEndMarker);

                if (startMarkerPos != -1 && endMarkerPos != -1)
                {
                    int removeLength = (endMarkerPos + rowsEndMarker.Length) - startMarkerPos;
                    template = template.Remove(startMarkerPos, removeLength);
                    template = template.Insert(startMarkerPos, "");
                }
            }

            // The caller reassigns its template from this return value, because strings are
            // immutable and every edit above produces a new string.
            return template;
        }
    }
}
