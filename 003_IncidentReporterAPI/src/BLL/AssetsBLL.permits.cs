using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// The AssetsBLL members its other parts call and no part declares: the organisation lookup, the asset record built
    /// from the asset form, and the task details of an asset's tasks.
    /// </summary>
    public partial class AssetsBLL
    {
        private Task<OrganisationDBO> GetOrganisation(int organisationId)
        {
            return new OrganisationRepo(_conn).GetOrgById(organisationId);
        }

        /// <summary>
        /// The asset record stored from the form's data: the form's fields in the organisation, its type resolved by
        /// name (created for the organisation when new) unless an id is given, by the current user.
        /// </summary>
        private AssetDBO GetAssetDetails(AssetDTO assetData, int organisationId)
        {
            return new AssetDBO
            {
                Id = assetData.Id,
                OrganisationId = organisationId,
                UniqueAssetId = assetData.UniqueAssetId?.Trim(),
                Name = assetData.Name?.Trim(),
                Brand = assetData.Brand,
                Model = assetData.Model,
                Description = assetData.Description,
                AssetTypeId = assetData.AssetTypeId ?? GetAssetTypeId(assetData.AssetType, organisationId),
                StartDate = assetData.StartDate,
                EndDate = assetData.EndDate,
                CompanyId = assetData.CompanyId,
                Latitude = assetData.Latitude,
                Longitude = assetData.Longitude,
                Location = assetData.Location,
                LocationIds = GetLocationsList(organisationId, assetData.IncidentLocations),
                CreatedBy = _currentUserDetails.CurentUserId,
                ModifiedBy = _currentUserDetails.CurentUserId
            };
        }

        /// <summary>
        /// Completes each task's details for the asset's view: a task stored without a title is shown under the first
        /// line of its description.
        /// </summary>
        private static void ExtractTaskDetails(List<TaskDTO> tasks)
        {
            foreach (var task in tasks ?? new List<TaskDTO>())
            {
                if (string.IsNullOrWhiteSpace(task.TaskTitle) && !string.IsNullOrWhiteSpace(task.TaskDescription))
                    task.TaskTitle = task.TaskDescription.Split('\n').First().Trim();
            }
        }
    }
}
