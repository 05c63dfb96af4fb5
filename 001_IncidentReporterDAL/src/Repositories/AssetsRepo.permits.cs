using System.Collections.Generic;
using System.Linq;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// The usage members IotDevicesBLL calls when devices are mapped to assets: the organisation's
    /// active usage units and the start readings stored as asset usage rows.
    /// </summary>
    public partial class AssetsRepo
    {
        public List<UsageUnitDBO> GetUsageUnitsByOrgId(int orgId)
        {
            return GetGroupedUsageUnitsByOrgId(new List<int> { orgId }).TryGetValue(orgId, out var units)
                ? units
                : new List<UsageUnitDBO>();
        }

        public int CreateMultipleAssetUsages(List<AssetsUsageDBO> usages)
        {
            if (usages == null || !usages.Any()) return 0;
            return ExecuteSql(@"INSERT INTO asset_usage (asset_id, organisation_id, asset_usage, unit_id, recorded_on, status)
                                VALUES (@AssetId, @OrganisationId, @AssetUsage, @UnitId, @RecordedOn, 1);", usages);
        }
    }
}
