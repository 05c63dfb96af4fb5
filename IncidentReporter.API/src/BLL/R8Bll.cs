/*
 * Exposes R8 records through the shared numbered-record workflow in NumberedRecordBll, adding only
 * the R8-specific steps. The public methods are thin forwards to the base's create, update,
 * details, list and delete operations. During those operations the base calls the protected
 * overrides, and each override is a single R8Repo call. The write hooks pass the base's
 * IDbTransaction through untouched, so the R8 row and its checks row commit or fail together.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.R8;
using IncidentReporter.DAL.Repositories;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// The R8 module's business layer: the numbered record logic (NumberedRecordBll) over R8Repo.
    /// </summary>
    public class R8Bll : NumberedRecordBll<R8Dbo, R8ChecksDbo, R8FilterParamDto>
    {
        /// <summary>
        /// Set once in the constructor and read by every override, so all R8 queries share one
        /// repository and connection.
        /// </summary>
        private readonly R8Repo _repo;

        /// <summary>
        /// The base constructor runs before this body, so _conn is already available to R8Repo;
        /// "R8" is the module code handed to the base.
        /// </summary>
        public R8Bll(string connectionString, RequestParams currentUserDetails)
            : base(connectionString, currentUserDetails, "R8")
        {
            _repo = new R8Repo(_conn);
        }

        /// <summary>
        /// The wrappers only rename r8Id to the base's record id and pass the DTOs on unchanged.
        /// </summary>
        public Task<BaseResponse> CreateR8Async(int orgId, CreateR8RequestDto request) => CreateAsync(orgId, request);
        public Task<BaseResponse> UpdateR8Async(int orgId, int r8Id, UpdateR8RequestDto request) => UpdateAsync(orgId, r8Id, request);
        public Task<BaseResponse> GetR8DetailsByIdAsync(int orgId, int r8Id) => GetDetailsByIdAsync(orgId, r8Id);
        public Task<BaseResponse> GetAllR8(int orgId, R8FilterParamDto filter) => GetAllAsync(orgId, filter);
        public Task<BaseResponse> DeleteR8Async(int orgId, int r8Id) => DeleteAsync(orgId, r8Id);

        protected override Task<bool> IsValidCategoryIdAsync(int orgId, int categoryId, int moduleId) => _repo.IsValidR8CategoryIdAsync(orgId, categoryId, moduleId);
        protected override Task<string> GetCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId) => _repo.GetR8CategoryShortCodeByIdAsync(orgId, categoryId, moduleId);
        /// <summary>
        /// Returns all existing R8 uids for the organisation as one list.
        /// </summary>
        protected override Task<List<string>> GetExistingUidsAsync(int orgId) => _repo.GetExistingR8UidsAsync(orgId);
        /// <summary>
        /// The write hooks return the repository's int result and never commit or roll back; the
        /// base owns tx.
        /// </summary>
        protected override Task<int> InsertRecordAsync(R8Dbo row, IDbTransaction tx) => _repo.InsertR8Async(row, tx);
        protected override Task<int> UpdateRecordAsync(R8Dbo row, IDbTransaction tx) => _repo.UpdateR8Async(row, tx);
        protected override Task<int> InsertChecksAsync(R8ChecksDbo row, IDbTransaction tx) => _repo.InsertR8ChecksAsync(row, tx);
        protected override Task<int> UpdateChecksAsync(R8ChecksDbo row, IDbTransaction tx) => _repo.UpdateR8ChecksAsync(row, tx);
        /// <summary>
        /// Record lookup is keyed by orgId and record id, while the checks lookup takes only the
        /// record id.
        /// </summary>
        protected override Task<R8Dbo> GetRecordAsync(int orgId, int recordId) => _repo.GetR8ByIdRecordAsync(orgId, recordId);
        protected override Task<R8ChecksDbo> GetChecksAsync(int recordId) => _repo.GetR8ChecksAsync(recordId);
        /// <summary>
        /// Awaiting is what converts the typed repository result into Task&lt;object&gt;, since
        /// Task&lt;T&gt; does not convert directly; ConfigureAwait(false) skips the captured
        /// context.
        /// </summary>
        protected override async Task<object> GetDetailsAsync(int orgId, int recordId) => await _repo.GetR8DetailsByIdAsync(orgId, recordId).ConfigureAwait(false);
        protected override async Task<object> QueryAllAsync(int orgId, R8FilterParamDto filter) => await _repo.GetAllR8Async(orgId, filter).ConfigureAwait(false);
        protected override Task<bool> SoftDeleteAsync(int orgId, int recordId, int currentUserId, IDbTransaction tx) => _repo.SoftDeleteR8Async(orgId, recordId, currentUserId, tx);
        protected override Task<int> SoftDeleteChecksAsync(int recordId, int currentUserId, IDbTransaction tx) => _repo.SoftDeleteR8ChecksByR8IdAsync(recordId, currentUserId, tx);
        /// <summary>
        /// Synchronous: it blocks until the repository returns the R8 ids for this org, module and
        /// user.
        /// </summary>
        protected override List<int> GetPendingWithMeIds(int orgId, int moduleId, int currentUserId) => _repo.GetPendingWithMeR8Ids(orgId, moduleId, currentUserId);
    }
}
