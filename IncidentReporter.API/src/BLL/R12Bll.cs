/*
 * Exposes R12 records through the shared numbered-record workflow in NumberedRecordBll, filling in
 * only the R12-specific steps. The public methods are thin forwards to the base's create, update,
 * details, list and delete logic. The base calls the protected overrides during those operations,
 * and each override maps onto one R12Repo method. Writes take the IDbTransaction the base passes
 * in and hand it on untouched, so the record row and its checks row share one transaction.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.R12;
using IncidentReporter.DAL.Repositories;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// The R12 module's business layer: the numbered record logic (NumberedRecordBll) over R12Repo.
    /// </summary>
    public class R12Bll : NumberedRecordBll<R12Dbo, R12ChecksDbo, R12FilterParamDto>
    {
        /// <summary>
        /// Set once in the constructor; every override below reads it, so R12 queries all go
        /// through one repository and connection.
        /// </summary>
        private readonly R12Repo _repo;

        /// <summary>
        /// The base constructor has already run when this body executes, so _conn is available for
        /// R12Repo; "R12" is the module code given to the base.
        /// </summary>
        public R12Bll(string connectionString, RequestParams currentUserDetails)
            : base(connectionString, currentUserDetails, "R12")
        {
            _repo = new R12Repo(_conn);
        }

        /// <summary>
        /// Pure forwards: r12Id becomes the base's record id and the request DTOs are passed
        /// through as they are.
        /// </summary>
        public Task<BaseResponse> CreateR12Async(int orgId, CreateR12RequestDto request) => CreateAsync(orgId, request);
        public Task<BaseResponse> UpdateR12Async(int orgId, int r12Id, UpdateR12RequestDto request) => UpdateAsync(orgId, r12Id, request);
        public Task<BaseResponse> GetR12DetailsByIdAsync(int orgId, int r12Id) => GetDetailsByIdAsync(orgId, r12Id);
        public Task<BaseResponse> GetAllR12(int orgId, R12FilterParamDto filter) => GetAllAsync(orgId, filter);
        public Task<BaseResponse> DeleteR12Async(int orgId, int r12Id) => DeleteAsync(orgId, r12Id);

        protected override Task<bool> IsValidCategoryIdAsync(int orgId, int categoryId, int moduleId) => _repo.IsValidR12CategoryIdAsync(orgId, categoryId, moduleId);
        protected override Task<string> GetCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId) => _repo.GetR12CategoryShortCodeByIdAsync(orgId, categoryId, moduleId);
        /// <summary>
        /// Supplies the base with all existing R12 uids for the organisation in one list.
        /// </summary>
        protected override Task<List<string>> GetExistingUidsAsync(int orgId) => _repo.GetExistingR12UidsAsync(orgId);
        /// <summary>
        /// None of these hooks commits or rolls back; they rely on the base to own the transaction
        /// passed in tx.
        /// </summary>
        protected override Task<int> InsertRecordAsync(R12Dbo row, IDbTransaction tx) => _repo.InsertR12Async(row, tx);
        protected override Task<int> UpdateRecordAsync(R12Dbo row, IDbTransaction tx) => _repo.UpdateR12Async(row, tx);
        protected override Task<int> InsertChecksAsync(R12ChecksDbo row, IDbTransaction tx) => _repo.InsertR12ChecksAsync(row, tx);
        protected override Task<int> UpdateChecksAsync(R12ChecksDbo row, IDbTransaction tx) => _repo.UpdateR12ChecksAsync(row, tx);
        /// <summary>
        /// Record lookup is keyed by orgId and record id, while the checks lookup uses the record
        /// id alone.
        /// </summary>
        protected override Task<R12Dbo> GetRecordAsync(int orgId, int recordId) => _repo.GetR12ByIdRecordAsync(orgId, recordId);
        protected override Task<R12ChecksDbo> GetChecksAsync(int recordId) => _repo.GetR12ChecksAsync(recordId);
        /// <summary>
        /// The await turns the repository's typed result into Task&lt;object&gt;, which a plain
        /// return could not do because Task&lt;T&gt; is not covariant; ConfigureAwait(false) skips
        /// resuming on the captured context.
        /// </summary>
        protected override async Task<object> GetDetailsAsync(int orgId, int recordId) => await _repo.GetR12DetailsByIdAsync(orgId, recordId).ConfigureAwait(false);
        protected override async Task<object> QueryAllAsync(int orgId, R12FilterParamDto filter) => await _repo.GetAllR12Async(orgId, filter).ConfigureAwait(false);
        protected override Task<bool> SoftDeleteAsync(int orgId, int recordId, int currentUserId, IDbTransaction tx) => _repo.SoftDeleteR12Async(orgId, recordId, currentUserId, tx);
        protected override Task<int> SoftDeleteChecksAsync(int recordId, int currentUserId, IDbTransaction tx) => _repo.SoftDeleteR12ChecksByR12IdAsync(recordId, currentUserId, tx);
        /// <summary>
        /// Synchronous: it blocks until the repository returns the R12 ids for this org, module and
        /// user.
        /// </summary>
        protected override List<int> GetPendingWithMeIds(int orgId, int moduleId, int currentUserId) => _repo.GetPendingWithMeR12Ids(orgId, moduleId, currentUserId);
    }
}
