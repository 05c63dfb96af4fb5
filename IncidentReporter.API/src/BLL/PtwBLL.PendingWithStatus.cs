/*
 * Works out who a cancelled permit is pending with and which status it expects next, turns those
 * ids into display names for permit lists, and checks that closure signatures follow their
 * sequence. For cancelled permits, the previous status from a history map decides the route:
 * rejected permits go back to the requester for rework, and extension statuses walk the reviewer,
 * approver and issuer chain, where the first assigned user is chosen. Name filling builds one user
 * lookup and one status lookup per list and then sets the fields on each permit in place.
 * Signature validation compares incoming signature checks with the closure checks stored as JSON
 * for the same permit.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Hosting;
using Newtonsoft.Json.Linq;
using MySql.Data.MySqlClient;
using DocumentService;
using NLog;
using System.Transactions;


namespace IncidentReporter.API.BLL
{
    public sealed partial class PtwBLL : BaseBLL
    {
        /// <summary>
        /// Updates pending state and next expected status for cancelled permits. A permit whose
        /// previous status was a rejection goes back to its requester for rework; a permit whose
        /// previous status was an extension status follows the extension chain.
        /// </summary>
        private static void UpdatePendingWithAndNextStatus(
            PermitToWorkDBO permit,
            Dictionary<int, int> permitHistory,
            Dictionary<int, PTWTertiaryStatusUserDBO> ptwExtensions)
        {
            if (permit == null)
                return;

            if (permit.PermitToWorkStatus != WorkPermitStatus.Cancelled)
                return;

            int permitId = permit.Id.Value;
            // The history maps a permit id to its previous status id; a permit with no entry keeps
            // its current pending user and next status.
            if (!permitHistory.TryGetValue(permitId, out int previousStatusId))
                return;

            // The rejection and extension checks are separate ifs, not an else chain, so each is
            // tested against the same previous status.
            if (IsRejectedStatus(previousStatusId))
            {
                permit.PendingWithUserId = permit.RequestedBy;
                permit.NextExpectedStatusId = (int)WorkPermitStatus.Reworking;
            }

            if (IsExtensionStatus(previousStatusId))
                UpdatePendingWithForExtensionStatus(permit, ptwExtensions);
        }

        private static bool IsRejectedStatus(int statusId)
        {
            return statusId == (int)WorkPermitStatus.RejectedByIssuer ||
                   statusId == (int)WorkPermitStatus.RejectedByValidator ||
                   statusId == (int)WorkPermitStatus.RejectedByApprover;
        }

        private static bool IsExtensionStatus(int statusId)
        {
            return statusId == (int)WorkPermitStatus.ExtensionRequested ||
                   statusId == (int)WorkPermitStatus.ExtensionRequestToIssue ||
                   statusId == (int)WorkPermitStatus.ExtensionRequestToReview ||
                   statusId == (int)WorkPermitStatus.ExtensionRequestToApprove;
        }

        /// <summary>
        /// Determines who the extension request should go to next:
        /// the reviewer first, then the approver, then the issuer.
        /// If a user in the chain is NULL, that level/status is skipped entirely.
        /// </summary>
        private static void UpdatePendingWithForExtensionStatus(
            PermitToWorkDBO permit,
            Dictionary<int, PTWTertiaryStatusUserDBO> ptwExtensions)
        {
            // A permit with no extension record is left unchanged.
            if (!ptwExtensions.TryGetValue(permit.Id.Value, out PTWTertiaryStatusUserDBO extension))
                return;

            // Levels are tried in order and stop at the first assigned user. For example, with the
            // reviewer null and approver 42, the pending user becomes 42 and the next status
            // becomes ExtensionRequestToApprove.
            if (TrySetPending(extension.ReviewerAssignedTo, WorkPermitStatus.ExtensionRequestToReview, permit))
                return;

            if (TrySetPending(extension.ApproverAssignedTo, WorkPermitStatus.ExtensionRequestToApprove, permit))
                return;

            // If all three users are null, nothing is set and the permit keeps whatever pending
            // values it already had.
            TrySetPending(extension.IssuerAssignedTo, WorkPermitStatus.ExtensionRequestToIssue, permit);
        }

        private static bool TrySetPending(int? userId, WorkPermitStatus status, PermitToWorkDBO permit)
        {
            // Returning false without touching the permit lets the caller fall through to the next
            // level.
            if (!userId.HasValue)
                return false;

            permit.PendingWithUserId = userId.Value;
            permit.NextExpectedStatusId = (int)status;
            return true;
        }

        /// <summary>
        /// Enriches permit list results with human-readable pending names and status names.
        /// </summary>
        private void UpdatePendingWithNameAndNextExpectedStatus(List<PermitToWorkDBO> permitLists, List<PtwCustomStatus> customStatuses)
        {
            // A null or empty list returns at once, so no user query is made.
            if (permitLists == null || permitLists.Count == 0)
                return;

            // Both lookups are built once for the whole list, so resolving names costs at most one
            // user query rather than one per permit.
            Dictionary<int, string> userLookup = BuildPendingUserLookup(permitLists);
            Dictionary<int, string> statusLookup = BuildStatusLookup(customStatuses);

            foreach (PermitToWorkDBO permitList in permitLists)
            {
                // An id missing from the lookup leaves PendingWith as it was, and the same holds
                // for NextExpectedStatus below.
                if (permitList.PendingWithUserId.HasValue && userLookup.TryGetValue(permitList.PendingWithUserId.Value, out string userName))
                    permitList.PendingWith = userName;

                if (permitList.NextExpectedStatusId.HasValue && statusLookup.TryGetValue(permitList.NextExpectedStatusId.Value, out string statusName))
                    permitList.NextExpectedStatus = statusName;
            }
        }

        private Dictionary<int, string> BuildPendingUserLookup(List<PermitToWorkDBO> permits)
        {
            // Distinct keeps each user id in the query once, even when many permits are pending
            // with the same user.
            List<int> pendingUserIds = permits
                .Where(x => x.PendingWithUserId.HasValue)
                .Select(x => x.PendingWithUserId.Value)
                .Distinct()
                .ToList();

            // The repository is only called when at least one permit has a pending user.
            if (pendingUserIds.Any())
            {
                UsersRepo usersRepo = new UsersRepo(_conn);
                return usersRepo.GetUserNamesByUserIds(pendingUserIds);
            }

            return new Dictionary<int, string>();
        }

        private static Dictionary<int, string> BuildStatusLookup(List<PtwCustomStatus> customStatuses)
        {
            if (customStatuses != null && customStatuses.Any())
            {
                // Grouping before ToDictionary keeps duplicate StatusId entries from throwing, and
                // the first entry's present-tense name wins.
                return customStatuses
                    .GroupBy(x => x.StatusId)
                    .ToDictionary(g => g.Key, g => g.First().PresentTenseName);
            }

            return new Dictionary<int, string>();
        }

        private ValidationResult ValidateSignatureSequence(int ptwId, List<PtwClosureChecksDBO> incomingChecks)
        {
            // Skip validation if not signing
            if (incomingChecks == null || !incomingChecks.Any())
                return ValidationResult.Success();

            // Get existing closure checks from DB
            string existingChecksJson = _repo.GetExistingClosureChecksByPtwId(ptwId);

            // Skip validation if no existing checks (first signature)
            if (string.IsNullOrWhiteSpace(existingChecksJson))
                return ValidationResult.Success();

            // The stored closure checks are held as a single JSON array string, which is parsed
            // here in full.
            List<PtwClosureChecksDBO> existingChecks = JsonConvert
                .DeserializeObject<List<PtwClosureChecksDBO>>(existingChecksJson);

            // Skip validation if parsed result is empty
            if (existingChecks == null || !existingChecks.Any())
                return ValidationResult.Success();

            // Get existing signature checks with sequence
            List<PtwClosureChecksDBO> existingSignatures = existingChecks
                .Where(x => x.Type == "signature"
                         && x.SignatureConfiguration != null)
                .OrderBy(x => x.SignatureConfiguration.Sequence)
                .ToList();

            // Get incoming signature checks
            List<PtwClosureChecksDBO> incomingSignatures = incomingChecks
                .Where(x => x.Type == "signature"
                         && x.SignatureConfiguration != null)
                .ToList();

            // Any stops at the first incoming signature that breaks the order.
            bool hasOutOfOrderSignature = incomingSignatures
                .Any(incoming =>
                {

                    // Skip validation if this step has no user assigned
                    if (incoming.SignatureConfiguration.SignedUserId <= 0)
                        return false;

                    // An incoming signature with no sequence cannot be placed in the order, so it
                    // always passes.
                    int? currentSequence = incoming.SignatureConfiguration.Sequence;
                    if (currentSequence == null)
                        return false;

                    // Preceding steps come only from the stored checks. Stored signatures whose
                    // sequence is null never block, because a lifted comparison with null is
                    // false. For example, if stored step 1 is signed (SignedUserId 5) and step 2
                    // is unsigned (0), an incoming signature at sequence 3 fails because step 2 is
                    // unsigned, while one at sequence 2 passes.
                    bool hasGapInSequence = existingSignatures
                    .Where(x => x.SignatureConfiguration.Sequence < currentSequence)
                    .Any(preceding =>
                    {
                        // A preceding step that has not been signed yet
                        return !(preceding.SignatureConfiguration.SignedUserId > 0);
                    });
                    return hasGapInSequence;
                });
            // One out-of-order incoming signature is enough to reject the whole set with a single
            // message.
            if (hasOutOfOrderSignature)
                return ValidationResult.Fail("Previous approval steps must be completed before signing.");

            return ValidationResult.Success();
        }
    }
}
