/*
 * Exposes HTTP endpoints under Organisations/{orgId}/Customer-Complaints for complaint
 * configurations, complaints and complaint history. Each action builds a new CustomerComplaintsBLL
 * from the connection string read in the constructor and the caller's CurrentUserDetails, awaits
 * one BLL call and returns its BaseResponse unchanged. Every action carries the same guards: token
 * validation, a Customer Complaints permission level through MimetoAuthorise (Create = 2 on create
 * and update actions, Read = 2 on reads), and UserOrganisationAccess pointed at the orgId route
 * value. List actions use POST so their filter objects travel in the request body.
 */
using System.Threading.Tasks;
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.CustomerComplaints;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Controller for Customer Complaints operations
    /// </summary>
    public class CustomerComplaintsController : BaseController
    {
        /// <summary>
        /// Read once in the constructor and handed to every CustomerComplaintsBLL built below; Web
        /// API creates a controller per request, so the lookup runs once per request.
        /// </summary>
        private readonly string _connectionString;

        public CustomerComplaintsController()
        {
            // Uses the same CONNECTION_STRING key as the other controllers in this document;
            // changing the key here affects only the complaint endpoints.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        #region Configuration Endpoints

        /// <summary>
        /// Create a new customer complaint configuration
        /// </summary>
        /// <param name="orgId">Organization ID</param>
        /// <param name="request">Configuration creation request</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Customer-Complaints/Configurations")]
        [MimetoAuthorise(ModuleName = "Customer Complaints", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.CustomerComplaints,
            RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateCustomerComplaintConfiguration(int orgId, [FromBody] CreateCustomerComplaintConfigurationRequestDto request)
        {
            // A fresh BLL per call carries the caller's details from CurrentUserDetails, inherited
            // from BaseController, so the business layer acts for the authenticated user of this
            // request.
            var customerComplaintsBLL = new CustomerComplaintsBLL(_connectionString, CurrentUserDetails);
            // The controller adds no validation or mapping: the BaseResponse built by the BLL goes
            // back to the client as is, and an exception thrown by the call is not caught here.
            var result = await  customerComplaintsBLL.CreateCustomerComplaintConfiguration(orgId, request);
            
            
            return result;
        }

        /// <summary>
        /// Update an existing customer complaint configuration
        /// </summary>
        /// <param name="orgId">Organization ID</param>
        /// <param name="configId">Configuration ID</param>
        /// <param name="request">Configuration update request</param>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Customer-Complaints/Configurations/{configId}")]
        [MimetoAuthorise(ModuleName = "Customer Complaints", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.CustomerComplaints,
            RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateCustomerComplaintConfiguration(int orgId, int configId, [FromBody] UpdateCustomerComplaintConfigurationRequestDto request)
        {
            var customerComplaintsBLL = new CustomerComplaintsBLL(_connectionString, CurrentUserDetails);
            // orgId and configId both come from the route and the body carries the changes; all
            // three go to the BLL, which has to pair the configuration with the organisation,
            // since the access attribute is pointed only at orgId.
            var result = await  customerComplaintsBLL.UpdateCustomerComplaintConfiguration(orgId, configId, request);
            
            
            return result;
        }
        
          /// <summary>
          /// Fetches one configuration; it shares its route template with the PUT above, is told
          /// apart by the GET verb, and needs the Read level rather than Create.
          /// </summary>
          [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Customer-Complaints/Configurations/{configId}")]
        [MimetoAuthorise(ModuleName = "Customer Complaints", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.CustomerComplaints,
            RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetCustomerComplaintConfigurationById(int orgId, int configId)
        {
            var customerComplaintsBLL = new CustomerComplaintsBLL(_connectionString, CurrentUserDetails);
            var result = await  customerComplaintsBLL.GetCustomerComplaintConfigurationById(orgId, configId);
            
            
            return result;
        }
        
        
            /// <summary>
            /// Listing uses POST so the filter can travel in the body; the literal All segment does
            /// not collide with Configurations/{configId}, whose actions are bound only for GET and
            /// PUT.
            /// </summary>
            [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Customer-Complaints/Configurations/All")]
        [MimetoAuthorise(ModuleName = "Customer Complaints", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.CustomerComplaints,
            RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetCustomerComplaintConfigurations(int orgId, [FromBody] CustomerComplaintsConfigurationFilterParamsDto filter)
        {
            var customerComplaintsBLL = new CustomerComplaintsBLL(_connectionString, CurrentUserDetails);
            // The filter is forwarded unchecked, so an empty request body, which Web API binds as
            // null, reaches the BLL as null.
            var result = await  customerComplaintsBLL.GetCustomerComplaintConfigurations(orgId, filter);
            
            
            return result;
        }
        
        #endregion

        #region Complaint Endpoints

        /// <summary>
        /// Create a new customer complaint
        /// </summary>
        /// <param name="orgId">Organization ID</param>
        /// <param name="request">Complaint creation request</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Customer-Complaints")]
        [MimetoAuthorise(ModuleName = "Customer Complaints", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.CustomerComplaints,
            RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateCustomerComplaint(int orgId, [FromBody] CreateCustomerComplaintRequestDto request)
        {
            var customerComplaintsBLL = new CustomerComplaintsBLL(_connectionString, CurrentUserDetails);
            // Complaint creation follows the same pattern as configuration creation and needs the
            // Create level on the Customer Complaints module.
            var result = await  customerComplaintsBLL.CreateCustomerComplaint(orgId, request);
            
            
            return result;
        }

        /// <summary>
        /// Update an existing customer complaint
        /// </summary>
        /// <param name="orgId">Organization ID</param>
        /// <param name="complaintId">Complaint ID</param>
        /// <param name="request">Complaint update request</param>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Customer-Complaints/{complaintId}")]
        [MimetoAuthorise(ModuleName = "Customer Complaints", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.CustomerComplaints,
            RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateCustomerComplaint(int orgId, int complaintId, [FromBody] UpdateCustomerComplaintRequestDto request)
        {
            var customerComplaintsBLL = new CustomerComplaintsBLL(_connectionString, CurrentUserDetails);
            // The target complaint is named by complaintId from the route and passed alongside the
            // body DTO and orgId.
            var result = await  customerComplaintsBLL.UpdateCustomerComplaint(orgId, complaintId, request);
            
            
            return result;
        }

        /// <summary>
        /// Get a customer complaint by ID
        /// </summary>
        /// <param name="orgId">Organization ID</param>
        /// <param name="complaintId">Complaint ID</param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Customer-Complaints/{complaintId}")]
        [MimetoAuthorise(ModuleName = "Customer Complaints", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.CustomerComplaints, 
                                RequestPropertyName = "orgId",
                                PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetCustomerComplaintById(int orgId, int complaintId)
        {
            var customerComplaintsBLL = new CustomerComplaintsBLL(_connectionString, CurrentUserDetails);
            // Shares its route with the PUT above and is selected by the GET verb; only the Read
            // level is required.
            var result = await  customerComplaintsBLL.GetCustomerComplaintById(orgId, complaintId);
            
            
            return result;
        }

        /// <summary>
        /// Get all customer complaints for an organization with filters
        /// </summary>
        /// <param name="orgId">Organization ID</param>
        /// <param name="filter">Filter parameters</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Customer-Complaints/All")]
        [MimetoAuthorise(ModuleName = "Customer Complaints", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.CustomerComplaints,
            RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetCustomerComplaints(int orgId, [FromBody] CustomerComplaintsFilterParamsDto filter)
        {
            var customerComplaintsBLL = new CustomerComplaintsBLL(_connectionString, CurrentUserDetails);
            // As with configurations, POST to All carries the filter in the body; for example a
            // POST to Organisations/5/Customer-Complaints/All passes orgId 5 and the posted
            // filter, after the access check on 5.
            var result = await  customerComplaintsBLL.GetCustomerComplaints(orgId, filter);
            
            
            return result;
        }

        #endregion


        /// <summary>
        /// Get complaint history for a specific complaint
        /// </summary>
        /// <param name="orgId">Organization ID</param>
        /// <param name="complaintId">Complaint ID</param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Customer Complaints", Read = 2)]
        [Route("Organisations/{orgId}/Customer-Complaints/{complaintId}/History")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.CustomerComplaints,
            RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetCustomerComplaintHistory(int orgId, int complaintId)
        {
            // Sits outside the regions but follows the same per-call BLL pattern; the extra
            // History segment keeps it apart from the single-complaint GET on
            // Organisations/{orgId}/Customer-Complaints/{complaintId}.
            var customerComplaintsBLL = new CustomerComplaintsBLL(_connectionString, CurrentUserDetails);
            // History is looked up by both orgId and complaintId, so the organisation checked by
            // the access attribute is the one passed to the BLL.
            var result = await  customerComplaintsBLL.GetCustomerComplaintHistory(orgId, complaintId);
            
            
            return result;
        }
    }
}
