/*
 * Provides the business operations for divisions, which the exports and audit records label as
 * categories or issue types. It reads divisions together with their checklists, field staff,
 * escalation rules, attachments and sites; creates and updates divisions with their link rows and
 * audit entries; exports CSV files; lists field staff; and stores uploaded documents. Every method
 * works through one MySqlConnection, _conn, which the constructor also hands to DivisionsRepo, and
 * uses the caller's RequestParams for the organisation, the user and the resource id. Most public
 * methods catch their exceptions, log them through LogError and return a BaseResponse whose Status
 * and Message carry the outcome. Update is the only method that opens _conn itself and wraps its
 * writes in a transaction, and it closes the connection in a finally block.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Derives from BaseBLL, whose LogError method is called in each catch block of this class with
    /// the exception and the method name.
    /// </summary>
    public class DivisionsBLL : BaseBLL
    {
        /// <summary>
        /// Created once in the constructor over _conn, so every repository call made through it
        /// uses the same connection object as the other repositories that are built from _conn
        /// inside the methods.
        /// </summary>
        DivisionsRepo _repo;
        /// <summary>
        /// Supplies the caller's context: OrgId, OwnedOrgs, CurentUserId and ResourceId. Several
        /// methods take ResourceId as the division id or user id instead of reading an id from the
        /// request body.
        /// </summary>
        RequestParams _currentUserDetails;
        /// <summary>
        /// Shared connection. Only Update opens and closes it explicitly. Every other method passes
        /// it to the repositories and leaves opening and closing to them.
        /// </summary>
        MySqlConnection _conn;
        /// <summary>
        /// The raw string lets some methods build a repository with its own connection instead of
        /// _conn: UsersRepo in Insert and LogAuditAsync, and OrganisationRepo in
        /// GetDivisionHistory.
        /// </summary>
        string _connectionString;
        /// <summary>
        /// NLog class logger. In this class it is used only by UploadAssociatedDocument, to trace
        /// each incoming file and to report a rejected one.
        /// </summary>
        Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Builds the connection but does not open it, so the object is cheap to create for each
        /// request. The connection string is also stored for the repositories that need their own
        /// connection.
        /// </summary>
        public DivisionsBLL(string connectionString, RequestParams currentUserDetails)
        {
            _conn = new MySqlConnection(connectionString);
            _repo = new DivisionsRepo(_conn);
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
        }
        /// <summary>
        /// Turns divisions into a DataTable of display strings for the CSV export, one row per
        /// division in input order. Each row looks up its organisation's time zone separately, so a
        /// list of n divisions makes n time-zone queries on _conn.
        /// </summary>
        private DataTable ConvertDivisionsToDataTable(List<DivisionDBO> divisions)
        {
            OrganisationRepo organisationRepoObj = new OrganisationRepo(_conn);
            DataTable dataTable = new DataTable();
            // These header strings are also the keys used to fill each DataRow below, so renaming
            // a column means editing both places the same way.
            string[] columns = {
                                    "Category",
                                    "Created",
                                    "Modified",
                                    "Anonymous reporting",
                                    "Users involved",
                                    "Assets involved",
                                    "Media allowed",
                                    "All app users permitted",
                                    "All fieldstaff permitted",
                                };
            for (int i = 0; i < columns.Length; i++)
            {
                dataTable.Columns.Add(columns[i]);
            }
            // Read once before the loop and applied to both the Created and the Modified
            // timestamps of every row.
            string exportedDateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];
            DataRow dataRow = null;
            for (int i = 0; i < divisions.Count; i++)
            {
                // OrganisationId, CreatedOn and ModifiedOn are read with .Value, so each division
                // must have all three set. A null throws InvalidOperationException, which ends the
                // whole export in the caller's catch.
                string localTimeString = organisationRepoObj.GetTimeZoneByOrgId(divisions[i].OrganisationId.Value);
                dataRow = dataTable.NewRow();
                dataRow["Category"] = divisions[i].DivisionName;
                // The UTC timestamp is converted to the organisation's local time, formatted, and
                // then wrapped as ="...". A spreadsheet opening the CSV then treats the value as a
                // literal text formula instead of re-parsing it as a date.
                dataRow["Created"] = $"=\"{Utils.FormatDateTime(TimeConverter.LocalTime(divisions[i].CreatedOn.Value, localTimeString), exportedDateFormat)}\"";
                dataRow["Modified"] = $"=\"{Utils.FormatDateTime(TimeConverter.LocalTime(divisions[i].ModifiedOn.Value, localTimeString), exportedDateFormat)}\"";
                // Each nullable flag becomes "Yes" only when it holds true. Both false and null
                // become "No", so the export cannot tell an unset flag from a cleared one. For
                // example, AnonymousReporting null gives "No" and true gives "Yes".
                dataRow["Anonymous reporting"] = divisions[i].AnonymousReporting.HasValue ? (bool)divisions[i].AnonymousReporting ? "Yes" : "No" : "No";
                dataRow["Users involved"] = divisions[i].UsersEnabled.HasValue ? (bool)divisions[i].UsersEnabled ? "Yes" : "No" : "No";
                dataRow["Assets involved"] = divisions[i].AssetsEnabled.HasValue ? (bool)divisions[i].AssetsEnabled ? "Yes" : "No" : "No";
                dataRow["Media allowed"] = divisions[i].MediaEnabled.HasValue ? (bool)divisions[i].MediaEnabled ? "Yes" : "No" : "No";
                dataRow["All app users permitted"] = divisions[i].PermitAllAppUsers.HasValue ? (bool)divisions[i].PermitAllAppUsers ? "Yes" : "No" : "No";
                dataRow["All fieldstaff permitted"] = divisions[i].PermitAllFieldStaff.HasValue ? (bool)divisions[i].PermitAllFieldStaff ? "Yes" : "No" : "No";
                dataTable.Rows.Add(dataRow);
            }
            return dataTable;
        }
        /// <summary>
        /// Turns field staff records into a six-column DataTable for the field staff export. Values
        /// are copied as they are, except the phone number, which is assembled from two fields.
        /// </summary>
        private DataTable ConvertFieldStaffsToDataTable(List<FieldStaffDBO> fieldstaffs)
        {
            DataTable dataTable = new DataTable();
            string[] columns = {
                                    "Organisation Name",
                                    "Category(s)",
                                    "First Name",
                                    "Last Name",
                                    "Mobile Number",
                                    "Ticket Sites",
                                };
            for (int i = 0; i < columns.Length; i++)
            {
                dataTable.Columns.Add(columns[i]);
            }
            string exportedDateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];
            for (int i = 0; i < fieldstaffs.Count; i++)
            {
                DataRow dataRow = dataTable.NewRow();
                dataRow["Organisation Name"] = fieldstaffs[i].OrganisationName;
                dataRow["Category(s)"] = fieldstaffs[i].DivisionName;
                dataRow["First Name"] = fieldstaffs[i].FirstName;
                dataRow["Last Name"] = fieldstaffs[i].LastName;
                // Prefixes "+" to the country code followed by the number. For example,
                // CountryCode "1" and MobileNumber "5550100" give "+15550100". A null country code
                // adds nothing, leaving "+" directly before the number.
                dataRow["Mobile Number"] = "+" + fieldstaffs[i].CountryCode + fieldstaffs[i].MobileNumber;
                // IncidentSitesText is not loaded by the repository. ExportFieldStaff fills it
                // before calling this method, so any other caller must set it first.
                dataRow["Ticket Sites"] = fieldstaffs[i].IncidentSitesText;
                dataTable.Rows.Add(dataRow);
            }
            return dataTable;
        }
        /// <summary>
        /// Exports the filtered divisions to a CSV file, uploads it, and returns the relative file
        /// path. Missing organisation and site filters are filled in from the current user before
        /// the query. The passed filter object is modified in place.
        /// </summary>
        public BaseResponse ExportDivisions(DivisionsFilter divisionsFilter)
        {
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                OrganisationRepo organisationRepoObj = new OrganisationRepo(_conn);
                if (divisionsFilter.OrgId == null)
                {
                    // When no organisations are given, the export covers every organisation the
                    // current user owns. The filter keeps this value for the rest of the method.
                    divisionsFilter.OrgId = _currentUserDetails.OwnedOrgs;
                }
                if (divisionsFilter.SiteId == null || !divisionsFilter.SiteId.Any())
                {
                    var incidentsRepoObj = new IncidentsRepo(_conn);
                    // Only the first organisation id is used to work out the accessible sites,
                    // even when OrgId holds several. FirstOrDefault on an empty list passes 0.
                    divisionsFilter.SiteId = incidentsRepoObj.GetUserAccessibleSites(divisionsFilter.OrgId.FirstOrDefault(), _currentUserDetails.CurentUserId);
                }
                List<DivisionDBO> divisions = _repo.Get(divisionsFilter.OrgId, divisionsFilter.DivisionId, divisionsFilter.SiteId, divisionsFilter.SearchTerm);
                // The timestamp in the file name uses the first organisation's time zone. Each
                // row's own dates are converted separately inside ConvertDivisionsToDataTable.
                string localTimeString = organisationRepoObj.GetTimeZoneByOrgId(divisionsFilter.OrgId.FirstOrDefault());
                DateTime localTime = TimeConverter.LocalTime(DateTime.UtcNow, localTimeString);
                DataTable data = ConvertDivisionsToDataTable(divisions);
                var exportsFolder = ConfigurationManager.AppSettings["EXPORTS_FOLDER"];
                var fileDateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                // The relative name is the EXPORTS_FOLDER setting joined with a fixed prefix, the
                // local time formatted with EXPORTED_FILE_DATE_FORMAT, and ".csv". This relative
                // form is both the upload key and the path returned to the client.
                var targetFile = Path.Combine(exportsFolder, String.Format("{0}{1}{2}", "TELMEVO_IssueTypes_", localTime.ToString(fileDateFormat), ".csv"));
                // MapPath turns "~/folder/file.csv" into a physical path under the application
                // root. It needs HttpContext.Current, so this export only works while an HTTP
                // request is being handled.
                var targetFilePath = HttpContext.Current.Server.MapPath(Path.Combine("~", targetFile));
                ExcelHelper.WriteDataToCSV(data, targetFilePath);
                // The CSV is written to local disk first and then uploaded from that path. If the
                // write throws, nothing is uploaded and the catch returns Error.
                AttachmentsHelper.UploadFileToS3(targetFilePath, targetFile);
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = targetFile
                    }
                };
                // The success path returns from inside the try. The return after the catch is
                // reached only after an exception, and then carries Status Error.
                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(ExportDivisions));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }
        /// <summary>
        /// Builds the full detail of every division in one organisation that the optional user and
        /// site filters allow. Each division gets asset types, checklists split by type, field
        /// staff, attachments, escalation rules with their users and notification types, and sites.
        /// The method makes several queries for each division, so the cost grows with the number of
        /// divisions.
        /// </summary>
        public async Task<BaseResponse> Get(int orgId, DivisionsFilter divisionsFilter)
        {
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                // Stays null unless the repository returns otherwise. The same value limits both
                // the division query and the checklist query below, so both cover the same
                // divisions.
                List<int> allowedDivisions = null;
                if (divisionsFilter == null)
                {
                    response.Message = "Division filter is a required field.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                List<int> locationIds = new List<int>();
                // A null or empty SiteId means every site the current user can reach in this
                // organisation, not all sites.
                if (divisionsFilter.SiteId == null || !divisionsFilter.SiteId.Any())
                {
                    var incidentsRepoObj = new IncidentsRepo(_conn);
                    locationIds = incidentsRepoObj.GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }
                else
                {
                    locationIds = divisionsFilter.SiteId;
                }
                // A user id alone is not enough. The role must also be given and must match a
                // defined Role value. For example, UserId 5 with UserTypeId 99 gives the
                // invalid-type message when 99 is not a Role value. UserId 5 with UserTypeId 0
                // falls through to the next check.
                if (divisionsFilter.UserId > 0 && divisionsFilter.UserTypeId != 0 && !Enum.IsDefined(typeof(Role),divisionsFilter.UserTypeId))
                {
                    response.Message = "Invalid user type. Please provide a correct user type.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // This check runs after the invalid-type check, so a zero type always gets this
                // message. When UserId is 0 or negative, neither check applies and the repository
                // receives the id and type unchanged.
                if (divisionsFilter.UserId > 0 && divisionsFilter.UserTypeId == 0)
                {
                    response.Message = "UserTypeId is required for the given user.";
                    response.Status = ResponseStatus.Error;
                    return response;                   
                }

                allowedDivisions = _repo.GetDivisionsByUserRoleId(divisionsFilter.UserId,divisionsFilter.UserTypeId);
                var data = _repo.GetAllDivisionsData(orgId, allowedDivisions, locationIds);

                // Each division gets its asset type ids through a separate query, one per
                // division.
                foreach (var datum in data)
                {
                    datum.AssetTypeIds = _repo.GetAssetTypeIdByDivisionId(datum.Id.Value);
                }
                // All checklist rows for the organisation, limited to allowedDivisions, are
                // fetched once and matched to divisions in memory by DivisionId in the loop below.
                var checkListByOrganisations = _repo.GetCheckListByOrganisation(orgId,allowedDivisions);

                List<CheckListDBO> checkList = null;
                List<CheckListDBO> investigation = null;
                CheckListDBO checkListrecord = null;

                var orgIds = new List<int>() { orgId };

                // For each division, fresh Checklist and Investigation lists are started, and
                // every checklist row with the same DivisionId is copied into a new CheckListDBO.
                // The cost is the number of divisions times the number of checklist rows.
                for (int i = 0; i < data.Count; i++)
                {
                    checkList = new List<CheckListDBO>();
                    investigation = new List<CheckListDBO>();

                    for (int j = 0; j < checkListByOrganisations.Count; j++)
                    {
                        if (data[i].Id == checkListByOrganisations[j].DivisionId)
                        {
                            checkListrecord = new CheckListDBO
                            {
                                DivisionId = checkListByOrganisations[j].DivisionId,
                                Question = checkListByOrganisations[j].Question,
                                DisplayOrder = checkListByOrganisations[j].DisplayOrder,
                                Status = checkListByOrganisations[j].Status,
                                IsMandatory = checkListByOrganisations[j].IsMandatory,
                                MultiSelect = checkListByOrganisations[j].MultiSelect,
                                QuestionType = checkListByOrganisations[j].QuestionType,
                                CheckListType = checkListByOrganisations[j].CheckListType

                            };

                            if (!String.IsNullOrWhiteSpace(checkListByOrganisations[j].OptionsStr))
                            {
                                string optionsJson = checkListByOrganisations[j].OptionsStr;
                                // Options are stored as one comma-joined string, the same form
                                // Insert and Update write with String.Join(","). For example,
                                // "Yes,No,N/A" becomes three options. An option that itself
                                // contains a comma comes back as two.
                                checkListrecord.Options = optionsJson.Split(',').ToList();
                            }

                            // Fills the four fixed Option fields from the list. Option1 is always
                            // set and Options 2 to 4 are first reset to empty, then filled as far
                            // as the count allows. For example, two options give Option1 "Yes",
                            // Option2 "No", and Option3 and Option4 "". Options beyond the fourth
                            // appear only in Options and NumberOfOptions.
                            if (checkListrecord.Options != null && checkListrecord.Options.Count > 0)
                            {
                                checkListrecord.NumberOfOptions = checkListrecord.Options.Count;
                                if (checkListrecord.NumberOfOptions >= 1)
                                {
                                    checkListrecord.Option1 = checkListrecord.Options[0];
                                    checkListrecord.Option2 = String.Empty;
                                    checkListrecord.Option3 = String.Empty;
                                    checkListrecord.Option4 = String.Empty;
                                }
                                if (checkListrecord.NumberOfOptions >= 2)
                                {
                                    checkListrecord.Option2 = checkListrecord.Options[1];
                                }
                                if (checkListrecord.NumberOfOptions >= 3)
                                {
                                    checkListrecord.Option3 = checkListrecord.Options[2];
                                }
                                if (checkListrecord.NumberOfOptions >= 4)
                                {
                                    checkListrecord.Option4 = checkListrecord.Options[3];
                                }
                            }
                            // The Id is copied after the options so the record is complete before
                            // it is sorted into one of the two lists.
                            checkListrecord.Id = checkListByOrganisations[j].Id;
                            // Only rows typed Investigation go to the Investigation list.
                            // Checklist rows, and rows of any other type or with no type, go to
                            // CheckLists.
                            if(checkListrecord.CheckListType == CheckListType.Investigation)
                            {
                                investigation.Add(checkListrecord);
                            }
                            else
                            {
                                checkList.Add(checkListrecord);
                            }
                           
                        }
                        // These two assignments run on every pass of the inner loop and set the
                        // same list references each time. With no checklist rows at all they never
                        // run, and the division keeps the lists it came back with from the
                        // repository.
                        data[i].Investigation = investigation;
                        data[i].CheckLists = checkList;
                    }
                }

                // Field staff for this organisation are fetched once with the FieldStaff role and
                // grouped by division id in memory, so a division with no staff gets an empty list
                // rather than null.
                var fieldstaff = _repo.GetAllDivisionFieldStaffData(orgIds, (int)Role.FieldStaff);

                foreach (var division in data)
                {
                    division.FieldStaff = fieldstaff.Where(x => x.DivisionId == division.Id).ToList();
                }
                // allDivisions points to the same list as data, so data[i] and allDivisions[i] are
                // always the same division.
                var allDivisions = data;
                for (int i = 0; i < data.Count; i++)
                {
                    data[i].DivisionAttachments = _repo.GetAllDivisionAttachments(allDivisions[i].Id.Value);
                }                               
                for (int i = 0; i < data.Count; i++)
                {
                    // Loads the escalation rows for each division. Every row then has its users
                    // and its notification types filled by two separate queries keyed on
                    // ParentUuid.
                    data[i].Escalates = _repo.GetEscalateMaster(allDivisions[i].Id.Value);
                    data[i].Escalates.ForEach(escalateDetails =>
                    {
                        var UsersNav = _repo.GetEscalateUserByUUID(escalateDetails.ParentUuid);
                        if (UsersNav != null && UsersNav.Any())
                        {
                            // User ids come back as strings. Non-numeric ones are dropped and
                            // duplicates removed, keeping the first occurrence in order. For
                            // example, "12", "x", "12", "7" become 12 and 7. When the query
                            // returns nothing, NotifierUserIds keeps the value the row already
                            // had.
                            escalateDetails.NotifierUserIds = UsersNav.Select(id => int.TryParse(id, out int i) ? (int?)i : null)
                                      .Where(id => id.HasValue)
                                      .Select(id => id.Value).Distinct()
                                      .ToList();
                        }
                    });
                    data[i].Escalates.ForEach(escalateDetails =>
                    {                        
                        // Notification types are read with a separate query for each escalation
                        // row, after every row's users have been filled.
                        escalateDetails.NotificationTypeIds = _repo.GetEscalateNotificationTypeByUUID(escalateDetails.ParentUuid);
                    });                    
                }
                for (int i = 0; i < data.Count; i++)
                {
                    // Sites are awaited one division at a time, so the queries run one after
                    // another, not in parallel.
                    data[i].Sites = await _repo.GetAllIncidentTypeLocations(allDivisions[i].Id.Value);
                }

                // Status is still Success from when the response was built. Only the catch changes
                // it to Error.
                response.Data = new BaseResponseData
                {
                    Divisions = data
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(Get));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }



        /// <summary>
        /// Returns a lighter division list (the DivisionsData payload) for one organisation, using
        /// the same user and role checks as Get. The response starts as Fail and becomes Success
        /// only after the data is loaded.
        /// </summary>
        public async Task<BaseResponse> GetDivisionsNameAndId(int orgId, DivisionsFilter divisionsFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (divisionsFilter == null)
                {
                    response.Message = "Division filter is a required field.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // Same rule and order as in Get: a user id needs a defined, non-zero Role value,
                // and the invalid-type message is checked before the missing-type message.
                if (divisionsFilter.UserId > 0 && divisionsFilter.UserTypeId != 0 && !Enum.IsDefined(typeof(Role), divisionsFilter.UserTypeId))
                {
                    response.Message = "Invalid user type. Please provide a correct user type.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                if (divisionsFilter.UserId > 0 && divisionsFilter.UserTypeId == 0)
                {
                    response.Message = "UserTypeId is required for the given user.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // Unlike Get, an empty or missing SiteId is not replaced with the user's
                // accessible sites. The repository receives it as it is, including null.
                var siteIds = divisionsFilter.SiteId;
                List<int> allowedDivisions = null;
                allowedDivisions = _repo.GetDivisionsByUserRoleId(divisionsFilter.UserId, divisionsFilter.UserTypeId);
                var data = await _repo.GetDivisionsData(orgId, allowedDivisions, siteIds);
                response.Data = new BaseResponseData
                {
                    DivisionsData = data
                };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetDivisionsNameAndId));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }
        /// <summary>
        /// Creates a division and everything linked to it, then writes a "Created" audit entry. The
        /// steps run in a fixed order: limit check, field validation, duplicate-name check, short
        /// code, division row, and then asset types, sites, users, checklists, escalations and
        /// field staff, all keyed on the new id. The writes run one after another with no
        /// transaction, so a failure part way leaves the earlier rows in place and returns Error.
        /// </summary>
        public async Task<BaseResponse> Insert(DivisionDBO division)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {                
                // The organisation's division limit is checked before the fields are validated, so
                // an organisation at its limit gets IncidentTypesLimitOver even for an invalid
                // request. That response keeps Status Fail and carries no Message.
                if(ValidateIncidentTypesCount(_currentUserDetails.OrgId))
                {                    
                    if (string.IsNullOrWhiteSpace(division.DivisionName))
                    {
                        // Validation failures keep Status Fail and put the text in an anonymous
                        // object in Data, not in Message, so clients must read Data.Message.
                        response.Data = new
                        {
                            Message = "DivisionName is required."
                        };
                        return response;
                    }


                    if (division.Sites == null || division.Sites.Count == 0)
                    {
                        response.Data = new
                        {
                            Message = "Site Id is required"
                        };
                        return response;
                    }
                }
                else
                {
                    response.ErrorCode = ErrorCode.IncidentTypesLimitOver;
                    return response;
                }
                // The name is trimmed only for the lookup. A match in the same organisation
                // returns DivisionAlreadyExists with Status Fail before anything is written.
                var existingDivision = _repo.GetDivisionByName(_currentUserDetails.OrgId, division.DivisionName?.Trim());
                if (existingDivision != null)
                {
                    response.ErrorCode = ErrorCode.DivisionAlreadyExists;
                    return response;
                }

                // The short code is built from the name's initials and saved with the division.
                // Update does not generate a new one.
                division.ShortCode = GenerateShortCode(division.DivisionName);

                // The organisation always comes from the current user, so an OrganisationId in the
                // request body is overwritten.
                division.OrganisationId = _currentUserDetails.OrgId;
                // CreateDivision returns the new primary key. Every insert below depends on
                // division.Id, so this must stay before them.
                division.Id = _repo.CreateDivision(division);

                List<int> assetTypeIds = new List<int>();
                // Each requested asset type is checked on its own, and only existing ones are
                // linked. AssetTypeIds is then replaced with the accepted ids, so the response and
                // the audit show what was saved. For example, [3, 99] with 99 unknown becomes [3].
                if (division.AssetTypeIds != null && division.AssetTypeIds.Count!=0)
                {
                    foreach (var assettypeId in division.AssetTypeIds)
                    {
                        if (_repo.CheckAssetTypeId(assettypeId))
                        {
                            _repo.InsertDivisionIdandAssetTypeId(division.Id, assettypeId);
                            assetTypeIds.Add(assettypeId);
                        }
                    }
                    division.AssetTypeIds.Clear();
                    division.AssetTypeIds = assetTypeIds;
                }
                List<IncidentTypesLocationsDBO> typeLocations = new List<IncidentTypesLocationsDBO>();
                // Validation above has already rejected a null or empty Sites list, so every
                // request that gets here creates at least one site link, in one batch call.
                if (division.Sites != null)
                {
                    foreach (var siteId in division.Sites)
                    {
                        var typeLocation = new IncidentTypesLocationsDBO
                        {
                            IncidentTypeId = division.Id.Value,
                            IncidentLocationId = siteId
                        };
                        typeLocations.Add(typeLocation);
                    }
                    _repo.CreateIncidentTypeLocations(typeLocations);
                }

                var usersToAdd = new List<UserDivisionDBO>();
                var userOrgsToAdd = new List<UserOrganisationDBO>();

                // Every user that GetSelectAllDivision returns for the organisation is linked to
                // the new division with that user's own role. Role is read with .Value and must be
                // present.
                foreach (var user in _repo.GetSelectAllDivision(_currentUserDetails.OrgId))
                {
                    var userDivision = new UserDivisionDBO
                    {
                        DivisionId = division.Id,
                        UserId = user.UserId,
                        Role = (int)user.Role.Value
                    };
                    usersToAdd.Add(userDivision);
                }

                // The comparison with true treats both null and false as off. When it is on, every
                // Subscriber of the organisation is linked.
                if (division.PermitAllAppUsers == true)
                {
                    foreach (var user in _repo.GetUsersByRolefromUserOrganisation(_currentUserDetails.OrgId, (int)Role.Subscriber))
                    {
                        var userDivision = new UserDivisionDBO
                        {
                            DivisionId = division.Id,
                            UserId = user.UserId,
                            Role = (int)user.Role.Value
                        };
                        usersToAdd.Add(userDivision);
                    }
                }

                // Same as above for FieldStaff users. A user who is both a Subscriber and field
                // staff can appear in both lists.
                if (division.PermitAllFieldStaff == true)
                {
                    foreach (var user in _repo.GetUsersByRolefromUserOrganisation(_currentUserDetails.OrgId, (int)Role.FieldStaff))
                    {
                        var userDivision = new UserDivisionDBO
                        {
                            DivisionId = division.Id,
                            UserId = user.UserId,
                            Role = (int)user.Role.Value
                        };
                        usersToAdd.Add(userDivision);
                    }
                }

                // Distinct compares entries with UserDivisionDBO's own Equals. Whether a user
                // added by two of the lists above ends up as one entry depends on that type. All
                // links are then written in one call.
                var distinctUsers = usersToAdd.Distinct().ToList();
                _repo.CreateDivisionUsers(distinctUsers);

                // Prepares the checklist items before saving. The first pass sets DivisionId,
                // gives items with no type the Checklist type, and joins Options into OptionsStr.
                // For example, ["Yes", "No"] becomes "Yes,No", the form the Get methods split
                // again.
                if (division.CheckLists != null && division.CheckLists.Count > 0)
                {
                    foreach (var checkList in division.CheckLists)
                    {
                        checkList.DivisionId = division.Id;
                        checkList.CheckListType = checkList.CheckListType == null ? CheckListType.Checklist : checkList.CheckListType;
                        if (checkList.Options != null)
                        {
                            checkList.OptionsStr = String.Join(",", checkList.Options);
                        }
                    }
                    foreach (var checkList in division.CheckLists)
                    {
                        checkList.DivisionId = division.Id;
                        // After the first pass no item has a null type. Any type other than
                        // Checklist is saved as Investigation, so only these two values reach the
                        // database from this list.
                        checkList.CheckListType = checkList.CheckListType == CheckListType.Checklist ? checkList.CheckListType : CheckListType.Investigation;
                    }
                    _repo.CreateCheckList(division.CheckLists);
                    // After saving, OptionsStr is cleared on items that have Options, so the
                    // returned division carries the options only as a list.
                    foreach (var checkLists in division.CheckLists)
                    {
                        if (checkLists.Options != null)
                        {
                            checkLists.OptionsStr = null;
                        }
                    }
                }
                // The investigation items get the same two normalising passes as the checklist
                // above and are saved with their own CreateCheckList call. Their OptionsStr is
                // then cleared in the same way.
                if (division.Investigation != null && division.Investigation.Count > 0)
                {
                    foreach (var checkList in division.Investigation)
                    {
                        checkList.DivisionId = division.Id;
                        checkList.CheckListType = checkList.CheckListType == null ? CheckListType.Checklist : checkList.CheckListType;
                        if (checkList.Options != null)
                        {
                            checkList.OptionsStr = String.Join(",", checkList.Options);
                        }
                    }
                    foreach (var checkList in division.Investigation)
                    {
                        checkList.DivisionId = division.Id;
                        checkList.CheckListType = checkList.CheckListType == CheckListType.Checklist ? checkList.CheckListType : CheckListType.Investigation;
                    }
                    _repo.CreateCheckList(division.Investigation);
                    foreach (var checkLists in division.Investigation)
                    {
                        if (checkLists.Options != null)
                        {
                            checkLists.OptionsStr = null;
                        }
                    }
                }



                // Each escalation config becomes one or more rows that all share one new
                // ParentUuid. This is the key the Get methods later use to collect the rule's
                // users and notification types. NotificationTypeIds and NotifierUserIds must not
                // be null, because both are read without checks.
                if (division.EscalateConfig != null && division.EscalateConfig.Count > 0)
                {
                    foreach (var escConfig in division.EscalateConfig)
                    {
                        var parentUuid = Guid.NewGuid().ToString();
                        var notifyingBy = (int)EscalateNotificationType.email;
                        var notifierUserIds = escConfig.NotifierUserIds;
                        // The notification type ids are strings, so the email enum's numeric value
                        // is compared in its string form. When email is selected, one master row
                        // stores all notifier ids joined with commas. For example, users 4 and 9
                        // give UserIds "4,9".
                        if (escConfig.NotificationTypeIds.Contains(notifyingBy.ToString()))
                        {
                            var masterEmail = new EscalateDBO
                            {
                                DivisionId = division.Id,
                                Days = escConfig.Days,
                                Hrs = escConfig.Hrs,
                                Min = escConfig.Min,
                                UserIds = string.Join(",", escConfig.NotifierUserIds),
                                NotificationTypeIds = escConfig.NotificationTypeIds,
                                ParentUuid = parentUuid,
                                AssignedToNotification = escConfig.AssignedToNotification
                            };
                            _repo.InsertEscalateMasterForEmailDivision(masterEmail);
                        }
                        // When the rule notifies the assigned person and lists no users, this
                        // single row with empty UserIds is the only non-email row saved for the
                        // config. Without it, the rule would be lost.
                        if (escConfig.AssignedToNotification && !notifierUserIds.Any())
                        {
                            var masterAssignedTo = new EscalateDBO
                            {
                                DivisionId = division.Id,
                                Days = escConfig.Days,
                                Hrs = escConfig.Hrs,
                                Min = escConfig.Min,
                                UserIds = string.Empty,
                                NotificationTypeIds = escConfig.NotificationTypeIds,
                                ParentUuid = parentUuid,
                                AssignedToNotification = escConfig.AssignedToNotification
                            };
                            _repo.InsertEscalateMasterForDivision(masterAssignedTo);
                        }

                        // Each listed user gets their own row. Before the row is inserted, the
                        // user is also given access to the division when they have no field-staff
                        // record for it.
                        foreach (var userId in escConfig.NotifierUserIds)
                        {
                            var escConfigUser = new EscalateDBO
                            {
                                DivisionId = division.Id,
                                Days = escConfig.Days,
                                Hrs = escConfig.Hrs,
                                Min = escConfig.Min,
                                UserId = userId,
                                NotificationTypeIds = escConfig.NotificationTypeIds,
                                ParentUuid = parentUuid,
                                AssignedToNotification = escConfig.AssignedToNotification
                            };
                            GiveTheFieldStaffAccessToDivisionId(escConfigUser.UserId.Value, escConfigUser.DivisionId.Value);
                            _repo.InsertEscalateMasterForDivision(escConfigUser);
                        }
                    }
                }
                // Field staff use a UsersRepo with its own connection from the connection string.
                // Ids that match no user are skipped without an error.
                if (division.FieldStaff != null && division.FieldStaff.Count > 0)
                {
                    var repoUser = new UsersRepo(_connectionString);
                    foreach (var fieldstaff in division.FieldStaff)
                    {
                        fieldstaff.DivisionId = division.Id;
                        if (repoUser.GetUserById(fieldstaff.UserId.Value) != null)
                        {
                            // Every existing user listed here is linked to the division with the
                            // FieldStaff role, with no check for an existing link.
                            _repo.CreateDivisionFieldStaffForUserIdAndDivisionId(fieldstaff.UserId.Value, fieldstaff.DivisionId.Value,(int)Role.FieldStaff);
                            int organisationId = _currentUserDetails.OrgId;
                            // Makes sure the user also belongs to the organisation as field staff.
                            // If they do not, a verified, non-portal membership is inserted. A
                            // membership with a different role does not count.
                            var checkUserOrganisation = repoUser.GetUserOrganisationByRoleId(fieldstaff.UserId.Value, organisationId, (int)Role.FieldStaff);
                            if (checkUserOrganisation == null)
                            {
                                var userOrganisation = new UserOrganisationDBO
                                {
                                    UserId = fieldstaff.UserId,
                                    OrganisationId = organisationId,
                                    Role = Role.FieldStaff,
                                    VerificationStatus = VerificationStatus.Verified,
                                    IsPortalUser = false
                                };
                                userOrganisation.Id = repoUser.InsertUserOrganisation(userOrganisation);
                            }

                        }
                    }

                }
                // The audit stores site and asset type names rather than ids. Empty or missing
                // selections are recorded as an empty string.
                string siteNames = division.Sites != null && division.Sites.Any()
                    ? _repo.GetSiteNamesAsString(_currentUserDetails.OrgId, division.Sites)
                    : string.Empty;

                string assetTypeNames = division.AssetTypeIds != null && division.AssetTypeIds.Any()
                    ? _repo.GetAssetTypeNamesAsString(division.AssetTypeIds)
                    : string.Empty;

                // The counts come from the request's lists, so a list that was not sent is audited
                // as null rather than 0.
                var auditLog = new AuditLogDivisionDto
                {
                    DivisionName = division.DivisionName,
                    ShortCode = division.ShortCode,
                    Sites = siteNames,
                    AssetTypes = assetTypeNames,
                    AllowAnonymousReporting = division.AnonymousReporting,
                    AllowUsersInvolved = division.UsersEnabled,
                    AllowAssetsInvolved = division.AssetsEnabled,
                    EnableMedia = division.MediaEnabled,
                    AllowReportingInsideGeofenceOnly = division.IncidentsInGeofenceOnly,
                    AllowThisForAllAppUsers = division.PermitAllAppUsers,
                    AllowThisForAllFieldStaff = division.PermitAllFieldStaff,
                    ChecklistCount = division.CheckLists?.Count,
                    InvestigationChecklistCount = division.Investigation?.Count,
                    EscalateAndInformToCount = division.EscalateConfig?.Count,
                    FieldStaffCount = division.FieldStaff?.Count
                };
                TaltetorRepo taltetorRepo = new TaltetorRepo(_conn);
                // The audit module id is looked up by the fixed module name "Tickets". Update and
                // GetList use the same lookup.
                int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Tickets");
                var repoUserAudit = new UsersRepo(_conn);
                string currentuserName = repoUserAudit.GetUserNameById(_currentUserDetails.CurentUserId);
                var auditLogRequest = new LogGenericAuditRequest
                {
                    ModuleId = moduleId,
                    EntityId = division.Id.Value,
                    EntityTypeEnum = AuditLogEntityType.Division,
                    ChangeType = AuditLogChangeType.Created,
                    OldValue = null,
                    NewValue = auditLog,
                    UserId = _currentUserDetails.CurentUserId,
                    OrganisationId = _currentUserDetails.OrgId,
                    ChangedByName = currentuserName

                };
                AuditLogHelper auditHelper = new AuditLogHelper();
                // The audit is awaited after all the inserts. If it throws, the catch returns
                // Error even though the division and its links have already been written.
                await auditHelper.LogGenericAuditAsync(auditLogRequest);

                // The returned division includes the new Id, the generated ShortCode and the
                // filtered AssetTypeIds.
                response.Data = new BaseResponseData
                {
                    Division = division
                };
                response.Status = ResponseStatus.Success;


                return response;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(Insert));
            }
            return response;
        }
        /// <summary>
        /// Replaces a division's settings and links inside a transaction, then writes an "Updated"
        /// audit entry holding the old and new values. The division id comes from ResourceId, not
        /// from the body. The old values are read before anything changes, so the audit can show
        /// the state before the edit.
        /// </summary>
        public async Task<BaseResponse> Update(DivisionDBO division)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction sqlTransaction = null;
            try
            {
                // The connection is opened here and closed in finally, so the early returns below
                // also close it.
                _conn.Open();
                division.Id = _currentUserDetails.ResourceId;
                division.OrganisationId = _currentUserDetails.OrgId;
                // ResourceId is an int, so the id is never null here. Only zero or negative values
                // are rejected. Like Insert, validation errors go into Data with Status Fail.
                if (division.Id <= 0)
                {
                    response.Data = new
                    {
                        Message = "Id is required."
                    };
                    return response;
                }
                if (string.IsNullOrWhiteSpace(division.DivisionName))
                {
                    response.Data = new
                    {
                        Message = "DivisionName is required."
                    };
                    return response;
                }
                if (division.Sites == null || division.Sites.Count == 0)
                {
                    response.Data = new
                    {
                        Message = "Site is rquired."
                    };
                    return response;
                }

                // Fetch existing division data for comparison
                var oldDivision = _repo.GetDivisionById(division.Id.Value);
                // Null-conditional reads let a missing division produce null old values in the
                // audit rather than an exception.
                var oldDivisionName = oldDivision?.DivisionName;
                var oldShortCode = oldDivision?.ShortCode;
                // The current site ids are turned into names now, before the site links are
                // replaced below. Otherwise the old audit value would show the new sites.
                var oldSiteIds = _repo.GetSiteIdsByDivisionId(division.Id.Value);
                var oldSites = oldSiteIds.Any()? _repo.GetSiteNamesAsString(_currentUserDetails.OrgId, oldSiteIds): string.Empty;
                var oldAssetTypeIds = _repo.GetAssetTypeIdsByDivisionId(division.Id.Value);
                var oldAssetTypes = oldAssetTypeIds.Any()? _repo.GetAssetTypeNamesAsString(oldAssetTypeIds): string.Empty;
                var oldAllowAnonymousReporting = oldDivision?.AnonymousReporting;
                var oldAllowUsersInvolved = oldDivision?.UsersEnabled;
                var oldAllowAssetsInvolved = oldDivision?.AssetsEnabled;
                var oldEnableMedia = oldDivision?.MediaEnabled;
                var oldAllowReportingInsideGeofenceOnly = oldDivision?.IncidentsInGeofenceOnly;
                var oldAllowThisForAllAppUsers = oldDivision?.PermitAllAppUsers;
                var oldAllowThisForAllFieldStaff = oldDivision?.PermitAllFieldStaff;
                // The checklist and investigation counts are taken separately, matching the two
                // counts in the audit record.
                var oldChecklistCount = _repo.GetCheckListCountByDivisionId(division.Id.Value, CheckListType.Checklist);
                var oldInvestigationChecklistCount = _repo.GetCheckListCountByDivisionId(division.Id.Value, CheckListType.Investigation);
                var oldEscalateAndInformToCount = _repo.GetEscalateConfigCountByDivisionId(division.Id.Value);
                var oldFieldStaffCount = _repo.GetFieldStaffCountByDivisionId(division.Id.Value);

                // Deleting attachments happens before the transaction begins, so Commit and
                // Rollback below do not include it.
                if (division.DeleteAttachmentIds != null && division.DeleteAttachmentIds.Any())
                {
                    _repo.DeleteDivisionAttachment(division.DeleteAttachmentIds);
                }
                // A name match counts as a duplicate only when it belongs to another division, so
                // keeping the same name or changing its letter case on the same record is allowed.
                var existingDivision = _repo.GetDivisionByName(_currentUserDetails.OrgId, division.DivisionName?.Trim());
                if (existingDivision != null && existingDivision.Id != division.Id)
                {
                    response.ErrorCode = ErrorCode.DivisionAlreadyExists;
                    return response;
                }
                // From here to Commit, an exception reaches the catch with sqlTransaction still
                // set, and the catch rolls it back.
                sqlTransaction = _conn.BeginTransaction();
                division.OrganisationId = _currentUserDetails.OrgId;
                _repo.UpdateDivision(division);

                var newAssetTypeIds = new List<int>();
                // Asset type links are replaced completely: all existing links are deleted, then
                // the valid requested ids are inserted in one batch. An empty or missing
                // AssetTypeIds therefore removes every asset type from the division.
                _repo.DeleteAssetTypeIdInDivision(division.Id.Value);
               
                if (division.AssetTypeIds != null && division.AssetTypeIds.Count != 0)
                {
                    // Keep only asset types that exist
                    var validAssetTypeIds = _repo.GetValidAssetTypeIds(division.AssetTypeIds);
                    
                    if (validAssetTypeIds.Count > 0)
                    {
                         _repo.BulkInsertDivisionAssetTypes(division.Id, validAssetTypeIds);
                        // newAssetTypeIds holds only the ids that were inserted, so the new audit
                        // value shows what was saved, not what was sent. For example, a request
                        // for [3, 99] with 99 unknown audits only 3.
                        newAssetTypeIds.AddRange(validAssetTypeIds);
                    }
                }
                List<IncidentTypesLocationsDBO> typeLocations = new List<IncidentTypesLocationsDBO>();
                if (division.Sites != null && division.Sites.Count > 0)
                {
                    // Site links are replaced by a delete followed by a batch insert, both inside
                    // the transaction.
                    _repo.DeleteIncidentTypeLocations(division.Id.Value);
                    foreach (var siteId in division.Sites)
                    {
                        var typeLocation = new IncidentTypesLocationsDBO
                        {
                            IncidentTypeId = division.Id.Value,
                            IncidentLocationId = siteId
                        };
                        typeLocations.Add(typeLocation);
                    }
                    _repo.CreateIncidentTypeLocations(typeLocations);
                }
                else if (division.Sites != null && division.Sites.Count == 0)
                {
                    _repo.DeleteIncidentTypeLocations(division.Id.Value);
                }

                var usersToAdd = new List<UserDivisionDBO>();
                var userOrgsToAdd = new List<UserOrganisationDBO>();
                // Unlike Insert, only Subscribers who are not already in the division's
                // field-staff data for that role are added. When the flag is off, existing links
                // are left as they are.
                if (division.PermitAllAppUsers == true)
                {
                    var ownerUsersInDivisionFieldStaff = _repo.GetUsersFromDivisionFieldStaff(division.Id.Value, (int)Role.Subscriber);
                    var remainingUsers = _repo.GetRemainingUsersByRolefromUserOrganisation(_currentUserDetails.OrgId, (int)Role.Subscriber, ownerUsersInDivisionFieldStaff);
                    foreach (var user in remainingUsers)
                    {
                        var userDivision = new UserDivisionDBO
                        {
                            DivisionId = division.Id,
                            UserId = user.UserId,
                            Role = (int)user.Role.Value
                        };
                        usersToAdd.Add(userDivision);
                    }
                }

                // Same rule for FieldStaff users: those already present for the division with that
                // role are excluded before they are added.
                if (division.PermitAllFieldStaff == true)
                {
                    var fieldStaffUsersInDivisionFieldStaff = _repo.GetUsersFromDivisionFieldStaff(division.Id.Value, (int)Role.FieldStaff);
                    var remainingUsers = _repo.GetRemainingUsersByRolefromUserOrganisation(_currentUserDetails.OrgId, (int)Role.FieldStaff, fieldStaffUsersInDivisionFieldStaff);
                    foreach (var user in remainingUsers)
                    {
                        var userDivision = new UserDivisionDBO
                        {
                            DivisionId = division.Id,
                            UserId = user.UserId,
                            Role = (int)user.Role.Value
                        };
                        usersToAdd.Add(userDivision);
                    }                    
                }

                // Called even when both flags are off, in which case the list is empty.
                _repo.CreateDivisionUsers(usersToAdd);

                // Holds the checklist ids already stored for this division. They are compared with
                // the request below.
                var checkListIds = _repo.GetCheckListDetails(division.Id.Value);

                // A missing CheckLists list becomes empty, so the audit's new ChecklistCount shows
                // 0 rather than null.
                division.CheckLists = division.CheckLists ?? new List<CheckListDBO>();
                List<int?> checkListIdsFromRequest = new List<int?>();
                List<CheckListDBO> newCheckLists = new List<CheckListDBO>();
                List<CheckListDBO> existingCheckLists = new List<CheckListDBO>(); 
                // Checklist and investigation items go into the same two lists: items with an Id
                // are updates and items without one are new. Unlike Insert, their CheckListType is
                // saved as sent.
                if (division.CheckLists != null && division.CheckLists.Count > 0)
                {
                    for (int i = 0; i < division.CheckLists.Count; i++)
                    {
                        division.CheckLists[i].DivisionId = division.Id;

                        if (division.CheckLists[i].Options != null)
                        {
                            division.CheckLists[i].OptionsStr = String.Join(",", division.CheckLists[i].Options);
                        }
                        if (division.CheckLists[i].Id != null)
                        {
                            checkListIdsFromRequest.Add(division.CheckLists[i].Id);
                            existingCheckLists.Add(division.CheckLists[i]);
                        }
                        else
                        {
                            newCheckLists.Add(division.CheckLists[i]);
                        }
                    }
                }
                if (division.Investigation != null && division.Investigation.Count > 0)
                {
                    for (int i = 0; i < division.Investigation.Count; i++)
                    {
                        division.Investigation[i].DivisionId = division.Id;

                        if (division.Investigation[i].Options != null)
                        {
                            division.Investigation[i].OptionsStr = String.Join(",", division.Investigation[i].Options);
                        }
                        if (division.Investigation[i].Id != null)
                        {
                            checkListIdsFromRequest.Add(division.Investigation[i].Id);
                            existingCheckLists.Add(division.Investigation[i]);
                        }
                        else
                        {
                            newCheckLists.Add(division.Investigation[i]);
                        }
                    }
                }
                // Stored checklist ids that the request did not send are passed to
                // UpdateCheckListStatus. For example, stored [10, 11, 12] and requested [10, 12]
                // pass [11].
                if (checkListIds.Count > 0)
                {
                    var checkListIdsList = checkListIds.Where(x => !checkListIdsFromRequest.Contains(x)).ToList();
                    if (checkListIdsList.Count > 0)
                    {
                        _repo.UpdateCheckListStatus(checkListIdsList);
                    }
                }
                if (newCheckLists.Count > 0)
                {
                    _repo.CreateCheckList(newCheckLists);
                }
                if (existingCheckLists.Count > 0)
                {
                    _repo.UpdateCheckList(existingCheckLists);
                }

                // A non-empty EscalateConfig replaces all escalation rows: every row is deleted,
                // then every config is written again.
                if (division.EscalateConfig != null && division.EscalateConfig.Count > 0)
                {
                    _repo.DeleteEscalateMasterByDivisionId(division.Id.Value);
                    foreach (var escConfig in division.EscalateConfig)
                    {
                        // A config without a ParentUuid is new and gets one. An existing config
                        // keeps its ParentUuid, so its identity survives the delete and re-insert,
                        // and its CreatedOn is set to the current UTC time.
                        if (escConfig.ParentUuid == null)
                        {
                            escConfig.ParentUuid = Guid.NewGuid().ToString();
                        }
                        else
                        {
                            escConfig.CreatedOn = DateTime.UtcNow;
                        }
                        var notifyingBy = (int)EscalateNotificationType.email;
                        var notifierUserIds = escConfig.NotifierUserIds;
                        // When the rule notifies assigned users, everyone holding an assigned
                        // ticket in this division is added. Union also removes duplicates, so [4,
                        // 9] with [9, 15] gives [4, 9, 15].
                        if (escConfig.AssignedToNotification)
                        {
                            var userIds = _repo.GetAllAssignedTicketUserId(division.Id.Value);
                            notifierUserIds = escConfig.NotifierUserIds.Union(userIds).ToList();
                        }
                        // The email master row joins the ids with a comma and a space, for example
                        // "4, 9, 15". Insert joins without the space.
                        if (escConfig.NotificationTypeIds.Contains(notifyingBy.ToString()))
                        {
                            var masterEmail = new EscalateDBO
                            {
                                DivisionId = division.Id,
                                Days = escConfig.Days,
                                Hrs = escConfig.Hrs,
                                Min = escConfig.Min,
                                UserIds = string.Join(", ", notifierUserIds),
                                NotificationTypeIds = escConfig.NotificationTypeIds,
                                ParentUuid = escConfig.ParentUuid,
                                AssignedToNotification = escConfig.AssignedToNotification
                            };
                            _repo.InsertEscalateMasterForEmailDivision(masterEmail);
                        }
                        // The placeholder row is written only when the merged list is still empty,
                        // meaning no listed users and no users with assigned tickets.
                        if (escConfig.AssignedToNotification && !notifierUserIds.Any())
                        {

                            var masterAssignedTo = new EscalateDBO
                            {
                                DivisionId = division.Id,
                                Days = escConfig.Days,
                                Hrs = escConfig.Hrs,
                                Min = escConfig.Min,
                                UserIds = string.Empty,
                                NotificationTypeIds = escConfig.NotificationTypeIds,
                                ParentUuid = escConfig.ParentUuid,
                                AssignedToNotification = escConfig.AssignedToNotification
                            };
                            _repo.InsertEscalateMasterForDivision(masterAssignedTo);
                        }

                        // Rows are created from the merged list, so users added from assigned
                        // tickets also get their own rows and division access.
                        foreach (var UserId in notifierUserIds)
                        {
                            var escConfigUser = new EscalateDBO
                            {
                                DivisionId = division.Id,
                                Days = escConfig.Days,
                                Hrs = escConfig.Hrs,
                                Min = escConfig.Min,
                                UserId = UserId,
                                NotificationTypeIds = escConfig.NotificationTypeIds,
                                ParentUuid = escConfig.ParentUuid,
                                AssignedToNotification = escConfig.AssignedToNotification
                            };

                            GiveTheFieldStaffAccessToDivisionId(escConfigUser.UserId.Value, escConfigUser.DivisionId.Value);
                            _repo.InsertEscalateMasterForDivision(escConfigUser);
                        }
                    }
                }
                else if (division.EscalateConfig != null && division.EscalateConfig.Count == 0)
                {
                    _repo.DeleteEscalateMasterByDivisionId(division.Id.Value);
                }

                // Field staff here use a UsersRepo on the shared _conn, not on a new connection as
                // in Insert.
                if (division.FieldStaff != null && division.FieldStaff.Count > 0)
                {
                    var repoUser = new UsersRepo(_conn);
                    foreach (var fieldstaff in division.FieldStaff)
                    {

                        fieldstaff.DivisionId = division.Id;
                        if (repoUser.GetUserById(fieldstaff.UserId.Value) != null)
                        {
                            // A FieldStaff link is created when the user has no record for this
                            // division, or has one with a different role. Because of the is-not
                            // pattern, a record whose Role is null also counts as different.
                            var record = _repo.GetDivisionFieldStaffByUserIdAndDivisionId(fieldstaff.UserId.Value, fieldstaff.DivisionId.Value);
                            if (record == null || record.Role is not Role.FieldStaff)
                            {
                                _repo.CreateDivisionFieldStaffForUserIdAndDivisionId(fieldstaff.UserId.Value,
                                    fieldstaff.DivisionId.Value,(int)Role.FieldStaff);
                            }
                            int organisationId = _currentUserDetails.OrgId;
                            // As in Insert, a FieldStaff membership in the organisation is created
                            // when the user has none with that role.
                            var checkUserOrganisation = repoUser.GetUserOrganisationByRoleId(fieldstaff.UserId.Value, organisationId, (int)Role.FieldStaff);
                            if (checkUserOrganisation == null)
                            {
                                var userOrganisation = new UserOrganisationDBO
                                {
                                    UserId = fieldstaff.UserId,
                                    OrganisationId = organisationId,
                                    Role = Role.FieldStaff,
                                    VerificationStatus = VerificationStatus.Verified,
                                    IsPortalUser = false
                                };
                                userOrganisation.Id = repoUser.InsertUserOrganisation(userOrganisation);
                            }

                        }
                    }
                }

                // sqlTransaction is cleared straight after Commit, so a later failure in the audit
                // steps does not try to roll back a transaction that is already committed.
                sqlTransaction.Commit();
                sqlTransaction = null;

                // Fetch the new values after the update
                string newSites = division.Sites != null && division.Sites.Any()
                    ? _repo.GetSiteNamesAsString(_currentUserDetails.OrgId, division.Sites)
                    : string.Empty;

                // The new asset type names come from the ids that were inserted, not from the
                // request.
                string newAssetTypes = newAssetTypeIds != null && newAssetTypeIds.Any()
                    ? _repo.GetAssetTypeNamesAsString(newAssetTypeIds)
                    : string.Empty;

                // Every old value was captured before the transaction, so the old and new values
                // compare the state before and after the edit.
                var oldValueDto = new AuditLogDivisionDto
                {
                    DivisionName = oldDivisionName,
                    ShortCode = oldShortCode,
                    Sites = oldSites,
                    AssetTypes = oldAssetTypes,
                    AllowAnonymousReporting = oldAllowAnonymousReporting,
                    AllowUsersInvolved = oldAllowUsersInvolved,
                    AllowAssetsInvolved = oldAllowAssetsInvolved,
                    EnableMedia = oldEnableMedia,
                    AllowReportingInsideGeofenceOnly = oldAllowReportingInsideGeofenceOnly,
                    AllowThisForAllAppUsers = oldAllowThisForAllAppUsers,
                    AllowThisForAllFieldStaff = oldAllowThisForAllFieldStaff,
                    ChecklistCount = oldChecklistCount,
                    InvestigationChecklistCount = oldInvestigationChecklistCount,
                    EscalateAndInformToCount = oldEscalateAndInformToCount,
                    FieldStaffCount = oldFieldStaffCount
                };

                // ShortCode comes from the request body because Update never regenerates it. The
                // counts come from the request lists, with CheckLists already defaulted to an
                // empty list.
                var newValueDto = new AuditLogDivisionDto
                {
                    DivisionName = division.DivisionName,
                    ShortCode = division.ShortCode,
                    Sites = newSites,
                    AssetTypes = newAssetTypes,
                    AllowAnonymousReporting = division.AnonymousReporting,
                    AllowUsersInvolved = division.UsersEnabled,
                    AllowAssetsInvolved = division.AssetsEnabled,
                    EnableMedia = division.MediaEnabled,
                    AllowReportingInsideGeofenceOnly = division.IncidentsInGeofenceOnly,
                    AllowThisForAllAppUsers = division.PermitAllAppUsers,
                    AllowThisForAllFieldStaff = division.PermitAllFieldStaff,
                    ChecklistCount = division.CheckLists?.Count,
                    InvestigationChecklistCount = division.Investigation?.Count,
                    EscalateAndInformToCount = division.EscalateConfig?.Count,
                    FieldStaffCount = division.FieldStaff?.Count
                };

                TaltetorRepo taltetorRepo = new TaltetorRepo(_conn);
                int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Tickets");
                var repoUserAudit = new UsersRepo(_conn);
                string currentuserName = repoUserAudit.GetUserNameById(_currentUserDetails.CurentUserId);
                var auditLogRequest = new LogGenericAuditRequest
                {
                    ModuleId = moduleId,
                    EntityId = division.Id.Value,
                    EntityTypeEnum = AuditLogEntityType.Division,
                    ChangeType = AuditLogChangeType.Updated,
                    OldValue = oldValueDto,
                    NewValue = newValueDto,
                    UserId = _currentUserDetails.CurentUserId,
                    OrganisationId = _currentUserDetails.OrgId,
                    ChangedByName = currentuserName

                };
                AuditLogHelper auditHelper = new AuditLogHelper();
                // The audit runs after Commit. If it fails, the response becomes Error even though
                // the update is already saved.
                await auditHelper.LogGenericAuditAsync(auditLogRequest);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // Rolls back only when a transaction was started and not yet committed. A failure
                // before BeginTransaction, or after Commit, skips this.
                sqlTransaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(Update));
            }
            finally
            {
                // Runs for every exit path, including the early validation returns and the
                // duplicate-name return.
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Links a user to a division through a division-user row when no field-staff record exists
        /// for that pair, or the record has no UserId. The row gets no Role, so that field keeps
        /// UserDivisionDBO's default. Insert and Update call this for each escalation user before
        /// inserting the user's row.
        /// </summary>
        public void GiveTheFieldStaffAccessToDivisionId(int userId, int divisionId)
        {
            var fieldStaff = _repo.GetDivisionFieldStaffByUserIdAndDivisionId(userId, divisionId);
            if (fieldStaff == null || fieldStaff.UserId == null)
            {
                var divisionUsers = new UserDivisionDBO
                {
                    DivisionId = divisionId,
                    UserId = userId
                };
                _repo.CreateDivisionUsers(new List<UserDivisionDBO> { divisionUsers });
            }
        }
        /// <summary>
        /// Builds the same full division detail as the other Get overload, but across every
        /// organisation the current user owns. When the filter is null, the division and site
        /// filters stay null.
        /// </summary>
        public async Task<BaseResponse> Get(DivisionsFilter divisionsFilter)
        {
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                List<int> allowedDivisions = null;
                List<int> locationIds = null;

                if (divisionsFilter != null)
                {
                    // The allowed divisions always come from the Subscriber role. This overload
                    // has no UserTypeId check and does not use the filter's role.
                    allowedDivisions = _repo.GetDivisionsByUserRoleId(divisionsFilter.UserId, (int)Role.Subscriber);
                    locationIds = divisionsFilter.SiteId;
                }

            // Unlike the overload for one organisation, missing site ids are not replaced with the
            // user's accessible sites. Null is passed as it is.
            var data = _repo.Get( _currentUserDetails.OwnedOrgs, allowedDivisions, locationIds);

            foreach (var datum in data)
            {
                datum.AssetTypeIds = _repo.GetAssetTypeIdByDivisionId(datum.Id.Value);
            }

            // Checklist rows for all owned organisations are fetched once and matched to divisions
            // by DivisionId, using the same mapping, option splitting and type routing as the
            // other Get overload.
            var checkListByOrganisation = _repo.GetCheckListsByOrganisations(_currentUserDetails.OwnedOrgs,allowedDivisions);

                List<CheckListDBO> checkList = null;
                List<CheckListDBO> investigation = null;
                CheckListDBO checkListrecord = null;

                for (int i = 0; i < data.Count; i++)
                {
                    checkList = new List<CheckListDBO>();
                    investigation = new List<CheckListDBO>();

                    for (int j = 0; j < checkListByOrganisation.Count; j++)
                    {
                        if (data[i].Id == checkListByOrganisation[j].DivisionId)
                        {
                            checkListrecord = new CheckListDBO
                            {
                                DivisionId = checkListByOrganisation[j].DivisionId,
                                Question = checkListByOrganisation[j].Question,
                                DisplayOrder = checkListByOrganisation[j].DisplayOrder,
                                Status = checkListByOrganisation[j].Status,
                                IsMandatory = checkListByOrganisation[j].IsMandatory,
                                MultiSelect = checkListByOrganisation[j].MultiSelect,
                                QuestionType = checkListByOrganisation[j].QuestionType,
                                CheckListType = checkListByOrganisation[j].CheckListType,

                            };

                            if (!String.IsNullOrWhiteSpace(checkListByOrganisation[j].OptionsStr))
                            {
                                string optionsJson = checkListByOrganisation[j].OptionsStr;
                                checkListrecord.Options = optionsJson.Split(',').ToList();
                            }

                            if (checkListrecord.Options != null && checkListrecord.Options.Count > 0)
                            {
                                checkListrecord.NumberOfOptions = checkListrecord.Options.Count;
                                if (checkListrecord.NumberOfOptions >= 1)
                                {
                                    checkListrecord.Option1 = checkListrecord.Options[0];
                                    checkListrecord.Option2 = String.Empty;
                                    checkListrecord.Option3 = String.Empty;
                                    checkListrecord.Option4 = String.Empty;
                                }
                                if (checkListrecord.NumberOfOptions >= 2)
                                {
                                    checkListrecord.Option2 = checkListrecord.Options[1];
                                }
                                if (checkListrecord.NumberOfOptions >= 3)
                                {
                                    checkListrecord.Option3 = checkListrecord.Options[2];
                                }
                                if (checkListrecord.NumberOfOptions >= 4)
                                {
                                    checkListrecord.Option4 = checkListrecord.Options[3];
                                }
                            }
                            checkListrecord.Id = checkListByOrganisation[j].Id;
                            if(checkListrecord.CheckListType == CheckListType.Investigation)
                            {
                                investigation.Add(checkListrecord);
                            }
                            else
                            {
                                checkList.Add(checkListrecord);
                            }
                        }
                        data[i].Investigation = investigation;
                        data[i].CheckLists = checkList;
                    }
                }

                var fieldstaff = _repo.GetAllDivisionFieldStaffData(_currentUserDetails.OwnedOrgs, (int)Role.FieldStaff);

                for (int i = 0; i < data.Count; i++)
                {
                    // ToList runs the filter inside each iteration, so the lambda's captured i
                    // refers to the current division when it is evaluated.
                    data[i].FieldStaff = fieldstaff.Where(x => x.DivisionId == data[i].Id).ToList();
                }
                var allDivisions = data;
                // Attachments and escalation rules are loaded in one loop here. Each escalation
                // row then gets its users, parsed as numbers with duplicates removed, and its
                // notification types, through queries keyed on ParentUuid.
                for (int i = 0; i < data.Count; i++)
                {
                    data[i].DivisionAttachments = _repo.GetAllDivisionAttachments(allDivisions[i].Id.Value);     
                    data[i].Escalates = _repo.GetEscalateMaster(allDivisions[i].Id.Value);
                    data[i].Escalates.ForEach(escalateDetails =>
                    {
                        var UsersNav = _repo.GetEscalateUserByUUID(escalateDetails.ParentUuid);
                        if (UsersNav != null && UsersNav.Any())
                        {
                            escalateDetails.NotifierUserIds = UsersNav.Select(id => int.TryParse(id, out int i) ? (int?)i : null)
                                      .Where(id => id.HasValue)
                                      .Select(id => id.Value).Distinct()
                                      .ToList();
                        }
                    });
                    data[i].Escalates.ForEach(escalateDetails =>
                    {                        
                        escalateDetails.NotificationTypeIds = _repo.GetEscalateNotificationTypeByUUID(escalateDetails.ParentUuid);
                    });                    
                }
                for (int i = 0; i < data.Count; i++)
                {
                    // Sites are loaded last, one awaited query per division in order.
                    data[i].Sites = await _repo.GetAllIncidentTypeLocations(allDivisions[i].Id.Value);
                }

                response.Data = new BaseResponseData
                {
                    Divisions = data
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(Get));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Deletes a division through the repository. The response becomes Success only when the
        /// repository reports more than zero affected rows. Zero leaves Status Fail with no
        /// message.
        /// </summary>
        public BaseResponse DeleteDivision(int divisionId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                int result = _repo.DeleteDivision(divisionId);
                if (result > 0)
                {
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(DeleteDivision));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }
        /// <summary>
        /// Returns one division, the one named by ResourceId, optionally limited by the filter's
        /// site ids. The division comes with its asset types, field staff, sites, checklists,
        /// attachments and escalation rules.
        /// </summary>
        public async Task<BaseResponse> GetDivisionData(DivisionsFilter divisionsFilter)
        {
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                List<int> locationIds = null;
                if (divisionsFilter != null)
                {
                    locationIds = divisionsFilter.SiteId;
                }
                var divisionData = _repo.GetDivisionById(_currentUserDetails.ResourceId, locationIds);
                if(divisionData != null)
                {
                    divisionData.AssetTypeIds = _repo.GetAssetTypeIdByDivisionId(divisionData.Id.Value);
                    divisionData.FieldStaff = _repo.GetDivisionFieldStaffData(_currentUserDetails.ResourceId,(int)Role.FieldStaff);
                }
                List<int> divisionIds = new List<int>() { divisionData.Id.Value };

                // Checklist rows are read for the division's own organisation and limited to this
                // one division through a one-item id list.
                var checkListByOrganisation = _repo.GetCheckListByOrganisation(divisionData.OrganisationId.Value, divisionIds);

                CheckListDBO checkListrecord = null;

                List<CheckListDBO> checkList = new List<CheckListDBO>();
                List<CheckListDBO> investigation = new List<CheckListDBO>();
                // Sites are looked up by ResourceId, the same id used to load the division.
                divisionData.Sites = await _repo.GetAllIncidentTypeLocations(_currentUserDetails.ResourceId);

                // Same row-to-record mapping as in the list methods. With only one division, no
                // DivisionId match is needed. With no checklist rows, the two list properties are
                // never assigned here.
                for (int i = 0; i < checkListByOrganisation.Count; i++)
                {
                    checkListrecord = new CheckListDBO
                    {
                        DivisionId = checkListByOrganisation[i].DivisionId,
                        Question = checkListByOrganisation[i].Question,
                        DisplayOrder = checkListByOrganisation[i].DisplayOrder,
                        Status = checkListByOrganisation[i].Status,
                        IsMandatory = checkListByOrganisation[i].IsMandatory,
                        MultiSelect = checkListByOrganisation[i].MultiSelect,
                        QuestionType = checkListByOrganisation[i].QuestionType,
                        CheckListType = checkListByOrganisation[i].CheckListType,

                    };

                    if (!String.IsNullOrWhiteSpace(checkListByOrganisation[i].OptionsStr))
                    {
                        string optionsJson = checkListByOrganisation[i].OptionsStr;
                        checkListrecord.Options = optionsJson.Split(',').ToList();
                    }

                    if (checkListrecord.Options != null && checkListrecord.Options.Count > 0)
                    {
                        checkListrecord.NumberOfOptions = checkListrecord.Options.Count;
                        if (checkListrecord.NumberOfOptions >= 1)
                        {
                            checkListrecord.Option1 = checkListrecord.Options[0];
                            checkListrecord.Option2 = String.Empty;
                            checkListrecord.Option3 = String.Empty;
                            checkListrecord.Option4 = String.Empty;
                        }
                        if (checkListrecord.NumberOfOptions >= 2)
                        {
                            checkListrecord.Option2 = checkListrecord.Options[1];
                        }
                        if (checkListrecord.NumberOfOptions >= 3)
                        {
                            checkListrecord.Option3 = checkListrecord.Options[2];
                        }
                        if (checkListrecord.NumberOfOptions >= 4)
                        {
                            checkListrecord.Option4 = checkListrecord.Options[3];
                        }
                    }
                    checkListrecord.Id = checkListByOrganisation[i].Id;
                    if(checkListrecord.CheckListType == CheckListType.Investigation)
                    {
                        investigation.Add(checkListrecord);
                    }
                    else
                    {
                        checkList.Add(checkListrecord);
                    }
                    
                    divisionData.Investigation = investigation;
                    divisionData.CheckLists = checkList;


                }
                 // The escalation enrichment matches the list methods: users are parsed from
                 // strings to distinct ints, then notification types are loaded, both by
                 // ParentUuid.
                 divisionData.DivisionAttachments = _repo.GetAllDivisionAttachments(divisionData.Id.Value);           
                 divisionData.Escalates = _repo.GetEscalateMaster(divisionData.Id.Value);
                 divisionData.Escalates.ForEach(escalateDetails =>
                 {
                     var UsersNav = _repo.GetEscalateUserByUUID(escalateDetails.ParentUuid);
                     if (UsersNav != null && UsersNav.Any())
                     {
                         escalateDetails.NotifierUserIds = UsersNav.Select(id => int.TryParse(id, out int i) ? (int?)i : null)
                                   .Where(id => id.HasValue)
                                   .Select(id => id.Value).Distinct()
                                   .ToList();
                     }
                 });
                 divisionData.Escalates.ForEach(escalateDetails =>
                 {
                     escalateDetails.NotificationTypeIds = _repo.GetEscalateNotificationTypeByUUID(escalateDetails.ParentUuid);
                 });
               
                response.Data = new BaseResponseData
                {
                    Division = divisionData
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetDivisionData));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }
        /// <summary>
        /// Returns true only while the organisation has fewer divisions than its limit. With limit
        /// 10, a count of 9 returns true and Insert continues, and a count of 10 returns false. A
        /// limit of 0 or less always returns false.
        /// </summary>
        public bool ValidateIncidentTypesCount(int orgId)
        {
            int incidentTypesMaxCount = _repo.GetIncidentTypesLimit(orgId);
            int existingIncidentTypesCount = _repo.GetDivisionsCount(orgId);
            if (existingIncidentTypesCount >= incidentTypesMaxCount)
            {
                return false;
            }
            return true;
        }
    
        /// <summary>
        /// Exports every field staff member of the current user's owned organisations to CSV. Each
        /// person's division names and site names are flattened to text first. The file is then
        /// written, uploaded and returned by its relative path, in the same way as ExportDivisions.
        /// </summary>
        public BaseResponse ExportFieldStaff(ExportFieldStaffRequest request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                OrganisationRepo organisationRepoObj = new OrganisationRepo(_conn);
                List<FieldStaffDBO> fieldstaffs = new List<FieldStaffDBO>();
                List<int?> locations = request?.LocationId;
                // An empty location list becomes null, so the repository gets null rather than an
                // empty list. Null location ids are kept as they are.
                if(locations?.Count == 0)
                {
                    locations = null;
                }
                if (_currentUserDetails != null)
                {
                    // An empty division list is passed, with no division filter taken from the
                    // request. Without a current user the method returns Fail with no message and
                    // no file.
                    fieldstaffs = _repo.GetAllFieldStaff(_currentUserDetails.OwnedOrgs, new List<int>() ,locations); 
                    for (int i = 0; i < fieldstaffs.Count; i++)
                    {
                        fieldstaffs[i].ResponsibleDivisions = _repo.GetResponsibleDivisions(
                                                                            fieldstaffs[i].UserId.Value,
                                                                            fieldstaffs[i].OrganisationId.Value, (int)Role.FieldStaff
                                                                            );
                        // Responsible divisions are loaded per person with the FieldStaff role and
                        // joined into one display string, for example "A, B, C".
                        fieldstaffs[i].DivisionName = GetCommaSeparatedDivisionNames(fieldstaffs[i].ResponsibleDivisions);
                    }
                }
                else
                {
                    return response;
                }
                UsersRepo userRepoObj = new UsersRepo(_conn);
                for (int i = 0; i < fieldstaffs.Count; i++)
                {
                    var siteNames = new List<string>();
                    // Each person's sites are loaded with a separate query. The names are joined
                    // with a bare comma, unlike the comma and space used for division names.
                    fieldstaffs[i].IncidentSites = userRepoObj.GetIncidentSiteByUserId(fieldstaffs[i].UserId.Value);
                    for (int j = 0; j < fieldstaffs[i].IncidentSites.Count; j++)
                    {
                        siteNames.Add(fieldstaffs[i].IncidentSites[j].LocationName);
                    }
                    fieldstaffs[i].IncidentSitesText = string.Join(",", siteNames);

                }
                DataTable data = ConvertFieldStaffsToDataTable(fieldstaffs);
                // The timestamp in the file name uses the first owned organisation's time zone, as
                // ExportDivisions does.
                string localTimeString = organisationRepoObj.GetTimeZoneByOrgId(_currentUserDetails.OwnedOrgs.FirstOrDefault());
                DateTime localTime = TimeConverter.LocalTime(DateTime.UtcNow, localTimeString);
                var exportsFolder = ConfigurationManager.AppSettings["EXPORTS_FOLDER"];
                var fileDateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                var targetFile = Path.Combine(exportsFolder, String.Format("{0}{1}{2}", "TELMEVO_FieldStaff_", localTime.ToString(fileDateFormat), ".csv"));
                var targetFilePath = HttpContext.Current.Server.MapPath(Path.Combine("~", targetFile));
                ExcelHelper.WriteDataToCSV(data, targetFilePath);
                AttachmentsHelper.UploadFileToS3(targetFilePath, targetFile);
                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = targetFile
                    }
                };
                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(ExportFieldStaff));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }
        /// <summary>
        /// Joins the DivisionName of each item with ", " and no trailing separator. For example,
        /// three items A, B and C give "A, B, C", one item gives just its name, and an empty list
        /// gives "". A null name adds an empty entry between the separators.
        /// </summary>
        private string GetCommaSeparatedDivisionNames(List<FieldStaffDBO> fieldstaffs)
        {
            var commaSeparatedDivisionNames = "";
            for (int i = 0; i < fieldstaffs.Count; i++)
            {
                if (i != fieldstaffs.Count - 1)
                {
                    commaSeparatedDivisionNames += $"{fieldstaffs[i].DivisionName}" + ", ";
                }
                else
                {
                    commaSeparatedDivisionNames += $"{fieldstaffs[i].DivisionName}";
                }
            }
            return commaSeparatedDivisionNames;
        }
        /// <summary>
        /// Each flag is true only when its value has a non-whitespace character. For example, Email
        /// "  " gives false and Email "a@b" gives true. The flags only say whether a value exists;
        /// they are not checked for format.
        /// </summary>
        public FieldstaffNotificationFlag GetNotificationFlag(string Email, string MobileNumber, string WhatsAppNumber)
        {
            FieldstaffNotificationFlag notificationFlag = new FieldstaffNotificationFlag();
            if (!string.IsNullOrWhiteSpace(Email))
                notificationFlag.Email = true;
            else
                notificationFlag.Email = false;

            if (!string.IsNullOrWhiteSpace(MobileNumber))
                notificationFlag.MobileNumber = true;
            else
                notificationFlag.MobileNumber = false;

            if (!string.IsNullOrWhiteSpace(WhatsAppNumber))
                notificationFlag.WhatsAppNumber = true;
            else
                notificationFlag.WhatsAppNumber = false; ;
            return notificationFlag;
        }
        /// <summary>
        /// Lists field staff for the filter's organisations, divisions and locations. For each
        /// person it parses the map centre, loads responsible divisions with the FieldStaff role,
        /// and sets notification flags, then filters by division in memory. The response becomes
        /// Success only after all of this finishes.
        /// </summary>
        public BaseResponse GetAllFieldStaff(FieldStaffFilter fieldStaffFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var data = _repo.GetAllFieldStaff(fieldStaffFilter.OrgId, fieldStaffFilter.DivisionId, fieldStaffFilter.LocationId);
                for (int i = 0; i < data.Count; i++)
                {
                    // CenterText is parsed into a point only when it is present. A blank value
                    // leaves Center unset.
                    if (!String.IsNullOrWhiteSpace(data[i].CenterText))
                    {
                        data[i].Center = Utils.ConvertTextToPoint(data[i].CenterText);
                    }
                    data[i].ResponsibleDivisions = _repo.GetResponsibleDivisions(data[i].UserId.Value, data[i].OrganisationId.Value,(int)Role.FieldStaff);
                    data[i].NotificationFlags = GetNotificationFlag(data[i].Email, data[i].MobileNumber, data[i].WhatsAppNumber);
                }

                // Keeps people who are responsible for at least one of the requested divisions.
                // Each responsible division's DivisionId is read with .Value and must be present.
                if (fieldStaffFilter.DivisionId != null && fieldStaffFilter.DivisionId.Count > 0)
                {
                    List<FieldStaffDBO> selectedFieldStaffList = new List<FieldStaffDBO>();
                    for (int i = 0; i < data.Count; i++)
                    {
                        if (data[i].ResponsibleDivisions != null)
                        {
                            if (data[i].ResponsibleDivisions.Any(x => fieldStaffFilter.DivisionId.Contains(x.DivisionId.Value)))
                            {
                                selectedFieldStaffList.Add(data[i]);
                            }
                        }
                    }
                    data = selectedFieldStaffList;
                }
                var sitesList = new List<UserDBO>();
                var userRepo = new UsersRepo(_conn);
                data.ForEach(async user =>
                {
                   user.IncidentSites = await userRepo.GetIncidentSiteByUserIdOrgId(user.UserId.Value ,user.OrganisationId.Value);
                }
                );               
                response.Data = new BaseResponseData
                {
                    FieldStaff = data
                };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetAllFieldStaff));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }
        /// <summary>
        /// Returns the field-staff data for one user, taking ResourceId from the request context as
        /// the user id and using the FieldStaff role.
        /// </summary>
        public BaseResponse GetUserSpecificFieldStaffData()
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var data = new List<FieldStaffDBO>();
                int userId = _currentUserDetails.ResourceId;
                data = _repo.GetUserSpecificFieldData(userId,(int)Role.FieldStaff);
                response.Data = new BaseResponseData
                {
                    FieldStaff = data
                };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetUserSpecificFieldStaffData));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }
        /// <summary>
        /// Stores the files of the current HTTP request as attachments of a division. Every file is
        /// converted and validated first, before any is saved. Each saved file is then recorded as
        /// an attachment row with EntityType Divisions and the given division id.
        /// </summary>
        public BaseResponse UploadAssociatedDocument(int divisionId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                List<Attachment> attachmentList = new List<Attachment>();
                Attachment attachment = null;
                _logger.Debug($"Attachment count : {HttpContext.Current.Request.Files.Count};");
                // The loop reads HttpContext.Current.Request.Files, so this method only works
                // inside a multipart upload request.
                for (int fileIndex = 0; fileIndex < HttpContext.Current.Request.Files.Count; fileIndex++)
                {
                    _logger.Debug($"Validating attachment : {HttpContext.Current.Request.Files[fileIndex].FileName};");
                    attachment = AttachmentsHelper.ConvertToAttachment(HttpContext.Current.Request.Files[fileIndex]);
                    // A file that cannot be converted, or whose type is not recognised, stops the
                    // whole upload with Fail before any file is saved.
                    if (attachment == null || attachment.AttachmentType == null)
                    {
                        _logger.Error($"Invalid attachment format: {HttpContext.Current.Request.Files[fileIndex].FileName}");
                        response.Message = "Upload request contains invalid attachment.";
                        return response;
                    }
                    attachmentList.Add(attachment);
                }
                var attachments = new List<IncidentHistoryAttachmentDBO>();
                if (attachmentList.Count > 0)
                {
                    var exportsFolder = ConfigurationManager.AppSettings["EXPORTS_FOLDER"];
                    for (int i = 0; i < attachmentList.Count; i++)
                    {
                        // Files are saved under the EXPORTS_FOLDER setting. An empty returned path
                        // stops the loop and returns Fail before any database insert.
                        attachmentList[i].RelativePath = AttachmentsHelper.SaveAttachment(attachmentList[i], exportsFolder);
                        if (String.IsNullOrWhiteSpace(attachmentList[i].RelativePath))
                        {
                            response.Message = "Attachment Path Cannot be null.";
                            return response;
                        }
                        // Created is stored in UTC, and CreatedBy is the current user, not the
                        // division's owner.
                        attachments.Add(new IncidentHistoryAttachmentDBO
                        {
                            AttachmentTypeName = attachmentList[i].AttachmentType.ToString(),
                            Path = attachmentList[i].RelativePath,
                            EntityType = EntityType.Divisions,
                            EntityId = Convert.ToInt32(divisionId),
                            Created = DateTime.UtcNow,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            FileName = attachmentList[i].FileName
                        });
                    }
                }
                IncidentsRepo incidentsRepo = new IncidentsRepo(_conn);

                // The insert runs even when there are no attachments. Success and the returned
                // list require at least one file, so a request with no files returns Fail with no
                // message.
                incidentsRepo.InsertIncidentHistoryAttachments(attachments);
                if (attachments.Count > 0)
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = new BaseResponseData
                    {
                        DivisionAttachments = attachments
                    };
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(UploadAssociatedDocument));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Use to update options json for all existing check lists with MCQs with Options1,2,3,4 strings
        /// </summary>
        /// <returns></returns>
        public BaseResponse UpdateOptionsJsonForExistingCheckListWithMCQs()
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // For each stored multiple-choice checklist, builds a JSON object that holds only
                // the non-blank Option1 to Option4 values plus NumberOfOptions. For example,
                // "Yes", "No" and two blanks with no stored count give
                // {"Option1":"Yes","Option2":"No","NumberOfOptions":2}. Each row is updated
                // separately with no transaction, so an exception part way leaves the earlier rows
                // already changed.
                var checkListsWithMCQs = _repo.GetAllCheckListWithMCQs();
                foreach (var checkListWithMCQ in checkListsWithMCQs)
                {
                    dynamic checkListOptionsObjectToUpdate = new System.Dynamic.ExpandoObject();
                    int numberOfOptions = 0;
                    if (!String.IsNullOrWhiteSpace(checkListWithMCQ.Option1))
                    {
                        checkListOptionsObjectToUpdate.Option1 = checkListWithMCQ.Option1;
                        ++numberOfOptions;
                    }
                    if (!String.IsNullOrWhiteSpace(checkListWithMCQ.Option2))
                    {
                        checkListOptionsObjectToUpdate.Option2 = checkListWithMCQ.Option2;
                        ++numberOfOptions;
                    }
                    if (!String.IsNullOrWhiteSpace(checkListWithMCQ.Option3))
                    {
                        checkListOptionsObjectToUpdate.Option3 = checkListWithMCQ.Option3;
                        ++numberOfOptions;
                    }
                    if (!String.IsNullOrWhiteSpace(checkListWithMCQ.Option4))
                    {
                        checkListOptionsObjectToUpdate.Option4 = checkListWithMCQ.Option4;
                        ++numberOfOptions;
                    }
                    // A stored NumberOfOptions takes priority over the count of non-blank options,
                    // even when the two differ.
                    if (checkListWithMCQ.NumberOfOptions == null)
                    {
                        checkListOptionsObjectToUpdate.NumberOfOptions = numberOfOptions;
                    }
                    else
                    {
                        checkListOptionsObjectToUpdate.NumberOfOptions = checkListWithMCQ.NumberOfOptions;
                    }
                    // Json.NET writes an ExpandoObject as a plain object with only the properties
                    // that were assigned, so blank options are left out rather than written as
                    // empty strings.
                    string checkListOptions = Newtonsoft.Json.JsonConvert.SerializeObject(checkListOptionsObjectToUpdate);
                    _repo.UpdateOptionJsonByCheckListId(checkListWithMCQ.Id.Value, checkListOptions);
                }
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(UpdateOptionsJsonForExistingCheckListWithMCQs));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Lists the sites for an organisation and user, turning stored text geometry into point
        /// and polygon objects. The response starts as Success; only the catch changes it to Error.
        /// </summary>
        public BaseResponse GetSites(SitesFilter sitesFilter)
        {
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                List<IncidentSitesDBO> sites = new List<IncidentSitesDBO>();
                var orgId = 0;
                int? userId = null;
                // A filter's OrgId of zero or less falls back to the current organisation, and a
                // null UserId falls back to the current user. With no filter at all, orgId 0 and a
                // null userId go to the repository as they are.
                if (sitesFilter != null)
                {
                    orgId = sitesFilter.OrgId <= 0 ? _currentUserDetails.OrgId : sitesFilter.OrgId;
                    userId = sitesFilter.UserId ?? _currentUserDetails.CurentUserId;
                }
                sites = _repo.GetIncidentSites(orgId,userId);
                foreach (var site in sites)
                {
                    // After parsing, each text column is set to null, so the response carries only
                    // the parsed shape. A site with blank text keeps its shape unset.
                    if (!String.IsNullOrWhiteSpace(site.CenterText))
                    {
                        site.Center = Utils.ConvertTextToPoint(site.CenterText);
                        site.CenterText = null;
                    }
                    if (!String.IsNullOrWhiteSpace(site.GeoFenceText))
                    {
                        site.GeoFence = Utils.ConvertTextToPolygon(site.GeoFenceText);
                        site.GeoFenceText = null;
                    }
                }
                // Data here is an anonymous object with a Sites property rather than a
                // BaseResponseData.
                response.Data = new
                {
                    Sites = sites
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetSites));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        // Helper to extract the initials of a given name
        private string GenerateShortCode(string name)
        {
            // Takes the first letter of up to the first three space-separated words in upper case,
            // then repeats the last letter until the code has three letters. For example, "slip
            // trip fall" gives "STF", "Water leak" gives "WLL", "Fire" gives "FFF", and "a b c d"
            // gives "ABC". Only spaces separate words, so a tab stays inside a word. A blank name
            // gives "", and the repeat loop does not run for an empty builder.
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            var words = name.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < Math.Min(3, words.Length); i++)
                sb.Append(char.ToUpperInvariant(words[i][0]));
            while (sb.Length < 3 && sb.Length > 0)
                sb.Append(sb[sb.Length - 1]); // fallback to repeat the last letter
            return sb.ToString();
        }

        /// <summary>
        /// Returns category dropdown entries for one organisation. A null filter is rejected with
        /// Error. A missing or empty SiteId falls back to the sites the current user can reach in
        /// that organisation.
        /// </summary>
        public BaseResponse GetCategoriesDropdownByOrgId(int orgId, DivisionDropdownFilter divisionsFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                List<int> locationIds = null;
                if (divisionsFilter == null)
                {
                    response.Message = "Division filter is a required field.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                if (divisionsFilter.SiteId == null || !divisionsFilter.SiteId.Any())
                {
                    var incidentsRepoObj = new IncidentsRepo(_conn);
                    locationIds = incidentsRepoObj.GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }
                else
                {
                    locationIds = divisionsFilter.SiteId;
                }
                var data = _repo.GetCategoryDropdownList(orgId, locationIds);
                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                        Categories = data
                };

            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetCategoriesDropdownByOrgId));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }
        /// <summary>
        /// Returns the division list for one organisation. As in Get, missing sites fall back to
        /// the user's accessible sites, and no division id filter is applied.
        /// </summary>
        public async Task<BaseResponse> GetList(int orgId, DivisionsFilter divisionsFilter)
        {
            var response = new BaseResponse(ResponseStatus.Success);

            try
            {
                if (divisionsFilter == null)
                {
                    response.Message = "Division filter is a required field.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                List<int> locationIds = null;
                if (divisionsFilter.SiteId == null || !divisionsFilter.SiteId.Any())
                {
                    var incidentsRepoObj = new IncidentsRepo(_conn);
                    locationIds = incidentsRepoObj.GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }
                else
                {
                    locationIds = divisionsFilter.SiteId;
                }

                // A UserId of zero or less means no user filter. The module id is looked up only
                // when a user is given, so both stay null otherwise.
                int? userId = divisionsFilter.UserId <= 0 ? (int?)null : divisionsFilter.UserId;
                int? mimetoModuleId = null;
                if (userId != null)
                {
                    TaltetorRepo taltetorRepo = new TaltetorRepo(_conn);
                    mimetoModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Tickets");
                }

                var data = await _repo.GetAllDivisionsList(orgId, divisionIds: null, locationIds, userId, mimetoModuleId);

                response.Data = new BaseResponseData
                {
                    Divisions = data
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetList));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Audits the difference between old and new values for Category entity.
        /// </summary>
        private async Task LogAuditAsync(
            int entityId,
            DivisionEntityType entityType,
            AuditLogEntityType auditEntityType,
            AuditLogChangeType changeType,
            object? oldValue,
            object? newValue)
        {
            // Records an audit entry through AuditLogHelper with the current user's id and name,
            // then turns the result into a readable comment. A division history row is added only
            // when that comment is not blank. There is no try/catch, so any failure is passed to
            // the caller.
            var userId = _currentUserDetails.CurentUserId;
            var repoUserAudit = new UsersRepo(_connectionString);
            string currentUserName = repoUserAudit.GetUserNameById(userId);
            var user = new AuditLogUser(userId, currentUserName);

            var auditHelper = new AuditLogHelper();
            var auditResponse = await auditHelper.LogAuditAsync(
                entityId,
                auditEntityType,
                changeType,
                oldValue,
                newValue,
                user);

            var comment = auditHelper.GenerateAuditComment(auditResponse);
            if (!string.IsNullOrWhiteSpace(comment))
            {
                var divisionHistory = new DivisionHistoryDbo
                {
                    EntityId = entityId,
                    EntityType = entityType,
                    Comments = comment,
                    CommentedBy = userId,
                    CreatedOn = DateTime.UtcNow,
                    Status = RecordStatus.Active
                };

                await _repo.InsertDivisionHistory(divisionHistory);
            }
        }

        /// <summary>
        /// Method to get category/division history by entity ID and type
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="divisionId">Division ID</param>
        /// <param name="entityType">Division History Entity Type</param>
        /// <returns></returns>
        public async Task<BaseResponse> GetDivisionHistory(int orgId,int divisionId, DivisionEntityType entityType)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The organisation and the division are both checked before the history is read,
                // and each missing one returns Fail with its own message. The organisation is read
                // through a repository built from the connection string rather than _conn.
                var orgRepo = new OrganisationRepo(_connectionString);
                var org = await orgRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var division = _repo.GetDivisionById(divisionId);
                if (division == null)
                {
                    response.Message = "Division Not Found";
                    return response;
                }


                // The result's RecordCount and HistoryList are returned as TotalRecords and
                // HistoryRecords, next to the requested division id.
                var allDivisionHistory = await _repo.GetDivisionHistoryByEntityIdAndType(divisionId, entityType);
                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    DivisionId = divisionId,
                    DivisionHistory = new
                    {
                        TotalRecords = allDivisionHistory.RecordCount,
                        HistoryRecords = allDivisionHistory.HistoryList
                    }
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetDivisionHistory));
                // Unlike the other methods, this catch returns the exception's own message instead
                // of the generic error text.
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }
            return response;
        }
    }
}
