/*
 * Exposes R11 records through the shared numbered-record workflow in NumberedRecordBll, adding
 * only what is specific to R11. The public methods pass straight through to the base's generic
 * create, update, details, list and delete operations. The base drives each operation and calls
 * the protected overrides, and each override is a single R11Repo call. Transactional hooks hand
 * the base's IDbTransaction to the repository unchanged, so record and checks writes commit or
 * fail together under the base's control.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.R11;
using IncidentReporter.DAL.Repositories;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// The R11 module's business layer: the numbered record logic (NumberedRecordBll) over R11Repo.
    /// </summary>
    public class R11Bll : NumberedRecordBll<R11Dbo, R11ChecksDbo, R11FilterParamDto>
    {
        /// <summary>
        /// Created once per instance and used by every override, so all R11 access shares the
        /// base's connection.
        /// </summary>
        private readonly R11Repo _repo;

        /// <summary>
        /// Base construction completes first, which is why _conn can be passed to R11Repo here;
        /// "R11" is the module code the base receives.
        /// </summary>
        public R11Bll(string connectionString, RequestParams currentUserDetails)
            : base(connectionString, currentUserDetails, "R11")
        {
            _repo = new R11Repo(_conn);
        }

        /// <summary>
        /// The wrappers add no logic; r11Id arrives at the base as the record id.
        /// </summary>
        public Task<BaseResponse> CreateR11Async(int orgId, CreateR11RequestDto request) => CreateAsync(orgId, request);
        public Task<BaseResponse> UpdateR11Async(int orgId, int r11Id, UpdateR11RequestDto request) => UpdateAsync(orgId, r11Id, request);
        public Task<BaseResponse> GetR11DetailsByIdAsync(int orgId, int r11Id) => GetDetailsByIdAsync(orgId, r11Id);
        public Task<BaseResponse> GetAllR11(int orgId, R11FilterParamDto filter) => GetAllAsync(orgId, filter);
        public Task<BaseResponse> DeleteR11Async(int orgId, int r11Id) => DeleteAsync(orgId, r11Id);

        protected override Task<bool> IsValidCategoryIdAsync(int orgId, int categoryId, int moduleId) => _repo.IsValidR11CategoryIdAsync(orgId, categoryId, moduleId);
        protected override Task<string> GetCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId) => _repo.GetR11CategoryShortCodeByIdAsync(orgId, categoryId, moduleId);
        /// <summary>
        /// Returns every existing R11 uid for the organisation as a list of strings.
        /// </summary>
        protected override Task<List<string>> GetExistingUidsAsync(int orgId) => _repo.GetExistingR11UidsAsync(orgId);
        /// <summary>
        /// The write hooks return the repository's int result and leave transaction commit and
        /// rollback entirely to the base.
        /// </summary>
        protected override Task<int> InsertRecordAsync(R11Dbo row, IDbTransaction tx) => _repo.InsertR11Async(row, tx);
        protected override Task<int> UpdateRecordAsync(R11Dbo row, IDbTransaction tx) => _repo.UpdateR11Async(row, tx);
        protected override Task<int> InsertChecksAsync(R11ChecksDbo row, IDbTransaction tx) => _repo.InsertR11ChecksAsync(row, tx);
        protected override Task<int> UpdateChecksAsync(R11ChecksDbo row, IDbTransaction tx) => _repo.UpdateR11ChecksAsync(row, tx);
        /// <summary>
        /// Record lookup is keyed by orgId and record id, while checks lookup and checks
        /// soft-delete receive only the record id.
        /// </summary>
        protected override Task<R11Dbo> GetRecordAsync(int orgId, int recordId) => _repo.GetR11ByIdRecordAsync(orgId, recordId);
        protected override Task<R11ChecksDbo> GetChecksAsync(int recordId) => _repo.GetR11ChecksAsync(recordId);
        /// <summary>
        /// Awaiting converts the repository's typed result to Task&lt;object&gt;, since
        /// Task&lt;T&gt; is not covariant; ConfigureAwait(false) continues without the captured
        /// context.
        /// </summary>
        protected override async Task<object> GetDetailsAsync(int orgId, int recordId) => await _repo.GetR11DetailsByIdAsync(orgId, recordId).ConfigureAwait(false);
        protected override async Task<object> QueryAllAsync(int orgId, R11FilterParamDto filter) => await _repo.GetAllR11Async(orgId, filter).ConfigureAwait(false);
        protected override Task<bool> SoftDeleteAsync(int orgId, int recordId, int currentUserId, IDbTransaction tx) => _repo.SoftDeleteR11Async(orgId, recordId, currentUserId, tx);
        protected override Task<int> SoftDeleteChecksAsync(int recordId, int currentUserId, IDbTransaction tx) => _repo.SoftDeleteR11ChecksByR11IdAsync(recordId, currentUserId, tx);
        /// <summary>
        /// The only synchronous hook: the call blocks until the repository returns the R11 id list
        /// for this org, module and user.
        /// </summary>
        protected override List<int> GetPendingWithMeIds(int orgId, int moduleId, int currentUserId) => _repo.GetPendingWithMeR11Ids(orgId, moduleId, currentUserId);
    }
}
