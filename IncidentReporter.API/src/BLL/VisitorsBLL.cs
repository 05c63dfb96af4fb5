/*
 * Runs the Visitors module's requests, each of which returns a BaseResponse that starts as Fail,
 * is set to Success once the work is done, and is turned into Error with a generic message after
 * logging if an exception is thrown. The constructor creates one MySQL connection, which is shared
 * by the visitors repository and by the IncidentsRepo, UsersRepo and OrganisationRepo instances
 * made inside single calls. SendOtpToVisitor and VerifyVisitorOtp work on the users' OTP records
 * through UsersRepo, and the send step builds and posts its message through a new UsersBLL.
 * UploadVisitorPhoto and MarkVisitorAttendance read HttpContext.Current's request, so they rely on
 * being called within an ASP.NET request.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Business logic of the Visitors module: the visit
    /// types and request statuses offered, visits (with the visitor's photo and their check-in and
    /// check-out), the organisation's visitor list, and the visitor's mobile number confirmed by a
    /// one-time password sent as the users' OTPs are (UsersBLL's WhatsApp message, the otps table).
    /// </summary>
    public class VisitorsBLL : BaseBLL
    {
        /// <summary>
        /// Kept so SendOtpToVisitor can create a UsersBLL with the same connection string.
        /// </summary>
        private readonly string _connectionString;
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// The single connection that every repository in this class is built on.
        /// </summary>
        private readonly MySqlConnection _conn;
        private readonly VisitorsRepo _repo;

        public VisitorsBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _currentUserDetails = currentUserDetails;
            _conn = new MySqlConnection(connectionString);
            _repo = new VisitorsRepo(_conn);
        }

        /// <summary>
        /// The same repository call is used by InsertVisit to check that the requested VisitType
        /// exists for the organisation.
        /// </summary>
        public async Task<BaseResponse> GetVisitorVisitTypes(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                response.Data = new BaseResponseData { VisitorVisitTypes = await _repo.GetVisitTypesAsync(orgId) };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetVisitorVisitTypes));
            }
            return response;
        }

        public async Task<BaseResponse> GetVisitorRequestStatuses(int orgId)
        {
            // Statuses come from the VisitStatus enum rather than the database, so every
            // organisation gets the same list: Id is each member's numeric value and Name its
            // identifier. Task.FromResult only wraps this synchronous result to match the other
            // async methods.
            var statuses = Enum.GetValues(typeof(VisitStatus)).Cast<VisitStatus>()
                .Select(s => new VisitorRequestStatusDBO { Id = (int)s, Name = s.ToString() }).ToList();
            return await Task.FromResult(new BaseResponse(ResponseStatus.Success)
            {
                Data = new BaseResponseData { VisitorRequestStatuses = statuses }
            });
        }

        /// <summary>
        /// Records a visit to one of the organisation's sites. A visit its approver records
        /// himself is approved; any other waits (Pending) unless the request names its status.
        /// </summary>
        public async Task<BaseResponse> InsertVisit(int orgId, VisitorsVisitingRecordDBO visitorVisit)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The checks run in order (name, site, visit type). Each one returns
                // HttpStatusCode 400 with Status left as Fail, not Error.
                if (visitorVisit == null || string.IsNullOrWhiteSpace(visitorVisit.VisitorName))
                {
                    response.Message = "VISITOR_NAME_REQUIRED";
                    response.HttpStatusCode = 400;
                    return response;
                }
                // The site is looked up by organisation and id together, so a site id belonging to
                // another organisation is refused.
                if (new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, visitorVisit.SiteId) == null)
                {
                    response.Message = "No Site found for the given Id";
                    response.HttpStatusCode = 400;
                    return response;
                }
                if (!(await _repo.GetVisitTypesAsync(orgId)).Any(t => t.Id == visitorVisit.VisitType))
                {
                    response.Message = "No visit type found for the given Id";
                    response.HttpStatusCode = 400;
                    return response;
                }

                int userId = _currentUserDetails.CurentUserId;
                // The organisation always comes from the route argument and overwrites whatever
                // the body held.
                visitorVisit.OrganisationId = orgId;
                // Zero means the request gave no status. For example, if the current user is 7 and
                // VisitApprovedBy is 7, the visit is Approved; if VisitApprovedBy is 9, it is
                // Pending.
                if (visitorVisit.VisitRequestStatus == 0)
                {
                    visitorVisit.VisitRequestStatus = visitorVisit.VisitApprovedBy == userId ? VisitStatus.Approved : VisitStatus.Pending;
                }
                // Created and modified stamps share one UTC time and the current user id.
                visitorVisit.CreatedOn = visitorVisit.ModifiedOn = DateTime.UtcNow;
                visitorVisit.CreatedBy = visitorVisit.ModifiedBy = userId;
                visitorVisit.Status = RecordStatus.Active;
                // A given entry time is kept; only a null one becomes now.
                visitorVisit.VisitorEntryTime = visitorVisit.VisitorEntryTime ?? DateTime.UtcNow;
                // The new id is written back so the returned record carries it.
                visitorVisit.Id = await _repo.InsertVisitAsync(visitorVisit);

                response.Status = ResponseStatus.Success;
                response.Message = "Visit recorded successfully.";
                response.Data = new BaseResponseData { VisitDetails = new System.Collections.Generic.List<VisitorsVisitingRecordDBO> { visitorVisit } };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(InsertVisit));
            }
            return response;
        }

        /// <summary>
        /// Sends a one-time password to the visitor's mobile number (earlier ones of the number
        /// are withdrawn); the numbers named in OTP_TEST_MOBILE_NUMBERS get the fixed OTP_TEST and
        /// no message, as the users' OTPs do.
        /// </summary>
        public BaseResponse SendOtpToVisitor(VisitorOtpDTO visitorOtp)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Leading zeros are stripped, so "0412" and "412" name the same number both in the
                // test list comparison and in the stored OTP rows.
                string mobileNumber = visitorOtp.MobileNumber.TrimStart('0');
                // The setting is split on commas with no trimming, so "111, 222" only matches
                // "111" exactly and " 222" with its space. An entry of "*" makes every number a
                // test number.
                var testNumbers = (ConfigurationManager.AppSettings["OTP_TEST_MOBILE_NUMBERS"] ?? string.Empty).Split(',');
                string testOtp = testNumbers.Any(n => n.Equals(mobileNumber)) || testNumbers.Contains("*") ? ConfigurationManager.AppSettings["OTP_TEST"] : string.Empty;
                // A missing OTP_VALIDITY converts to 0. A non-numeric one throws, and the catch
                // below turns that into an Error response.
                int validity = Convert.ToInt32(ConfigurationManager.AppSettings["OTP_VALIDITY"]);

                var usersRepo = new UsersRepo(_conn);
                // Deactivation runs before creation so the OTP created next is not withdrawn with
                // the older ones.
                usersRepo.DeactivateOtps(visitorOtp.CountryCode, mobileNumber);
                var otp = usersRepo.CreateOTP(visitorOtp.CountryCode, mobileNumber, validity, testOtp);
                if (string.IsNullOrEmpty(testOtp))
                {
                    var usersBLL = new UsersBLL(_connectionString, _currentUserDetails);
                    // The destination is the country code and the stripped number joined with no
                    // separator. If sending fails, the response stays Fail, yet the OTP record has
                    // already been created.
                    if (!usersBLL.SendMessage(usersBLL.BuildOtpWhatsappPayload(visitorOtp.CountryCode + mobileNumber, otp.Otp)))
                    {
                        response.Message = "OTP could not be sent.";
                        return response;
                    }
                }

                response.Status = ResponseStatus.Success;
                response.Message = "OTP sent successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(SendOtpToVisitor));
            }
            return response;
        }

        /// <summary>
        /// Confirms the visitor's number with the password sent to it; a confirmed password is
        /// used up. An unknown or expired password is refused.
        /// </summary>
        public BaseResponse VerifyVisitorOtp(VisitoOtpVerificationDTO visitorOtp)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Zeros are stripped the same way as in SendOtpToVisitor, so the lookup matches
                // the number as it was stored.
                string mobileNumber = visitorOtp.MobileNumber.TrimStart('0');
                var usersRepo = new UsersRepo(_conn);
                var otp = usersRepo.GetOTPDetails(visitorOtp.CountryCode, mobileNumber, visitorOtp.Otp);
                if (otp == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 400;
                    response.Message = "No record found with given details.";
                    return response;
                }
                // The OTP is deactivated before the expiry check, so an expired code is spent just
                // as a valid one is.
                usersRepo.DeactivateOTP(otp.Id.Value);
                if (DateTime.UtcNow > otp.ExpiryTime.Value)
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 400;
                    response.Message = "OTP has expired.";
                    return response;
                }
                response.Status = ResponseStatus.Success;
                response.Message = "OTP verified successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(VerifyVisitorOtp));
            }
            return response;
        }

        /// <summary>
        /// Saves the request's image as the visitor's photo (VISITOR_PHOTOS_FOLDER) on the visit.
        /// </summary>
        public async Task<BaseResponse> UploadVisitorPhoto(int orgId, int visitId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The visit is checked within the organisation before any file is read, so an
                // unknown visit gives 404 even when no file was sent.
                if (_repo.GetVisit(orgId, visitId) == null)
                {
                    response.Message = "No visit found for the given Id";
                    response.HttpStatusCode = 404;
                    return response;
                }
                var files = HttpContext.Current.Request.Files;
                if (files.Count == 0)
                {
                    response.Message = "No files uploaded";
                    response.HttpStatusCode = 400;
                    return response;
                }
                // Only the first uploaded file is used. Any further files are ignored.
                var attachment = AttachmentsHelper.ConvertToAttachment(files[0]);
                var settings = await new OrganisationRepo(_conn).GetOrganisationSettings(orgId);
                // A null AttachmentType is not equal to Image, so it is rejected here, and that
                // makes the .Value in the size check safe. The size limit comes from the
                // organisation's settings.
                if (attachment.AttachmentType != AttachmentType.Image ||
                    !AttachmentsHelper.ValidateFileSize(attachment.AttachmentType.Value, attachment.FileSize, settings))
                {
                    response.Message = "The visitor's photo must be an image within the organisation's size limit.";
                    response.HttpStatusCode = 400;
                    return response;
                }
                // The stored path is both saved on the visit and returned to the caller.
                string path = AttachmentsHelper.SaveAttachment(attachment, ConfigurationManager.AppSettings["VISITOR_PHOTOS_FOLDER"], orgId);
                _repo.UpdateVisitorPhoto(visitId, path, _currentUserDetails.CurentUserId);
                response.Status = ResponseStatus.Success;
                response.Data = new { VisitId = visitId, VisitorPhoto = path };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(UploadVisitorPhoto));
            }
            return response;
        }

        public async Task<BaseResponse> ViewAllVisits(int orgId, VisitFilterDTO visitFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null filter is replaced with a default one. Item1 holds the page of visits and
                // Item2 the total count for paging.
                var result = await _repo.GetVisitsAsync(orgId, visitFilter ?? new VisitFilterDTO());
                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData { VisitDetails = result.Item1, TotalNumberOfRecords = result.Item2 };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(ViewAllVisits));
            }
            return response;
        }

        public async Task<BaseResponse> GetAllVisitorsAsync(int orgId, VisitorsFilterDTO filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Unlike ViewAllVisits, the result is returned as an anonymous object with
                // Visitors and TotalRecords.
                var result = await _repo.GetVisitorsAsync(orgId, filter ?? new VisitorsFilterDTO());
                response.Status = ResponseStatus.Success;
                response.Data = new { Visitors = result.Item1, TotalRecords = result.Item2 };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetAllVisitorsAsync));
            }
            return response;
        }

        /// <summary>
        /// Marks the visit named in the request body ({"VisitId": ...}) attended: its check-in, or
        /// its check-out when the visitor is checked in already. A visit checked out is refused.
        /// </summary>
        public BaseResponse MarkVisitorAttendance(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var request = HttpContext.Current.Request;
                // The stream is rewound so the whole body is read even if it was consumed earlier
                // in the request pipeline.
                request.InputStream.Position = 0;
                string body = new System.IO.StreamReader(request.InputStream).ReadToEnd();
                // An empty body, a missing VisitId or a null VisitId gives 0, which then fails the
                // lookup with 404. For example, {"VisitId": 12} gives 12 and {} gives 0. A body
                // that is not valid JSON throws and becomes an Error response.
                int visitId = string.IsNullOrWhiteSpace(body) ? 0 : (int?)JObject.Parse(body)["VisitId"] ?? 0;
                var visit = _repo.GetVisit(orgId, visitId);
                if (visit == null)
                {
                    response.Message = "No visit found for the given Id";
                    response.HttpStatusCode = 404;
                    return response;
                }
                // A check-out is final, so no further attendance can be marked on that visit.
                if (visit.CheckedOutAt.HasValue)
                {
                    response.Message = "The visitor has checked out already.";
                    response.HttpStatusCode = 400;
                    return response;
                }
                // Attendance toggles: a visit with no check-in is checked in, and a checked-in
                // visit is checked out on the next call.
                bool checkOut = visit.CheckedInAt.HasValue;
                _repo.MarkVisitAttendance(visitId, _currentUserDetails.CurentUserId, checkOut);
                response.Status = ResponseStatus.Success;
                response.Message = checkOut ? "Visitor checked out." : "Visitor checked in.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(MarkVisitorAttendance));
            }
            return response;
        }
    }
}
