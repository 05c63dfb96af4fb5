/*
 * Records attendance sessions. A check-in inserts a row that stays open, and the user's next
 * check-out completes that row with its times, photo, coordinates, duration in minutes and
 * geofence result. CreateAttendance and CaptureAttendanceByFaceRecognition each validate their
 * input and then end in RecordAttendance, which uses the open session to decide whether the action
 * is allowed. Listings, single records, status and the export read through AttendanceRepo and turn
 * the stored status and minutes into display text with FormatSessionStatus and FormatDuration.
 * Date filters are the organisation's local days, converted to UTC with its time zone before the
 * repository is queried.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Attendance check-in/check-out (the "attendance" table through AttendanceRepo): a check-in
    /// opens a session, the check-out closes it. The request comes as a JSON body, or as a form
    /// whose field "data" holds the JSON and whose file is the photo.
    /// </summary>
    public class AttendanceBLL : BaseBLL
    {
        private readonly AttendanceRepo _repo;
        /// <summary>
        /// Supplies the caller's user id for CreatedBy/UpdatedBy and as the default UserId, and the
        /// caller's organisation for face recognition.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        private readonly MySqlConnection _conn;

        public AttendanceBLL(string connectionString, RequestParams currentUserDetails)
        {
            // One connection per AttendanceBLL instance, shared by this repository and by every
            // OrganisationRepo and UsersRepo the methods create.
            _conn = new MySqlConnection(connectionString);
            _repo = new AttendanceRepo(_conn);
            _currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// Used in every public method's catch: the caller gets a fixed message, while LogError
        /// records the exception under the method's name.
        /// </summary>
        private void SetUnexpectedError(BaseResponse response, Exception ex, string method)
        {
            response.Status = ResponseStatus.Error;
            response.Message = "An unexpected error occurred.";
            LogError(ex, null, method);
        }

        public async Task<BaseResponse> CreateAttendance(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The organisation is checked first, so an unknown orgId answers 404 before the
                // body is read.
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // Null means there was neither a "data" form field nor a JSON body, or the JSON
                // did not parse.
                CreateAttendanceDTO request = ReadAttendanceRequest(HttpContext.Current.Request);
                if (request == null)
                {
                    response.Message = "Invalid request";
                    response.HttpStatusCode = 400;
                    return response;
                }
                // A missing or non-positive UserId records attendance for the calling user.
                if (request.UserId <= 0)
                {
                    request.UserId = _currentUserDetails.CurentUserId;
                }
                // Rejects a numeric status that matches no ActionType member.
                if (!Enum.IsDefined(typeof(ActionType), request.AttendanceStatus))
                {
                    response.Message = "AttendanceStatus is required";
                    response.HttpStatusCode = 400;
                    return response;
                }
                if (!request.SiteId.HasValue)
                {
                    response.Message = "SiteId is required";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // Preferences come from the organisation's stored document. Location is required
                // only when its LocationRequired flag is set, and then both coordinates must be
                // present.
                ConfigurationAttendancePreference preferences = await ReadAttendancePreferences(orgId);
                if (preferences.LocationRequired && (!request.Latitude.HasValue || !request.Longitude.HasValue))
                {
                    response.Message = "Latitude and Longitude are required";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // The uploaded photo is saved here, before RecordAttendance checks the open
                // session, so a request refused there still leaves its file in the folder.
                string photo = SaveAttendancePhoto(orgId);
                // RecordAttendance builds its own response, which is returned as it is.
                return await RecordAttendance(orgId, request, photo, preferences);
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex, nameof(CreateAttendance));
            }
            return response;
        }

        /// <summary>
        /// Checks the user in, or out of the open session. A check-in while a session is open and
        /// a check-out with none open are refused.
        /// </summary>
        private async Task<BaseResponse> RecordAttendance(int orgId, CreateAttendanceDTO request, string photo, ConfigurationAttendancePreference preferences)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            DateTime now = DateTime.UtcNow;
            // The open session of this user in this organisation decides whether the request may
            // check in or must check out.
            AttendanceRecordDBO open = await _repo.GetOpenAttendanceAsync(request.UserId, orgId);
            // When the site has no settings row, geofence validation stays on (the flag is false).
            bool geofenceDisabled = (await new UsersRepo(_conn).GetSiteAttendanceSettingsAsync(orgId, request.SiteId.Value))?.IsGeofenceValidationDisabled ?? false;

            // Every status other than CheckIn takes the check-out path below.
            if (request.AttendanceStatus == ActionType.CheckIn)
            {
                if (open != null)
                {
                    response.Message = "User has already checked in";
                    return response;
                }
                // A saved upload wins over the CheckInPhoto text in the JSON, and the photo
                // requirement applies only to check-ins.
                string checkInPhoto = photo ?? request.CheckInPhoto;
                if (preferences.RequireSignInPhoto && string.IsNullOrWhiteSpace(checkInPhoto))
                {
                    response.Message = "CheckInPhoto is required";
                    response.HttpStatusCode = 400;
                    return response;
                }
                // An unreported CheckInWithinGeofence stays null, which counts as valid. Only an
                // explicit false with validation on marks the check-in invalid, and even then the
                // check-in is stored.
                var geofence = new AttendanceGeofenceConfigDto { CheckInWithinGeofence = request.GeofenceConfig?.CheckInWithinGeofence };
                geofence.IsAttendanceGeofenceValid = geofenceDisabled || geofence.CheckInWithinGeofence != false;
                // CheckInTime comes from the request when it is sent, else from the server's UTC
                // now. The geofence result is stored as a JSON string so the check-out can extend
                // it.
                var record = new AttendanceRecordDBO
                {
                    UserId = request.UserId,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CheckInTime = request.CheckInTime ?? now,
                    CheckInComment = request.CheckInComment,
                    CheckInPhoto = checkInPhoto,
                    CheckInLatitude = request.Latitude,
                    CheckInLongitude = request.Longitude,
                    GeofenceConfig = JsonConvert.SerializeObject(geofence),
                    CreatedOn = now,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    UpdatedOn = now,
                    UpdatedBy = _currentUserDetails.CurentUserId
                };
                int id = await _repo.InsertCheckInAsync(record);
                response.Status = ResponseStatus.Success;
                response.Message = "Checked in successfully.";
                response.Data = new { AttendanceId = id, SessionStatus = "In Progress" };
                return response;
            }

            // A check-out with no open session is refused without setting an HTTP status code.
            if (open == null)
            {
                response.Message = "No check-in found to check out from";
                return response;
            }
            // A session stored without geofence JSON starts from an empty config, so its check-in
            // side counts as unreported.
            var previous = string.IsNullOrEmpty(open.GeofenceConfig) ? new AttendanceGeofenceConfigDto()
                : JsonConvert.DeserializeObject<AttendanceGeofenceConfigDto>(open.GeofenceConfig);
            previous.CheckOutWithinGeofence = request.GeofenceConfig?.CheckOutWithinGeofence;
            // The session is valid when validation is off or neither side is an explicit false:
            // in=true with out=null stays valid, while in=null with out=false does not.
            previous.IsAttendanceGeofenceValid = geofenceDisabled
                || (previous.CheckInWithinGeofence != false && previous.CheckOutWithinGeofence != false);
            open.CheckOutTime = request.CheckOutTime ?? now;
            open.CheckOutComment = request.CheckOutComment;
            open.CheckOutPhoto = photo ?? request.CheckOutPhoto;
            // The check-out coordinates come only from this request, so a check-out without them
            // stores none.
            open.CheckOutLatitude = request.Latitude;
            open.CheckOutLongitude = request.Longitude;
            // Whole minutes, truncated by the cast and never negative. A check-in at 09:10 and
            // check-out at 17:45 give 515, shown as 08:35; a CheckOutTime earlier than the
            // check-in gives 0.
            open.Duration = (int)Math.Max(0, (open.CheckOutTime.Value - open.CheckInTime.Value).TotalMinutes);
            open.GeofenceConfig = JsonConvert.SerializeObject(previous);
            open.UpdatedOn = now;
            open.UpdatedBy = _currentUserDetails.CurentUserId;
            // The row object read as the open session is written back, so its Id drives the
            // update.
            await _repo.UpdateCheckOutAsync(open);
            response.Status = ResponseStatus.Success;
            response.Message = "Checked out successfully.";
            response.Data = new { AttendanceId = open.Id, SessionStatus = "Completed", DurationTime = FormatDuration(open.Duration) };
            return response;
        }

        public async Task<BaseResponse> GetAllAttendance(int orgId, AttendanceFilterParam filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A missing filter is replaced by an empty one.
                filter = filter ?? new AttendanceFilterParam();
                AttendanceResult result = await ListAttendance(orgId, filter);
                response.Status = ResponseStatus.Success;
                response.Data = result;
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex, nameof(GetAllAttendance));
            }
            return response;
        }

        /// <summary>
        /// Date (one day) or FromDate..ToDate (whole days) are the organisation's local days, turned
        /// into UTC for the query.
        /// </summary>
        private async Task<AttendanceResult> ListAttendance(int orgId, AttendanceFilterParam filter)
        {
            // The time zone is read once per call and used for every bound.
            string timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
            DateTime? fromUtc = null, toUtc = null;
            // Date takes precedence: when it is set, FromDate and ToDate are ignored.
            if (filter.Date.HasValue)
            {
                // The span runs from Date's local midnight to the next local midnight, both
                // converted to UTC.
                fromUtc = TimeConverter.UtcTime(filter.Date.Value.Date, timeZone);
                toUtc = TimeConverter.UtcTime(filter.Date.Value.Date.AddDays(1), timeZone);
            }
            else
            {
                if (filter.FromDate.HasValue) fromUtc = TimeConverter.UtcTime(filter.FromDate.Value.Date, timeZone);
                // Either bound may be left open. ToDate is moved to the start of the next day so
                // all of ToDate falls inside: FromDate = ToDate = day d gives the span from d's
                // midnight to d+1's midnight.
                if (filter.ToDate.HasValue) toUtc = TimeConverter.UtcTime(filter.ToDate.Value.Date.AddDays(1), timeZone);
            }

            AttendanceResult result = await _repo.GetAttendanceListAsync(orgId, filter, fromUtc, toUtc);
            // Repository rows carry the raw session status and the stored Duration; both are
            // turned into display text here for every caller of ListAttendance.
            foreach (var row in result.AttendanceList)
            {
                row.SessionStatus = FormatSessionStatus(row.SessionStatus);
                row.DurationTime = FormatDuration(row.Duration);
            }
            return result;
        }

        public async Task<BaseResponse> GetAttendanceById(int orgId, int attendanceId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The record is looked up within the organisation, so an id belonging to another
                // organisation answers 404.
                AttendanceRecordByIdDTO record = await _repo.GetAttendanceByIdAsync(orgId, attendanceId);
                if (record == null)
                {
                    response.Message = "Attendance record not found";
                    response.HttpStatusCode = 404;
                    return response;
                }
                record.SessionStatus = FormatSessionStatus(record.SessionStatus);
                // The duration is computed from the two times rather than read from the stored
                // Duration, and only when both times exist; an open session leaves DurationTime
                // unset.
                if (record.CheckInTime.HasValue && record.CheckOutTime.HasValue)
                {
                    record.DurationTime = FormatDuration((int)(record.CheckOutTime.Value - record.CheckInTime.Value).TotalMinutes);
                }
                response.Status = ResponseStatus.Success;
                response.Data = record;
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex, nameof(GetAttendanceById));
            }
            return response;
        }

        /// <summary>
        /// The user's latest attendance: CheckIn while a session is open, CheckOut once it is
        /// closed, none when the user never checked in. Time is the session's length so far.
        /// </summary>
        public BaseResponse GetAttendanceStatus(int userId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A user with no attendance gets an object holding only UserId, with
                // AttendanceStatus and Time left unset.
                AttendanceStatusDTO status = _repo.GetLatestAttendanceStatus(userId) ?? new AttendanceStatusDTO { UserId = userId };
                if (status.CheckInTime.HasValue)
                {
                    // The raw repository status must be compared before FormatSessionStatus
                    // replaces it with display text, so this line has to stay above the
                    // formatting.
                    bool open = status.SessionStatus == AttendanceRepo.SessionInProgress;
                    status.AttendanceStatus = (open ? ActionType.CheckIn : ActionType.CheckOut).ToString();
                    // An open session is measured up to now, so a check-in 95 minutes ago gives
                    // "01:35". A closed one is measured to its check-out, or gives 0 minutes when
                    // no check-out time is stored.
                    DateTime end = open ? DateTime.UtcNow : (status.CheckOutTime ?? status.CheckInTime.Value);
                    status.Time = FormatDuration((int)(end - status.CheckInTime.Value).TotalMinutes);
                    status.SessionStatus = FormatSessionStatus(status.SessionStatus);
                }
                response.Status = ResponseStatus.Success;
                response.Data = status;
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex, nameof(GetAttendanceStatus));
            }
            return response;
        }

        /// <summary>
        /// The user's stats for a day of the organisation (today when no date is given): the
        /// kilometres the midnight job worked out for that day, and the day's check-in/check-out
        /// points.
        /// </summary>
        public async Task<BaseResponse> GetAttendanceUserStats(int orgId, int userId, DateTime? reportDate)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                string timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                // With no date, today is the organisation's local date. A given reportDate is
                // taken as a local date, and its time of day is dropped.
                DateTime day = (reportDate ?? TimeConverter.LocalTime(DateTime.UtcNow, timeZone)).Date;
                DateTime fromUtc = TimeConverter.UtcTime(day, timeZone);
                DateTime toUtc = TimeConverter.UtcTime(day.AddDays(1), timeZone);

                // The midnight job writes a day's stats as the next day starts.
                UserAttendanceStatsDTO stats = await _repo.GetUserAttendanceStatsAsync(userId, orgId, toUtc, toUtc.AddDays(1))
                    ?? new UserAttendanceStatsDTO { UserId = userId, OrganisationId = orgId, CreatedOn = fromUtc, Status = true };
                // Without a stats row, the answer still carries an object for the day, with the
                // user, the organisation, fromUtc as CreatedOn and Status true. The day's
                // check-in/check-out points are added in both cases.
                stats.Locations = await _repo.GetAttendanceLocationsAsync(userId, orgId, fromUtc, toUtc);
                response.Status = ResponseStatus.Success;
                response.Data = stats;
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex, nameof(GetAttendanceUserStats));
            }
            return response;
        }

        public async Task<BaseResponse> GetAttendanceConfigurationByOrgId(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }
                response.Status = ResponseStatus.Success;
                // The answer is the parsed preferences with defaults filled in, so an organisation
                // without stored attendance settings still gets a full object.
                response.Data = await ReadAttendancePreferences(orgId);
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex, nameof(GetAttendanceConfigurationByOrgId));
            }
            return response;
        }

        /// <summary>
        /// Every record the filter matches (no paging) as a spreadsheet; Column names the columns
        /// to write, all of them when empty.
        /// </summary>
        public async Task<BaseResponse> ExportAttendance(int orgId, ExportAttendanceFilter exportFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                exportFilter = exportFilter ?? new ExportAttendanceFilter();
                // A non-positive orgId falls back to the filter's Orgid.
                if (orgId <= 0)
                {
                    orgId = exportFilter.Orgid;
                }
                // Paging is cleared on the filter object before it is reused for the listing.
                exportFilter.PageNumber = 0;
                exportFilter.PageLimit = 0;
                AttendanceResult result = await ListAttendance(orgId, exportFilter);
                // An empty result answers Fail with a message, and no file is written.
                if (!result.AttendanceList.Any())
                {
                    response.Message = "No attendance records found to export";
                    return response;
                }

                string timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                // Times in the file are converted to the organisation's local time, using the same
                // time zone as the file name.
                DataTable table = ConvertAttendanceToDataTable(result.AttendanceList, exportFilter.Column, timeZone);
                DateTime localTime = TimeConverter.LocalTime(DateTime.UtcNow, timeZone);
                var exportsFolder = ConfigurationManager.AppSettings["EXPORTS_FOLDER"];
                var fileDateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                // The name is "Attendance_" plus the organisation's local time in the
                // EXPORTED_FILE_DATE_FORMAT pattern, with an .xls extension. The relative path
                // also serves as the S3 key and as the returned FilePath.
                var targetFile = Path.Combine(exportsFolder, string.Format("{0}{1}{2}", "Attendance_", localTime.ToString(fileDateFormat), ".xls"));
                var targetFilePath = HttpContext.Current.Server.MapPath(Path.Combine("~", targetFile));
                // The folder is created from its relative setting before ExcelHelper writes to the
                // mapped path; the upload then copies that local file.
                AttachmentsHelper.CreateDirectory(exportsFolder);
                ExcelHelper.WriteDataToFile(table, targetFilePath, "Attendance");
                AttachmentsHelper.UploadFileToS3(targetFilePath, targetFile);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = targetFile }
                };
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex, nameof(ExportAttendance));
            }
            return response;
        }

        /// <summary>
        /// The photo's face is looked up at the face recognition service (FACE_RECOGNITION_BASE_URL),
        /// which answers the user and the organisations the face belongs to; that user is then checked
        /// in, or out of the open session, in the first of those organisations that the caller's
        /// organisation matches (else the first one).
        /// </summary>
        public async Task<BaseResponse> CaptureAttendanceByFaceRecognition()
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                HttpRequest httpRequest = HttpContext.Current.Request;
                // A photo is required before anything else is read.
                if (httpRequest.Files.Count == 0)
                {
                    response.Message = "Photo is required";
                    response.HttpStatusCode = 400;
                    return response;
                }
                // The JSON part is optional here; without it an empty request is used, and the
                // face alone decides the user.
                CreateAttendanceDTO request = ReadAttendanceRequest(httpRequest) ?? new CreateAttendanceDTO();

                // The photo is stored under the caller's organisation folder, which may differ
                // from the organisation chosen below.
                string folder = string.Format(ConfigurationManager.AppSettings["ATTENDANCE_ATTACHMENTS_FOLDER"], _currentUserDetails.OrgId);
                AttachmentsHelper.CreateDirectory(folder);
                HttpPostedFile file = httpRequest.Files[0];
                // The name is prefixed with the UTC time to the millisecond, and Path.GetFileName
                // keeps only the file part of the name the client sent.
                string relativePath = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "_" + Path.GetFileName(file.FileName));
                string localPath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));
                file.SaveAs(localPath);

                // The service is given the local file path, and a blank answer is treated as no
                // match.
                string answer = await new FaceRecognitionHelper().RecognizeFacesAsync(localPath);
                FaceRecognitionResponse face = string.IsNullOrWhiteSpace(answer) ? null : JsonConvert.DeserializeObject<FaceRecognitionResponse>(answer);
                // The photo is uploaded to S3 before the match is checked, so it is kept even when
                // no face is recognised.
                AttachmentsHelper.UploadFileToS3(localPath, relativePath);
                // A match needs a positive UserId and at least one organisation.
                if (face == null || face.UserId <= 0 || face.OrganisationIds == null || !face.OrganisationIds.Any())
                {
                    response.Message = "Face not recognised";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The caller's organisation is preferred when the face belongs to it. With
                // OrganisationIds [4, 9], a caller in 9 records in 9 and a caller in 2 records in
                // 4.
                int orgId = face.OrganisationIds.Contains(_currentUserDetails.OrgId) ? _currentUserDetails.OrgId : face.OrganisationIds.First();
                AttendanceRecordDBO open = await _repo.GetOpenAttendanceAsync(face.UserId, orgId);
                request.UserId = face.UserId;
                // The direction does not come from the request: an open session makes this a
                // check-out, otherwise it is a check-in.
                request.AttendanceStatus = open == null ? ActionType.CheckIn : ActionType.CheckOut;
                // Without a SiteId in the request, a check-out reuses the open session's site; a
                // check-in has no fallback and is refused.
                request.SiteId = request.SiteId ?? open?.SiteId;
                if (!request.SiteId.HasValue)
                {
                    response.Message = "SiteId is required";
                    response.HttpStatusCode = 400;
                    return response;
                }
                // The relative path becomes the photo, and the chosen organisation's preferences
                // apply.
                return await RecordAttendance(orgId, request, relativePath, await ReadAttendancePreferences(orgId));
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex, nameof(CaptureAttendanceByFaceRecognition));
            }
            return response;
        }

        /// <summary>
        /// The request as JSON: the form field "data" when the request is a form, else the body.
        /// Null when there is neither or it does not parse.
        /// </summary>
        private static CreateAttendanceDTO ReadAttendanceRequest(HttpRequest request)
        {
            // A "data" form field wins, so a multipart request with a photo carries its JSON
            // there.
            string json = request.Form["data"];
            // The body is read only when there is no "data" field and the content type contains
            // "json", ignoring case.
            if (string.IsNullOrWhiteSpace(json) && (request.ContentType ?? "").IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The stream is rewound so the whole body is read even if something read it
                // earlier.
                request.InputStream.Position = 0;
                using (var reader = new StreamReader(request.InputStream))
                {
                    json = reader.ReadToEnd();
                }
            }
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            // Only JSON errors become null; other exceptions reach the caller's catch.
            try
            {
                return JsonConvert.DeserializeObject<CreateAttendanceDTO>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>The first uploaded file, saved in the organisation's attendance folder; null when none came.</summary>
        private static string SaveAttendancePhoto(int orgId)
        {
            // No upload means no photo here, and RecordAttendance may then use the photo text from
            // the JSON.
            if (HttpContext.Current.Request.Files.Count == 0)
            {
                return null;
            }
            // ATTENDANCE_ATTACHMENTS_FOLDER is a format string whose {0} takes the organisation
            // id.
            string folder = string.Format(ConfigurationManager.AppSettings["ATTENDANCE_ATTACHMENTS_FOLDER"], orgId);
            AttachmentsHelper.CreateDirectory(folder);
            // The value SaveAttachment returns is what the record stores as its photo.
            return AttachmentsHelper.SaveAttachment(folder);
        }

        /// <summary>
        /// The organisation's attendance settings, read from its preferences document when that is an object; the
        /// modules list that switching modules on stores there (an array) holds none, so it gives the defaults.
        /// </summary>
        private async Task<ConfigurationAttendancePreference> ReadAttendancePreferences(int orgId)
        {
            OrganisationPreferences preferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId);
            ConfigurationAttendancePreference configuration = null;
            // JToken.Parse throws on text that is not JSON, and the callers' catch turns that into
            // an unexpected error.
            if (!string.IsNullOrWhiteSpace(preferences?.Preferences))
            {
                // Only a JSON object is mapped: an array such as [1,4] makes the cast null and
                // gives the defaults, while {"LocationRequired":true} sets just that flag.
                configuration = (JToken.Parse(preferences.Preferences) as JObject)?.ToObject<ConfigurationAttendancePreference>();
            }
            configuration = configuration ?? new ConfigurationAttendancePreference();
            // Id is the preferences row id, or 0 when the organisation has none; OrganisationId is
            // always the requested one.
            configuration.Id = preferences?.Id ?? 0;
            configuration.OrganisationId = orgId;
            return configuration;
        }

        /// <summary>
        /// Each column name maps to a function that reads its value from a record. Requested names
        /// are matched ignoring case, and unknown names are dropped. Columns keep the map's order,
        /// not the request's, so ["site", "User Name", "x"] gives User Name then Site; when nothing
        /// matches, all columns are written. Times are local, as dd/MM/yyyy hh:mm tt on a 12-hour
        /// clock, and nulls become empty cells.
        /// </summary>
        private static DataTable ConvertAttendanceToDataTable(List<AttendanceRecordDTO> rows, List<string> columns, string timeZone)
        {
            var values = new Dictionary<string, Func<AttendanceRecordDTO, object>>
            {
                { "User Name", r => r.UserName },
                { "Site", r => r.SiteName },
                { "Check In Time", r => r.CheckInTime.HasValue ? TimeConverter.LocalTime(r.CheckInTime.Value, timeZone).ToString("dd/MM/yyyy hh:mm tt") : "" },
                { "Check Out Time", r => r.CheckOutTime.HasValue ? TimeConverter.LocalTime(r.CheckOutTime.Value, timeZone).ToString("dd/MM/yyyy hh:mm tt") : "" },
                { "Duration", r => r.DurationTime },
                { "Status", r => r.SessionStatus },
                { "Check In Comment", r => r.CheckInComment },
                { "Check Out Comment", r => r.CheckOutComment },
                { "Check In Location", r => r.CheckInLatitude.HasValue ? r.CheckInLatitude + "," + r.CheckInLongitude : "" },
                { "Check Out Location", r => r.CheckOutLatitude.HasValue ? r.CheckOutLatitude + "," + r.CheckOutLongitude : "" }
            };
            List<string> chosen = columns != null && columns.Any()
                ? values.Keys.Where(k => columns.Any(c => string.Equals(c, k, StringComparison.OrdinalIgnoreCase))).ToList()
                : values.Keys.ToList();
            if (!chosen.Any())
            {
                chosen = values.Keys.ToList();
            }

            var table = new DataTable();
            foreach (var column in chosen)
            {
                table.Columns.Add(column);
            }
            foreach (var row in rows)
            {
                // Values are produced in the chosen column order so each lines up with its column.
                table.Rows.Add(chosen.Select(c => values[c](row) ?? "").ToArray());
            }
            return table;
        }

        /// <summary>
        /// Any stored status other than SessionCompleted, null included, shows as In Progress.
        /// </summary>
        private static string FormatSessionStatus(string sessionStatus)
        {
            return sessionStatus == AttendanceRepo.SessionCompleted ? "Completed" : "In Progress";
        }

        /// <summary>
        /// Minutes as hh:mm, with hours not wrapped at 24: 515 gives "08:35" and 1500 gives
        /// "25:00". Null stays null.
        /// </summary>
        private static string FormatDuration(int? minutes)
        {
            if (!minutes.HasValue)
            {
                return null;
            }
            return string.Format("{0:00}:{1:00}", minutes.Value / 60, minutes.Value % 60);
        }
    }
}
