/*
 * Exposes R6 records through the shared numbered-record workflow in NumberedRecordBll, adding only
 * the R6-specific steps. The public methods forward to the base's generic create, update, details,
 * list and delete operations. The base invokes the protected overrides as it runs, and each
 * override is one R6Repo call. Every write hook passes the base's IDbTransaction through
 * unchanged, so R6 rows and their checks rows are saved under a single transaction the base
 * manages.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.R6;
using IncidentReporter.DAL.Repositories;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// The R6 module's business layer: the numbered record logic (NumberedRecordBll) over R6Repo.
    /// </summary>
    public class R6Bll : NumberedRecordBll<R6Dbo, R6ChecksDbo, R6FilterParamDto>
    {
        /// <summary>
        /// Assigned once in the constructor and shared by all overrides, so every R6 query uses the
        /// same connection.
        /// </summary>
        private readonly R6Repo _repo;

        /// <summary>
        /// The base constructor runs first, so _conn is already set when R6Repo is built; "R6" is
        /// the module code passed to the base.
        /// </summary>
        public R6Bll(string connectionString, RequestParams currentUserDetails)
            : base(connectionString, currentUserDetails, "R6")
        {
            _repo = new R6Repo(_conn);
        }

        /// <summary>
        /// These wrappers add nothing beyond renaming r6Id to the base's record id.
        /// </summary>
        public Task<BaseResponse> CreateR6Async(int orgId, CreateR6RequestDto request) => CreateAsync(orgId, request);
        public Task<BaseResponse> UpdateR6Async(int orgId, int r6Id, UpdateR6RequestDto request) => UpdateAsync(orgId, r6Id, request);
        public Task<BaseResponse> GetR6DetailsByIdAsync(int orgId, int r6Id) => GetDetailsByIdAsync(orgId, r6Id);
        public Task<BaseResponse> GetAllR6(int orgId, R6FilterParamDto filter) => GetAllAsync(orgId, filter);
        public Task<BaseResponse> DeleteR6Async(int orgId, int r6Id) => DeleteAsync(orgId, r6Id);

        protected override Task<bool> IsValidCategoryIdAsync(int orgId, int categoryId, int moduleId) => _repo.IsValidR6CategoryIdAsync(orgId, categoryId, moduleId);
        protected override Task<string> GetCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId) => _repo.GetR6CategoryShortCodeByIdAsync(orgId, categoryId, moduleId);
        /// <summary>
        /// Returns all existing R6 uids for the organisation as a single list.
        /// </summary>
        protected override Task<List<string>> GetExistingUidsAsync(int orgId) => _repo.GetExistingR6UidsAsync(orgId);
        /// <summary>
        /// The write hooks return the repository's int result and never commit or roll back; tx
        /// must come from the base.
        /// </summary>
        protected override Task<int> InsertRecordAsync(R6Dbo row, IDbTransaction tx) => _repo.InsertR6Async(row, tx);
        protected override Task<int> UpdateRecordAsync(R6Dbo row, IDbTransaction tx) => _repo.UpdateR6Async(row, tx);
        protected override Task<int> InsertChecksAsync(R6ChecksDbo row, IDbTransaction tx) => _repo.InsertR6ChecksAsync(row, tx);
        protected override Task<int> UpdateChecksAsync(R6ChecksDbo row, IDbTransaction tx) => _repo.UpdateR6ChecksAsync(row, tx);
        /// <summary>
        /// Record lookup is keyed by orgId and record id, while the checks lookup takes only the
        /// record id.
        /// </summary>
        protected override Task<R6Dbo> GetRecordAsync(int orgId, int recordId) => _repo.GetR6ByIdRecordAsync(orgId, recordId);
        protected override Task<R6ChecksDbo> GetChecksAsync(int recordId) => _repo.GetR6ChecksAsync(recordId);
        /// <summary>
        /// Awaiting converts the typed repository result to Task&lt;object&gt;, since Task&lt;T&gt;
        /// does not convert implicitly; ConfigureAwait(false) avoids resuming on the captured
        /// context.
        /// </summary>
        protected override async Task<object> GetDetailsAsync(int orgId, int recordId) => await _repo.GetR6DetailsByIdAsync(orgId, recordId).ConfigureAwait(false);
        protected override async Task<object> QueryAllAsync(int orgId, R6FilterParamDto filter) => await _repo.GetAllR6Async(orgId, filter).ConfigureAwait(false);
        protected override Task<bool> SoftDeleteAsync(int orgId, int recordId, int currentUserId, IDbTransaction tx) => _repo.SoftDeleteR6Async(orgId, recordId, currentUserId, tx);
        protected override Task<int> SoftDeleteChecksAsync(int recordId, int currentUserId, IDbTransaction tx) => _repo.SoftDeleteR6ChecksByR6IdAsync(recordId, currentUserId, tx);
        /// <summary>
        /// Synchronous, unlike the other hooks, so the call blocks until the repository returns the
        /// R6 ids for this org, module and user.
        /// </summary>
        protected override List<int> GetPendingWithMeIds(int orgId, int moduleId, int currentUserId) => _repo.GetPendingWithMeR6Ids(orgId, moduleId, currentUserId);
    }
}
