/*
 * Seeds a course, a department, a training need identification and its course link straight into
 * MySQL, then runs a nomination through its routes. A nomination status is created first because
 * every nomination names one. The local Nomination builder fills in the same sites, departments,
 * courses and status, so create and update differ only in the remarks. Ids flow forward from each
 * response: the status Id into the builder, the NominationId into read, update and delete, and the
 * Uid into the list check.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class NominationsTests
    {
        // For a training need identification with a course, a nomination status is added and a user of a site and
        // department is nominated, read, listed, changed and deleted by a signed-in user with rights on Nominations; a
        // nomination without sites and an unknown one are refused.
        [Fact]
        public async Task UserIsNominatedChangedAndDeleted()
        {
            var s = OrgSetupSession.Create("Nominations");
            string path = "Organisations/" + s.OrgId + "/Nominations";
            int tniId, courseId, departmentId;
            using (var db = TestEnv.OpenDb())
            {
                // Each insert is followed by LAST_INSERT_ID on the same connection, so the helper
                // returns the new row's id.
                Func<string, int> insert = sql => Convert.ToInt32(new MySqlCommand(sql + "; SELECT LAST_INSERT_ID();", db).ExecuteScalar());
                courseId = insert("INSERT INTO courses (organisation_id, course_name, course_hrs, batch_size, status) VALUES (" + s.OrgId + ", 'Working at height', 8, 20, 1)");
                departmentId = insert("INSERT INTO departments (organisation_id, name, status) VALUES (" + s.OrgId + ", 'Maintenance', 1)");
                tniId = insert("INSERT INTO training_need_identification (organisation_id, uid, name, start_date, end_date, status) VALUES ("
                    + s.OrgId + ", 'TNI/00001', 'Plan 2027', '2027-01-04', '2027-03-31', 1)");
                // This row links the course to the identification, and the nominations below name
                // that same course.
                insert("INSERT INTO training_need_identification_courses (training_need_identification_id, course_id, organisation_id, status) VALUES (" + tniId + ", " + courseId + ", " + s.OrgId + ", 1)");
            }

            var status = await TestEnv.CallApi(HttpMethod.Post, path + "/Nomination-Statuses", new { Name = "Nominate", PastTenseName = "Nominated", Position = 1 }, s.Token);
            Assert.True((string)status.Body?["Status"] == "Success", "POST Nomination-Statuses: " + TestEnv.Show(status));
            int statusId = (int)status.Body["Data"]["Id"];
            Assert.Contains("Nominate", (await TestEnv.CallApi(HttpMethod.Get, path + "/Nomination-Statuses", null, s.Token)).Body.ToString());

            // A local function lets POST and PUT send one shape; the nominated user's CourseIds
            // repeat the top-level course.
            object Nomination(string remarks) => new
            {
                TrainingNeedIdentificationId = tniId,
                SiteIds = new[] { s.SiteA },
                DepartmentIds = new[] { departmentId },
                CourseIds = new[] { courseId },
                NominationStatusId = statusId,
                NominatedUsers = new[] { new { UserId = s.UserId, CourseIds = new[] { courseId }, Remarks = remarks } }
            };

            var created = await TestEnv.CallApi(HttpMethod.Post, path, Nomination("first pick"), s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Nominations: " + TestEnv.Show(created));
            int id = (int)created.Body["Data"]["NominationId"];

            var read = await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token);
            Assert.True((string)read.Body?["Status"] == "Success", "GET Nominations/{id}: " + TestEnv.Show(read));
            Assert.Contains("first pick", read.Body.ToString());

            var list = await TestEnv.CallApi(HttpMethod.Post, path + "/All", new { PageNumber = 1, PageLimit = 10 }, s.Token);
            Assert.True((string)list.Body?["Status"] == "Success", "POST Nominations/All: " + TestEnv.Show(list));
            // The list must contain the Uid that the create response returned.
            Assert.Contains((string)created.Body["Data"]["Uid"], list.Body.ToString());

            var changed = await TestEnv.CallApi(HttpMethod.Put, path + "/" + id, Nomination("second look"), s.Token);
            Assert.True((string)changed.Body?["Status"] == "Success", "PUT Nominations/{id}: " + TestEnv.Show(changed));
            Assert.Contains("second look", (await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token)).Body.ToString());

            // This request has an empty SiteIds and no status or users; the expected message names
            // the missing sites.
            var siteless = await TestEnv.CallApi(HttpMethod.Post, path, new { TrainingNeedIdentificationId = tniId, SiteIds = new int[0], DepartmentIds = new[] { departmentId }, CourseIds = new[] { courseId } }, s.Token);
            Assert.Equal("At least one Site ID is required.", (string)siteless.Body?["Message"]);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, path + "/" + id, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE Nominations/{id}: " + TestEnv.Show(deleted));
            var gone = await TestEnv.CallApi(HttpMethod.Get, path + "/" + id, null, s.Token);
            // After the delete, any status except Success is accepted.
            Assert.NotEqual("Success", (string)gone.Body?["Status"]);
        }
    }
}
