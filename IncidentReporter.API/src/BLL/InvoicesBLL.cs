/*
 * Serves an organisation's invoices, either as a paged list or as a CSV export uploaded to S3. The
 * export reads invoices of the caller's first owned organisation and builds a six-column table
 * showing each date in its invoice's organisation time zone. It then writes the file and returns
 * its relative path. Invoices come through a repository built from the connection string, while
 * time-zone lookups use OrganisationRepo instances on the class's own connection.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;

namespace IncidentReporter.API.BLL
{
    public class InvoicesBLL : BaseBLL
    {
        InvoicesRepo _repo;
        RequestParams _currentUserDetails;
        string _connectionString;
        private MySqlConnection _conn;
        NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public InvoicesBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _conn = new MySqlConnection(_connectionString);
            _repo = new InvoicesRepo(connectionString);
            _currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// The response starts as Success and becomes Fail, with no Data, only when no invoices
        /// come back. A new, unset filter is passed, and the returned record count is not used.
        /// </summary>
        public BaseResponse ExportInvoices()
        {
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                OrganisationRepo orgRepo = new OrganisationRepo(_conn);
                InvoicesFilter invoiceFilter = new InvoicesFilter();
                int recordCount = 0;
                var invoices = _repo.GetInvoices(invoiceFilter, _currentUserDetails.OwnedOrgs.FirstOrDefault(), out recordCount);
                if (invoices == null || invoices.Count == 0)
                {
                    response.Status = ResponseStatus.Fail;
                    return response;
                }
                DataTable final = ConvertInvoicesToDataTable(invoices);

                // The file name is stamped with the current time in the first owned organisation's
                // zone, formatted by EXPORTED_FILE_DATE_FORMAT, so exports that format to the same
                // string get the same name.
                string orgTimezone = orgRepo.GetTimeZoneByOrgId(_currentUserDetails.OwnedOrgs.FirstOrDefault());
                DateTime orgTime = TimeConverter.LocalTime(DateTime.UtcNow, orgTimezone);
                string folderPath = ConfigurationManager.AppSettings["EXPORTS_FOLDER"];
                string dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                string exportFormat = ".csv";
                string fileName = Path.Combine(folderPath, string.Format("{0}{1}{2}", "TELMEVO_Invoices_", orgTime.ToString(dateFormat), exportFormat));
                // fileName stays relative. MapPath turns it into the physical path the CSV is
                // written to, while the relative form is the upload key and the path returned.
                string filePath = HttpContext.Current.Server.MapPath(Path.Combine("~", fileName));
                ExcelHelper.WriteDataToCSV(final, filePath);
                AttachmentsHelper.UploadFileToS3(filePath, fileName);

                response.Data = new BaseResponseData()
                {
                    ExportResponse = new ExportResponse() { FilePath = fileName }
                };
                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "ExportInvoices");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Each row looks up its own invoice's organisation time zone, one repository call per
        /// invoice, before converting the dates and formatting them with EXPORTS_DATE_FORMAT.
        /// OrganisationId and the three dates are read with .Value, so a missing one throws and the
        /// export reports Error.
        /// </summary>
        private DataTable ConvertInvoicesToDataTable(List<InvoicesDBO> invoices)
        {
            OrganisationRepo _orgRepo = new OrganisationRepo(_conn);
            DataTable dt = new DataTable();
            dt.Columns.Add("Package");
            dt.Columns.Add("Start Date");
            dt.Columns.Add("End Date");
            dt.Columns.Add("Purchased Date");
            dt.Columns.Add("Payment Reference Number");
            dt.Columns.Add("Amount");
            string dateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];
            DataRow dr = null;
            for (int i = 0; i < invoices.Count; i++)
            {
                string orgTimezone = _orgRepo.GetTimeZoneByOrgId(invoices[i].OrganisationId.Value);
                dr = dt.NewRow();
                dr["Package"] = invoices[i].PackageName;
                dr["Start Date"] = Utils.FormatDateTime(TimeConverter.LocalTime(invoices[i].StartDate.Value, orgTimezone), dateFormat);
                dr["End Date"] = Utils.FormatDateTime(TimeConverter.LocalTime(invoices[i].EndDate.Value, orgTimezone), dateFormat);
                dr["Purchased Date"] = Utils.FormatDateTime(TimeConverter.LocalTime(invoices[i].Created.Value, orgTimezone), dateFormat);
                dr["Payment Reference Number"] = invoices[i].PaymentReferenceNumber;
                // Currency then amount, trimmed: USD with 40 gives "USD 40", no currency gives
                // "40", no amount gives "USD 0".
                dr["Amount"] = string.Format("{0} {1}", invoices[i].CurrencyCode ?? "", invoices[i].AmountPaid ?? 0).Trim();

                dt.Rows.Add(dr);
            }
            return dt;
        }

        public BaseResponse GetAllInvoices(InvoicesFilter invoice)
        {
            var response = new BaseResponse(ResponseStatus.Success);
            int orgId = 0;
            try
            {
                orgId = _currentUserDetails.OrgId;
                int recordCount = 0;


                int maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);

                // After capping, PageNumber is rewritten in the caller's filter as a row offset:
                // page 3 with limit 20 becomes offset 40.
                invoice.PageLimit = invoice.PageLimit > maxPageLimit ? maxPageLimit : invoice.PageLimit;
                invoice.PageNumber = (invoice.PageNumber - 1) * invoice.PageLimit;
                var invoices = _repo.GetInvoices(invoice, orgId, out recordCount);

                // This tests the offset and the capped limit, so the total is returned when either
                // is positive; page 1 with limit 0 gives offset 0 and no total.
                if (invoice.PageNumber > 0 || invoice.PageLimit > 0)
                {
                    response.Data = new BaseResponseData()
                    {
                        Invoices = invoices,
                        TotalNumberOfRecords = recordCount
                    };
                }
                else
                {
                    response.Data = new BaseResponseData()
                    {
                        Invoices = invoices
                    };
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetAllInvoices");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }
    }
}
