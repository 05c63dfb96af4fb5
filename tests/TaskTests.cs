/*
 * Exercises the task routes of one organisation, mixing API calls with direct MySQL writes and
 * reads. Rows written before the first call set the UID format and the task statuses that the API
 * relies on. The created task id then threads through listing, reading, counting, updating and
 * deletion. Deletion uses the singular Task route, while every other call uses Tasks.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IncidentReporter.Tests
{
    public class TaskTests
    {
        // A task is created (its UID from the organisation's format), listed, read, counted on its site, changed through
        // the multipart "Request" form and deleted; one without a description is refused, and a deleted one is not found.
        [Fact]
        public async Task TaskIsCreatedListedReadUpdatedAndDeleted()
        {
            var s = OrgSetupSession.Create("Tasks");
            using (var db = TestEnv.OpenDb())
            {
                // The preference joins three attributes with '/', so with short code TST the first
                // task is expected to read TST/TA/00001: TST, then TA, then serial 1 padded to
                // five digits. Existing preferences are deleted first, so the insert leaves a
                // single row for the organisation.
                new MySqlCommand("UPDATE organisations SET short_code = 'TST' WHERE id = " + s.OrgId
                    + "; DELETE FROM organisation_preferences WHERE org_id = " + s.OrgId + "; INSERT INTO organisation_preferences (org_id, page_flags) VALUES (" + s.OrgId
                    + ", '[{\"TaskUIDFormatOptions\":{\"Attributes\":[\"OrganisationShortCode\",\"Ta_SSC\",\"FiveDigitSerialNumber\"],\"Separator\":\"/\"}}]')"
                    + "; INSERT INTO task_statuses (organisation_id, name, past_tense_name, status, v_status, closable_status) VALUES ("
                    + s.OrgId + ", 'Open', 'Open', 1, 0, '0'), (" + s.OrgId + ", 'Assigned', 'Assigned', 1, 0, '0')", db).ExecuteNonQuery();
            }
            string tasks = "Organisations/" + s.OrgId + "/Tasks";
            string text = "Mend the rail " + Guid.NewGuid().ToString("N").Substring(0, 8);

            var created = await TestEnv.CallApi(HttpMethod.Post, tasks,
                new { SiteId = s.SiteA, TaskDescription = text, Priority = 2, AssigneeIds = new[] { s.UserId }, DueDate = DateTime.UtcNow.AddDays(7) }, s.Token);
            Assert.True((string)created.Body?["Status"] == "Success", "POST Tasks: " + TestEnv.Show(created));
            int taskId = (int)created.Body["Data"]["TaskId"];
            Assert.Equal("TST/TA/00001", (string)created.Body["Data"]["TaskUid"]);

            var listed = await TestEnv.CallApi(HttpMethod.Get, tasks + "?PageNumber=1&PageLimit=10", null, s.Token);
            // A task created with an assignee is expected to list with the Assigned status, one of
            // the two statuses inserted above.
            Assert.Contains((JArray)listed.Body["Data"]["Tasks"], t => (int)t["Id"] == taskId && (string)t["TaskStatusName"] == "Assigned");

            var read = await TestEnv.CallApi(HttpMethod.Get, tasks + "/" + taskId, null, s.Token);
            Assert.Equal(text, (string)read.Body["Data"]["TaskDescription"]);
            string status;
            // The status id is read from the database because the counts route filters on status
            // ids. The only task on the site must count as one site task and as one upcoming task,
            // given its due date a week ahead.
            using (var db = TestEnv.OpenDb())
                status = Convert.ToString(new MySqlCommand("SELECT task_status FROM tasks WHERE id = " + taskId, db).ExecuteScalar());
            var counts = await TestEnv.CallApi(HttpMethod.Get, tasks + "/List/Site/" + s.SiteA + "/Counts?Type=site&ChartStatusIds=" + status + "&SiteIds=" + s.SiteA, null, s.Token);
            Assert.True((int?)counts.Body?["Data"]?["Result"]?["SiteTasksCount"] == 1 && (int)counts.Body["Data"]["Result"]["UpcomingTasks"] == 1, "GET site task counts: " + TestEnv.Show(counts));
            var multi = await TestEnv.CallApi(HttpMethod.Post, tasks + "/List/Counts", new { SiteIds = new[] { s.SiteA } }, s.Token);
            Assert.True((int?)multi.Body?["Data"]?["Sites"]?[0]?["Counts"]?["TotalActions"] == 1, "POST task counts: " + TestEnv.Show(multi));

            // The update is sent as multipart form data, with the JSON in a field named Request.
            // The lambda builds a new body each time it is called.
            Func<HttpContent> form = () => new MultipartFormDataContent { { new StringContent("{\"TaskDescription\":\"" + text + " both sides\",\"Priority\":3}"), "Request" } };
            var put = await TestEnv.CallApi(HttpMethod.Put, tasks + "/" + taskId, form, s.Token);
            Assert.True((string)put.Body?["Status"] == "Success", "PUT Tasks: " + TestEnv.Show(put));
            read = await TestEnv.CallApi(HttpMethod.Get, tasks + "/" + taskId, null, s.Token);
            Assert.Equal(text + " both sides", (string)read.Body["Data"]["TaskDescription"]);

            var refused = await TestEnv.CallApi(HttpMethod.Post, tasks, new { SiteId = s.SiteA, TaskDescription = "" }, s.Token);
            Assert.Equal("Fail", (string)refused.Body["Status"]);

            var deleted = await TestEnv.CallApi(HttpMethod.Delete, "Organisations/" + s.OrgId + "/Task/" + taskId, null, s.Token);
            Assert.True((string)deleted.Body?["Status"] == "Success", "DELETE Task: " + TestEnv.Show(deleted));
            var gone = await TestEnv.CallApi(HttpMethod.Get, tasks + "/" + taskId, null, s.Token);
            // A missing task is checked through the HttpStatusCode field of the response body.
            Assert.Equal(404, (int)gone.Body["HttpStatusCode"]);
        }
    }
}
