/*
 * Turns permit-to-work records into export tables and answers several permit lookups for an
 * organisation, each returning a BaseResponse whose status and message describe the outcome. The
 * export method converts stored times into the organisation's time zone and names the sign-off
 * columns from a status-to-label dictionary; ConvertColumnName builds a dictionary of that same
 * shape from an organisation's preferences. The lookup methods share the connection `_conn` and
 * the repository `_repo` from the base class, catch every exception, log it under the method's
 * name and return an Error response with a generic message. The signature listing loads the
 * organisation's preferences, limits non-admin users to their accessible sites, then enriches the
 * fetched permits and sets their signature flags.
 */
using IncidentReporter.DAL.Repositories;
using System;
using System.Collections.Generic;
using IncidentReporter.DAL.Models;
using IncidentReporter.API.Models;
using IncidentReporter.API.Helpers;
using System.Linq;
using System.Configuration;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System.Data;
using IncidentReporter.DAL.Helpers;

namespace IncidentReporter.API.BLL
{
    public sealed partial class PtwBLL : BaseBLL
    {
        #region Public Methods

        /// <summary>
        /// Adds one column per mapping entry in mapping order, then one row per permit. All mapped
        /// columns are added whatever selectedColumns holds; selectedColumns only decides whether
        /// the four attachment columns exist. customDesignationColumnNames must hold the Requested,
        /// Issued, Approved and Reviewed keys, or the indexer throws KeyNotFoundException. Two
        /// equal labels, for example Requested and Issued both "Signed", produce the same column
        /// name twice, and DataTable throws DuplicateNameException.
        /// </summary>
        public DataTable ConvertPermitToWorkToDataTableWithCustomColumns(List<PermitToWorkDBO> permitToWork, List<string> selectedColumns, int orgId, Dictionary<WorkPermitStatus, string> customDesignationColumnNames)
        {
            OrganisationRepo orgConn = new OrganisationRepo(_conn);
            DataTable dataTable = new DataTable();

            // The organisation's time zone is fetched once and used for every date and time
            // conversion below.
            string timeZone = orgConn.GetTimeZoneByOrgId(orgId);
            // Only the values are used: they become the column names, and the row assignments
            // below index cells by those same strings, so a caption changed here must also be
            // changed there. With Requested labelled "Raised", the columns are "Raised By" and
            // "Raised On".
            Dictionary<string, string> columnMappings = new Dictionary<string, string>
            {
                { "PermitToWorkUId", "PTW UID" },
                { "SiteName", "Site Name" },
                { "DepartmentName", "Department Name" },
                { "JobTypeName", "Type Of Permit" },
                { "CompanyName", "Company Name" },
                { "WorkLocation", "Work Location" },
                { "ScopeOfWork", "Scope of Work" },
                { "NoOfWorkers", "No of Workers" },
                { "PermitToWorkStartDate", "Start Date" },
                { "PermitToWorkEndDate", "End Date" },
                { "PtwStartTime", "Start Time" },
                { "PtwEndTime", "End Time" },
                { "RequestedByName", $"{customDesignationColumnNames[WorkPermitStatus.Requested]} By" },
                { "RequestedOn", $"{customDesignationColumnNames[WorkPermitStatus.Requested]} On" },
                { "IssuedByName", $"{customDesignationColumnNames[WorkPermitStatus.Issued]} By" },
                { "IssuedOn", $"{customDesignationColumnNames[WorkPermitStatus.Issued]} On" },
                { "ApprovedByName", $"{customDesignationColumnNames[WorkPermitStatus.Approved]} By" },
                { "ApprovedOn", $"{customDesignationColumnNames[WorkPermitStatus.Approved]} On" },
                { "ReviewedByName", $"{customDesignationColumnNames[WorkPermitStatus.Reviewed]} By" },
                { "ReviewedOn", $"{customDesignationColumnNames[WorkPermitStatus.Reviewed]} On" },
                { "PermitToWorkStatus", "Current Status" },
                { "NextExpectedStatus", "Next Status" },
                { "Comments", "Comments" },
                { "HistoryAttachments", "History Attachments" },
                { "PendingWith", "Pending With" },
                { "PermitMode", "Permit Mode" },
            };

            foreach (var columnMapping in columnMappings)
            {
                dataTable.Columns.Add(columnMapping.Value);
            }

            // The match is exact and case-sensitive, and the four attachment columns are appended
            // after all mapped columns.
            if (selectedColumns.Contains("Attachments"))
            {
                dataTable.Columns.Add("Image");
                dataTable.Columns.Add("Audio");
                dataTable.Columns.Add("Video");
                dataTable.Columns.Add("File");
            }

            string exportDateTimeFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];

            foreach (var permit in permitToWork)
            {
                DataRow row = dataTable.NewRow();

                row["PTW UID"] = permit.PermitToWorkUId;
                row["Site Name"] =  permit.SiteName;
                row["Department Name"] = permit.DepartmentName ?? string.Empty;
                // Several job types share one cell, so ["Hot Work", "Height"] becomes "Hot Work,
                // Height"; a null or empty list gives no value.
                row["Type Of Permit"] = permit.JobTypeNames != null && permit.JobTypeNames.Any() ? string.Join(", ", permit.JobTypeNames) : null;
                row["Company Name"] = permit.CompanyName;
                row["Work Location"] = permit.WorkLocation;
                row["Scope of Work"] = permit.ScopeOfWork;
                row["No of Workers"] = permit.NoOfWorkers;
                row["Comments"] = permit.Comments;
                row["History Attachments"] = permit.HistoryAttachments;
                // The value is shifted into the organisation's zone before .Date is taken, so the
                // exported day is the local calendar day, which can differ from the stored one
                // near midnight. "dd-MMM-yyyy" prints a two-digit day, a three-letter month and a
                // four-digit year.
                row["Start Date"] = permit.PermitToWorkStartDate.HasValue
                    ? Utils.FormatDateTime(TimeConverter.LocalTime(permit.PermitToWorkStartDate.Value, timeZone).Date, "dd-MMM-yyyy") : null;

                row["End Date"] = permit.PermitToWorkEndDate.HasValue
                    ? Utils.FormatDateTime(TimeConverter.LocalTime(permit.PermitToWorkEndDate.Value, timeZone).Date, "dd-MMM-yyyy") : null;

                // A bare time of day is placed on today's UTC date, marked as UTC and shifted into
                // the organisation's zone. Any offset that differs by date is therefore taken for
                // today, not for the permit's date. If LocalTime applies a +05:30 zone, 09:30
                // becomes "03:00 PM".
                row["Start Time"] = permit.PtwStartTime.HasValue
                    ? TimeConverter.LocalTime(DateTime.SpecifyKind(
                        DateTime.UtcNow.Date + permit.PtwStartTime.Value, DateTimeKind.Utc), timeZone).ToString("hh:mm tt") : null;

                row["End Time"] = permit.PtwEndTime.HasValue
                    ? TimeConverter.LocalTime(DateTime.SpecifyKind(
                        DateTime.UtcNow.Date + permit.PtwEndTime.Value, DateTimeKind.Utc), timeZone).ToString("hh:mm tt") : null;


                row[$"{customDesignationColumnNames[WorkPermitStatus.Requested]} By"] = permit.RequestedByName;
                // The timestamp is written as ="..." so that a spreadsheet opening the export
                // shows it as literal text rather than parsing it as a date. The plain date and
                // time columns above are not wrapped this way.
                row[$"{customDesignationColumnNames[WorkPermitStatus.Requested]} On"] = permit.RequestedOn.HasValue
                    ? $"=\"{TimeConverter.LocalTime(permit.RequestedOn.Value, timeZone):dd-MMM-yyyy hh:mm tt}\"" : null;

                row[$"{customDesignationColumnNames[WorkPermitStatus.Issued]} By"] = permit.IssuedByName;
                row[$"{customDesignationColumnNames[WorkPermitStatus.Issued]} On"] = permit.IssuedOn.HasValue
                    ? $"=\"{TimeConverter.LocalTime(permit.IssuedOn.Value, timeZone):dd-MMM-yyyy hh:mm tt}\"" : null;

                row[$"{customDesignationColumnNames[WorkPermitStatus.Approved]} By"] = permit.ApprovedByName;
                row[$"{customDesignationColumnNames[WorkPermitStatus.Approved]} On"] = permit.ApprovedOn.HasValue
                    ? $"=\"{TimeConverter.LocalTime(permit.ApprovedOn.Value, timeZone):dd-MMM-yyyy hh:mm tt}\"" : null;

                row[$"{customDesignationColumnNames[WorkPermitStatus.Reviewed]} By"] = permit.ReviewedByName;
                row[$"{customDesignationColumnNames[WorkPermitStatus.Reviewed]} On"] = permit.ReviewedOn.HasValue
                    ? $"=\"{TimeConverter.LocalTime(permit.ReviewedOn.Value, timeZone):dd-MMM-yyyy hh:mm tt}\"" : null;

                // The organisation's custom status name is preferred; without one, the enum member
                // name is shown.
                row["Current Status"] = permit.PtwStatusCustomName ?? permit.PermitToWorkStatus.ToString();
                row["Next Status"] = permit.NextExpectedStatus;
                row["Pending With"] = permit.PendingWith;
                // Only an IsOnline value of exactly 1 shows "Online"; 0 and every other value show
                // "Manual".
                row["Permit Mode"] = permit.IsOnline == 1 ? "Online" : "Manual";

                if (selectedColumns.Contains("Attachments"))
                {
                    var listOfPtwAttachments = permit.PtwAttachmentList;

                    string imageUrl = "";
                    string audioUrl = "";
                    string videoUrl = "";
                    string fileUrl = "";

                    // The base URL and each attachment's Value are joined as they stand, so any
                    // separator between them must come from one of the two strings.
                    string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];

                    if (listOfPtwAttachments != null)
                    {
                        for (int i = 0; i < listOfPtwAttachments.Count; i++)
                        {
                            var url = $"{mediaServerUrl}{listOfPtwAttachments[i].Value}";
                            // Attachments are grouped by an exact, case-sensitive FileType match,
                            // and any other FileType is dropped. Within one type, URLs are joined
                            // by newlines, so two images give "urlA\nurlB" in a single cell.
                            switch (listOfPtwAttachments[i].FileType)
                            {
                                case "Image":
                                    if (imageUrl.Length > 0)
                                    {
                                        imageUrl += "\n";
                                    }

                                    imageUrl += url;
                                    break;
                                case "Audio":
                                    if (audioUrl.Length > 0)
                                    {
                                        audioUrl += "\n";
                                    }

                                    audioUrl += url;
                                    break;
                                case "Video":
                                    if (videoUrl.Length > 0)
                                    {
                                        videoUrl += "\n";
                                    }

                                    videoUrl += url;
                                    break;
                                case "File":
                                    if (fileUrl.Length > 0)
                                    {
                                        fileUrl += "\n";
                                    }

                                    fileUrl += url;
                                    break;
                            }
                        }
                    }

                    // A type with no attachments gets an empty string rather than no value.
                    row["Image"] = imageUrl;
                    row["Audio"] = audioUrl;
                    row["Video"] = videoUrl;
                    row["File"] = fileUrl;
                }

                dataTable.Rows.Add(row);
            }

            return dataTable;
        }

        /// <summary>
        /// Starts from the default display names of eight statuses, then replaces each with the
        /// PastTenseName of the first preference entry whose StatusId equals the status's integer
        /// value. A missing, null or empty name keeps the default. Preferences must not be null,
        /// because PtwStatusNames is read without a check.
        /// </summary>
        private Dictionary<WorkPermitStatus, string> ConvertColumnName(PtwPreferences preferences)
        {
            Dictionary<WorkPermitStatus, string> workPermitStatusNames = new Dictionary<WorkPermitStatus, string>
                {
                    { WorkPermitStatus.Requested, WorkPermitStatusDisplayName.Requested.ToString() },
                    { WorkPermitStatus.Issued, WorkPermitStatusDisplayName.Issued.ToString() },
                    { WorkPermitStatus.Approved, WorkPermitStatusDisplayName.Approved.ToString() },
                    { WorkPermitStatus.Reviewed, WorkPermitStatusDisplayName.Reviewed.ToString() },
                    {WorkPermitStatus.ReadyToClose,  WorkPermitStatusDisplayName.ReadyToClose.ToString()},
                    {WorkPermitStatus.Closed, WorkPermitStatusDisplayName.Closed.ToString()},
                    {WorkPermitStatus.Expired, WorkPermitStatusDisplayName.Expired.ToString()},
                    {WorkPermitStatus.Cancelled, WorkPermitStatusDisplayName.Cancelled.ToString()}
                };

            if (preferences.PtwStatusNames != null && preferences.PtwStatusNames.Any())
            {
                // The keys are copied into a list first, so the loop writes to the dictionary
                // without enumerating it at the same time.
                var statusesToUpdate = workPermitStatusNames.Keys.ToList(); 

                foreach (var status in statusesToUpdate)
                {
                    var statusName = preferences.PtwStatusNames.FirstOrDefault(s => s.StatusId == (int)status)?.PastTenseName;

                    if (!string.IsNullOrEmpty(statusName))
                    {
                        workPermitStatusNames[status] = statusName;
                    }
                }
            }

            return workPermitStatusNames;

        }

        /// <summary>
        /// A contractor sees users of the default company and of their own company; any other user
        /// type sees users of every company in the organisation. A contractor with no company, or
        /// an organisation with no companies, still gets Success with an empty list. The user type
        /// is compared with the enum member's name as a string.
        /// </summary>
        public BaseResponse GetCompanyUsersByOrgIdAndUserId(int orgId, int userId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            UsersRepo usersRepo = new UsersRepo(_conn);
            PtwRepo ptwRepo = new PtwRepo(_conn);

            try
            {
                string userType = usersRepo.GetUserTypeByUserId(userId, orgId);
                int defaultCompanyId = ptwRepo.GetDefaultCompany(orgId);
                List<CompanyUserDBO> companyUsers = new List<CompanyUserDBO>();

                if (userType == UserType.Contractor.ToString())
                {
                    // If the company's Id is null, reading .Value throws, and the catch below
                    // turns that into an Error response.
                    PermitToWorkCompanyDTO contractorCompany = ptwRepo.GetCompanyDetailByUserId(orgId, userId);

                    if (contractorCompany != null)
                    {
                        var companyIds = new List<int> { defaultCompanyId, contractorCompany.Id.Value };
                        companyUsers = ptwRepo.GetUsersByCompanyIds(companyIds);
                    }
                }
                else
                {
                    var companyIds = ptwRepo.GetAllCompanyIdsByOrgId(orgId);
                    if ( companyIds != null && companyIds.Any())
                    {
                        companyUsers = ptwRepo.GetUsersByCompanyIds(companyIds);
                    }
                }

                response.Status = ResponseStatus.Success;
                response.Data = new { CompanyUsers = companyUsers };
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetCompanyUsersByOrgIdAndUserId));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        public BaseResponse GetSectionsByJobTypeIds(List<int> jobTypeIds)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // The response echoes the requested job type ids back next to the sections and
                // checks found for them.
                var jobTypes = _repo.GetSectionsAndChecksByJobTypeIds(jobTypeIds, 1);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    JobTypeIds = jobTypeIds,
                    JobTypes = jobTypes
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetSectionsByJobTypeIds));
            }

            return response;
        }

        public BaseResponse GetEquationMeta()
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Operand types are returned as enum member names and operator types as symbols
                // from OperatorTypeMapper. Enum.GetValues lists the operator types in order of
                // their underlying values.
                var operandTypes =Enum.GetNames(typeof(OperandType)).ToList();
                var operatorTypes = Enum.GetValues(typeof(OperatorType)).Cast<OperatorType>().Select(x => OperatorTypeMapper.GetOperatorSymbol(x)).ToList();
                response.Status = ResponseStatus.Success;
                response.Data = new { operandTypes, operatorTypes };
                response.Message = $"Operand and operator types fetched successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetEquationMeta));
            }
            return response;
        }

        /// <summary>
        /// Checks run in this order: argument checks, which return Error with the code
        /// INVALID_PARAMETERS; then the asset link check, which returns the initial Fail status
        /// with a message; and only then the paging clamps and the repository call.
        /// </summary>
        public async Task<BaseResponse> GetPermitToWorkByAssetId(int orgId, int assetId, PTWAssetFilterParams filterParams)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Validate input parameters
                if (orgId <= 0 || assetId <= 0 || filterParams == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid/missing input parameters";
                    response.Code = "INVALID_PARAMETERS";
                    return response;
                }

                // Check if the asset is linked to the organization
                AssetsRepo assetRepo = new AssetsRepo(_conn);
                bool isAssetLinkedToOrg = assetRepo.IsAssetLinkedToOrganisationPTW(orgId, assetId);

                if (!isAssetLinkedToOrg)
                {
                    response.Message = "The asset is not linked to any PTW in the specified organisation.";
                    return response;
                }

                // Ensure pagination limits are valid
                if (filterParams.PageLimit <= 0)
                {
                    // Missing or negative paging values fall back to 10 rows per page and page 1.
                    filterParams.PageLimit = 10;
                }
                if (filterParams.PageNumber <= 0)
                {
                    filterParams.PageNumber = 1;
                }

                // Cap the maximum page limit
                int maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                filterParams.PageLimit = (filterParams.PageLimit > maxPageLimit) ? maxPageLimit : filterParams.PageLimit;

                // Calculate the offset for pagination
                filterParams.PageNumber = (filterParams.PageNumber - 1) * filterParams.PageLimit;

                // Fetch PTW data by asset ID
                var result = await _repo.GetPermitToWorkByAssetId(assetId, filterParams);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData()
                {
                    PtwList = result.PtwList,
                    TotalNumberOfRecords = result.TotalRecords
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetPermitToWorkByAssetId));
            }

            return response;
        }

        /// <summary>
        /// Adds the time of day to the date part, treats the result as UTC and converts it to India
        /// Standard Time, so 10:00 becomes 15:30. Returns null if either input is missing. The
        /// combined value keeps the Kind of the input date, and ConvertTimeFromUtc throws
        /// ArgumentException when that Kind is Local. The id "India Standard Time" must exist in
        /// the host's time zone list, or FindSystemTimeZoneById throws.
        /// </summary>
        public DateTime? ConvertToIST(DateTime? permitToWorkStartDate, TimeSpan? ptwStartTime)
        {
            if (!permitToWorkStartDate.HasValue || !ptwStartTime.HasValue)
            {
                return null;
            }

            DateTime combinedDateTime = permitToWorkStartDate.Value.Date + ptwStartTime.Value;

            TimeZoneInfo istTimeZone = TimeZoneInfo.FindSystemTimeZoneById("India Standard Time");

            DateTime istDateTime = TimeZoneInfo.ConvertTimeFromUtc(combinedDateTime, istTimeZone);

            return istDateTime;
        }

        public async Task<BaseResponse> GetAllSignaturePermitToWorkForLoggedInUser(int orgId, PermitToWorkFilterParam permitToWorkFilterParams)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                OrganisationDBO organisation = await orgRepo.GetOrgById(orgId);

                // An unknown organisation leaves the status at Fail.
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // When the JSON is blank, PtwPreferences keeps whatever the repository loaded; it
                // is passed to InitializeFilterParams and read again below for the closure
                // signature check.
                if (!string.IsNullOrWhiteSpace(organisation.PtwPreferencesJson))
                {
                    organisation.PtwPreferences = JsonConvert.DeserializeObject<PtwPreferences>(organisation.PtwPreferencesJson);
                }

                permitToWorkFilterParams = InitializeFilterParams(orgId, permitToWorkFilterParams, organisation.PtwPreferences);

                // Admin users skip the site restriction and query with the filter as initialised.
                if (!permitToWorkFilterParams.IsAdminUser)
                {
                    var currentUserId = _currentUserDetails.CurentUserId;
                    var siteIds = await _repo.GetAccessibleSiteIdsForUser(currentUserId, orgId);

                    // When the site check fails, the response is Success with an empty permit list
                    // and no record count.
                    if (!ValidateSiteIds(permitToWorkFilterParams, siteIds))
                    {
                        response.Status = ResponseStatus.Success;
                        response.Data = new BaseResponseData { PermitToWork = new List<PermitToWorkDBO>() };
                        return response;
                    }

                    // The filter's site ids are updated from the user's accessible sites before
                    // the permits are queried.
                    UpdateSiteIds(permitToWorkFilterParams, siteIds);
                }

                var permitToWorkData = await _repo.GetAllSignaturePermitToWorkForLoggedInUser(permitToWorkFilterParams);

                if (permitToWorkData != null && permitToWorkData.PermitList != null && permitToWorkData.PermitList.Any())
                {
                    // SetPtwData runs before the signature flags are set, so those steps work on
                    // permits that are already enriched.
                    await SetPtwData(permitToWorkData, orgId, null);

                    SetSignaturePropertyForPtw(permitToWorkData.PermitList, _currentUserDetails.CurentUserId);

                    // Comparing with true treats a null setting as disabled.
                    if (organisation.PtwPreferences.EnablePtwClosureSignature == true)
                    {
                        var usersRepo = new UsersRepo(_conn);
                        var currentUserMimetoRoles = usersRepo.GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId);
                        // Throws if any role has a null MimetoRoleId; the exception is reported as an
                        // error.
                        var mimetoRoleIds = currentUserMimetoRoles.Select(mimetoRole => mimetoRole.MimetoRoleId.Value).ToList();

                        SetClosureSignaturePropertyForPtw(permitToWorkData.PermitList, _currentUserDetails.CurentUserId, organisation.PtwPreferences, mimetoRoleIds);
                    }

                }

                response.Status = ResponseStatus.Success;
                // PermitToWork is never null in the response. The record count is returned only
                // when the request asked for paging, meaning a positive page number or limit;
                // otherwise 0 is reported.
                response.Data = new BaseResponseData
                {
                    PermitToWork = (permitToWorkData.PermitList != null && permitToWorkData.PermitList.Any()) ? permitToWorkData.PermitList : new List<PermitToWorkDBO>(),
                    TotalNumberOfRecords = (permitToWorkFilterParams.PageNumber > 0 || permitToWorkFilterParams.PageLimit > 0) ? permitToWorkData.RecordCount : 0
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetAllSignaturePermitToWorkForLoggedInUser));
            }

            return response;
        }

        #endregion
    }
}
