/*
 * Account and membership operations for the signed-in user, all keyed by the current user details
 * rather than by ids in the request. ChangePassword and AdminPortalChangePassword each check the
 * old password against a stored login and then write the new one. VerifyUserOrganisation records
 * the user's organisation link and then syncs incident sites and divisions. Every public method
 * starts from a Fail response, returns early on validation or lookup failures, and turns any
 * exception into an Error response with a logged message. Data access goes through the shared
 * _repo and _jwtRepo, or through repos built on _conn.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Microsoft.CSharp.RuntimeBinder;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using ResponseStatus = IncidentReporter.API.Models.ResponseStatus;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.BLL;

public sealed partial class UsersBLL : BaseBLL
{
	/// <summary>
	/// Changes either the app login or the portal login, chosen by IsAppUser. The old password must
	/// verify against that login's stored value before the new one is written and the last-changed
	/// timestamp is updated. Afterwards all JTIs for the user are blacklisted, and history is
	/// recorded when the update touched rows.
	/// </summary>
	public BaseResponse ChangePassword(PasswordUpdateRequest passUpdateReq)
	{
		BaseResponse baseResponse = new BaseResponse(ResponseStatus.Fail);
		try
		{
			// A null or false IsAppUser selects the portal login.
			bool isAppUser = passUpdateReq.IsAppUser != null && passUpdateReq.IsAppUser == true;
			if (string.IsNullOrWhiteSpace(passUpdateReq.OldPassword))
			{
				baseResponse.Data = new { OldPassword = "Old password is required." };
				baseResponse.HttpStatusCode = 400;
				return baseResponse;
			}
			if (string.IsNullOrWhiteSpace(passUpdateReq.NewPassword))
			{
				baseResponse.Data = new { NewPassword = "New password is required." };
				baseResponse.HttpStatusCode = 400;
				return baseResponse;
			}
			// Rows affected by the password update. Success and the history entry depend on this
			// being greater than zero.
			int num = 0;
			UserDBO userDBO;
			if (isAppUser)
			{
				userDBO = this._repo.GetUserAppPassword(this._currentUserDetails.CurentUserId);
				if (userDBO == null)
				{
					baseResponse.Message = "No user found.";
					baseResponse.HttpStatusCode = 404;
					return baseResponse;
				}
				if (userDBO.AppPassword == null)
				{
					baseResponse.Message = "No app user login found.";
					baseResponse.HttpStatusCode = 404;
					return baseResponse;
				}
				// A wrong old password sets only the ErrorCode. Status stays Fail and
				// HttpStatusCode is left unset.
				if (!PasswordHelper.VerifyPassword(passUpdateReq.OldPassword, userDBO.AppPassword))
				{
					baseResponse.ErrorCode = ErrorCode.IncorrectPassword;
					return baseResponse;
				}
				num = this._repo.UpdateAppPassword(this._currentUserDetails.CurentUserId, passUpdateReq.NewPassword);
				// The timestamp update runs even when UpdateAppPassword reports zero rows.
				this._repo.UpdateAppPwdLastChangedOn(this._currentUserDetails.CurentUserId);
			}
			else
			{
				userDBO = this._repo.GetUserPassword(this._currentUserDetails.CurentUserId);
				if (userDBO == null)
				{
					baseResponse.Message = "No user found.";
					baseResponse.HttpStatusCode = 404;
					return baseResponse;
				}
				if (userDBO.Password == null)
				{
					baseResponse.Message = "No portal user login found.";
					baseResponse.HttpStatusCode = 404;
					return baseResponse;
				}
				if (!PasswordHelper.VerifyPassword(passUpdateReq.OldPassword, userDBO.Password))
				{
					baseResponse.ErrorCode = ErrorCode.IncorrectPassword;
					return baseResponse;
				}
				num = this._repo.UpdatePassword(this._currentUserDetails.CurentUserId, passUpdateReq.NewPassword);
				// As in the app branch, the timestamp is updated regardless of the row count
				// returned.
				this._repo.UpdatePortalPwdLastChangedOn(this._currentUserDetails.CurentUserId);
			}
			// Runs after either branch and before the row check, so tokens are blacklisted even
			// when num is 0 and the response stays Fail. The count returned is only logged.
			int item = this._jwtRepo.BlacklistAllJtisForUserId(userDBO.Id.Value);
			base.LogInfo($"Current User: {this._currentUserDetails.CurentUserId}, JTIs blacklisted count for the userId ({userDBO.Id.Value}) = {item}", null, "ChangePassword");
			// History is written, and Success set, only when the password update affected at least
			// one row.
			if (num > 0)
			{
				UsersHistoryDBO entity = new UsersHistoryDBO
				{
					EntityId = userDBO.Id.Value,
					Comments = "Password has been Updated",
					CreatedBy = this._currentUserDetails.CurentUserId,
					CreatedOn = DateTime.UtcNow,
					ModifiedBy = this._currentUserDetails.CurentUserId,
					ModifiedOn = DateTime.UtcNow,
					Status = RecordStatus.Active
				};
				this._repo.InsertUsersHistory(entity);
				baseResponse.Status = ResponseStatus.Success;
			}
		}
		catch (Exception ex)
		{
			baseResponse.Status = ResponseStatus.Error;
			baseResponse.Message = "An unexpected error occurred.";
			base.LogError(ex, null, "ChangePassword");
		}
		return baseResponse;
	}

	/// <summary>
	/// Changes the dashboard login of the current user. The userId route value must equal the
	/// current user id; a mismatch returns Unauthorized with status 404. This path writes no
	/// history and blacklists no tokens.
	/// </summary>
	public BaseResponse AdminPortalChangePassword(int userId, PasswordUpdateRequest passwordUpdateRequest)
	{
		BaseResponse baseResponse = new BaseResponse(ResponseStatus.Fail);
		try
		{
			if (this._currentUserDetails.CurentUserId != userId)
			{
				baseResponse.ErrorCode = ErrorCode.Unauthorized;
				baseResponse.HttpStatusCode = 404;
				return baseResponse;
			}
			if (string.IsNullOrWhiteSpace(passwordUpdateRequest.OldPassword))
			{
				baseResponse.Data = new { OldPassword = "Old password is required." };
				baseResponse.HttpStatusCode = 400;
				return baseResponse;
			}
			if (string.IsNullOrWhiteSpace(passwordUpdateRequest.NewPassword))
			{
				baseResponse.Data = new { NewPassword = "New password is required." };
				baseResponse.HttpStatusCode = 400;
				return baseResponse;
			}
			DashBoardUserDBO dashBoardUserDBO = this._repo.GetDashboardUserLoginDetailsByUserId(this._currentUserDetails.CurentUserId);
			if (dashBoardUserDBO == null)
			{
				baseResponse.Message = "No user found.";
				baseResponse.HttpStatusCode = 404;
				return baseResponse;
			}
			if (dashBoardUserDBO.Password == null)
			{
				baseResponse.Message = "No dashboard user login found.";
				baseResponse.HttpStatusCode = 404;
				return baseResponse;
			}
			if (!PasswordHelper.VerifyPassword(passwordUpdateRequest.OldPassword, dashBoardUserDBO.Password))
			{
				baseResponse.ErrorCode = ErrorCode.IncorrectPassword;
				return baseResponse;
			}
			// Success requires exactly one updated row. Zero rows, or more than one, leave the
			// response as Fail.
			if (this._repo.UpdateDashboardUserPassword(this._currentUserDetails.CurentUserId, passwordUpdateRequest.NewPassword) == 1)
			{
				baseResponse.Status = ResponseStatus.Success;
			}
		}
		catch (Exception ex)
		{
			baseResponse.Status = ResponseStatus.Error;
			baseResponse.Message = "An unexpected error occurred.";
			base.LogError(ex, null, "AdminPortalChangePassword");
		}
		return baseResponse;
	}

	/// <summary>
	/// Saves the current user's link to the current organisation using the verification status from
	/// the request. When that update affects a row, the method syncs the user's incident sites
	/// against the stored ones and then adds division memberships.
	/// </summary>
	public BaseResponse VerifyUserOrganisation(UserOrganisationDBO userOrganisation)
	{
		BaseResponse baseResponse = new BaseResponse(ResponseStatus.Fail);
		try
		{
			if (userOrganisation == null || !userOrganisation.VerificationStatus.HasValue)
			{
				baseResponse.Data = new { VerificationStatus = "VerificationStatus is required." };
				return baseResponse;
			}
			// Local time is used here, whereas ChangePassword stamps history with UtcNow.
			DateTime orgUserCreatedOn = DateTime.Now;
			// UserId and OrganisationId come from the current user details, not from the request,
			// and Role is always set to User.
			UserOrganisationDBO entity = new UserOrganisationDBO
			{
				UserId = this._currentUserDetails.ResourceId,
				OrganisationId = this._currentUserDetails.OrgId,
				VerificationStatus = userOrganisation.VerificationStatus,
				Role = Role.User,
				IsSelectAll = ((UserDBO)userOrganisation).IsSelectAll,
				IsSelectAllFieldStaff = ((UserDBO)userOrganisation).IsSelectAllFieldStaff,
				ShowAllIncidents = ((UserDBO)userOrganisation).ShowAllIncidents,
				OrgUserCreatedOn = orgUserCreatedOn,
				UserType = userOrganisation.UserType
			};
			// Site and division changes run only when the organisation record update affected a
			// row.
			if (this._repo.UpdateUserOrganisation(entity) > 0)
			{
				List<int> incidentLocationsByOrgIdUserId = this._repo.GetIncidentLocationsByOrgIdUserId(this._currentUserDetails.OrgId, this._currentUserDetails.ResourceId);
				List<int> list = new List<int>();
				if (incidentLocationsByOrgIdUserId != null && ((UserDBO)userOrganisation).IncidentSites != null)
				{
					// Stored sites absent from the request are gathered for removal. A request
					// without an IncidentSites list leaves the stored sites in place.
					foreach (int num in incidentLocationsByOrgIdUserId)
					{
						bool flag = false;
						using (List<IncidentSitesDBO>.Enumerator enumerator2 = ((UserDBO)userOrganisation).IncidentSites.GetEnumerator())
						{
							while (enumerator2.MoveNext())
							{
								if (num == enumerator2.Current.Id)
								{
									flag = true;
									break;
								}
							}
						}
						if (!flag)
						{
							list.Add(num);
						}
					}
				}
				// Inserts each requested site not yet stored. For example, with stored [3, 5] and
				// requested [5, 8], site 8 is inserted, 3 is queued for deletion above, and 5 is
				// left untouched. This loop reads the stored list, so a null stored list with a
				// non-null request list throws and ends as Error.
				if (((UserDBO)userOrganisation).IncidentSites != null)
				{
					foreach (IncidentSitesDBO incidentSitesDBO in ((UserDBO)userOrganisation).IncidentSites)
					{
						bool flag2 = false;
						foreach (int num2 in incidentLocationsByOrgIdUserId)
						{
							if (num2 == incidentSitesDBO.Id)
							{
								flag2 = true;
								break;
							}
						}
						if (!flag2)
						{
							this._repo.InsertIncidentSites(incidentSitesDBO.Id, this._currentUserDetails.ResourceId);
						}
					}
				}
				// Deletion runs after the inserts and only when something was queued.
				if (list.Count > 0)
				{
					this._repo.DeleteIncidentSitesByLocationIds(list, this._currentUserDetails.ResourceId);
				}
				// UserDivisions must be non-null; otherwise this throws after the site changes
				// have already been written. Each division gets the current ResourceId and Role 1
				// before being created.
				userOrganisation.UserDivisions.ForEach(delegate(UserDivisionDBO userDivision)
				{
					userDivision.UserId = this._currentUserDetails.ResourceId;
					userDivision.Role = 1;
				});
				new DivisionsRepo(this._conn).CreateDivisionUsers(userOrganisation.UserDivisions);
				baseResponse.Status = ResponseStatus.Success;
			}
		}
		catch (Exception ex)
		{
			baseResponse.Status = ResponseStatus.Error;
			baseResponse.Message = "An unexpected error occurred.";
			base.LogError(ex, null, "VerifyUserOrganisation");
		}
		return baseResponse;
	}

	/// <summary>
	/// Returns the organisation's sections as Data, or 404 when no organisation exists for orgId.
	/// The existence check is awaited, but the sections query is synchronous.
	/// </summary>
	public async Task<BaseResponse> GetOrganisationSections(int orgId)
	{
		BaseResponse response = new BaseResponse(ResponseStatus.Fail);
		try
		{
			OrganisationRepo orgRepo = new OrganisationRepo(this._conn);
			OrganisationDBO organisationDBO = await orgRepo.GetOrgById(orgId);
			if (organisationDBO == null)
			{
				response.Message = "No Organisation found for given orgId";
				response.HttpStatusCode = 404;
				return response;
			}
			List<OrganisationSectionDbo> organisationSections = _repo.GetOrganisationSections(orgId);
			response.Status = ResponseStatus.Success;
			response.Data = organisationSections;
		}
		catch (Exception ex)
		{
			response.Status = ResponseStatus.Error;
			response.Message = "An unexpected error occurred.";
			base.LogError(ex, null, "GetOrganisationSections");
		}
		return response;
	}

	/// <summary>
	/// Only portal users are checked. Any role with an MimetoRoleId that passes the "Users" check with
	/// level 2 grants access; a failure in the lookup or check is logged and access is refused.
	/// </summary>
	private bool CanViewLoginIp(int orgId)
	{
		// Without current user details, or for a non-portal user, access is refused before any
		// lookup.
		if (this._currentUserDetails == null || !this._currentUserDetails.IsPortalUser)
		{
			return false;
		}
		try
		{
			// Roles are looked up for the current user within the orgId argument, not the
			// organisation in the current user details.
			IEnumerable<UserMimetoRoleDBO> userRoleByUserId = new TaltetorRepo(this._conn).GetUserRoleByUserId(this._currentUserDetails.CurentUserId, orgId);
			if (userRoleByUserId.Any((UserMimetoRoleDBO role) => role.MimetoRoleId != null && TaltetorApiHelper.ValidateAccess(role.MimetoRoleId.Value, null, "Users", 2, null, null)))
			{
				return true;
			}
		}
		catch (Exception ex)
		{
			base.LogError(ex, null, "CanViewLoginIp");
		}
		return false;
	}
}
