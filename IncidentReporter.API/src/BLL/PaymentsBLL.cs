/*
 * Turns subscription packages, prices, coupons and PayPal orders into invoices for the caller's
 * organisation, and manages organisation invoices that are raised first and paid later. Every
 * public method wraps its work in a try block and returns a BaseResponse whose Status, Data and
 * Message carry the outcome; unexpected exceptions are logged and reported as Error. Price quoting
 * flows from GetPriceDetails into CalculateAmountToBePaid, which ValidateInvoice uses to check a
 * PayPal order before CreateInvoice stores the invoice. Organisation, user and resource ids all
 * come from the request details given at construction, and one MySqlConnection is shared by every
 * InvoicesRepo made here.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Each instance is bound to one set of request details, so the organisation, user and resource
    /// ids used by every query stay fixed for its lifetime.
    /// </summary>
    public class PaymentsBLL : BaseBLL
    {
        /// <summary>
        /// Built from the connection string and used for packages, prices, discounts and coupons,
        /// while invoice reads and writes go through InvoicesRepo on _conn.
        /// </summary>
        private PaymentsRepo _repo;
        /// <summary>
        /// Supplies OrgId, CurentUserId and ResourceId, which scope every invoice query and stamp
        /// the records created here.
        /// </summary>
        private RequestParams _currentUserDetails;
        /// <summary>
        /// Handed to every InvoicesRepo created in this class; only CreateOrganisationInvoice opens
        /// it explicitly, and its transaction is begun on it.
        /// </summary>
        private MySqlConnection _conn;
        private Logger _logger = LogManager.GetCurrentClassLogger();

        public PaymentsBLL(string connectionString, RequestParams currentUserDetails)
        {
            // The connection is created here but not opened, so methods other than
            // CreateOrganisationInvoice rely on the repository to handle its state.
            _conn = new MySqlConnection(connectionString);
            _repo = new PaymentsRepo(connectionString);
            _currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// Loads all packages, features and discounts in three queries, then attaches to each
        /// package the features and discounts whose PackageId matches its Id, using a nested scan
        /// that costs packages times rows.
        /// </summary>
        public BaseResponse GetPackages()
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                List<PackagesDBO> packages = _repo.GetAllPackages();
                List<FeaturesDBO> pkgFeatures = _repo.GetAllFeatures();
                List<PackageDiscountsDBO> pkgDiscounts = _repo.GetAllPackageDiscounts();

                List<FeaturesDBO> features = null;
                List<PackageDiscountsDBO> discounts = null;
                PackageDiscountsDBO discount = null;
                FeaturesDBO feature = null;
                for (int i = 0; i < packages.Count; i++)
                {
                    // A fresh list per package, so no two packages share one features list.
                    features = new List<FeaturesDBO>();
                    for (int j = 0; j < pkgFeatures.Count; j++)
                    {
                        if (packages[i].Id == pkgFeatures[j].PackageId)
                        {
                            // Copies only the fields the response needs; PackageId is not copied
                            // because the parent package already identifies it.
                            feature = new FeaturesDBO
                            {
                                Id = pkgFeatures[j].Id,
                                FeatureName = pkgFeatures[j].FeatureName,
                                FeatureThreshold = pkgFeatures[j].FeatureThreshold,
                                Enabled = pkgFeatures[j].Enabled
                            };
                            features.Add(feature);
                        }
                        packages[i].Features = features;
                    }
                    // A fresh list per package, as for features, so discounts are never shared
                    // between packages.
                    discounts = new List<PackageDiscountsDBO>();
                    for (int k = 0; k < pkgDiscounts.Count; k++)
                    {
                        if (packages[i].Id == pkgDiscounts[k].PackageId)
                        {
                            discount = new PackageDiscountsDBO()
                            {
                                Id = pkgDiscounts[k].Id,
                                MinQty = pkgDiscounts[k].MinQty,
                                DiscountPercentage = pkgDiscounts[k].DiscountPercentage
                            };
                            discounts.Add(discount);
                        }
                        packages[i].PackageDiscounts = discounts;
                    }
                }

                response.Data = new BaseResponseData
                {
                    Packages = packages
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetPackages");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Quotes a package for a number of months in USD, INR and GBP: monthly prices are
        /// multiplied, then the discount for that month count, if one exists, is taken off.
        /// Example: 10.00 USD a month for 12 months gives 120.00; a 10 percent discount gives 12.00
        /// off and TotalUSD 108.00. CalculateAmountToBePaid reuses this result, so these totals
        /// feed the payment checks.
        /// </summary>
        public BaseResponse GetPriceDetails(int noOfMonths, int pkgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            // These stay at zero when no discount row matches, so the totals then equal the
            // multiplied prices.
            double discountUSD = 0.00;
            double discountINR = 0.00;
            double discountGBP = 0.00;
            try
            {
                // Zero or negative months is a validation failure, returned as Fail with a field
                // message rather than thrown.
                if (noOfMonths <= 0)
                {
                    response.Data = new { NoOfMonths = "NoOfMonths is required." };
                    response.Status = ResponseStatus.Fail;
                    return response;
                }

                PriceDBO priceData = _repo.GetPriceDetails(pkgId);
                // The stored prices are per month; each currency is multiplied and rounded to two
                // places before any discount is worked out.
                priceData.PriceUSD = Math.Round(priceData.PriceUSD * noOfMonths, 2);
                priceData.PriceINR = Math.Round(priceData.PriceINR * noOfMonths, 2);
                priceData.PriceGBP = Math.Round(priceData.PriceGBP * noOfMonths, 2);

                // The lookup uses both the month count and the package, so different subscription
                // lengths can carry different percentages.
                PriceDiscountDBO discountData = _repo.GetDiscountDetails(noOfMonths, pkgId);
                if (discountData != null)
                {
                    // The discount is a percentage of the already multiplied price, rounded to
                    // cents, for example 120.00 × 15 / 100 = 18.00.
                    discountUSD = Math.Round((priceData.PriceUSD * discountData.Discount) / 100, 2);
                    discountINR = Math.Round((priceData.PriceINR * discountData.Discount) / 100, 2);
                    discountGBP = Math.Round((priceData.PriceGBP * discountData.Discount) / 100, 2);
                    priceData.DiscountUSD = discountUSD;
                    priceData.DiscountINR = discountINR;
                    priceData.DiscountGBP = discountGBP;
                }

                if (priceData != null)
                {
                    // Totals subtract the rounded discounts and are rounded again so they keep two
                    // decimal places despite floating point error.
                    priceData.TotalUSD = Math.Round(priceData.PriceUSD - discountUSD, 2);
                    priceData.TotalINR = Math.Round(priceData.PriceINR - discountINR, 2);
                    priceData.TotalGBP = Math.Round(priceData.PriceGBP - discountGBP, 2);
                    priceData.NoOfMonths = noOfMonths;
                }
                response.Data = new BaseResponseData { PriceDetails = priceData };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetPriceDetails");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Looks up a coupon by code and refuses it only when its EndDate has passed; an unknown
        /// code still returns Success with Coupon null, so callers must test Coupon themselves.
        /// </summary>
        public BaseResponse GetCoupon(CouponRequest request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                CouponsDBO coupon = _repo.GetCoupon(request.CouponCode);
                if (coupon != null)
                {
                    // A coupon without EndDate never expires by date. Only dates are compared, in
                    // UTC, so a coupon ending on day D is accepted throughout D and refused from
                    // D+1.
                    if (coupon.EndDate != null)
                    {
                        // check coupon is expired or not
                        if (DateTime.UtcNow.Date > coupon.EndDate.Value.Date)
                        {
                            response.Status = ResponseStatus.Fail;
                            response.Data = new { CouponCode = "Coupon has expired." };
                            return response;
                        }
                    }
                }
                response.Data = new BaseResponseData { Coupon = coupon };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetCoupon");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Records a paid subscription invoice after ValidateInvoice has matched it against PayPal
        /// and the computed price, then schedules its period after any running invoice and records
        /// coupon use. The response starts as Fail so every validation exit reports failure with
        /// the field message ValidateInvoice wrote into Data.
        /// </summary>
        public BaseResponse CreateInvoice(InvoicesDBO invoice)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Filled by ValidateInvoice when the request names a valid coupon, and needed
                // below for the usage limit check.
                CouponsDBO coupon = null;
                // Validate request
                if (!ValidateInvoice(invoice, response, out coupon))
                {
                    return response;
                }
                // Insert Invoice
                var repo = new InvoicesRepo(_conn);
                // Only the organisation's latest invoice is considered, so a renewal bought early
                // extends the running period instead of overlapping it.
                InvoicesDBO latestInvoice = repo.GetLatestInvoiceByOrganisation(_currentUserDetails.OrgId);
                DateTime startDate = DateTime.UtcNow.Date;
                if (latestInvoice != null)
                {
                    DateTime existedEndDate = latestInvoice.EndDate.Value;
                    // if the latest invoice is still running, start after it ends
                    if (existedEndDate.Date >= startDate)
                    {
                        existedEndDate = latestInvoice.EndDate.Value;
                        // Example: if the running invoice ends on the 20th and today is the 5th,
                        // the new one starts on the 21st; if it ended yesterday, the new one
                        // starts today.
                        startDate = existedEndDate.Date.AddDays(1);
                    }
                }
                invoice.StartDate = startDate;
                // EndDate is StartDate plus whole calendar months; AddMonths clamps to the month's
                // last day, so a one month invoice starting on 31 January ends on 28 or 29
                // February.
                invoice.EndDate = startDate.AddMonths(invoice.NumberOfMonths.Value);
                invoice.OrganisationId = _currentUserDetails.OrgId;
                invoice.CreatedBy = _currentUserDetails.CurentUserId;
                // InsertInvoice returns the new row id, which is stored back on the invoice
                // object.
                invoice.Id = repo.InsertInvoice(invoice);

                if (invoice.CouponId.HasValue)
                {
                    // Usage is recorded against the current user for every invoice that carries a
                    // coupon id.
                    repo.InsertCouponUsage(invoice.CouponId.Value, _currentUserDetails.CurentUserId);

                    // if no of users reach maximum handle deactivating
                    // also we to need deactivate if its expired
                    if ((coupon.CouponUsage + 1) >= coupon.NoOfUsers)
                    {
                        // CouponUsage was read before this insert, so adding one counts the use
                        // just made; with NoOfUsers 5 and CouponUsage 4, this use reaches the
                        // limit and the coupon is deactivated.
                        repo.DeactivateCoupon(invoice.CouponId.Value);
                    }
                    else if (coupon.EndDate != null)
                    {
                        // Reached only when the usage limit is not hit, and uses the same
                        // date-only UTC rule as GetCoupon.
                        if (DateTime.UtcNow.Date > coupon.EndDate.Value.Date)
                        {
                            repo.DeactivateCoupon(invoice.CouponId.Value);
                        }
                    }
                }
                // Success is set only after every insert has finished; nothing is returned in
                // Data.
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "CreateInvoice");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary> 
        /// Used for validating financial details with the paypal order against the PaymentReferenceNumber 
        /// If it matches then we can consider it as valid else not 
        /// </summary> 
        private bool ValidateInvoice(InvoicesDBO invoice, BaseResponse response, out CouponsDBO coupon)
        {
            // Assigned first because an out parameter must be set on every return path, including
            // the early failures below.
            coupon = null;

            // Checks run in a fixed order: required fields first, then database lookups, then the
            // PayPal call, then the amount match. The first failure writes one field message to
            // response.Data and stops.
            _logger.Debug("Validating invoice request.");

            // Invoice payment reference number validation
            if (string.IsNullOrWhiteSpace(invoice.PaymentReferenceNumber))
            {
                response.Data = new { PaymentReferenceNumber = "PaymentReferenceNumber is required." };
                return false;
            }

            // Invoice packageId validation
            if (!invoice.PackageId.HasValue || invoice.PackageId == 0)
            {
                _logger.Debug("Invoice doesn't have packageId.");
                response.Data = new { PackageId = "PackageId is required." };
                return false;
            }

            // amount paid validation
            if (invoice.AmountPaid == null || invoice.AmountPaid == 0)
            {
                response.Data = new { AmountPaid = "AmountPaid is required." };
                return false;
            }

            // NumberOfMonths validation
            if (!invoice.NumberOfMonths.HasValue || invoice.NumberOfMonths == 0)
            {
                response.Data = new { NumberOfMonths = "NumberOfMonths is required." };
                return false;
            }

            // free package trail skipping validation
            var repo = new InvoicesRepo(_conn);
            // The free trial package cannot be bought through this path; its id comes from the
            // database, not from configuration.
            int trailPkgId = repo.GetFreeTrailPackageId();
            if (invoice.PackageId.Value == trailPkgId)
            {
                response.Data = new { PackageId = "Invalid packageId." };
                return false;
            }

            // check invoice exists in db with this payment reference number
            var existingInvoice = repo.GetInvoiceByPaymentReference(invoice.PaymentReferenceNumber);
            // A PayPal order can back only one invoice, so a reference already stored is refused.
            if (existingInvoice != null)
            {
                LogWarn("Invoice exists in db with given payment ref number.", null, "ValidateInvoice");
                response.Data = new { PaymentReferenceNumber = "Invoice exists in db with given payment ref number." };
                return false;
            }

            // get paypal order details using payment reference number
            PayPalHelper paypalHelper = new PayPalHelper(ConfigurationManager.AppSettings["PAYPAL_API_URL"],
                AppConfig.Get("PAYPAL_CLIENT_ID"), AppConfig.Get("PAYPAL_CLIENT_SECRET"));
            // A null result is treated as the order not existing; the PayPal URL and credentials
            // are read from configuration on each call.
            var orderResponse = paypalHelper.GetOrderDetails(invoice.PaymentReferenceNumber);
            if (orderResponse == null)
            {
                LogWarn("Order doesn't exist in paypal with given ref number.", null, "ValidateInvoice");
                response.Data = new { PaymentReferenceNumber = "Paypal order not found with given PaymentReferenceNumber." };
                return false;
            }

            // coupon validation
            if (!string.IsNullOrWhiteSpace(invoice.Coupon))
            {
                // The coupon is looked up by code through PaymentsRepo, and its id is copied onto
                // the invoice so CreateInvoice can record its usage.
                coupon = _repo.GetCoupon(invoice.Coupon);
                if (coupon == null)
                {
                    LogWarn("Invalid coupon.", null, "ValidateInvoice");
                    response.Data = new { Coupon = "Invalid coupon." };
                    return false;
                }
                invoice.CouponId = coupon.Id;
            }
            // calculate amount to be paid after applying coupon validations
            PriceDBO priceDetails = null;
            // The expected amount is recomputed from package, month count and coupon, so the
            // client's AmountPaid is checked against a server-side figure.
            priceDetails = CalculateAmountToBePaid(invoice, coupon);

            // paying amount validation
            if (orderResponse.purchase_units[0].amount.currency_code.ToLower().Equals("inr"))
            {
                // AmountPaid must equal both the amount PayPal holds for the order and the
                // computed total in the same currency; the comparison is exact, so any rounding
                // difference fails the check.
                if (invoice.AmountPaid != orderResponse.purchase_units[0].amount.value
                    || invoice.AmountPaid != priceDetails.TotalINR)
                {
                    LogWarn("AmountPaid is not matching with the actual payment.", null, "ValidateInvoice");
                    response.Data = new { AmountPaid = "AmountPaid is not matching with the actual payment." };
                    return false;
                }
            }
            else if (orderResponse.purchase_units[0].amount.currency_code.ToLower().Equals("gbp"))
            {
                if (invoice.AmountPaid != orderResponse.purchase_units[0].amount.value
                    || invoice.AmountPaid != priceDetails.TotalGBP)
                {
                    LogWarn("AmountPaid is not matching with the actual payment.", null, "ValidateInvoice");
                    response.Data = new { AmountPaid = "AmountPaid is not matching with the actual payment." };
                    return false;
                }
            }
            else
            {
                // Any currency other than INR or GBP is checked against the USD total.
                if (invoice.AmountPaid != orderResponse.purchase_units[0].amount.value
                    || invoice.AmountPaid != priceDetails.TotalUSD)
                {
                    LogWarn("AmountPaid is not matching with the actual payment.", null, "ValidateInvoice");
                    response.Data = new { AmountPaid = "AmountPaid is not matching with the actual payment." };
                    return false;
                }
            }
            // The currency is taken from the PayPal order as written there and stored on the
            // invoice only after every check has passed.
            invoice.CurrencyCode = orderResponse.purchase_units[0].amount.currency_code;
            return true;
        }

        /// <summary>
        /// Starts from the GetPriceDetails totals, which already include the month based discount,
        /// then takes the coupon percentage off each currency and caps each at the coupon's maximum
        /// for that currency. Example: TotalUSD 108.00 with a 20 percent coupon gives 21.60, cut to
        /// 15.00 when MaxDiscountUSD is 15, leaving 93.00.
        /// </summary>
        private PriceDBO CalculateAmountToBePaid(InvoicesDBO invoice, CouponsDBO coupon)
        {
            PriceDBO priceData = ((BaseResponseData)GetPriceDetails(invoice.NumberOfMonths.Value, invoice.PackageId.Value).Data).PriceDetails;
            double discountUSD = 0.00, discountINR = 0.00, discountGBP = 0.00;
            if (coupon != null)
            {
                discountUSD = Math.Round((priceData.TotalUSD * coupon.DiscountPercentage) / 100, 2);
                discountINR = Math.Round((priceData.TotalINR * coupon.DiscountPercentage) / 100, 2);
                discountGBP = Math.Round((priceData.TotalGBP * coupon.DiscountPercentage) / 100, 2);
                if (discountUSD > coupon.MaxDiscountUSD)
                    discountUSD = coupon.MaxDiscountUSD;
                if (discountINR > coupon.MaxDiscountINR)
                    discountINR = coupon.MaxDiscountINR;
                if (discountGBP > coupon.MaxDiscountGBP)
                    discountGBP = coupon.MaxDiscountGBP;

                // The compound subtraction updates the total first, then the result is rounded to
                // two places and assigned again.
                priceData.TotalUSD = Math.Round(priceData.TotalUSD -= discountUSD, 2);
                priceData.TotalINR = Math.Round(priceData.TotalINR -= discountINR, 2);
                priceData.TotalGBP = Math.Round(priceData.TotalGBP -= discountGBP, 2);
            }
            return priceData;
        }


        /// <summary>
        /// Creates a pending organisation invoice and its item lines. The connection is opened
        /// before validation, and the transaction is begun only after validation passes, so a
        /// failed validation leaves nothing to roll back.
        /// </summary>
        public BaseResponse CreateOrganisationInvoice(OrganisationInvoicesDBO invoice)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transResponse = null;
            try
            {
                _conn.Open();
                // Validate request
                if (!ValidateOrganisationInvoice(invoice, response))
                {
                    return response;
                }

                // 1. Open Transaction
                transResponse = _conn.BeginTransaction();
                // 2. Create organisation Invoice
                InvoicesRepo repo = new InvoicesRepo(_conn);
                invoice.OrganisationId = _currentUserDetails.OrgId;
                invoice.InvoiceStatus = InvoiceStatus.Pending;
                // A random INV- number built by GenerateInvoiceNumber.
                invoice.InvoiceNumber = GenerateInvoiceNumber();
                invoice.Id = repo.InsertOrganisationInvoice(invoice);

                // 3. Save organisation Invoice details
                for (int j = 0; j < invoice.OrganisationInvoiceDetails.Count; j++)
                {
                    // Each detail row needs the new invoice id before the batch insert, so this
                    // loop must follow InsertOrganisationInvoice.
                    invoice.OrganisationInvoiceDetails[j].OrgInvoiceId = invoice.Id;
                }
                repo.CreateOrganisationInvoiceDetails(invoice.OrganisationInvoiceDetails);
                // 4. Commit Transaction
                transResponse.Commit();
                response.Data = new BaseResponseData { OrganisationInvoice = invoice };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // Rollback is attempted only when BeginTransaction succeeded; an exception from
                // Open or validation leaves transResponse null.
                if(transResponse != null)
                {
                    transResponse.Rollback();
                }
                LogError(ex, null, "CreateOrganisationInvoice");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Takes the invoice id from ResourceId and the organisation from OrgId, so only the
        /// caller's organisation is searched, then loads the item lines by the found invoice's id.
        /// </summary>
        public BaseResponse GetOrganisationInvoiceById()
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            OrganisationInvoicesDBO orgInvoice = new OrganisationInvoicesDBO();
            try
            {
                InvoicesRepo repo = new InvoicesRepo(_conn);
                orgInvoice = repo.GetOrganisationInvoiceById(_currentUserDetails.OrgId, _currentUserDetails.ResourceId);
                orgInvoice.OrganisationInvoiceDetails = repo.GetOrganisationInvoiceDetails(orgInvoice.Id);
                response.Data = new BaseResponseData { OrganisationInvoice = orgInvoice };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetOrganisationInvoiceById");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Lists the organisation's invoices with their item lines, optionally paged. Page numbers
        /// become row offsets: page 3 with limit 20 gives offset 40; a limit of 80 with
        /// MAX_PAGE_LIMIT 50 is cut to 50, so page 3 then gives offset 100.
        /// </summary>
        public BaseResponse GetOrganisationInvoices(int? pageNumber, int? pageLimit)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            List<OrganisationInvoicesDBO> orgInvoices = new List<OrganisationInvoicesDBO>();
            int maxPage = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
            int? totalCount = 0;
            try
            {
                // Both values must be positive to be converted; a null or non-positive value makes
                // the lifted comparison false, and both are passed to the repository unchanged.
                if (pageNumber > 0 && pageLimit > 0)
                {
                    // The limit is clamped before the offset is computed, so the offset follows
                    // the clamped limit.
                    pageLimit = pageLimit > maxPage ? maxPage : pageLimit;
                    pageNumber = (pageNumber - 1) * pageLimit;
                }
                InvoicesRepo repo = new InvoicesRepo(_conn);
                orgInvoices = repo.GetOrganisationInvoices(_currentUserDetails.OrgId, pageNumber, pageLimit, out totalCount);
                // All item lines for the listed invoices come from one query and are split per
                // invoice in memory, avoiding one query per invoice.
                List<OrganisationInvoiceDetailsDBO> orgInvoiceDetails = repo.GetOrganisationInvoiceDetails(orgInvoices.Select(x => x.Id).ToList());
                for (int j = 0; j < orgInvoices.Count; j++)
                {
                    orgInvoices[j].OrganisationInvoiceDetails = orgInvoiceDetails.Where(x => x.OrgInvoiceId == orgInvoices[j].Id).ToList();
                }
                // Page 1 becomes offset 0, so this test usually passes through pageLimit; the
                // total count is returned whenever paging values were supplied.
                if (pageNumber > 0 || pageLimit > 0)
                {
                    response.Data = new BaseResponseData { OrganisationInvoices = orgInvoices, TotalNumberOfRecords = totalCount };
                    response.Status = ResponseStatus.Success;
                    return response;
                }
                response.Data = new BaseResponseData { OrganisationInvoices = orgInvoices };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetOrganisationInvoices");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Returns false on the first failing rule and leaves a single field message in
        /// response.Data. Item lines are optional: a null or empty list passes, but every line that
        /// is given needs an ItemName and a nonzero Price.
        /// </summary>
        private bool ValidateOrganisationInvoice(OrganisationInvoicesDBO invoice, BaseResponse response)
        {
            // Invoice TotalAmount validation
            if (invoice.TotalAmount == 0)
            {
                response.Data = new { TotalAmount = "TotalAmount is required." };
                return false;
            }

            // CurrencyCode validation
            if (string.IsNullOrWhiteSpace(invoice.CurrencyCode))
            {
                response.Data = new { CurrencyCode = "CurrencyCode is required." };
                return false;
            }

            // UserId validation
            if (invoice.UserId == 0)
            {
                response.Data = new { UserId = "UserId is required." };
                return false;
            }

            // OrganisationInvoiceDetails validation
            if (invoice.OrganisationInvoiceDetails != null && invoice.OrganisationInvoiceDetails.Count > 0)
            {
                for (int i = 0; i < invoice.OrganisationInvoiceDetails.Count; i++)
                {
                    if (string.IsNullOrWhiteSpace(invoice.OrganisationInvoiceDetails[i].ItemName))
                    {
                        response.Data = new { ItemName = "ItemName is required." };
                        return false;
                    }
                    if (invoice.OrganisationInvoiceDetails[i].Price == 0)
                    {
                        response.Data = new { Price = "Price is required." };
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Builds INV- followed by six characters, each picked at random from 26 letters and 10
        /// digits, giving 36^6 = 2,176,782,336 possible codes. A new Random is created on each
        /// call.
        /// </summary>
        private string GenerateInvoiceNumber()
        {
            var random = new Random();
            var chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            int length = 6;
            var code = new string(Enumerable.Repeat(chars, length).Select(s => s[random.Next(s.Length)]).ToArray());
            return "INV-" + code;
        }

        /// <summary>
        /// Updates the payment type of the invoice named by ResourceId, acting as the current user.
        /// Status becomes Success only when at least one row changed; otherwise it stays Fail with
        /// no message.
        /// </summary>
        public BaseResponse UpdateOrgInvoicePaymentType()
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            InvoicesRepo repo = new InvoicesRepo(_conn);
            try
            {
                long id = _currentUserDetails.ResourceId;
                int userId = _currentUserDetails.CurentUserId;

                if (repo.UpdateOrgInvoicePaymentType(id, userId) > 0)
                {
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "UpdateOrgInvoicePaymentType");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Marks an organisation invoice paid by a PayPal order after checking, in order, that a
        /// reference was given, that PayPal knows the order, that the reference is not already
        /// used, and that amount and currency match the invoice. Each later refusal sets an
        /// ErrorCode so callers can tell the cases apart.
        /// </summary>
        public BaseResponse UpdateOrgInvoiceStatus(string paymentReferenceNumber)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            InvoicesRepo repo = new InvoicesRepo(_conn);
            try
            {
                // validate
                if (string.IsNullOrWhiteSpace(paymentReferenceNumber))
                {
                    response.Data = new { PaymentReferenceNumber = "PaymentReferenceNumber is required." };
                    return response;
                }

                // check paypal order exists or not
                PayPalHelper paypalHelper = new PayPalHelper(ConfigurationManager.AppSettings["PAYPAL_API_URL"],
                    AppConfig.Get("PAYPAL_CLIENT_ID"), AppConfig.Get("PAYPAL_CLIENT_SECRET"));
                var orderResponse = paypalHelper.GetOrderDetails(paymentReferenceNumber);
                if (orderResponse == null)
                {
                    response.ErrorCode = ErrorCode.PaypalOrderNotFound;
                    response.Data = new { PaymentReferenceNumber = "Paypal order not found with given PaymentReferenceNumber." };
                    return response;
                }

                // get the invoice
                OrganisationInvoicesDBO orgInvoice = repo.GetOrganisationInvoiceById(_currentUserDetails.OrgId, _currentUserDetails.ResourceId);

                // payment reference number already exists validation
                var exists = repo.VerifyPaymentReferenceNumberAlreadyExists(paymentReferenceNumber);
                // A reference already stored is refused with only an ErrorCode and no message in
                // Data.
                if (exists > 0)
                {
                    response.ErrorCode = ErrorCode.PaymentRefNumberAlreadyExists;
                    return response;
                }

                // match amount and currency
                if (orgInvoice.TotalAmount != orderResponse.purchase_units[0].amount.value
                    || !string.Equals(orgInvoice.CurrencyCode, orderResponse.purchase_units[0].amount.currency_code, StringComparison.OrdinalIgnoreCase))
                {
                    // The amount must match exactly, while the currency is compared ignoring case,
                    // so usd and USD count as equal.
                    response.ErrorCode = ErrorCode.InvalidAmountPaid;
                    response.Data = new { AmountPaid = "AmountPaid is not matching with the actual payment." };
                    return response;
                }

                // Success requires the update to change at least one row.
                if (repo.UpdateOrgInvoiceStatus(_currentUserDetails.ResourceId, _currentUserDetails.CurentUserId, paymentReferenceNumber) > 0)
                {
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "UpdateOrgInvoiceStatus");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Uses the same paging rules as GetOrganisationInvoices, but the repository selects
        /// invoices by CurentUserId instead of the organisation.
        /// </summary>
        public BaseResponse GetUserOrganisationInvoices(int? pageNumber, int? pageLimit)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            List<OrganisationInvoicesDBO> orgInvoices = new List<OrganisationInvoicesDBO>();
            int maxPage = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
            int? totalCount = 0; ;
            try
            {
                if (pageNumber > 0 && pageLimit > 0)
                {
                    pageLimit = pageLimit > maxPage ? maxPage : pageLimit;
                    pageNumber = (pageNumber - 1) * pageLimit;
                }
                InvoicesRepo repo = new InvoicesRepo(_conn);
                orgInvoices = repo.GetUserOrganisationInvoices(_currentUserDetails.CurentUserId, pageNumber, pageLimit, out totalCount);
                // The item lines query is skipped when no invoices were found.
                if (orgInvoices.Count > 0)
                {
                    List<OrganisationInvoiceDetailsDBO> orgInvoiceDetails = repo.GetOrganisationInvoiceDetails(orgInvoices.Select(x => x.Id).ToList());
                    for (int j = 0; j < orgInvoices.Count; j++)
                    {
                        orgInvoices[j].OrganisationInvoiceDetails = orgInvoiceDetails.Where(x => x.OrgInvoiceId == orgInvoices[j].Id).ToList();
                    }
                }
                if (pageNumber > 0 || pageLimit > 0)
                {
                    response.Data = new BaseResponseData { OrganisationInvoices = orgInvoices, TotalNumberOfRecords = totalCount };
                    response.Status = ResponseStatus.Success;
                    return response;
                }
                response.Data = new BaseResponseData { OrganisationInvoices = orgInvoices };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetUserOrganisationInvoices");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }
    }
}
