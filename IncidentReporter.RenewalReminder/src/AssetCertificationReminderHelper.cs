/*
 * Scans every organisation's preferences for asset certification reminder settings, then finds
 * certificate table rows on active asset checks whose due date falls exactly one month after today
 * in the organisation's time zone. Matches are gathered into one in-memory list that feeds two
 * outputs. First, one NSQ notification event per organisation carries that organisation's matches
 * as a JSON array. Second, for organisations that also have an action tracker category configured,
 * one action tracker per match is created through the API business layer, acting as a system user.
 * Each action tracker is created on its own connection, and its failures are logged without
 * stopping the remaining reminders.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.API.Models;
using IncidentReporter.API.BLL;
using IncidentReporter.RenewalReminder.Models;
using Events = IncidentReporter.RenewalReminder.Models.Events;

namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// Runs as a batch job: ExecuteAssetCertificationRemindersAsync is the entry point, and
    /// CreateActionTrackerForReminder is called only from its final step.
    /// </summary>
    public class AssetCertificationReminderHelper : PelrivoHelper
    {
        /// <summary>
        /// One logger shared by all instances, and by both the scan and action tracker creation.
        /// </summary>
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Catches and logs every exception thrown in its own steps, so a failing run ends quietly
        /// with partial output. Notifications already pushed for earlier organisations stay pushed,
        /// and any later steps are skipped.
        /// </summary>
        public async Task ExecuteAssetCertificationRemindersAsync()
        {
            // The same connection string is passed to the repositories and to
            // CreateActionTrackerForReminder, which opens connections of its own.
            string connectionString = AppConfig.Get("CONNECTION_STRING");
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    _logger.Info("Starting AssetCertificationReminderExecuteAsync");

                    var remindersToPush = new List<CertificationReminderDetails>();
                    var assetChecks = new List<AssetCheckRaw>();

                    // This connection serves the preference query and the asset check query, and
                    // it stays open while action trackers are created on separate connections.
                    await conn.OpenAsync();

                    // Step 1: Get organisation IDs from organisation_preferences where page_flags has valid AssetCertificationReminderRoles
                    List<int> validOrgIds = new List<int>();
                    // Keyed by organisation id, and only filled when the config has a non-blank
                    // CategoryName; step 5 uses this map to decide which reminders get an action
                    // tracker.
                    var orgAtConfigs = new Dictionary<int, AssetAtConfig>();
                    // Reads every organisation with no filter; the JSON in page_flags decides
                    // which organisations take part.
                    string queryGetOrgPrefs = "SELECT org_id, page_flags FROM organisation_preferences";
                    using (MySqlCommand cmdPref = new MySqlCommand(queryGetOrgPrefs, conn))
                    using (DbDataReader reader = await cmdPref.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            int orgId = reader.GetInt32(0);
                            string pageFlagsJson = reader.IsDBNull(1) ? null : reader.GetString(1);

                            if (!string.IsNullOrWhiteSpace(pageFlagsJson))
                            {
                                try
                                {
                                    // page_flags is expected to be a JSON array of objects. A
                                    // malformed value or another JSON shape throws and is
                                    // swallowed by the catch below, so only that organisation is
                                    // skipped.
                                    var pageFlagsArray = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(pageFlagsJson);
                                    // When several entries hold the same key, only the first one
                                    // counts.
                                    var rolesConfig = pageFlagsArray?.FirstOrDefault(p => p.ContainsKey("AssetCertificationReminderRoles"));
                                    var atConfigNode = pageFlagsArray?.FirstOrDefault(p => p.ContainsKey("AssetCertificationReminderActionTrackerConfig"));

                                    bool hasValidRoles = false;
                                    // A roles value that is present but empty does not qualify the
                                    // organisation; the roles list is only checked for being
                                    // non-empty.
                                    if (rolesConfig != null && rolesConfig["AssetCertificationReminderRoles"] != null)
                                    {
                                        var rolesList = JArray.FromObject(rolesConfig["AssetCertificationReminderRoles"]);
                                        if (rolesList.Count > 0) hasValidRoles = true;
                                    }

                                    if (atConfigNode != null && atConfigNode["AssetCertificationReminderActionTrackerConfig"] != null)
                                    {
                                        // The config node is mapped onto AssetAtConfig. A node
                                        // whose CategoryName is blank is treated as absent, so
                                        // that organisation can still qualify through roles but
                                        // gets no action trackers.
                                        var atConfig = JObject.FromObject(atConfigNode["AssetCertificationReminderActionTrackerConfig"]).ToObject<AssetAtConfig>();
                                        if (atConfig != null && !string.IsNullOrWhiteSpace(atConfig.CategoryName))
                                        {
                                            orgAtConfigs[orgId] = atConfig;
                                        }
                                    }

                                    // An organisation qualifies through either setting. One with
                                    // roles but no action tracker config receives notifications
                                    // only.
                                    if (hasValidRoles || orgAtConfigs.ContainsKey(orgId))
                                    {
                                        validOrgIds.Add(orgId);
                                    }
                                }
                                catch (Exception)
                                {
                                    // Invalid JSON, skip
                                }
                            }
                        }
                    }

                    // With no qualifying organisation the method returns early, and the finally
                    // block still closes the connection.
                    if (!validOrgIds.Any())
                    {
                        _logger.Info("No organisations found with AssetCertificationReminder configuration. Exiting.");
                        return;
                    }

                    _logger.Info($"Found {validOrgIds.Count} valid orgs: {string.Join(",", validOrgIds)}");

                    // Fetch timezones for these organizations
                    var orgTimeZones = new Dictionary<int, string>();
                    // A failure here only loses the time zones; every asset then falls back to the
                    // default zone used in step 3.
                    try
                    {
                        var orgRepo = new OrganisationRepo(connectionString);
                        orgTimeZones = orgRepo.GetTimeZoneByOrgIds(validOrgIds);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Failed to fetch timezones for organisations");
                    }

                    // Step 2: Get asset checks for those orgs where asset is active
                    string queryChecks = $@"
                        SELECT
                            a.id AS AssetId,
                            a.organisation_id AS OrganisationId,
                            a.unique_asset_id AS UniqueAssetId,
                            a.name AS AssetName,
                            ac.id AS AssetCheckId,
                            ac.checks AS ChecksJson
                        FROM assets a
                        INNER JOIN asset_checks ac ON ac.asset_id = a.id
                        WHERE a.is_active = 1 AND a.status = 1 AND ac.status = 1
                        AND a.organisation_id IN ({string.Join(",", validOrgIds)});";

                    // The IN list is built from the qualifying integer ids. The query keeps only
                    // active assets and active checks, and one asset can yield several rows, one
                    // per asset check.
                    using (MySqlCommand cmdChecks = new MySqlCommand(queryChecks, conn))
                    using (DbDataReader reader = await cmdChecks.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            assetChecks.Add(new AssetCheckRaw
                            {
                                AssetId = reader.GetInt32(0),
                                OrganisationId = reader.GetInt32(1),
                                UniqueAssetId = reader.IsDBNull(2) ? null : reader.GetString(2),
                                AssetName = reader.IsDBNull(3) ? null : reader.GetString(3),
                                AssetCheckId = reader.GetInt32(4),
                                ChecksJson = reader.IsDBNull(5) ? null : reader.GetString(5)
                            });
                        }
                    }

                    _logger.Info($"Fetched {assetChecks.Count} asset checks from DB.");

                    // Step 3: Parse JSON and match reminder dates
                    foreach (var asset in assetChecks)
                    {
                        // An empty object holds no sections, so it is skipped without parsing.
                        if (string.IsNullOrWhiteSpace(asset.ChecksJson) || asset.ChecksJson == "{}") continue;

                        JArray sectionsArray = null;
                        try
                        {
                            // Two layouts are accepted: a bare array of sections, or an object
                            // with a Sections array. Anything else, or JSON that fails to parse,
                            // skips this asset check.
                            var rootToken = JToken.Parse(asset.ChecksJson);
                            if (rootToken is JArray arr)
                            {
                                sectionsArray = arr;
                            }
                            else if (rootToken is JObject obj)
                            {
                                sectionsArray = obj["Sections"] as JArray;
                            }

                            if (sectionsArray == null) continue;
                        }
                        catch (Exception)
                        {
                            continue;
                        }

                        // Get Org Timezone and today's date in Org first
                        string orgTimeZone = orgTimeZones.ContainsKey(asset.OrganisationId) ? orgTimeZones[asset.OrganisationId] : "India Standard Time";
                        // An organisation missing from the map, or stored with a blank zone, uses
                        // "India Standard Time".
                        if (string.IsNullOrWhiteSpace(orgTimeZone)) orgTimeZone = "India Standard Time";
                        
                        TimeZoneInfo tzInfo;
                        // FindSystemTimeZoneById throws for an id the host does not know, and the
                        // catch then retries with the default id.
                        try { tzInfo = TimeZoneInfo.FindSystemTimeZoneById(orgTimeZone); }
                        catch { tzInfo = TimeZoneInfo.FindSystemTimeZoneById("India Standard Time"); }

                        // Today is worked out per asset in the organisation's zone, so two
                        // organisations in different zones can have different dates for the same
                        // run.
                        DateTime todayInOrg = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tzInfo).Date;
                        // AddMonths keeps the day of month but clamps it to the last day of a
                        // shorter month; for example, running on the 31st targets the 30th of a
                        // 30-day month. Only a due date exactly equal to this target produces a
                        // reminder.
                        DateTime targetReminderDateInOrg = todayInOrg.AddMonths(1);

                        // Each element is cast to JObject. A non-object element throws
                        // InvalidCastException, which is not caught here and ends the whole run in
                        // the outer catch.
                        foreach (JObject section in sectionsArray)
                        {
                            // Only table sections are examined; sections without IsSectionTable,
                            // or with it set to false, are ignored.
                            var isSectionTable = section["IsSectionTable"]?.Value<bool>() ?? false;

                            if (isSectionTable)
                            {
                                var tableConfig = section["TableConfig"];
                                if (tableConfig != null)
                                {
                                    // The column definitions map each display header to the field
                                    // name used as the key in each row object.
                                    var columnsItems = tableConfig["CheckConfiguration"]?["columnsItems"] as JArray;
                                    if (columnsItems != null)
                                    {
                                        string certNameField = null;
                                        string certDueDateField = null;

                                        // Headers are compared case-insensitively after trimming.
                                        // When several columns match the same list, the last one
                                        // wins. A header found in both lists is treated as the
                                        // certificate name column, because that branch is checked
                                        // first.
                                        foreach (JObject colItem in columnsItems)
                                        {
                                            var colHeaderVal = colItem["header"]?.ToString()?.Trim();
                                            var colField = colItem["field"]?.ToString();

                                            if (!string.IsNullOrEmpty(colHeaderVal))
                                            {
                                                if (ConstantsDBO.ExpectedCertificateNameKeys.Contains(colHeaderVal, StringComparer.OrdinalIgnoreCase))
                                                {
                                                    certNameField = colField;
                                                }
                                                else if (ConstantsDBO.ExpectedAssetsDueDateKeys.Contains(colHeaderVal, StringComparer.OrdinalIgnoreCase))
                                                {
                                                    certDueDateField = colField;
                                                }
                                            }
                                        }

                                        // A table needs both a name column and a due date column;
                                        // otherwise none of its rows are checked.
                                        if (!string.IsNullOrEmpty(certNameField) && !string.IsNullOrEmpty(certDueDateField))
                                        {
                                            var rows = tableConfig["Rows"] as JArray;
                                            if (rows != null)
                                            {
                                                foreach (JObject row in rows)
                                                {
                                                    // Row values are read by field name. A missing value
                                                    // becomes null, and TryParse rejects it so the row
                                                    // is skipped.
                                                    var dueDateRaw = row[certDueDateField]?.ToString();
                                                    // Parsing uses the server's current culture, so
                                                    // ambiguous day/month strings are read the way the
                                                    // host locale orders them.
                                                    if (DateTime.TryParse(dueDateRaw, out DateTime parsedDueDate))
                                                    {
                                                        // Convert parsedDueDate to Org Timezone to compare Dates correctly
                                                        DateTime dueDateInOrg;
                                                        // With default parse options, DateTime.TryParse
                                                        // returns Local kind for strings that carry an
                                                        // offset or a trailing Z, having converted them to
                                                        // server time. Strings without an offset come back
                                                        // as Unspecified.
                                                        if (parsedDueDate.Kind == DateTimeKind.Utc)
                                                        {
                                                            dueDateInOrg = TimeZoneInfo.ConvertTimeFromUtc(parsedDueDate, tzInfo);
                                                        }
                                                        else if (parsedDueDate.Kind == DateTimeKind.Local)
                                                        {
                                                            // A Local value is moved back to UTC and then into
                                                            // the organisation zone, so the original instant is
                                                            // compared in organisation time.
                                                            dueDateInOrg = TimeZoneInfo.ConvertTimeFromUtc(parsedDueDate.ToUniversalTime(), tzInfo);
                                                        }
                                                        else
                                                        {
                                                            // A date-only string such as yyyy-MM-dd lands here
                                                            // and is compared unchanged.
                                                            dueDateInOrg = parsedDueDate; // Assume Unspecified is already in Local/Org
                                                        }

                                                        _logger.Info($"Asset {asset.UniqueAssetId ?? asset.AssetId.ToString()}: checking certificate due date '{dueDateInOrg.Date:yyyy-MM-dd}' against target '{targetReminderDateInOrg:yyyy-MM-dd}'");

                                                        // Only the date parts are compared. The stored
                                                        // DueDate keeps any time of day and is later
                                                        // formatted as yyyy-MM-dd in action tracker values.
                                                        if (dueDateInOrg.Date == targetReminderDateInOrg)
                                                        {
                                                            // The certificate name may be null when the row
                                                            // lacks that field; it is still reported.
                                                            var certNameVal = row[certNameField]?.ToString();
                                                            remindersToPush.Add(new CertificationReminderDetails
                                                            {
                                                                AssetId = asset.AssetId,
                                                                OrganisationId = asset.OrganisationId,
                                                                UniqueAssetId = asset.UniqueAssetId,
                                                                AssetName = asset.AssetName,
                                                                CertificateName = certNameVal,
                                                                DueDate = dueDateInOrg
                                                            });
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Step 4: Push NSQ messages grouped by Organisation
                    if (remindersToPush.Count > 0)
                    {
                        // Grouping makes one event per organisation, however many assets or rows
                        // matched in it.
                        var orgGroups = remindersToPush.GroupBy(r => r.OrganisationId);
                        foreach (var orgGroup in orgGroups)
                        {
                            // The event name comes from the enum member's name through ToString.
                            Event notificationEvent = new Event(Events.ASSET_CERTIFICATION_REMINDER_NOTIFICATION.ToString());
                            // The reminders are serialized into a JSON string before being added,
                            // so consumers receive one string field holding the array.
                            notificationEvent.Add("AssetCertificationReminderNotification", JsonConvert.SerializeObject(orgGroup.ToList()));
                            notificationEvent.Add("OrganisationId", orgGroup.Key);

                            _logger.Info($"Pushing Asset Certification Reminder Notification to NSQ for OrgId: {orgGroup.Key}");
                            // The topic comes from app settings and is read fresh for each
                            // organisation group.
                            NsqHelper.AddToNSQ(notificationEvent, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                        }
                    }

                    // Step 5: Action Tracker creation
                    foreach (var rem in remindersToPush)
                    {
                        // Reminders are processed one at a time, in the order they were found.
                        // Each call opens its own connection and catches its own exceptions, so
                        // one failed tracker does not block the rest.
                        if (orgAtConfigs.TryGetValue(rem.OrganisationId, out var atConfig))
                        {
                            await CreateActionTrackerForReminder(rem, atConfig, connectionString);
                        }
                    }

                    _logger.Info("Finished AssetCertificationReminderExecuteAsync");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error while executing ExecuteAssetCertificationRemindersAsync");
                }
                finally
                {
                    // Closing here covers the early return and the error path; the using block
                    // would also dispose the connection.
                    if (conn.State == ConnectionState.Open)
                        conn.Close();
                }
            }
        }

        /// <summary>
        /// Creates one action tracker for a single reminder, acting as a system user. The steps run
        /// in order: find the category, make sure the system user has an admin membership, sites
        /// and a division record, pick a start state, fill the check values from the config
        /// mappings, and submit. Each missing prerequisite logs a warning and returns, and any
        /// exception is logged instead of being rethrown to the caller.
        /// </summary>
        private async Task CreateActionTrackerForReminder(CertificationReminderDetails reminder, AssetAtConfig config, string connectionString)
        {
            _logger.Info($"Starting Action Tracker creation for Asset {reminder.UniqueAssetId} in Org {reminder.OrganisationId}");
            try
            {
                // This connection is separate from the caller's connection, which is still open
                // during this call.
                using (var conn = new MySqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    // The module id is looked up by the fixed module name "Action Trackers" and is
                    // used both for the category query and for the workflow state lookup.
                    var taltetorRepo = new TaltetorRepo(conn);

                    // 1. Get Action Tracker Module ID and find matching category
                    int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Action Trackers");
                    CategoryConfigurationsDbo category = null;

                    // Query category_configurations
                    string queryCat = "SELECT id, configuration FROM category_configurations WHERE organisation_id = @orgId AND module_id = @moduleId AND name = @name AND status = 1 LIMIT 1";
                    // The category must match the organisation, the module and the exact
                    // configured name, and it must be active. When several rows match, LIMIT 1
                    // takes whichever row the database returns first.
                    using (var cmdCat = new MySqlCommand(queryCat, conn))
                    {
                        cmdCat.Parameters.AddWithValue("@orgId", reminder.OrganisationId);
                        cmdCat.Parameters.AddWithValue("@moduleId", moduleId);
                        cmdCat.Parameters.AddWithValue("@name", config.CategoryName);

                        using (var reader = await cmdCat.ExecuteReaderAsync())
                        {
                            // Only Id and Configuration are filled; Configuration is the check
                            // template that is filled in further down.
                            if (await reader.ReadAsync())
                            {
                                category = new CategoryConfigurationsDbo
                                {
                                    Id = reader.GetInt32(0),
                                    Configuration = reader.IsDBNull(1) ? null : reader.GetString(1)
                                };
                            }
                        }
                    }

                    // A configured category name that matches no active category skips creation
                    // for this reminder only.
                    if (category == null)
                    {
                        _logger.Warn($"Category '{config.CategoryName}' not found for Org {reminder.OrganisationId}. Skipping Action Tracker creation.");
                        return;
                    }

                    // 2. Setup system user credentials and check assigned division/roles
                    var usersRepo = new UsersRepo(connectionString);
                    // A zero id is taken to mean the system user does not exist, and creation is
                    // skipped.
                    int systemUserId = usersRepo.GetUserIdByUserUid("SYSTEM_USER_001");
                    if (systemUserId == 0)
                    {
                        _logger.Warn("System user missing. Cannot create Action Tracker.");
                        return;
                    }

                    int adminRole = (int)Role.Admin; // 1
                    // The system user needs an admin membership in the reminder's organisation.
                    // One is inserted the first time a reminder for that organisation needs it, so
                    // later runs reuse it.
                    var orgUser = usersRepo.GetUserOrganisationByRoleId(systemUserId, reminder.OrganisationId, adminRole);
                    
                    if (orgUser == null)
                    {
                        orgUser = new UserOrganisationDBO
                        {
                            OrganisationId = reminder.OrganisationId,
                            UserId = systemUserId,
                            VerificationStatus = VerificationStatus.Verified,
                            IsPortalUser = false,
                            Role = (Role)adminRole,
                            IsActive = true
                        };
                        // The new membership's id is stored back on the object.
                        orgUser.Id = usersRepo.InsertUserOrganisation(orgUser);
                    }

                    // Populate sites with the asset's linked incident sites
                    var assetRepo = new AssetsRepo(conn);
                    // The tracker is created for every site linked to the asset, so an asset with
                    // no sites cannot produce a tracker.
                    var linkedSites = assetRepo.GetIncidentSitesByAssetId(reminder.AssetId);
                    var siteIds = linkedSites.Select(s => s.Id).ToList();

                    // Nothing has been written for sites yet when this returns, but the
                    // organisation membership may already have been inserted.
                    if (!siteIds.Any())
                    {
                        _logger.Warn($"Asset {reminder.AssetId} has no linked sites. Cannot create Action Tracker.");
                        return;
                    }

                    // Associate these sites with the System User so permission checks pass
                    var existingUserSites = usersRepo.GetIncidentSiteBySystemUserId(systemUserId);
                    // Only sites the system user lacks are inserted, so repeated runs do not add
                    // duplicate assignments. For example, with asset sites 4, 7 and 9 and existing
                    // sites 7 and 12, only 4 and 9 are inserted.
                    if (existingUserSites == null || existingUserSites.Count == 0)
                    {
                        usersRepo.BulkInsertIncidentSites(siteIds, systemUserId);
                    }
                    else
                    {
                        // Only insert sites that are not already assigned to the system user
                        var newSites = siteIds.Except(existingUserSites).ToList();
                        // Nothing is inserted when all of the asset's sites are already assigned.
                        if (newSites.Count > 0)
                        {
                            usersRepo.BulkInsertIncidentSites(newSites, systemUserId);
                        }
                    }

                    var divRepo = new DivisionsRepo(connectionString);
                    // The lookup and the create are both keyed by the system user and category.Id,
                    // and the record is created with the admin role when missing.
                    if (divRepo.GetDivisionFieldStaffBySystemUserIdAndDivisionId(systemUserId, category.Id) == null)
                    {
                        divRepo.CreateDivisionFieldStaffForUserIdAndDivisionId(systemUserId, category.Id, adminRole);
                    }

                    // 3. Find the initial start workflow state
                    var systemUser = usersRepo.GetUserById(systemUserId);
                    // A missing user record gives role 0, which is then passed as the only role in
                    // the startable states request.
                    int userRole = (int)(systemUser?.Role ?? 0);

                    var startableStatesReq = new GetStartableStatesRequestDto
                    {
                        UserId = systemUserId,
                        UserRoles = new List<int> { userRole },
                        Dimensions = new Dictionary<string, List<string>>
                        {
                            { "CategoryTypeId", new List<string> { category.Id.ToString() } }
                        }
                    };

                    var workflowHandler = new EntityStateWorkflowHandler();
                    // The states are filtered by category through the CategoryTypeId dimension,
                    // using the category id as a string.
                    var startableStatesResponse = await workflowHandler.GetStartableWorkflowStatesAsync(reminder.OrganisationId, moduleId, startableStatesReq);

                    // A failed call, missing data or an empty list all end creation with a
                    // warning.
                    if (startableStatesResponse == null || !startableStatesResponse.IsSuccess || startableStatesResponse.Data == null || !startableStatesResponse.Data.Any())
                    {
                        _logger.Warn($"No startable workflow states found for Action Tracker Category {category.Id} in Org {reminder.OrganisationId}.");
                        return;
                    }

                    // Find "Draft" or the lowest StateOrder.
                    var initialState = startableStatesResponse.Data.FirstOrDefault(s => string.Equals(s.StateName, "Draft", StringComparison.OrdinalIgnoreCase))
                                    ?? startableStatesResponse.Data.OrderBy(s => s.StateOrder).FirstOrDefault();
                    
                    // A state named Draft (in any case) is preferred; otherwise the state with the
                    // lowest StateOrder is used. Its StartTrigger is sent with the request.
                    string startTrigger = initialState?.StartTrigger;

                    // 4. Parse and populate the checks JSON with these details
                    JToken checksToken = null;
                    // An empty configuration leaves checksToken null, and the request is sent
                    // without checks.
                    if (!string.IsNullOrWhiteSpace(category.Configuration))
                    {
                        // Invalid JSON here throws into the method's catch, so no tracker is
                        // created for this reminder.
                        checksToken = JToken.Parse(category.Configuration);
                        // Only a Sections array is walked; other configuration shapes are sent
                        // unchanged.
                        var sectionsArray = checksToken["Sections"] as JArray;
                        if (sectionsArray != null)
                        {
                            foreach (var section in sectionsArray)
                            {
                                var checksArray = section["Checks"] as JArray;
                                if (checksArray != null)
                                {
                                    foreach (var checkItem in checksArray)
                                    {
                                        // A check's text is matched case-insensitively against the
                                        // mapping keys, and the first matching key is used. Checks
                                        // with no matching key keep their template value.
                                        string header = checkItem["Check"]?.ToString()?.Trim();
                                        if (!string.IsNullOrEmpty(header) && config.Mappings != null)
                                        {
                                            var key = config.Mappings.Keys.FirstOrDefault(k => string.Equals(k, header, StringComparison.OrdinalIgnoreCase));
                                            if (key != null)
                                            {
                                                string valToken = config.Mappings[key];
                                                if (!string.IsNullOrWhiteSpace(valToken))
                                                {
                                                    // Placeholders are replaced literally and
                                                    // case-sensitively. For example, "Renew
                                                    // {CertificateName} for {AssetUid}" with certificate
                                                    // "Fire safety" and asset uid "A-17" becomes "Renew
                                                    // Fire safety for A-17". Null fields become empty
                                                    // strings.
                                                    valToken = valToken.Replace("{DueDate}", reminder.DueDate.ToString("yyyy-MM-dd"));
                                                    valToken = valToken.Replace("{CertificateName}", reminder.CertificateName ?? "");
                                                    valToken = valToken.Replace("{AssetName}", reminder.AssetName ?? "");
                                                    valToken = valToken.Replace("{AssetUid}", reminder.UniqueAssetId ?? "");
                                                    checkItem["Value"] = valToken;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The filled token is assigned in place to the parsed configuration, so the
                    // same object is sent as the top-level Checks and as the Checks of the single
                    // ActionTrackers entry.
                    var requestDto = new RequestActionTrackerDto
                    {
                        SiteIds = siteIds,
                        CategoryId = category.Id,
                        StartTrigger = startTrigger,
                        Checks = checksToken,
                        ActionTrackers = new List<CreateActionTrackersRequestDto>
                        {
                            new CreateActionTrackersRequestDto
                            {
                                // Exactly one tracker is requested per reminder.
                                Checks = checksToken
                            }
                        }
                    };

                    var requestParams = new RequestParams { CurentUserId = systemUserId };
                    // The business layer runs with the system user as the current user, which is
                    // why the membership, sites and division record are prepared beforehand.
                    var bll = new ActionTrackersBll(connectionString, requestParams);
                    
                    // Creation runs against the reminder's organisation; the category, sites and
                    // start trigger gathered above make up the request.
                    var creationResult = await bll.CreateActionTrackerAsync(reminder.OrganisationId, requestDto);

                    // A non-success result is logged with its message, and nothing already written
                    // for the system user is undone.
                    if (creationResult.Status != ResponseStatus.Success)
                    {
                        _logger.Error($"Failed to create Action Tracker for Asset {reminder.UniqueAssetId}. Reason: {creationResult.Message}");
                    }
                    else
                    {
                        _logger.Info($"Successfully created Action Tracker for Asset {reminder.UniqueAssetId}. Response: {JsonConvert.SerializeObject(creationResult.Data)}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches everything, including JSON parse errors and repository failures, so the
                // caller's loop carries on with the next reminder.
                _logger.Error(ex, $"Exception in CreateActionTrackerForReminder for Asset {reminder.UniqueAssetId}");
            }
        }
    }
}
