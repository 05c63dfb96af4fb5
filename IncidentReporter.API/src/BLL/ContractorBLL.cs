/*
 * Manages an organisation's companies through ContractorRepo, with every public method returning a
 * BaseResponse. Each response starts as Fail. It becomes Success at the end, a 404 or 400 error
 * through NotFound or BadRequest, or Error with a generic message when anything throws, and the
 * exception is logged. Most methods first load the company with both its id and orgId, so an id
 * from another organisation gives "Company not found". Create and update read their JSON from the
 * "data" form field and check and store the request's files before any database write. Listing and
 * export share GetContractorList, which adds permit and site data in bulk. All repositories of one
 * instance share the single MySqlConnection built in the constructor.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Companies (contractors) of an organisation: the ptw_companies records with their permit
    /// types, sites, key contacts, users and attachments, through ContractorRepo. Create and update
    /// read the company as JSON from the form field "data" of a multipart request, whose files are
    /// the company's attachments.
    /// </summary>
    public class ContractorBLL : BaseBLL
    {
        #region Private Variables
        private readonly ContractorRepo _repo;
        private readonly RequestParams _currentUserDetails;
        private readonly string _connectionString;
        /// <summary>
        /// The one connection given to ContractorRepo and to the OrganisationRepo and UsersRepo
        /// created in ExportContractors and GetUsers, so every query of an instance goes through
        /// it.
        /// </summary>
        private readonly MySqlConnection _conn;
        #endregion

        /// <summary>
        /// Only builds the connection object; creating a MySqlConnection does not open it.
        /// currentUserDetails supplies CurentUserId, which stamps CreatedBy, UpdatedBy and
        /// attachment CreatedBy.
        /// </summary>
        public ContractorBLL(string connectionString, RequestParams currentUserDetails)
            : base()
        {
            _connectionString = connectionString;
            _conn = new MySqlConnection(_connectionString);
            _repo = new ContractorRepo(_conn);
            _currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// The existence check uses orgId. After it, the permit, site and attachment lookups use
        /// the company id alone, while key contacts and users also pass orgId. Each related list is
        /// a separate repository call.
        /// </summary>
        public async Task<BaseResponse> GetContractorById(int contractorId, int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                CompanyDBO company = _repo.GetCompanyRecordById(contractorId, orgId);
                if (company == null)
                {
                    return NotFound(response);
                }

                company.TypeOfPermits = _repo.GetTypeOfPermitByCompanyId(contractorId);
                company.SiteIds = _repo.GetSiteIdsByCompanyId(contractorId);
                company.KeyContactUsers = _repo.GetKeyContactsForCompany(contractorId, orgId);
                // The key contact ids come from the users loaded just above, skipping any without
                // an Id, so the two lists describe the same people.
                company.KeyContactIds = company.KeyContactUsers.Where(u => u.Id.HasValue).Select(u => u.Id.Value).ToList();
                company.Attachments = await _repo.GetContractorAttachments(contractorId, EntityType.Contractors);
                // Attachments are split by EntityType: Contractors holds files sent with create or
                // update, and ContractorAssociatedAttachments holds files sent to
                // UploadContractorAssociatedAttachmentsAsync.
                company.ContractorAssociatedAttachments = await _repo.GetContractorAttachments(contractorId, EntityType.ContractorAssociatedAttachments);
                // When the company has no users, GetUsers returns an empty list without querying.
                company.ContractorUsers = GetUsers(_repo.GetContractorUserIdsByCompanyId(orgId, contractorId));

                response.Data = new { Contractor = company };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetContractorById));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// The work runs synchronously, and Task.FromResult only wraps the finished response. The
        /// existence check keeps the change to a company of orgId.
        /// </summary>
        public async Task<BaseResponse> UpdateCompanyStatus(bool status, int contractorId, int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (_repo.GetCompanyRecordById(contractorId, orgId) == null)
                {
                    return NotFound(response);
                }

                _repo.UpdateCompanyStatus(status, contractorId, orgId);
                response.Message = "Company status updated successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(UpdateCompanyStatus));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return await Task.FromResult(response);
        }

        /// <summary>
        /// The steps run in a fixed order: name required, duplicate name, duplicate short code,
        /// file check and save, and only then the company row and its links. Any failed check
        /// therefore returns 400 with no row written.
        /// </summary>
        public async Task<BaseResponse> CreateCompanyAsync(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                CreateCompanyDTO request = ReadFormData<CreateCompanyDTO>();
                if (request == null || string.IsNullOrWhiteSpace(request.CompanyName))
                {
                    return BadRequest(response, "Company name is required.");
                }

                // Both the duplicate checks and the stored record use the trimmed values, so "Acme
                // " is checked and saved as "Acme".
                string companyName = request.CompanyName.Trim();
                // A null short code stays null. A whitespace-only one trims to an empty string,
                // skips the duplicate check and is stored empty.
                string shortCode = request.CompanyShortCode?.Trim();
                if (_repo.IsCompanyNameDuplicate(companyName, orgId))
                {
                    return BadRequest(response, "Duplicate company name.");
                }
                if (!string.IsNullOrWhiteSpace(shortCode) && _repo.GetDuplicateCompanyShortCode(shortCode, orgId) != null)
                {
                    return BadRequest(response, "Duplicate company short code.");
                }

                // A CompanyTypeId of zero or less falls back to the organisation's first company
                // type, so a request without a type still gets one.
                var company = new CompanyDBO
                {
                    CompanyName = companyName,
                    CompanyShortCode = shortCode,
                    CompanyTypeId = request.CompanyTypeId > 0 ? request.CompanyTypeId : _repo.GetFirstCompanyTypeIdByOrgId(orgId),
                    OrganisationId = orgId,
                    IsActive = request.IsActive,
                    Status = (int)RecordStatus.Active,
                    Address = request.Address,
                    Website = request.Website,
                    OtherDetails = request.OtherDetails,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    UpdatedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                    UpdatedOn = DateTime.UtcNow
                };

                // Files are stored with EntityId 0 because the company id does not exist yet. If
                // any file is invalid, the method returns here before the company row is created.
                List<ContractorAttachmentDTO> attachments = SaveRequestFiles(EntityType.Contractors, 0, out string attachmentError);
                if (attachmentError != null)
                {
                    return BadRequest(response, attachmentError);
                }

                // CreateCompanyRecord returns the new id, which every link insert below needs.
                int companyId = _repo.CreateCompanyRecord(company);
                company.Id = companyId;

                _repo.InsertJobTypesForCompany(companyId, request.TypeOfPermits);
                await _repo.InsertSiteIdsForCompanyAsync(companyId, request.SiteIds);
                _repo.InsertKeyContactsForCompany(companyId, orgId, request.KeyContactIds);
                // A null ContractorUserIds list counts as empty. Each listed user gets one mapping
                // to this company within orgId.
                foreach (int userId in request.ContractorUserIds ?? new List<int>())
                {
                    _repo.InsertUserCompanyMapping(userId, orgId, companyId);
                }
                if (attachments.Any())
                {
                    // This stamps the new company id over the placeholder 0 that SaveRequestFiles
                    // put on each attachment.
                    attachments.ForEach(a => a.EntityId = companyId);
                    _repo.InsertContractorAttachments(attachments);
                }

                response.Data = new { Contractor = company };
                response.Message = "Company created successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(CreateCompanyAsync));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// The term must be non-blank and is trimmed before the search. siteId is passed through
        /// unchanged, including when it is null.
        /// </summary>
        public async Task<BaseResponse> SearchCompanies(int orgId, string searchTerm, int? siteId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (string.IsNullOrWhiteSpace(searchTerm))
                {
                    return BadRequest(response, "Search term is required.");
                }

                response.Data = new { Companies = await _repo.SearchCompaniesByName(orgId, searchTerm.Trim(), siteId) };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(SearchCompanies));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// The checks run in order: a positive site id (400), the company in orgId (404 "Company
        /// not found"), then the site active in orgId (404 "Site not found"). A site of another
        /// organisation therefore reads as not found.
        /// </summary>
        public async Task<BaseResponse> LinkCompanyToSite(int orgId, int contractorId, LinkCompanyToSiteRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (request == null || request.SiteId <= 0)
                {
                    return BadRequest(response, "Site is required.");
                }
                if (_repo.GetCompanyRecordById(contractorId, orgId) == null)
                {
                    return NotFound(response);
                }
                if (!_repo.IsActiveSiteInOrganisation(request.SiteId, orgId))
                {
                    // The 404 is built inline here because NotFound always writes the company
                    // message.
                    response.Message = "Site not found.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                await _repo.LinkCompanyToSite(contractorId, request.SiteId, orgId);
                response.Message = "Company linked to site successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(LinkCompanyToSite));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// The company is loaded before the form is read, so an unknown id gives 404 whatever the
        /// body holds. The duplicate checks exclude contractorId itself, so keeping the current
        /// name or short code passes.
        /// </summary>
        public async Task<BaseResponse> UpdateCompanyAsync(int contractorId, int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                CompanyDBO company = _repo.GetCompanyRecordById(contractorId, orgId);
                if (company == null)
                {
                    return NotFound(response);
                }

                UpdateCompanyDTO request = ReadFormData<UpdateCompanyDTO>();
                if (request == null || string.IsNullOrWhiteSpace(request.CompanyName))
                {
                    return BadRequest(response, "Company name is required.");
                }

                string companyName = request.CompanyName.Trim();
                string shortCode = request.CompanyShortCode?.Trim();
                if (_repo.GetDuplicateCompanyByNameForUpdate(companyName, orgId, contractorId) != null)
                {
                    return BadRequest(response, "Duplicate company name.");
                }
                if (!string.IsNullOrWhiteSpace(shortCode) && _repo.GetDuplicateCompanyShortCodeForUpdate(shortCode, orgId, contractorId) != null)
                {
                    return BadRequest(response, "Duplicate company short code.");
                }

                // Files are saved with the real contractorId, so unlike create they need no
                // restamping before the insert at the end. An invalid file returns 400 before any
                // field is changed.
                List<ContractorAttachmentDTO> attachments = SaveRequestFiles(EntityType.Contractors, contractorId, out string attachmentError);
                if (attachmentError != null)
                {
                    return BadRequest(response, attachmentError);
                }

                company.CompanyName = companyName;
                company.CompanyShortCode = shortCode;
                // A CompanyTypeId of zero or less keeps the stored type, not the organisation
                // default that create uses.
                company.CompanyTypeId = request.CompanyTypeId > 0 ? request.CompanyTypeId : company.CompanyTypeId;
                company.IsActive = request.IsActive;
                // Address, Website and OtherDetails are overwritten even when the request leaves
                // them null.
                company.Address = request.Address;
                company.Website = request.Website;
                company.OtherDetails = request.OtherDetails;
                company.UpdatedBy = _currentUserDetails.CurentUserId;
                company.UpdatedOn = DateTime.UtcNow;
                _repo.UpdateCompanyRecord(company);

                // Permit types, sites and key contacts are replaced by the lists sent.
                _repo.DeleteJobTypesForCompany(contractorId);
                _repo.InsertJobTypesForCompany(contractorId, request.TypeOfPermits);
                await _repo.DeleteAllSiteIdsForCompanyAsync(contractorId);
                await _repo.InsertSiteIdsForCompanyAsync(contractorId, request.SiteIds);
                _repo.DeleteKeyContactsForCompany(contractorId);
                _repo.InsertKeyContactsForCompany(contractorId, orgId, request.KeyContactIds);

                // User links change only as listed, unlike permits, sites and key contacts, which
                // were fully replaced above. A user named in neither list keeps their mapping.
                foreach (int userId in request.ContractorUserIds ?? new List<int>())
                {
                    _repo.InsertUserCompanyMapping(userId, orgId, contractorId);
                }
                // Removals run after additions, so a user id in both lists ends up unmapped.
                foreach (int userId in request.DeleteContractorUserIds ?? new List<int>())
                {
                    _repo.DeleteUserCompanyMapping(userId, orgId, contractorId);
                }

                // The attachments to delete come as comma-separated attachment ids.
                foreach (int attachmentId in ParseIds(request.DeleteAttachments))
                {
                    // The ids come from ParseIds, so "12, x,,7" deletes attachments 12 and 7. Both
                    // delete lists are handled before the new files are inserted.
                    _repo.DeleteAttachments(attachmentId, contractorId, EntityType.Contractors);
                }
                foreach (int attachmentId in ParseIds(request.DeleteAssociatedAttachments))
                {
                    _repo.DeleteAttachments(attachmentId, contractorId, EntityType.ContractorAssociatedAttachments);
                }
                if (attachments.Any())
                {
                    _repo.InsertContractorAttachments(attachments);
                }

                // The lists just written are not read back into company, so the returned object
                // shows the updated fields together with whatever lists GetCompanyRecordById gave
                // it.
                response.Data = new { Contractor = company };
                response.Message = "Company updated successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(UpdateCompanyAsync));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// A null filter becomes a default ContractorsFilterParam. The repository applies filtering
        /// and paging, and GetContractorList adds permits and sites.
        /// </summary>
        public async Task<BaseResponse> GetAllContractors(int orgId, ContractorsFilterParam contractorsFilterParams)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                ContractorListDTO list = await GetContractorList(orgId, contractorsFilterParams ?? new ContractorsFilterParam());
                response.Data = list;
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetAllContractors));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// The export filter goes through the same GetContractorList path as the list page. The CSV
        /// columns are chosen by exportFilter.Column.
        /// </summary>
        public async Task<BaseResponse> ExportContractors(int orgId, ExportContractorsFilter exportFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                exportFilter = exportFilter ?? new ExportContractorsFilter();
                // The export holds every matching company, whatever page the list shows.
                exportFilter.PageNumber = 0;
                exportFilter.PageLimit = 0;
                ContractorListDTO list = await GetContractorList(orgId, exportFilter);

                // For unknown or empty column choices, ConvertContractorsToDataTable falls back to
                // the columns described there.
                DataTable data = ConvertContractorsToDataTable(list.Contractors, exportFilter.Column);
                string localTimeString = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                DateTime localTime = TimeConverter.LocalTime(DateTime.UtcNow, localTimeString);
                var exportsFolder = ConfigurationManager.AppSettings["EXPORTS_FOLDER"];
                var fileDateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                // The name is "Companies_" plus the organisation's local time in
                // EXPORTED_FILE_DATE_FORMAT plus ".csv", inside EXPORTS_FOLDER. Two exports within
                // the same formatted time get the same name.
                var targetFile = Path.Combine(exportsFolder, String.Format("{0}{1}{2}", "Companies_", localTime.ToString(fileDateFormat), ".csv"));
                // MapPath turns the app-relative path into a physical path under the site root, so
                // this step needs a live HttpContext.
                var targetFilePath = HttpContext.Current.Server.MapPath(Path.Combine("~", targetFile));
                AttachmentsHelper.CreateDirectory(exportsFolder);
                ExcelHelper.WriteDataToCSV(data, targetFilePath);
                // The relative path is passed to UploadFileToS3 and is also returned as FilePath.
                AttachmentsHelper.UploadFileToS3(targetFilePath, targetFile);

                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = targetFile
                    }
                };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(ExportContractors));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// A company with no users gives an empty Users list, because GetUsers skips the user
        /// query.
        /// </summary>
        public async Task<BaseResponse> GetUsersByCompany(int contractorId, int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (_repo.GetCompanyRecordById(contractorId, orgId) == null)
                {
                    return NotFound(response);
                }

                List<int> userIds = await _repo.GetUserIdsByCompanyAndOrgAsync(orgId, contractorId);
                response.Data = new { Users = GetUsers(userIds) };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetUsersByCompany));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// The existence check keeps the result to a company of orgId before the PTWs are read.
        /// </summary>
        public async Task<BaseResponse> GetPtwsByCompany(int contractorId, int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (_repo.GetCompanyRecordById(contractorId, orgId) == null)
                {
                    return NotFound(response);
                }

                response.Data = new { Ptws = await _repo.GetPtwsByCompanyAndOrgAsync(orgId, contractorId) };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetPtwsByCompany));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        public async Task<BaseResponse> GetTicketsByCompany(int contractorId, int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (_repo.GetCompanyRecordById(contractorId, orgId) == null)
                {
                    return NotFound(response);
                }

                // The company's tickets are those its users reported.
                List<int> userIds = _repo.GetUserIdsByCompanyIds(contractorId, orgId);
                // The empty check skips GetIncidentsByUserIdsAndOrgId when the company has no
                // users and returns an empty incident list.
                List<IncidentDBO> incidents = userIds.Any()
                    ? _repo.GetIncidentsByUserIdsAndOrgId(userIds, orgId)
                    : new List<IncidentDBO>();
                response.Data = new BaseResponseData { Incidents = incidents };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetTicketsByCompany));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return await Task.FromResult(response);
        }

        /// <summary>
        /// Unlike create and update, sending no file is an error here. After the insert, the whole
        /// associated set, old and new, is read back and returned.
        /// </summary>
        public async Task<BaseResponse> UploadContractorAssociatedAttachmentsAsync(int orgId, int contractorId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (_repo.GetCompanyRecordById(contractorId, orgId) == null)
                {
                    return NotFound(response);
                }

                List<ContractorAttachmentDTO> attachments = SaveRequestFiles(EntityType.ContractorAssociatedAttachments, contractorId, out string attachmentError);
                if (attachmentError != null)
                {
                    return BadRequest(response, attachmentError);
                }
                if (!attachments.Any())
                {
                    return BadRequest(response, "No attachment was sent.");
                }

                _repo.InsertContractorAttachments(attachments);
                response.Data = new { ContractorAssociatedAttachments = await _repo.GetContractorAttachments(contractorId, EntityType.ContractorAssociatedAttachments) };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(UploadContractorAssociatedAttachmentsAsync));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// There is no company or user existence check, so unknown ids return whatever companies
        /// the repository finds.
        /// </summary>
        public async Task<BaseResponse> GetUserAssociatedCompanies(int orgId, int userId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                response.Data = new { Companies = await _repo.GetCompaniesByUserAndOrgAsync(orgId, userId) };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetUserAssociatedCompanies));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        #region Private Methods

        /// <summary>
        /// Loads one page of companies, then fetches permits and sites for the whole page in two
        /// bulk queries rather than one per company. It joins them in memory by company id.
        /// </summary>
        private async Task<ContractorListDTO> GetContractorList(int orgId, ContractorsFilterParam filter)
        {
            ContractorListDTO list = await _repo.GetAllContractorsRecords(orgId, filter);
            // A null list from the repository becomes empty, so callers and the export can always
            // iterate.
            list.Contractors = list.Contractors ?? new List<CompanyDBO>();
            List<int> companyIds = list.Contractors.Where(c => c.Id.HasValue).Select(c => c.Id.Value).ToList();
            if (companyIds.Any())
            {
                Dictionary<int, List<TypeOfPermitDTO>> permits = await _repo.GetTypeOfPermitByCompanyIds(companyIds);
                List<CompanySiteDTO> sites = await _repo.GetSiteNamesByCompanyIds(companyIds);
                foreach (CompanyDBO company in list.Contractors)
                {
                    // A company with no permits gets an empty list rather than null, so the names
                    // list built next is always set.
                    company.TypeOfPermits = permits.ContainsKey(company.Id.Value) ? permits[company.Id.Value] : new List<TypeOfPermitDTO>();
                    company.TypeOfPermitNamesList = company.TypeOfPermits.Select(p => p.JobTypeName).ToList();
                    // SiteIds and SiteNames are taken from the same rows in the same order, so
                    // index i of one matches index i of the other.
                    company.SiteIds = sites.Where(s => s.CompanyId == company.Id.Value).Select(s => s.SiteId).ToList();
                    company.SiteNames = sites.Where(s => s.CompanyId == company.Id.Value).Select(s => s.SiteName).ToList();
                }
            }
            return list;
        }

        private DataTable ConvertContractorsToDataTable(List<CompanyDBO> companies, List<string> columns)
        {
            // The keys are the CSV headings, and each maps to a getter. "Active" shows Yes only
            // for IsActive equal to 1; any other value shows No. Permit and site names are joined
            // with ", ".
            var allColumns = new Dictionary<string, Func<CompanyDBO, object>>
            {
                { "Company Name", c => c.CompanyName },
                { "Short Code", c => c.CompanyShortCode },
                { "Company Type", c => c.CompanyType },
                { "Type Of Permits", c => string.Join(", ", c.TypeOfPermitNamesList ?? new List<string>()) },
                { "Sites", c => string.Join(", ", c.SiteNames ?? new List<string>()) },
                { "Address", c => c.Address },
                { "Website", c => c.Website },
                { "Other Details", c => c.OtherDetails },
                { "Active", c => c.IsActive == 1 ? "Yes" : "No" },
                { "Created On", c => c.CreatedOn },
                { "Updated On", c => c.UpdatedOn }
            };
            // The columns asked for are kept in the order given; names not known are left out.
            List<string> selected = columns != null && columns.Any()
                ? columns.Where(col => allColumns.ContainsKey(col)).ToList()
                : allColumns.Keys.ToList();
            // The fallback also covers a list whose names are all unknown: ["Foo"] filters down to
            // nothing, so all eleven columns are exported.
            if (!selected.Any())
            {
                selected = allColumns.Keys.ToList();
            }

            var table = new DataTable();
            // Columns are added without a type, which DataTable treats as string columns.
            selected.ForEach(col => table.Columns.Add(col));
            foreach (CompanyDBO company in companies)
            {
                DataRow row = table.NewRow();
                // Null values become empty strings, so missing fields show as blank cells.
                selected.ForEach(col => row[col] = allColumns[col](company) ?? string.Empty);
                table.Rows.Add(row);
            }
            return table;
        }

        private List<UserDBO> GetUsers(List<int> userIds)
        {
            if (userIds == null || !userIds.Any())
            {
                return new List<UserDBO>();
            }
            // The ids are widened to int? because GetUserDetailsByIds takes nullable ids.
            return new UsersRepo(_conn).GetUserDetailsByIds(userIds.Select(id => (int?)id).ToList());
        }

        /// <summary>
        /// Missing or blank "data" gives null, which callers report as a missing company name.
        /// Malformed JSON throws and reaches the caller's catch as a generic error.
        /// </summary>
        private static T ReadFormData<T>() where T : class
        {
            string json = HttpContext.Current.Request.Form["data"];
            return string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Splits on commas, drops empty pieces, trims the rest and keeps only positive integers.
        /// For example, " 4, ,abc,-2,9" yields 4 and 9, and null yields nothing. The sequence is
        /// lazy and is evaluated as the caller's foreach runs.
        /// </summary>
        private static IEnumerable<int> ParseIds(string ids)
        {
            return (ids ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => int.TryParse(id.Trim(), out int value) ? value : 0)
                .Where(id => id > 0);
        }

        /// <summary>
        /// Saves the files of the current request as attachments of the company. A file of a type
        /// the settings do not allow sets the error and nothing is returned.
        /// </summary>
        private List<ContractorAttachmentDTO> SaveRequestFiles(EntityType entityType, int contractorId, out string error)
        {
            error = null;
            var result = new List<ContractorAttachmentDTO>();
            HttpFileCollection files = HttpContext.Current.Request.Files;
            var attachments = new List<Attachment>();
            // Every file is converted and checked before any is saved, so one bad file means no
            // file of the request is written.
            for (int fileIndex = 0; fileIndex < files.Count; fileIndex++)
            {
                Attachment attachment = AttachmentsHelper.ConvertToAttachment(files[fileIndex]);
                if (attachment == null || attachment.AttachmentType == null)
                {
                    error = "Upload request contains invalid attachment.";
                    // The result is still empty here. Callers check error first.
                    return result;
                }
                attachments.Add(attachment);
            }

            // EXPORTS_FOLDER is also the storage folder for attachments. SaveAttachment returns
            // the relative path kept in Path.
            var exportsFolder = ConfigurationManager.AppSettings["EXPORTS_FOLDER"];
            foreach (Attachment attachment in attachments)
            {
                attachment.RelativePath = AttachmentsHelper.SaveAttachment(attachment, exportsFolder);
                result.Add(new ContractorAttachmentDTO
                {
                    EntityType = entityType,
                    EntityId = contractorId,
                    AttachmentTypeName = attachment.AttachmentType.ToString(),
                    Path = attachment.RelativePath,
                    FileName = attachment.FileName,
                    Created = DateTime.UtcNow,
                    CreatedBy = _currentUserDetails.CurentUserId
                });
            }
            // A request with no files gives an empty list and a null error, which create and
            // update accept.
            return result;
        }

        /// <summary>
        /// Always writes the company message, so use it only where the company is what is missing.
        /// </summary>
        private static BaseResponse NotFound(BaseResponse response)
        {
            response.Message = "Company not found.";
            response.HttpStatusCode = (int)HttpStatusCode.NotFound;
            response.Status = ResponseStatus.Error;
            return response;
        }

        /// <summary>
        /// Sets HTTP 400 with the given message and marks the response as an error.
        /// </summary>
        private static BaseResponse BadRequest(BaseResponse response, string message)
        {
            response.Message = message;
            response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
            response.Status = ResponseStatus.Error;
            return response;
        }

        #endregion
    }
}
