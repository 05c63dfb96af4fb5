/*
 * Handles department management for one organisation: creating, updating, reading, listing,
 * soft-deleting, and reading the audit history of departments. Every public operation first
 * confirms the organisation exists (except deletion, which checks the department's
 * OrganisationId), then calls DepartmentsRepo and wraps the outcome in a BaseResponse. All
 * repositories built on the single MySqlConnection held by the instance share it, while UsersRepo
 * is given the connection string. Create and update open that connection, run their writes under a
 * MySqlTransaction, commit, and only then record an audit entry through LogAuditAsync, which turns
 * the old/new values into a history comment row.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Each instance is bound to one connection and one caller's RequestParams, so CurentUserId is
    /// stamped on every created or modified row and on audit history.
    /// </summary>
    public class DepartmentsBLL : BaseBLL
    {
        private readonly DepartmentsRepo _repo;
        private readonly RequestParams _currentUserDetails;
        private readonly string _connectionString;
        /// <summary>
        /// Shared by _repo and by the OrganisationRepo/UsersRepo/IncidentsRepo instances built on
        /// it, so overlapping calls on one DepartmentsBLL instance would be using the same
        /// connection object.
        /// </summary>
        private readonly MySqlConnection _conn;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Builds the connection without opening it; CreateDepartmentAsync and
        /// UpdateDepartmentAsync open and close it around their own work.
        /// </summary>
        public DepartmentsBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _conn = new MySqlConnection(_connectionString);
            _repo = new DepartmentsRepo(_conn);
            _currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// Validation order is organisation, then a non-blank name, then name uniqueness within
        /// orgId; the first failure returns immediately with Status Error.
        /// </summary>
        public async Task<BaseResponse> CreateDepartmentAsync(CreateDepartmentRequestDTO createDepartmentRequest, int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                // The connection must be open before BeginTransaction can be called on it.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                var repository = new OrganisationRepo(_conn);
                var orgDetails = await repository.GetOrgById(orgId);

                if (orgDetails == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    // Early returns leave the transaction uncommitted; the finally block disposes
                    // it and closes the connection.
                    return response;
                }
                // Validate department name
                if (string.IsNullOrWhiteSpace(createDepartmentRequest.DepartmentName))
                {
                    response.Message = "Department name is required.";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // Check for duplicate department name within organisation
                if (_repo.IsDepartmentNameDuplicate(createDepartmentRequest.DepartmentName, orgId))
                {
                    response.Message = "A department with the same name already exists in this organization.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // CreatedOn and ModifiedOn each call DateTime.UtcNow separately, so the two values
                // can differ by a few ticks.
                var department = new DepartmentDBO
                {
                    Name = createDepartmentRequest.DepartmentName,
                    Location = createDepartmentRequest.Location,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    Status = RecordStatus.Active,
                    OrganisationId = orgId
                };
                // The id assigned by the repository is written back onto the DBO so the site
                // mappings, the audit entry and the returned data all refer to the new row.
                department.Id = _repo.CreateDepartmentRecord(department);
                // Stays null when no sites are supplied, so the audit's Sites field is null rather
                // than an empty string in that case.
                string siteNames = null;

                // A null list and an empty list are treated alike: no mapping rows are written and
                // no names are looked up.
                if (createDepartmentRequest.SiteIds != null && createDepartmentRequest.SiteIds.Any())
                {
                    AssociateDepartmentToSites(department.Id, createDepartmentRequest.SiteIds);
                    siteNames = _repo.GetSiteNames(orgId, createDepartmentRequest.SiteIds);
                }
                // The audit is written only after commit. If the audit step throws, the department
                // and its site links are already stored and the catch has nothing to roll back.
                transaction.Commit();
                // Clearing the variable stops the catch from rolling back and the finally from
                // disposing a transaction that has already been committed.
                transaction = null;

                var userRepo = new UsersRepo(_connectionString);
                var newValue = new AuditLogDepartmentDTO
                {
                    Sites = siteNames,
                    DepartmentName = department.Name,
                    Location = department.Location
                };

                // Passing null as the old value marks this entry as a creation, so the helper has
                // only the new name, location and sites to describe.
                await LogAuditAsync(
                    department.Id,
                    AuditLogEntityType.Department,
                    AuditLogChangeType.Created,
                    null,
                    newValue
                );

                // The DBO is wrapped in an anonymous object, so the JSON payload has a
                // "department" property rather than the fields at the top level.
                response.Data = new { department };
                response.Message = "Department created successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                _logger.Error(ex);
                // Only reached with a live transaction when the failure happened before Commit;
                // after Commit the variable is null and nothing is rolled back.
                transaction?.Rollback();
            }
            finally
            {
                transaction?.Dispose();
                _conn.Close();
            }

            return response;
        }
        /// <summary>
        /// Checks run in the order organisation, id and name, existence within orgId, then name
        /// uniqueness excluding this department. Only after all of them pass are the row and its
        /// site mappings rewritten. Failures here leave Status at its initial Fail value rather
        /// than Error.
        /// </summary>
        public async Task<BaseResponse> UpdateDepartmentAsync(UpdateDepartmentRequestDTO request, int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                _conn.Open();
                transaction = _conn.BeginTransaction();

                var orgRepo = new OrganisationRepo(_conn);
                var orgDetails = await orgRepo.GetOrgById(orgId);
                if (orgDetails == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }
                // A non-positive DepartmentId gets the same "name is required" message as a blank
                // name, so callers cannot tell the two cases apart from the message.
                if (request.DepartmentId <= 0 || string.IsNullOrWhiteSpace(request.DepartmentName))
                {
                    response.Message = "Department name is required.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                var existingDepartment = _repo.GetDepartmentDetailsById(request.DepartmentId);
                // A department belonging to another organisation is reported as not found, which
                // keeps one organisation from editing another's departments by id.
                if (existingDepartment == null || existingDepartment.OrganisationId != orgId)
                {
                    response.Message = "Department not found for the given ID.";
                    response.HttpStatusCode = 404;
                    return response;
                }
                var userRepo = new UsersRepo(_connectionString);

                // ---- 2) Fetch old SITES (names) for this department ----
                var oldSites = _repo.GetSitesByDepartmentId(existingDepartment.Id);
                // Old site names are joined with ", "; for example, sites "North" and "South" give
                // "North, South", and a department with no sites gives an empty string.
                string oldSiteNames = string.Join(", ", oldSites.Select(x => x.SiteName));

                // ---- 3) Build old audit DTO ----
                var oldValue = new AuditLogDepartmentDTO
                {
                    DepartmentName = existingDepartment.Name,
                    Location = existingDepartment.Location,
                    Sites = oldSiteNames
                };


                // The trimmed name is used both here and when storing, so a request for " Sales "
                // is compared and saved as "Sales".
                if (_repo.IsDepartmentNameDuplicateForUpdate(request.DepartmentName.Trim(), orgId, request.DepartmentId))
                {
                    response.Message = "A department with the same name already exists in this organization.";
                    return response;
                }

                // Perform update operation
                existingDepartment.Name = request.DepartmentName.Trim();
                // A null Location stays null instead of throwing, since only Trim is skipped.
                existingDepartment.Location = request.Location?.Trim();
                existingDepartment.ModifiedBy = _currentUserDetails.CurentUserId;
                existingDepartment.ModifiedOn = DateTime.UtcNow;
                if (!_repo.UpdateDepartment(existingDepartment, transaction))
                {
                    // Rolled back explicitly here, but the variable is not cleared, so the finally
                    // block still disposes it.
                    transaction.Rollback();
                    response.Message = "Failed to update department.";
                    return response;
                }

                // ---- 4) Soft delete + reinsert mappings (IMPORTANT) ----
                _repo.SoftDeleteDepartmentSiteMappings(existingDepartment.Id, _currentUserDetails.CurentUserId,transaction);

                string newSites = null;

                if (request.SiteIds != null && request.SiteIds.Any())
                {
                    // One template row carries the department id, creator and timestamp shared by
                    // every new mapping; the repository pairs it with each id in SiteIds.
                    var siteMapping = new DepartmentSiteDBO
                    {
                        DepartmentId = existingDepartment.Id,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = DateTime.UtcNow
                    };

                    _repo.InsertDepartmentSiteMappings(siteMapping, request.SiteIds);

                    // ---- 5) Fetch NEW site names after update ----
                    newSites = _repo.GetSiteNames(orgId, request.SiteIds);
                }
                else {
                    // With no sites requested, the audit's new value is whatever the repository
                    // still reports for the department after the soft delete, joined the same way
                    // as the old names.
                    var sites = _repo.GetSitesByDepartmentId(existingDepartment.Id);

                    // concatenate names
                    newSites = string.Join(", ", sites.Select(x => x.SiteName));
                }
                


                // Commit comes before the audit write, so a failure while logging the audit still
                // reaches the catch, but there is no transaction left to roll back and the
                // update stays saved.
                transaction.Commit();
                transaction = null;

                // ---- 6) Prepare NEW AUDIT VALUE ----
                var newValue = new AuditLogDepartmentDTO
                {
                    DepartmentName = existingDepartment.Name,
                    Location = existingDepartment.Location,
                    Sites = newSites
                };

                // Because the old value was captured before the fields were overwritten, the
                // helper can compare the earlier and new name, location and sites.
                await LogAuditAsync(
                existingDepartment.Id,
                AuditLogEntityType.Department,
                AuditLogChangeType.Updated,
                oldValue,
                newValue
                );


                response.Status = ResponseStatus.Success;
                response.Message = "Department updated successfully.";
            }
            catch (Exception ex)
            {
                // Only rolls back if the failure occurred before Commit cleared the variable.
                transaction?.Rollback();
                _logger.Error(ex);
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                transaction?.Dispose();
                _conn.Close();
            }

            return response;
        }
        /// <summary>
        /// Returns the department together with its site list; a department from another
        /// organisation is treated as missing.
        /// </summary>
        public async Task<BaseResponse> GetDepartmentByIdAsync(int orgId, int departmentId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var repository = new OrganisationRepo(_conn);
                var orgDetails = await repository.GetOrgById(orgId);

                if (orgDetails == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }
                // Unlike the update path, this uses GetDepartmentById rather than
                // GetDepartmentDetailsById, and the result is returned to the caller as is.
                var department = _repo.GetDepartmentById(departmentId);

                if (department == null || department.OrganisationId != orgId)
                {
                    response.Message = "Department not found for the given ID.";
                    response.HttpStatusCode = 404;
                    return response;
                }
                var siteDetails = _repo.GetSitesByDepartmentId(departmentId);

                response.Status = ResponseStatus.Success;
                response.Data = new { department = department, sites = siteDetails };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                _logger.Error(ex);
            }

            return response;
        }
        /// <summary>
        /// Lists departments page by page using the caller's filter, after resolving which sites
        /// the listing covers.
        /// </summary>
        public async Task<BaseResponse> GetAllDepartmentsAsync(int orgId, DepartmentFilterDTO filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var repository = new OrganisationRepo(_conn);
                var orgDetails = await repository.GetOrgById(orgId);

                if (orgDetails == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // When the caller names no sites, the listing is limited to the sites the current
                // user is linked to in this organisation. The filter object itself is changed, so
                // the caller sees the substituted ids afterwards.
                if (filter.SiteId == null || !filter.SiteId.Any())
                {
                    filter.SiteId = await new UsersRepo(_conn).GetSiteIdsByUserIdOrgId(_currentUserDetails.CurentUserId, orgId);
                }

                var result = _repo.GetAllDepartments(orgId, filter);

                response.Status = ResponseStatus.Success;
                // PageNumber and PageSize are echoed from the filter so the client can pair them
                // with TotalCount for paging.
                response.Data = new
                {
                    Departments = result.Department,
                    TotalCount = result.TotalCount,
                    PageNumber = filter.PageNumber,
                    PageSize = filter.PageSize
                };
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }
        /// <summary>
        /// Builds one shared mapping template and lets the repository write one link per site id;
        /// used by the create path after the department row exists.
        /// </summary>
        public void AssociateDepartmentToSites(int departmentId, List<int> siteIds)
        {
            var mapping = new DepartmentSiteDBO
            {
                DepartmentId = departmentId,
                CreatedBy = _currentUserDetails.CurentUserId,
                CreatedOn = DateTime.UtcNow
            };

            _repo.InsertDepartmentSiteMappings(mapping, siteIds);
        }
        /// <summary>
        /// siteId narrows the departments to those sites, falling back to the user's accessible
        /// sites when absent or empty. excludeUserDepartments is a user id whose own departments
        /// are removed from the list.
        /// </summary>
        public async Task<BaseResponse> GetDepartmentsByOrgIdAsync(int orgId, List<int> siteId = null, int? excludeUserDepartments = null)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Validate org
                var orgRepo = new OrganisationRepo(_conn);
                var org = await orgRepo.GetOrgById(orgId);

                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                if (siteId == null || !siteId.Any())
                {
                    // This fallback uses IncidentsRepo.GetUserAccessibleSites, whereas
                    // GetAllDepartmentsAsync uses UsersRepo.GetSiteIdsByUserIdOrgId for the same
                    // purpose.
                    siteId = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                var departments = await _repo.GetDepartmentsByOrgIdAsync(orgId, siteId);

                if (excludeUserDepartments != null)
                {
                    // For example, if the org's departments are ids 1, 2, 3 and the given user is
                    // linked to department 2, the list below keeps 1 and 3.
                    var userDepartmentIds = _repo.GetUserDepartments(excludeUserDepartments.Value, orgId).Select(d => d.Id).ToList();

                    // Remove all mapped departments
                    departments = departments.Where(d => !userDepartmentIds.Contains(d.Id)).ToList();
                }

                // Sorting is case-insensitive and ordinal, so "alpha" comes before "Beta" even
                // though ordinal case-sensitive order would put "Beta" first.
                departments = departments
    .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)  // A–Z sorting
    .ToList();

                response.Status = ResponseStatus.Success;
                response.Data = departments;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex,null, "GetDepartmentsByOrgIdAsync");
            }

            return response;
        }
        /// <summary>
        /// Returns the stored history rows for a department after confirming both the organisation
        /// and that the department belongs to it.
        /// </summary>
        public async Task<BaseResponse> GetDepartmentHistoryAsync(int orgId, int departmentId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // validate org
                var orgRepo = new OrganisationRepo(_conn);
                var org = await orgRepo.GetOrgById(orgId);

                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // validate department using repo
                var dept = _repo.GetDepartmentById(departmentId);
                if (dept == null || dept.OrganisationId != orgId)
                {
                    response.Message = "Department not found for the given ID.";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // These rows are the ones LogAuditAsync inserts after successful creates and
                // updates.
                var history = _repo.GetDepartmentHistoryByEntityId(departmentId);

                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    DepartmentId = departmentId,
                    History = history
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetDepartmentHistoryAsync");
            }

            return response;
        }
        /// <summary>
        /// Called only after a commit, so an audit failure surfaces as an error response even
        /// though the data change is already saved. The user's name is read through a separate
        /// UsersRepo built from the connection string.
        /// </summary>
        private async Task LogAuditAsync(
    int entityId,
    AuditLogEntityType entityType,
    AuditLogChangeType changeType,
    object oldValue,
    object newValue)
        {
            var userId = _currentUserDetails.CurentUserId;
            var userName = new UsersRepo(_connectionString).GetUserNameById(userId);

            var user = new AuditLogUser(userId, userName);

            // The helper returns a result for the old/new pair, from which a readable comment is
            // generated in the next step.
            var auditResult = await new AuditLogHelper()
                .LogAuditAsync(entityId, entityType, changeType, oldValue, newValue, user);

            var comment = new AuditLogHelper().GenerateAuditComment(auditResult);

            // No history row is written when the generated comment is blank.
            if (!string.IsNullOrWhiteSpace(comment))
            {
                // EntityType here is DepartmentEntityType.Department, a separate enum from the
                // AuditLogEntityType passed to the helper.
                var history = new DepartmentHistoryDBO
                {
                    EntityId = entityId,
                    EntityType = DepartmentEntityType.Department,
                    Comments = comment,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    CreatedBy = userId,
                    ModifiedBy = userId,
                    Status = (int)RecordStatus.Active,
                    CommentedBy = userId
                };
                await _repo.InsertDepartmentHistoryAsync(history);
            }
        }
        /// <summary>
        /// Soft-deletes a department only when it belongs to orgId and has no associated data. Its
        /// history rows and user links are soft-deleted first, then the department itself. These
        /// three calls run one after another without a transaction.
        /// </summary>
        public async Task<BaseResponse> DeleteDepartmentByIdAsync(int orgId , int deptId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // check if dept exist or not

                var deptDetails = _repo.GetDepartmentById(deptId);
                if (deptDetails == null || deptDetails.OrganisationId != orgId)
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 404;
                    response.Message = "Department not found.";
                    return response;
                }

                // A department still linked to existing data is refused with Status Fail, and
                // nothing is soft-deleted.
                var isAssociated = await _repo.CheckDepartmentHasAssociatedDataAsync(orgId, deptId);

                if (isAssociated)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "This department cannot be deleted as it is associated with existing data.";
                    response.HttpStatusCode = 404;
                    return response;
                }


                await _repo.SoftDeleteDepartmentHistoryByDeptId(deptId);
                await _repo.SoftDeleteUserDepartmentsByDeptId(deptId);
                // If this returns false, the response keeps Status Fail with no message, even
                // though the history and user links above have already been soft-deleted.
                var result = await _repo.SoftDeleteDepartmentById(orgId, deptId);
                if (result) {
                    response.Status = ResponseStatus.Success;
                    response.Message = "Department deleted successfully.";
                }

            }
            catch (Exception ex) {
                response.Status = ResponseStatus.Error;
                // Unlike the other methods, the exception's own message is returned to the caller
                // instead of a generic text.
                response.Message = ex.Message;
                LogError(ex, null, "DeleteDepartmentByIdAsync");
            }

            return response;
        }




    }
}
