/*
 * Stored shape of an organisation invoice and its line items. An invoice carries its number,
 * total, currency, status, payment type and reference, and audit fields. It also has optional
 * links to an incident or an appointment, with their descriptive fields kept beside the ids. Each
 * line item names its invoice through OrgInvoiceId.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class OrganisationInvoicesDBO
    {
        public long Id { get; set; }
        public DateTime? DueDate { get; set; }
        public int OrganisationId { get; set; }
        public string InvoiceNumber { get; set; }
        /// <summary>
        /// Nullable, so a missing total stays distinct from a total of 0.
        /// </summary>
        public double? TotalAmount { get; set; }
        public string CurrencyCode { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public InvoiceStatus? InvoiceStatus { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? PaidOn { get; set; }
        public List<OrganisationInvoiceDetailsDBO> OrganisationInvoiceDetails { get; set; }
        public PaymentType? PaymentType { get; set; }
        public DateTime? UpdatedOn { get; set; }
        public int? UpdatedBy { get; set; }
        public string PaymentReferenceNumber { get; set; }
        public int? IncidentId { get; set; }
        public string IncidentUID { get; set; }
        public string IncidentDescription { get; set; }
        public int? AppointmentId { get; set; }
        public string AppointmentPurpose { get; set; }
        public DateTime? AppointmentStartTime { get; set; }
        public DateTime? AppointmentEndTime { get; set; }
    }

    public class OrganisationInvoiceDetailsDBO
    {
        public long Id { get; set; }
        public long? OrgInvoiceId { get; set; }
        public string ItemName { get; set; }
        /// <summary>
        /// Non-nullable, so an item read without a price holds 0.
        /// </summary>
        public double Price { get; set; }
    }
}
