/*
 * Records an edit to a permit to work: it writes an audit entry comparing the old and new permit
 * sections, then brings the stored registered and external users involved into line with the
 * edited permit. The earlier state is read from the repository before anything changes and is
 * compared with the incoming permit. When the organisation preference allows it, registered users
 * are compared by id and external workers by name, and matching involvement rows are deleted or
 * inserted. The change messages from both comparisons are joined into one history comment. The
 * method returns the row ids created for newly added registered users.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using NLog;
using System.Data;
using AutoMapper;
using MySql.Data.MySqlClient;

namespace IncidentReporter.API.BLL
{
  public sealed partial class PtwBLL : BaseBLL
  {

    /// <summary>
    /// Logs the changes made to the permit sections and updates the users and other users involved in the permit.
    /// A history comment is created describing the changes of the users involved.
    /// </summary>
    /// <param name="permitToWork">Updated permit data</param>
    /// <param name="ptwId">permit id</param>
    /// <param name="organizationId">organization id</param>
    /// <param name="orgPreferences">organization permit preferences</param>
    /// <returns>Ids of the added users involved</returns>
    private async Task<List<int?>> UpdatePermitToWorkUserInvolved(PermitToWorkDBO permitToWork, int ptwId, int organizationId, PtwPreferences orgPreferences)
    {
      // Audit log
      PermitToWorkDBO previousPtw = _repo.GetWorkPermitDetailsByPermitId(ptwId, organizationId);
      // The stored sections arrive as a JSON string and must be turned into objects before their
      // section ids can be read or used in the audit snapshot.
      if (previousPtw != null && !string.IsNullOrEmpty(previousPtw.PermitToWorkChecksString))
      {
        previousPtw.PermitToWorkChecks = JsonConvert.DeserializeObject<List<PermitToWorkSection>>(previousPtw.PermitToWorkChecksString);
      }

      var jobTypeIds = new List<int>();
      if (previousPtw?.PermitToWorkChecks != null)
      {
        jobTypeIds = previousPtw.PermitToWorkChecks.Select(section => section.SectionId).ToList();
      }
      _repo.GetSectionNamesBySectionIds(jobTypeIds);
      Newtonsoft.Json.JsonConvert.SerializeObject(previousPtw);
      if (permitToWork?.PermitToWorkChecks != null)
      {
        jobTypeIds = permitToWork.PermitToWorkChecks.Select(section => section.SectionId).ToList();
      }
      _repo.GetSectionNamesBySectionIds(jobTypeIds);
      Newtonsoft.Json.JsonConvert.SerializeObject(permitToWork);

      string commentString = string.Empty;
      // The audit entry is written only when both the old and the new permit have at least one
      // section. Adding the first section, or removing the last one, leaves no audit entry.
      if (permitToWork.PermitToWorkChecks != null && permitToWork.PermitToWorkChecks.Any() &&
          previousPtw.PermitToWorkChecks != null && previousPtw.PermitToWorkChecks.Any())
      {
        var jobTypeNames = _repo.GetJobTypeNamesByPtwId(ptwId);
        var typeOfPermit = string.Join(", ", jobTypeNames);
        IncidentsRepo _incidentsRepo = new IncidentsRepo(_conn);
        // Reading SiteId.Value requires the earlier permit to have a site; a null SiteId throws
        // InvalidOperationException here.
        var siteName = _incidentsRepo.GetSiteNameBySiteId(previousPtw.SiteId.Value);

        // AllowAttachments is cleared on both sides so the two snapshots carry the same value for
        // it before they are compared in the audit log.
        permitToWork.PermitToWorkChecks.ForEach(section => section.AllowAttachments = null);
        previousPtw.PermitToWorkChecks.ForEach(section => section.AllowAttachments = null);

        var newAuditLog = new AuditLogPtwDTO
        {
          PermitToWorkUid = previousPtw.PermitToWorkUId,
          Site = siteName,
          TypeOfPermit = typeOfPermit,
          Sections = permitToWork.PermitToWorkChecks,
        };

        var prevAuditLog = new AuditLogPtwDTO
        {
          PermitToWorkUid = previousPtw.PermitToWorkUId,
          Site = siteName,
          TypeOfPermit = typeOfPermit,
          Sections = previousPtw.PermitToWorkChecks,
        };

        // Both snapshots share the uid, site and permit type and differ only in their section
        // lists. The status enum is passed as its integer value.
        await LogAuditAsync(ptwId, AuditLogEntityType.PermitToWork, AuditLogChangeType.Modified, prevAuditLog, newAuditLog, (int)permitToWork.PermitToWorkStatus);
      }

      var usersInvolvedResult = string.Empty;
      var otherUsersInvolvedResult = string.Empty;
      List<int?> usersInvolvedIds = new List<int?>();

      // All user and worker syncing, and so any history comment, depends on this preference. When
      // it is not true, nothing is changed and an empty list is returned.
      if (orgPreferences.EnableUserInvolvedAssociation == true)
      {
        // Users Involved
        if (!string.IsNullOrWhiteSpace(previousPtw.UsersInvolved) || (permitToWork.PtwUsersInvolved != null && permitToWork.PtwUsersInvolved.Any()))
        {
          // The stored value is a comma-separated id string: "4, 7" becomes [4, 7]. Any entry that
          // is not a number makes int.Parse throw FormatException.
          List<int> existingUsersInvolved = !string.IsNullOrWhiteSpace(previousPtw.UsersInvolved)
            ? previousPtw.UsersInvolved.Split(',').Select(id => int.Parse(id.Trim())).ToList()
            : new List<int>();

          List<int> usersIdsToDelete = new List<int>();
          List<int> usersIdsToAdd = new List<int>();

          // There are three cases: every user was removed, every user is new, or both lists are
          // non-empty and are compared. For example, existing [4, 7] and new [7, 9] give delete
          // [4] and add [9].
          if (existingUsersInvolved != null && existingUsersInvolved.Any() &&
              (permitToWork.PtwUsersInvolved == null || !permitToWork.PtwUsersInvolved.Any()))
          {
            usersIdsToDelete.AddRange(existingUsersInvolved);
            usersInvolvedResult += !string.IsNullOrWhiteSpace(usersInvolvedResult) ? "\nUsers involved are removed" : "Users involved are removed";
          }
          else if (permitToWork.PtwUsersInvolved != null && permitToWork.PtwUsersInvolved.Any() &&
                   (existingUsersInvolved == null || !existingUsersInvolved.Any()))
          {
            usersIdsToAdd.AddRange(permitToWork.PtwUsersInvolved);
            var userNames = new UsersRepo(_conn).GetUserNameByIds(usersIdsToAdd);
            usersInvolvedResult += !string.IsNullOrWhiteSpace(usersInvolvedResult) ? string.Format("\nUsers involved updated to: {0}", string.Join(",", userNames)) : string.Format("Users involved updated to: {0}", string.Join(",", userNames));
          }
          else if (existingUsersInvolved.Any() && permitToWork.PtwUsersInvolved.Any())
          {
            // Find users to delete and add
            usersIdsToDelete = existingUsersInvolved.Where(id => !permitToWork.PtwUsersInvolved.Contains(id)).ToList();
            usersIdsToAdd = permitToWork.PtwUsersInvolved.Where(id => !existingUsersInvolved.Contains(id)).ToList();
            // A reordered but identical set produces no message. When the set does change, the
            // message lists the names of the whole new set, not only the additions.
            if (usersIdsToAdd.Any() || usersIdsToDelete.Any())
            {
              var userNames = new UsersRepo(_conn).GetUserNameByIds(permitToWork.PtwUsersInvolved);
              usersInvolvedResult += !string.IsNullOrWhiteSpace(usersInvolvedResult) ? string.Format("\nUsers involved updated to: {0}", string.Join(",", userNames)) : string.Format("Users involved updated to: {0}", string.Join(",", userNames));
            }
          }

          if (usersIdsToDelete != null && usersIdsToDelete.Any())
          {
            // Deletion works on this permit's involvement row ids looked up from the user ids, not
            // on the user ids themselves.
            List<int> userInvolvedIds = _repo.GetUsersInvolvedByPtwId(ptwId).Where(ui => usersIdsToDelete.Contains(ui.UserId.Value)).Select(ui => ui.Id.Value).ToList();
            // ModifiedBy must have a value; it is passed to the deletion as a plain int.
            _repo.DeleteUserInvolvedByPermitIds(userInvolvedIds, permitToWork.ModifiedBy.Value);
          }

          if (usersIdsToAdd != null && usersIdsToAdd.Any())
          {
            // One instance is reused for every insert. Only UserId and Id change on each pass, and
            // each returned Id is collected for the caller.
            PtwUsersInvolved usersInvolved = new PtwUsersInvolved
            {
              CreatedOn = DateTime.UtcNow,
              CreatedBy = _currentUserDetails.CurentUserId,
              PtwId = ptwId
            };

            foreach (var userId in usersIdsToAdd)
            {
              usersInvolved.UserId = userId;
              usersInvolved.Id = _repo.AddPtwUsersInvolved(usersInvolved);
              usersInvolvedIds.Add(usersInvolved.Id);
            }
          }

          // commentString is still empty here, so it takes usersInvolvedResult as it is, which may
          // be empty if the set did not change.
          commentString += !string.IsNullOrWhiteSpace(commentString) ? string.Format("\n{0}", usersInvolvedResult) : string.Format("{0}", usersInvolvedResult);
        }

        // Other Users Involved
        if (!string.IsNullOrWhiteSpace(previousPtw.PtwOtherUsersInvolved) || !string.IsNullOrWhiteSpace(permitToWork.PtwOtherUsersInvolved))
        {
          // Worker names are trimmed, so "Ann, Bob" and "Ann,Bob" compare as equal. Matching by
          // name is exact and case-sensitive, so "ann" and "Ann" count as different workers.
          List<string> existingWorkerInvolved = !string.IsNullOrWhiteSpace(previousPtw.PtwOtherUsersInvolved) ?
            previousPtw.PtwOtherUsersInvolved.Split(',').Select(name => name.Trim()).ToList() : new List<string>();
          List<string> newWorkerInvolved = !string.IsNullOrWhiteSpace(permitToWork.PtwOtherUsersInvolved) ? permitToWork.PtwOtherUsersInvolved.Split(',').Select(name => name.Trim()).ToList() : new List<string>();

          List<string> workersToDelete = new List<string>();
          List<string> workersToAdd = new List<string>();

          if (existingWorkerInvolved != null && existingWorkerInvolved.Any() &&
              (newWorkerInvolved == null || !newWorkerInvolved.Any()))
          {
            workersToDelete.AddRange(existingWorkerInvolved);
            otherUsersInvolvedResult += !string.IsNullOrWhiteSpace(otherUsersInvolvedResult) ? "\nOther users are removed" : "Other users are removed";
          }
          else if (newWorkerInvolved != null && newWorkerInvolved.Any() &&
                   (existingWorkerInvolved == null || !existingWorkerInvolved.Any()))
          {
            workersToAdd.AddRange(newWorkerInvolved);
            // The message quotes the incoming raw string, not the trimmed list, so the history
            // shows the names as they were entered.
            otherUsersInvolvedResult += !string.IsNullOrWhiteSpace(otherUsersInvolvedResult) ? string.Format("\nOther users involved updated to: {0}", permitToWork.PtwOtherUsersInvolved) : string.Format("Other users involved updated to: {0}", permitToWork.PtwOtherUsersInvolved);
          }
          else if (newWorkerInvolved.Any() && existingWorkerInvolved.Any())
          {
            // Find workers to delete and add
            workersToDelete = existingWorkerInvolved.Where(name => !newWorkerInvolved.Contains(name)).ToList();
            workersToAdd = newWorkerInvolved.Where(workerName => !existingWorkerInvolved.Contains(workerName)).ToList();

            // As with registered users, a reordered list with the same names produces no message.
            if (workersToAdd.Any() || workersToDelete.Any())
            {
              otherUsersInvolvedResult += !string.IsNullOrWhiteSpace(otherUsersInvolvedResult) ? string.Format("\nOther users involved updated to: {0}", permitToWork.PtwOtherUsersInvolved) : string.Format("Other users involved updated to: {0}", permitToWork.PtwOtherUsersInvolved);
            }
          }

          if (workersToDelete != null && workersToDelete.Any())
          {
            // External workers are matched for deletion by name among this permit's rows, since
            // they have no user id.
            List<int> workerInvolvedIds = _repo.GetOtherUsersInvolvedByPtwId(ptwId).Where(w => workersToDelete.Contains(w.WorkerName)).Select(w => w.Id.Value).ToList();
            _repo.DeleteUserInvolvedByPermitIds(workerInvolvedIds, permitToWork.ModifiedBy.Value);
          }

          if (workersToAdd != null && workersToAdd.Any())
          {
            // The object is reused for each worker name, and the returned row id is not kept.
            // External workers therefore never appear in the list the method returns.
            PtwUsersInvolved usersInvolved = new PtwUsersInvolved
            {
              CreatedBy = _currentUserDetails.CurentUserId,
              CreatedOn = DateTime.UtcNow,
              PtwId = ptwId
            };

            foreach (var workerName in workersToAdd)
            {
              usersInvolved.WorkerName = workerName;
              _repo.AddPtwUsersInvolved(usersInvolved);
            }
          }
          // The worker message goes on a new line only when registered-user text is already
          // present. For example, "Users involved updated to: A,B\nOther users are removed".
          commentString += !string.IsNullOrWhiteSpace(commentString) ? string.Format("\n{0}", otherUsersInvolvedResult) : string.Format("{0}", otherUsersInvolvedResult);
        }
      }

      // A history row is written only when at least one comparison produced a message. An edit
      // that changes neither list leaves no history entry.
      if (!string.IsNullOrWhiteSpace(commentString))
      {
        PermitToWorkHistoryDBO history = new PermitToWorkHistoryDBO
        {
          EntityId = ptwId,
          EntityType = PtwEntityType.PermitToWork,
          Comments = commentString,
          CreatedBy = _currentUserDetails.CurentUserId,
          CreatedOn = DateTime.UtcNow,
          ModifiedBy = _currentUserDetails.CurentUserId,
          ModifiedOn = DateTime.UtcNow,
          CommentedBy = _currentUserDetails.CurentUserId,
          PtwStatus = permitToWork.PermitToWorkStatus,
        };

        _repo.CreateWorkPermitHistory(history);
      }

      // The list holds only the involvement row ids created for registered users during this call.
      // It is empty when nothing was added or the preference is off.
      return usersInvolvedIds;
    }
  }
}
