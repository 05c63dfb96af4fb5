/*
 * Builds and runs the client-level permit-to-work listing as one batch of up to three MySQL
 * statements sent to the client's database. GetPtw gets one shared Dapper parameter set from
 * PermitToWorkListingParameters. It then appends three statements: a page of permit rows, a count
 * of all matching rows, and, unless the filter asks for exactly one Live/Extended or Pending
 * status, a live/pending tally. Each statement repeats the same WHERE groups.
 * GetClientConnectionAsync opens the connection, and the result sets are read back in the order
 * the statements were appended. Most filter groups open with a branch that is true when its
 * parameter is NULL, so an absent filter lets every row through.
 */
namespace IncidentReporter.DAL.Repositories
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Dapper;
    using IncidentReporter.DAL.Constants;
    using IncidentReporter.DAL.Models;
    using IncidentReporter.DAL.Models.DTOs.Ptw;

    public sealed partial class PtwRepo : BaseRepo
    {
        #region Get
        /// <summary>
        /// This function fetches the PTW at client level.
        /// </summary>
        /// <param name="clientCode">This is our client's code.</param>
        /// <param name="userId">This is the user ID.</param>
        /// <param name="userSiteId">This is the user site ID.</param>
        /// <param name="permitToWorkFilter">This is all the parameters we'll be providing.</param>
        /// <returns>This would return the resulted PTW along with live PTW count.</returns>
        public async Task<GetPtwListDTO> GetPtw(string clientCode, int userId, int userSiteId, PermitToWorkFilterParam permitToWorkFilter)
        {
            // Starts with the DTO defaults. RecordCount and the live/pending counts are only
            // assigned further down when the paging check passes, so otherwise they keep their
            // default values.
            var permitToWorkResult = new GetPtwListDTO();
            // The parameters are built once and bound to all three statements. Every @name used in
            // any of the statements must therefore be added there, and the name must match
            // exactly.
            var parms = this.PermitToWorkListingParameters(userId, userSiteId, permitToWorkFilter);
            var finalQuery = new System.Text.StringBuilder();

            // A filter with exactly one status of Live or Extended changes several parts of the
            // query: it drops the contractor branches, adds the dashboard date range, ignores
            // HideOwnPtwStatus and skips the third statement. STATUS must not be null, because
            // Count is read directly. A list with two statuses, even Live and Extended together,
            // does not count as live-only.
            bool isLiveOnlyFilter = permitToWorkFilter.STATUS.Count == 1 && (permitToWorkFilter.STATUS[0] == WorkPermitStatus.Live || permitToWorkFilter.STATUS[0] == WorkPermitStatus.Extended);
            // With exactly one Pending status, the count statement already gives the pending
            // total, so the third statement is skipped. The value is then copied into
            // PendingPtwCount.
            bool isPendingOnlyFilter = permitToWorkFilter.STATUS.Count == 1 && permitToWorkFilter.STATUS[0] == WorkPermitStatus.Pending;

            finalQuery.AppendLine(" SELECT ");
            finalQuery.AppendLine(PERMIT_TO_WORK.PERMIT_TO_WORK_REF_NUM + ",");
            finalQuery.AppendLine(PERMIT_TO_WORK.SAFETY_OFFICERS_DESIGNATION + ",");
            finalQuery.AppendLine(PERMIT_TO_WORK.SECURITY_OFFICERS_DESIGNATION + ",");
            finalQuery.AppendLine(PERMIT_TO_WORK.PERMIT_TO_WORK_NUMBER + ",");
            finalQuery.AppendLine(PERMIT_TO_WORK.PTW_REQUESTER_USER_ID + ",");
            finalQuery.AppendLine(PERMIT_TO_WORK.PTW_NAME + ",");
            finalQuery.AppendLine(PERMIT_TO_WORK.PTW_CATEGORY + ",");
            finalQuery.AppendLine(PERMIT_TO_WORK.PTW_SITE + ",");
            finalQuery.AppendLine(PERMIT_TO_WORK.GEO_LOCATION + ",");
            finalQuery.AppendLine(PERMIT_TO_WORK.PTW_EXECUTION_DATE + ",");
            finalQuery.AppendLine(PERMIT_TO_WORK.PERMIT_TO_WORK_DESCRIPTION + ",");
            finalQuery.AppendLine(PERMIT_TO_WORK.PTW_ID + ",");
            finalQuery.AppendLine(PERMIT_TO_WORK.PTW_REQUIREMENT_ID + ",");
            finalQuery.AppendLine(PERMIT_TO_WORK.PTW_REQUESTER_SIGNATURE_IMAGE_ID + ",");
            finalQuery.AppendLine(PERMIT_TO_WORK.PERMIT_TO_WORK_REQUEST_STATUS + ",");
            finalQuery.AppendLine(PERMIT_TO_WORK.PERMIT_TO_WORK_ISSUER_USER_ID + ",");
            finalQuery.AppendLine(PERMIT_TO_WORK.PERMIT_TO_WORK_ISSUER_SIGNATURE_IMAGE_URL + ",");
            finalQuery.AppendLine(PERMIT_TO_WORK.SPECIAL_INSTRUCTIONS + ",");
            finalQuery.AppendLine(PERMIT_TO_WORK.LIST_OF_DANGER + ",");
            finalQuery.AppendLine(PERMIT_TO_WORK.PTW_STATUS + ",");
            finalQuery.AppendLine(PERMIT_TO_WORK.PERMIT_TO_WORK_START_DATE + ",");
            finalQuery.AppendLine(PERMIT_TO_WORK.PERMIT_TO_WORK_END_DATE + ",");
            finalQuery.AppendLine(PERMIT_TO_WORK.CROSS_SITE_APPROVAL_STATUS + ",");
            // ASSIGNED_USERS is the last column and has no trailing comma. Any new column must go
            // before it, or it must gain a comma.
            finalQuery.AppendLine(PERMIT_TO_WORK.ASSIGNED_USERS );

            finalQuery.AppendLine(" FROM ");
            finalQuery.AppendLine(PERMIT_TO_WORK.PERMIT_TO_WORK_TABLE);

            finalQuery.AppendLine(" WHERE( ");
            // Free-text search: when @pPermitToWorkNum is NULL the whole group is true. Otherwise
            // a row matches if any listed column contains the term. The parameter already carries
            // % on both ends, so each LIKE is a substring match.
            finalQuery.AppendLine(" (@pPermitToWorkNum IS NULL)");
            finalQuery.AppendLine(" OR (" + PERMIT_TO_WORK.PERMIT_TO_WORK_REF_NUM + " LIKE @pPermitToWorkNum)");
            finalQuery.AppendLine(" OR (" + PERMIT_TO_WORK.SAFETY_OFFICERS_DESIGNATION + " LIKE @pPermitToWorkNum)");
            finalQuery.AppendLine(" OR (" + PERMIT_TO_WORK.SECURITY_OFFICERS_DESIGNATION + " LIKE @pPermitToWorkNum)");
            finalQuery.AppendLine(" OR (" + PERMIT_TO_WORK.PERMIT_TO_WORK_REQUEST_STATUS + " LIKE @pPermitToWorkNum)");
            // JSON_SEARCH treats % and _ in its search string as wildcards, just as LIKE does. The
            // same "%term%" value therefore also matches any value field inside the LIST_OF_DANGER
            // array.
            finalQuery.AppendLine(" OR (JSON_SEARCH( " + PERMIT_TO_WORK.LIST_OF_DANGER + ", 'one', @pPermitToWorkNum, NULL,  '$[*].value') IS NOT NULL)");
            finalQuery.AppendLine(" OR (" + PERMIT_TO_WORK.PERMIT_TO_WORK_NAME + " LIKE @pPermitToWorkNum)");
            finalQuery.AppendLine(" ) ");

            // PTW Category Filter
            finalQuery.AppendLine(" AND  ( ");
            {
                // Category group: with a single job type, CATEGORY_ID must equal it. The other
                // branches widen the match, for admins or for categories listed in the JSON array.
                finalQuery.AppendLine(" (@pPTWCategoryIDFilter IS NULL OR (" + PERMIT_TO_WORK.CATEGORY_ID + " = @pPTWCategoryIDFilter ) ");
                // @pIsManager is 1 only for admin users. Otherwise it is NULL, so this bypass does
                // not apply.
                finalQuery.AppendLine(" OR (@pIsManager IS NOT NULL AND @pIsManager = 1) ");
                finalQuery.AppendLine(" OR(JSON_SEARCH(@pPTWCategoryIDFilters, 'one', " + PERMIT_TO_WORK.CATEGORY_ID + ",NULL,  '$[*]') IS NOT NULL) ");
                // JSON_SEARCH compares only string elements. Casting the column to text lets
                // JSON_CONTAINS match numeric elements too: CAST(7 AS CHAR) is '7', which
                // JSON_CONTAINS reads as the number 7 and finds in "[3,7]".
                finalQuery.AppendLine(" OR(JSON_CONTAINS(@pPTWCategoryIDFilters, CAST(" + PERMIT_TO_WORK.CATEGORY_ID + " AS CHAR), '$'))");
                // Matches rows whose ALLOWED_ROLES array holds an entry with a RoleId equal to
                // @pRequestorRoleID. This branch appears in several groups, so one matching role
                // opens each of them.
                finalQuery.AppendLine(" OR (JSON_SEARCH(" + PERMIT_TO_WORK.ALLOWED_ROLES + ", 'one', @pRequestorRoleID, NULL, '$[*].RoleId' ) IS NOT NULL) ");
                finalQuery.AppendLine(" ) ");
            }
            finalQuery.AppendLine(" ) ");

            // Work Permit Status Filter
            finalQuery.AppendLine(" AND ( ");
            // Status group: @pWorkPermitStatusFilter carries PtwStatusId and is compared with the
            // request status column.
            finalQuery.AppendLine(" (@pWorkPermitStatusFilter IS NULL  OR (" + PERMIT_TO_WORK.PERMIT_TO_WORK_REQUEST_STATUS + " = @pWorkPermitStatusFilter ) ) ");
            finalQuery.AppendLine(" OR (@pWorkPermitStatusFilterJSON IS NULL OR  JSON_SEARCH(@pWorkPermitStatusFilterJSON, 'one', " + PERMIT_TO_WORK.PERMIT_TO_WORK_REQUEST_STATUS + ",NULL,  '$[*]') IS NOT NULL ");
            finalQuery.AppendLine(" OR JSON_CONTAINS(@pWorkPermitStatusFilterJSON, CAST("+ PERMIT_TO_WORK.PERMIT_TO_WORK_REQUEST_STATUS + " AS CHAR), '$')) ");
            finalQuery.AppendLine(" ) ");

            // Site Filter
            finalQuery.AppendLine(" AND ( ");
            // Dapper expands the one-element list after IN into a parenthesised list. With
            // userSiteId 12 this tests SITE_ID IN (12). With userSiteId 0 the element is NULL, and
            // the IS NULL branch opens the group.
            finalQuery.AppendLine(" (@pPTWSiteIDs IS NULL  OR " + PERMIT_TO_WORK.SITE_ID + " IN @pPTWSiteIDs)");
            finalQuery.AppendLine(" OR (@pIsManager IS NOT NULL  AND @pIsManager = 1 ) ");
            // Sites chosen in the request are ORed with the user's own site, so picking branches
            // widens the result rather than narrowing it.
            finalQuery.AppendLine(" OR (JSON_SEARCH(@pBranchIDsJSON, 'one', " + PERMIT_TO_WORK.SITE_ID + ",NULL,  '$[*]') IS NOT NULL) ");
            finalQuery.AppendLine(" OR (JSON_SEARCH(" + PERMIT_TO_WORK.ALLOWED_ROLES + ", 'one', @pRequestorRoleID, NULL, '$[*].RoleId' ) IS NOT NULL) ");
            finalQuery.AppendLine(" ) ");

            // Cross Site Approval Filter.
            finalQuery.AppendLine(" AND ( ");
            // Cross-site approval status must equal @pCrossSiteApprovalStatus unless that
            // parameter is NULL or the requestor role is allowed on the row.
            finalQuery.AppendLine(" (@pCrossSiteApprovalStatus IS NULL  OR " + PERMIT_TO_WORK.CROSS_SITE_APPROVAL_STATUS + " = @pCrossSiteApprovalStatus ) ");
            finalQuery.AppendLine(" OR (JSON_SEARCH(" + PERMIT_TO_WORK.ALLOWED_ROLES + ", 'one', @pRequestorRoleID, NULL, '$[*].RoleId' ) IS NOT NULL) ");
            finalQuery.AppendLine(" ) ");

            // Issuer or Issuer Group filter
            finalQuery.AppendLine(" AND ( ");
            finalQuery.AppendLine(" (@pWorkPermitIssuerIDsFilter IS NULL) ");
            // Keeps rows whose issuer is the first non-null id from AssignedToId. When
            // AssignedToId has no non-null id, the list holds NULL and the first branch opens the
            // group.
            finalQuery.AppendLine(" OR ( " + PERMIT_TO_WORK.PERMIT_ISSUER_USER_ID + " IN @pWorkPermitIssuerIDsFilter ) ");
            finalQuery.AppendLine(" OR ( @pIsManager IS NOT NULL AND @pIsManager = 1 )");
            finalQuery.AppendLine(" OR ( JSON_SEARCH(@pWorkPermitIssuerIDsFilters, 'one', " + PERMIT_TO_WORK.PERMIT_ISSUER_USER_ID + ",NULL,  '$[*]' ) IS NOT NULL) ");
            finalQuery.AppendLine(" OR ( JSON_CONTAINS(@pWorkPermitIssuerIDsFilters, CAST(" + PERMIT_TO_WORK.PERMIT_ISSUER_USER_ID + " AS CHAR), '$' )) ");
            finalQuery.AppendLine(" OR ( JSON_SEARCH(@pWorkPermitIssuerIDs, 'one', " + PERMIT_TO_WORK.PERMIT_ISSUER_USER_ID + ",NULL,  '$[*]' ) IS NOT NULL)");
            finalQuery.AppendLine(" OR (@pIsIssuer IS NOT NULL AND @pIsIssuer = 1)");
            finalQuery.AppendLine(" OR (JSON_SEARCH(" + PERMIT_TO_WORK.ALLOWED_ROLES + ", 'one', @pRequestorRoleID, NULL, '$[*].RoleId' ) IS NOT NULL) ");
            finalQuery.AppendLine(" ) ");

            // Requestor or Requestor Group filter
            finalQuery.AppendLine(" AND ( ");
            finalQuery.AppendLine(" ( @pWorkPermitRequestorsFilter IS NULL) ");
            // Keeps rows raised by RequestedBy. When RequestedBy is null, the list holds NULL and
            // the group is open.
            finalQuery.AppendLine(" OR  ( " + PERMIT_TO_WORK.PTW_REQUESTER_USER_ID + " IN @pWorkPermitRequestorsFilter ) ");
            finalQuery.AppendLine(" OR  ( @pIsManager IS NOT NULL AND @pIsManager = 1 )");
            finalQuery.AppendLine(" OR ( JSON_SEARCH(@pWorkPermitRequestorsFilters, 'one', " + PERMIT_TO_WORK.PTW_REQUESTER_USER_ID + ",NULL,  '$[*]'  ) IS NOT NULL) ");
            finalQuery.AppendLine(" OR ( JSON_CONTAINS(@pWorkPermitRequestorsFilters, CAST(" + PERMIT_TO_WORK.PTW_REQUESTER_USER_ID + " AS CHAR), '$'  ) )");
            finalQuery.AppendLine(" OR (JSON_SEARCH(@pWorkPermitRequesters, 'one', " + PERMIT_TO_WORK.PTW_REQUESTER_USER_ID + ",NULL, '$[*]' ) IS NOT NULL) ");
            finalQuery.AppendLine(" OR  (@pIsRequestor IS NOT NULL AND @pIsRequestor = 1)");
            finalQuery.AppendLine(" OR  (JSON_SEARCH(" + PERMIT_TO_WORK.ALLOWED_ROLES + ", 'one', @pRequestorRoleID, NULL, '$[*].RoleId' ) IS NOT NULL) ");
            if (!isLiveOnlyFilter)
            {
                // Also lets in rows whose CONTRACTORS_JSON array lists the logged-in user by Id.
                // This is appended only when the filter is not live-only, so live-only lists do
                // not gain rows through contractor entries.
                finalQuery.AppendLine(" OR JSON_SEARCH(" + PERMIT_TO_WORK.CONTRACTORS_JSON + " , 'one', @LoggedInUserId, null , '$[*].Id') IS NOT NULL ");
                finalQuery.AppendLine(" OR  (@IsContractor IS NOT NULL AND  @IsContractor)");
            }
            finalQuery.AppendLine(" ) ");

            // Date Filters
            finalQuery.AppendLine(" AND ((@dateFrom IS NULL AND @dateTo IS NULL ) ");
            // With both dates NULL there is no date restriction. BETWEEN includes both ends. If
            // only one bound is given, the comparison with NULL is never true, so no row passes.
            finalQuery.AppendLine(" OR (" + PERMIT_TO_WORK.PTW_EXECUTION_DATE + " BETWEEN @dateFrom AND @dateTo))");

            if (isLiveOnlyFilter)
            {
                finalQuery.AppendLine(" AND ((@dabStarted IS NULL AND @dabEnded IS NULL ) ");
                // Dashboard range for live-only lists. Both comparisons are strict, so a permit
                // must start after @dabStarted and end before @dabEnded. For example, with a range
                // from 1 to 10, a permit running from 2 to 9 passes, but one that starts exactly
                // at 1 does not.
                finalQuery.AppendLine(" OR (" + PERMIT_TO_WORK.PERMIT_TO_WORK_START_DATE + " > @dabStarted AND " + PERMIT_TO_WORK.PERMIT_TO_WORK_END_DATE + " < @dabEnded ) )");

            }

            // Hiding Own filtered PTW
            if (permitToWorkFilter.HideOwnPtwStatus && !isLiveOnlyFilter)
            {
                // Excludes rows whose requester id is found in @pWorkPermitRequestersJSON, the
                // one-element array holding the current user's id.
                finalQuery.AppendLine(" AND (JSON_SEARCH(@pWorkPermitRequestersJSON, 'one', " + PERMIT_TO_WORK.PTW_REQUESTER_USER_ID + ",NULL,  '$[*]') IS NULL) ");
            }

            // Filter for Pagination
            var pageNumber = permitToWorkFilter.PageNumber - 1;
            // PageNumber is 1-based. ORDER BY and LIMIT/OFFSET are appended when PageNumber is 2
            // or higher, or when PageNumber is 1 and a page limit is set. Otherwise the list comes
            // back with no ordering and no limit.
            if (pageNumber > 0 || (pageNumber == 0 && permitToWorkFilter.PageLimit > 0))
            {
                // Rows with request status 0 come first, then the newest by CREATED_ON. @rCount
                // skips earlier pages. For example, PageNumber 3 with PageLimit 20 gives LIMIT 20
                // OFFSET 40.
                finalQuery.AppendLine(" Order By CASE WHEN " + PERMIT_TO_WORK.PERMIT_TO_WORK_REQUEST_STATUS + " = 0 THEN 0 ELSE 1 END ASC, " + PERMIT_TO_WORK.CREATED_ON + " desc Limit @pPageLimit Offset @rCount");
            }

            // PTW count query.
            finalQuery.AppendLine(" ; ");
            {

                // The count statement repeats the list's WHERE without ORDER BY or LIMIT, so
                // RecordCount is the total across all pages. Any change to a filter above must be
                // copied here and into the third statement, or the counts will stop matching the
                // list.
                finalQuery.AppendLine(" SELECT COUNT(" + PERMIT_TO_WORK.PTW_ID + ")");
                finalQuery.AppendLine(" FROM " + PERMIT_TO_WORK.PERMIT_TO_WORK_TABLE);
                finalQuery.AppendLine("WHERE( ");
                finalQuery.AppendLine(" (@pPermitToWorkNum IS NULL)");
                finalQuery.AppendLine(" OR (" + PERMIT_TO_WORK.PERMIT_TO_WORK_REF_NUM + " LIKE @pPermitToWorkNum)");
                finalQuery.AppendLine(" OR (" + PERMIT_TO_WORK.SAFETY_OFFICERS_DESIGNATION + " LIKE @pPermitToWorkNum)");
                finalQuery.AppendLine(" OR (" + PERMIT_TO_WORK.SECURITY_OFFICERS_DESIGNATION + " LIKE @pPermitToWorkNum)");
                finalQuery.AppendLine(" OR (" + PERMIT_TO_WORK.PERMIT_TO_WORK_REQUEST_STATUS + " LIKE @pPermitToWorkNum)");
                finalQuery.AppendLine(" OR (  JSON_SEARCH( " + PERMIT_TO_WORK.LIST_OF_DANGER + ", 'one', @pPermitToWorkNum, NULL,  '$[*].value') IS NOT NULL)");
                finalQuery.AppendLine(" OR (" + PERMIT_TO_WORK.PERMIT_TO_WORK_NAME + " LIKE @pPermitToWorkNum)");
                finalQuery.AppendLine(" ) ");

                // PTW Category Filter
                finalQuery.AppendLine(" AND  ( ");
                {
                    finalQuery.AppendLine(" (@pPTWCategoryIDFilter IS NULL OR (" + PERMIT_TO_WORK.CATEGORY_ID + " = @pPTWCategoryIDFilter ) ");
                    finalQuery.AppendLine(" OR (@pIsManager IS NOT NULL AND @pIsManager = 1) ");
                    finalQuery.AppendLine(" OR(JSON_SEARCH(@pPTWCategoryIDFilters, 'one', " + PERMIT_TO_WORK.CATEGORY_ID + ",NULL,  '$[*]') IS NOT NULL) ");
                    finalQuery.AppendLine(" OR(JSON_CONTAINS(@pPTWCategoryIDFilters, CAST(" + PERMIT_TO_WORK.CATEGORY_ID + " AS CHAR), '$'))");
                    finalQuery.AppendLine(" OR (JSON_SEARCH(" + PERMIT_TO_WORK.ALLOWED_ROLES + ", 'one', @pRequestorRoleID, NULL, '$[*].RoleId' ) IS NOT NULL) ");
                    finalQuery.AppendLine(" ) ");
                }
                finalQuery.AppendLine(" ) ");

                // Work Permit Status Filter
                finalQuery.AppendLine(" AND ( ");
                finalQuery.AppendLine(" (@pWorkPermitStatusFilter IS NULL  OR (" + PERMIT_TO_WORK.PERMIT_TO_WORK_REQUEST_STATUS + " = @pWorkPermitStatusFilter ) ) ");
                finalQuery.AppendLine(" OR (@pWorkPermitStatusFilterJSON IS NULL OR  JSON_SEARCH(@pWorkPermitStatusFilterJSON, 'one', " + PERMIT_TO_WORK.PERMIT_TO_WORK_REQUEST_STATUS + ",NULL,  '$[*]') IS NOT NULL ");
                finalQuery.AppendLine(" OR JSON_CONTAINS(@pWorkPermitStatusFilterJSON, CAST(" + PERMIT_TO_WORK.PERMIT_TO_WORK_REQUEST_STATUS + " AS CHAR), '$')) ");
                finalQuery.AppendLine(" ) ");

                // Site Filter
                finalQuery.AppendLine(" AND ( ");
                finalQuery.AppendLine(" (@pPTWSiteIDs IS NULL  OR " + PERMIT_TO_WORK.SITE_ID + " IN @pPTWSiteIDs)");
                finalQuery.AppendLine(" OR (@pIsManager IS NOT NULL AND @pIsManager = 1 ) ");
                finalQuery.AppendLine(" OR (JSON_SEARCH(@pBranchIDsJSON, 'one', " + PERMIT_TO_WORK.SITE_ID + ",NULL,  '$[*]') IS NOT NULL) ");
                finalQuery.AppendLine(" OR (JSON_SEARCH(" + PERMIT_TO_WORK.ALLOWED_ROLES + ", 'one', @pRequestorRoleID, NULL, '$[*].RoleId' ) IS NOT NULL) ");
                finalQuery.AppendLine(" ) ");

                // Cross Site Approval Filter.
                finalQuery.AppendLine(" AND ( ");
                finalQuery.AppendLine(" (@pCrossSiteApprovalStatus IS NULL  OR " + PERMIT_TO_WORK.CROSS_SITE_APPROVAL_STATUS + " = @pCrossSiteApprovalStatus ) ");
                finalQuery.AppendLine(" OR (JSON_SEARCH(" + PERMIT_TO_WORK.ALLOWED_ROLES + ", 'one', @pRequestorRoleID, NULL, '$[*].RoleId' ) IS NOT NULL) ");
                finalQuery.AppendLine(" ) ");

                // Issuer or Issuer Group filter
                finalQuery.AppendLine(" AND ( ");
                finalQuery.AppendLine(" (@pWorkPermitIssuerIDsFilter IS NULL) ");
                finalQuery.AppendLine(" OR ( " + PERMIT_TO_WORK.PERMIT_ISSUER_USER_ID + " IN @pWorkPermitIssuerIDsFilter ) ");
                finalQuery.AppendLine(" OR ( @pIsManager IS NOT NULL AND @pIsManager = 1 )");
                finalQuery.AppendLine(" OR ( JSON_SEARCH(@pWorkPermitIssuerIDsFilters, 'one', " + PERMIT_TO_WORK.PERMIT_ISSUER_USER_ID + ",NULL,  '$[*]' ) IS NOT NULL) ");
                finalQuery.AppendLine(" OR ( JSON_CONTAINS(@pWorkPermitIssuerIDsFilters, CAST(" + PERMIT_TO_WORK.PERMIT_ISSUER_USER_ID + " AS CHAR), '$' )) ");
                finalQuery.AppendLine(" OR ( JSON_SEARCH(@pWorkPermitIssuerIDs, 'one', " + PERMIT_TO_WORK.PERMIT_ISSUER_USER_ID + ",NULL,  '$[*]' ) IS NOT NULL)");
                finalQuery.AppendLine(" OR (@pIsIssuer IS NOT NULL AND @pIsIssuer = 1)");
                finalQuery.AppendLine(" OR (JSON_SEARCH(" + PERMIT_TO_WORK.ALLOWED_ROLES + ", 'one', @pRequestorRoleID, NULL, '$[*].RoleId' ) IS NOT NULL) ");
                finalQuery.AppendLine(" ) ");

                // Requestor or Requestor Group filter
                finalQuery.AppendLine(" AND ( ");
                finalQuery.AppendLine(" ( @pWorkPermitRequestorsFilter IS NULL) ");
                finalQuery.AppendLine(" OR  ( " + PERMIT_TO_WORK.PTW_REQUESTER_USER_ID + " IN @pWorkPermitRequestorsFilter ) ");
                finalQuery.AppendLine(" OR  ( @pIsManager IS NOT NULL AND @pIsManager = 1 )");
                finalQuery.AppendLine(" OR ( JSON_SEARCH(@pWorkPermitRequestorsFilters, 'one', " + PERMIT_TO_WORK.PTW_REQUESTER_USER_ID + ",NULL,  '$[*]'  ) IS NOT NULL) ");
                finalQuery.AppendLine(" OR ( JSON_CONTAINS(@pWorkPermitRequestorsFilters, CAST(" + PERMIT_TO_WORK.PTW_REQUESTER_USER_ID + " AS CHAR), '$'  ) )");
                finalQuery.AppendLine(" OR (JSON_SEARCH(@pWorkPermitRequesters, 'one', " + PERMIT_TO_WORK.PTW_REQUESTER_USER_ID + ",NULL, '$[*]' ) IS NOT NULL) ");
                finalQuery.AppendLine(" OR  (@pIsRequestor IS NOT NULL AND @pIsRequestor = 1)");
                finalQuery.AppendLine(" OR  (JSON_SEARCH(" + PERMIT_TO_WORK.ALLOWED_ROLES + ", 'one', @pRequestorRoleID, NULL, '$[*].RoleId' ) IS NOT NULL) ");
                if (!isLiveOnlyFilter)
                {
                    finalQuery.AppendLine(" OR JSON_SEARCH(" + PERMIT_TO_WORK.CONTRACTORS_JSON + " , 'one', @LoggedInUserId, null , '$[*].Id') IS NOT NULL ");
                    finalQuery.AppendLine(" OR  (@IsContractor IS NOT NULL AND  @IsContractor)");
                }
                finalQuery.AppendLine(" ) ");

                // Date Filters
                finalQuery.AppendLine(" AND ((@dateFrom IS NULL AND @dateTo IS NULL ) ");
                finalQuery.AppendLine(" OR (" + PERMIT_TO_WORK.PTW_EXECUTION_DATE + " BETWEEN @dateFrom AND @dateTo))");

                if (isLiveOnlyFilter)
                {
                    finalQuery.AppendLine(" AND ((@dabStarted IS NULL AND @dabEnded IS NULL ) ");
                    finalQuery.AppendLine(" OR (" + PERMIT_TO_WORK.PERMIT_TO_WORK_START_DATE + " > @dabStarted AND " + PERMIT_TO_WORK.PERMIT_TO_WORK_END_DATE + " < @dabEnded ) )");

                }

                // Hiding Own filtered PTW
                if (permitToWorkFilter.HideOwnPtwStatus && !isLiveOnlyFilter)
                {
                    finalQuery.AppendLine(" AND (JSON_SEARCH(@pWorkPermitRequestersJSON, 'one', " + PERMIT_TO_WORK.PTW_REQUESTER_USER_ID + ",NULL,  '$[*]') IS NULL) ");
                }

            }

            // The tally is only needed when the filter is not a single live or pending status. In
            // those two cases RecordCount already holds the number wanted.
            if (!(isLiveOnlyFilter || isPendingOnlyFilter))
            {
                finalQuery.AppendLine(" ;");
                finalQuery.AppendLine(" SELECT ");
                // In MySQL a comparison yields 1 or 0, so SUM counts the matching rows. Live and
                // Extended are summed together as the live count. The enum values are written into
                // the SQL as integer literals.
                finalQuery.AppendLine("SUM(" + PERMIT_TO_WORK.PTW_STATUS + "=" + (int)WorkPermitStatus.Live + " OR " + PERMIT_TO_WORK.PTW_STATUS + "=" + (int)WorkPermitStatus.Extended + " ) AS LivePtwCount, ");
                // On an empty match, SUM returns NULL rather than 0. That is why the DTO fields
                // are nullable and are defaulted when read.
                finalQuery.AppendLine("SUM(" + PERMIT_TO_WORK.PTW_STATUS + "=" + (int)WorkPermitStatus.Pending + " ) AS PendingPtwCount ");
                finalQuery.AppendLine(" FROM ");
                finalQuery.AppendLine(PERMIT_TO_WORK.PERMIT_TO_WORK_TABLE);
                finalQuery.AppendLine(" WHERE( ");
                finalQuery.AppendLine(" (@pPermitToWorkNum IS NULL)");
                finalQuery.AppendLine(" OR (" + PERMIT_TO_WORK.PERMIT_TO_WORK_REF_NUM + " LIKE @pPermitToWorkNum)");
                finalQuery.AppendLine(" OR (" + PERMIT_TO_WORK.SAFETY_OFFICERS_DESIGNATION + " LIKE @pPermitToWorkNum)");
                finalQuery.AppendLine(" OR (" + PERMIT_TO_WORK.SECURITY_OFFICERS_DESIGNATION + " LIKE @pPermitToWorkNum)");
                finalQuery.AppendLine(" OR (" + PERMIT_TO_WORK.PERMIT_TO_WORK_REQUEST_STATUS + " LIKE @pPermitToWorkNum)");
                finalQuery.AppendLine(" OR (  JSON_SEARCH( " + PERMIT_TO_WORK.LIST_OF_DANGER + ", 'one', @pPermitToWorkNum, NULL,  '$[*].value') IS NOT NULL)");
                finalQuery.AppendLine(" OR (" + PERMIT_TO_WORK.PERMIT_TO_WORK_NAME + " LIKE @pPermitToWorkNum)");
                finalQuery.AppendLine(" ) ");

                // PTW Category Filter
                finalQuery.AppendLine(" AND  ( ");
                {
                    finalQuery.AppendLine(" (@pPTWCategoryIDFilter IS NULL OR (" + PERMIT_TO_WORK.CATEGORY_ID + " = @pPTWCategoryIDFilter ) ");
                    finalQuery.AppendLine(" OR (@pIsManager IS NOT NULL AND @pIsManager = 1) ");
                    finalQuery.AppendLine(" OR(JSON_SEARCH(@pPTWCategoryIDFilters, 'one', " + PERMIT_TO_WORK.CATEGORY_ID + ",NULL,  '$[*]') IS NOT NULL) ");
                    finalQuery.AppendLine(" OR(JSON_CONTAINS(@pPTWCategoryIDFilters, CAST(" + PERMIT_TO_WORK.CATEGORY_ID + " AS CHAR), '$'))");
                    finalQuery.AppendLine(" OR (JSON_SEARCH(" + PERMIT_TO_WORK.ALLOWED_ROLES + ", 'one', @pRequestorRoleID, NULL, '$[*].RoleId' ) IS NOT NULL) ");
                    finalQuery.AppendLine(" ) ");
                }
                finalQuery.AppendLine(" ) ");

                // Work Permit Status Filter
                finalQuery.AppendLine(" AND ( ");
                finalQuery.AppendLine(" (@pWorkPermitStatusFilter IS NULL  OR (" + PERMIT_TO_WORK.PERMIT_TO_WORK_REQUEST_STATUS + " = @pWorkPermitStatusFilter ) ) ");
                finalQuery.AppendLine(" OR (@pWorkPermitStatusFilterJSON IS NULL OR  JSON_SEARCH(@pWorkPermitStatusFilterJSON, 'one', " + PERMIT_TO_WORK.PERMIT_TO_WORK_REQUEST_STATUS + ",NULL,  '$[*]') IS NOT NULL ");
                finalQuery.AppendLine(" OR JSON_CONTAINS(@pWorkPermitStatusFilterJSON, CAST(" + PERMIT_TO_WORK.PERMIT_TO_WORK_REQUEST_STATUS + " AS CHAR), '$')) ");
                finalQuery.AppendLine(" ) ");

                // Site Filter
                finalQuery.AppendLine(" AND ( ");
                finalQuery.AppendLine(" (@pPTWSiteIDs IS NULL  OR " + PERMIT_TO_WORK.SITE_ID + " IN @pPTWSiteIDs)");
                finalQuery.AppendLine(" OR (@pIsManager IS NOT NULL AND @pIsManager = 1 ) ");
                finalQuery.AppendLine(" OR (JSON_SEARCH(@pBranchIDsJSON, 'one', " + PERMIT_TO_WORK.SITE_ID + ",NULL,  '$[*]') IS NOT NULL) ");
                finalQuery.AppendLine(" OR (JSON_SEARCH(" + PERMIT_TO_WORK.ALLOWED_ROLES + ", 'one', @pRequestorRoleID, NULL, '$[*].RoleId' ) IS NOT NULL) ");
                finalQuery.AppendLine(" ) ");

                // Cross Site Approval Filter.
                finalQuery.AppendLine(" AND ( ");
                finalQuery.AppendLine(" (@pCrossSiteApprovalStatus IS NULL  OR " + PERMIT_TO_WORK.CROSS_SITE_APPROVAL_STATUS + " = @pCrossSiteApprovalStatus ) ");
                finalQuery.AppendLine(" OR (JSON_SEARCH(" + PERMIT_TO_WORK.ALLOWED_ROLES + ", 'one', @pRequestorRoleID, NULL, '$[*].RoleId' ) IS NOT NULL) ");
                finalQuery.AppendLine(" ) ");

                // Issuer or Issuer Group filter
                finalQuery.AppendLine(" AND ( ");
                finalQuery.AppendLine(" (@pWorkPermitIssuerIDsFilter IS NULL) ");
                finalQuery.AppendLine(" OR ( " + PERMIT_TO_WORK.PERMIT_ISSUER_USER_ID + " IN @pWorkPermitIssuerIDsFilter ) ");
                finalQuery.AppendLine(" OR ( @pIsManager IS NOT NULL AND @pIsManager = 1 )");
                finalQuery.AppendLine(" OR ( JSON_SEARCH(@pWorkPermitIssuerIDsFilters, 'one', " + PERMIT_TO_WORK.PERMIT_ISSUER_USER_ID + ",NULL,  '$[*]' ) IS NOT NULL) ");
                finalQuery.AppendLine(" OR ( JSON_CONTAINS(@pWorkPermitIssuerIDsFilters, CAST(" + PERMIT_TO_WORK.PERMIT_ISSUER_USER_ID + " AS CHAR), '$' )) ");
                finalQuery.AppendLine(" OR ( JSON_SEARCH(@pWorkPermitIssuerIDs, 'one', " + PERMIT_TO_WORK.PERMIT_ISSUER_USER_ID + ",NULL,  '$[*]' ) IS NOT NULL)");
                finalQuery.AppendLine(" OR (@pIsIssuer IS NOT NULL AND @pIsIssuer = 1)");
                finalQuery.AppendLine(" OR (JSON_SEARCH(" + PERMIT_TO_WORK.ALLOWED_ROLES + ", 'one', @pRequestorRoleID, NULL, '$[*].RoleId' ) IS NOT NULL) ");
                finalQuery.AppendLine(" ) ");

                // Requestor or Requestor Group filter
                finalQuery.AppendLine(" AND ( ");
                finalQuery.AppendLine(" ( @pWorkPermitRequestorsFilter IS NULL) ");
                finalQuery.AppendLine(" OR  ( " + PERMIT_TO_WORK.PTW_REQUESTER_USER_ID + " IN @pWorkPermitRequestorsFilter ) ");
                finalQuery.AppendLine(" OR  ( @pIsManager IS NOT NULL AND @pIsManager = 1 )");
                finalQuery.AppendLine(" OR ( JSON_SEARCH(@pWorkPermitRequestorsFilters, 'one', " + PERMIT_TO_WORK.PTW_REQUESTER_USER_ID + ",NULL,  '$[*]'  ) IS NOT NULL) ");
                finalQuery.AppendLine(" OR ( JSON_CONTAINS(@pWorkPermitRequestorsFilters, CAST(" + PERMIT_TO_WORK.PTW_REQUESTER_USER_ID + " AS CHAR), '$'  ) )");
                finalQuery.AppendLine(" OR (JSON_SEARCH(@pWorkPermitRequesters, 'one', " + PERMIT_TO_WORK.PTW_REQUESTER_USER_ID + ",NULL, '$[*]' ) IS NOT NULL) ");
                finalQuery.AppendLine(" OR  (@pIsRequestor IS NOT NULL AND @pIsRequestor = 1)");
                finalQuery.AppendLine(" OR  (JSON_SEARCH(" + PERMIT_TO_WORK.ALLOWED_ROLES + ", 'one', @pRequestorRoleID, NULL, '$[*].RoleId' ) IS NOT NULL) ");
                if (!isLiveOnlyFilter)
                {
                    finalQuery.AppendLine(" OR JSON_SEARCH(" + PERMIT_TO_WORK.CONTRACTORS_JSON + " , 'one', @LoggedInUserId, null , '$[*].Id') IS NOT NULL ");
                    finalQuery.AppendLine(" OR  (@IsContractor IS NOT NULL AND  @IsContractor)");
                }
                finalQuery.AppendLine(" ) ");

                // Date Filters
                finalQuery.AppendLine(" AND ((@dateFrom IS NULL AND @dateTo IS NULL ) ");
                finalQuery.AppendLine(" OR (" + PERMIT_TO_WORK.PTW_EXECUTION_DATE + " BETWEEN @dateFrom AND @dateTo))");

                if (isLiveOnlyFilter)
                {
                    finalQuery.AppendLine(" AND ((@dabStarted IS NULL AND @dabEnded IS NULL ) ");
                    finalQuery.AppendLine(" OR (" + PERMIT_TO_WORK.PERMIT_TO_WORK_START_DATE + " > @dabStarted AND " + PERMIT_TO_WORK.PERMIT_TO_WORK_END_DATE + " < @dabEnded ) )");

                }

                // Hiding Own filtered PTW
                if (permitToWorkFilter.HideOwnPtwStatus && !isLiveOnlyFilter)
                {
                    finalQuery.AppendLine(" AND (JSON_SEARCH(@pWorkPermitRequestersJSON, 'one', " + PERMIT_TO_WORK.PTW_REQUESTER_USER_ID + ",NULL,  '$[*]') IS NULL) ");
                }
            }


            // A new connection is opened for each call, and the using block disposes it once the
            // result sets are read.
            using (var connection = await this.GetClientConnectionAsync(clientCode).ConfigureAwait(false))
            {
                string query = finalQuery.ToString();
                // QueryMultipleAsync sends all the statements in one call. The reads below must
                // follow the order the statements were appended: rows, then count, then tally.
                using (var results = await connection.QueryMultipleAsync(query, parms).ConfigureAwait(false))
                {
                    // ToList materialises the first result set before the next one is read.
                    permitToWorkResult.PermitList = (await results.ReadAsync<GetPtwDetailsDTO>().ConfigureAwait(false)).ToList();

                    // The count, and the tally when present, are read only if PageNumber or
                    // PageLimit is positive. When both are null or zero, the later result sets are
                    // left unread and the counts keep their defaults.
                    if (permitToWorkFilter.PageNumber > 0 || permitToWorkFilter.PageLimit > 0)
                    {
                        // COUNT without GROUP BY always returns exactly one row, so Single holds
                        // here.
                        permitToWorkResult.RecordCount = results.Read<int>().Single();

                        if (isLiveOnlyFilter)
                        {
                            // For a live-only filter, every counted row is already live, so the
                            // total is the live count.
                            permitToWorkResult.LivePtwCount = permitToWorkResult.RecordCount;
                        }
                        else if (isPendingOnlyFilter)
                        {
                            permitToWorkResult.PendingPtwCount = permitToWorkResult.RecordCount;
                        }
                        else
                        {
                            // This third result set exists only in this branch, because the tally
                            // statement was appended only when neither single-status flag was set.
                            var ptwCount = results.Read<PermitToWorkStatusCountDTO>().Single();
                            // A NULL sum, which happens when no rows match, becomes 0.
                            permitToWorkResult.LivePtwCount = ptwCount.LivePtwCount ?? default(int);
                            permitToWorkResult.PendingPtwCount = ptwCount.PendingPtwCount ??default(int);
                        }
                    }
                }
            }

            // Callers always get a DTO back. Its counts may be left at their defaults, as
            // described above.
            return permitToWorkResult;
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Parameters of the client-level listing query. Filters the request does not carry are
        /// passed as NULL, which the query reads as "no restriction". The IN-list parameters are
        /// one-element lists, because the query tests the same name with IS NULL: a list holding
        /// NULL leaves that filter open.
        /// </summary>
        private DynamicParameters PermitToWorkListingParameters(int userId, int userSiteId, PermitToWorkFilterParam permitToWorkFilter)
        {
            // Every parameter named in GetPtw's SQL is added here, including those always passed
            // as NULL, so that each @name in the batch is bound.
            var parms = new DynamicParameters();
            // Trimming turns a whitespace-only term into an empty string, which is then sent as
            // NULL.
            var searchTerm = permitToWorkFilter.SearchTerm?.Trim();
            // Null entries are dropped, so a JobType list containing only nulls counts as no
            // category filter.
            var jobTypes = permitToWorkFilter.JobType?.Where(x => x.HasValue).Select(x => x.Value).ToList();
            var branchIds = permitToWorkFilter.SiteId?.Where(x => x.HasValue).Select(x => x.Value).ToList();
            // FirstOrDefault over int? returns null when no entry has a value, and only one issuer
            // id is ever used.
            int? issuerId = permitToWorkFilter.AssignedToId?.FirstOrDefault(x => x.HasValue);
            // Null PageLimit and PageNumber become 0, which feeds LIMIT and the offset below.
            int pageLimit = permitToWorkFilter.PageLimit ?? 0;
            int pageNumber = permitToWorkFilter.PageNumber ?? 0;

            // For example, SearchTerm " crane " becomes "%crane%". That value serves both the LIKE
            // tests and the wildcard JSON_SEARCH.
            parms.Add("pPermitToWorkNum", string.IsNullOrEmpty(searchTerm) ? null : "%" + searchTerm + "%");
            // The single-value category test is set only for exactly one job type. With two or
            // more, only the JSON array below is filled, for example "[3,7]".
            parms.Add("pPTWCategoryIDFilter", jobTypes != null && jobTypes.Count == 1 ? jobTypes[0] : (int?)null);
            parms.Add("pPTWCategoryIDFilters", jobTypes != null && jobTypes.Count > 0 ? Newtonsoft.Json.JsonConvert.SerializeObject(jobTypes) : null);
            // NULL rather than 0 for non-admins, so each "@pIsManager IS NOT NULL AND @pIsManager
            // = 1" branch stays false.
            parms.Add("pIsManager", permitToWorkFilter.IsAdminUser ? 1 : (int?)null);
            // These three are always NULL from this helper, so the issuer-flag, requestor-flag and
            // role branches do not admit rows on their own.
            parms.Add("pIsIssuer", null);
            parms.Add("pIsRequestor", null);
            parms.Add("pRequestorRoleID", null);
            parms.Add("pWorkPermitStatusFilter", permitToWorkFilter.PtwStatusId);
            parms.Add("pWorkPermitStatusFilterJSON", null);
            // Non-positive site ids become a NULL element, which leaves the site group open.
            parms.Add("pPTWSiteIDs", new System.Collections.Generic.List<int?> { userSiteId > 0 ? userSiteId : (int?)null });
            // The requested sites, with nulls dropped, are serialised as a JSON array for the
            // JSON_SEARCH branch, or sent as NULL when empty.
            parms.Add("pBranchIDsJSON", branchIds != null && branchIds.Count > 0 ? Newtonsoft.Json.JsonConvert.SerializeObject(branchIds) : null);
            parms.Add("pCrossSiteApprovalStatus", null);
            parms.Add("pWorkPermitIssuerIDsFilter", new System.Collections.Generic.List<int?> { issuerId });
            parms.Add("pWorkPermitIssuerIDsFilters", null);
            parms.Add("pWorkPermitIssuerIDs", null);
            parms.Add("pWorkPermitRequestorsFilter", new System.Collections.Generic.List<int?> { permitToWorkFilter.RequestedBy });
            parms.Add("pWorkPermitRequestorsFilters", null);
            parms.Add("pWorkPermitRequesters", null);
            // This is the array used by the hide-own-permits clause. For user 42 it is "[42]".
            parms.Add("pWorkPermitRequestersJSON", Newtonsoft.Json.JsonConvert.SerializeObject(new[] { userId }));
            // LoggedInUserId is matched against the Id fields in CONTRACTORS_JSON.
            parms.Add("LoggedInUserId", userId);
            parms.Add("IsContractor", null);
            parms.Add("dateFrom", permitToWorkFilter.FromDate);
            parms.Add("dateTo", permitToWorkFilter.ToDate);
            // The dashboard bounds are used only by live-only filters.
            parms.Add("dabStarted", permitToWorkFilter.DashboardFromDate);
            parms.Add("dabEnded", permitToWorkFilter.DashboardToDate);
            parms.Add("pPageLimit", pageLimit);
            // The offset is 0 for pages 0 and 1, and (page − 1) × limit after that. For example,
            // page 2 with a limit of 25 gives an offset of 25.
            parms.Add("rCount", pageNumber > 1 ? (pageNumber - 1) * pageLimit : 0);
            return parms;
        }

        /// <summary>
        /// Opens a connection of its own for the client: the connection string named by the
        /// client code in the configuration, else this repository's own database. The caller
        /// disposes it.
        /// </summary>
        private async Task<MySql.Data.MySqlClient.MySqlConnection> GetClientConnectionAsync(string clientCode)
        {
            // A blank client code skips the lookup. An unknown code yields no entry, so both cases
            // fall through to the repository's own connection string.
            var named = string.IsNullOrWhiteSpace(clientCode) ? null : System.Configuration.ConfigurationManager.ConnectionStrings[clientCode];
            var connection = new MySql.Data.MySqlClient.MySqlConnection(named?.ConnectionString ?? _connectionString ?? _conn.ConnectionString);
            // The connection is returned already open, ready for the query without a further Open
            // call.
            await connection.OpenAsync().ConfigureAwait(false);
            return connection;
        }
        #endregion
    }
}
