/*
 * Renders a visitor record with its checks to a PDF at the given file path and returns the boolean
 * result of PdfExportSwitchHelper. The visitor's timestamps are shifted into the organisation's
 * time zone, and the visitor's photo, if any, is added to the checks token. The target directory
 * is created before that token is handed to the renderer. A separate helper reads the
 * organisation's email footer from its additional settings.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading.Tasks;
using System.Web;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.VisitorManagement;


using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using DAL = IncidentReporter.DAL;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.API.Services;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using IncidentReporter.API.Controllers;

namespace IncidentReporter.API.BLL
{
    public partial class VisitorManagementBll : BaseBLL
    {
        public async Task<bool> CreateVisitorPdfWithCheckListAsync(VisitorManagementResponseDto visitor, int orgId, int visitorManagementId, string filePath, int moduleId, int? sectionId = null)
        {
            var orgRepo = new OrganisationRepo(_conn);
            var timeZone = orgRepo.GetTimeZoneByOrgId(orgId);
            // The converted times are written back onto the caller's DTO, so the caller sees local
            // times after this call.
            visitor.CreatedOn = TimeConverter.LocalTime(visitor.CreatedOn, timeZone);
            visitor.ModifiedOn = TimeConverter.LocalTime(visitor.ModifiedOn, timeZone);

            // A null token becomes an empty JObject, so the photo injection and the lookups below
            // always receive an object.
            var checksToken = InspectionV2JsReportPayloadBuilder.ToToken(visitor.Checks) ?? new JObject();
            string transitionHistory = await _visitorManagementRepo.GetTransitionHistoryAsync(visitorManagementId).ConfigureAwait(false);
            var organisation = await orgRepo.GetOrgById(orgId).ConfigureAwait(false);
            var orgBannerPath = organisation?.OrganisationBanner ?? string.Empty;
            var organisationName = organisation?.OrganisationName ?? string.Empty;
            var moduleCustomName = new TaltetorRepo(_conn).GetCustomNameForModuleByModuleName(orgId, "Visitor Management");
            if (string.IsNullOrWhiteSpace(moduleCustomName))
            {
                // A blank or whitespace custom name falls back to the default module name.
                moduleCustomName = "Visitor Management";
            }

            var visitorPhotoUrl = string.Empty;
            // The lookup runs only for a positive user id; a null or 0 id leaves the photo URL
            // empty.
            if (visitor.VisitorUserId.HasValue && visitor.VisitorUserId.Value > 0)
            {
                var usersRepo = new UsersRepo(_connectionString);
                var user = usersRepo.GetUserById(visitor.VisitorUserId.Value);
                if (!string.IsNullOrWhiteSpace(user?.Photo))
                {
                    visitorPhotoUrl = JsReportNormaliser.BuildMediaUrl(user.Photo);
                }
            }
            // The photo is added only when a media URL was built, which also requires the user to
            // have a non-blank Photo.
            if (!string.IsNullOrWhiteSpace(visitorPhotoUrl))
            {
                InjectVisitorPhotoAsSectionFile(checksToken, visitorPhotoUrl);
            }

            // The folder must exist before the renderer writes to filePath.
            string directoryPath = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            var userIdNameMap = UserAssociationMapBuilder.BuildForConfigChecksToken(checksToken, _connectionString);
            var moduleAssociationNameMap = await ModuleAssociationHelper.GetAssociatedEntityNamesFromChecksAsync(_connectionString, checksToken).ConfigureAwait(false);
            var associatedActionTrackers = await JsReportPdfExportHelper.GetAssociatedActionTrackersAsync(_connectionString, orgId, visitorManagementId, moduleId).ConfigureAwait(false);

            // The lambda returns the token built above, including any injected photo; sectionId
            // passes through and stays null when not supplied.
            var jsReportHandled = await PdfExportSwitchHelper.TryRenderPdfViaJsReportAsync(
                _connectionString,
                orgId,
                moduleId,
                visitor.CategoryId,
                () => Task.FromResult(checksToken),
                filePath,
                message => LogInfo(message, "GetPDFWithCheckListAsync"),
                ex => LogError(ex, null, "GetPDFWithCheckListAsync"),
                sectionId).ConfigureAwait(false);
            // The helper's result is returned unchanged; this method has no other way to render.
            return jsReportHandled;
        }
        
        private async Task<string> GetEmailFooterAsync(int orgId)
        {
            // Any exception from the organisation lookup or settings parsing is logged, and an
            // empty footer is returned instead.
            try
            {
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                return Utils.GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetEmailFooterAsync");
                return string.Empty;
            }
        }
    }
}
