using System;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace IncidentReporter.Tests
{
    public class PaymentsTests
    {
        // The packages are listed to anyone; the owner of an organisation who reports a payment for a package gets no
        // invoice, because the payment service (its stand-in) holds no paid order under that reference, and none is
        // listed; a report without a payment reference is refused.
        [Fact]
        public async Task UnpaidOrderMakesNoInvoice()
        {
            var s = OrgSetupSession.Create();
            string name = "Standard " + Guid.NewGuid().ToString("N").Substring(0, 6);
            int packageId;
            using (var db = TestEnv.OpenDb())
            {
                var insert = new MySqlCommand("INSERT INTO packages (name, price_per_month_gbp, price_per_month_inr, price_per_month_usd) VALUES (@n, 10, 900, 12); SELECT LAST_INSERT_ID();", db);
                insert.Parameters.AddWithValue("@n", name);
                packageId = Convert.ToInt32(insert.ExecuteScalar());
                // The invoice routes are the organisation owner's: the member's role in it is the owner's (2).
                new MySqlCommand("UPDATE user_organisation SET role_id = 2, status = 1 WHERE user_id = " + s.UserId + " AND organisation_id = " + s.OrgId, db).ExecuteNonQuery();
            }

            var packages = await TestEnv.CallApi(HttpMethod.Get, "Packages");
            Assert.True((string)packages.Body?["Status"] == "Success" && packages.Body.ToString().Contains(name), "GET Packages: " + TestEnv.Show(packages));

            string invoices = "Organisations/" + s.OrgId + "/Invoices";
            var unpaid = await TestEnv.CallApi(HttpMethod.Post, invoices,
                new { PaymentReferenceNumber = "ORDER-" + Guid.NewGuid().ToString("N"), PackageId = packageId, AmountPaid = 12, NumberOfMonths = 1 }, s.Token);
            Assert.True((string)unpaid.Body?["Status"] == "Fail" && unpaid.Body.ToString().Contains("Paypal order not found"), "POST Invoices: " + TestEnv.Show(unpaid));

            var listed = await TestEnv.CallApi(HttpMethod.Get, invoices, null, s.Token);
            Assert.True(listed.Status == 200 && !listed.Body.ToString().Contains("ORDER-"), "GET Invoices: " + TestEnv.Show(listed));

            var noReference = await TestEnv.CallApi(HttpMethod.Post, invoices, new { PackageId = packageId, AmountPaid = 12, NumberOfMonths = 1 }, s.Token);
            Assert.True(noReference.Body.ToString().Contains("PaymentReferenceNumber is required."), "POST Invoices without a reference: " + TestEnv.Show(noReference));
        }
    }
}
