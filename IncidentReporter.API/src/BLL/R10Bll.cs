/*
 * Exposes R10 records through the shared numbered-record workflow in NumberedRecordBll, supplying
 * only the R10-specific pieces. The public entry points forward straight to the base's create,
 * update, read, list and delete methods. The base then calls back into the protected overrides
 * below, each of which maps one step onto a single R10Repo call. Every write hook passes the
 * caller's transaction through unchanged, so R10 rows and their checks rows are written inside
 * whatever transaction the base opened.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.R10;
using IncidentReporter.DAL.Repositories;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// The R10 module's business layer: the numbered record logic (NumberedRecordBll) over R10Repo.
    /// </summary>
    public class R10Bll : NumberedRecordBll<R10Dbo, R10ChecksDbo, R10FilterParamDto>
    {
        /// <summary>
        /// Built once in the constructor and shared by every override, so all R10 queries run over
        /// the same connection.
        /// </summary>
        private readonly R10Repo _repo;

        /// <summary>
        /// The base constructor runs before this body, so _conn already holds the base's value when
        /// the repository is created; "R10" is the module code handed to the base.
        /// </summary>
        public R10Bll(string connectionString, RequestParams currentUserDetails)
            : base(connectionString, currentUserDetails, "R10")
        {
            _repo = new R10Repo(_conn);
        }

        /// <summary>
        /// Each entry point only renames its id argument, so r10Id reaches the base as the record
        /// id.
        /// </summary>
        public Task<BaseResponse> CreateR10Async(int orgId, CreateR10RequestDto request) => CreateAsync(orgId, request);
        public Task<BaseResponse> UpdateR10Async(int orgId, int r10Id, UpdateR10RequestDto request) => UpdateAsync(orgId, r10Id, request);
        public Task<BaseResponse> GetR10DetailsByIdAsync(int orgId, int r10Id) => GetDetailsByIdAsync(orgId, r10Id);
        public Task<BaseResponse> GetAllR10(int orgId, R10FilterParamDto filter) => GetAllAsync(orgId, filter);
        public Task<BaseResponse> DeleteR10Async(int orgId, int r10Id) => DeleteAsync(orgId, r10Id);

        protected override Task<bool> IsValidCategoryIdAsync(int orgId, int categoryId, int moduleId) => _repo.IsValidR10CategoryIdAsync(orgId, categoryId, moduleId);
        protected override Task<string> GetCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId) => _repo.GetR10CategoryShortCodeByIdAsync(orgId, categoryId, moduleId);
        /// <summary>
        /// Returns all existing R10 uids for the organisation as one list.
        /// </summary>
        protected override Task<List<string>> GetExistingUidsAsync(int orgId) => _repo.GetExistingR10UidsAsync(orgId);
        /// <summary>
        /// These write hooks never open, commit or roll back a transaction themselves; tx must be
        /// the one the base supplies.
        /// </summary>
        protected override Task<int> InsertRecordAsync(R10Dbo row, IDbTransaction tx) => _repo.InsertR10Async(row, tx);
        protected override Task<int> UpdateRecordAsync(R10Dbo row, IDbTransaction tx) => _repo.UpdateR10Async(row, tx);
        protected override Task<int> InsertChecksAsync(R10ChecksDbo row, IDbTransaction tx) => _repo.InsertR10ChecksAsync(row, tx);
        protected override Task<int> UpdateChecksAsync(R10ChecksDbo row, IDbTransaction tx) => _repo.UpdateR10ChecksAsync(row, tx);
        /// <summary>
        /// Record lookup is keyed by orgId and record id, while the checks lookup takes the record
        /// id alone.
        /// </summary>
        protected override Task<R10Dbo> GetRecordAsync(int orgId, int recordId) => _repo.GetR10ByIdRecordAsync(orgId, recordId);
        protected override Task<R10ChecksDbo> GetChecksAsync(int recordId) => _repo.GetR10ChecksAsync(recordId);
        /// <summary>
        /// The await is what turns the repository's typed result into Task&lt;object&gt;, since
        /// Task&lt;T&gt; does not convert to Task&lt;object&gt; directly; ConfigureAwait(false)
        /// resumes without the captured context.
        /// </summary>
        protected override async Task<object> GetDetailsAsync(int orgId, int recordId) => await _repo.GetR10DetailsByIdAsync(orgId, recordId).ConfigureAwait(false);
        protected override async Task<object> QueryAllAsync(int orgId, R10FilterParamDto filter) => await _repo.GetAllR10Async(orgId, filter).ConfigureAwait(false);
        protected override Task<bool> SoftDeleteAsync(int orgId, int recordId, int currentUserId, IDbTransaction tx) => _repo.SoftDeleteR10Async(orgId, recordId, currentUserId, tx);
        protected override Task<int> SoftDeleteChecksAsync(int recordId, int currentUserId, IDbTransaction tx) => _repo.SoftDeleteR10ChecksByR10IdAsync(recordId, currentUserId, tx);
        /// <summary>
        /// Synchronous, unlike the other hooks: it blocks until the repository returns the R10 ids
        /// for this org, module and user.
        /// </summary>
        protected override List<int> GetPendingWithMeIds(int orgId, int moduleId, int currentUserId) => _repo.GetPendingWithMeR10Ids(orgId, moduleId, currentUserId);
    }
}
