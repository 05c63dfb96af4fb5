using System;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class IntegrationsTests
    {
        // Integrations need the organisation's licence: for an organisation with no paid, current invoice (the payment
        // service stand-in answers unpaid) adding or changing its CRM integration is refused with 405 and nothing is
        // stored.
        [Fact]
        public async Task IntegrationNeedsALicence()
        {
            var user = OrgSetupSession.Create();
            string root = "Organisations/" + user.OrgId + "/Integrations";

            var added = await TestEnv.CallApi(HttpMethod.Post, root,
                new { IntegrationType = 1, IntegrationSettings = new[] { new { KeyName = "CrmURL", KeyValue = "http://127.0.0.1:8086/crm" } } }, user.Token);
            Assert.True(added.Status == 405, "POST Integrations without a licence: " + TestEnv.Show(added));

            var changed = await TestEnv.CallApi(HttpMethod.Put, root + "/1", new { IntegrationType = 1, Status = 1, IntegrationSettings = new object[0] }, user.Token);
            Assert.True(changed.Status == 405, "PUT Integrations without a licence: " + TestEnv.Show(changed));

            using (var db = TestEnv.OpenDb())
                Assert.Equal(0L, Convert.ToInt64(new MySqlCommand("SELECT COUNT(*) FROM integrations WHERE organisation_id = " + user.OrgId, db).ExecuteScalar()));
        }

        // A licensed organisation whose CRM setting is refused by the database (an address longer than the 255 characters
        // key_value holds) gets an error and no integration row: the integration and its settings are one transaction.
        [Fact]
        public async Task RefusedSettingLeavesNoIntegration()
        {
            var user = OrgSetupSession.Create();
            using (var db = TestEnv.OpenDb())
                new MySqlCommand("INSERT INTO invoices (organisation_id, start_date, end_date, status) VALUES (" + user.OrgId
                    + ", UTC_DATE() - INTERVAL 1 DAY, UTC_DATE() + INTERVAL 30 DAY, 1)", db).ExecuteNonQuery();

            var added = await TestEnv.CallApi(HttpMethod.Post, "Organisations/" + user.OrgId + "/Integrations",
                new { IntegrationType = 1, IntegrationSettings = new[] { new { KeyName = "CRM_URL", KeyValue = "http://127.0.0.1:8086/crm/" + new string('a', 260) } } }, user.Token);
            Assert.True((string)added.Body?["Status"] == "Error", "POST Integrations (setting too long): " + TestEnv.Show(added));

            using (var db = TestEnv.OpenDb())
                Assert.Equal(0L, Convert.ToInt64(new MySqlCommand("SELECT COUNT(*) FROM integrations WHERE organisation_id = " + user.OrgId, db).ExecuteScalar()));
        }
    }
}
