/*
 * Creates a permit to work and its child permits inside one database transaction, then announces
 * them on message queues. Create first reads the next short code sequence, the organisation and
 * the template. It refuses a parent-linked request when the template has a works type with neither
 * a company nor a user email. Otherwise it clamps the duration and stores the permit, its pins and
 * its custom field answers, then makes one child permit per works type. The ignoreAuthoriserEmail
 * flag gathered while building children goes to every child notification. The private helpers only
 * shape anonymous payloads for rabbitMqPublisher, and all publishing happens before the commit.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Transactions;
using Amazon.Runtime.Internal.Util;
using Twilio.Jwt.AccessToken;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using NLog;
using RestSharp;
using CompanyDBO = IncidentReporter.DAL.Models.CompanyDBO;
using System.Threading.Tasks;
using IncidentReporter.API.Controllers;
using Newtonsoft.Json;

namespace IncidentReporter.API.BLL
{
    public sealed partial class PtwBLL : BaseBLL
	{
        /// <summary>
        /// Creates a permit, its site map pins, custom field answers and one child permit per works
        /// type, then queues board notifications. Everything runs inside one transaction that is
        /// committed only on the valid path; the response is marked successful only on that path.
        /// </summary>
        public async Task<BaseResponse> Create(CreatePermitToWorkDBO permitToWork, int organisationId) 
        {
            var response = new BaseResponse();
            using(var dataAccess = new DataAccess())
            using(var dl = new PtwDAL(dataAccess))
            {
                await dataAccess.OpenAsync();
                // The transaction begins before any read. It is committed only at the end of the
                // valid branch, so the invalid branch returns without calling Commit.
                var transaction = dataAccess.BeginTransaction();
                // The parent's permit number is sc + 1. For example, sc 41 gives 42, which is used
                // both in the short code and when the permit is stored.
                var sc = await dl.GetNextPtwShortCodeSequences();
                var organisation = await dataAccess.OrganisationDAL.GetForWebAsync(organisationId);
                var organisationPref = await dataAccess.OrganisationPreferencesDAL.GetByOrganisationId(organisationId);
                // Later steps read templateId through .Value and (int) casts, which throw if it is
                // null, so a template must resolve here.
                var templateId = await dl.GetTemplateIdAsync(permitToWork.ParentPtwId);
                var ignoreAuthoriserEmail = false;
                var InValidRequest = false;
                // The check runs only when ParentPtwId is above zero. A single works type whose
                // company name and user email are both null or whitespace is enough to mark the
                // whole request invalid.
                if (permitToWork.ParentPtwId != null && permitToWork.ParentPtwId > 0)
                {

                    var wtype = await dl.GetWorksTypeChildren(templateId.Value);
                    if (wtype.Any(c => string.IsNullOrWhiteSpace(c.CompanyName) && string.IsNullOrWhiteSpace(c.UserEmail)))
                    {
                        InValidRequest = true;
                    }
                }

                
                if (InValidRequest == false)
                {
                    var refs = new List<string>();
                    var children = new List<int>();
                    int permitNumber = sc + 1;

                    // Without a site permit the single short code carries only the number and the
                    // organisation code, with no prefix.
                    if (permitToWork.SitePermitId == null)
                    {
                        permitToWork.ShortCodes = new List<ShortCodesDTO>(){
                        new ShortCodesDTO()
                        {
                            IncidentNumber = permitNumber,
                            OrganisationName = organisation.Code
                        }
                    };

                    }
                    else
                    {
                        var reference = new ShortCodesDTO()
                        {
                            IncidentNumber = permitNumber,
                            OrganisationName = organisation.Code
                        };

                        
                        
                        // Int32.Parse throws on a non-numeric SitePermitId, and the (int)newSP
                        // cast throws if no permit is found for it.
                        int? newSP = await dl.GetPermitFromSitePermit(Int32.Parse(permitToWork.SitePermitId));
                        PtwCustomField cf = await dl.GetInductionTypeCustomStatusAsync((int)newSP);
                        if (cf != null)
                        {
                            string induction = cf.Name;
                            // The match is exact and case-sensitive. Any other name, or no custom
                            // field at all, leaves PrefixCode unset.
                            switch (induction.ToString())
                            {
                                case "Ryde Site Induction":
                                    reference.PrefixCode = "RSC";
                                    break;
                                case "Hornsby Site Induction":
                                    reference.PrefixCode = "HSC";
                                    break;
                            }
                        }
                        permitToWork.ShortCodes = new List<ShortCodesDTO>() { reference };
                    }

                    string subDBQuery = "SELECT os.MaxSelfIssue FROM `organisationpreferences` os inner join organisation o on o.Id = os.OrganisationId WHERE OrganisationId = @OrganisationId";
                    // The scalar is taken with `as string`, so a result that is not a string
                    // becomes null, and int.Parse then throws ArgumentNullException.
                    int maxSelfIssue = int.Parse(DbController.ExecuteScalar(subDBQuery, new System.Collections.Generic.List<MySqlParameter> { new MySqlParameter("@OrganisationId", organisationId) }) as string);
                    var max_d = await dl.GetMaxDurationAsync((int)templateId);


                    // The template maximum is applied first. For example, a requested 10 with
                    // max_d 7 becomes 7.
                    if ( permitToWork.Duration > max_d){
                        permitToWork.Duration = max_d;
                    }
                    // Continuing the example for a self-issuing organisation with maxSelfIssue 5:
                    // the clamped 7 exceeds 5, so the settings lookup decides whether it drops to
                    // 5.
                    if (organisation.IsPtwSelfIssuedAndUnlimited == true)
                    {
                        if(permitToWork.Duration > maxSelfIssue)
                        {
                            // The inner select finds the organisation's settings row only when its
                            // IsSubIndustry is below 3. Otherwise the outer query has nothing to
                            // match.
                            string maxSelfIssueCheck = "SELECT os.IsSubIndustry From organisation o inner join organisationsettings os on os.Id = o.OrganisationSettingsId WHERE OrganisationSettingsId = (SELECT os.Id From organisation o inner join organisationsettings os on os.Id = o.OrganisationSettingsId WHERE o.Id = @organisationId AND os.IsSubIndustry < 3)";
                            var maxSelfIssueCheckVal = DbController.ExecuteScalar(maxSelfIssueCheck, new System.Collections.Generic.List<MySqlParameter> { new MySqlParameter("@organisationId", organisationId) });
                            // A null result, meaning no qualifying settings row, caps the duration
                            // at maxSelfIssue. Any returned value keeps the template-clamped
                            // duration.
                            if (maxSelfIssueCheckVal == null)
                            {
                                permitToWork.Duration = maxSelfIssue;
                            }
                        }
                    }
                    else
                    {
                        // Organisations that do not self-issue always get the template maximum,
                        // even for a shorter request. For example, a requested 3 with max_d 7
                        // becomes 7.
                        permitToWork.Duration = max_d;

                    }

                    // The new id is written back onto permitToWork because the pins, answers,
                    // children and notifications below all key on it.
                    permitToWork.Id = await dl.CreatePermitToWorkAsync(permitToWork, organisationId, sc + 1);

                    if (permitToWork.SiteMarkers != null)
                    {
                        foreach (var siteMarker in permitToWork.SiteMarkers)
                        {
                            // Each pin becomes its own marker record holding one pin. A site
                            // marker with three pins yields three records on the same image, saved
                            // in one CreateAsync call per site marker.
                            var markers = siteMarker.Pins.Select(pin => new SiteMarkerDBO()
                            {
                                EntityType = SiteMarkerEntityType.PermitToWork,
                                EntityId = permitToWork.Id.Value,
                                SiteImageId = siteMarker.SiteImageId,
                                CreatedOn = DateTime.UtcNow,
                                Pins = new List<Pin>()
                                {
                                    new Pin()
                                    {
                                        XCoord = pin.XCoord,
                                        YCoord = pin.YCoord
                                    }
                                }
                            }).ToList();
                            await dataAccess.SiteMarkerDAL.CreateAsync(markers);
                        }
                    }

                    // These lists are put in DisplayOrder before use. A null list stays null.
                    permitToWork.CompanyConfigurable = permitToWork.CompanyConfigurable != null ? permitToWork.CompanyConfigurable.OrderBy(cc => cc.DisplayOrder).ToList() : null;
                    // The (int) cast throws if PtwStatusTypeId is null. The returned status name
                    // is kept on the permit and compared case-insensitively below to decide on
                    // board notifications.
                    var authorised = await dl.GetAuthorisedStatus((int) permitToWork.PtwStatusTypeId);
                    Console.WriteLine($"Status is {authorised}");
                    permitToWork.Status = authorised;
                    permitToWork.WorksTypeChildren = permitToWork.WorksTypeChildren != null ? permitToWork.WorksTypeChildren.OrderBy(cc => cc.DisplayOrder).ToList() : null;
                    permitToWork.CreatePtwJourney = permitToWork.CreatePtwJourney != null ? permitToWork.CreatePtwJourney.OrderBy(cc => cc.DisplayOrder).ToList() : null;
                    var temps = permitToWork.CustomStatuses;
                    await dl.BulkSavePtwCustomFieldAnswerAsync((int)permitToWork.Id, temps);
                    if (permitToWork.WorksTypeChildren != null)
                    {

                        foreach (var wtype in permitToWork.WorksTypeChildren)
                        {
                            // Each child's permit number comes from its master works type lookup,
                            // not from the parent's sequence.
                            var childRefId = await dl.GetWorksTypePTWWorksType((int)wtype.MasterPtwWorksTypeId);
                            var site = await dataAccess.SiteDAL.GetAsync(organisationId, (int)permitToWork.SiteId);
                            // For example, a site code "AB" gives the prefix "-AB". No site found
                            // gives an empty prefix.
                            var prefixCode = site != null ? $"-{site.Code}" : "";


                            var childRef = await dl.CreateShortCode((int)childRefId, prefixCode);

                            var childPermitToWork = new CreatePermitToWorkDBO();
                            childPermitToWork.Duration = wtype.Duration;
                            childPermitToWork.PtwTemplateId = (int)templateId;
                            // This is the smallest value SqlDateTime allows, which a SQL datetime
                            // column can hold where DateTime.MinValue cannot.
                            childPermitToWork.TimeRequested = SqlDateTime.MinValue.Value;
                            childPermitToWork.ParentPtwId = permitToWork.Id;
                            childPermitToWork.ShortCode = childRef;
                            childPermitToWork.IsBypass = permitToWork.IsBypass;
                            childPermitToWork.PermitNumber = (int)childRefId;
                            childPermitToWork.SiteId = permitToWork.SiteId;
                            childPermitToWork.SiteName = permitToWork.SiteName;
                            childPermitToWork.PtwStatusTypeId = permitToWork.PtwStatusTypeId;
                            childPermitToWork.ExtraControls = permitToWork.ExtraControls;
                            childPermitToWork.Responses = new List<PtwResponseConfigDBO>();
                            if (wtype.CustomStatuses != null)
                                childPermitToWork.CustomStatuses = wtype.CustomStatuses;

                            var maleList = new List<int?>();

                            // The placeholder is matched in lowercase, so "Select Job Role" is
                            // treated as no role.
                            if (!string.IsNullOrWhiteSpace(wtype.JobRole) && wtype.JobRole.ToLower() == "select job role")
                            {
                                wtype.JobRole = null;
                            }
                            // Only a child without a job role triggers the search-board update. A
                            // role with no matching authorisers publishes nothing here and leaves
                            // the profile list empty.
                            if (!string.IsNullOrEmpty(wtype.JobRole))
                            {
                                var authorisers = await dataAccess.OrganisationRoleDAL.getAuthoriserIDsByName(organisationId, wtype.JobRole);

                                if (authorisers != null && authorisers.Any())
                                {
                                    // For example, authoriser ids 4 and 9 end up as PtwProfileIds
                                    // "4,9".
                                    maleList = authorisers.Select(a => (int?) a.Id).ToList();
                                    // A null UserEmail on the works type matches no authoriser; a
                                    // null authoriser Email throws. A match sets ignoreAuthoriserEmail
                                    // for every notification after this point, not just this
                                    // child's.
                                    var auth = wtype.UserEmail == null ? null : authorisers.Find(a => a.Email.ToLower() == wtype.UserEmail.ToLower());

                                    if (auth != null)
                                    {
                                        childPermitToWork.PtwAuthorisedById = auth.Id;
                                        ignoreAuthoriserEmail = true;
                                    }
                                }
                            }
                            else
                            {
                                child_board_send_authorise_controller(templateId, (int)childRefId, organisationId, childRef);
                            }

                            // An empty list is stored as null rather than an empty string.
                            childPermitToWork.PtwProfileIds = maleList.Any() ? string.Join(",", maleList) : null;
                            childPermitToWork.Id = await dl.CreatePermitToWorkAsync(childPermitToWork, organisationId, (int)childRefId);
                            childPermitToWork.OrganisationName = organisation.Code;
                            refs.Add(childRef);
                            // Only children that came back with an id are queued for
                            // notifications. The short code is recorded either way.
                            if (childPermitToWork.Id != null)
                                children.Add((int)childPermitToWork.Id);


                        }
                        permitToWork.WorksTypeChildren = null;
                    }

                    // When any child was stored, the parent-level approve message below is not
                    // sent. Each child gets its own notifications carrying the flag as it stood
                    // after the last child.
                    if (children.Count > 0)
                    {
                        foreach (var child in children)
                        {
                            child_send_controller(templateId, child, organisationId, permitToWork.SiteId, ignoreAuthoriserEmail);
                        }

                    }
                    else
                    {

                        var refId = templateId;
                        var settingsDbQuery = DbController.DbQueryParam(
                            "SELECT os.MobilePtwBoardVisiblePermits From organisation o inner join organisationsettings os on os.Id = o.OrganisationSettingsId WHERE o.Id = @organisationId",
                            new System.Collections.Generic.List<MySqlParameter>
                            {new MySqlParameter("@organisationId", organisationId)});

                        // The (int) unboxing cast throws if the setting comes back null or as a
                        // type other than int.
                        int organisationSetting = (int)settingsDbQuery;
                        // The mobile section is looked up by an id equal to templateId, within the
                        // organisation and device type 3.
                        string _query = "SELECT MobileSectionTypeId FROM `mobilesections` WHERE OrganisationId = @organisationId AND Id = @refId AND MobileTypeId = @mobileDeviceType";
                        var _param = new List<MySqlParameter>
                        {
                            new MySqlParameter("@refId", refId),
                            new MySqlParameter("@mobileDeviceType", 3),
                            new MySqlParameter("@organisationId", organisationId)
                        };

                        // `as int?` turns a missing row or a non-int value into null, which fails
                        // the check below, so nothing is published.
                        var reportID = (DbController.QueryValueParam(_query, _param) as int?);
                        if (reportID == 4)
                        {
                            var setting = organisationSetting;
                            // Settings 0 and 1 publish only for "approved", and 2 also publishes
                            // for "signed off". For example, a status "Signed Off" publishes under
                            // 2 but not under 1. Any other setting value publishes nothing.
                            switch (setting)
                            {
                                case 0:
                                    if (permitToWork.Status.ToLower() == "approved")
                                    {
                                        board_send_approve_controller(permitToWork, templateId, organisationId,
                                            ignoreAuthoriserEmail);
                                    }

                                    break;

                                case 1:
                                    if (permitToWork.Status.ToLower() == "approved")
                                    {
                                        board_send_approve_controller(permitToWork, templateId, organisationId,
                                            ignoreAuthoriserEmail);
                                    }

                                    break;

                                case 2:
                                    if (permitToWork.Status.ToLower() == "approved" || permitToWork.Status.ToLower() == "signed off")

                                    {
                                        board_send_approve_controller(permitToWork,
                                            templateId,
                                            organisationId,
                                            ignoreAuthoriserEmail);
                                    }

                                    break;
                            }
                        }
                    }

                    // All queue messages for this request have been handed to the publisher before
                    // this commit runs.
                    transaction.Commit();
                }
                else
                {
                    response.Message = "Works Type must be associated with a Company";
                }
                // On the invalid branch, Id is whatever the caller sent, since nothing was stored.
                // PermitNumber reads the input's ShortCode property, not the ShortCodes list built
                // above.
                var result = new
                {
                    UUID = permitToWork.Id, 
                    PermitNumber = permitToWork.ShortCode
                };
                response.Payload = result;
                // The message text is set only on the invalid branch, and success mirrors that
                // same flag.
                response.IsSuccessful = !InValidRequest;
                return response;
            }
		}

        /// <summary>
        /// Publishes one createPtw message for the parent on the board_send_approve_ptw key. It
        /// includes the site id and the authoriser-email flag so consumers can place the permit and
        /// decide on emails.
        /// </summary>
        private void board_send_approve_controller(CreatePermitToWorkDBO permitToWork, int? templateId, int organisationId, bool ignoreAuthoriserEmail)
        {
            var mobileData1 = new
            {
                method = "createPtw",
                data = new
                {
                    ptwId = permitToWork.Id,
                    refId = templateId,
                    orgId = organisationId,
                    siteId = permitToWork.SiteId,
                    ignoreAuthoriserEmails = ignoreAuthoriserEmail
                }
            };
            rabbitMqPublisher.routingKeyAndData("board_send_approve_ptw", mobileData1);
        }

        /// <summary>
        /// Publishes an UpdateSearchBoard message on upd_search_board, using the child's short code
        /// as the search string, the organisation, refId 0, empty breadcrumbs and historyAction 1.
        /// </summary>
        private void child_board_send_authorise_controller(int? templateId, int? childRef, int organisationId, string childRefName)
        {
            var mobileData1 = new
            {
                method = "UpdateSearchBoard",
                data = new
                {
                    searchString = childRefName,
                    refId = 0,
                    orgId = organisationId,
                    breadCrumbs = "",
                    historyAction = 1,

                }
            };
            rabbitMqPublisher.routingKeyAndData("upd_search_board", mobileData1);

        }
        /// <summary>
        /// Builds two createPtw payloads for one child permit id. The first has no site. The second
        /// adds the site and marks the status as child and the work type as parent.
        /// </summary>
        private void child_send_controller(int? templateId, int? childRef, int organisationId, int? siteId, bool ignoreAuthoriserEmail = false)
        {

            var mobileData3 = new
            {
                method = "createPtw",
                data = new
                {
                    ptwId = childRef,
                    refId = templateId,
                    orgId = organisationId,
                    ignoreAuthoriserEmails = ignoreAuthoriserEmail
                }
            };

            var mobileData4 = new
            {
                method = "createPtw",
                data = new
                {
                    ptwId = childRef,
                    refId = templateId,
                    orgId = organisationId,
                    siteId = siteId,
                    ignoreAuthoriserEmail = ignoreAuthoriserEmail,
                    status = "child",
                    workType = "parent"
                }
            };

            // The four publishes alternate the payloads: the approve keys get the site-less
            // payload, and the authorise keys get the one with site and status, first for the ptw
            // keys and then for the child keys.
            rabbitMqPublisher.routingKeyAndData("board_send_approve_ptw", mobileData3);
            rabbitMqPublisher.routingKeyAndData("board_send_authorise_ptw", mobileData4);
            rabbitMqPublisher.routingKeyAndData("board_send_approve_child", mobileData3);
            rabbitMqPublisher.routingKeyAndData("board_send_authorise_child", mobileData4);
        }
    }
}
