/*
 * Connects the R9 module to the shared numbered-record workflow in NumberedRecordBll. The public
 * R9 methods pass their arguments unchanged to the base class's create, update, details, list and
 * delete flows. The protected overrides send each storage step those flows need to the matching
 * R9Repo call. Overrides that receive an IDbTransaction hand it through untouched, so the
 * repository writes run inside whatever transaction the base flow opened.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.R9;
using IncidentReporter.DAL.Repositories;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// The R9 module's business layer: the numbered record logic (NumberedRecordBll) over R9Repo.
    /// </summary>
    public class R9Bll : NumberedRecordBll<R9Dbo, R9ChecksDbo, R9FilterParamDto>
    {
        private readonly R9Repo _repo;

        /// <summary>
        /// The base constructor runs first and sets _conn, so the repository built here shares the
        /// base class's connection.
        /// </summary>
        public R9Bll(string connectionString, RequestParams currentUserDetails)
            : base(connectionString, currentUserDetails, "R9")
        {
            _repo = new R9Repo(_conn);
        }

        /// <summary>
        /// Each public method only renames a base flow, so R9 behaviour is changed in
        /// NumberedRecordBll or in the overrides below, not here.
        /// </summary>
        public Task<BaseResponse> CreateR9Async(int orgId, CreateR9RequestDto request) => CreateAsync(orgId, request);
        public Task<BaseResponse> UpdateR9Async(int orgId, int r9Id, UpdateR9RequestDto request) => UpdateAsync(orgId, r9Id, request);
        public Task<BaseResponse> GetR9DetailsByIdAsync(int orgId, int r9Id) => GetDetailsByIdAsync(orgId, r9Id);
        public Task<BaseResponse> GetAllR9(int orgId, R9FilterParamDto filter) => GetAllAsync(orgId, filter);
        public Task<BaseResponse> DeleteR9Async(int orgId, int r9Id) => DeleteAsync(orgId, r9Id);

        protected override Task<bool> IsValidCategoryIdAsync(int orgId, int categoryId, int moduleId) => _repo.IsValidR9CategoryIdAsync(orgId, categoryId, moduleId);
        protected override Task<string> GetCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId) => _repo.GetR9CategoryShortCodeByIdAsync(orgId, categoryId, moduleId);
        protected override Task<List<string>> GetExistingUidsAsync(int orgId) => _repo.GetExistingR9UidsAsync(orgId);
        protected override Task<int> InsertRecordAsync(R9Dbo row, IDbTransaction tx) => _repo.InsertR9Async(row, tx);
        protected override Task<int> UpdateRecordAsync(R9Dbo row, IDbTransaction tx) => _repo.UpdateR9Async(row, tx);
        protected override Task<int> InsertChecksAsync(R9ChecksDbo row, IDbTransaction tx) => _repo.InsertR9ChecksAsync(row, tx);
        protected override Task<int> UpdateChecksAsync(R9ChecksDbo row, IDbTransaction tx) => _repo.UpdateR9ChecksAsync(row, tx);
        protected override Task<R9Dbo> GetRecordAsync(int orgId, int recordId) => _repo.GetR9ByIdRecordAsync(orgId, recordId);
        protected override Task<R9ChecksDbo> GetChecksAsync(int recordId) => _repo.GetR9ChecksAsync(recordId);
        /// <summary>
        /// These two overrides await the repository call because a Task of a concrete type cannot
        /// be returned where a Task&lt;object&gt; is expected; awaiting lets the typed result be
        /// returned as object.
        /// </summary>
        protected override async Task<object> GetDetailsAsync(int orgId, int recordId) => await _repo.GetR9DetailsByIdAsync(orgId, recordId).ConfigureAwait(false);
        protected override async Task<object> QueryAllAsync(int orgId, R9FilterParamDto filter) => await _repo.GetAllR9Async(orgId, filter).ConfigureAwait(false);
        protected override Task<bool> SoftDeleteAsync(int orgId, int recordId, int currentUserId, IDbTransaction tx) => _repo.SoftDeleteR9Async(orgId, recordId, currentUserId, tx);
        protected override Task<int> SoftDeleteChecksAsync(int recordId, int currentUserId, IDbTransaction tx) => _repo.SoftDeleteR9ChecksByR9IdAsync(recordId, currentUserId, tx);
        protected override List<int> GetPendingWithMeIds(int orgId, int moduleId, int currentUserId) => _repo.GetPendingWithMeR9Ids(orgId, moduleId, currentUserId);
    }
}
