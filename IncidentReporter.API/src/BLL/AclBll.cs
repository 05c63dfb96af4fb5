/*
 * Decides whether the current user described by a RequestParams may make a request, picking one
 * check per AuthType. Most checks first need a non-zero user id. When a licence is required, they
 * then need an active invoice, either for the requested organisation or for the user's
 * organisation list; a missing invoice is reported through isLicenseExpired. Only after that do
 * they test ownership, membership or role through AclRepo and UsersRepo. Authorise stores the
 * licence flag in a field before it dispatches, so the rule methods rely on it having run. Several
 * checks write the organisation lists they load back onto the RequestParams.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using NLog;
using System;
using System.Collections.Generic;

namespace IncidentReporter.API.BLL
{
    public class AclBll : BaseBLL
    {
        private AclRepo _repo;
        private string _connectionString;
        private Logger _logger = LogManager.GetCurrentClassLogger();
        private Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
        /// <summary>
        /// Set by each Authorise call and read by the rule methods. It starts false, so licence
        /// checks run only after Authorise has set it to true.
        /// </summary>
        private bool _isLicenseRequired;

        public AclBll(string connectionString)
        {
            _repo = new AclRepo(connectionString);
            _connectionString = connectionString;
        }

        /// <summary>
        /// Returns true only when the selected rule passes. An AuthType with no case, or any
        /// exception, yields false. isLicenseExpired ends true only when a rule refused because no
        /// active invoice was found.
        /// </summary>
        public bool Authorise(RequestParams reqParms, AuthType authType, out bool isLicenseExpired, bool isLicenseRequired = true)
        {
            isLicenseExpired = false;
            try
            {
                _isLicenseRequired = isLicenseRequired;
                switch (authType)
                {
                    case AuthType.RESOURCE_OWNER:
                        return AuthoriseResourceOwner(reqParms, out isLicenseExpired);

                    case AuthType.ORG_OWNER:
                        return AuthoriseOrgOwner(reqParms, out isLicenseExpired);

                    case AuthType.OWNED_ORGS:
                        return AuthoriseOwnedOrgs(reqParms, out isLicenseExpired);

                    case AuthType.OWNER_ORGS:
                        return AuthoriseOwnerOrgs(reqParms, out isLicenseExpired);

                    case AuthType.TOKEN_VALIDATION:
                        // Token validation only needs a resolved user id; no licence, ownership or
                        // role lookup is made.
                        return reqParms.CurentUserId > 0;

                    case AuthType.ORG_CONNECTED:
                        return AuthoriseConnectedOrgs(reqParms, out isLicenseExpired);
                    case AuthType.INCIDENT_OWNER:
                        return AuthoriseIncidentOwner(reqParms);
                    case AuthType.CONNECTED_ORGS:
                        return AuthoriseOrgsConnected(reqParms, out isLicenseExpired);
                    case AuthType.DIVISION_FIELDSTAFF:
                        return AuthoriseFieldStaff(reqParms);
                    case AuthType.ADMIN_ONLY:
                        return AuthoriseAdmin(reqParms);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and the request is denied by falling through to the
                // final false.
                LogError(ex, null, "Authorise");
            }

            return false;
        }

        public bool AuthoriseResourceOwner(RequestParams reqParms, out bool isLicenseExpired)
        {
            isLicenseExpired = false;
            InvoicesDBO invoice = null;

            // The resource name, its id and the user id are all required; any zero or blank value
            // denies at once.
            if (reqParms.ResourceId == 0 || string.IsNullOrWhiteSpace(reqParms.Resource) || reqParms.CurentUserId == 0)
            {
                return false;
            }

            // With an organisation in the request, that organisation's own active invoice decides
            // the licence.
            if (reqParms.OrgId > 0 && _isLicenseRequired)
            {
                invoice = new UsersRepo(_connectionString).GetActiveInvoice(reqParms.OrgId);
            }
            else if (_isLicenseRequired)
            {
                // A path without an organisation (Users/{id}/..., UserDevices/{id}): the licence of the
                // organisations the user belongs to, as AuthoriseOrgsConnected checks it.
                invoice = new UsersRepo(_connectionString).GetUserInvoiceDetails(_repo.GetSubscribedOrgs(reqParms.CurentUserId));
            }

            // When a licence is required, a missing invoice denies with isLicenseExpired set, and
            // the owner lookup never runs.
            if (invoice == null && _isLicenseRequired)
            {
                isLicenseExpired = true;
                return false;
            }

            // Grants only when the owner stored for the resource row equals the current user. For
            // example, ResourceId 12 on "UserDevices" is looked up as row 12 of "user_devices".
            if (_repo.GetOwnerId(FormatResourceName(reqParms.Resource), reqParms.ResourceId).Equals(reqParms.CurentUserId))
            {
                return true;
            }

            return false;
        }

        public bool AuthoriseOrgOwner(RequestParams reqParms, out bool isLicenseExpired)
        {
            isLicenseExpired = false;
            InvoicesDBO invoice = null;

            // Both the organisation id and the user id must be non-zero.
            if (reqParms.OrgId == 0 || reqParms.CurentUserId == 0)
            {
                return false;
            }

            if (reqParms.OrgId > 0 && _isLicenseRequired)
            {
                invoice = new UsersRepo(_connectionString).GetActiveInvoice(reqParms.OrgId);
            }

            if (invoice == null && _isLicenseRequired)
            {
                isLicenseExpired = true;
                return false;
            }

            // A result of zero from the user and organisation lookup denies; any other value
            // grants.
            if (_repo.GetUserOrganisation(reqParms.OrgId, reqParms.CurentUserId) == 0)
            {
                return false;
            }

            return true;
        }

        public bool AuthoriseOwnedOrgs(RequestParams reqParms, out bool isLicenseExpired)
        {
            isLicenseExpired = false;

            if (reqParms.CurentUserId == 0)
            {
                return false;
            }

            // The owned organisations are stored on reqParms, so the caller sees them whether or
            // not access is granted.
            reqParms.OwnedOrgs = _repo.GetOwnedOrgs(reqParms.CurentUserId);

            // The licence is checked against the whole owned list, and only when that list is
            // non-empty. A null or empty list skips ahead to the final check, which then denies.
            if (reqParms.OwnedOrgs != null && reqParms.OwnedOrgs.Count > 0)
            {
                if (new UsersRepo(_connectionString).GetUserInvoiceDetails(reqParms.OwnedOrgs) == null && _isLicenseRequired)
                {
                    isLicenseExpired = true;
                    return false;
                }
            }

            // Requests for the reports resource, compared case-insensitively, also need the
            // package feature named by SubResource.
            if (!String.IsNullOrWhiteSpace(reqParms.Resource) && reqParms.Resource.ToLower().Equals("reports"))
            {
                if (!HasAccessToPackageFeatures(reqParms.OwnedOrgs, reqParms.SubResource))
                {
                    return false;
                }
            }

            // Access needs at least one owned organisation.
            if (reqParms.OwnedOrgs != null && reqParms.OwnedOrgs.Count > 0)
            {
                return true;
            }

            return false;
        }

        public bool AuthoriseOwnerOrgs(RequestParams reqParms, out bool isLicenseExpired)
        {
            isLicenseExpired = false;

            if (reqParms.CurentUserId == 0)
            {
                return false;
            }

            // Follows the same flow as AuthoriseOwnedOrgs, but with the list from GetOwnerOrgs.
            // Here the licence check runs for any non-null list, including an empty one.
            reqParms.OwnedOrgs = _repo.GetOwnerOrgs(reqParms.CurentUserId);

            if (reqParms.OwnedOrgs != null)
            {
                if (new UsersRepo(_connectionString).GetUserInvoiceDetails(reqParms.OwnedOrgs) == null && _isLicenseRequired)
                {
                    isLicenseExpired = true;
                    return false;
                }
            }

            if (!String.IsNullOrWhiteSpace(reqParms.Resource) && reqParms.Resource.ToLower() == ("reports"))
            {
                if (!HasAccessToPackageFeatures(reqParms.OwnedOrgs, reqParms.SubResource))
                {
                    return false;
                }
            }

            if (reqParms.OwnedOrgs != null && reqParms.OwnedOrgs.Count > 0)
            {
                return true;
            }

            return false;
        }

        public bool AuthoriseConnectedOrgs(RequestParams reqParms, out bool isLicenseExpired)
        {
            isLicenseExpired = false;
            InvoicesDBO invoice = null;

            // Both ids must be non-zero, and the licence checked is that of the requested
            // organisation.
            if (reqParms.CurentUserId == 0 || reqParms.OrgId == 0)
            {
                return false;
            }

            if (reqParms.OrgId > 0 && _isLicenseRequired)
            {
                invoice = new UsersRepo(_connectionString).GetActiveInvoice(reqParms.OrgId);
            }

            if (invoice == null && _isLicenseRequired)
            {
                isLicenseExpired = true;
                return false;
            }

            // The subscribed list is stored on reqParms, and access needs OrgId to appear in it. A
            // user linked to orgs 3 and 7 who asks for org 5 is denied.
            reqParms.ConnectedOrgs = _repo.GetSubscribedOrgs(reqParms.CurentUserId);

            if (reqParms.ConnectedOrgs != null && reqParms.ConnectedOrgs.Count > 0)
            {
                if (reqParms.ConnectedOrgs.IndexOf(reqParms.OrgId) != -1)
                {
                    return true;
                }
            }

            return false;
        }

        private string FormatResourceName(string resource)
        {
            // Maps route resource names to repository names. A blank name gives an empty string,
            // "UserDevices" in any letter case gives "user_devices", and any other name passes
            // through unchanged.
            if (string.IsNullOrWhiteSpace(resource))
            {
                return string.Empty;
            }

            if (resource.ToLower() == "userdevices")
            {
                return "user_devices";
            }

            return resource;
        }

        /// <summary>
        /// Grants when the current user is the OwnerId or the UserId of any row returned for the
        /// incident id; no licence check is made. Resource must be non-blank, although its value is
        /// not used further.
        /// </summary>
        public bool AuthoriseIncidentOwner(RequestParams reqParms)
        {
            if (reqParms.ResourceId == 0 || string.IsNullOrWhiteSpace(reqParms.Resource) || reqParms.CurentUserId == 0)
            {
                return false;
            }

            var incidents = _repo.GetIncidentFieldStaff(reqParms.ResourceId);

            if (incidents != null && incidents.Count > 0)
            {
                for (int i = 0; i < incidents.Count; i++)
                {
                    // Either id matching is enough, and rows are scanned only until the first
                    // match.
                    if (incidents[i].OwnerId != null && incidents[i].OwnerId == reqParms.CurentUserId)
                    {
                        return true;
                    }

                    if (incidents[i].UserId != null && incidents[i].UserId == reqParms.CurentUserId)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks the package of the invoice returned for the organisation list. A blank request or
        /// no invoice denies before any package lookup.
        /// </summary>
        public bool HasAccessToPackageFeatures(List<int> orgId, string request)
        {
            if (string.IsNullOrWhiteSpace(request))
            {
                return false;
            }

            var invoice = new UsersRepo(_connectionString).GetUserInvoiceDetails(orgId);

            if (invoice == null)
            {
                return false;
            }

            var package = new UsersRepo(_connectionString).GetCurrentPackage(invoice.PackageId);

            var features = new UsersRepo(_connectionString).GetUserPackageFeatures(package.Id);

            // Heatmap requests are governed by the feature with Id 9, and every other request by
            // the feature with Id 8. Only an explicitly disabled feature denies, so a package
            // without that feature, or with no features at all, grants.
            for (int i = 0; i < features.Count; i++)
            {
                if (request.ToLower().Equals("heatmap"))
                {
                    if (features[i].Id == 9 && features[i].Enabled == false)
                    {
                        return false;
                    }
                }
                else
                {
                    if (features[i].Id == 8 && features[i].Enabled == false)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public bool AuthoriseOrgsConnected(RequestParams reqParms, out bool isLicenseExpired)
        {
            isLicenseExpired = false;

            if (reqParms.CurentUserId == 0)
            {
                return false;
            }

            // Stores the user's subscribed organisations on reqParms. A licence covering the list
            // is needed when the list is non-empty, and access needs at least one organisation.
            reqParms.ConnectedOrgs = _repo.GetSubscribedOrgs(reqParms.CurentUserId);

            if (reqParms.ConnectedOrgs != null && reqParms.ConnectedOrgs.Count > 0)
            {
                if (new UsersRepo(_connectionString).GetUserInvoiceDetails(reqParms.ConnectedOrgs) == null && _isLicenseRequired)
                {
                    isLicenseExpired = true;
                    return false;
                }
            }

            if (reqParms.ConnectedOrgs != null && reqParms.ConnectedOrgs.Count > 0)
            {
                return true;
            }

            return false;
        }

        public bool AuthoriseFieldStaff(RequestParams reqParms)
        {
            if (reqParms.CurentUserId == 0)
            {
                return false;
            }

            // A count of zero from GetOrgOwnerOrDivisionFieldStaffCount with argument 3 denies;
            // any other count grants.
            if (_repo.GetOrgOwnerOrDivisionFieldStaffCount(reqParms.CurentUserId, 3) == 0)
            {
                return false;
            }

            return true;
        }


        //This function authorizes only Admin users
        public bool AuthoriseAdmin(RequestParams reqParams)
        {
            if (reqParams.CurentUserId == 0)
            {
                return false;
            }

            // Access rests on a dashboard user record existing for the user id; a null result
            // denies.
            var user = _repo.GetDashboardUserDetailsByUserId(reqParams.CurentUserId);

            if (user == null)
            {
                return false;
            }

            return true;
        }
    }
}
