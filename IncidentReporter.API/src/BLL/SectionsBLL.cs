/*
 * Manages organisation sections and their links to sites and departments: create, update, single
 * and list reads, and soft delete. Each public method reports its outcome in a BaseResponse
 * instead of throwing. Each method first confirms the organisation exists and then calls
 * SectionsRepo. The three writing methods open the one shared MySqlConnection, send their
 * repository writes through a single transaction, and close the connection in finally. A section
 * that belongs to a different organisation is reported as not found. Exceptions are caught, logged
 * under the method name and returned as a generic error.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// An instance is bound to one connection object and one caller, so its methods share that
    /// connection; the writing methods call Open on it, which means calls on one instance must not
    /// overlap.
    /// </summary>
    public class SectionsBLL : BaseBLL
    {
        #region Private Variables
        /// <summary>
        /// Built on _conn, so repository queries run on the same connection the writing methods
        /// open and transact on.
        /// </summary>
        private readonly SectionsRepo _repo;
        /// <summary>
        /// Its CurentUserId is written into the CreatedBy and ModifiedBy audit fields on every row
        /// this class creates, updates or soft-deletes.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        private readonly string _connectionString;
        private readonly MySqlConnection _conn;
        #endregion

		#region Public Methods and Constructors

		/// <summary>
		/// Only creates the connection and repository; nothing is opened here, so constructing an
		/// instance does no database work.
		/// </summary>
		public SectionsBLL(string connectionString, RequestParams currentUserDetails)
		: base()
		{
			_connectionString = connectionString;
			_conn = new MySqlConnection(_connectionString);
			_repo = new SectionsRepo(_conn);
			_currentUserDetails = currentUserDetails;
		}
		/// <summary>
		/// Checks run in a fixed order: organisation exists, name is present, name is not already
		/// taken. Only then is the section inserted and its new Id used for the mapping rows. The
		/// response returns the inserted section, including that Id.
		/// </summary>
		public async Task<BaseResponse> CreateSectionAsync(CreateSectionRequestDto request, int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                _conn.Open();
                // The section insert and both mapping inserts take this transaction, so the Commit
                // further down makes the section and its links visible together.
                var transaction = _conn.BeginTransaction();
                var  orgRepo = new OrganisationRepo(_conn);
                var orgExists = await orgRepo.GetOrgById(orgId);
                if (orgExists == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // 1. Validate input
                if (string.IsNullOrWhiteSpace(request.SectionName))
                {
                    response.Message = "Section name is required.";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // The trimmed name is checked here and the same trimmed value is stored, so " Ops
                // " and "Ops" count as the same name within an organisation.
                bool isDuplicate = await _repo.IsSectionNameDuplicateAsync(request.SectionName.Trim(), orgId);
                if (isDuplicate)
                {
                    response.Message = "Duplicate section name.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // 2. Insert into SectionDetails
                var section = new SectionDetailsDbo
                {
                    Name = request.SectionName.Trim(),
                    Description = request.Description?.Trim(),
                    OrganisationId = orgId,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    Status = RecordStatus.Active
                };

                // The Id returned by the insert is stored on the object because the mapping rows
                // below reference it and the response returns it.
                section.Id = await _repo.CreateSectionRecordAsync(section, transaction);

                // 3. Insert into SectionSites
                if (request.SiteIds != null && request.SiteIds.Any())
                {
                    // One template row carries the shared fields, and the repository receives it
                    // together with the whole SiteIds list. A null or empty list skips this step,
                    // so no empty insert is issued.
                    var siteMapping = new SectionSiteDbo
                    {
                        SectionId = section.Id,
                        OrganisationId = orgId,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = DateTime.UtcNow
                    };

                    await _repo.InsertSectionSiteMappingsAsync(siteMapping, request.SiteIds, transaction);
                }

                // 4. Insert into SectionDepartments
                if (request.DepartmentIds != null && request.DepartmentIds.Any())
                {
                    // Built the same way as the site template; department links are written only
                    // when DepartmentIds has at least one entry.
                    var deptMapping = new SectionDepartmentDbo
                    {
                        SectionId = section.Id,
                        OrganisationId = orgId,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = DateTime.UtcNow
                    };

                    await _repo.InsertSectionDepartmentMappingsAsync(deptMapping, request.DepartmentIds, transaction);
                }

                // The commit happens only after every insert has completed; an exception before
                // this point leaves nothing committed.
                transaction.Commit();
                response.Data = new { Section = section };
                response.Message = "Section created successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // Replaces the initial Fail status with Error. The caller gets only a generic
                // message, and the exception details go to LogError with the method name.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "CreateSectionAsync");
            }
            finally
            {
                // Runs on the early returns as well as on success and error, so every path through
                // the method closes the connection.
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Validates the request, updates the section's name and description, and then reconciles
        /// its site and department links separately. Each link set is rewritten only when it
        /// differs from what is stored.
        /// </summary>
        public async Task<BaseResponse> UpdateSectionAsync(UpdateSectionRequestDto request, int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                _conn.Open();
                var transaction = _conn.BeginTransaction();

                var orgRepo = new OrganisationRepo(_conn);
                var orgExists = await orgRepo.GetOrgById(orgId);
                if (orgExists == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }

                // An Id of zero or less, or a blank name, is rejected before any section lookup is
                // made.
                if (request.SectionId <= 0 || string.IsNullOrWhiteSpace(request.SectionName))
                {
                    response.Message = "Invalid section name or ID.";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                var existingSection = await _repo.GetSectionDetailsByIdAsync(request.SectionId);
                // The organisation check means a caller cannot reach a section belonging to
                // another organisation just by knowing its Id.
                if (existingSection == null || existingSection.OrganisationId != orgId)
                {
                    response.Message = "Section not found.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }

                // The section's own Id is excluded from the duplicate check, so saving the section
                // under its current name is allowed.
                bool isDuplicate = await _repo.IsSectionNameDuplicateForUpdateAsync(request.SectionName.Trim(), orgId, request.SectionId);
                if (isDuplicate)
                {
                    response.Message = "Duplicate section name.";
                    return response;
                }

                // Update section
                existingSection.Name = request.SectionName.Trim();
                // The description is replaced rather than merged; a null Description in the
                // request stays null and is stored that way.
                existingSection.Description = request.Description?.Trim();
                existingSection.ModifiedBy = _currentUserDetails.CurentUserId;
                existingSection.ModifiedOn = DateTime.UtcNow;

                // If the repository reports the update did not apply, the transaction is rolled
                // back and no links are touched.
                bool isUpdated = await _repo.UpdateSectionAsync(existingSection, transaction);
                if (!isUpdated)
                {
                    transaction.Rollback();
                    response.Message = "Section update failed.";
                    return response;
                }

                // -------- Site Mapping ----------
                var existingSiteIds = (await _repo.GetSitesBySectionIdAsync(existingSection.Id))
                    .Select(s => s.SiteId)
                    .OrderBy(x => x)
                    .ToList();
                // A null SiteIds is treated as an empty list, which clears every site link. Both
                // lists are sorted so order does not matter: stored [3,1] and requested [1,3] both
                // become [1,3], and nothing is written. Repeated ids still count, so [1,1,3]
                // differs from [1,3].
                var requestedSiteIds = (request.SiteIds ?? new List<int>()).OrderBy(x => x).ToList();

                // On any difference, the whole stored set is soft-deleted and the full requested
                // set is inserted; individual ids are not compared.
                if (!existingSiteIds.SequenceEqual(requestedSiteIds))
                {
                    // Soft delete existing site mappings
                    await _repo.SoftDeleteSectionSiteMappingsAsync(existingSection.Id, _currentUserDetails.CurentUserId, transaction);

                    // Insert new mappings
                    if (requestedSiteIds.Any())
                    {
                        var siteMapping = new SectionSiteDbo
                        {
                            SectionId = existingSection.Id,
                            OrganisationId = orgId,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            CreatedOn = DateTime.UtcNow
                        };
                        await _repo.InsertSectionSiteMappingsAsync(siteMapping, requestedSiteIds, transaction);
                    }
                }

                // -------- Department Mapping ----------
                var existingDeptIds = (await _repo.GetDepartmentsBySectionIdAsync(existingSection.Id))
                    .Select(d => d.DepartmentId)
                    .OrderBy(x => x)
                    .ToList();
                // Handled like SiteIds: null means clear all department links, and both lists are
                // sorted before comparison.
                var requestedDeptIds = (request.DepartmentIds ?? new List<int>()).OrderBy(x => x).ToList();

                if (!existingDeptIds.SequenceEqual(requestedDeptIds))
                {
                    // Soft delete existing department mappings
                    await _repo.SoftDeleteSectionDepartmentMappingsAsync(existingSection.Id, _currentUserDetails.CurentUserId, transaction);

                    // Insert new mappings
                    if (requestedDeptIds.Any())
                    {
                        var deptMapping = new SectionDepartmentDbo
                        {
                            SectionId = existingSection.Id,
                            OrganisationId = orgId,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            CreatedOn = DateTime.UtcNow
                        };
                        await _repo.InsertSectionDepartmentMappingsAsync(deptMapping, requestedDeptIds, transaction);
                    }
                }

                // Commits the section update and any link changes together.
                transaction.Commit();
                response.Status = ResponseStatus.Success;
                response.Message = "Section updated successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UpdateSectionAsync");
            }
            finally
            {
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// A read-only lookup with no transaction. On success, Data holds the section with its site
        /// and department rows under Section, Sites and Departments.
        /// </summary>
        public async Task<BaseResponse> GetSectionByIdAsync(int orgId, int sectionId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var  orgRepo = new OrganisationRepo(_conn);
                var orgExists = await orgRepo.GetOrgById(orgId);
                if (orgExists == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                var section = await _repo.GetSectionDetailsByIdAsync(sectionId);
                // A missing section and a section in another organisation return the same
                // not-found response.
                if (section == null || section.OrganisationId != orgId)
                {
                    response.Message = "Section not found.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }

                var sites = await _repo.GetSitesBySectionIdAsync(sectionId);
                var departments = await _repo.GetDepartmentsBySectionIdAsync(sectionId);

                // Final Response Structure
                response.Data = new
                {
                    Section = section,
                    Sites = sites,
                    Departments = departments
                };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetSectionByIdAsync");
            }
            return response;
        }

        /// <summary>
        /// The filter goes to the repository unchanged. Links are then loaded in two bulk queries
        /// for the returned sections instead of one query per section.
        /// </summary>
        public async Task<BaseResponse> GetAllSectionsAsync(int orgId,SectionFilterDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                var orgExists = await orgRepo.GetOrgById(orgId);
                if (orgExists == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                var result = await _repo.GetAllSectionsAsync(orgId, filter);
                
                // Bulk Map Sites and Departments
                if (result?.Sections != null && result.Sections.Any())
                {
                    // Example: for returned sections 4 and 7, one site query and one department
                    // query each receive [4,7].
                    var sectionIds = result.Sections.Select(s => s.Id).ToList();
                    
                    var allSites = await _repo.GetSitesBySectionIdsAsync(sectionIds);
                    var allDepts = await _repo.GetDepartmentsBySectionIdsAsync(sectionIds);

                    foreach (var section in result.Sections)
                    {
                        // Each section gets only the rows whose SectionId matches its own Id. A
                        // section with no links gets an empty list, not null.
                        section.Sites = allSites.Where(s => s.SectionId == section.Id).ToList();
                        section.Departments = allDepts.Where(d => d.SectionId == section.Id).ToList();
                    }
                }

                // Success is returned even when the repository result is null or has no sections;
                // in that case no link queries are made.
                response.Data = result;
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetAllSectionsAsync");
            }
            return response;
        }

        /// <summary>
        /// Soft-deletes the section first and then its site and department links, all in one
        /// transaction.
        /// </summary>
        public async Task<BaseResponse> DeleteSectionByIdAsync(int orgId, int sectionId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                _conn.Open();
                var transaction = _conn.BeginTransaction();
                var orgRepo = new OrganisationRepo(_conn);
                var orgExists = await orgRepo.GetOrgById(orgId);
                if (orgExists == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                var existing = await _repo.GetSectionDetailsByIdAsync(sectionId);
                if (existing == null || existing.OrganisationId != orgId)
                {
                    response.Message = "Section not found.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                // If the section row is not marked deleted, the transaction is rolled back before
                // any link is changed.
                bool isDeleted = await _repo.SoftDeleteSectionByIdAsync(sectionId, _currentUserDetails.CurentUserId, transaction);
                if (!isDeleted)
                {
                    transaction.Rollback();
                    response.Message = "Section deletion failed.";
                    return response;
                }
                // The results of these two calls are not checked, so a section with no site or
                // department links still goes on to commit.
                await _repo.SoftDeleteSectionSiteMappingsAsync(sectionId, _currentUserDetails.CurentUserId, transaction);
                await _repo.SoftDeleteSectionDepartmentMappingsAsync(sectionId, _currentUserDetails.CurentUserId, transaction);

                // The section and its links become deleted together only at this commit.
                transaction.Commit();
                response.Message = "Section deleted successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "DeleteSectionByIdAsync");
            }
            finally
            {
                // Closes the connection on every path, including the not-found returns that occur
                // after it was opened.
                _conn.Close();
            }
            return response;
		}
		#endregion

    }
}
