/*
 * Books an appointment as a member of a freshly set-up organisation and checks the stored row
 * directly in the database. It then reads the appointment settings and expects saving them to be
 * refused, because the organisation has no licence. The member is marked verified in the database
 * before any API call is made, and the booked id carries from the booking response into the
 * database query.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class AppointmentsTests
    {
        // A signed-in, verified member with rights on Appointments books an appointment in the organisation (one without its
        // times is refused) and it is stored for the organisation; the organisation's appointment settings are read,
        // and setting them up needs the licence (no paid invoice here: refused).
        [Fact]
        public async Task AppointmentIsBookedAndStored()
        {
            var s = OrgSetupSession.Create("Appointments");
            string org = "Organisations/" + s.OrgId;
            // Marks the session's user as verified on every user_organisation row of that user.
            // This must run before the bookings below.
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("UPDATE user_organisation SET verification_status = 1 WHERE user_id = " + s.UserId, db).ExecuteNonQuery();
            // Tomorrow at 09:00 UTC. A run at 23:50 on any day gives a 09:00 to 09:30 slot on the
            // next day, so the slot is always in the future.
            DateTime start = DateTime.UtcNow.Date.AddDays(1).AddHours(9);

            var missing = await TestEnv.CallApi(HttpMethod.Post, org + "/Appointments", new { Purpose = "Site visit" }, s.Token);
            Assert.True(missing.Status == 400, "POST Appointments without times: " + TestEnv.Show(missing));

            var booked = await TestEnv.CallApi(HttpMethod.Post, org + "/Appointments",
                new { AppointmentStartTime = start, AppointmentEndTime = start.AddMinutes(30), Purpose = "Site visit", LocationId = s.SiteA }, s.Token);
            Assert.True((string)booked.Body?["Status"] == "Success", "POST Appointments: " + TestEnv.Show(booked));
            // The new id is read as a long from Data.Appointment.Id and used only in the database
            // check below.
            long id = (long)booked.Body.SelectToken("Data.Appointment.Id");

            using (var db = TestEnv.OpenDb())
            {
                // Filtering on both id and organisation_id means the row must belong to this
                // organisation. If no row matches, ExecuteScalar gives null, "as string" keeps it
                // null, and the Equal fails.
                var row = new MySqlCommand("SELECT purpose FROM appointments WHERE id = " + id + " AND organisation_id = " + s.OrgId, db).ExecuteScalar();
                Assert.Equal("Site visit", row as string);
            }

            var settings = await TestEnv.CallApi(HttpMethod.Get, org + "/AppointmentSettings", null, s.Token);
            Assert.True((string)settings.Body?["Status"] == "Success", "GET AppointmentSettings: " + TestEnv.Show(settings));

            var unlicensed = await TestEnv.CallApi(HttpMethod.Post, org + "/AppointmentSettings",
                new { StartTime = "09:00:00", EndTime = "17:00:00", AppointmentsLimitPerSlot = 2, SlotDuration = 30, WorkingDays = 5 }, s.Token);
            // Without a paid invoice, saving the settings is expected to answer 405, not 400 or
            // 403.
            Assert.True(unlicensed.Status == 405, "POST AppointmentSettings without a licence: " + TestEnv.Show(unlicensed));
        }
    }
}
