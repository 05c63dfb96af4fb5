using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;


namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Payment and invoice endpoints. Like the notifications controller, each action creates its
    /// own BLL over CONNECTION_STRING and the current user, and authorisation is declared by
    /// attributes.
    /// </summary>
    public class PaymentsController : BaseController
    {
        /// <summary>
        /// Kept parameterless for Web API's default controller activation.
        /// </summary>
        public PaymentsController()
        {
        }
        #region Export Invoices
        /// <summary>
        /// This action handles to export invoice in xlsx format
        /// </summary>
        /// <returns>A base response</returns>
        /// <exception cref="HttpResponseException" />
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [Route("Invoices")]
        public BaseResponse ExportInvoices(bool Export)
        {
            // The Export query flag is bound but unused; what is exported depends on the BLL and
            // the current user.
            InvoicesBLL invoiceBLL = new InvoicesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return invoiceBLL.ExportInvoices();
        }
        /// <summary>
        /// This action gets the packages.
        /// </summary>
        /// <returns>List of Packages</returns>
        /// <exception cref="HttpResponseException"/>
        [HttpGet]
        [Route("Packages")]
        public BaseResponse GetPackages()
        {
            // This action has no Authorise attribute, so this route's code adds no check of its
            // own.
            PaymentsBLL paymentsBLL = new PaymentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return paymentsBLL.GetPackages();
        }
        /// <summary>
        /// This action gets the invoices
        /// </summary>
        /// <returns>List of invoices</returns>
        /// <exception cref="HttpResponseException"/>
        [HttpGet]
        [Authorise(AuthType.ORG_OWNER, false)]
        [Route("Organisations/{id}/Invoices")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Payments, RequestPropertyName = "id", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse GetAllInvoices([FromUri] InvoicesFilter invoice)
        {
            // The route id is checked by UserOrganisationAccess; the filter binds from the query
            // string.
            InvoicesBLL invoiceBLL = new InvoicesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return invoiceBLL.GetAllInvoices(invoice);
        }
        /// <summary>
        /// This action gets the Package Price details.
        /// </summary>
        /// <returns>Price details of the package</returns>
        /// <exception cref="HttpResponseException"/>
        [HttpGet]
        [Route("Packages/{id}/PriceDetails")]
        public BaseResponse GetPriceDetails(int NoOfMonths, int Id)
        {
            // Id binds from the {id} route value by case-insensitive name matching, and NoOfMonths
            // from the query string. Both are ints without defaults, so both are required.
            PaymentsBLL paymentsBLL = new PaymentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return paymentsBLL.GetPriceDetails(NoOfMonths, Id);
        }
        /// <summary>
        /// Uses POST so the coupon request can travel in the body; only a valid token is required.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Coupons")]
        public BaseResponse GetCoupon(CouponRequest request)
        {
            PaymentsBLL paymentsBLL = new PaymentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return paymentsBLL.GetCoupon(request);
        }
        /// <summary>
        /// This Action creates the Invoices
        /// </summary>
        /// <returns>base response</returns>
        /// <exception cref="HttpResponseException"/>
        [HttpPost]
        [Authorise(AuthType.ORG_OWNER, false)]
        [Route("Organisations/{id}/Invoices")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Payments, RequestPropertyName = "id", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse CreateInvoice(InvoicesDBO invoice)
        {
            // Both this action and the invoice list share the route Organisations/{id}/Invoices,
            // and the HTTP verb decides which one runs.
            PaymentsBLL paymentsBLL = new PaymentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return paymentsBLL.CreateInvoice(invoice);
        }

        /// <summary>
        /// This Action creates the Org Invoice
        /// </summary>
        /// <remarks>This Action creates Org Invoice record</remarks>
        /// <returns>base response</returns>
        /// <exception cref="HttpResponseException"/>
        [HttpPost]
        [Authorise(AuthType.ORG_OWNER, false)]
        [Route("Organisations/{id}/OrgInvoices")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Payments, RequestPropertyName = "id", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse CreateOrganisationInvoice(OrganisationInvoicesDBO invoice)
        {
            // The organisation invoice record comes from the request body.
            PaymentsBLL paymentsBLL = new PaymentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return paymentsBLL.CreateOrganisationInvoice(invoice);
        }

        /// <summary>
        /// This Action gets the Org Invoice
        /// </summary>
        /// <remarks>This Action gets the Org Invoice record</remarks>
        /// <returns>base response</returns>
        /// <exception cref="HttpResponseException"/>
        [HttpGet]
        [Authorise(AuthType.ORG_OWNER, false)]
        [Route("Organisations/{id}/OrgInvoices/{orginvoiceid}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Payments, RequestPropertyName = "id", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse GetOrganisationInvoice()
        {
            // This overload takes no parameters and is told apart from the paged list by the extra
            // {orginvoiceid} route segment; the BLL reads that id itself.
            PaymentsBLL paymentsBLL = new PaymentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return paymentsBLL.GetOrganisationInvoiceById();
        }

        /// <summary>
        /// This Action gets the Org Invoices
        /// </summary>
        /// <remarks>This Action gets the Org Invoice records page wise</remarks>
        /// <returns>base response</returns>
        /// <exception cref="HttpResponseException"/>
        [HttpGet]
        [Authorise(AuthType.ORG_OWNER, false)]
        [Route("Organisations/{id}/OrgInvoices")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Payments, RequestPropertyName = "id", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse GetOrganisationInvoice(int PageNumber = 0, int PageLimit = 0)
        {
            // The paging values default to 0 when omitted; how 0 is treated is up to the BLL.
            PaymentsBLL paymentsBLL = new PaymentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return paymentsBLL.GetOrganisationInvoices(PageNumber, PageLimit);
        }

        /// <summary>
        /// This Action updates the payment type
        /// </summary>
        /// <remarks>This Action updates the payment type</remarks>
        /// <returns>base response</returns>
        /// <exception cref="HttpResponseException"/>
        [HttpPut]
        [Authorise(AuthType.ORG_OWNER, false)]
        [Route("Organisations/{id}/OrgInvoices/{orginvoiceid}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Payments, RequestPropertyName = "id", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse UpdateOrgInvoicePaymentType()
        {
            // The payment type and the ids are read from the request inside the BLL.
            PaymentsBLL paymentsBLL = new PaymentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return paymentsBLL.UpdateOrgInvoicePaymentType();
        }

        /// <summary>
        /// This Action updates the Org Invoice Status
        /// </summary>
        /// <remarks>This Action updates the payment status</remarks>
        /// <returns>base response</returns>
        /// <exception cref="HttpResponseException"/>
        [HttpPut]
        [Authorise(AuthType.ORG_OWNER, false)]
        [Route("Organisations/{id}/OrgInvoices/{orginvoiceid}/UpdateInvoiceStatus")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Payments, RequestPropertyName = "id", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse UpdateOrgInvoiceStatus([FromBody] OrganisationInvoicesDBO orgInvoice)
        {
            // Only PaymentReferenceNumber from the body is used. A missing body makes orgInvoice
            // null, and this line then throws.
            PaymentsBLL paymentsBLL = new PaymentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return paymentsBLL.UpdateOrgInvoiceStatus(orgInvoice.PaymentReferenceNumber);
        }

        /// <summary>
        /// This Action gets the Org Invoice
        /// </summary>
        /// <remarks>This Action gets the Org Invoice record for given user</remarks>
        /// <returns>base response</returns>
        /// <exception cref="HttpResponseException"/>
        [HttpGet]
        [Authorise(AuthType.RESOURCE_OWNER, false)]
        [Route("Users/{Id}/OrgInvoices")]
        public BaseResponse GetOrganisationInvoices(int PageNumber = 0, int PageLimit = 0)
        {
            // RESOURCE_OWNER compares the route Id with the caller. Paging defaults to 0 as in the
            // organisation listing.
            PaymentsBLL paymentsBLL = new PaymentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return paymentsBLL.GetUserOrganisationInvoices(PageNumber, PageLimit);
        }


        #endregion
    }
}
