/*
 * Builds a safety alert identifier for an organisation, site and category. Each of the three is
 * loaded from its repository, and an InvalidOperationException is thrown when any of them is
 * missing. The identifier joins a module prefix, the organisation and site short codes, a category
 * code and the two-digit UTC year with slashes. It then adds a five-digit serial chosen against
 * the identifiers the organisation already has.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.SafetyAlerts;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using System;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using OfficeOpenXml;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace IncidentReporter.API.BLL
{
    public partial class SafetyAlertsBll : BaseBLL
    {
        public async Task<string> GenerateUIDAsync(int orgId, int? siteId, int categoryId)
        {
            var org = await new OrganisationRepo(_connectionString).GetOrgById(orgId).ConfigureAwait(false);

            if (org == null)
                throw new InvalidOperationException("Organisation not found.");
            var siteRepo = new IncidentsRepo(_connectionString);
            // A null siteId is looked up as id 0, so an alert without a site still needs a
            // location row for 0, or it fails with "Site not found."
            var location = siteRepo.GetLocationByOrgIdAndId(orgId, siteId ?? 0);
            if (location == null)
                throw new InvalidOperationException("Site not found.");
            var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Safety Alerts");
            // The organisation's custom name for the module, not the fixed module name, is what
            // feeds the identifier prefix.
            string moduleName = new TaltetorRepo(_connectionString).GetCustomNameForModuleByModuleName(orgId, "Safety Alerts");

            var category = await new CategoryConfigurationsRepo(_connectionString).GetCategoryConfigurationByIdAsync(orgId, moduleId, categoryId).ConfigureAwait(false);

            if (category == null)
                throw new InvalidOperationException("Category not found.");

            var orgCode = CleanUidPart(org.OrganisationShortCode, "ORG");
            var siteCode = CleanUidPart(location.SiteShortCode, "SITE");
            var categoryTypeCode = GenerateCategoryCode(category.Name);
            // The year comes from UTC. Near New Year, local time and the identifier's year can
            // differ.
            var yy = DateTime.UtcNow.ToString("yy");

            var baseUid = string.Join("/", GetSafetyAlertShortCodePrefix(moduleName), orgCode, siteCode, categoryTypeCode, yy);
            var existingUids = await _safetyAlertsRepo.GetExistingSafetyAlertUids(orgId).ConfigureAwait(false);
            var serial = GetNextUidSerial(existingUids, baseUid);
            // D5 zero-pads the serial, so 42 becomes "00042". Values above 99999 keep all their
            // digits rather than being cut.
            return $"{baseUid}/{serial:D5}";
        }
    }
}
