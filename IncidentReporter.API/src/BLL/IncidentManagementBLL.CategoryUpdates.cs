/*
 * Rewrites which sites a category applies to, and renames a category, keeping the incident-side
 * and investigation-side copies in step. Both site methods work the same way. Each gets its own
 * connection and transaction from _iRMySqlDBContext and soft-deletes every existing site link for
 * the category in the incident and investigation site-category tables. It then inserts one active
 * row per requested site into each table and commits only when its checked results are true. The
 * rename method updates the incident category first and the investigation category type only if
 * that succeeds, with no transaction joining them. All methods take the acting user from
 * _currentUserDetails.
 */
using AutoMapper;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class IncidentManagementBLL : BaseBLL
    {
        /// <summary>
        /// Replaces the category's site links in both the incident and investigation site-category
        /// tables, using a fresh connection and transaction. The response carries only Success and
        /// StatusCode. Exceptions become a BadRequest response rather than being thrown.
        /// </summary>
        public async Task<BaseResponse> UpdateIncidentManagementCategory(UpdateIncidentManagementCategoryRequest updateCategoryRequest, int orgId)
        {
            BaseResponse updateCategoryResponse = new BaseResponse();

            #region Transaction statement
            using (MySqlConnection conn = _iRMySqlDBContext.GetDatabaseConnection())
            {
                // BeginTransaction needs an open connection, so the connection is opened here
                // unless the context already returned it open.
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                using (MySqlTransaction transaction = conn.BeginTransaction())
                {
                    try
                    {
                        // Soft-deletes every row for this CategoryId, whatever its site or current
                        // status. It sets Status to Deleted and stamps the current user and a UTC
                        // time in the yyyy-MM-dd HH:mm:ss form that MySQL accepts as a DATETIME
                        // literal. The rows are kept, so the new active rows below sit beside the
                        // deleted ones.
                        bool success = await _dapperUpdate.DeleteRecords<IncidentSiteCategoryDBO>("SET Status = " + (int)RecordStatus.Deleted + " , ModifiedBy = " + _currentUserDetails.CurentUserId + ", ModifiedOn ='" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "'", " WHERE CategoryId in (" + updateCategoryRequest.CategoryId + ")", conn, transaction);

                        // The query is deferred: one active row per entry in Sites is built only
                        // when the insert enumerates it. Duplicate site ids give duplicate rows,
                        // and an empty Sites leaves the category with no active links.
                        var siteCategories = from siteId in updateCategoryRequest.Sites
                                             select new IncidentSiteCategoryDBO()
                                             {
                                                 CategoryId = updateCategoryRequest.CategoryId,
                                                 SiteId = siteId,
                                                 CreatedBy = _currentUserDetails.CurentUserId,
                                                 CreatedOn = DateTime.UtcNow,
                                                 Status = (int)RecordStatus.Active
                                             };

                        // Kept in its own variable because success is reused for the next delete;
                        // it is combined with the second insert result below.
                        bool sitecatinsert = await this._dapperInsert.InsertMultipleWithTransaction<IncidentSiteCategoryDBO>(siteCategories);

                        success = await _dapperUpdate.DeleteRecords<InvestigationSiteCategoryDBO>("SET Status = " + (int)RecordStatus.Deleted + " , ModifiedBy = " + _currentUserDetails.CurentUserId + ", ModifiedOn ='" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "'", " WHERE CategoryId in (" + updateCategoryRequest.CategoryId + ")", conn, transaction);

                        var siteIncCategories = from siteId in updateCategoryRequest.Sites
                                                select new InvestigationSiteCategoryDBO()
                                                {
                                                    CategoryId = updateCategoryRequest.CategoryId,
                                                    SiteId = siteId,
                                                    CreatedBy = _currentUserDetails.CurentUserId,
                                                    CreatedOn = DateTime.UtcNow,
                                                    Status = (int)RecordStatus.Active
                                                };
                        // The outcome is the AND of the two insert results; the two delete results
                        // are overwritten before this point and do not decide it. Example: first
                        // insert true and second false gives false, a BadRequest response and a
                        // rollback.
                        success = await this._dapperInsert.InsertMultipleWithTransaction<InvestigationSiteCategoryDBO>(siteIncCategories) && sitecatinsert;
                        if(success == true)
                        {
                         updateCategoryResponse.Success = true;
                        updateCategoryResponse.StatusCode =  System.Net.HttpStatusCode.OK;
                        }else{
                         updateCategoryResponse.Success = false;
                        updateCategoryResponse.StatusCode =  System.Net.HttpStatusCode.BadRequest;
                        }

               
                        // Commit and rollback follow the same flag as the response, so an OK
                        // response always means Commit was reached.
                        if (success == true)
                            transaction.Commit();
                        else
                            transaction.Rollback();
                    }
                    catch (Exception ex)
                    {
                        // Any exception lands here, including one from Commit. The response
                        // becomes BadRequest, the error is logged and the transaction is rolled
                        // back.
                        updateCategoryResponse.Success = false;
                        updateCategoryResponse.StatusCode =  System.Net.HttpStatusCode.BadRequest;
                        _logger.Error(ex, "Something went wrong when updating incident category.");
                        transaction.Rollback();
                    }
                }
            }
            #endregion
            return updateCategoryResponse;
        }

        /// <summary>
        /// Runs the same delete-then-insert steps as UpdateIncidentManagementCategory for both
        /// site-category tables. Here, though, the outcome is the result of the last insert alone,
        /// because each assignment to success replaces the one before it.
        /// </summary>
        public async Task<BaseResponse> UpdateCategorySites(UpdateIncidentManagementCategorySitesRequest updateCategorySitesRequest, int orgId)
        {
            var updateCategorySitesResponse = new BaseResponse();
            #region Transaction statement
            using (MySqlConnection conn = _iRMySqlDBContext.GetDatabaseConnection())
            {
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                using (MySqlTransaction transaction = conn.BeginTransaction())
                {
                    try
                    {
                        bool success = await _dapperUpdate.DeleteRecords<IncidentSiteCategoryDBO>("SET Status = " + (int)RecordStatus.Deleted + " , ModifiedBy = " + _currentUserDetails.CurentUserId + ", ModifiedOn ='" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "'", " WHERE CategoryId in (" + updateCategorySitesRequest.CategoryId + ")", conn, transaction);

                        var sitecategories = from siteId in updateCategorySitesRequest.Sites
                                             select new IncidentSiteCategoryDBO()
                                             {
                                                 CategoryId = updateCategorySitesRequest.CategoryId,
                                                 SiteId = siteId,
                                                 CreatedBy = _currentUserDetails.CurentUserId,
                                                 CreatedOn = DateTime.UtcNow,
                                                 Status = (int)RecordStatus.Active
                                             };
                        // The delete result from the line above is replaced here by this insert
                        // result.
                        success = await this._dapperInsert.InsertMultipleWithTransaction<IncidentSiteCategoryDBO>(sitecategories);

                        success = await _dapperUpdate.DeleteRecords<InvestigationSiteCategoryDBO>("SET Status = " + (int)RecordStatus.Deleted + " , ModifiedBy = " + _currentUserDetails.CurentUserId + ", ModifiedOn ='" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "'", " WHERE CategoryId in (" + updateCategorySitesRequest.CategoryId + ")", conn, transaction);

                        var investigationCategory = from siteId in updateCategorySitesRequest.Sites
                                                    select new InvestigationSiteCategoryDBO()
                                                    {
                                                        CategoryId = updateCategorySitesRequest.CategoryId,
                                                        SiteId = siteId,
                                                        CreatedBy = _currentUserDetails.CurentUserId,
                                                        CreatedOn = DateTime.UtcNow,
                                                        Status = (int)RecordStatus.Active
                                                    };
                        success = await this._dapperInsert.InsertMultipleWithTransaction<InvestigationSiteCategoryDBO>(investigationCategory);
                       
                        if(success == true)
                        {
                         updateCategorySitesResponse.Success = true;
                        updateCategorySitesResponse.StatusCode =  System.Net.HttpStatusCode.OK;
                        }else{
                         updateCategorySitesResponse.Success = false;
                        updateCategorySitesResponse.StatusCode =  System.Net.HttpStatusCode.BadRequest;
                        }
               
                        if (success == true)
                            transaction.Commit();
                        else
                            transaction.Rollback();
                    }
                    catch (Exception ex)
                    {
                        updateCategorySitesResponse.Success = false;
                        updateCategorySitesResponse.StatusCode =  System.Net.HttpStatusCode.BadRequest;
                        _logger.Error(ex, "Something went wrong when updating incident category.");
                        transaction.Rollback();
                    }
                }
            }
            #endregion
            return updateCategorySitesResponse;
        }

        /// <summary>
        /// Renames a category in the incident category table and then in the investigation category
        /// type table, as two separate updates with no transaction between them. Both updates are
        /// limited to the organisation in _currentUserDetails.CurrentOrgId.
        /// </summary>
        public async Task<BaseResponse> UpdateIncidentCategoryName(UpdateIncidentManagementCategoryNameRequest updateCategoryNameRequest, int orgId)
        {
            var updateCategoryNameResponse = new BaseResponse();
            // EscapeString escapes quotes and backslashes so the name can sit inside the
            // single-quoted SQL literal below; for example Site's becomes Site\'s. A null name is
            // written as an empty string.
            string categoryName = MySqlHelper.EscapeString(updateCategoryNameRequest.CategoryName ?? string.Empty);
            bool success = await _dapperUpdate.UpdateRecords<IncidentCategoryDBO>("SET CategoryName = '" + categoryName + "' , ModifiedBy = " + _currentUserDetails.CurentUserId + ", ModifiedOn ='" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "'", "WHERE  OrganisationId= " + _currentUserDetails.CurrentOrgId + " AND Id = " + updateCategoryNameRequest.Id + " ");
            // Success reflects only the first update, while StatusCode reflects both. If the
            // incident category is renamed but the investigation update returns false, the
            // response has Success true and StatusCode BadRequest, and the first rename stays in
            // place.
            updateCategoryNameResponse.Success = success;
            if (success == true)
            {

                // The investigation category type is matched on CatId against the incident
                // category's Id. This update runs only after the incident row was updated.
                success = await _dapperUpdate.UpdateRecords<InvestigationCategoryTypeDBO>("SET CategoryName = '" + categoryName + "' , ModifiedBy = " + _currentUserDetails.CurentUserId + ", ModifiedOn ='" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "'", "WHERE  OrganisationId= " + _currentUserDetails.CurrentOrgId + "  AND CatId = " + updateCategoryNameRequest.Id);

                if (success == true)
                    updateCategoryNameResponse.StatusCode = System.Net.HttpStatusCode.OK;
                else
                    updateCategoryNameResponse.StatusCode = System.Net.HttpStatusCode.BadRequest;

            }
            else
            {
                updateCategoryNameResponse.StatusCode = System.Net.HttpStatusCode.BadRequest;
            }

            return updateCategoryNameResponse;
        }


        /// <summary>
        /// StringEnumConverter makes Json.NET read and write these values as their names, such as
        /// GracePeriodForApproverToRespond, instead of as 0 to 5. The Description attributes repeat
        /// the same names.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public enum GracePeriods
        {
            [Description("TimeLimitForChoosingApprovers")]
            TimeLimitForChoosingApprovers,
            [Description("GracePeriodAfterApproversAreChosen")]
            GracePeriodAfterApproversAreChosen,
            [Description("GracePeriodForApproverToRespond")]
            GracePeriodForApproverToRespond,
            [Description("TimeLimitForApprovalProcessCompletion")]
            TimeLimitForApprovalProcessCompletion,
            [Description("TimeLimitForInvestigationReportUploadAfterApproval")]
            TimeLimitForInvestigationReportUploadAfterApproval,
            [Description("TimeLimitForComparingSignatureOnUploadedReport")]
            TimeLimitForComparingSignatureOnUploadedReport
        }

    }
}
