/*
 * Reads and writes subscription invoices, coupon state, renewal reminders, and per-organisation
 * invoices with their line items in MySQL, mostly through Dapper calls on the connection inherited
 * from BaseRepo. Every method follows the same shape: build a parameter object, call
 * OpenConnection, run one statement or batch, and pass the returned flag back to CloseConnection
 * in a finally block. The three paged list methods build their SQL with a StringBuilder. They add
 * SQL_CALC_FOUND_ROWS and a trailing SELECT FOUND_ROWS() only when paging is requested, so one
 * round trip returns both the page and the total match count. Insert methods stamp UTC times onto
 * the object passed in before binding its properties by name.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Data access for the invoices, packages, coupons, coupon_usage, renewal_reminders,
    /// org_invoices and org_invoice_details tables; every query below runs on the inherited _conn.
    /// </summary>
    public class InvoicesRepo : BaseRepo
    {
        /// <summary>
        /// Either reuses an existing MySqlConnection or gives BaseRepo a connection string to build
        /// one from.
        /// </summary>
        public InvoicesRepo(MySqlConnection conn) : base(conn) { }

        public InvoicesRepo(string connectionString) : base(connectionString) { }

        /// <summary>
        /// Maps a UI sort key to a fixed SQL column fragment, so only these four literal strings
        /// can ever reach the ORDER BY clause. The comparison is exact and case-sensitive, so
        /// "created" gives "" just like an unknown key.
        /// </summary>
        private string ReturnDBColumnName(string sortColumn)
        {
            var sortCol = string.Empty;
            if (sortColumn == "PackageName")
            {

                sortCol = "p.name";
            }

            if (sortColumn == "Created")
            {
                sortCol = "i.created";
            }

            if (sortColumn == "StartDate")
            {
                sortCol = "i.start_date";
            }

            if (sortColumn == "EndDate")
            {
                sortCol = "i.end_date";
            }


            return sortCol;
        }
        /// <summary>
        /// Lists one organisation's package invoices with an optional substring search and
        /// multi-column sort. Paging is on when either PageNumber or PageLimit is positive;
        /// recordCount is then the total number of matches before LIMIT.
        /// </summary>
        public List<InvoicesDBO> GetInvoices(InvoicesFilter invoice, int orgId, out int recordCount)
        {
            // Starts false so the finally block still has a value to pass if building the SQL
            // throws before OpenConnection runs.
            var openConnection = false;

            var query = new StringBuilder();

            try
            {
                // SQL_CALC_FOUND_ROWS makes the server remember the unlimited match count for the
                // FOUND_ROWS() query appended later; it only matters when a LIMIT is added, so the
                // same condition guards both.
                if (invoice.PageNumber > 0 || invoice.PageLimit > 0)
                {
                    query.Append(@"SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    query.Append(@"SELECT ");
                }

                // The inner join to packages drops any invoice whose package_id has no package
                // row. The org filter is always present, so every later clause can begin with
                // "and" or "order by".
                query.Append(@" i.id as Id,
                                i.package_id as PackageId, 
                                p.name as PackageName,
                                i.currency_code as CurrencyCode,
                                i.amount_paid as AmountPaid,
                                i.start_date as StartDate, 
                                i.end_date as EndDate,
                                i.payment_reference_number as PaymentReferenceNumber, 
                                i.created as Created,
                                i.modified as Modified, 
                                i.no_of_months as NumberOfMonths,
                                i.organisation_id as OrganisationId
                                from invoices as i
                                     join packages as p on i.package_id = p.id
                                 WHERE i.organisation_id = @orgId ");

                // A whitespace-only term counts as no search. Otherwise the term matches as a
                // substring of either the payment reference or the package name; a % or _ inside
                // the term still acts as a LIKE wildcard.
                if (!string.IsNullOrWhiteSpace(invoice.SearchTerm))
                {

                    query.Append(" and ");
                    var paymentRefNumber = "i.payment_reference_number LIKE CONCAT('%', @searchTerm, '%')";
                    var packageName = " OR p.name  LIKE CONCAT('%', @searchTerm, '%')";
                    // The parentheses keep the OR inside the search, so rows from other
                    // organisations cannot match through the package-name branch.
                    var text = "(" + paymentRefNumber + "  " + packageName + ")";

                    query.Append(text);
                }

                // Custom sorting needs both lists and at least one order entry. The loop runs over
                // SortingOrder's count and reads SortingColumn at the same index, so the two lists
                // are expected to line up pair by pair.
                if (invoice.SortingColumn != null && invoice.SortingOrder != null && invoice.SortingOrder.Count > 0)
                {
                    var sortColumn = string.Empty;
                    var sortOrder = string.Empty;
                    var dbColumnName = string.Empty;
                    var sortBy = string.Empty;
                    for (int i = 0; i < invoice.SortingOrder.Count; i++)
                    {
                        sortColumn = invoice.SortingColumn[i].ToString();

                        sortOrder = invoice.SortingOrder[i].ToString();
                        // Anything other than "desc" in any letter case, including an empty
                        // string, becomes "asc", so only the two keywords can reach the SQL.
                        sortOrder = string.Equals(sortOrder, "desc", StringComparison.OrdinalIgnoreCase) ? "desc" : "asc";

                        // An unknown column name gives "" from the mapping, so that entry sorts
                        // on i.created instead.
                        dbColumnName = ReturnDBColumnName(sortColumn);
                        if (dbColumnName == string.Empty)
                        {
                            dbColumnName = "i.created";
                        }

                        sortBy = dbColumnName + " " + sortOrder;
                        // The first pair opens the clause and later pairs are comma-joined. For
                        // example, columns ["Created","PackageName"] with orders ["DESC","x"] give
                        // " order by i.created desc , p.name asc".
                        if (i == 0)
                        {
                            query.Append(" order by " + sortBy);
                        }
                        else
                        {
                            query.Append(" , " + sortBy);
                        }
                    }
                }
                else
                {
                    // Without usable sort input, the newest invoices come first.
                    query.Append(" order by i.created desc");
                }

                if (invoice.PageNumber > 0 || invoice.PageLimit > 0)
                {
                    // MySQL reads LIMIT as offset, count, so PageNumber is bound as the number of
                    // rows skipped, not as a page index. PageNumber 20 with PageLimit 10 returns
                    // matches 21 to 30, and PageLimit 0 with a positive PageNumber returns no rows
                    // but still a count.
                    query.Append(" Limit @pageNumber, @pageLimit; ");
                    query.Append(" SELECT FOUND_ROWS();");
                }

                // SearchTerm is bound even when no search clause was added, where it is simply
                // unused.
                var param = new
                {
                    @orgId = orgId,
                    @pageNumber = invoice.PageNumber,
                    @pageLimit = invoice.PageLimit,
                    @searchTerm = invoice.SearchTerm
                };

                // The flag from OpenConnection goes back to CloseConnection in finally, so the
                // pairing holds whether the query returns or throws.
                openConnection = OpenConnection();

                if (invoice.PageNumber > 0 || invoice.PageLimit > 0)
                {


                    // Both statements go to the server as one batch on one connection.
                    // FOUND_ROWS() reports on the preceding SELECT in the same session, so the two
                    // result sets must be read in this order.
                    var results = _conn.QueryMultiple(query.ToString(), param);

                    var list = results.Read<InvoicesDBO>(buffered: true).ToList();
                    // Single() expects exactly one row from FOUND_ROWS(), which holds the match
                    // count ignoring LIMIT.
                    recordCount = results.Read<int>(buffered: true).Single();
                    return list;
                }
                else
                {
                    // Without paging, recordCount is reported as 0, not the length of the returned
                    // list.
                    recordCount = 0;
                    return _conn.Query<InvoicesDBO>(query.ToString(), param: param, buffered: true).ToList();
                }
            }
            finally
            {
                CloseConnection(openConnection);
            }
        }

        /// <summary>
        /// Looks up the id of the package whose name equals Packages.FreeTrial. ExecuteScalar takes
        /// the first column of the first row, so if several packages share that name, whichever row
        /// the server returns first wins.
        /// </summary>
        public int GetFreeTrailPackageId()
        {
            var openConnection = false;
            try
            {
                var param = new
                {
                    @packageName = Packages.FreeTrial
                };
                openConnection = OpenConnection();
                return _conn.ExecuteScalar<int>(@"SELECT id 
                                   from packages p
                                where p.name = @packageName", param);

            }
            finally
            {
                CloseConnection(openConnection);
            }
        }

        /// <summary>
        /// Inserts a package invoice and returns its new auto-increment id. The passed object is
        /// changed in place, so the caller sees the timestamps and date defaults afterwards.
        /// </summary>
        public int InsertInvoice(InvoicesDBO invoice)
        {
            var openConnection = false;
            try
            {
                // Created and Modified get the same UTC instant, so a freshly inserted row shows
                // no modification.
                invoice.Created = DateTime.UtcNow;
                invoice.Modified = invoice.Created;
                // A missing start or end date is stored as DateTime.MinValue rather than NULL.
                invoice.StartDate = invoice.StartDate ?? DateTime.MinValue;
                invoice.EndDate = invoice.EndDate ?? DateTime.MinValue;
                // Each @Name is bound from the InvoicesDBO property of the same name, including
                // CreatedBy and CouponId. LAST_INSERT_ID() is per connection, so in this batch it
                // returns the id of this row.
                var query = new StringBuilder(@"INSERT INTO invoices(currency_code,amount_paid,start_date,end_date,
                                                            payment_reference_number,package_id,created,modified,
                                                            no_of_months,organisation_id,created_by,coupon_id)
                                                        VALUES(@CurrencyCode,@AmountPaid,@StartDate,@EndDate,
                                                            @PaymentReferenceNumber,@PackageId,@Created,@Modified,
                                                            @NumberOfMonths,@OrganisationId,@CreatedBy,@CouponId);
                                                        SELECT LAST_INSERT_ID();");

                openConnection = OpenConnection();
                return _conn.ExecuteScalar<int>(query.ToString(), param: invoice);

            }
            finally
            {
                CloseConnection(openConnection);
            }
        }

        /// <summary>
        /// Returns an invoice object with only Id filled in, or null when no invoice has that
        /// reference. If several share it, only the first row is used.
        /// </summary>
        public InvoicesDBO GetInvoiceByPaymentReference(string paymentRef)
        {
            var openConnection = false;
            try
            {
                var param = new
                {
                    @paymentRef = paymentRef
                };
                openConnection = OpenConnection();

                return _conn.Query<InvoicesDBO>(@"SELECT id as Id 
                        from invoices 
                        where payment_reference_number=@paymentRef", param: param).FirstOrDefault();

            }
            finally
            {
                CloseConnection(openConnection);
            }
        }

        /// <summary>
        /// Returns the invoice with the latest end_date for the organisation, with only Id and
        /// EndDate filled in, or null if it has none. With descending order in MySQL, rows whose
        /// end_date is NULL sort last.
        /// </summary>
        public InvoicesDBO GetLatestInvoiceByOrganisation(int orgId)
        {
            var openConnection = false;
            try
            {
                var param = new
                {
                    @orgId = orgId
                };
                openConnection = OpenConnection();
                return _conn.Query<InvoicesDBO>(@"SELECT id as Id,
                                        end_date as EndDate 
                                        from invoices where organisation_id=@orgId
                                        order by end_date desc limit 1", param: param).FirstOrDefault();

            }
            finally
            {
                CloseConnection(openConnection);
            }
        }

        /// <summary>
        /// Sets the coupon's status to 0 and returns the affected row count, which is 0 when no
        /// coupon has that id.
        /// </summary>
        public int DeactivateCoupon(int couponId)
        {
            var openConnection = false;
            try
            {
                var param = new
                {
                    @couponId = couponId
                };
                openConnection = OpenConnection();

                return _conn.Execute(@"UPDATE coupons set status=0 where id=@couponId", param: param);

            }
            finally
            {
                CloseConnection(openConnection);
            }
        }


        /// <summary>
        /// Records one use of a coupon by a user, stamped with the current UTC time. No duplicate
        /// check is made here, so repeated calls add repeated rows.
        /// </summary>
        public int InsertCouponUsage(int couponId, int userId)
        {
            var openConnection = false;
            try
            {
                var param = new
                {
                    @couponId = couponId,
                    @userId = userId,
                    @today = DateTime.UtcNow
                };
                openConnection = OpenConnection();

                return _conn.Execute(@"insert into coupon_usage
                                    (coupon_id,user_id,created) 
                                    values(@couponId,@userId,@today);", param: param);


            }
            finally
            {
                CloseConnection(openConnection);
            }
        }

        /// <summary>
        /// Finds invoices whose end date is a whole number of days from today that appears in
        /// reminderDaysDuration, along with the owning organisation's name, owner id and email.
        /// </summary>
        public List<OrganisationInvoiceDBO> GetExpiringInvoiceDetails(List<int> reminderDaysDuration)
        {
            var openConnection = false;
            try
            {
                // Today is the UTC date at midnight. DATEDIFF compares dates only, so any time
                // part of end_date is ignored.
                var param = new
                {
                    @today = DateTime.UtcNow.Date,
                    @reminderDaysDuration = reminderDaysDuration
                };
                openConnection = OpenConnection();

                // DATEDIFF gives end_date minus today in days. An invoice ending seven days from
                // today matches when the list contains 7, and one that ended yesterday gives -1.
                // Dapper expands IN @reminderDaysDuration into one parameter per element; an empty
                // list matches nothing. An organisation with several matching invoices appears
                // once per invoice.
                return _conn.Query<OrganisationInvoiceDBO>(@"SELECT i.id as Id, 
                                        i.organisation_id as OrganisationId ,
                                        o.organisation_uid as OrganisationUid,
                                        o.organisation_name as OrganisationName,
                                        i.start_date as StartDate,
                                        i.end_date as EndDate,
                                        o.user_id  as OrgOwnerId,
                                        o.email as Email
                                 FROM invoices i 
                                      join organisations o on o.id = i.organisation_id
                                WHERE DATEDIFF(i.end_date,@today) IN @reminderDaysDuration", param: param).ToList();

            }
            finally
            {
                CloseConnection(openConnection);
            }
        }


        /// <summary>
        /// Returns invoices for the given organisations that start today or later and end after
        /// today, which are periods not yet under way.
        /// </summary>
        public List<InvoicesDBO> GetFutureActiveInvoices(List<int?> orgId)
        {
            var openConnection = false;
            try
            {
                var param = new
                {
                    @orgId = orgId,
                    @today = DateTime.UtcNow.Date
                };
                openConnection = OpenConnection();

                // The id is aliased InvoiceId, not Id, so it fills a property of that name rather
                // than Id. Each organisation id in the list becomes its own IN parameter.
                return _conn.Query<InvoicesDBO>(@"SELECT i.id as InvoiceId,
                                        i.organisation_id as OrganisationId    
                                   FROM invoices i 
                                 WHERE i.start_date >= @today
                                       AND i.end_date > @today
                                       AND i.organisation_id IN @orgId", param: param).ToList();


            }
            finally
            {
                CloseConnection(openConnection);
            }
        }

        /// <summary>
        /// Stamps Created with the UTC time, then inserts one reminder row bound from the UserId,
        /// OrgId, UserEmail, DaysLeft and Created properties.
        /// </summary>
        public int InsertRenewalReminders(RenewalReminderDBO renewalReminder)
        {
            var openConnection = false;
            try
            {
                renewalReminder.Created = DateTime.UtcNow;
                var query = new StringBuilder(@"INSERT INTO renewal_reminders(user_id,organisation_id,user_email,renewal_days_left,created)
                                                        VALUES(@UserId,@OrgId,@UserEmail,@DaysLeft,@Created);");

                openConnection = OpenConnection();
                return _conn.ExecuteScalar<int>(query.ToString(), param: renewalReminder);

            }
            finally
            {
                CloseConnection(openConnection);
            }

        }

        /// <summary>
        /// Inserts an organisation invoice and returns its new id from LAST_INSERT_ID in the same
        /// batch.
        /// </summary>
        public int InsertOrganisationInvoice(OrganisationInvoicesDBO invoice)
        {
            var openConnection = false;
            try
            {
                // PaidOn is always overwritten with the creation time, so any PaidOn value the
                // caller set is discarded.
                invoice.CreatedOn = DateTime.UtcNow;
                invoice.PaidOn = invoice.CreatedOn;
                var query = new StringBuilder(@"INSERT INTO org_invoices(organisation_id,created_on,user_id,due_date,invoice_number,invoice_status, 
                                                                paid_on,total_amount,currency_code,payment_type,updated_by,updated_on,payment_reference_number,incident_id,appointment_id)
                                                          VALUES(@OrganisationId,@CreatedOn,@UserId,@DueDate,@InvoiceNumber,@InvoiceStatus,
                                                                @PaidOn,@TotalAmount,@CurrencyCode,@PaymentType,@UpdatedBy,@UpdatedOn,@PaymentReferenceNumber,@IncidentId,@AppointmentId);
                                                        SELECT LAST_INSERT_ID();");

                openConnection = OpenConnection();
                return _conn.ExecuteScalar<int>(query.ToString(), param: invoice);

            }
            finally
            {
                CloseConnection(openConnection);
            }

        }

        /// <summary>
        /// Lists one organisation's org_invoices with the creating user's display name and any
        /// linked incident or appointment. It pages the same way as GetInvoices, but with nullable
        /// inputs: a null compares as not greater than 0, so paging needs a positive value in at
        /// least one argument.
        /// </summary>
        public List<OrganisationInvoicesDBO> GetOrganisationInvoices(int orgId, int? pageNumber, int? pageLimit, out int? recordCount)
        {
            var openConnection = false;     

            var query = new StringBuilder();

            try
            {
                if (pageNumber > 0 || pageLimit > 0)
                {
                    query.Append(@"SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    query.Append(@"SELECT ");
                }

                // The inner join to users drops invoices whose user_id has no user. The left joins
                // keep invoices without an incident or appointment and leave those fields null.
                query.Append(@" i.id as Id,
                                        i.organisation_id as OrganisationId,
                                        i.user_id as UserId,
                                        u.display_name as UserName,
                                        i.due_date as DueDate,
                                        i.invoice_number as InvoiceNumber,
                                        i.invoice_status as InvoiceStatus,
                                        i.paid_on as PaidOn,
                                        i.total_amount as TotalAmount,
                                        i.created_on as CreatedOn,
                                        i.currency_code as CurrencyCode,
                                        i.payment_type as PaymentType,
                                        i.updated_by as UpdatedBy, 
                                        i.updated_on as UpdatedOn,
                                        i.payment_reference_number as PaymentReferenceNumber,
                                        i.incident_id as IncidentId,
                                        ii.incident_uid as IncidentUID,
                                        ii.incident_description as IncidentDescription,
                                        i.appointment_id as AppointmentId,
                                        a.purpose as AppointmentPurpose,
                                        a.appointment_start_time as AppointmentStartTime,
                                        a.appointment_end_time as AppointmentEndTime
                                   FROM org_invoices i 
                                        join users u on u.id=i.user_id
                                        left join incidents ii on ii.id = i.incident_id
                                        left join appointments a on a.id = i.appointment_id
                                 WHERE  i.organisation_id=@orgId ");

                if (pageNumber > 0 || pageLimit > 0)
                {
                    query.Append(" Limit @pageNumber, @pageLimit; ");
                    query.Append(" SELECT FOUND_ROWS();");
                }

                // A null pageNumber becomes offset 0, and a null pageLimit becomes int.MaxValue,
                // so "skip n" without a limit returns everything after the first n rows. For
                // example, pageNumber 40 with a null pageLimit gives LIMIT 40, 2147483647.
                var param = new
                {
                    @orgId = orgId,
                    @pageNumber = pageNumber ?? 0,
                    @pageLimit = pageLimit ?? int.MaxValue
                };

                openConnection = OpenConnection();

                if (pageNumber > 0 || pageLimit > 0)
                {
                    var results = _conn.QueryMultiple(query.ToString(), param);

                    var list = results.Read<OrganisationInvoicesDBO>(buffered: true).ToList();
                    recordCount = results.Read<int>(buffered: true).Single();
                    return list;
                }
                else
                {
                    recordCount = 0;
                    // Non-paged calls report recordCount as 0, not as the number of invoices
                    // returned.
                    return _conn.Query<OrganisationInvoicesDBO>(query.ToString(), param: param, buffered: true).ToList();
                }
            }
            finally
            {
                CloseConnection(openConnection);
            }


        }

        /// <summary>
        /// Filters on both organisation and invoice id, so an id belonging to another organisation
        /// returns null.
        /// </summary>
        public OrganisationInvoicesDBO GetOrganisationInvoiceById(int orgId, int invoiceId)
        {
            var openConnection = false;
            try
            {
                var param = new
                {
                    @orgId = orgId,
                    @invoiceId = invoiceId
                };
                openConnection = OpenConnection();


                return _conn.Query<OrganisationInvoicesDBO>(@"SELECT i.id as Id,
                                        i.organisation_id as OrganisationId,
                                        i.user_id as UserId,
                                        u.display_name as UserName,
                                        i.due_date as DueDate,
                                        i.invoice_number as InvoiceNumber,
                                        i.invoice_status as InvoiceStatus,
                                        i.paid_on as PaidOn,
                                        i.total_amount as TotalAmount,
                                        i.created_on as CreatedOn,
                                        i.currency_code as CurrencyCode,
                                        i.payment_type as PaymentType,
                                        i.updated_by as UpdatedBy, 
                                        i.updated_on as UpdatedOn,
                                        i.payment_reference_number as PaymentReferenceNumber,
                                        i.incident_id as IncidentId,
                                        ii.incident_uid as IncidentUID,
                                        ii.incident_description as IncidentDescription,
                                        i.appointment_id as AppointmentId,
                                        a.purpose as AppointmentPurpose,
                                        a.appointment_start_time as AppointmentStartTime,
                                        a.appointment_end_time as AppointmentEndTime
                                   FROM org_invoices i 
                                        join users u on u.id=i.user_id
                                        left join incidents ii on ii.id = i.incident_id
                                        left join appointments a on a.id = i.appointment_id
                                 WHERE  i.organisation_id=@orgId AND i.id = @invoiceId", param: param).FirstOrDefault();

            }
            finally
            {
                CloseConnection(openConnection);
            }
        }

        /// <summary>
        /// Inserts invoice line items one statement at a time on the shared connection and returns
        /// the total rows affected, which is 0 for an empty list. No transaction is used here, so
        /// if a row fails, the rows already inserted stay and the exception propagates.
        /// </summary>
        public int CreateOrganisationInvoiceDetails(List<OrganisationInvoiceDetailsDBO> invoiceDetails)
        {
            var openConnection = false;
            MySqlCommand cmd = null;
            var result = 0;
            try
            {
                openConnection = OpenConnection();
                // Uses a plain MySqlCommand instead of Dapper. Each item supplies its own Id, so
                // ids come from the caller rather than from auto-increment.
                cmd = new MySqlCommand
                {
                    CommandText = @"INSERT INTO org_invoice_details(id,org_invoice_id,item_name,price)
                                        VALUES(@Id,@OrgInvoiceId,@ItemName,@Price);"
                };
                for (int i = 0; i < invoiceDetails.Count; i++)
                {
                    // One command is reused for every item, so its parameters must be cleared
                    // before rebinding; otherwise the second AddWithValue("Id") would add a
                    // duplicate name.
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("Id", invoiceDetails[i].Id);
                    cmd.Parameters.AddWithValue("OrgInvoiceId", invoiceDetails[i].OrgInvoiceId);
                    cmd.Parameters.AddWithValue("ItemName", invoiceDetails[i].ItemName);
                    cmd.Parameters.AddWithValue("Price", invoiceDetails[i].Price);
                    cmd.Connection = _conn;
                    result += cmd.ExecuteNonQuery();
                }
                return result;

            }
            finally
            {
                CloseConnection(openConnection);
            }
        }

        /// <summary>
        /// Returns the line items of one invoice. OrgInvoiceId is not selected here, since the
        /// caller already knows it.
        /// </summary>
        public List<OrganisationInvoiceDetailsDBO> GetOrganisationInvoiceDetails(long invoiceId)
        {
            var openConnection = false;
            try
            {
                var param = new
                {
                    @invoiceId = invoiceId
                };
                openConnection = OpenConnection();

                return _conn.Query<OrganisationInvoiceDetailsDBO>(@"SELECT i.id as Id,
                                        i.item_name as ItemName,
                                        i.price as Price
                                   FROM org_invoice_details i 
                                 WHERE  i.org_invoice_id=@invoiceId", param: param).ToList();

            }
            finally
            {
                CloseConnection(openConnection);
            }
        }

        /// <summary>
        /// Fetches the line items of many invoices in one query. Unlike the single-id overload, it
        /// selects OrgInvoiceId so callers can group the items back to their invoices.
        /// </summary>
        public List<OrganisationInvoiceDetailsDBO> GetOrganisationInvoiceDetails(List<long> invoiceIds)
        {
            var openConnection = false;
            try
            {
                var param = new
                {
                    @invoiceIds = invoiceIds
                };
                openConnection = OpenConnection();

                return _conn.Query<OrganisationInvoiceDetailsDBO>(@"SELECT i.id as Id,
                                        i.item_name as ItemName,
                                        i.price as Price,
                                        i.org_invoice_id as OrgInvoiceId
                                   FROM org_invoice_details i 
                                 WHERE  i.org_invoice_id IN @invoiceIds", param: param).ToList();

            }
            finally
            {
                CloseConnection(openConnection);
            }
        }

        /// <summary>
        /// Marks an invoice as paid by cash, recording who changed it and when. It returns the
        /// affected row count, which is 0 for an unknown id.
        /// </summary>
        public int UpdateOrgInvoicePaymentType(long invoiceId, int updatedBy)
        {
            var openConnection = false;
            try
            {
                // Dapper sends the enum values as their underlying integers, so the column holds
                // the numeric value of PaymentType.Cash.
                var param = new
                {
                    @invoiceId = invoiceId,
                    @UpdatedOn = DateTime.UtcNow,
                    @PaymentType = PaymentType.Cash,
                    @UpdatedBy = updatedBy
                };
                openConnection = OpenConnection();

                return _conn.Execute(@"UPDATE org_invoices i
                                    SET i.payment_type=@PaymentType,
                                        i.updated_by=@UpdatedBy,
                                        i.updated_on=@UpdatedOn
                                WHERE i.id=@invoiceId", param: param);

            }
            finally
            {
                CloseConnection(openConnection);
            }
        }
        /// <summary>
        /// Sets the invoice status to Paid and stores the payment reference and the updater.
        /// paid_on is not touched, so it keeps the value written at insert time.
        /// </summary>
        public int UpdateOrgInvoiceStatus(long invoiceId, int updatedBy, string paymentReferenceNumber)
        {
            var openConnection = false;
            try
            {
                var param = new
                {
                    @invoiceId = invoiceId,
                    @UpdatedOn = DateTime.UtcNow,
                    @paymentReferenceNumber = paymentReferenceNumber,
                    @InvoiceStatus = InvoiceStatus.Paid,
                    @UpdatedBy = updatedBy
                };
                openConnection = OpenConnection();

                return _conn.Execute(@"UPDATE org_invoices i
                                    SET i.invoice_status=@InvoiceStatus,
                                        i.payment_reference_number = @paymentReferenceNumber,
                                        i.updated_by=@UpdatedBy,
                                        i.updated_on=@UpdatedOn
                                WHERE i.id=@invoiceId", param: param);

            }
            finally
            {
                CloseConnection(openConnection);
            }
        }

        /// <summary>
        /// Returns how many org_invoices already use the reference, not a boolean; any value above
        /// 0 means it is taken. The invoices table is not checked here, since
        /// GetInvoiceByPaymentReference covers that table.
        /// </summary>
        public int VerifyPaymentReferenceNumberAlreadyExists(string paymentReferenceNumber)
        {
            var openConnection = false;
            try
            {
                var param = new
                {
                    @paymentReferenceNumber = paymentReferenceNumber                    
                };
                openConnection = OpenConnection();

                return _conn.ExecuteScalar<int>(@"SELECT count(*) 
                                   from org_invoices oi
                                where oi.payment_reference_number = @paymentReferenceNumber", param: param);

            }
            finally
            {
                CloseConnection(openConnection);
            }
        }
        /// <summary>
        /// Same query and paging as GetOrganisationInvoices, but filtered by the creating user
        /// across all organisations.
        /// </summary>
        public List<OrganisationInvoicesDBO> GetUserOrganisationInvoices(int userId, int? pageNumber, int? pageLimit, out int? recordCount)
        {
            var openConnection = false;

            var query = new StringBuilder();

            try
            {
                if (pageNumber > 0 || pageLimit > 0)
                {
                    query.Append(@"SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    query.Append(@"SELECT ");
                }

                query.Append(@" i.id as Id,
                                        i.organisation_id as OrganisationId,
                                        i.user_id as UserId,
                                        u.display_name as UserName,
                                        i.due_date as DueDate,
                                        i.invoice_number as InvoiceNumber,
                                        i.invoice_status as InvoiceStatus,
                                        i.paid_on as PaidOn,
                                        i.total_amount as TotalAmount,
                                        i.created_on as CreatedOn,
                                        i.currency_code as CurrencyCode,
                                        i.payment_type as PaymentType,
                                        i.updated_by as UpdatedBy, 
                                        i.updated_on as UpdatedOn,
                                        i.payment_reference_number as PaymentReferenceNumber,
                                        i.incident_id as IncidentId,
                                        ii.incident_uid as IncidentUID,
                                        ii.incident_description as IncidentDescription,
                                        i.appointment_id as AppointmentId,
                                        a.purpose as AppointmentPurpose,
                                        a.appointment_start_time as AppointmentStartTime,
                                        a.appointment_end_time as AppointmentEndTime
                                   FROM org_invoices i 
                                        join users u on u.id=i.user_id
                                        left join incidents ii on ii.id = i.incident_id
                                        left join appointments a on a.id = i.appointment_id
                                 WHERE  i.user_id=@userId ");

                if (pageNumber > 0 || pageLimit > 0)
                {
                    query.Append(" Limit @pageNumber, @pageLimit; ");
                    query.Append(" SELECT FOUND_ROWS();");
                }

                // Unlike GetOrganisationInvoices, the nullable paging values are bound as they
                // are, without substituting defaults for null.
                var param = new
                {
                    @userId = userId,
                    @pageNumber = pageNumber,
                    @pageLimit = pageLimit
                };

                openConnection = OpenConnection();

                if (pageNumber > 0 || pageLimit > 0)
                {
                    var results = _conn.QueryMultiple(query.ToString(), param);

                    var list = results.Read<OrganisationInvoicesDBO>(buffered: true).ToList();
                    recordCount = results.Read<int>(buffered: true).Single();
                    return list;
                }
                else
                {
                    recordCount = 0;
                    return _conn.Query<OrganisationInvoicesDBO>(query.ToString(), param: param, buffered: true).ToList();
                }
            }
            finally
            {
                CloseConnection(openConnection);
            }


        }
    }
}
