/*
 * Turns appointment requests into repository calls and wraps every result in a BaseResponse whose
 * Status is Success, Fail or Error. The caller's RequestParams supplies the organisation scope
 * (OrgId, OwnedOrgs) and the acting user. That scope limits which organisations are queried and
 * which organisation new records belong to. One shared MySqlConnection is handed to
 * OrganisationRepo and UsersRepo, while AppointmentsRepo is built from the connection string. The
 * class also builds bookable time slots from an organisation's settings and writes filtered
 * appointments to a CSV, which is then uploaded.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Transactions;
using System.Web;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Each public method catches every exception, logs it through LogError with the method name,
    /// and returns Status Error with a generic message. Callers therefore get a response object
    /// rather than an exception, and the real cause appears only in the log.
    /// </summary>
    public class AppointmentsBLL : BaseBLL
    {
        private AppointmentsRepo _repo;
        /// <summary>
        /// The caller's identity and scope. OrgId is where new records go, OwnedOrgs is the set of
        /// organisations the caller may read, CurentUserId is the acting user, and ResourceId
        /// identifies the record being updated.
        /// </summary>
        private RequestParams _currentUserDetails;
        /// <summary>
        /// This connection is opened only in CreateAppointment. Several methods close it in finally
        /// blocks, and ADO.NET allows Close on a connection that is already closed.
        /// </summary>
        private MySqlConnection _conn;
        private string _connectionString;
        private Logger _logger = LogManager.GetCurrentClassLogger();
        public AppointmentsBLL(string connectionString, RequestParams currentUserDetails)
        {
            // The same connection string feeds both the shared connection and the appointments
            // repository, so both reach the same database.
            _conn = new MySqlConnection(connectionString);
            _repo = new AppointmentsRepo(connectionString);
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
        }

        /// <summary>
        /// Builds a flat table whose columns become the CSV header in ExportAppointments, so
        /// renaming a column changes the exported file. Each appointment's start and end times are
        /// converted to its own organisation's time zone. That time zone is looked up once per row,
        /// so a list spanning several organisations shows each row in local time. A null
        /// OrganisationId, AppointmentStartTime or AppointmentEndTime throws at .Value, and the
        /// caller turns that into an Error response.
        /// </summary>
        public DataTable ConvertAppointmentsToDataTable(List<AppointmentDBO> appointments)
        {
            OrganisationRepo orgRepo= new OrganisationRepo(_conn);
            DataTable table = new DataTable();
            table.Columns.Add("Id");
            table.Columns.Add("Organisation");
            table.Columns.Add("Date");
            table.Columns.Add("From");
            table.Columns.Add("To");
            table.Columns.Add("Status");
            table.Columns.Add("Purpose");
            table.Columns.Add("Name");
            table.Columns.Add("MobileNumber");
            table.Columns.Add("LocationName");
            table.Columns.Add("Related ticket");
            string exportedDateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];
            DataRow row = null;
            for (int i = 0; i < appointments.Count; i++)
            {
                // One lookup per row, even when every row belongs to the same organisation.
                string timeZone = orgRepo.GetTimeZoneByOrgId(appointments[i].OrganisationId.Value);
                row = table.NewRow();
                row["Id"] = appointments[i].Id;
                row["Organisation"] = appointments[i].OrganisationName;
                // Date and From both come from the converted start time. A 23:30 UTC start in a
                // zone five hours ahead is shown on the next calendar day at 04:30:00 AM.
                DateTime startTime = TimeConverter.LocalTime(appointments[i].AppointmentStartTime.Value, timeZone);
                row["Date"] = startTime.ToString("dd-MMM-yyyy");
                // The "hh ... tt" format is a 12-hour clock with an AM/PM marker, while Date uses
                // a day-abbreviated month-year form such as 05-Mar-2024.
                row["From"] = startTime.ToString("hh:mm:ss tt");
                DateTime endTime = TimeConverter.LocalTime(appointments[i].AppointmentEndTime.Value, timeZone);
                row["To"] =endTime.ToString("hh:mm:ss tt");
                row["Status"] = appointments[i].ApprovalStatus;
                row["Purpose"] = appointments[i].Purpose;
                row["Name"] = appointments[i].UserName;
                row["MobileNumber"] = appointments[i].MobileNumber;
                row["LocationName"] = appointments[i].LocationName;
                row["Related ticket"] = appointments[i].IncidentUid;
                table.Rows.Add(row);
            }
           return table;
        }

        /// <summary>
        /// Applies the same organisation scoping and paging as GetAppointments, turns the page into
        /// a CSV and uploads it. It returns the relative file name, not the content. An empty scope
        /// or an empty result returns Fail with no message. Unlike GetAppointments, PageLimit is
        /// passed to the repository without being capped.
        /// </summary>
        public BaseResponse ExportAppointments(AppointmentsFilter appointmentFilter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                int total = 0;
                // A missing OrgId list means all of the caller's owned organisations.
                if(appointmentFilter.OrgId==null)
                {
                    appointmentFilter.OrgId = _currentUserDetails.OwnedOrgs;
                }
                // Intersecting with OwnedOrgs drops any requested organisation the caller does not
                // own. For example, owned {1,2,3} and requested {2,7} gives {2}, and requested {7}
                // alone gives an empty list, which fails below.
                appointmentFilter.OrgId = _currentUserDetails.OwnedOrgs.Intersect(appointmentFilter.OrgId).ToList();
                if (appointmentFilter.OrgId.Count == 0)
                {
                    response.Status = ResponseStatus.Fail;
                    return response;
                }
                // PageNumber is overwritten in place with a row offset. Page 3 with a limit of 20
                // becomes offset 40, and page 1 becomes offset 0. The filter object passed in is
                // mutated, so the caller sees the offset afterwards.
                appointmentFilter.PageNumber = (appointmentFilter.PageNumber - 1) * appointmentFilter.PageLimit;
                List<AppointmentDBO> appointments = _repo.GetAppointments(appointmentFilter.OrgId, appointmentFilter.PageNumber, appointmentFilter.PageLimit, appointmentFilter.SearchTerm, appointmentFilter.SortingColumn, appointmentFilter.SortingOrder, appointmentFilter.FromDate, appointmentFilter.ToDate, appointmentFilter.LocationId,appointmentFilter.UserId, out total);
                if (appointments == null || appointments.Count == 0)
                {
                    response.Status = ResponseStatus.Fail;
                    return response;
                }
                DataTable appointmentsTable = ConvertAppointmentsToDataTable(appointments);
                OrganisationRepo orgRepo = new OrganisationRepo(_conn);
                // Only the first organisation in the scope sets the time zone of the timestamp in
                // the file name. Rows in the file still use each appointment's own organisation.
                string timeZone = orgRepo.GetTimeZoneByOrgId(appointmentFilter.OrgId.FirstOrDefault());
                DateTime localNow= TimeConverter.LocalTime(DateTime.UtcNow,timeZone);
                string exportRelativeFolder = ConfigurationManager.AppSettings["EXPORTS_FOLDER"];
                string exportedDateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                // The file name is a fixed prefix plus the local export time in the configured
                // format, with a .csv extension. Two exports in the same formatted instant produce
                // the same name.
                string exportFileName =  Path.Combine(exportRelativeFolder, $"{"TELMEVO_Appointments_"}{localNow.ToString(exportedDateFormat)}{".csv"}");
                // Maps the relative path onto the web application's physical folder. This requires
                // a live HTTP request, because HttpContext.Current is null outside one.
                string exportFilePath = HttpContext.Current.Server.MapPath(Path.Combine("~", exportFileName));
                ExcelHelper.WriteDataToCSV(appointmentsTable, exportFilePath);
                // The local file is written first and then uploaded under the relative path as its
                // key. The returned FilePath is that same relative path.
                AttachmentsHelper.UploadFileToS3(exportFilePath, exportFileName);
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = exportFileName }
                };
                return response;
            }
            catch(Exception e)
            {
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                LogError(e, null, "ExportAppointments");
            }
            return response;
        }

        /// <summary>
        /// Creates the single appointment settings record for the caller's organisation. Fields are
        /// checked in a fixed order, and only the first failure is reported, as an object keyed by
        /// field name with HTTP 400. An existing record for the organisation returns Fail with a
        /// message but no 400 status.
        /// </summary>
        public BaseResponse CreateAppointmentSettings(AppointmentSettingDBO appointment)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (!appointment.StartTime.HasValue)
                {
                    response.Data = new { StartTime = "StartTime is required." };
                    response.HttpStatusCode = 400;
                    return response;
                }
                if(!appointment.EndTime.HasValue) {
                    response.Data = new { EndTime = "EndTime is required." };
                    response.HttpStatusCode = 400;
                    return response;
                }
                // AppointmentsLimitPerSlot, SlotDuration and WorkingDays must each be at least 1.
                // Zero and negative values are rejected with the same "required" wording.
                if (appointment.AppointmentsLimitPerSlot <= 0)
                {
                    response.Data = new { AppointmentsLimitPerSlot = "AppointmentsLimits Per Slot is required." };
                    response.HttpStatusCode = 400;
                    return response;
                }
                if (appointment.SlotDuration <= 0)
                {
                    response.Data = new { SlotDuration = "SlotDuration is required." };
                    response.HttpStatusCode = 400;
                    return response;
                }
                if (appointment.WorkingDays <= 0)
                {
                    response.Data = new { WorkingDays = "WorkingDays is required." };
                    response.HttpStatusCode = 400;
                    return response;
                }
                // At most one settings record per organisation. A second create is refused, and
                // changes must go through UpdateAppointmentSettings.
                var appSetting= _repo.CheckAppointmentSettingsExits(_currentUserDetails.OrgId);
                if(appSetting!=null)
                {
                    response.Data = new { Message = "Appointment setting with given organisation already exists." };
                    return response;
                }
                // The organisation always comes from the caller's scope, so any OrganisationId in
                // the request body is overwritten.
                appointment.OrganisationId = _currentUserDetails.OrgId;
                // The repository returns the new key, which is converted to int and written back
                // so the response echoes the stored record.
                appointment.Id = Convert.ToInt32(_repo.CreateAppointmentsetting(appointment));
                response.Data = new BaseResponseData { AppointmentSetting = appointment };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(e, null, "CreateAppointmentSettings");
            }
            return response;
}

        /// <summary>
        /// Applies the same field checks as CreateAppointmentSettings, then updates the record.
        /// Success is reported only when the repository reports more than zero affected rows.
        /// Otherwise the response stays Fail with no message, for example when the target row does
        /// not exist.
        /// </summary>
        public BaseResponse UpdateAppointmentSettings(AppointmentSettingDBO appSetting)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (!appSetting.StartTime.HasValue)
                {
                    response.Data = new { StartTime = "StartTime is required." };
                    response.HttpStatusCode = 400;
                    return response;
                }
                if (!appSetting.EndTime.HasValue)
                {
                    response.Data = new { EndTime = "EndTime is required." };
                    response.HttpStatusCode = 400;
                    return response;
                }
                if (appSetting.AppointmentsLimitPerSlot <= 0)
                {
                    response.Data = new { AppointmentsLimitPerSlot = "AppointmentsLimits Per Slot is required." };
                    response.HttpStatusCode = 400;
                    return response;
                }
                if (appSetting.SlotDuration <= 0)
                {
                    response.Data = new { SlotDuration = "SlotDuration is required." };
                    response.HttpStatusCode = 400;
                    return response;
                }
                if (appSetting.WorkingDays <= 0)
                {
                    response.Data = new { WorkingDays = "WorkingDays is required." };
                    response.HttpStatusCode = 400;
                    return response;
                }
                // Both keys come from the request context rather than the body. The organisation
                // is the caller's OrgId and the record Id is ResourceId.
                appSetting.OrganisationId = _currentUserDetails.OrgId;
                appSetting.Id = _currentUserDetails.ResourceId;
                if (_repo.UpdateAppointmentsetting(appSetting) > 0)
                {
                    response.Status = ResponseStatus.Success;
                }
               
            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(e, null, "UpdateAppointmentSettings");
            }
            return response;
        }

        /// <summary>
        /// An orgId of 0, the default, means all of the caller's owned organisations. Any other
        /// value is queried on its own as given. The list returned by the repository is passed
        /// through unchanged.
        /// </summary>
        public BaseResponse GetAppointmentSettings(int orgId = 0)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                List<int> organisations = new List<int>();
                if (orgId != 0)
                {
                    organisations.Add(orgId);
                }
                else
                {
                    organisations = _currentUserDetails.OwnedOrgs;
                }
                var results = _repo.GetAppointmentSettings(organisations);
                response.Data = new BaseResponseData { AppointmentSettings = results };
            }
            catch (Exception e)
            {
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                LogError(e, null, "GetAppointmentSettings");
            }
            return response;
        }

        /// <summary>
        /// Books an appointment for the caller's organisation. By default it is booked for the
        /// calling user. When a mobile number and a positive CountryID are supplied, it is instead
        /// booked for the person with that number, who is created if unknown and linked to the
        /// organisation if not yet a member. The approval status depends on the organisation's
        /// auto-approval setting.
        /// </summary>
        public BaseResponse CreateAppointment(AppointmentDBO appointment)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Both times are required. Nothing here checks that the end is after the start or
                // that the chosen slot is still free.
                if (!appointment.AppointmentStartTime.HasValue)
                {
                    response.Data = new { AppointmentStartTime = "Appointment StartTime is required." };
                    response.HttpStatusCode = 400;
                    return response;
                }
                if (!appointment.AppointmentEndTime.HasValue)
                {
                    response.Data = new { AppointmentEndTime = "Appointment EndTime is required." };
                    response.HttpStatusCode = 400;
                    return response;
                }
                // Opened explicitly because UsersRepo works on this shared connection. The finally
                // block closes it on every exit path, including the validation returns above that
                // happen before it is opened.
                _conn.Open();
                int userId = _currentUserDetails.CurentUserId;
                UsersRepo userRepo = new UsersRepo(_conn);
                if (!string.IsNullOrWhiteSpace(appointment.MobileNumber) && appointment.CountryID!=null && appointment.CountryID>0)
                {
                    // The person is identified by mobile number and country together, so the same
                    // number under two countries gives two different users.
                    var user = userRepo.GetUserIDByMobileNumber(appointment.MobileNumber, appointment.CountryID.Value);
                    if (user == null)
                    {
                        user = new UserDBO()
                        {
                            CountryId = appointment.CountryID,
                            DisplayName= appointment.UserName,
                            MobileNumber = appointment.MobileNumber,
                        };
                        // A new user starts with only a display name, country and number.
                        // InsertUser's return value becomes the id used for the booking.
                        user.Id = Convert.ToInt32(userRepo.InsertUser(user));
                    }
                    else
                    {
                        // For an existing user, the submitted name overwrites the stored first and
                        // last names. The text before the first space becomes FirstName and the
                        // rest becomes LastName. "Ana Maria Lopez" gives "Ana" and "Maria Lopez",
                        // and a single word gives an empty LastName. A null UserName throws here
                        // and yields Error.
                        var parts = appointment.UserName.Split(' ');
                        user.FirstName = parts[0];
                        user.LastName = string.Join(" ", parts.Skip(1));
                        userRepo.UpdateUserFirstLast(user.FirstName,user.LastName,user.Id.Value);
                    }
                    userId = user.Id.Value;
                    // Ensures the booked person belongs to the caller's organisation. A missing
                    // link is created as a non-verified normal user without portal access, and an
                    // existing link is left as it is.
                    var userAssoc = userRepo.GetUserOrganisation(userId, _currentUserDetails.OrgId);
                    if (userAssoc == null)
                    {
                        userAssoc = new UserOrganisationDBO()
                        {
                            UserId = userId,
                            OrganisationId = _currentUserDetails.OrgId,
                            Role = Role.NormalUser,
                            VerificationStatus = VerificationStatus.NonVerified,
                            IsPortalUser = false
                        };
                        userRepo.InsertUserOrganisation(userAssoc);
                    }
                }
                appointment.UserId = userId;
                appointment.OrganisationId = _currentUserDetails.OrgId;
                // When the organisation's auto-approval is ON, the booking is Approved
                // immediately. Any other value, including off or unset, leaves it Pending.
                var autoApprovalValue = _repo.GetOrganisationAutoApprovalValue(appointment.OrganisationId);
                if (autoApprovalValue == AutoApproval.ON)
                {
                    appointment.ApprovalStatus = AppointmentApprovalStatus.Approved;
                }
                else
                {
                    appointment.ApprovalStatus = AppointmentApprovalStatus.Pending;
                }
                appointment.Id = _repo.CreateAppointment(appointment);
                response.Data = new BaseResponseData { Appointment = appointment };
                response.Status = ResponseStatus.Success;
                return response;
            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(e, null, "CreateAppointment");
            }
            finally
            {
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Returns one page of appointments across the permitted organisations. A null filter is
        /// replaced by defaults. The requested organisations are narrowed to those the caller owns,
        /// and the response carries a Fail message if none remain. PageLimit is capped at the
        /// configured MAX_PAGE_LIMIT.
        /// </summary>
        public BaseResponse GetAppointments(AppointmentsFilter appointmentFilter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                int maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                int total = 0;

                if (appointmentFilter == null)
                {
                    appointmentFilter = new AppointmentsFilter();
                }
                if (appointmentFilter.OrgId == null)
                {
                    appointmentFilter.OrgId = _currentUserDetails.OwnedOrgs;
                }
                appointmentFilter.OrgId = _currentUserDetails.OwnedOrgs.Intersect(appointmentFilter.OrgId).ToList();
                if (appointmentFilter.OrgId.Count == 0 || appointmentFilter.OrgId == null)
                {
                    response.Data= new { Message = "Given OrganisationId is invalid. " };
                    return response;
                }
                // A requested limit of 500 against a maximum of 100 becomes 100. Smaller limits,
                // including 0, pass through unchanged.
                appointmentFilter.PageLimit = (appointmentFilter.PageLimit > maxPageLimit) ? maxPageLimit : appointmentFilter.PageLimit; 
                // The page number becomes a row offset, as in ExportAppointments. Page 2 with a
                // limit of 25 gives offset 25.
                appointmentFilter.PageNumber = (appointmentFilter.PageNumber - 1) * appointmentFilter.PageLimit;
                var results = _repo.GetAppointments(appointmentFilter.OrgId, appointmentFilter.PageNumber,appointmentFilter.PageLimit,appointmentFilter.SearchTerm,appointmentFilter.SortingColumn,appointmentFilter.SortingOrder,appointmentFilter.FromDate,appointmentFilter.ToDate,appointmentFilter.LocationId,appointmentFilter.UserId, out total);
                // The total record count is included only when paging is in effect, meaning the
                // offset or the limit is positive. A default filter with PageNumber 1 and
                // PageLimit 0 gives offset 0 and returns results without TotalNumberOfRecords.
                if(appointmentFilter.PageNumber>0 || appointmentFilter.PageLimit > 0)
                {
                    response.Data = new BaseResponseData { Appointments = results, TotalNumberOfRecords = total };
                    response.Status = ResponseStatus.Success;
                    return response;
                }
                response.Data = new BaseResponseData { Appointments = results };
                response.Status = ResponseStatus.Success;
                return response;
            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(e, null, "GetAppointments");
            }
            finally
            {
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Splits the caller's organisation's daily window into slots of SlotDuration minutes and
        /// marks a slot unavailable when it is full or the current user already has a booking in
        /// it. If the organisation has no timing settings, the method returns Fail with no data. A
        /// default DateTime is treated as a missing date.
        /// </summary>
        public BaseResponse GetAvailableSlots(DateTime appointmentDate)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            List<AvailableSlotsDBO> slots = null;
            List<AppointmentDBO> appointmentsScheduled = null;
            try
            {
                if (appointmentDate == DateTime.MinValue)
                {
                    response.Data = new { AppointmentDate = "Please pass valid date." };
                    return response;
                }
                var orgId= _currentUserDetails.OrgId;
                slots = new List<AvailableSlotsDBO>();
                OrganisationAppointmentTimingsDBO appointmentTiming = _repo.GetOrganisationAppointmentTimings(orgId);
                
                if (appointmentTiming != null)
                {
                    List<TimeSpan> slotsStartTiming = new List<TimeSpan>();
                    int slotDuration = appointmentTiming.SlotDuration.Value;
                    // The fixed calendar day only anchors the time arithmetic. Only TimeOfDay is
                    // kept from each slot, so the date itself never reaches the output.
                    DateTime startTime = new DateTime(2014, 1, 1, appointmentTiming.StartTime.Hours, appointmentTiming.StartTime.Minutes, appointmentTiming.StartTime.Seconds);
                    DateTime endTime = new DateTime(2014, 1, 1, appointmentTiming.EndTime.Hours, appointmentTiming.EndTime.Minutes, appointmentTiming.EndTime.Seconds);
                    // A start later than the end means the window crosses midnight, so the end
                    // moves to the next day. Otherwise the loop would produce no slots. With a
                    // start of 22:00, an end of 02:00 and 60 minutes, this yields slots at 22:00,
                    // 23:00, 00:00 and 01:00, and the 23:00 slot ends at 00:00.
                    if (appointmentTiming.StartTime > appointmentTiming.EndTime)
                    {
                        endTime = endTime.AddDays(1);
                    }
                        // Slots start at StartTime and step by the duration while the slot start
                        // is before the end. The last slot can run past EndTime: with 09:00 to
                        // 10:00 and 45 minutes, slots start at 09:00 and 09:45, and the second
                        // ends at 10:30.
                        for (var dt = startTime; dt < endTime; dt = dt.AddMinutes(slotDuration))
                        {
                            DateTime slotEndTime = dt.AddMinutes(Convert.ToDouble(appointmentTiming.SlotDuration));
                            slots.Add(new AvailableSlotsDBO()
                            {
                                SlotStartTime = dt.TimeOfDay,
                                SlotEndTime = slotEndTime.TimeOfDay,
                                Availability = true
                            });
                            slotsStartTiming.Add(dt.TimeOfDay);
                        }
                        // Bookings are fetched for the requested date. They are matched to slots
                        // only by time of day, so the overnight slots after midnight are compared
                        // with that same date's early-morning bookings.
                        appointmentsScheduled = _repo.GetAppointmentsScheduledOnGivenDay(appointmentDate, orgId);
                    if (appointmentsScheduled != null && appointmentsScheduled.Count > 0)
                    {
                        bool userHasAppointment = false;
                        for (int index = 0; index < slots.Count; index++)
                        {
                            userHasAppointment = false;
                            int appointmentCount =GetAppointmentsCountBasedOnTimeSlot(slots[index].SlotStartTime, appointmentsScheduled, out userHasAppointment);

                            // A slot with a limit of 3 is closed once three bookings share its
                            // start time. It is also closed for a user who already holds one of
                            // those bookings, even if the slot has room.
                            if (appointmentCount >= appointmentTiming.AppointmentsLimitPerSlot || userHasAppointment)
                            {
                                slots[index].Availability = false;
                            }
                        }
                    }
                    response.Data = new BaseResponseData { AvailableSlots = slots };
                    response.Status = ResponseStatus.Success;
                    return response;
                }
            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(e, null, "GetAvailableSlots");
            }
            finally
            {
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Changes an approval status through the repository, using the request's ResourceId as the
        /// second argument. A null request returns Fail with a message. Success requires more than
        /// zero affected rows.
        /// </summary>
        public BaseResponse UpdateAppointmentStatus(ApprovalStatusRequest approvalStatus)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (approvalStatus==null)
                {
                    response.Message = "Invalid approval status.";
                    return response;
                }
                int userId = _currentUserDetails.ResourceId;
                if (_repo.UpdateAppointmentStatus(approvalStatus.ApprovalStatus, userId) > 0)
                {
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(e, null, "UpdateAppointmentStatus");
            }
            finally
            {
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Counts the bookings whose start time falls on the given slot start and reports whether
        /// one of them belongs to the calling user. Only the hour and minute of each booking are
        /// compared, because seconds are dropped by formatting to HH:mm. A booking at 09:30:45
        /// counts toward the 09:30 slot. A booking with no start time becomes 00:00 and counts
        /// toward a midnight slot.
        /// </summary>
        public int GetAppointmentsCountBasedOnTimeSlot(TimeSpan slotStartTime, List<AppointmentDBO> appointmentsScheduled, out bool userHasAppointment)
        {
            int bookings = 0;
            userHasAppointment = false;
            for (int i = 0; i < appointmentsScheduled.Count; i++)
            {
                DateTime time = appointmentsScheduled[i].AppointmentStartTime.GetValueOrDefault();
                // "HH" gives a 24-hour clock, so 14:05 parses back to the TimeSpan 14:05:00 and
                // matches a slot start built from TimeOfDay.
                TimeSpan ts= TimeSpan.Parse(time.ToString("HH:mm"));
                if(slotStartTime== ts)
                {
                    if(_currentUserDetails.CurentUserId == appointmentsScheduled[i].UserId)
                    {
                        userHasAppointment = true;
                    }
                    bookings++;
                }
            }
            return bookings;
        }

        /// <summary>
        /// Passes the given user id straight to the repository and returns whatever list it yields,
        /// with no organisation filtering in this method.
        /// </summary>
        public BaseResponse GetAppointmentsByUser(int userId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                var results = _repo.GetAppointmentsByUser(userId);
                response.Data = new BaseResponseData { Appointments = results };
            }
            catch (Exception e)
            {
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                LogError(e, null, "GetAppointmentsByUser");
            }
            return response;
        }

        /// <summary>
        /// Searches within the caller's current organisation only. A null result from the
        /// repository leaves the response as Success with no Data, so callers cannot tell it apart
        /// from an empty search by Status alone.
        /// </summary>
        public BaseResponse GetAppointmentsInfo(string searchTerm)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            int orgId = _currentUserDetails.OrgId;
            try
            {
                List<AppointmentDBO> results = _repo.GetAppointmentsInfo(orgId, searchTerm);
                if (results != null)
                {
                    response.Data = new BaseResponseData { Appointments = results };
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception e)
            {
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                LogError(e, null, "GetAppointmentsInfo");
            }
            return response;
        }
    }
}
