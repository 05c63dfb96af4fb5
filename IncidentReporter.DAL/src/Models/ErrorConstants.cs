/*
 * Holds the fixed message texts, format templates, status numbers and a few names that other code
 * reads by name, all as compile-time constants on one static class. Nothing here runs: there is no
 * method, no state and no required order of calls, and every member is a public const whose value
 * is settled when the code compiles. Most entries are plain sentences grouped by feature through a
 * shared name prefix, such as Precast, Ptw, Moc, Skill or Hierarchy. A number of them are
 * composite format strings whose {0}, {1} or {2} placeholders must be filled through string.Format
 * or an equivalent before the text is shown. A handful are not error texts at all: success
 * messages, upper-case code tokens, integer status codes, module names, a two-letter short code
 * and a preferences key.
 */
namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// A static class cannot be instantiated or inherited, and const fields are implicitly static,
    /// so each member is read as ErrorConstants.Name. Because every value is a compile-time
    /// constant, the compiler copies the literal into each place that uses it; another assembly
    /// that references this class keeps the old text until it is rebuilt, so after changing a value
    /// every dependent project must be recompiled. Constants can also appear where only constants
    /// are allowed, such as switch case labels, attribute arguments and default parameter values.
    /// </summary>
    public static class ErrorConstants
    {
        /// <summary>
        /// Entries are grouped only by a shared name prefix, not by nested classes, so all of them
        /// share one flat set of member names; a new constant needs a name not used anywhere else
        /// in the class, or the compiler rejects the second declaration.
        /// </summary>
        public const string PrecastElementNotFound = "No precast element found for the given Id";
        public const string PrecastColumnNotFound = "No precast column found for the given Id";
        /// <summary>
        /// The sentence tells the reader to hide a core column instead of deleting it, so the text
        /// carries guidance as well as the refusal; keep that advice accurate if the rule about
        /// core columns changes.
        /// </summary>
        public const string PrecastCoreColumnNotDeletable = "Core columns cannot be deleted; hide them instead";
        public const string PrecastUnknownField = "Unknown field in bulk update";
        /// <summary>
        /// The text names no limit and has no placeholder, so the largest allowed batch size cannot
        /// be shown through this message; a caller that wants to report the number must add it
        /// separately.
        /// </summary>
        public const string PrecastBulkBatchTooLarge = "Too many changes in a single bulk update";
        public const string PrecastInvalidSortColumn = "Invalid sort column";
        /// <summary>
        /// Unlike most "not found" entries, this one describes a clash on a value that must be
        /// unique, the Unique ID of an element.
        /// </summary>
        public const string PrecastDuplicateUniqueId = "An element with this Unique ID already exists";
        public const string PrecastElementCreateFailed = "Failed to create the precast element";
        public const string PrecastColumnCreateFailed = "Failed to create the precast column";
        /// <summary>
        /// The text says only that parsing failed; it carries no placeholder for the parser's own
        /// detail, so any detail has to be reported by other means.
        /// </summary>
        public const string FirChecksJsonParseError = "Error parsing FIR checks JSON";
        /// <summary>
        /// Punctuation varies between entries: some end with a full stop and some do not. Any code
        /// that compares message texts exactly sees "Invalid approval status." and the same words
        /// without the period as different values, so keep each literal exactly as written.
        /// </summary>
        public const string ApprovalStatusInvalid = "Invalid approval status.";
        public const string DeviceTypeRequired = "Required Device Type";
        public const string AttachmentInvalidUploadRequest = "Upload request contains invalid attachment.";
        public const string AttachmentSizeLimitExceeded = "File size exceeds the allowed limit";
        /// <summary>
        /// Differs from OrganisationInvalidLocationId below in letter case and in plural form, so
        /// an ordinal comparison treats the two as unrelated strings even though they describe the
        /// same kind of failure.
        /// </summary>
        public const string OrganisationInvalidLocationIds = "INVALID LOCATION IDS FOR THE PARTICULAR ORGANISATION";
        /// <summary>
        /// UsageMaintenanceInsertFailed and UsageMaintenanceInsertUnsuccessful hold identical text,
        /// as do AssetMaintenanceSystemUserMissing and SystemUserMissingForAssetMaintenance. Each
        /// is still its own constant, so editing one leaves the other's wording unchanged, and code
        /// that compares against one text also matches output produced from the other.
        /// </summary>
        public const string UsageMaintenanceInsertFailed = "Failed to insert all usage maintenance data.";
        public const string AssetMaintenanceSystemUserMissing = "No System user to create asset maintenance";
        public const string AttachmentPathRequired = "Attachment Path Cannot be null.";
        /// <summary>
        /// Many entries follow the shape "No X found for the given Id", but they differ in the case
        /// of Id or ID, in "the given" versus "given", and in a trailing full stop; treat each as
        /// an exact literal rather than assuming a common pattern.
        /// </summary>
        public const string AssetNotFoundById = "No asset found for the given Id";
        public const string QrCodeNotFound = "Qr Code not found";
        public const string AssetTypeNotFound = "The asset type was not found";
        public const string OrganisationInvalidLocationId = "Invalid location id for the particular organisation";
        public const string SystemUserMissingForAssetMaintenance = "No System user to create asset maintenance";
        public const string UsageMaintenanceDeleteFailed = "Failed to delete old usage maintenance data.";
        public const string UsageMaintenanceInsertUnsuccessful = "Failed to insert all usage maintenance data.";
        public const string AssetTypeMissing = "Asset type not found.";
        public const string AssociatedOrganisationsNotFound = "No associated orgs found";
        /// <summary>
        /// Same words as NotPartOfRequestedOrganisation further down except that the latter ends
        /// with a full stop.
        /// </summary>
        public const string OrganisationAccessDenied = "You are not part of the requested organisation";
        public const string ExcelFileEmptyOrInvalid = "Excel file is empty or invalid.";
        /// <summary>
        /// Identical text to InvalidOrganisationId; both constants exist side by side, so changing
        /// one leaves the other's message untouched.
        /// </summary>
        public const string OrganisationNotFoundById = "No Organisation found for given orgId";
        public const string OrganisationSubDomainRequired = "SubDomain is required";
        public const string ModuleNotFoundById = "No module found for given moduleId";
        public const string AttendanceRecordsNotFound = "No attendance records found.";
        /// <summary>
        /// One generic sentence covering every missing field; the text does not say which field was
        /// absent.
        /// </summary>
        public const string RequestPayloadInvalid = "Invalid request payload. Missing required fields.";
        public const string ActionInvalid = "Invalid action.";
        public const string OrganisationPreferencesFetchFailed = "Unable to fetch organisation preferences.";
        public const string AttendanceLocationDataRequired = "Location data is required for attendance.";
        /// <summary>
        /// CheckInPhotoRequired and CheckInRequiresOnSitePresence name two conditions for checking
        /// in: a photo and being on the site premises.
        /// </summary>
        public const string CheckInPhotoRequired = "Photo upload is required for Check In.";
        public const string CheckInRequiresOnSitePresence = "You must be in the site premises to Check in.";
        /// <summary>
        /// The attendance messages describe a sequence: a user checks in once, must check out
        /// before checking in again, and cannot check out without an open check-in.
        /// UserAlreadyCheckedIn covers the second check-in in a row and
        /// UserMustBeCheckedInToCheckOut the check-out with no prior check-in.
        /// </summary>
        public const string UserAlreadyCheckedIn = "User is already checked in. Please check out before checking in again.";
        public const string UserMustBeCheckedInToCheckOut = "User must be checked in before checking out.";
        /// <summary>
        /// Covers an update that finds no matching check-in, separate from
        /// UserMustBeCheckedInToCheckOut, which states the same order rule to the user.
        /// </summary>
        public const string AttendanceUpdateFailedNoCheckIn = "Failed to update attendance record. No matching check-in found.";
        public const string ActionTypeInvalid = "Invalid action type.";
        public const string AttendanceRecordNotFoundById = "No attendance record found for the given ID";
        public const string UserNotFoundById = "No User found for given userId";
        public const string AttendanceStatusNotFoundByUserId = "No attendance status found for the given userId";
        public const string AttendanceConfigurationNotFound = "No attendance configuration found for the given orgId.";
        public const string CompanyRecordNotFoundById = "No company record found for the given ID";
        /// <summary>
        /// Company uniqueness is stated per organisation here, while DuplicateCompanyShortCode
        /// below states the short-code clash without naming the organisation.
        /// </summary>
        public const string DuplicateCompanyNameInOrganisation = "Company with the same name already exists for the given Organisation";
        public const string InvalidCompanyTypeId = "Invalid company type ID";
        public const string CompanyShortCodeRequired = "Company short code required";
        /// <summary>
        /// Identical text to LocationShortCodeAlreadyExists; DuplicateSiteShortCode holds the same
        /// words with an added trailing full stop.
        /// </summary>
        public const string DuplicateCompanyShortCode = "Short code with the same name already exists. Please create a new short code";
        public const string CompanyNotFoundForOrganisation = "Company not found for the given Organisation";
        public const string NoContractorRecordsFound = "No Contractor records found.";
        public const string CourseNotFound = "Course not found.";
        public const string BatchNotFound = "Batch not found.";
        public const string BatchParticipantNotFound = "Batch participant not found.";
        public const string CourseDataDeletionError = "Error deleting course data.";
        public const string UserNotPartOfAnyBatch = "User is not part of any batch";
        public const string FilterParameterMissing = "Filter parameter missing";
        public const string DivisionFilterRequired = "Division filter is a required field.";
        public const string InvalidUserType = "Invalid user type. Please provide a correct user type.";
        public const string UserTypeIdRequired = "UserTypeId is required for the given user.";
        public const string DepartmentNameRequired = "Department name is required.";
        public const string DuplicateDepartmentName = "A department with the same name already exists in this organization.";
        public const string InspectionTypeNotFoundById = "No InspectionType found for the given Id";
        public const string SiteNotFoundById = "No Site found for the given Id";
        public const string SitesNotFoundByIds = "Sites not found for the given Ids";
        public const string DepartmentNotFoundById = "No Department found for the given Id";
        public const string InspectionStatusNotFoundById = "No Inspection Status found for the given Id";
        public const string InspectionNotFoundById = "No Inspection found for the given ID.";
        public const string InspectorAssigneeFailure = "Inspector user cannot be assigned.";
        public const string InspectionTypeCreationFailed = "Failed to create inspection type.";
        /// <summary>
        /// KpiLookupsRequired covers an absent list of lookup Ids, while KpiLookupsInValid covers a
        /// list in which none of the Ids turned out to be valid.
        /// </summary>
        public const string KpiLookupsRequired = "KpiLookupIds are required.";
        public const string KpiLookupsInValid = "No valid KPI Lookup Ids found.";
        public const string KpiPayloadInValid = "Invalid KPI payload.";
        public const string InspectionTypeSiteMappingFailed = "Failed to associate inspection type with sites.";
        /// <summary>
        /// UnexpectedError, SomethingWentWrong and InternalServerError are three generic texts with
        /// different wording; whichever is returned, the words reach the caller exactly as written
        /// here.
        /// </summary>
        public const string UnexpectedError = "An unexpected error occurred.";
        public const string UpdateInspectionTypeFailed = "Failed to update Inspection Type. Not found or no changes made.";
        public const string FetchInspectionTypeDetailsError = "An error occurred while fetching the Inspection Type details.";
        public const string InspectionIdNotFound = "Inspection Id not found";
        public const string FailedToAddComment = "Failed to add comment";
        public const string InspectionCommentIdNotFound = "InspectionComment Id not found";
        public const string StatusNotFoundById = "No Status found for given Id";
        public const string InvalidVideoUrl = "Request contains invalid video Url.";
        /// <summary>
        /// The text names a property, EnableAssignedTo, so renaming that property elsewhere leaves
        /// this message with the old name.
        /// </summary>
        public const string EnableAssignedToNull = "EnableAssignedTo cannot be null";
        public const string AttachmentSaveError = "Some error occurred while saving attachment.";
        public const string MobileAlreadyUsedAsStaff = "The entered Mobile number is already in use as staff.";
        public const string UnableToUpdateSeverityConfig = "Unable to update Severity Config";
        public const string ProductSupportOrgNotFound = "Product support organisation not found";
        public const string ProductSupportDivisionNotFound = "Product support organisation division not found";
        public const string ProductSupportSiteNotFound = "Product support organisation site not found";
        /// <summary>
        /// These messages name database tables, organisation_modules and mimeto_modules, inside the
        /// text itself; renaming a table does not change the messages, which keep the names written
        /// here.
        /// </summary>
        public const string AttendanceModuleNotFound = "Attendance module does not exist in organisation_modules table.";
        public const string TasksModuleNotFound = "Tasks module does not exist in organisation_modules table.";
        /// <summary>
        /// States that both a module and its "app-" counterpart were looked for and that nothing
        /// changed; PssrNotExist and DepartmentModuleNotExists later follow the same two-name
        /// wording.
        /// </summary>
        public const string TasksAndAppTasksModuleNotFoundInMimeto = "Neither Tasks nor app-Tasks module exists in mimeto_modules table. No changes made.";
        public const string PtwPreferencesNotFound = "Ptw preferences not found for any organisations.";
        public const string ContractorModuleNotExistInOrganisationModules = "Contractor module does not exist in organisation_modules table.";
        public const string ContractorModuleNotExistInMimetoModules = "Contractor module does not exist in mimeto_modules table. No changes made.";
        public const string NoActiveJobTypesFound = "No active job types found for any organizations.";
        public const string NoJobTypesRetrieved = "No job types retrieved for any organizations.";
        public const string NoUsersWithDepartmentsFound = "No users with departments found. No changes made.";
        public const string CompanyNotFound = "Company not found";
        public const string DuplicatePPEItemForSite = "A PPE item with the same name already exists for a site.";
        public const string UserNotFoundInOrganization = "No user found for the given User ID in this organization.";
        public const string InvalidPtwId = "Invalid PtwId, No permit-to-work Id found.";
        public const string InvalidSiteId = "Invalid Site ID, No site found for the given ID.";
        public const string PPEItemRequired = "At least one PPE item must be assigned.";
        public const string PPEIssueCreationError = "An error occurred while creating PPE Issue.";
        public const string NoPPEItemsForReturn = "No PPE issued items provided for return.";
        public const string FailedToUpdatePPEIssuedItems = "Failed to update PPE issued items.";
        public const string FailedToUpdatePPEIssueStatus = "Failed to update PPE issue status.";
        public const string ErrorWhileUpdatingPPEIssue = "An error occurred while updating the PPE issue.";
        public const string NoPPEIssueFound = "No PPE kit issue found for the given PPE issue ID.";
        public const string PPEIssueNotInOrganisation = "The PPE issue does not belong to the specified organisation.";
        public const string PPEIssueAlreadyReturned = "PPE issue has already been marked as returned.";
        public const string NoPPEIssueFoundForGivenId = "No PPE issue found for the given ID.";
        public const string ErrorFetchingPPEIssueDetails = "An error occurred while fetching the PPE issue details.";
        public const string ValidPPEItemDataRequired = "Valid PPE Item data is required.";
        public const string DuplicatePPEItemName = "A PPE item with the same name already exists for this organisation.";
        public const string PPEItemNotFoundById = "PPE Item not found for given Id.";
        public const string FailedToUpdatePPEItem = "Failed to update PPE Item.";
        public const string FailedToDeletePPEItem = "Failed to delete PPE Item.";
        public const string ErrorWhileDeletingPPEItem = "An error occurred while deleting the PPE item.";
        public const string NoOwnedOrganizations = "User has no owned organizations.";
        public const string ReportsFilterRequired = "ReportsFilter is required.";
	public const string FromDateToDateRequired = "FromDate and ToDate are required.";
	/// <summary>
	/// Identical text to InvalidDates; AdminFromDateLaterThanToDate says "later than" instead of
	/// "greater than", so the three are not interchangeable in exact comparisons.
	/// </summary>
	public const string FromDateGreaterThanToDate = "FromDate cannot be greater than ToDate.";
	public const string NoReportsFound = "No reports found";
	public const string TaskCreationFailed = "Failed to create a task";
	public const string TaskStatusNotFound = "Task Status not found.";
        public const string FailedToUpdateStatus = "Failed to update Status.";
        public const string SomethingWentWrong = "Something went wrong.";
        public const string NoTaskFoundForGivenTaskId = "No task found for given taskId";
        public const string InvalidTaskStatusId = "Invalid Task Status Id provided.";
        public const string TaskNameRequired = "Task Name is required";
	public const string TaskDescriptionRequired = "Task Description is required";
        public const string CategoryDataRequired = "Category data is required.";
        public const string CategoryNameRequired = "Category Name is required.";
        public const string CategoryDescriptionRequired = "Category Description is required.";
        public const string CategoryNotFound = "Category not found.";
        public const string FailedToUpdateCategory = "Failed to update category.";
        public const string TaskNotFound = "Task not found.";
	public const string TaskHistoryNotFound = "Task History not found.";
        public const string UserDeviceNotFound = "Unable to find user device record";
        public const string EndpointNotFound = "Endpoint not found";
        public const string ErrorDeletingEndpoint = "Error deleting endpoint";
        public const string ErrorDeletingUserDevice = "Error deleting user device record";
	public const string DeviceRegistrationFailed = "Unable to register the device for push notifications. Please try again.";
        /// <summary>
        /// The text speaks of the device type supplied in the request, tying the message to
        /// DeviceTypeRequired above, which covers the case where no device type is given at all.
        /// </summary>
        public const string PlatformApplicationArnNotConfigured = "Push notification platform is not configured for the supplied device type.";
	public const string NoAPIsFoundForModule = "No APIs found for any module.";
	public const string NoVersionsFoundForModule = "No Versions found for any module.";
	public const string RequiredParamsMissing = "Required params missing.";
	public const string NotPartOfRequestedOrganisation = "You are not part of the requested organisation.";
	public const string NoUserToDelete = "There wasn't any user to delete";
	public const string NoPortalUserToDelete = "There wasn't any portal user to delete";
	public const string UserIsOrganisationOwner = "User is organisation Owner";
	public const string FirstNameRequired = "FirstName is required.";
        public const string LastNameRequired = "LastName is required.";
        public const string EmailRequired = "Email is required.";
        /// <summary>
        /// Says only that the country code is invalid; CountryCodeRequired further down covers the
        /// code being absent.
        /// </summary>
        public const string InvalidCountryCode = "Please Enter Valid Country Code.";
        public const string MobileNumberAlreadyInUse = "The entered Mobile number is already in use by some other user.";
        public const string FirstNameOrEmailRequired = "First Name (or) Email is required.";
        public const string NoUserFound = "No user found.";
        public const string NoAppUserLoginFound = "No app user login found.";
        public const string NoPortalUserLoginFound = "No portal user login found.";
        public const string NoDashboardUserLoginFound = "No dashboard user login found.";
        public const string NoCompanyAssociatedWithOrganisationAndUser = "No company associated with the given organisation and user.";
	/// <summary>
	/// A const string may be built from several literals joined with +, because concatenating
	/// constants is itself a constant expression; the compiler folds the pieces into one string.
	/// The space at the end of the first piece is the only separator between the two sentences, so
	/// dropping it would run "organisation." straight into "Please".
	/// </summary>
	public const string VisitorPwaDefaultRoleMissing =
        "Cannot register visitor: no PWA default role is configured for this organisation. " +
        "Please contact the administrator to configure a default role.";

	/// <summary>
	/// Built the same way as the entry above: two literals folded into one constant, with the
	/// trailing space of the first piece separating the sentences.
	/// </summary>
	public const string VisitorPwaDefaultCourseMissing =
	    "Cannot register visitor: no default induction course is configured for the selected site. " +
	    "Please contact the administrator to configure a default course batch for this site.";

	/// <summary>
	/// The third visitor-registration text built from two pieces; like the two before it, it tells
	/// the reader what to fix as well as what failed.
	/// </summary>
	public const string VisitorCompanyMissingInChecks =
	    "Cannot register visitor: the visitor form is missing a Company selection. " +
	    "Please ensure a Company is selected before submitting.";
        /// <summary>
        /// The most general "not found" text in the class, with no placeholder for the resource
        /// name.
        /// </summary>
        public const string ResourceNotFound = "Resource not found.";
        public const string MobileNumberInUseAsPortalUser = "The entered Mobile number is already in use as portal user.";
        public const string UserAlreadyExistsInOrganisation = "User already exists in given organisation.";
        public const string MobileNumberAlreadyInUseAsAppUser = "The entered Mobile number is already in use as app user.";
        public const string EmailAlreadyInUse = "The email address is already in use by another user.";
        /// <summary>
        /// UserExistsNoAccessToSites adds a condition about site access, while
        /// UserExistsInOrganisation and UserAlreadyExistsInOrganisation report a plain existing
        /// user; the three texts differ and are not interchangeable.
        /// </summary>
        public const string UserExistsNoAccessToSites = "User already exists in the organisation but does not have access to all required sites.";
        public const string UserExistsInOrganisation = "User already exists in the organisation";
        public const string PhoneNumberAlreadyInUse = "The phone number is already in use by another user.";
        public const string EnterEmailForPortalUser = "Please enter email for portal user.";
        public const string UserIdAlreadyInUse = "The entered unique user id is already in use by some other user.";
        /// <summary>
        /// The text allows either a mobile number or a unique id for an app user, matching
        /// UserIdAlreadyInUse above, which reports a clash on the unique id.
        /// </summary>
        public const string EnterMobileNumberForAppUser = "Please enter mobile number/unique id for app user.";
        public const string MobileEmailIdAlreadyInUse = "The entered Mobile Email id is already in use.";
        public const string PasswordMissing = "Password missing.";
        public const string TenantIdRequired = "Tenant Id required.";
        public const string AzureUserIdRequired = "Azure user id is required.";
        public const string MobileOrEmailRequired = "Mobile Number or Email is required.";
        public const string TenantNotInOrganization = "Tenant Id doesn't belong to any organisation.";
        public const string PreferenceNotFound = "Preference not found.";
        public const string OrganisationIdRequired = "Organisation Id is required.";
        public const string SiteIdsMandatory = "Site IDs are mandatory.";
        public const string SiteIdRequired = "SiteId is Required";
        public const string UserDetailsNotFound = "User details not found for the specified organization.";
        public const string InvalidInputData = "Invalid Input Data";
	public const string AssetExistInOrganisation = "An asset type with the same name already exists for this organisation.";
	public const string AuditTypeNotFoundById = "No audit type found for given Id";
        /// <summary>
        /// AuditChecksNotCorrect is the broad message; the entries that follow name particular
        /// faults in the audit check configuration, such as a missing schema, an unparseable
        /// schema, invalid JSON or empty sections.
        /// </summary>
        public const string AuditChecksNotCorrect = "Errors found in Audit Checks configuration.";
        public const string AuditStartDateAfterEndDate = "Start date cannot be after End date.";
        public const string AuditCheckConfigMissing = "Audit check config is missing.";
        public const string AuditTypeConfigSchemaMissing = "No config schema defined for selected Audit Type.";
        public const string AuditTypeConfigSchemaInvalid = "Failed to parse audit type config schema.";
        public const string AuditCheckJsonInvalid = "Invalid JSON structure in provided audit checks.";
        public const string AuditCheckSectionsEmpty = "Audit check sections are empty.";
        public const string LibraryCategoryUpdateFailed = "Failed to update library category.";
        public const string LibraryCategoryNotFound = "Library category not found.";
        public const string LibraryCategoryCreationFailed = "Failed to create library category.";
        public const string LibraryCategoryCreationError = "An error occurred while creating library category.";
        public const string ImageNotFoundForRecognition = "No Image found, cannot detect face";
        public const string FaceNotRecognized = "Cannot recognize anyone from the photo";
        public const string RequestBodyNotFound = "Request body not found";
	public const string RiskAssessmentNotFound = "No RiskAssessment Status found for the given Id.";
	public const string RiskAssessmentStatusNotFound = "Risk Assessment Not found for given Id.";
        public const string RiskAssessmentUpdateFailure = "Failed to Update Risk Assessment.";
        /// <summary>
        /// A success message stored among error texts; it is read the same way as the others.
        /// </summary>
        public const string RiskAssessmentUpdateSuccess = "Risk Assessment Updated successfully.";
        public const string RiskAssessmentConfigErrors = "There are errors in the given RiskAssessment Checks Object";
        public const string DuplicateRiskAssessmentTitle = "A Risk Assessment with the same name already exists.";
        public const string DuplicateRiskAssessmentDocumentNumber = "A Risk Assessment with the same Document Number already exists.";
	public const string MocCategoryNameRequired = "Category name is required.";
        public const string MocCategoryDuplicate = "A MOC category with the same name already exists for the given organisation.";
        public const string MocCategoryInvalidSites = "One or more Site IDs are invalid or do not belong to the given organisation.";
        public const string MocCategoryChecksInvalid = "There are validation errors in the provided checks configuration.";
        public const string MocCategoryCreationFailed = "Failed to create MOC category.";
        public const string MocCategorySiteMappingFailed = "Failed to associate MOC category with site(s).";
	public const string InspectionNotFound = "Inspection not found";
        public const string AuditUIDFormatOptionMissing = "AuditUIDFormatOptions not found in PageFlags.";
        /// <summary>
        /// The first composite format string in the class: {0} stands for the unknown attribute.
        /// string.Format(AuditUIDAttributeUnknown, "Year") returns "Unknown UID attribute: Year".
        /// Calling string.Format with no argument for {0} throws FormatException, while showing the
        /// constant without formatting leaves the literal "{0}" in the text. UnknownUidAttribute
        /// holds the same template.
        /// </summary>
        public const string AuditUIDAttributeUnknown = "Unknown UID attribute: {0}";
        public const string MocCategoryNotFoundById = "No MOC category found for the given ID.";
        public const string MocCategoryUpdateFailed = "Failed to update MOC category.";
        public const string MocCategoryClearSiteMappingFailed = "Failed to clear existing site mappings.";
	public const string MocNotFound = "MOC Request not found";
	public const string MocHistoryNotFound = "MOC History not found";
	public const string NoSiteFound = "Site not found or inactive for given site Id";
	public const string MocStatusNotFound = "Moc Status not found for given Id";
	public const string UserNotFoundInApproverList = "User is not in the approver list of this Moc.";
	public const string SectionRequired = "Invalid request. At least one section is required.";
        public const string JobTypeNameRequired = "Invalid request. JobTypeName and PtwConfig are required.";
        public const string InvalidJson = "PTW Config JSON is empty or invalid.";
        public const string FailedToInsertJobType = "Failed to insert or retrieve Job Type.";
        public const string FailedToInsertPtwConfiguration = "Failed to insert PTW Configuration.";
        public const string MocUpdateFailed = "Failed to update MOC request.";
        public const string MocApproverResetFailed = "Failed to remove existing approvers and checks for the MOC.";
        public const string MocApproverInsertFailed = "Failed to insert approver details during MOC update.";
        public const string MocCheckInsertFailed = "Failed to insert MOC checks during update.";
	public const string MocCategoryInvalidForOrganisation = "Invalid CategoryId for the specified organisation.";
        public const string InvalidRoleId = "Invalid RoleId for the specified organisation.";
	/// <summary>
	/// The document-number messages name the preference parts they relate to, SerialNumberMax and
	/// maxSerial, so they read as pointers to that configuration rather than to user input.
	/// </summary>
	public const string HIRADocumentFormatOptionsNotFound = "HIRADocumentFormatOptions not found in pageFlags.";
	public const string UnknownAttribute = "Unknown attribute in organisation Preference for Document Number";
	public const string InvalidSerialNumberMax = "SerialNumberMax is not a valid integer in organisation Preference for Document Number.";
	/// <summary>
	/// The comparison is stated in the text: the next serial number is greater than the configured
	/// maximum. For example, a maximum of 999 and a next number of 1000 fits this message.
	/// </summary>
	public const string SerialNumberMismatch = "Next serial number exceeds defined maximum maxSerial in organisation Preference for Document Number.";
	public const string RiskAssessmentConfigAndNameRequired = "Invalid request. Risk Assessment Type Name and Configuration are required.";
	public const string RiskAssessmentTypeExists = "A Risk Assessment type with the same name already exists for this organisation.";

	/// <summary>
	/// InspectionUIDFormatOptionsNotFound has no trailing full stop, unlike most of the PageFlags
	/// messages that follow.
	/// </summary>
	public const string InspectionUIDFormatOptionsNotFound = "InspectionUIDFormatOptions not found in PageFlags";
	public const string InvalidInspectionUIDFormat = "Invalid UID format options for inspection.";

	public const string PeriodicHealthCheckupUIDFormatOptionsNotFound = "PeriodicHealthCheckupUIDFormatOptions not found in PageFlags";
        public const string InvalidPeriodicHealthCheckupUIDFormat = "Invalid UID format options for periodic health checkup.";

        /// <summary>
        /// Identical to AuditUIDAttributeUnknown; formatting either with "Site" yields "Unknown UID
        /// attribute: Site".
        /// </summary>
        public const string UnknownUidAttribute = "Unknown UID attribute: {0}";

	public const string HiraUIDFormatOptionsNotFound = "HIRA UID format options not found.";
        public const string InvalidHiraUIDFormat = "Invalid HIRA UID format configuration.";
        /// <summary>
        /// One placeholder, the HIRA attribute name; formatting with "Zone" gives "Unknown HIRA UID
        /// attribute: Zone".
        /// </summary>
        public const string UnknownHiraUidAttribute = "Unknown HIRA UID attribute: {0}";

	public const string MocUIDFormatOptionsNotFound = "MOC UID format options not found in PageFlags.";
        public const string InvalidMocUIDFormat = "Invalid MOC UID format configuration.";

	public const string WorkPermitUIDFormatOptionsNotFound = "Work Permit UID format options not found in PageFlags.";
	public const string InvalidWorkPermitUIDFormat = "Invalid WorkPermit UID format configuration.";
        /// <summary>
        /// No full stop follows the placeholder here, whereas the PMC V2 and several later
        /// Unknown...UidAttribute templates put one after {0}: formatting with "Site" gives
        /// "Unknown MOC UID attribute: Site" here but "Unknown PMC V2 UID attribute: Site." for PMC
        /// V2.
        /// </summary>
        public const string UnknownMocUidAttribute = "Unknown MOC UID attribute: {0}";

	public const string UnknownWorkPermitUidAttribute = "Unknown WorkPermit UID attribute: {0}";
	/// <summary>
	/// WorkPermitCategoryShortCodeNotFound and InspectionTypeShortCodeNotFound cover two cases in
	/// one sentence: the record is absent, or it exists without a short code.
	/// </summary>
	public const string WorkPermitCategoryShortCodeNotFound = "Work Permit Category Not found or has no short code";
	public const string InspectionTypeShortCodeNotFound = "Inspection type not found or has no short code";

	public const string WorkPermitV2CreateFailed = "Failed to create work permit v2.";
        public const string WorkPermitV2UpdateFailed = "Failed to update work permit v2.";
        /// <summary>
        /// WorkPermitV2StartDateRequired holds the same text as InspectionV2StartDateRequired,
        /// TniV2StartDateRequired, NominationsStartDateRequired and
        /// EnvironmentManagementV2StartDateRequired; each is a separate constant with identical
        /// words.
        /// </summary>
        public const string WorkPermitV2StartDateRequired = "Start date is required.";
        public const string WorkPermitV2EndDateRequired = "End date is required.";
        /// <summary>
        /// The rule in the text allows an end date equal to the start date: a permit from the 5th
        /// to the 5th fits, while one ending on the 4th would draw this message.
        /// InspectionV2EndDateBeforeStartDate states the same rule.
        /// </summary>
        public const string WorkPermitV2EndDateBeforeStartDate = "End date must be greater than or equal to start date.";
        public const string WorkPermitV2CategoryRequired = "At least one work permit category is required.";
        /// <summary>
        /// WorkPermitV2CategoryIdsInvalid and WorkPermitV2CategoryIdsNotFound differ in wording;
        /// the second states that one or more of the supplied ids are invalid, the first gives no
        /// count.
        /// </summary>
        public const string WorkPermitV2CategoryIdsInvalid = "Invalid work permit category ids.";
        public const string WorkPermitV2CategoryIdsNotFound = "One or more work permit category ids are invalid.";

	public const string InspectionV2CreateFailed = "Failed to create inspection v2.";
        public const string InspectionV2UpdateFailed = "Failed to update inspection v2.";
        public const string InspectionV2StartDateRequired = "Start date is required.";
        public const string InspectionV2EndDateRequired = "End date is required.";
        /// <summary>
        /// Same "greater than or equal" rule as the work permit version above.
        /// </summary>
        public const string InspectionV2EndDateBeforeStartDate = "End date must be greater than or equal to start date.";
        public const string InspectionV2TypeRequired = "At least one inspection type is required.";
        public const string InspectionV2TypeIdsInvalid = "Invalid inspection type ids.";
        public const string InspectionV2TypeIdsNotFound = "One or more inspection type ids are invalid.";
	
	/// <summary>
	/// PMC V2 starts a run of module blocks, most with the same set: create failed, update failed,
	/// type required, type ids not found, short code not found, record not found, PageFlags options
	/// not found, invalid UID format, and an Unknown...UidAttribute template with one {0}.
	/// </summary>
	public const string PmcV2CreateFailed = "Failed to create PMC V2.";
        public const string PmcV2UpdateFailed = "Failed to update PMC V2.";
        public const string PmcV2TypeRequired = "At least one PMC type is required.";
        public const string PmcV2TypeIdsNotFound = "One or more PMC type ids are invalid.";
        public const string PmcV2CategoryShortCodeNotFound = "PMC type not found or has no short code.";
        public const string PmcV2NotFound = "PMC V2 not found.";
        /// <summary>
        /// The text names the PageFlags key as "PMCV2UIDFormatOptions", cased differently from the
        /// constant name; the key in the message is plain text and does not look anything up.
        /// </summary>
        public const string PmcV2UIDFormatOptionsNotFound = "PMCV2UIDFormatOptions not found in PageFlags.";
        public const string InvalidPmcV2UIDFormat = "Invalid PMC V2 UID format configuration.";
        /// <summary>
        /// One placeholder followed by a full stop: formatting with "Year" gives "Unknown PMC V2
        /// UID attribute: Year.".
        /// </summary>
        public const string UnknownPmcV2UidAttribute = "Unknown PMC V2 UID attribute: {0}.";

	public const string QualityManagementV2CreateFailed = "Failed to create Quality Management.";
        public const string QualityManagementV2UpdateFailed = "Failed to update Quality Management.";
        public const string QualityManagementV2NotFound = "Quality Management not found.";
        public const string QualityManagementV2ModuleNotFound = "Quality Management module not found.";
        public const string QualityManagementV2CategoryRequired = "Training course category is required.";
        public const string QualityManagementV2NameRequired = "Course name is required.";
        /// <summary>
        /// QualityManagementV2 has no type-required or short-code entries, but does have a
        /// duplicate-name message and its own UID-format set.
        /// </summary>
        public const string QualityManagementV2DuplicateName = "A Quality Management with the same name already exists.";
        public const string QualityManagementV2UIDFormatOptionsNotFound = "QualityManagementV2UIDFormatOptions not found in PageFlags.";
        public const string InvalidQualityManagementV2UIDFormat = "Invalid Quality Management V2 UID format configuration.";
        /// <summary>
        /// One placeholder, the attribute name, with a full stop after it.
        /// </summary>
        public const string UnknownQualityManagementV2UidAttribute = "Unknown Quality Management V2 UID attribute: {0}.";

	/// <summary>
	/// The TNI V2 block has create, update, not found, module, required-field and duplicate-name
	/// entries, but no UID-format entries.
	/// </summary>
	public const string TniV2CreateFailed = "Failed to create TNI V2.";
        public const string TniV2UpdateFailed = "Failed to update TNI V2.";
        public const string TniV2NotFound = "TNI V2 not found.";
        public const string TniV2ModuleNotFound = "TNI V2 module not found.";
        public const string TniV2CategoryRequired = "TNI category is required.";
        public const string TniV2SiteRequired = "Site is required.";
        public const string TniV2NameRequired = "TNI name is required.";
        public const string TniV2StartDateRequired = "Start date is required.";
	public const string TniV2DuplicateName = "A TNI V2 with the same name already exists.";

	/// <summary>
	/// Nominations follows the TNI V2 block line for line, swapping only the subject.
	/// </summary>
	public const string NominationsCreateFailed = "Failed to create Nominations.";
        public const string NominationsUpdateFailed = "Failed to update Nominations.";
        public const string NominationsNotFound = "Nominations not found.";
        public const string NominationsModuleNotFound = "Nominations module not found.";
        public const string NominationsCategoryRequired = "Nomination category is required.";
        public const string NominationsSiteRequired = "Site is required.";
        public const string NominationsNameRequired = "Nomination name is required.";
        public const string NominationsStartDateRequired = "Start date is required.";
	public const string NominationsDuplicateName = "A Nominations V2 with the same name already exists.";

	/// <summary>
	/// Environment Management combines the TNI-style required-field entries with a UID-format set.
	/// </summary>
	public const string EnvironmentManagementV2CreateFailed = "Failed to create Environment Management.";
        public const string EnvironmentManagementV2UpdateFailed = "Failed to update Environment Management.";
        public const string EnvironmentManagementV2NotFound = "Environment Management not found.";
        public const string EnvironmentManagementV2ModuleNotFound = "Environment Management module not found.";
        public const string EnvironmentManagementV2CategoryRequired = "Training register category is required.";
        public const string EnvironmentManagementV2SiteRequired = "Site is required.";
        public const string EnvironmentManagementV2NameRequired = "Training register name is required.";
        public const string EnvironmentManagementV2StartDateRequired = "Start date is required.";
        public const string EnvironmentManagementV2DuplicateName = "A Environment Management with the same name already exists.";
        public const string EnvironmentManagementV2UIDFormatOptionsNotFound = "EnvironmentManagementV2UIDFormatOptions not found in PageFlags.";
        public const string InvalidEnvironmentManagementV2UIDFormat = "Invalid Environment Management V2 UID format configuration.";
        /// <summary>
        /// One placeholder, the attribute name.
        /// </summary>
        public const string UnknownEnvironmentManagementV2UidAttribute = "Unknown Environment Management V2 UID attribute: {0}.";

	/// <summary>
	/// Breakdown Maintenance uses the per-module set described at PMC V2.
	/// </summary>
	public const string BreakdownMaintenanceCreateFailed = "Failed to create Breakdown Maintenance.";
	public const string BreakdownMaintenanceUpdateFailed = "Failed to update Breakdown Maintenance.";
	public const string BreakdownMaintenanceTypeRequired = "At least one Breakdown Maintenance type is required.";
	public const string BreakdownMaintenanceTypeIdsNotFound = "One or more Breakdown Maintenance type ids are invalid.";
	public const string BreakdownMaintenanceCategoryShortCodeNotFound = "Breakdown Maintenance type not found or has no short code.";
	public const string BreakdownMaintenanceNotFound = "Breakdown Maintenance not found.";

	public const string BreakdownMaintenanceUIDFormatOptionsNotFound = "BreakdownMaintenanceUIDFormatOptions not found in PageFlags.";
	public const string InvalidBreakdownMaintenanceUIDFormat = "Invalid Breakdown Maintenance UID format configuration.";
	/// <summary>
	/// One placeholder, followed by a full stop after the attribute name.
	/// </summary>
	public const string UnknownBreakdownMaintenanceUidAttribute = "Unknown Breakdown Maintenance UID attribute: {0}.";


	/// <summary>
	/// Inventory uses the same per-module set; the stock-adjustment messages near the end of the
	/// class add to it.
	/// </summary>
	public const string InventoryCreateFailed = "Failed to create Inventory.";
	public const string InventoryUpdateFailed = "Failed to update Inventory.";
	public const string InventoryTypeRequired = "At least one Inventory type is required.";
	public const string InventoryTypeIdsNotFound = "One or more Inventory type ids are invalid.";
	public const string InventoryCategoryShortCodeNotFound = "Inventory type not found or has no short code.";
	public const string InventoryNotFound = "Inventory not found.";

	public const string InventoryUIDFormatOptionsNotFound = "InventoryUIDFormatOptions not found in PageFlags.";
	public const string InvalidInventoryUIDFormat = "Invalid Inventory UID format configuration.";
	/// <summary>
	/// One placeholder, the attribute name.
	/// </summary>
	public const string UnknownInventoryUidAttribute = "Unknown Inventory UID attribute: {0}.";

	/// <summary>
	/// ToolboxTalk uses the same per-module set, writing the subject as one word in every text.
	/// </summary>
	public const string ToolboxTalkCreateFailed = "Failed to create ToolboxTalk.";
	public const string ToolboxTalkUpdateFailed = "Failed to update ToolboxTalk.";
	public const string ToolboxTalkTypeRequired = "At least one ToolboxTalk type is required.";
	public const string ToolboxTalkTypeIdsNotFound = "One or more ToolboxTalk type ids are invalid.";
	public const string ToolboxTalkCategoryShortCodeNotFound = "ToolboxTalk type not found or has no short code.";
	public const string ToolboxTalkNotFound = "ToolboxTalk not found.";

	public const string ToolboxTalkUIDFormatOptionsNotFound = "ToolboxTalkUIDFormatOptions not found in PageFlags.";
	public const string InvalidToolboxTalkUIDFormat = "Invalid ToolboxTalk UID format configuration.";
	/// <summary>
	/// One placeholder, the attribute name.
	/// </summary>
	public const string UnknownToolboxTalkUidAttribute = "Unknown ToolboxTalk UID attribute: {0}.";


	/// <summary>
	/// KikenYochiTraining uses the same per-module set with the name written as one word.
	/// </summary>
	public const string KikenYochiTrainingCreateFailed = "Failed to create KikenYochiTraining.";
	public const string KikenYochiTrainingUpdateFailed = "Failed to update KikenYochiTraining.";
	public const string KikenYochiTrainingTypeRequired = "At least one KikenYochiTraining type is required.";
	public const string KikenYochiTrainingTypeIdsNotFound = "One or more KikenYochiTraining type ids are invalid.";
	public const string KikenYochiTrainingCategoryShortCodeNotFound = "KikenYochiTraining type not found or has no short code.";
	public const string KikenYochiTrainingNotFound = "KikenYochiTraining not found.";

	public const string KikenYochiTrainingUIDFormatOptionsNotFound = "KikenYochiTrainingUIDFormatOptions not found in PageFlags.";
	public const string InvalidKikenYochiTrainingUIDFormat = "Invalid KikenYochiTraining UID format configuration.";
	/// <summary>
	/// One placeholder, the attribute name.
	/// </summary>
	public const string UnknownKikenYochiTrainingUidAttribute = "Unknown KikenYochiTraining UID attribute: {0}.";


	/// <summary>
	/// Consequence Management uses the same per-module set.
	/// </summary>
	public const string ConsequenceManagementCreateFailed = "Failed to create Consequence Management.";
	public const string ConsequenceManagementUpdateFailed = "Failed to update Consequence Management.";
	public const string ConsequenceManagementTypeRequired = "At least one Consequence Management type is required.";
	public const string ConsequenceManagementTypeIdsNotFound = "One or more Consequence Management type ids are invalid.";
	public const string ConsequenceManagementCategoryShortCodeNotFound = "Consequence Management type not found or has no short code.";
	public const string ConsequenceManagementNotFound = "Consequence Management not found.";

	public const string ConsequenceManagementUIDFormatOptionsNotFound = "ConsequenceManagementUIDFormatOptions not found in PageFlags.";
	public const string InvalidConsequenceManagementUIDFormat = "Invalid Consequence Management UID format configuration.";
	/// <summary>
	/// One placeholder, the attribute name.
	/// </summary>
	public const string UnknownConsequenceManagementUidAttribute = "Unknown Consequence Management UID attribute: {0}.";


	/// <summary>
	/// The reportsV2 texts keep the lower-case "reportsV2" as written, including at the start of
	/// ReportsV2CategoryShortCodeNotFound and ReportsV2NotFound.
	/// </summary>
	public const string ReportsV2CreateFailed = "Failed to create reportsV2.";
	public const string ReportsV2UpdateFailed = "Failed to update reportsV2.";
	public const string ReportsV2TypeRequired = "At least one reportsV2 type is required.";
	public const string ReportsV2TypeIdsNotFound = "One or more reportsV2 type ids are invalid.";
	public const string ReportsV2CategoryShortCodeNotFound = "reportsV2 type not found or has no short code.";
	public const string ReportsV2NotFound = "reportsV2 not found.";

	public const string ReportsV2UIDFormatOptionsNotFound = "ReportsV2UIDFormatOptions not found in PageFlags.";
	public const string InvalidReportsV2UIDFormat = "Invalid reportsV2 UID format configuration.";
	/// <summary>
	/// One placeholder, the attribute name.
	/// </summary>
	public const string UnknownReportsV2UidAttribute = "Unknown reportsV2 UID attribute: {0}.";


	/// <summary>
	/// ContractorLifecycle uses the same per-module set.
	/// </summary>
	public const string ContractorLifecycleCreateFailed = "Failed to create ContractorLifecycle.";
	public const string ContractorLifecycleUpdateFailed = "Failed to update ContractorLifecycle.";
	public const string ContractorLifecycleTypeRequired = "At least one ContractorLifecycle type is required.";
	public const string ContractorLifecycleTypeIdsNotFound = "One or more ContractorLifecycle type ids are invalid.";
	public const string ContractorLifecycleCategoryShortCodeNotFound = "ContractorLifecycle type not found or has no short code.";
	public const string ContractorLifecycleNotFound = "ContractorLifecycle not found.";

	public const string ContractorLifecycleUIDFormatOptionsNotFound = "ContractorLifecycleUIDFormatOptions not found in PageFlags.";
	public const string InvalidContractorLifecycleUIDFormat = "Invalid ContractorLifecycle UID format configuration.";
	/// <summary>
	/// One placeholder, the attribute name.
	/// </summary>
	public const string UnknownContractorLifecycleUidAttribute = "Unknown ContractorLifecycle UID attribute: {0}.";


	/// <summary>
	/// LotoExecution and LotoDevices below are two separate blocks of the same per-module set.
	/// </summary>
	public const string LotoExecutionCreateFailed = "Failed to create LotoExecution.";
	public const string LotoExecutionUpdateFailed = "Failed to update LotoExecution.";
	public const string LotoExecutionTypeRequired = "At least one LotoExecution type is required.";
	public const string LotoExecutionTypeIdsNotFound = "One or more LotoExecution type ids are invalid.";
	public const string LotoExecutionCategoryShortCodeNotFound = "LotoExecution type not found or has no short code.";
	public const string LotoExecutionNotFound = "LotoExecution not found.";

	public const string LotoExecutionUIDFormatOptionsNotFound = "LotoExecutionUIDFormatOptions not found in PageFlags.";
	public const string InvalidLotoExecutionUIDFormat = "Invalid LotoExecution UID format configuration.";
	/// <summary>
	/// One placeholder, the attribute name.
	/// </summary>
	public const string UnknownLotoExecutionUidAttribute = "Unknown LotoExecution UID attribute: {0}.";

	public const string LotoDevicesCreateFailed = "Failed to create LotoDevices.";
	public const string LotoDevicesUpdateFailed = "Failed to update LotoDevices.";
	public const string LotoDevicesTypeRequired = "At least one LotoDevices type is required.";
	public const string LotoDevicesTypeIdsNotFound = "One or more LotoDevices type ids are invalid.";
	public const string LotoDevicesCategoryShortCodeNotFound = "LotoDevices type not found or has no short code.";
	public const string LotoDevicesNotFound = "LotoDevices not found.";

	public const string LotoDevicesUIDFormatOptionsNotFound = "LotoDevicesUIDFormatOptions not found in PageFlags.";
	public const string InvalidLotoDevicesUIDFormat = "Invalid LotoDevices UID format configuration.";
	/// <summary>
	/// One placeholder, the attribute name.
	/// </summary>
	public const string UnknownLotoDevicesUidAttribute = "Unknown LotoDevices UID attribute: {0}.";


	/// <summary>
	/// The Non-Conformance Report texts keep the hyphen while the constant names drop it.
	/// </summary>
	public const string NonConformanceReportCreateFailed = "Failed to create Non-Conformance Report.";
	public const string NonConformanceReportUpdateFailed = "Failed to update Non-Conformance Report.";
	public const string NonConformanceReportTypeRequired = "At least one Non-Conformance Report type is required.";
	public const string NonConformanceReportTypeIdsNotFound = "One or more Non-Conformance Report type ids are invalid.";
	public const string NonConformanceReportCategoryShortCodeNotFound = "Non-Conformance Report type not found or has no short code.";
	public const string NonConformanceReportNotFound = "Non-Conformance Report not found.";

	public const string NonConformanceReportUIDFormatOptionsNotFound = "NonConformanceReportUIDFormatOptions not found in PageFlags.";
	public const string InvalidNonConformanceReportUIDFormat = "Invalid Non-Conformance Report UID format configuration.";
	/// <summary>
	/// One placeholder, the attribute name.
	/// </summary>
	public const string UnknownNonConformanceReportUidAttribute = "Unknown Non-Conformance Report UID attribute: {0}.";


	/// <summary>
	/// Safety Committee Meeting uses the same per-module set.
	/// </summary>
	public const string SafetyCommitteeMeetingCreateFailed = "Failed to create Safety Committee Meeting.";
	public const string SafetyCommitteeMeetingUpdateFailed = "Failed to update Safety Committee Meeting.";
	public const string SafetyCommitteeMeetingTypeRequired = "At least one Safety Committee Meeting type is required.";
	public const string SafetyCommitteeMeetingTypeIdsNotFound = "One or more Safety Committee Meeting type ids are invalid.";
	public const string SafetyCommitteeMeetingCategoryShortCodeNotFound = "Safety Committee Meeting type not found or has no short code.";
	public const string SafetyCommitteeMeetingNotFound = "Safety Committee Meeting not found.";

	public const string SafetyCommitteeMeetingUIDFormatOptionsNotFound = "SafetyCommitteeMeetingUIDFormatOptions not found in PageFlags.";
	public const string InvalidSafetyCommitteeMeetingUIDFormat = "Invalid Safety Committee Meeting UID format configuration.";
	/// <summary>
	/// One placeholder, the attribute name.
	/// </summary>
	public const string UnknownSafetyCommitteeMeetingUidAttribute = "Unknown Safety Committee Meeting UID attribute: {0}.";


	/// <summary>
	/// The PPE Issuance texts drop the "V2" that appears in the constant names.
	/// </summary>
	public const string PpeIssuanceV2CreateFailed = "Failed to create PPE Issuance.";
	public const string PpeIssuanceV2UpdateFailed = "Failed to update PPE Issuance.";
	public const string PpeIssuanceV2TypeRequired = "At least one PPE Issuance type is required.";
	public const string PpeIssuanceV2TypeIdsNotFound = "One or more PPE Issuance type ids are invalid.";
	public const string PpeIssuanceV2CategoryShortCodeNotFound = "PPE Issuance type not found or has no short code.";
	public const string PpeIssuanceV2NotFound = "PPE Issuance not found.";

	public const string PpeIssuanceV2UIDFormatOptionsNotFound = "PpeIssuanceV2UIDFormatOptions not found in PageFlags.";
	public const string InvalidPpeIssuanceV2UIDFormat = "Invalid PPE Issuance UID format configuration.";
	/// <summary>
	/// One placeholder, the attribute name.
	/// </summary>
	public const string UnknownPpeIssuanceV2UidAttribute = "Unknown PPE Issuance UID attribute: {0}.";

	/// <summary>
	/// The constant names use the plural "Activities" while every text uses the singular
	/// "Activity".
	/// </summary>
	public const string ActivitiesCreateFailed = "Failed to create Activity.";
	public const string ActivitiesUpdateFailed = "Failed to update Activity.";
	public const string ActivitiesTypeRequired = "At least one Activity type is required.";
	public const string ActivitiesTypeIdsNotFound = "One or more Activity type ids are invalid.";
	public const string ActivitiesCategoryShortCodeNotFound = "Activity type not found or has no short code.";
	public const string ActivitiesNotFound = "Activity not found.";

	public const string ActivitiesUIDFormatOptionsNotFound = "ActivitiesUIDFormatOptions not found in PageFlags.";
	public const string InvalidActivitiesUIDFormat = "Invalid Activity UID format configuration.";
	/// <summary>
	/// One placeholder, the attribute name.
	/// </summary>
	public const string UnknownActivitiesUidAttribute = "Unknown Activity UID attribute: {0}.";


	/// <summary>
	/// The PpeItems texts use the singular "PPE Item"; the UID-check messages that follow add
	/// length and clash messages for the same kind of record.
	/// </summary>
	public const string PpeItemsCreateFailed = "Failed to create PPE Item.";
	public const string PpeItemsUpdateFailed = "Failed to update PPE Item.";
	public const string PpeItemsTypeRequired = "At least one PPE Item type is required.";
	public const string PpeItemsTypeIdsNotFound = "One or more PPE Item type ids are invalid.";
	public const string PpeItemsCategoryShortCodeNotFound = "PPE Item type not found or has no short code.";
	public const string PpeItemsNotFound = "PPE Item not found.";

	public const string PpeItemsUIDFormatOptionsNotFound = "PpeItemsUIDFormatOptions not found in PageFlags.";
	public const string InvalidPpeItemsUIDFormat = "Invalid PPE Item UID format configuration.";
	public const string UnknownPpeItemsUidAttribute = "Unknown PPE Item UID attribute: {0}.";

	/// <summary>
	/// Begins the messages about a UID whose format takes a value from a form check; this one has
	/// no placeholder and covers a format that asks for CheckValue without naming which check.
	/// </summary>
	public const string UidCheckIdNotConfigured = "The UID format uses CheckValue but no CheckId is configured.";
	/// <summary>
	/// One placeholder, the check's name: string.Format(UidCheckNotFound, "Serial") gives "The
	/// check 'Serial' used in the UID was not found in the form."
	/// </summary>
	public const string UidCheckNotFound = "The check '{0}' used in the UID was not found in the form.";
	/// <summary>
	/// Two placeholders: {0} is the check and {1} its actual type. Formatting with "Serial" and
	/// "Number" gives "The check 'Serial' used in the UID must be a text check, but its type is
	/// 'Number'." Supplying only one argument throws FormatException, because {1} has no value.
	/// </summary>
	public const string UidCheckNotText = "The check '{0}' used in the UID must be a text check, but its type is '{1}'.";
	/// <summary>
	/// One placeholder, the check's name, quoted at the start of the sentence.
	/// </summary>
	public const string UidCheckValueRequired = "'{0}' is required, because it is used in the UID.";
	/// <summary>
	/// In a regular C# literal \\ is one backslash and \" one double quote, so the shown message
	/// lists backslash, colon, asterisk, question mark, double quote, less-than, greater-than and
	/// vertical bar, then control characters and the two-dot sequence '..'. The text holds no
	/// braces other than {0}, so string.Format leaves the list as written.
	/// </summary>
	public const string UidCheckValueInvalidCharacters = "'{0}' cannot contain any of these: \\ : * ? \" < > |, a control character or '..'.";
	/// <summary>
	/// {0} is the maximum length: formatting with 50 gives "The PPE item UID cannot be longer than
	/// 50 characters. Shorten the value used in the UID."
	/// </summary>
	public const string PpeItemsUidTooLong = "The PPE item UID cannot be longer than {0} characters. Shorten the value used in the UID.";
	/// <summary>
	/// {0} is the clashing UID, shown in single quotes.
	/// </summary>
	public const string PpeItemsUidAlreadyExists = "A PPE item with the UID '{0}' already exists.";

	/// <summary>
	/// The AssetsV2 texts say just "Asset"; AssetNotFoundById and AssetIdAlreadyExists elsewhere
	/// cover other asset messages with different wording.
	/// </summary>
	public const string AssetsV2CreateFailed = "Failed to create Asset.";
	public const string AssetsV2UpdateFailed = "Failed to update Asset.";
	public const string AssetsV2TypeRequired = "At least one Asset type is required.";
	public const string AssetsV2TypeIdsNotFound = "One or more Asset type ids are invalid.";
	public const string AssetsV2CategoryShortCodeNotFound = "Asset type not found or has no short code.";
	public const string AssetsV2NotFound = "Asset not found.";

	public const string AssetsV2UIDFormatOptionsNotFound = "AssetsV2UIDFormatOptions not found in PageFlags.";
	public const string InvalidAssetsV2UIDFormat = "Invalid Asset UID format configuration.";
	/// <summary>
	/// One placeholder, the attribute name.
	/// </summary>
	public const string UnknownAssetsV2UidAttribute = "Unknown Asset UID attribute: {0}.";

	public const string RiskAssessmentTypeNotFoundOrShortCodeMissing =
	    "Risk Assessment Type not found or has no short code.";
	public const string MocCategoryShortCodeNotFound = "Moc category not found or has no short code";
	/// <summary>
	/// InvalidTaskIdsProvided, InvalidAuditIdsProvided and later InvalidInspectionIdsProvided cover
	/// two cases at once: an Id that does not exist and one that belongs to another organisation.
	/// </summary>
	public const string InvalidTaskIdsProvided = "One or more provided Task IDs are invalid or do not belong to the organisation.";
	public const string InvalidAuditIdsProvided = "One or more provided Audit IDs are invalid or do not belong to the organisation.";
	/// <summary>
	/// InvalidRiskAssessmentRequest and RiskAssessmentConfigAndNameRequired above differ only in
	/// "Type" versus "Type Name"; InvalidRiskAssessmentSections repeats the text of SectionRequired
	/// and PtwSectionRequired.
	/// </summary>
	public const string InvalidRiskAssessmentRequest = "Invalid request. Risk Assessment Type and Configuration are required.";
	public const string InvalidRiskAssessmentSections = "Invalid request. At least one section is required.";
	public const string InvalidJsonStructure = "Invalid Risk Assessment Type Json structure";
	public const string EmptyConfigJson = "Risk Assessment Type Configuration JSON is empty or invalid.";
	public const string RiskAssessmentUpdateFailed = "Failed to update Risk Assessment Type.";
	public const string PssrNotFoundById = "No Pssr found for the given ID.";
	public const string DuplicateSiteShortCode = "Short code with the same name already exists. Please create a new short code.";
	public const string LocationIsRequired = "Please provide the location as it is required.";
	/// <summary>
	/// PssrUidFormatOptionMissing and PreStartupSafetyReviewUidFormatOptionMissing name two
	/// different page-flag keys in their text.
	/// </summary>
	public const string PssrUidFormatOptionMissing = "PssrUIDFormatOptions not found in page flags.";
	public const string PreStartupSafetyReviewUidFormatOptionMissing = "PreStartupSafetyReviewUIDFormatOptions not found in page flags.";
	public const string PssrDataUpdateFailed = "Failed to update Pssr Details";
	public const string PssrApproversUpdateFailed = "Failed to update Pssr Approvers";
	/// <summary>
	/// A success message among the PSSR error texts.
	/// </summary>
	public const string PssrDataUpdateSuccess = "Pssr Data Updated Successfully.";
	public const string PssrRequestNotFound = "Pssr Request not found for given Id";
	public const string PssrStatusNotFound = "Pssr Status not found for given Id";
	public const string PssrUserNotApprover = "User is not in the approver list of this Pssr.";
	public const string AuditRecordNotFound = "No audit found for given audit Id";
	public const string NoTasksFoundForGivenAuditId = "No tasks found for the given audit ID.";
	public const string LibraryDocumentNotFound = "Library Document doesn't exist for given Id";
	public const string DocumentNameAlreadyExists = "A document with the same name already exists for the given organisation.";
	public const string PssrCommentNotFound = "No PSSR comment found for the given comment ID";
	public const string AuditTypeNameRequired = "Audit Type name is required.";
	public const string AuditTypeInvalidSites = "One or more Site IDs are invalid or do not belong to the given organisation.";
	/// <summary>
	/// The text keeps "A Audit Type" as written.
	/// </summary>
	public const string AuditTypeDuplicate = "A Audit Type with the same name already exists for the given organisation.";
	public const string AuditTypeChecksInvalid = "There are validation errors in the provided checks configuration.";
	public const string AuditTypeCreationFailed = "Failed to create Audit type.";
	public const string AuditTypeSiteMappingFailed = "Failed to associate Audit Types with site(s).";
	/// <summary>
	/// AuditTypeChecksInvalid and AuditTypeConfigInvalid hold identical text, which is also the
	/// text of MocCategoryChecksInvalid.
	/// </summary>
	public const string AuditTypeConfigInvalid = "There are validation errors in the provided checks configuration.";
	public const string AuditTypeUpdateFailed = "Failed to update Audit Type.";
	/// <summary>
	/// Identical to MocCategoryClearSiteMappingFailed and HealthTypeClearSiteMappingFailed.
	/// </summary>
	public const string AuditTypeClearSiteMappingFailed = "Failed to clear existing site mappings.";
	public const string AssetIdAlreadyExists = "An asset with the same UniqueAssetId already exists.";
	public const string AuditNotFound = "No audit found for given Id";
	public const string AuditCommentNotFound = "No audit comment found for given Id";
	public const string AuditRecordNotFoundById = "No audit record found for given Id";
	public const string InvalidInspectionIdsProvided = "One or more provided Inspection IDs are invalid or do not belong to the organisation.";

	/// <summary>
	/// A success message stored with the error texts.
	/// </summary>
	public const string AuditStatusInsertSuccess = "Audit status inserted successfully.";
	public const string PssrNotExist = "Neither PSSR nor app-PSSR module exists in mimeto_modules table";
	public const string LibraryCategoryShortCodeNotFound = "Library category short code not found.";
	public const string LibraryUIDFormatOptionsNotFound = "Library UID format configuration not found in organisation preferences.";
	public const string InvalidLibraryUIDFormat = "Invalid Library UID format found in organisation preferences.";
	public const string UnknownLibraryUidAttribute = "Unknown attribute found while generating Library UID: {0}";
	public const string PtwInvalidCheckType = "Invalid check type found.";
	/// <summary>
	/// The minimum length of 8 is written into the text, not passed in through a placeholder, so
	/// changing the number means editing this literal.
	/// </summary>
	public const string UserPasswordTooShort = "Password must be at least 8 characters.";
	public const string DuplicateMobileNumber = "Mobile Number Already Exist.";
	public const string InvalidDivision = "Invalid division.";
	public const string DivisionRequired = "DivisionId is required.";
	public const string InvalidLocationId = "Invalid Location Id.";
	public const string InvalidLocationName = "Invalid Location Name.";
	public const string LocationRequried = "Location is required.";
	public const string LongitudeRequired = "Longitude is required.";
	public const string LatitudeRequired = "Latitude is required.";
	public const string InvalidChecklistId = "Invalid CheckListId.";
	/// <summary>
	/// The text ties assigning a ticket to other field staff to a permission.
	/// </summary>
	public const string PermissionDeniedToAssignTicket = "You do not have permission assign ticket to other field staff";
	public const string TicketAssigneeToMandatory = "Ticket assignee is mandatory.";
	public const string InvalidIncident = "Incident does not exist";
	public const string UserOrganisationDoesNotExist = "User doest not belong to the organisation";
	public const string InvalidAttachments = "Upload request contains invalid attachment.";
	public const string IncidentStatusRequired = "Incident Status is required.";
	public const string LocationShortCodeAlreadyExists = "Short code with the same name already exists. Please create a new short code";
	public const string InvalidReportType = "Invalid report type.";
	public const string ReportNotFound = "No report found";
	public const string InvalidMonth = "Please Enter valid Month";
	public const string InvalidStartEndYear = "The report cannot be calculated for a future dates, Please enter valid start/end year";
	public const string IncidentTypeNotPresent = "Incident type for product support is not present";
	public const string UserIdRequired = "UserId is required.";
	public const string SiteImagesNotFound = "An error occurred while fetching site images.";
	public const string InvalidOrganisationId = "No Organisation found for given orgId";
	public const string InvalidWorkPermitId = "Permit to work not found for the given permit to work id";
	/// <summary>
	/// Coordinates are demanded only for a geofenced site, by the wording;
	/// LocationIsOutsideOfGeofencing covers coordinates that fall outside that geofence.
	/// </summary>
	public const string CoordinatesRequiredForGeofencedSite = "Latitude and Longitude are required for this geofenced site.";
	public const string RejectionReasonRequired = "Rejection Reason is required for Rejecting permit to work";
	public const string InvalidJobTypes = "Jobs Types not found";
	/// <summary>
	/// The text ties a job type to working hours: a start outside them draws this message.
	/// </summary>
	public const string PtwInvalidStartTimeForJobType = "A PTW of the selected job type(s) cannot be created for work beyond the working hours";
	public const string JobTypeShortCodesNotFound = "Failed to retrieve job type short codes.";
	public const string JobTypeNamesNotFound = "Failed to retrieve job type names.";
	public const string PermitToWorkCountLimitReached = "Permit to works has reached its maximum count";
	/// <summary>
	/// Covers either date lying in the past, without saying which.
	/// </summary>
	public const string PtwStartOrEndDateCannotBeInPast = "Permit To Work Start or End Date cannot be in the past.";
	public const string InvalidDates = "FromDate cannot be greater than ToDate.";
	public const string NoRecordsFound = "No records found.";
	public const string InvalidUserId = "User not found";
	public const string CompanyNameAlreadyExists = "Company with the same name already exists for the given organisation, Please create a new Company name";
	public const string CompanyShortCodeAlreadyExists = "Company with the same short code already exists for the given organisation, Please create a new Company short code";
	/// <summary>
	/// The text names the two keys of the lookup, permitId and extensionUid.
	/// </summary>
	public const string PtwExtensionDetailsNotFound = "No Extension Details found for the given permitId and extensionUid";
	public const string InvalidOrgIdOrPtwPreferencesNotSet = "No Organisation found or PTW preferences missing for given orgId";
	public const string AssetNotLinkedToAnyWorkPermit = "The asset is not linked to any PTW in the specified organisation.";
	public const string PtwConfigurationNotFound = "No PTW configurations found for the given parameters.";
	public const string JobTypeIdAndPtwConfigRequired = "Invalid request. JobTypeId and PtwConfig are required.";
	public const string PtwSectionRequired = "Invalid request. At least one section is required.";
	public const string PtwConfigJsonInvalidOrNull = "PTW Config JSON is empty or invalid.";
	public const string FailToInsertPtwConfig = "Failed to insert PTW Configuration.";
	/// <summary>
	/// The Audit UID set here uses different wording from AuditUIDFormatOptionMissing earlier; both
	/// exist.
	/// </summary>
	public const string AuditUIDFormatOptionsNotFound = "UID format configuration for Audit not found.";
	public const string InvalidAuditUIDFormat = "Audit UID format is invalid or incomplete.";
	/// <summary>
	/// One placeholder, the attribute name, without a trailing full stop.
	/// </summary>
	public const string UnknownAuditUidAttribute = "Unknown UID attribute for Audit: {0}";
	public const string LibraryDocumentNotFoundById = "Library document not found for the given organisation and document ID.";
	public const string LibraryCategoryNotFoundById = "Library category not found for the given organisation and category ID.";
	public const string RiskAssessmentTypeNotFoundById =
	    "No Risk Assessment Type found for given Id";
	public const string RiskAssessmentNotFoundById =
	    "No Risk Assessment found for the given ID.";
	public const string PssrDeleteFailed = "PSSR not found or could not be deleted.";
	public const string InvalidOrgOrInvoiceId = "Invalid organisation ID or invoice ID.";
	public const string UserOrganisationNotFound = "User details not found for the given user and organisation.";
	/// <summary>
	/// Two placeholders: {0} is the check type and {1} the detail of why its schema JSON is
	/// invalid.
	/// </summary>
	public const string InvalidCheckTypeSchema = "Invalid config schema JSON for check type '{0}': {1}";
	/// <summary>
	/// Three placeholders in a fixed order: check type, check, section.
	/// string.Format(UnknownCheckType, "Slider", "Pressure", "Section A") gives "Unknown check type
	/// 'Slider' for check 'Pressure' in section 'Section A'." Swapping the arguments swaps the
	/// names in the sentence without any error.
	/// </summary>
	public const string UnknownCheckType = "Unknown check type '{0}' for check '{1}' in section '{2}'.";
	/// <summary>
	/// Also three placeholders in the order check type, check, section, the same order as
	/// UnknownCheckType, so the same argument list fits both.
	/// </summary>
	public const string MissingSchema = "No config schema defined for check type '{0}' used in '{1}' of section '{2}'.";
	/// <summary>
	/// One placeholder, the name of the check whose Check field is not a string.
	/// </summary>
	public const string CheckNotString = "'{0}': 'Check' field must be a string.";
	/// <summary>
	/// Three placeholders: the check, its declared type, then the type the schema expects.
	/// </summary>
	public const string TypeMismatch = "'{0}': Check type '{1}' does not match schema type '{2}'.";
	/// <summary>
	/// States the allowed range of IsMandatory: only 0 or 1; any other number fits this message.
	/// </summary>
	public const string InvalidIsMandatory = "IsMandatory must be either 0 or 1 (boolean).";
	/// <summary>
	/// One placeholder, the check whose SignatureConfiguration is absent.
	/// </summary>
	public const string MissingSignatureConfig = "'{0}': SignatureConfiguration is required but missing.";
	public const string SameJobTypeExists = "A PTW Configuration with the same Job Type already exists.";
	public const string InvalidPtwConfig = "Validation errors in PTW configuration.";
	public const string TimeZoneConversionFailed = "Error Converting Date to Org Timezone";
	public const string UserKpiMasterNotFound = "User Kpi Master Record Not Found";
	public const string InvalidRequest = "Invalid input Request";
	public const string AuditNotFoundById = "No audit found for the given Id";
	public const string AuditPDFExportSuccess = "Audit PDF exported successfully.";
	/// <summary>
	/// The authorization messages split a missing token, an invalid or expired token, an unreadable
	/// header and a decoding failure into separate texts.
	/// </summary>
	public const string TokenMissing = "Authorization token is missing";
	public const string TokenInvalid = "Invalid or expired token";
	public const string OrganisationIdMissing = "Organisation ID missing from request";
	public const string AuthorizationHeaderMissing = "Failed to read Authorization header.";
	public const string InternalServerError = "An unexpected error occurred while processing the request.";
	public const string FailedToExtractOrgId = "Failed to extract Organisation ID from the request.";
	public const string TokenDecodingFailed = "Token decoding failed.";
	public const string ExportFileSaveFailed = "Failed to save the export file.";
	/// <summary>
	/// Written across two lines, but a single literal; the line break in the source is not part of
	/// the string.
	/// </summary>
	public const string PtwUIDFormatOptionsNotFound =
	    "Permit to work UID format options not found in PageFlags.";
	public const string InvalidPtwUIDFormat =
	    "Invalid permit to work UID format configuration.";
	public const string UnknownPtwUidAttribute =
	    "Unknown permit to work UID attribute: {0}";
	/// <summary>
	/// Has no placeholder, unlike UnknownPtwUidAttribute just above.
	/// </summary>
	public const string PtwUidCannotBeGenerated =
	    "Permit to work UID cannot be generated.";
	/// <summary>
	/// The text ends with "Skipping.", RetryCountLimitReached likewise.
	/// </summary>
	public const string RecognizedUserImageNull =
	    "Recognized user image is null. Skipping.";
	public const string AuditTypeNotFound =
	    "Audit type not found for the given ID.";
	public const string TicketUIDFormatOptionsNotFound =
	    "Ticket UID format options not found in PageFlags.";
	public const string InvalidTicketUIDFormat =
	    "Invalid Ticket UID format configuration.";
	/// <summary>
	/// One placeholder, the attribute name.
	/// </summary>
	public const string UnknownTicketUidAttribute = "Unknown Ticket UID attribute: {0}";
	public const string DuplicateTaskCategoryName = "Task Category with the same name already exists.";
	public const string DuplicateTaskStatusName = "Task Status with the same name already exists.";
	public const string DuplicateInspectionType = "An inspection type with the same name already exists for this organisation.";
	public const string DuplicateLibraryCategoryName = "Library Category with the same name already exists.";
	public const string DuplicateLibraryName = "A library folder with the same name already exists for this organisation.";
	public const string TaskCategoryNotFound = "Task Category not found.";
	/// <summary>
	/// UserExistsInMultipleOrganisations and FpUserExistsInMultipleOrganisations differ only in the
	/// last sentence, "Sign in from" versus "Try from".
	/// </summary>
	public const string UserAccountLocked = "Your account is temporarily locked due to too many failed login attempts.";
	public const string InvalidCredentials = "Invalid username or password.";
	public const string UserExistsInMultipleOrganisations = "This account belongs to more than one organisation. Sign in from your organisation's address.";
	public const string FpUserExistsInMultipleOrganisations = "This account belongs to more than one organisation. Try from your organisation's address.";
	public const string TaskCategoryShortCodeNotFound = "Task Category short code not found for the given ID.";
	public const string TaskUidFormatOptionMissing = "Task UID format configuration not found for this organisation.";
	/// <summary>
	/// The text points the reader at the UID format in organisation preferences.
	/// </summary>
	public const string InvalidTaskUIDFormat = "Invalid Task UID format. Please verify UID format configuration in organisation preferences.";
	public const string NoIncidentsFound = "No incidents found for the given filter criteria.";
	public const string LocationIsOutsideOfGeofencing = "Location is outside the site geofence.";
	public const string OtpRecordNotFound = "No record found with given details.";
	/// <summary>
	/// Identical to OtpExpired further down.
	/// </summary>
	public const string OtpHasExpired = "OTP has expired.";
	public const string CategoryIsNotPartOfGivenSite = "Category is not part of given site.";
	public const string UserCantJoinOrganisaiton = "User can't join the organisation.";
	public const string DepartmentSiteMappingFailed = "Failed to associate department with selected sites.";
	public const string DepartmentNotFound = "Department not found for the given ID.";
	public const string DepartmentUpdateFailed = "Failed to update department.";
	public const string DepartmentModuleNotExists = "Neither Departments nor app-Departments module exists in mimeto_module table";
	public const string UserDashboardNotFound = "User Dashboard record not found for the given ID.";
	public const string NoAssignedRolesFoundForModule = "No assigned roles found for the given module.";
	public const string InvalidAddress = "Address you have provided is invalid";
	public const string LibraryNotFound = "Library Request not found";
	public const string NoDataForExport = "No data available to export";
	public const string CompanyUsersNotValid = "Either Company Name or User Email is required.";
	public const string NoActivePtwFoundForUser = "No active PTW found for the given user.";
	public const string PtwStartTimeCantExceedEndTime = "PTW Start time cannot exceed PTW End time.";
	public const string InvalidPtwShift = "Invalid Shift selected for PTW.";
	public const string PssrCategoryNotFoundById = "No Pssr category found for the given ID.";
	public const string PssrChcekseResetFailed = "Failed to remove existing checks for the PSSR.";
	public const string PssrNotFound = "Pssr Request not found";
	public const string PssrCategoryNotFound = "Category name is required.";
	public const string InvalidUserOrOrgAssociation = "User is not associated with the organisation or is inactive.";
	public const string KpiMasterNotFoundById = "Kpi Master not found for the given Id.";
	/// <summary>
	/// Rejects emojis and special characters in a comment; the text itself does not list which
	/// characters are allowed.
	/// </summary>
	public const string InvalidCharacter = "Your comment includes emojis or special characters we don't support. Please remove them and try again";
	public const string UnknownIncidentManagementIncidentUidAttribute = "Unknown Incident Management Incident UID attribute: {0}";
	public const string IncidentManagementIncidentUIDFormatOptionsNotFound = "Incident Management Incident UID format options not found.";
	/// <summary>
	/// One placeholder in UnknownIncidentManagementIncidentUidAttribute above, the attribute name.
	/// </summary>
	public const string InvalidIncidentManagementIncidentUIDFormat = "Invalid Incident Management Incident UID format configuration.";
	public const string IncidentDateTimeRequired = "IncidentDateTime is Required.";
	public const string CategoryIdRequired = "CategoryId is Required.";
	public const string IncidentManagementIncidentCategoryNotFound = "Category Not Found for given Id.";
	public const string TreatmentOfInjuryNotFound = "Treatment Of Injury Not Found for given Id.";
	public const string StatusIdRequired = "StatusId is Required.";
	public const string StatusNotFound = "Status Not Found for given Id.";
	public const string ReportedByIdRequired = "ReportedById is Required.";
	public const string ReportedByNotFound = "User Not Found for given ReportedById.";
	public const string IncidentManagementCategoryCreationFailed = "Incident Management Category creation failed.";
	public const string IncidentManagementCategoryNotFoundById = "Incident Management Category not found for the given Id.";
	public const string IncidentManagementCategorySiteMappingFailed = "Failed to insert Incident Management Category Sites.";
	public const string UsageMaintainanceNotEnabledForOrg = "Usage Maintenance is not enabled for the organisation.";
	public const string UsageMaintainanceInvalidReminderAlert = "Usage Maintenance does not have a valid reminder alert configuration.";
	/// <summary>
	/// Identical text to UserKpiMasterNotFound, so the message does not say "Plant".
	/// </summary>
	public const string PlantKpiMasterNotFound = "User Kpi Master Record Not Found";
	/// <summary>
	/// InvestigationCategoryCreationFailed, InvestigationCategoryNotFoundById and
	/// InvestigationCategorySiteMappingFailed hold the same texts as the three
	/// IncidentManagementCategory entries above.
	/// </summary>
	public const string InvestigationCategoryCreationFailed = "Incident Management Category creation failed.";
	public const string InvestigationCategoryNotFoundById = "Incident Management Category not found for the given Id.";
	public const string InvestigationCategorySiteMappingFailed = "Failed to insert Incident Management Category Sites.";
	public const string IncidentNotFound = "No Incident found for the given ID.";
	public const string IncidentManagementInvestigationNotFoundById = "Incident Management investigation Category not found for the given Id.";
	/// <summary>
	/// A success message among the error texts.
	/// </summary>
	public const string CreatedTeamFir = "Team formation saved successfully";
	public const string InvestigationUIDFormatOptionsNotFound = "UID format config for Investigation Report not found in organisation preferences.";
	public const string InvalidInvestigationUIDFormat = "Investigation Report UID format is invalid or missing required attributes.";
	/// <summary>
	/// Has no placeholder, unlike most Unknown...UidAttribute entries; string.Format with this text
	/// and an attribute name returns the sentence unchanged, without the name.
	/// </summary>
	public const string UnknownInvestigationUidAttribute = "Unknown UID attribute found while generating Investigation Report UID.";
	public const string IncidentIdRequired = "Incident ID is required for Investigation Report.";
	public const string InvestigationCategoryIdRequired = "Investigation Report Category ID is required.";
	public const string QuizAnswersNotFound = "No answers provided.";
	public const string InvestigationNotFound = "Investigation not found for given id";
	public const string NoDataToExport = "No data found to export.";
	public const string PtwStatusIdRequired = "Permit to work status is required.";
	public const string InvalidPtwStatusId = "Permit to work status id is invalid.";
	public const string InvestigationStatusIdRequired = "Investigation Status ID is required.";
	public const string InvestigationIdRequired = "Investigation ID is required.";
	public const string InvestigationNotFoundById = "Investigaiton Record Not found for the given id";
	public const string InvestigationCategoryNotFound = "Investigation category not found for given id";
	/// <summary>
	/// This entry and the next state one rule from both sides: with CourseId 0 or absent an inline
	/// course must be supplied, and with an existing CourseId it must not be.
	/// </summary>
	public const string InlineCourseRequired = "InlineCourse is required when CourseId is 0 or not provided.";
	public const string InlineCourseNotAllowedWithExistingCourseId = "InlineCourse is not be required when using an existing CourseId.";
	public const string QueryIsRequired = "Chatbot Request Query is required";
	public const string ChatbotRequestFailed = "Unable to fetch a response. Please try again.";
	public const string ChatbotEmptyAnswer = "No suitable answer found. Try rephrasing your query.";
	public const string AttendanceSheetRequiredForCompletion =
	    "Attendance sheet is required to complete the batch.";
	public const string IncidentManagementIncidentNotFound = "Incident Management incident request not found";
	public const string IncidentManagementInvestigationNotFound = "Incident Management investigation request not found";
	public const string DuplicateKpiMasterName = "KPI Master Name already exist.";
	public const string TemporaryBlockedDocument = "Library document is temporary blocked and can only be viewed by creator of the document.";
	public const string UserDoesntBelongToTheGivenOrganisation = "User doesn't belong to the given organisation.";
	/// <summary>
	/// States the order rule for a visit: the expected exit time must come after the entry time, so
	/// an equal time also fits this message by its wording.
	/// </summary>
	public const string InvalidVisitorTiming = "Expected exit time must be after entry time.";
	public const string ExistingUserCannotBeVisitor = "Existing User cannot be a visitor.";
	public const string OtpExpired = "OTP has expired.";
	public const string VisitDetailsCannotBeFound = "Visit details cannot be found for the given visit id.";
	public const string MissingVisitorDetails = "Visitor details are required when user type is Visitor.";
	public const string InvalidPersonToVisit = "Invalid person to visit user id.";
	public const string CreateVisitorRecordFailed = "Failed to create visitor record.";
	public const string IotDeviceTypeNotFound = "Unable to find any IoT device type with the given device type ID";
	/// <summary>
	/// The text names the Map My India credential configuration.
	/// </summary>
	public const string MapMyIndiaConfigurationRequired = "Map My India credential configuration is required";
	public const string InvalidEnum = "Invalid enum value received";
	public const string DeviceCredentialNotFound = "Unable to find the device credential record";
	public const string IotDeviceNotFound = "Unable to find any IoT device with the given ID";
	public const string HealthTypeNotFoundById = "Unable to find the Health Type with the given ID";
	public const string HealthTypeNotFound = "Health type not found for the given ID.";
	public const string AuditHistoryNotFound = "Audit history record not found.";
	public const string HealthTypeCreationFailed = "Unable to create the Health Type";
	public const string HealthTypeUpdateFailed = "Unable to update the Health Type";
	public const string HealthTypeDeletionFailed = "Unable to delete the Health Type";
	public const string HealthTypeNameRequired = "Health Type name is required";
	public const string HealthTypeDuplicate = "A Health Type with the same name already exists";
	public const string HealthTypeInvalidSites = "One or more provided site IDs are invalid";
	public const string HealthTypeSiteMappingFailed = "Unable to create site mappings for the Health Type";
	public const string HealthTypeStatusInvalid = "Invalid status value provided for the Health Type";
	public const string HealthTypeChecksInvalid = "Invalid Health Type configuration checks";
	public const string HealthTypeClearSiteMappingFailed = "Failed to clear existing site mappings.";
	public const string HealthHistoryNotFound = "Health history record not found.";
	public const string FailedToInsertActivity = "Failed to insert Risk Assessment Activity.";
	public const string ActivityIdRequired =
	    "ActivityId is required when adding a Subactivity.";
	public const string FailedToInsertSubActivity =
	    "Failed to insert Risk Assessment Subactivity.";

	public const string FailedToLinkActivitySubActivity =
	    "Failed to link Activity and Subactivity.";
	public const string InvalidEntityType = "Entity type does not exist for incident management";
	public const string ErrorWhileComparingJsonSchema = "Error occurred during JSON validation";
	/// <summary>
	/// JsonTooLarge and JsonTooDeep name no size or depth, so the limits cannot be shown through
	/// these messages.
	/// </summary>
	public const string JsonTooLarge = "The submitted JSON exceeds the maximum allowed size.";
	public const string JsonTooDeep = "The submitted JSON exceeds the allowed depth.";
	public const string SuspiciousJsonContent = "The JSON contains suspicious or unsafe content.";
	public const string JsonSchemaMismatch = "The submitted JSON does not match the expected schema.";
	public const string DuplicateTniName = "TNI Name already exist.";
	public const string TniNotFoundById = "TNI not found for the given Id.";
	public const string HealthCategoryShortCodeNotFound = "Health category short code not found for this organisation.";
	public const string HealthRequestNotFound = "Health request not found.";
	public const string HealthRequestUpdateFailed = "Failed to update health request.";
	public const string HealthCheckResetFailed = "Failed to reset health checks.";
	public const string InvalidJsonConfigStructure = "Config JSON is empty or invalid.";
	/// <summary>
	/// Ties the department requirement to one illness type, Workplace Injury.
	/// </summary>
	public const string DepartmentMandatoryForWorkPlaceInjury = "Department is mandatory when the illness type is Workplace Injury";
	public const string WorkPermitNotFound = "Work permit not found for given id";
	public const string NoActiveWorkPermitFoundForUser = "No active Work Permit found for the given user.";
	public const string WorkPermitCategoryNameRequired = "Work Permit name is required";
	public const string IncidentCategoryNameRequired = "Incident category name is required";
	public const string InvestigationCategoryNameRequired = "Investigation category name is required";
	public const string MissingSections = "Missing Sections in config or input";
	public const string RoleNotFoundById =
	    "Role not found for the given Id.";
	public const string NotificationNotProvided =
	    "No notifications provided for update.";
	public const string NoUnreadNotifications =
	    "No unread notifications found to update.";
	/// <summary>
	/// States that the new due date must lie in the future.
	/// </summary>
	public const string NewDueDateMustBeFuture =
	    "New due date must be a future date.";
	public const string CommentIsRequired =
	    "Comment is required.";
	public const string ExtensionRequestLimitReached =
	    "Extension request limit reached.";
	/// <summary>
	/// Limits extension requests to the task assignee; ExtensionRequestLimitReached covers a count
	/// limit not given in the text.
	/// </summary>
	public const string OnlyTaskAssigneeCanRequestExtension =
	    "Only the task assignee can request an extension.";
	public const string MultipleReportingManagersNotAllowed =
	    "Multiple Reporting Managers are not allowed.";
	public const string InvalidSafetyKaizenUIDFormat =
	    "Invalid Safety Kaizen UID format.";

	public const string SafetyKaizenApproverInsertFailed =
	    "Failed to insert Safety Kaizen approver.";

	public const string SafetyKaizenApproverResetFailed =
	    "Failed to reset Safety Kaizen approver.";

	public const string SafetyKaizenCategoryClearSiteMappingFailed =
	    "Failed to clear site mapping for Safety Kaizen category.";

	public const string SafetyKaizenCategoryCreationFailed =
	    "Failed to create Safety Kaizen category.";

	public const string SafetyKaizenCategoryDuplicate =
	    "Duplicate Safety Kaizen category found.";

	public const string SafetyKaizenCategoryInvalidSites =
	    "Invalid sites found for Safety Kaizen category.";

	public const string SafetyKaizenCategoryNameRequired =
	    "Safety Kaizen category name is required.";

	public const string SafetyKaizenCategoryNotFoundById =
	    "Safety Kaizen category not found by the specified ID.";

	public const string SafetyKaizenCategoryShortCodeNotFound =
	    "Safety Kaizen category short code not found.";

	public const string SafetyKaizenCategorySiteMappingFailed =
	    "Failed to map sites for Safety Kaizen category.";

	public const string SafetyKaizenCategoryUpdateFailed =
	    "Failed to update Safety Kaizen category.";

	public const string SafetyKaizenCheckInsertFailed =
	    "Failed to insert Safety Kaizen check record.";

	public const string SafetyKaizenHistoryNotFound =
	    "Safety Kaizen history record not found.";

	public const string SafetyKaizenNotFound =
	    "Safety Kaizen record not found.";

	public const string SafetyKaizenStatusNotFound =
	    "Safety Kaizen status not found.";

	public const string SafetyKaizenUIDFormatOptionsNotFound =
	    "Safety Kaizen UID format options not found.";

	public const string SafetyKaizenUpdateFailed =
	    "Failed to update Safety Kaizen.";

	/// <summary>
	/// Has no placeholder, unlike the Safety Kaizen V2 version later in the class, which takes the
	/// attribute name as {0}.
	/// </summary>
	public const string UnknownSafetyKaizenUidAttribute =
	    "Unknown Safety Kaizen UID attribute encountered.";
	public const string NoOrgFoundForExportIng = "No organisation found to export.";

	public const string DuplicateIncidentCategoryName = "Incident Type with the same name already exists.";
	public const string NotAuthorizedHealth = "You are not authorized to create health.";
	public const string PlantKPISummaryNotFound = "Plant KPI Summary not found";
	public const string EmplooyeKPISummaryNotFound = "Emplooye KPI Summary not found";
	public const string UserNotFoundForMobile = "Active user not found for given mobile.";
	public const string MobileNumberRequired = "MobileNumber is required.";
	public const string CountryCodeRequired = "Country Code is required.";
	public const string EnergyTypeNameRequired = "Energy type name is required.";
	public const string EnergyTypeNotFound = "Energy type not found by ID.";
	public const string FailToCreateEnergyType = "Energy type creation failed";
	public const string EnergyTypeNameAlreadyExists = "Energy type with this name already exists.";
	public const string EsgMaterialTypeNotFound = "No Esg MaterialType found for the given Id.";
	public const string EsgMaterialTypeIdRequired = "Esg MaterialTypeId is Required.";
	public const string EsgPurchaseDateRequired = "Esg PurchaseDate is Required.";
	public const string EsgPurchasedForMonthRequired = "Esg PurchasedForMonth is Required.";
	public const string EsgPurchasedForYearRequired = "Esg PurchasedForYear is Required.";
	public const string EsgUnitPurchasedRequired = "Esg UnitPurchased is Required.";
	public const string EsgTotalGhGEmissionRequired = "Esg TotalGhGEmission is Required.";
	public const string EsgObtainedFromRequired = "Esg Obtained From is Required.";
	public const string UnknownEsgPurchaseUidAttribute = "Unknown Esg Purchase UID attribute: {0}.";

	public const string EsgPurchaseUIDFormatOptionsNotFound = "Esg Purchase UID format options not found.";
	public const string InvalidEsgPurchaseUIDFormat = "Invalid Esg Purchase UID format configuration.";
	public const string EsgPurchaseNotFound = "No Esg Purchase found for the given Id.";
	public const string EsgPurchaseUpdateFailure = "Failed to Update Esg Purchase.";
	public const string DuplicateProcessNameInOrganisation = "Process name already exists for this organisation.";
	public const string ProcessNotFound = "Process not found by ID.";
	public const string ProcessNameRequired = "Process name cannot be empty.";
	public const string NoOrgLevelStatusesSetForIncidents = "No Incident Statuses found for the requested organisation.";
	public const string EmployeeRecognitionImagePathRequired = "No image path was provided for the request.";
	public const string NoPpeIssuanceStatusFoundForOrgId =
	    "PPE issuance statuses not found for the given org id.";
	/// <summary>
	/// An upper-case code token instead of a sentence; PtwVersionRequired and PtwVersionConflict
	/// further down use the same style.
	/// </summary>
	public const string PpeIssuanceStatusIdRequired = "PPE_ISSUANCE_STATUS_ID_REQUIRED";
	public const string InvalidPpeIssuanceStatusId = "Invalid PPE Issuance Status Id.";
	/// <summary>
	/// Names the two states, Returned and Damaged, for which the collector is mandatory.
	/// </summary>
	public const string CollectedByRequiredForReturnOrDamage = "Collected by is mandatory for Returned and Damaged PPE.";
	public const string CommentRequired = "Comment is required";
	public const string AssetTypeIdsRequired = "Asset type ids are required";
	/// <summary>
	/// AssetTypeOrProcessIdsRequired accepts either list, while AssetTypeIdsRequired and
	/// ProcessIdsRequired each demand one.
	/// </summary>
	public const string AssetTypeOrProcessIdsRequired = "Either asset type ids or process ids are required";
	public const string ProcessIdsRequired = "Process ids are required";
	public const string InvalidProcessIds = "Invalid Processes: One or more ProcessId is invalid.";
	public const string NoAssetTypeExist = "No asset types found";
	public const string PpeIssuesNotFound = "No PPE issues found for export.";
	/// <summary>
	/// The workflow messages separate missing transitions, a missing initial state, an invalid
	/// initial state and missing states.
	/// </summary>
	public const string EntityStateTransitionNotAvailable = "Unable to find any transitions for the given organisation and module";
	public const string InitialEntityWorkflowStateNotAvailable = "Unable to find any valid initial workflow state for the given organisation and module";
	public const string InitialEntityWorkflowStateNotValid = "The selected initial workflow state for the given organisation and module is not valid";
	public const string EntityWorkflowStatesNotAvailable = "Unable to find any valid workflow states for the given organisation";
	public const string CustomerComplaintNotFound = "Customer complaint not found";

	/// <summary>
	/// Periodic health checkup messages come in success, failure and error forms for create,
	/// update, retrieve one, retrieve many and delete.
	/// </summary>
	public const string PeriodicHealthCheckupCreatedSuccess = "Periodic health checkup created successfully";

	public const string PeriodicHealthCheckupCreateFailed = "Failed to create periodic health checkup";

	public const string PeriodicHealthCheckupCreateError = "An error occurred while creating periodic health checkup";

	public const string PeriodicHealthCheckupUpdatedSuccess = "Periodic health checkup updated successfully";

	public const string PeriodicHealthCheckupUpdateFailed = "Failed to update periodic health checkup";

	public const string PeriodicHealthCheckupUpdateError = "An error occurred while updating periodic health checkup";

	public const string PeriodicHealthCheckupRetrievedSuccess = "Periodic health checkup retrieved successfully";

	public const string PeriodicHealthCheckupRetrieveError = "An error occurred while retrieving periodic health checkup";

	public const string PeriodicHealthCheckupsRetrievedSuccess = "Periodic health checkups retrieved successfully";

	public const string PeriodicHealthCheckupsRetrieveError = "An error occurred while retrieving periodic health checkups";

	public const string PeriodicHealthCheckupNotFound = "Periodic health checkup not found";

	public const string PeriodicHealthCheckupDeletedSuccess = "Periodic health checkup deleted successfully";

	public const string PeriodicHealthCheckupDeleteFailed = "Failed to delete periodic health checkup";

	public const string PeriodicHealthCheckupDeleteError = "An error occurred while deleting periodic health checkup";
	public const string WorkPermitCategoryDuplicate = "Work Permit category name already exists.";
	public const string SectionNameRequired =
	    "Section name is required.";
	public const string DuplicateSectionName =
	    "Duplicate section name.";
	public const string InvalidSectionNameOrId =
	    "Invalid section name or ID.";
	public const string SectionNotFound =
	    "Section not found.";
	public const string SectionUpdateFailed =
	    "Section update failed.";
	public const string SectionDeletionFailed =
	    "Section deletion failed.";
	public const string ProjectNameRequired =
	    "Project name is required.";
	public const string DuplicateProjectName =
	    "Duplicate project name.";
	public const string InvalidProjectNameOrId =
	    "Invalid project name or ID.";
	public const string ProjectNotFound =
	    "Project not found.";
	
	/// <summary>
	/// Covers projects that are either invalid or inactive.
	/// </summary>
	public const string AssetInvalidProjectIds =
		"One or more selected projects are invalid or inactive.";
	public const string ProjectUpdateFailed =
	    "Project update failed.";
	public const string ProjectDeletionFailed =
	    "Project deletion failed.";
	/// <summary>
	/// Health checkup setup follows the same success, failure and error pattern as periodic health
	/// checkup.
	/// </summary>
	public const string HealthCheckupSetupCreatedSuccess = "Health checkup setup created successfully";

	public const string HealthCheckupSetupCreateFailed = "Failed to create health checkup setup";

	public const string HealthCheckupSetupCreateError = "An error occurred while creating health checkup setup";

	public const string HealthCheckupSetupUpdatedSuccess = "Health checkup setup updated successfully";

	public const string HealthCheckupSetupUpdateFailed = "Failed to update health checkup setup";

	public const string HealthCheckupSetupUpdateError = "An error occurred while updating health checkup setup";

	public const string HealthCheckupSetupRetrievedSuccess = "Health checkup setup retrieved successfully";

	public const string HealthCheckupSetupRetrieveError = "An error occurred while retrieving health checkup setup";

	public const string HealthCheckupSetupsRetrievedSuccess = "Health checkup setups retrieved successfully";

	public const string HealthCheckupSetupsRetrieveError = "An error occurred while retrieving health checkup setups";

	/// <summary>
	/// The only health checkup setup text that mentions the organisation.
	/// </summary>
	public const string HealthCheckupSetupNotFound = "Health checkup setup not found for this organisation";

	public const string HealthCheckupSetupDeletedSuccess = "Health checkup setup deleted successfully";

	public const string HealthCheckupSetupDeleteFailed = "Failed to delete health checkup setup";

	public const string HealthCheckupSetupDeleteError = "An error occurred while deleting health checkup setup";

        public const string OrganisationIdMismatch = "Organisation ID mismatch";

		/// <summary>
		/// The text states an order rule: earlier approval steps must be complete before signing.
		/// </summary>
		public const string PtwClosureSequenceSignatures =
	    "Previous approval steps must be completed before signing.";

	public const string UserAlreadyExists = "A user with the same email or mobile number \r\n               or unique id already exists in the organization.";
	public const string RetryCountLimitReached = "Retry limit reached. Skipping.";
	public const string DesignationNotFound = "No Designation Found for the Given Id";
	/// <summary>
	/// The text explains why deletion is refused: the designation is assigned to users.
	/// </summary>
	public const string DesignationAssignedToUser = "Cannot delete designation as it is assigned to one or more users";
	public const string FileExtensionNotSupported = "File extension is not supported";
	public const string FileUploadFailedMessage = "File upload process failed";
	public const string FailToCreateCustomerComplaintConfiguration = "Customer complaint configuration creation failed";
	public const string CustomerComplaintConfigurationNotFound = "Customer complaint configuration not found by ID";
	public const string FailToUpdateCustomerComplaintConfiguration = "Customer complaint configuration update failed";
	public const string FailToCreateCustomerComplaint = "Customer complaint creation failed";
	public const string CustomerComplainNotFound = "Customer complaint not found by given ID";
	public const string FailToUpdateCustomerComplaint = "Customer complaint update failed";
	/// <summary>
	/// Three email clashes are worded differently: EmailAlreadyInUse, AdminUserEmailAlreadyExists
	/// and this one.
	/// </summary>
	public const string EmailAlreadyRegistered = "This email address is already registered to another account.";
	public const string FailToCreateSafetyAlertsCategory = "Safety alert category creation failed";
	public const string SafetyAlertsCategoryNotFound = "Safety alert category not found by ID";
	public const string FailToUpdateSafetyAlertsCategory = "Safety alert category update failed";
	public const string FailToCreateSafetyAlert = "Safety alert creation failed";
	public const string FailToCreateVisitorManagement = "Visitor Management creation failed";
	public const string FailToUpdateVisitorManagement = "Visitor Management update failed";
	public const string VisitorManagementNotFound = "Visitor Management not found by given ID";
	public const string VisitorNoRecordFoundForMobile = "No visitor management record found for this mobile number.";
	/// <summary>
	/// GateOtpInvalid covers an invalid or expired OTP, VisitorPassOtpInvalid an invalid or already
	/// used one.
	/// </summary>
	public const string GateOtpInvalid = "Invalid or expired OTP.";
	public const string VisitorPassOtpInvalid = "Invalid or already used OTP.";
	public const string VisitorPhotoRequired = "A photo is required to generate the visitor pass for this organisation.";
	/// <summary>
	/// Identical to PdfTemplateNotConfigured.
	/// </summary>
	public const string VisitorPassPdfTemplateNotConfigured = "PDF template is not configured for this module/category.";
	public const string SafetyAlertNotFound = "Safety alert not found by given ID";
	public const string BulkExportNotFound = "Bulk export not found.";
	/// <summary>
	/// The limit of 100 is part of the literal text, not a placeholder, so the number shown does
	/// not follow any change to the actual limit.
	/// </summary>
	public const string BulkExportLimitExceeded = "Bulk export is limited to 100 records. Please apply filters.";
	public const string FailToUpdateSafetyAlert = "Safety alert update failed";
	public const string FailToDeleteSafetyAlert = "Safety alert delete failed";
	public const string FailToCreateFir = "FIR creation failed";
	public const string FirNotFound = "FIR not found by given ID";
	public const string ZoneNotFound = "Zone not found by given ID";
	public const string FailToUpdateFir = "FIR update failed";
	public const string FailToDeleteFir = "FIR delete failed";
	public const string FirCategoryNotFound = "FIR category not found by ID";
	public const string FailToCreateAuditV2 = "Audit v2 creation failed";
	public const string AuditV2NotFound = "Audit v2 not found by given ID";
	public const string FailToUpdateAuditV2 = "Audit v2 update failed";
	public const string FailToDeleteAuditV2 = "Audit v2 delete failed";
	public const string AuditV2CategoryNotFound = "Audit category not found by ID";
	public const string AuditV2StartDateAfterEndDate = "Audit start date cannot be after end date";
	/// <summary>
	/// Two separate texts for a missing exports folder setting and a failed directory creation.
	/// </summary>
	public const string FirExportsFolderConfigurationMissing = "FIR exports folder configuration is missing.";
	public const string FirExportDirectoryCreationFailed = "Unable to create FIR export directory.";
	public const string FailToCreateCategoryConfiguration = "Category configuration creation failed";
	public const string CategoryConfigurationNotFound = "Category configuration not found by ID";
	public const string FailToUpdateCategoryConfiguration = "Category configuration update failed";
	public const string FailToDeleteCategoryConfiguration = "Category configuration delete failed";
	public const string InvestigationsCategoryNotFound = "Investigations category not found by ID";
	public const string InvestigationsUIDFormatOptionsNotFound = "Investigation UID format options not configured.";
	public const string InvalidInvestigationsUIDFormat = "Invalid investigation UID format options.";
	public const string UnknownInvestigationsUidAttribute = "Unknown investigation UID attribute: {0}.";
	public const string FirUidFormatOptionsNotFound = "FIR UID format options not found.";
	public const string InvalidFirUidFormat = "Invalid FIR UID format configuration.";
	public const string UnknownFirUidAttribute = "Unknown FIR UID attribute: {0}";
	/// <summary>
	/// Four integer constants here, plus Unauthorized below, hold HTTP status codes: 404 Not Found,
	/// 400 Bad Request, 409 Conflict, 403 Forbidden. ErrorConstants.NotFound is an int, not a
	/// message, though many string members have names ending in NotFound.
	/// </summary>
	public const int NotFound = 404;
	public const int BadRequest = 400;
	public const int Conflict = 409;
	public const int Forbidden = 403;
	/// <summary>
	/// Code tokens, not sentences, placed among the integer status codes.
	/// </summary>
	public const string PtwVersionRequired = "PTW_VERSION_REQUIRED";
	public const string PtwVersionConflict = "PTW_VERSION_CONFLICT";
	/// <summary>
	/// 401 is the HTTP Unauthorized status code.
	/// </summary>
	public const int Unauthorized = 401;
	public const string MasterDashboardNotFound = "Master dashboard not found by given id.";
	public const string FailToCreateActionTrackersCategory = "Action tracker category creation failed";
	public const string ActionTrackersCategoryNotFound = "Action tracker category not found by ID";
	public const string FailToUpdateActionTrackersCategory = "Action tracker category update failed";
	public const string FailToCreateActionTracker = "Action tracker creation failed";
	public const string ActionTrackerNotFound = "Action tracker not found by given ID";
	public const string FailToUpdateActionTracker = "Action tracker update failed";
	public const string ActionTrackerUidFormatOptionsNotFound = "ActionTrackerUidFormatOptions not found in PageFlags";
	/// <summary>
	/// The text names Ticket and is identical to InvalidTicketUIDFormat, even though the constant
	/// name is generic.
	/// </summary>
	public const string InvalidUidFormat = "Invalid Ticket UID format configuration.";
	public const string ShortCodeNotFound = "Short codes not found";
	public const string NoActionTrackerFoundToCreate = "No action trackers to create.";
	public const string DashboardNameRequired = "Dashboard name is required.";
	public const string DashboardNotFound = "Dashboard not found.";
	public const string RequestRequired = "Request is required.";
	/// <summary>
	/// This entry and the next hold module names, not messages; the second carries the "app-"
	/// prefix.
	/// </summary>
	public const string MimetoModuleSafetyKaizenV2 = "Safety Kaizen V2";
	public const string MimetoModuleAppSafetyKaizenV2 = "app-Safety Kaizen V2";
	public const string FailToCreateSafetyKaizenV2 = "Safety Kaizen V2 creation failed";
	public const string SafetyKaizenV2NotFound = "Safety Kaizen V2 not found by given ID";
	public const string FailToUpdateSafetyKaizenV2 = "Safety Kaizen V2 update failed";
	public const string FailToDeleteSafetyKaizenV2 = "Safety Kaizen V2 delete failed";
	public const string SafetyKaizenV2CategoryNotFound = "Safety Kaizen V2 category not found by ID";
	public const string SafetyKaizenV2ExportsFolderConfigurationMissing = "Safety Kaizen V2 exports folder configuration is missing.";
	public const string SafetyKaizenV2ExportDirectoryCreationFailed = "Unable to create Safety Kaizen V2 export directory.";
	public const string SafetyKaizenV2CreatedSuccessMessage = "Safety Kaizen V2 created successfully.";
	public const string SafetyKaizenV2UpdatedSuccessMessage = "Safety Kaizen V2 updated successfully.";
	public const string SafetyKaizenV2DeletedSuccessMessage = "Safety Kaizen V2 deleted successfully.";
	public const string SafetyKaizenV2FetchedSuccessMessage = "Safety Kaizen V2 fetched successfully.";
	/// <summary>
	/// A key name, equal to the text of the constant's own name, rather than a message.
	/// </summary>
	public const string SafetyKaizenV2UIDFormatOptions = "SafetyKaizenV2UIDFormatOptions";
	/// <summary>
	/// A two-letter short code held as a string.
	/// </summary>
	public const string SafetyKaizenV2ShortCode = "SK";
	/// <summary>
	/// Says the options live in organisation preferences, where several other UID messages say
	/// PageFlags.
	/// </summary>
	public const string SafetyKaizenV2UIDFormatOptionsNotFound = "Safety Kaizen V2 UID format options not found in organisation preferences";
	public const string InvalidSafetyKaizenV2UIDFormat = "Invalid Safety Kaizen V2 UID format configuration";
	/// <summary>
	/// One placeholder, the attribute name.
	/// </summary>
	public const string UnknownSafetyKaizenV2UidAttribute = "Unknown Safety Kaizen V2 UID attribute: {0}";
	public const string ModuleAssociationSyncFailed = "Failed to sync module associations.";
	public const string HealthV2NotFound = "No Health V2 record found for given ID.";
	public const string HealthV2ReportedByRequired = "Reported by is required for Health V2.";
	public const string HealthV2ContractorPatientRequired = "Patient information is required for contractor.";
	public const string HealthV2CategoryShortCodeNotFound = "Health V2 category short code not found.";
	public const string HealthV2CreateFailed = "Failed to create Health V2 record.";
	public const string HealthV2UpdateFailed = "Failed to update Health V2 record.";
	public const string HealthV2UIDFormatOptionsNotFound = "HealthV2UIDFormatOptions not found in PageFlags.";
	public const string InvalidHealthV2UIDFormat = "Invalid Health V2 UID format configuration.";
	/// <summary>
	/// One placeholder, the attribute name.
	/// </summary>
	public const string UnknownHealthV2UidAttribute = "Unknown Health V2 UID attribute: {0}.";
	public const string ModulesRequired = "Modules parameter is required.";
	public const string LibraryNameNotFound = "Library not found.";
	public const string StartTriggerNotFound = "Start trigger for record is not found.";
	public const string PreventiveMaintenanceCreateFailed = "Failed to create Preventive Maintenance.";
	public const string PreventiveMaintenanceUpdateFailed = "Failed to update Preventive Maintenance.";
	public const string PreventiveMaintenanceNotFound = "Preventive Maintenance not found.";
	public const string PreventiveMaintenanceCategoryShortCodeNotFound = "Preventive Maintenance category short code not found.";
	public const string PreventiveMaintenanceUIDFormatOptionsNotFound = "PreventiveMaintenanceUIDFormatOptions not found in PageFlags.";
	public const string InvalidPreventiveMaintenanceUIDFormat = "Invalid Preventive Maintenance UID format configuration.";
	/// <summary>
	/// One placeholder, the attribute name.
	/// </summary>
	public const string UnknownPreventiveMaintenanceUidAttribute = "Unknown Preventive Maintenance UID attribute: {0}.";
	public const string ConfigurationMissing = "Configuration Not found ";
	public const string MocV2NotFound = "MoC record not found.";
	public const string MocV2CategoryNotFound = "MoC category not found.";
	public const string MocV2UIDFormatOptionsNotFound = "MocV2 UID format options not found in organisation preferences.";
	public const string InvalidMocV2UIDFormat = "MocV2 UID format is invalid or has no attributes configured.";
	/// <summary>
	/// One placeholder, the attribute name.
	/// </summary>
	public const string UnknownMocV2UidAttribute = "Unknown MocV2 UID attribute: {0}";
	public const string AdminUserEmailAlreadyExists = "A user with this email already exists.";
	public const string AdminFromDateLaterThanToDate = "FromDate cannot be later than ToDate.";
	public const string AdminRoleNameAlreadyExists = "A role with this name already exists.";
	public const string AdminRoleNotFoundOrDeleted = "Role not found or already deleted.";
	public const string AdminRoleNotFound = "Role not found.";
	/// <summary>
	/// A missing setting in Page Flags, distinct from InventoryPhysicalStockFieldNotFound, where
	/// {0} names the inventory record lacking that field.
	/// </summary>
	public const string InventoryPhysicalStockFieldNotConfigured = "Inventory physical stock field is not configured in organisation Page Flags.";
	public const string InventoryPhysicalStockFieldNotFound = "Physical stock field was not found on inventory record {0}.";
	/// <summary>
	/// Three placeholders: record, available quantity, required quantity.
	/// string.Format(InventoryStockInsufficient, 12, 3, 5) gives "Insufficient stock for inventory
	/// record 12. Available: 3, Required: 5."
	/// </summary>
	public const string InventoryStockInsufficient = "Insufficient stock for inventory record {0}. Available: {1}, Required: {2}.";
	public const string InventoryStockAdjustmentFailed = "Failed to adjust inventory stock from breakdown spare parts.";
	/// <summary>
	/// {0} is the inventory record referenced in spare parts.
	/// </summary>
	public const string InventoryRecordNotFoundForStockAdjustment = "Inventory record {0} referenced in spare parts was not found.";

	public const string JsReportTemplateInvalidRequest = "Invalid request.";
	/// <summary>
	/// Names both mandatory keys, ModuleId and CategoryId, in one message.
	/// </summary>
	public const string JsReportTemplateMissingModuleCategory = "Invalid request. ModuleId and CategoryId are mandatory.";
	/// <summary>
	/// The text defines uniqueness: one template per Module and Category pair.
	/// </summary>
	public const string JsReportTemplateDuplicate = "Duplicate template configuration. A template already exists for this Module and Category.";
	public const string JsReportTemplateNotFound = "Template configuration not found.";
	public const string PdfTemplateNotConfigured = "PDF template is not configured for this module/category.";

	/// <summary>
	/// The text names the configuration key REPORTS_V2_EXPORTS_FOLDER and covers it being missing
	/// or empty.
	/// </summary>
	public const string ReportsV2ExportsFolderConfigMissing = "Configuration key 'REPORTS_V2_EXPORTS_FOLDER' is missing or empty.";

	public const string CourseQuizQuestionsNotFound = "This course has no quiz questions to export.";
	public const string CourseQuizImportSingleFileExpected = "Attach exactly one Excel file.";
	/// <summary>
	/// The text names the only accepted file type, .xlsx.
	/// </summary>
	public const string CourseQuizImportInvalidFileType = "Only .xlsx files can be imported. Use the course quiz question template.";
	public const string CourseQuizImportFileUnreadable = "The file could not be read. Use the course quiz question template without changing its structure.";
	public const string CourseQuizImportValidationFailed = "The file has errors and nothing was imported. Correct the rows listed and upload it again.";
	/// <summary>
	/// The text tells the reader that an import with no questions does not clear a course.
	/// </summary>
	public const string CourseQuizImportNoQuestions = "The file has no questions. To remove every question from a course, use the course screen.";
	public const string CourseQuizTemplateNotConfigured = "The quiz question template is not available for this organisation. Contact support.";
	public const string CourseQuizTemplateInvalid = "The quiz question template has been altered and can no longer be used. Contact support.";
	/// <summary>
	/// Names the only two accepted values, PreTraining and PostTraining.
	/// </summary>
	public const string CourseQuizTypeInvalid = "Specify quizType as either PreTraining or PostTraining.";
	/// <summary>
	/// {0} is the batch start date, shown as given; formatting with "10 March" gives "These quiz
	/// questions become available once the batch starts on 10 March."
	/// </summary>
	public const string CourseQuizNotAvailableBeforeBatchStart = "These quiz questions become available once the batch starts on {0}.";
	public const string CourseQuizAlreadyReleased = "These quiz questions have already been released for this batch.";

	public const string LastMinuteRiskAssessmentCreateFailed = "Failed to create Last Minute Risk Assessment.";
	public const string LastMinuteRiskAssessmentUpdateFailed = "Failed to update Last Minute Risk Assessment.";
	public const string LastMinuteRiskAssessmentTypeRequired = "At least one Last Minute Risk Assessment type is required.";
	public const string LastMinuteRiskAssessmentTypeIdsNotFound = "One or more Last Minute Risk Assessment type ids are invalid.";
	public const string LastMinuteRiskAssessmentCategoryShortCodeNotFound = "Last Minute Risk Assessment type not found or has no short code.";
	public const string LastMinuteRiskAssessmentNotFound = "Last Minute Risk Assessment not found.";
	public const string LastMinuteRiskAssessmentUIDFormatOptionsNotFound = "LastMinuteRiskAssessmentUIDFormatOptions not found in PageFlags.";
	public const string InvalidLastMinuteRiskAssessmentUIDFormat = "Invalid Last Minute Risk Assessment UID format configuration.";
	/// <summary>
	/// One placeholder, the attribute name.
	/// </summary>
	public const string UnknownLastMinuteRiskAssessmentUidAttribute = "Unknown Last Minute Risk Assessment UID attribute: {0}.";

	/// <summary>
	/// Every trigger message here opens with "Trigger '{0}'", so each needs the trigger's name as
	/// its first argument. This one names the only two action types, create_record and
	/// update_status.
	/// </summary>
	public const string TriggerActionTypeInvalid = "Trigger '{0}': action type must be create_record or update_status.";
	public const string TriggerTargetCategoryRequired = "Trigger '{0}': target category is required.";
	public const string TriggerStatusUpdateNotSupported = "Trigger '{0}': the target module does not support status updates.";
	public const string TriggerStatusMappingsRequired = "Trigger '{0}': add at least one status mapping.";
	public const string TriggerStatusMappingInvalid = "Trigger '{0}': every status mapping needs a source and a target status.";
	/// <summary>
	/// States the mapping rule: each source status may appear once.
	/// </summary>
	public const string TriggerStatusMappingDuplicate = "Trigger '{0}': a source status can be mapped only once.";
	public const string TriggerStatusMappingSourceUnknown = "Trigger '{0}': a source status is not a status of this module.";
	public const string TriggerStatusMappingTargetUnknown = "Trigger '{0}': a target status is not a status of the target module.";
	/// <summary>
	/// Two literals on separate lines form one string with one placeholder, the trigger name.
	/// </summary>
	public const string TriggerConfigNotFoundInContext =
	    "Trigger '{0}' was not found for this category. Reload the triggers and try again.";

	public const string SkillNameRequired = "Skill name is required.";
        public const string SkillNotFound = "Skill not found.";
        public const string DuplicateSkillName = "A skill with this name already exists.";
        public const string SkillInUseByCategory = "This skill is used in an audit category's Skills check and cannot be deleted.";
        public const string SkillInUseByUsers = "This skill is assigned to users and cannot be deleted. Remove it from the users first.";
        public const string SkillLevelNameRequired = "Skill level name is required.";
        /// <summary>
        /// Rank must be positive, so 0 and negative numbers fit this message;
        /// DuplicateSkillLevelRank covers a rank already taken.
        /// </summary>
        public const string SkillLevelRankInvalid = "Skill level rank must be a positive number.";
        /// <summary>
        /// The example colour in the text, #dc2626, is plain text and not a placeholder.
        /// </summary>
        public const string SkillLevelColorInvalid = "Skill level color must be a hex color like #dc2626.";
        public const string SkillLevelNotFound = "Skill level not found.";
        public const string DuplicateSkillLevelName = "A skill level with this name already exists.";
        public const string DuplicateSkillLevelRank = "A skill level with this rank already exists.";
        public const string SkillLevelInUse = "This skill level is in use and cannot be deleted.";
        /// <summary>
        /// The order list must name every level of the organisation exactly once: with levels A, B,
        /// C, the list B, A, C fits, while B, A or A, A, C would draw this message.
        /// </summary>
        public const string SkillLevelOrderInvalid = "The level order must list every level of the organisation exactly once.";
        public const string SkillMatrixOrgAdminOnly = "Only organisation admins can edit the skill matrix.";
        /// <summary>
        /// The 500-character limit is written into the text, while SkillNameTooLong and
        /// SkillLevelNameTooLong take their limits through {0}.
        /// </summary>
        public const string SkillNoteTooLong = "A skill note can be at most 500 characters.";
        public const string SkillMatrixNoChanges = "No skill changes were provided.";
        public const string SkillMatrixUserNotFound = "One or more users do not belong to this organisation.";
        public const string SkillMatrixSkillNotFound = "One or more skills do not exist in this organisation.";
        public const string SkillMatrixLevelNotFound = "One or more skill levels do not exist in this organisation.";
        /// <summary>
        /// {0} is the largest number of changes saved at once: formatting with 200 gives "At most
        /// 200 skill changes can be saved at once."
        /// </summary>
        public const string SkillMatrixTooManyChanges = "At most {0} skill changes can be saved at once.";
        /// <summary>
        /// One placeholder, the maximum length.
        /// </summary>
        public const string SkillNameTooLong = "Skill name must be at most {0} characters.";
        public const string SkillSiteNotAccessible = "One or more sites are not available to you in this organisation.";
        public const string SkillLevelNameTooLong = "Skill level name must be at most {0} characters.";

        public const string AllocationNotSetUp = "Skills allocation is not set up.";
        /// <summary>
        /// One placeholder, the check name.
        /// </summary>
        public const string AllocationCheckNotFound = "Check '{0}' was not found.";
        public const string AllocationDatesRequired = "A valid FromDate and ToDate are required.";
        public const string AllocationAuditDatesRequired = "The From and To dates of the audit are required.";
        /// <summary>
        /// {0} receives the list of conflicts; each item can be built with AllocationConflictItem,
        /// so "Ana - Needs Welding at Expert or above." comes from formatting that template with
        /// "Ana" and an AllocationNeedsSkill text.
        /// </summary>
        public const string AllocationConflictsFound = "Some people cannot be allocated to this audit: {0}";
        public const string AllocationConflictItem = "{0} - {1}";
        /// <summary>
        /// One placeholder, the check the audit type needs.
        /// </summary>
        public const string AllocationMissingCheck = "The audit type needs check '{0}' with its original type; it is missing from the audit.";
        /// <summary>
        /// Two placeholders: {0} the part of the audit, such as start, and {1} the allowed check
        /// names.
        /// </summary>
        public const string AllocationDateCheckMissing = "The audit type needs exactly one date or date-time check for the {0} of the audit, named one of: {1}.";
        /// <summary>
        /// Two placeholders, the skill then the minimum level: formatting with "Welding" and
        /// "Expert" gives "Needs Welding at Expert or above."
        /// </summary>
        public const string AllocationNeedsSkill = "Needs {0} at {1} or above.";
        /// <summary>
        /// A fallback label with one placeholder: formatting with 7 gives "skill 7".
        /// </summary>
        public const string AllocationSkillFallbackName = "skill {0}";
        public const string AllocationHoliday = "{0} is a holiday.";
        /// <summary>
        /// Two placeholders: the date, then the holiday's label in brackets.
        /// </summary>
        public const string AllocationHolidayWithLabel = "{0} is a holiday ({1}).";
        /// <summary>
        /// Three placeholders: audit, start date, end date, giving for example "Already on audit
        /// A-12 (1 May to 3 May)."
        /// </summary>
        public const string AllocationAlreadyBooked = "Already on audit {0} ({1} to {2}).";
        public const string AllocationUserNotInOrganisation = "This person does not belong to this organisation.";
        /// <summary>
        /// A fallback label: formatting with 42 gives "User 42".
        /// </summary>
        public const string AllocationUnknownUserName = "User {0}";

	public const string CalendarNotSetUp = "The audit calendar is not set up.";
        public const string CalendarDatesRequired = "A valid From and To date are required.";
        public const string CalendarRangeInvalid = "The To date must not be before the From date.";
        /// <summary>
        /// One placeholder, the most days allowed.
        /// </summary>
        public const string CalendarRangeTooLong = "The calendar range can be at most {0} days.";
        public const string CalendarTooManyAudits = "There are too many audits in this range. Narrow the dates or the filters.";
        public const string CalendarSiteNotAccessible = "You do not have access to this site.";
        /// <summary>
        /// The text names the skills filter as the thing refused.
        /// </summary>
        public const string CalendarSkillsNotEnabled = "Skills is not enabled, so skills cannot be used as a filter.";

        /// <summary>
        /// Two placeholders, the linked module then the status: formatting with "Inspection" and
        /// DependencyRuleGenericStatus gives "All linked Inspection records must be in the required
        /// status."
        /// </summary>
        public const string DependencyRuleAllTemplate =
            "All linked {0} records must be in {1}.";
        /// <summary>
        /// Three placeholders: minimum count, module, status. DependencyRuleMinOneTemplate below is
        /// the singular form for a count of 1, with two placeholders.
        /// </summary>
        public const string DependencyRuleMinTemplate =
            "At least {0} linked {1} records must be in {2}.";
        public const string DependencyRuleMinOneTemplate =
            "At least 1 linked {0} record must be in {1}.";
        /// <summary>
        /// A phrase, not a sentence, that can fill the status slot of the templates above.
        /// </summary>
        public const string DependencyRuleGenericStatus = "the required status";
        /// <summary>
        /// A success message among the dependency-rule texts.
        /// </summary>
        public const string DependencyRulesEvaluated =
            "Successfully evaluated dependency rules.";
        public const string DependencyRuleRecordNotFound = "Record not found.";
        /// <summary>
        /// One placeholder, the module.
        /// </summary>
        public const string DependencyRuleModuleNotSupported =
            "Module {0} does not support dependency rules.";
        public const string DependencyRuleRecordIdInvalid =
            "RecordId must be greater than 0.";
        /// <summary>
        /// One placeholder, the maximum number of rules.
        /// </summary>
        public const string DependencyRuleTooManyRules = "Rules can have at most {0} items.";
        /// <summary>
        /// Two placeholders, rule position then message: formatting with 2 and
        /// DependencyRuleRuleRequired gives "Rule 2: rule is required."
        /// </summary>
        public const string DependencyRuleIndexPrefix = "Rule {0}: {1}";
        public const string DependencyRuleRuleRequired = "rule is required.";
        public const string DependencyRuleRulesRequired = "Rules is required.";
        public const string DependencyRuleModuleIdInvalid =
            "moduleId must be greater than 0.";
        public const string DependencyRuleStatusIdsRequired =
            "statusIds is required.";
        /// <summary>
        /// One placeholder, the maximum count.
        /// </summary>
        public const string DependencyRuleStatusIdsTooMany =
            "statusIds can have at most {0} items.";
        public const string DependencyRuleStatusIdInvalid =
            "each statusIds entry must be greater than 0.";
        public const string DependencyRuleSectionIdInvalid =
            "each sectionIds entry must be a positive integer.";
        /// <summary>
        /// One placeholder, the maximum count.
        /// </summary>
        public const string DependencyRuleCheckIdsTooMany =
            "checkIds can have at most {0} items.";
        public const string DependencyRuleCheckIdInvalid =
            "each checkIds entry must be a non-empty string.";
        /// <summary>
        /// A minimum count of 0 fits this message; 1 is the smallest accepted value.
        /// </summary>
        public const string DependencyRuleMinCountInvalid =
            "minCount must be at least 1.";
        /// <summary>
        /// One placeholder, the maximum length.
        /// </summary>
        public const string DependencyRuleMessageTooLong =
            "message cannot exceed {0} characters.";

        public const string HierarchyModuleNotFound = "Module not found.";
        public const string HierarchySiteNotFound = "The site does not belong to this organisation.";
        public const string HierarchyLevelNotFound = "Hierarchy level not found.";
        public const string HierarchyNodeNotFound = "Hierarchy value not found.";
        public const string HierarchyLevelNameRequired = "Level name is required.";
        public const string HierarchyLevelNameExists = "A level with this name already exists in this module.";
        /// <summary>
        /// Names the only three source types: Custom, OrgMaster and ModuleType.
        /// </summary>
        public const string HierarchyInvalidSourceType = "SourceType must be Custom, OrgMaster or ModuleType.";
        /// <summary>
        /// Names the only four source keys: departments, sections, zones and processes.
        /// </summary>
        public const string HierarchyInvalidSourceKey = "SourceKey must be departments, sections, zones or processes.";
        public const string HierarchyInvalidSourceModule = "SourceModuleId is not a valid module.";
        /// <summary>
        /// A module has at most one root level, by the wording here.
        /// </summary>
        public const string HierarchyRootLevelExists = "The module already has a root level. Remove its values or unset it first.";
        public const string HierarchyRootLevelChangeNotAllowed = "A level that already has values or is a next level cannot become the root level.";
        public const string HierarchyRootLevelHasValues = "The root level has active values. Deactivate them first.";
        public const string HierarchyNoRootLevel = "Create the root level of this module first.";
        public const string HierarchyParentInactive = "The parent value is not active.";
        public const string HierarchyParentHasNoNextLevel = "Set the next level of the parent value first.";
        public const string HierarchyLevelInactive = "The level of this value is not active.";
        /// <summary>
        /// States the path rule: a level appears at most once on any path.
        /// </summary>
        public const string HierarchyLevelRepeatedOnPath = "A level can appear only once on a path.";
        /// <summary>
        /// One placeholder, the maximum depth.
        /// </summary>
        public const string HierarchyMaxDepthExceeded = "A path can have at most {0} levels.";
        public const string HierarchyNextLevelHasChildren = "The next level can change only while the value has no active children.";
        public const string HierarchyNodeNameRequired = "Value name is required.";
        /// <summary>
        /// This entry and the next two state the split between level kinds: a sourced level takes
        /// SourceRecordId and not Name, a custom level takes Name and not SourceRecordId.
        /// </summary>
        public const string HierarchySourceRecordRequired = "SourceRecordId is required for a value of a sourced level.";
        public const string HierarchyNameOnSourcedLevel = "A sourced level takes SourceRecordId, not Name.";
        public const string HierarchySourceRecordOnCustomLevel = "A custom level takes Name, not SourceRecordId.";
        public const string HierarchySourceRecordInvalid = "The source record does not exist or is not active.";
        public const string HierarchySourcedValueRename = "A sourced value cannot be renamed.";
        public const string HierarchyNodeNameExists = "A value with this name already exists under this parent.";
        public const string HierarchyInactiveValueExists = "This value exists but is inactive. Reactivate it instead.";
        /// <summary>
        /// {0} is the number of categories affected; formatting with 3 gives "3 categories would
        /// have no published value. Send Confirm: true to continue."
        /// </summary>
        public const string HierarchyDeactivationNeedsConfirm =
            "{0} categories would have no published value. Send Confirm: true to continue.";
        public const string HierarchyInvalidNodeIds = "HierarchyNodeIds must be active values of this module.";
        /// <summary>
        /// One placeholder, the maximum number of values.
        /// </summary>
        public const string HierarchyTooManyNodes = "A category can sit under at most {0} values.";
    }
}
