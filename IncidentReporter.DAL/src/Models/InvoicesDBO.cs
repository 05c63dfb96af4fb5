/*
 * Holds an invoice record, an extended form that adds organisation and owner details, and a filter
 * for listing invoices by date range, search text, sorting and page. OrganisationInvoiceDBO
 * inherits every InvoicesDBO field.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class InvoicesDBO
    {
        public int? Id { get; set; }
        public int? PackageId { get; set; }
        public string PackageName { get; set; }
        /// <summary>
        /// A nullable double, so null means no amount and differs from 0.0. CurrencyCode is kept in
        /// a separate field.
        /// </summary>
        public double? AmountPaid { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string PaymentReferenceNumber { get; set; }
        public DateTime? Created { get; set; }
        public DateTime? Modified { get; set; }
        /// <summary>
        /// Nullable count of months. Nothing here derives it from StartDate and EndDate.
        /// </summary>
        public int? NumberOfMonths { get; set; }
        public int? OrganisationId { get; set; }
        /// <summary>
        /// Coupon holds the coupon as text and CouponId as an id. Either one can be set without the
        /// other.
        /// </summary>
        public string Coupon { get; set; }
        public int? CouponId { get; set; }
        public int? CreatedBy { get; set; }
        public string CurrencyCode { get; set; }
    }

    public class OrganisationInvoiceDBO : InvoicesDBO
    {
        public string OrganisationName { get; set; }
        public string OrganisationUid { get; set; }
        public string Email { get; set; }
        public int? OrgOwnerId { get; set; }
        /// <summary>
        /// Written as String, the same type as string.
        /// </summary>
        public String Country { get; set; }
        public String OwnerName { get; set; }
    }

    public class InvoicesFilter
    {
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? Created { get; set; }
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        public string SearchTerm { get; set; }
        /// <summary>
        /// Sort columns and orders are parallel lists, and nothing here checks that their lengths
        /// match.
        /// </summary>
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
    }
}
