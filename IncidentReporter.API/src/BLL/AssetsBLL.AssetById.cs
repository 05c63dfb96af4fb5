/*
 * Builds the full detail view of one asset in an organization and wraps it in a BaseResponse. It
 * loads the asset row, then fills its related data from the repository, from another BLL for IoT
 * devices, and from a second repository for the company name. The response starts as Fail and
 * becomes Success only after every load finishes. Any exception turns it into an Error with a
 * generic message and is logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;


namespace IncidentReporter.API.BLL
{
    public partial class AssetsBLL : BaseBLL
    {
        public async Task<BaseResponse> GetAssetByOrgIdAssetId(int orgId, int id)
        {
            // Starting as Fail lets the not-found branch return at once with only a message set.
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var asset = _repo.GetAssetByOrgIdAssetId(orgId, id);
                if (asset == null)
                {
                    response.Message = "Asset not found.";
                    return response;
                }
                // The asset's Id is read with .Value, so a row without an Id throws here and ends
                // as an Error response.
                asset.LocationIds = _repo.GetLocationsByAssetId(asset.Id.Value);
                asset.Projects = _repo.GetProjectsByAssetId(asset.Id.Value);
                // ProjectIds is derived from the projects loaded just above, so these two lines
                // must stay in this order.
                asset.ProjectIds = asset.Projects.Select(p => p.Id).ToList();
                asset.Incidents = _repo.GetIncidentsByAssetId(asset.Id.Value);
                asset.Tasks = _repo.GetTasksByAssetId(asset.Id.Value);
                ExtractTaskDetails(asset.Tasks);
                asset.Inspections = _repo.GetInspectionsByAssetId(asset.Id.Value);
                // Attachments are looked up by the id argument, and two entity types keep the
                // asset's own files apart from its associated documents.
                asset.Attachments = _repo.GetAssetAttachments(id, EntityType.Assets);
                asset.AssociatedAttachments = _repo.GetAssetAttachments(id, EntityType.AssetAssociatedDocuments);
                // A type id of 1 or null falls back to the default asset type, while any other
                // value, e.g. 5, is looked up for this organization.
                if (asset.AssetTypeId != 1 && asset.AssetTypeId != null)
                    asset.AssetType = _repo.GetAssetTypeByOrgIdAndAssetTypeId(orgId, asset.AssetTypeId.Value);
                else
                    asset.AssetType = _repo.GetDefaultAssetType().AssetType;

                if (asset != null)
                {
                    var assetMaintenance = _repo.GetAssetMaintenanceByOrgIdAndAssetId(orgId, asset.Id.Value);
                    if (assetMaintenance.Any())
                    {
                        var allAssetMaintenanceIds = assetMaintenance.Select(m => m.Id).ToList();
                        var allRoles = _repo.GetAssetMaintenanceRolesByAssetMaintenanceIds(allAssetMaintenanceIds, orgId);
                        var allUsers = _repo.GetAssetMaintenanceUsersByAssetMaintenanceIds(allAssetMaintenanceIds, orgId);

                        // Grouping turns role rows (7,2) and (7,3) into the entry 7 → [2,3], so
                        // each maintenance record is matched without a query per record.
                        var rolesLookup = allRoles.GroupBy(r => r.AssetMaintenanceId).ToDictionary(g => g.Key, g => g.Select(r => r.RoleId).ToList());
                        var usersLookup = allUsers.GroupBy(r => r.AssetMaintenanceId).ToDictionary(g => g.Key, g => g.Select(r => r.UserId).ToList());

                        foreach (var m in assetMaintenance)
                        {
                            // Records with no roles or users get empty lists rather than null.
                            m.RoleIds = rolesLookup.TryGetValue(m.Id, out var roles) ? roles : new List<int>();
                            m.AssignedToUsers = usersLookup.TryGetValue(m.Id, out var users) ? users : new List<int>();
                        }
                    }

                    asset.AssetMaintenance = assetMaintenance;
                    asset.CompanyName = asset.CompanyId == null? null : new PtwRepo(_conn).GetCompanyName(asset.CompanyId);
                    asset.UsageMaintenance =  _repo.GetUsageMaintenanceByOrgIdAndAssetId(orgId,asset.Id.Value);
                    asset.AssociatedIotDevices = await _iotDevicesBll.GetDevicesByAssetId(orgId, asset.Id.Value);

                    var checks = await _repo.GetAssetChecksByAssetIdAsync(asset.Id.Value);
                    // Blank checks leave Checks unset, and text that is not valid JSON makes Parse
                    // throw, which is caught below.
                    if (checks != null && !string.IsNullOrWhiteSpace(checks.Checks))
                    {
                        asset.Checks = Newtonsoft.Json.Linq.JToken.Parse(checks.Checks);
                    }
                }

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    Asset = asset
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetAssetByOrgIdAssetId");
            }

            return response;
        }
    }
}
