/*
 * Keeps an organisation's per-category site mappings in line with its active sites.
 * CleanupInactiveSiteAssociations deletes mapping rows that are inactive or that point at a site
 * no longer active. ConvertAllSiteAssociationsToGlobal collapses any category whose mappings cover
 * every active site into a single -1 "All Sites" row. Both first load the active site ids through
 * PtwRepo into a HashSet, read mappings with only the orgId, and pass the caller's
 * MySqlTransaction to every delete and insert, so committing or rolling back is left to the
 * caller. The transition-history helpers mark a table as skipped, roll back a per-table
 * transaction and build the run's summary message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace IncidentReporter.API.BLL
{
    public partial class OrganisationBLL : BaseBLL
    {
        #region Private Transition History Cleanup Methods

        /// <summary>
        /// Changes the passed result in place and returns that same object, so a caller can end
        /// with a single return statement. The table name and reason are logged at info level
        /// before returning.
        /// </summary>
        private TransitionHistoryCleanupTableResultDto SkipTransitionHistoryTable(TransitionHistoryCleanupTableResultDto result, string reason)
        {
            result.Status = "Skipped";
            result.Reason = reason;
            LogInfo("Transition history Comments cleanup skipped table.", new { result.TableName, reason }, "SkipTransitionHistoryTable");
            return result;
        }

        /// <summary>
        /// A null transaction is ignored, so callers can call this without first checking whether a
        /// transaction was opened.
        /// </summary>
        private void RollbackTransitionHistoryTableTransaction(MySqlTransaction tableTransaction, string tableName)
        {
            if (tableTransaction == null)
                return;

            try
            {
                // Any exception from Rollback is logged with the table name and not rethrown, so
                // the caller carries on instead of getting a rollback error.
                tableTransaction.Rollback();
            }
            catch (Exception ex)
            {
                LogError(ex, new { TableName = tableName, Reason = "Rollback failed during transition history Comments cleanup" }, "RollbackTransitionHistoryTableTransaction");
            }
        }

        /// <summary>
        /// Reads only counts and name lists from the summary; it changes nothing.
        /// </summary>
        private static string BuildTransitionHistoryCleanupMessage(TransitionHistoryCleanupSummaryDto summary)
        {
            // When zero tables are configured, the returned message names the config key instead
            // of reporting counts.
            if (summary.TotalTablesConfigured == 0)
                return $"Transition history Comments cleanup did not run: no tables configured under '{TransitionHistoryTablesConfigKey}'.";

            var sb = new StringBuilder();
            // Example: 3 tables configured, 2 succeeded, 40 records gives "...2 of 3 table(s)
            // updated, 40 record(s) updated." The skipped and failed sentences below are added
            // only when their counts are above zero, with the table names joined by ", ".
            sb.Append($"Transition history Comments cleanup completed. {summary.SucceededTables} of {summary.TotalTablesConfigured} table(s) updated, {summary.TotalRecordsUpdated} record(s) updated.");
            if (summary.SkippedTables > 0)
                sb.Append($" Skipped {summary.SkippedTables} table(s): {string.Join(", ", summary.SkippedTableNames)}.");
            if (summary.FailedTables > 0)
                sb.Append($" Failed {summary.FailedTables} table(s): {string.Join(", ", summary.FailedTableNames)}.");

            return sb.ToString();
        }

        #endregion
        /// <summary>
        /// Deletes each mapping row whose Status is not 1, or whose SiteId is not -1 and not in the
        /// active set. Rows with SiteId -1 are removed only for status. Example with active sites
        /// {3,7}: (site 3, status 1) kept; (site 5, status 1) deleted; (site -1, status 1) kept;
        /// (site 7, status 0) deleted. Returns the sum of what each delete call returns.
        /// </summary>
        private int CleanupInactiveSiteAssociations(int orgId, MySqlTransaction transaction)
        {
            int cleanedCount = 0;
            var organisationRepo = new OrganisationRepo(_conn);
            var ptwRepo = new PtwRepo(_conn);

            //STEP 1: Fetch only ACTIVE sites for the organisation
            var activeSiteIds = ptwRepo.GetActiveSitesByOrganisationId(orgId);
            
            // If no active sites exist, skip cleanup for this org
            if (activeSiteIds == null || activeSiteIds.Count == 0)
            {
                // A null or empty active-site list ends the method before any read or delete. An
                // organisation with no active sites keeps all of its mappings, and 0 is returned.
                LogInfo($"Skipping orgId {orgId}: No active sites found", null, "CleanupInactiveSiteAssociations");
                return 0;
            }

            // The set gives a constant-time membership test for every mapping row in the loops
            // below, and it collapses duplicate site ids.
            var activeSiteSet = new HashSet<int>(activeSiteIds);

            //STEP 2: Clean all mapping tables
            // Each method: fetches all mappings for each category → If ANY siteId (other than -1) is NOT in activeSiteSet OR status != 1 → DELETE safely

            // Audit Types
            var auditMappings = organisationRepo.GetAuditTypeSiteMappings(orgId);
            // Each list is fully read before the loop starts, so deleting by Id inside the loop
            // does not change the collection being enumerated.
            foreach (var mapping in auditMappings)
            {
                // The same delete test is repeated for every category table below. Status is
                // checked first, so an inactive row is deleted whatever its site is.
                if (mapping.Status != 1 || (mapping.SiteId != -1 && !activeSiteSet.Contains(mapping.SiteId)))
                {
                    // The delete runs on the caller's transaction, so if a later step fails and
                    // the caller rolls back, these deletions are undone too.
                    cleanedCount += organisationRepo.DeleteAuditTypeSiteMapping(mapping.Id, transaction);
                }
            }

            // Health Types
            var healthMappings = organisationRepo.GetHealthTypeSiteMappings(orgId);
            foreach (var mapping in healthMappings)
            {
                if (mapping.Status != 1 || (mapping.SiteId != -1 && !activeSiteSet.Contains(mapping.SiteId)))
                {
                    cleanedCount += organisationRepo.DeleteHealthTypeSiteMapping(mapping.Id, transaction);
                }
            }

            // Incident Categories
            var incidentMappings = organisationRepo.GetIncidentCategorySiteMappings(orgId);
            foreach (var mapping in incidentMappings)
            {
                if (mapping.Status != 1 || (mapping.SiteId != -1 && !activeSiteSet.Contains(mapping.SiteId)))
                {
                    cleanedCount += organisationRepo.DeleteIncidentCategorySiteMapping(mapping.Id, transaction);
                }
            }

            // Investigation Categories
            var investigationMappings = organisationRepo.GetInvestigationCategorySiteMappings(orgId);
            foreach (var mapping in investigationMappings)
            {
                if (mapping.Status != 1 || (mapping.SiteId != -1 && !activeSiteSet.Contains(mapping.SiteId)))
                {
                    cleanedCount += organisationRepo.DeleteInvestigationCategorySiteMapping(mapping.Id, transaction);
                }
            }

            // Inspection Types
            var inspectionMappings = organisationRepo.GetInspectionTypeSiteMappings(orgId);
            foreach (var mapping in inspectionMappings)
            {
                if (mapping.Status != 1 || (mapping.SiteId != -1 && !activeSiteSet.Contains(mapping.SiteId)))
                {
                    cleanedCount += organisationRepo.DeleteInspectionTypeSiteMapping(mapping.Id, transaction);
                }
            }

            // MOC Categories
            var mocMappings = organisationRepo.GetMocCategorySiteMappings(orgId);
            foreach (var mapping in mocMappings)
            {
                if (mapping.Status != 1 || (mapping.SiteId != -1 && !activeSiteSet.Contains(mapping.SiteId)))
                {
                    cleanedCount += organisationRepo.DeleteMocCategorySiteMapping(mapping.Id, transaction);
                }
            }

            // PMC Setups
            var pmcMappings = organisationRepo.GetPmcSetupSiteMappings(orgId);
            foreach (var mapping in pmcMappings)
            {
                if (mapping.Status != 1 || (mapping.SiteId != -1 && !activeSiteSet.Contains(mapping.SiteId)))
                {
                    cleanedCount += organisationRepo.DeletePmcSetupSiteMapping(mapping.Id, transaction);
                }
            }

            // PPE Items
            var ppeMappings = organisationRepo.GetPpeItemSiteMappings(orgId);
            foreach (var mapping in ppeMappings)
            {
                if (mapping.Status != 1 || (mapping.SiteId != -1 && !activeSiteSet.Contains(mapping.SiteId)))
                {
                    cleanedCount += organisationRepo.DeletePpeItemSiteMapping(mapping.Id, transaction);
                }
            }

            // Risk Assessment Types
            var raMappings = organisationRepo.GetRiskAssessmentTypeSiteMappings(orgId);
            foreach (var mapping in raMappings)
            {
                if (mapping.Status != 1 || (mapping.SiteId != -1 && !activeSiteSet.Contains(mapping.SiteId)))
                {
                    cleanedCount += organisationRepo.DeleteRiskAssessmentTypeSiteMapping(mapping.Id, transaction);
                }
            }

            // Safety Kaizen Categories
            var skMappings = organisationRepo.GetSafetyKaizenCategorySiteMappings(orgId);
            foreach (var mapping in skMappings)
            {
                if (mapping.Status != 1 || (mapping.SiteId != -1 && !activeSiteSet.Contains(mapping.SiteId)))
                {
                    cleanedCount += organisationRepo.DeleteSafetyKaizenCategorySiteMapping(mapping.Id, transaction);
                }
            }

            // Task Category-Location Mappings
            var taskMappings = organisationRepo.GetTaskCategoryLocationMappings(orgId);
            // Task category-location rows are filtered by SiteId and Status exactly like the site
            // mappings above.
            foreach (var mapping in taskMappings)
            {
                if (mapping.Status != 1 || (mapping.SiteId != -1 && !activeSiteSet.Contains(mapping.SiteId)))
                {
                    cleanedCount += organisationRepo.DeleteTaskCategoryLocationMapping(mapping.Id, transaction);
                }
            }

            // Work Permit Categories
            var wpMappings = organisationRepo.GetWorkPermitCategorySiteMappings(orgId);
            foreach (var mapping in wpMappings)
            {
                if (mapping.Status != 1 || (mapping.SiteId != -1 && !activeSiteSet.Contains(mapping.SiteId)))
                {
                    cleanedCount += organisationRepo.DeleteWorkPermitCategorySiteMapping(mapping.Id, transaction);
                }
            }

            // Site Module Associations
            var siteModuleMappings = organisationRepo.GetSiteModuleAssociationMappings(orgId);
            foreach (var mapping in siteModuleMappings)
            {
                // Site-module association rows use the same test: inactive, or bound to a site
                // missing from the active set.
                if (mapping.Status != 1 || (mapping.SiteId != -1 && !activeSiteSet.Contains(mapping.SiteId)))
                {
                    cleanedCount += organisationRepo.DeleteSiteModuleAssociationMapping(mapping.Id, transaction);
                }
            }

            // Category Configuration Sites
            var ccMappings = organisationRepo.GetCategoryConfigurationSiteMappings(orgId);
            foreach (var mapping in ccMappings)
            {
                if (mapping.Status != 1 || (mapping.SiteId != -1 && !activeSiteSet.Contains(mapping.SiteId)))
                {
                    cleanedCount += organisationRepo.DeleteCategoryConfigurationSiteMapping(mapping.Id, transaction);
                }
            }

            // The total covers every mapping table processed above.
            return cleanedCount;
        }

        /// <summary>
        /// Converts a category to "All Sites" (-1) when its mappings cover ALL active sites
        /// of the organisation; its existing mappings are replaced by a single "-1" record.
        /// </summary>
        private int ConvertAllSiteAssociationsToGlobal(int orgId, MySqlTransaction transaction)
        {
            // Counts categories changed to -1, not database rows. Each sub-method adds one per
            // category it converts.
            int convertedCount = 0;
            var organisationRepo = new OrganisationRepo(_conn);
            var ptwRepo = new PtwRepo(_conn);

            // First, get active sites
            var activeSiteIds = ptwRepo.GetActiveSitesByOrganisationId(orgId);
            // This guard is needed. With an empty active set, All() in each sub-method would be
            // true for every group, and every category would be rewritten to -1.
            if (activeSiteIds == null || activeSiteIds.Count == 0)
            {
                return 0; // No active sites, nothing to convert
            }
            // One set is built here and shared by all the sub-methods, so every category type is
            // checked against the same snapshot of active sites.
            var activeSiteSet = new HashSet<int>(activeSiteIds);

            // The sub-methods run one after another on the same transaction. A failure in any one
            // leaves the earlier conversions pending for the caller to commit or roll back.
            convertedCount += ConvertAuditTypes(orgId, activeSiteSet, transaction);
            convertedCount += ConvertHealthTypes(orgId, activeSiteSet, transaction);
            convertedCount += ConvertIncidentCategories(orgId, activeSiteSet, transaction);
            convertedCount += ConvertInvestigationCategories(orgId, activeSiteSet, transaction);
            convertedCount += ConvertInspectionTypes(orgId, activeSiteSet, transaction);
            convertedCount += ConvertMocCategories(orgId, activeSiteSet, transaction);
            convertedCount += ConvertPmcSetups(orgId, activeSiteSet, transaction);
            convertedCount += ConvertPpeItems(orgId, activeSiteSet, transaction);
            convertedCount += ConvertRiskAssessmentTypes(orgId, activeSiteSet, transaction);
            convertedCount += ConvertSafetyKaizenCategories(orgId, activeSiteSet, transaction);
            convertedCount += ConvertTaskCategories(orgId, activeSiteSet, transaction);
            convertedCount += ConvertWorkPermitCategories(orgId, activeSiteSet, transaction);
            convertedCount += ConvertSiteModuleAssociations(orgId, activeSiteSet, transaction);
            convertedCount += ConvertCategoryConfigurationSites(orgId, activeSiteSet, transaction);


            return convertedCount;
        }

        // Private sub-methods for each category type
        private int ConvertAuditTypes(int orgId, HashSet<int> activeSiteSet, MySqlTransaction transaction)
        {
            // Each sub-method creates its own repository on the shared connection and follows the
            // same steps: read, group by CategoryId, test coverage, replace.
            int converted = 0;
            var orgRepo = new OrganisationRepo(_conn);

            var mappings = orgRepo.GetAuditTypeSiteMappingsForConversion(orgId);
            // GroupBy is deferred and is evaluated once, when the foreach below enumerates it.
            var auditGroups = mappings.GroupBy(g => g.CategoryId); 
            
            foreach (var group in auditGroups)
            {
                var mappedSites = new HashSet<int>(group.Select(x => x.SiteId));
                // Coverage is a superset test: sites mapped beyond the active ones don't block
                // conversion. Example with active {3,7}: category 12 mapped to {3,7,9} converts,
                // while category 15 mapped to {3} is left alone.
                bool hasAllActiveSites = activeSiteSet.All(siteId => mappedSites.Contains(siteId));
                
                if (hasAllActiveSites)
                {
                    // The delete comes before the insert, so the new -1 row is written after the
                    // category's existing rows are removed, matching the replacement described in
                    // the summary. Only group.Key is passed, not orgId.
                    orgRepo.DeleteAuditTypeMappingsByCategoryId(group.Key, transaction);
                    orgRepo.InsertAuditTypeAllSitesMapping(group.Key, transaction);
                    
                    // Incremented once per converted category, however many site rows it replaced.
                    converted++;
                    LogInfo($"Converted Audit Type {group.Key} to All Sites (-1)", null, "ConvertAuditTypes");
                }
            }
            return converted;
        }


        private int ConvertHealthTypes(int orgId, HashSet<int> activeSiteSet, MySqlTransaction transaction)
        {
            int converted = 0;
            var orgRepo = new OrganisationRepo(_conn);

            var mappings = orgRepo.GetHealthTypeSiteMappingsForConversion(orgId);
            // Health type groups are keyed by CategoryId and tested the same way as audit types.
            var groups = mappings.GroupBy(g => g.CategoryId); 
            
            foreach (var group in groups)
            {
                var mappedSites = new HashSet<int>(group.Select(x => x.SiteId));
                // All() stops at the first active site not found in mappedSites. A group missing
                // even one active site is left unchanged.
                bool hasAllActiveSites = activeSiteSet.All(siteId => mappedSites.Contains(siteId));
                
                if (hasAllActiveSites)
                {
                    orgRepo.DeleteHealthTypeMappingsByCategoryId(group.Key, transaction);
                    orgRepo.InsertHealthTypeAllSitesMapping(group.Key, transaction);
                    
                    converted++;
                    LogInfo($"Converted Health Type {group.Key} to All Sites (-1)", null, "ConvertHealthTypes");
                }
            }
            return converted;
        }

        private int ConvertIncidentCategories(int orgId, HashSet<int> activeSiteSet, MySqlTransaction transaction)
        {
            int converted = 0;
            var orgRepo = new OrganisationRepo(_conn);

            var mappings = orgRepo.GetIncidentCategorySiteMappingsForConversion(orgId);
            // A group whose only row has SiteId -1 builds the set {-1}. Against active sites {3,7}
            // the test fails, so that category is not rewritten.
            var groups = mappings.GroupBy(g => g.CategoryId);
            
            foreach (var group in groups)
            {
                // The test reads only SiteId. Status is not checked during conversion, unlike the
                // cleanup pass.
                var mappedSites = new HashSet<int>(group.Select(x => x.SiteId));
                bool hasAllActiveSites = activeSiteSet.All(siteId => mappedSites.Contains(siteId));
                
                if (hasAllActiveSites)
                {
                    orgRepo.DeleteIncidentCategoryMappingsByCategoryId(group.Key, transaction);
                    orgRepo.InsertIncidentCategoryAllSitesMapping(group.Key, transaction);
                    
                    converted++;
                    LogInfo($"Converted Incident Category {group.Key} to All Sites (-1)", null, "ConvertIncidentCategories");
                }
            }
            return converted;
        }

        private int ConvertInvestigationCategories(int orgId, HashSet<int> activeSiteSet, MySqlTransaction transaction)
        {
            int converted = 0;
            var orgRepo = new OrganisationRepo(_conn);

            var mappings = orgRepo.GetInvestigationCategorySiteMappingsForConversion(orgId);
            var groups = mappings.GroupBy(g => g.CategoryId);
            
            foreach (var group in groups)
            {
                // Duplicate rows for the same site collapse in the HashSet, so a site listed twice
                // still counts once toward coverage.
                var mappedSites = new HashSet<int>(group.Select(x => x.SiteId));
                bool hasAllActiveSites = activeSiteSet.All(siteId => mappedSites.Contains(siteId));
                
                if (hasAllActiveSites)
                {
                    // These delete and insert calls take the caller's transaction, so a later
                    // rollback restores the category's original site rows.
                    orgRepo.DeleteInvestigationCategoryMappingsByCategoryId(group.Key, transaction);
                    orgRepo.InsertInvestigationCategoryAllSitesMapping(group.Key, transaction);
                    
                    converted++;
                    LogInfo($"Converted Investigation Category {group.Key} to All Sites (-1)", null, "ConvertInvestigationCategories");
                }
            }
            return converted;
        }

        private int ConvertInspectionTypes(int orgId, HashSet<int> activeSiteSet, MySqlTransaction transaction)
        {
            int converted = 0;
            var orgRepo = new OrganisationRepo(_conn);

            var mappings = orgRepo.GetInspectionTypeSiteMappingsForConversion(orgId);
            // Inspection type mappings are grouped by CategoryId like the other categories above.
            var groups = mappings.GroupBy(g => g.CategoryId); 
            
            foreach (var group in groups)
            {
                var mappedSites = new HashSet<int>(group.Select(x => x.SiteId));
                bool hasAllActiveSites = activeSiteSet.All(siteId => mappedSites.Contains(siteId));
                
                if (hasAllActiveSites)
                {
                    // The delete and insert pair again turns full coverage into a single All Sites
                    // row for this inspection type.
                    orgRepo.DeleteInspectionTypeMappingsByCategoryId(group.Key, transaction);
                    orgRepo.InsertInspectionTypeAllSitesMapping(group.Key, transaction);
                    
                    converted++;
                    LogInfo($"Converted Inspection Type {group.Key} to All Sites (-1)", null, "ConvertInspectionTypes");
                }
            }
            return converted;
        }

        private int ConvertMocCategories(int orgId, HashSet<int> activeSiteSet, MySqlTransaction transaction)
        {
            int converted = 0;
            var orgRepo = new OrganisationRepo(_conn);

            // MOC category mappings follow the same read, group, test and replace sequence.
            var mappings = orgRepo.GetMocCategorySiteMappingsForConversion(orgId);
            var groups = mappings.GroupBy(g => g.CategoryId);
            
            foreach (var group in groups)
            {
                var mappedSites = new HashSet<int>(group.Select(x => x.SiteId));
                bool hasAllActiveSites = activeSiteSet.All(siteId => mappedSites.Contains(siteId));
                
                if (hasAllActiveSites)
                {
                    orgRepo.DeleteMocCategoryMappingsByCategoryId(group.Key, transaction);
                    orgRepo.InsertMocCategoryAllSitesMapping(group.Key, transaction);
                    
                    converted++;
                    // One info log line is written per converted category, naming its id.
                    LogInfo($"Converted MOC Category {group.Key} to All Sites (-1)", null, "ConvertMocCategories");
                }
            }
            return converted;
        }

        private int ConvertPmcSetups(int orgId, HashSet<int> activeSiteSet, MySqlTransaction transaction)
        {
            int converted = 0;
            var orgRepo = new OrganisationRepo(_conn);

            var mappings = orgRepo.GetPmcSetupSiteMappingsForConversion(orgId);
            // PMC setup mappings are grouped by the CategoryId field, as in the other sub-methods.
            var groups = mappings.GroupBy(g => g.CategoryId); 
            
            foreach (var group in groups)
            {
                var mappedSites = new HashSet<int>(group.Select(x => x.SiteId));
                bool hasAllActiveSites = activeSiteSet.All(siteId => mappedSites.Contains(siteId));
                
                if (hasAllActiveSites)
                {
                    // The delete and insert again go through the caller's transaction for this PMC
                    // setup.
                    orgRepo.DeletePmcSetupMappingsByCategoryId(group.Key, transaction);
                    orgRepo.InsertPmcSetupAllSitesMapping(group.Key, transaction);
                    
                    converted++;
                    LogInfo($"Converted PMC Setup {group.Key} to All Sites (-1)", null, "ConvertPmcSetups");
                }
            }
            return converted;
        }

        private int ConvertPpeItems(int orgId, HashSet<int> activeSiteSet, MySqlTransaction transaction)
        {
            int converted = 0;
            var orgRepo = new OrganisationRepo(_conn);

            var mappings = orgRepo.GetPpeItemSiteMappingsForConversion(orgId);
            // PPE item mappings are grouped per CategoryId for the coverage test.
            var groups = mappings.GroupBy(g => g.CategoryId);
            
            foreach (var group in groups)
            {
                var mappedSites = new HashSet<int>(group.Select(x => x.SiteId));
                bool hasAllActiveSites = activeSiteSet.All(siteId => mappedSites.Contains(siteId));
                
                if (hasAllActiveSites)
                {
                    // A PPE item that covers every active site ends with only its All Sites row.
                    orgRepo.DeletePpeItemMappingsByCategoryId(group.Key, transaction);
                    orgRepo.InsertPpeItemAllSitesMapping(group.Key, transaction);
                    
                    converted++;
                    LogInfo($"Converted PPE Item {group.Key} to All Sites (-1)", null, "ConvertPpeItems");
                }
            }
            return converted;
        }

        private int ConvertRiskAssessmentTypes(int orgId, HashSet<int> activeSiteSet, MySqlTransaction transaction)
        {
            int converted = 0;
            var orgRepo = new OrganisationRepo(_conn);

            var mappings = orgRepo.GetRiskAssessmentTypeSiteMappingsForConversion(orgId);
            // Risk assessment type mappings use the same superset test against the shared active
            // set.
            var groups = mappings.GroupBy(g => g.CategoryId);
            
            foreach (var group in groups)
            {
                var mappedSites = new HashSet<int>(group.Select(x => x.SiteId));
                bool hasAllActiveSites = activeSiteSet.All(siteId => mappedSites.Contains(siteId));
                
                if (hasAllActiveSites)
                {
                    // The existing rows are replaced by one -1 row for this risk assessment type.
                    orgRepo.DeleteRiskAssessmentTypeMappingsByCategoryId(group.Key, transaction);
                    orgRepo.InsertRiskAssessmentTypeAllSitesMapping(group.Key, transaction);
                    
                    converted++;
                    LogInfo($"Converted Risk Assessment Type {group.Key} to All Sites (-1)", null, "ConvertRiskAssessmentTypes");
                }
            }
            return converted;
        }

        private int ConvertSafetyKaizenCategories(int orgId, HashSet<int> activeSiteSet, MySqlTransaction transaction)
        {
            int converted = 0;
            var orgRepo = new OrganisationRepo(_conn);

            var mappings = orgRepo.GetSafetyKaizenCategorySiteMappingsForConversion(orgId);
            // Safety kaizen category mappings follow the same sequence. Categories that are not
            // converted are left as they were.
            var groups = mappings.GroupBy(g => g.CategoryId);
            
            foreach (var group in groups)
            {
                var mappedSites = new HashSet<int>(group.Select(x => x.SiteId));
                bool hasAllActiveSites = activeSiteSet.All(siteId => mappedSites.Contains(siteId));
                
                if (hasAllActiveSites)
                {
                    // The delete and insert for this category also depend on the caller's commit.
                    orgRepo.DeleteSafetyKaizenCategoryMappingsByCategoryId(group.Key, transaction);
                    orgRepo.InsertSafetyKaizenCategoryAllSitesMapping(group.Key, transaction);
                    
                    converted++;
                    LogInfo($"Converted Safety Kaizen Category {group.Key} to All Sites (-1)", null, "ConvertSafetyKaizenCategories");
                }
            }
            return converted;
        }

        private int ConvertTaskCategories(int orgId, HashSet<int> activeSiteSet, MySqlTransaction transaction)
        {
            int converted = 0;
            var orgRepo = new OrganisationRepo(_conn);

            // Task category-location mappings expose CategoryId and SiteId, so they go through the
            // same coverage test as the site mappings.
            var mappings = orgRepo.GetTaskCategoryLocationMappingsForConversion(orgId);
            var groups = mappings.GroupBy(g => g.CategoryId);
            
            foreach (var group in groups)
            {
                var mappedSites = new HashSet<int>(group.Select(x => x.SiteId));
                bool hasAllActiveSites = activeSiteSet.All(siteId => mappedSites.Contains(siteId));
                
                if (hasAllActiveSites)
                {
                    // A task category that covers every active site is reduced to a single All
                    // Sites row.
                    orgRepo.DeleteTaskCategoryMappingsByCategoryId(group.Key, transaction);
                    orgRepo.InsertTaskCategoryAllSitesMapping(group.Key, transaction);
                    
                    converted++;
                    LogInfo($"Converted Task Category {group.Key} to All Sites (-1)", null, "ConvertTaskCategories");
                }
            }
            // The count of task categories converted adds to the total returned by
            // ConvertAllSiteAssociationsToGlobal.
            return converted;
        }
    }
}
