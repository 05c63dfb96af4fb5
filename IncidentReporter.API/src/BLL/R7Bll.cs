/*
 * Exposes R7 records through the shared numbered-record workflow in NumberedRecordBll, supplying
 * only what is specific to R7. The public methods forward directly to the base's create, update,
 * details, list and delete logic. The base calls back into the protected overrides, and each
 * override delegates to exactly one R7Repo method. Write hooks receive the base's IDbTransaction
 * and pass it on, so the record and checks writes stay inside the base's transaction.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.R7;
using IncidentReporter.DAL.Repositories;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// The R7 module's business layer: the numbered record logic (NumberedRecordBll) over R7Repo.
    /// </summary>
    public class R7Bll : NumberedRecordBll<R7Dbo, R7ChecksDbo, R7FilterParamDto>
    {
        /// <summary>
        /// Created once in the constructor and shared by every override, so all R7 access goes over
        /// one connection.
        /// </summary>
        private readonly R7Repo _repo;

        /// <summary>
        /// The base constructor has completed before this body runs, so _conn is ready for R7Repo;
        /// "R7" is the module code the base receives.
        /// </summary>
        public R7Bll(string connectionString, RequestParams currentUserDetails)
            : base(connectionString, currentUserDetails, "R7")
        {
            _repo = new R7Repo(_conn);
        }

        /// <summary>
        /// Straight forwards: r7Id reaches the base as the record id and the DTOs are passed
        /// through unchanged.
        /// </summary>
        public Task<BaseResponse> CreateR7Async(int orgId, CreateR7RequestDto request) => CreateAsync(orgId, request);
        public Task<BaseResponse> UpdateR7Async(int orgId, int r7Id, UpdateR7RequestDto request) => UpdateAsync(orgId, r7Id, request);
        public Task<BaseResponse> GetR7DetailsByIdAsync(int orgId, int r7Id) => GetDetailsByIdAsync(orgId, r7Id);
        public Task<BaseResponse> GetAllR7(int orgId, R7FilterParamDto filter) => GetAllAsync(orgId, filter);
        public Task<BaseResponse> DeleteR7Async(int orgId, int r7Id) => DeleteAsync(orgId, r7Id);

        protected override Task<bool> IsValidCategoryIdAsync(int orgId, int categoryId, int moduleId) => _repo.IsValidR7CategoryIdAsync(orgId, categoryId, moduleId);
        protected override Task<string> GetCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId) => _repo.GetR7CategoryShortCodeByIdAsync(orgId, categoryId, moduleId);
        /// <summary>
        /// Gives the base every existing R7 uid for the organisation in one list.
        /// </summary>
        protected override Task<List<string>> GetExistingUidsAsync(int orgId) => _repo.GetExistingR7UidsAsync(orgId);
        /// <summary>
        /// These hooks leave commit and rollback to the base and only pass tx to the repository.
        /// </summary>
        protected override Task<int> InsertRecordAsync(R7Dbo row, IDbTransaction tx) => _repo.InsertR7Async(row, tx);
        protected override Task<int> UpdateRecordAsync(R7Dbo row, IDbTransaction tx) => _repo.UpdateR7Async(row, tx);
        protected override Task<int> InsertChecksAsync(R7ChecksDbo row, IDbTransaction tx) => _repo.InsertR7ChecksAsync(row, tx);
        protected override Task<int> UpdateChecksAsync(R7ChecksDbo row, IDbTransaction tx) => _repo.UpdateR7ChecksAsync(row, tx);
        /// <summary>
        /// Record lookup is keyed by orgId and record id, while the checks lookup and checks
        /// soft-delete use the record id alone.
        /// </summary>
        protected override Task<R7Dbo> GetRecordAsync(int orgId, int recordId) => _repo.GetR7ByIdRecordAsync(orgId, recordId);
        protected override Task<R7ChecksDbo> GetChecksAsync(int recordId) => _repo.GetR7ChecksAsync(recordId);
        /// <summary>
        /// The await turns the repository's typed result into Task&lt;object&gt;, since
        /// Task&lt;T&gt; is not covariant; ConfigureAwait(false) resumes without the captured
        /// context.
        /// </summary>
        protected override async Task<object> GetDetailsAsync(int orgId, int recordId) => await _repo.GetR7DetailsByIdAsync(orgId, recordId).ConfigureAwait(false);
        protected override async Task<object> QueryAllAsync(int orgId, R7FilterParamDto filter) => await _repo.GetAllR7Async(orgId, filter).ConfigureAwait(false);
        protected override Task<bool> SoftDeleteAsync(int orgId, int recordId, int currentUserId, IDbTransaction tx) => _repo.SoftDeleteR7Async(orgId, recordId, currentUserId, tx);
        protected override Task<int> SoftDeleteChecksAsync(int recordId, int currentUserId, IDbTransaction tx) => _repo.SoftDeleteR7ChecksByR7IdAsync(recordId, currentUserId, tx);
        /// <summary>
        /// The one synchronous hook: it blocks until the repository returns the R7 ids for this
        /// org, module and user.
        /// </summary>
        protected override List<int> GetPendingWithMeIds(int orgId, int moduleId, int currentUserId) => _repo.GetPendingWithMeR7Ids(orgId, moduleId, currentUserId);
    }
}
