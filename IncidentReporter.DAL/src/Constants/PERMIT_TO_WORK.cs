/*
 * Holds the permit to work table name and its column names. Each column name is already prefixed
 * with the table, so the same text can go straight into the SELECT list and into the WHERE filters
 * of the list query.
 */
namespace IncidentReporter.DAL.Constants
{
    /// <summary>
    /// Table and column names of the permit to work list query (PtwRepo.GetPtw). Each column is
    /// qualified by its table, because the same text is used in the SELECT list and in the
    /// WHERE filters of that query.
    /// </summary>
    public static class PERMIT_TO_WORK
    {
        /// <summary>
        /// The only unqualified name here; every column constant below starts with it followed by a
        /// dot.
        /// </summary>
        public const string PERMIT_TO_WORK_TABLE = "permit_to_work";

        public const string PTW_ID = "permit_to_work.id";
        /// <summary>
        /// SITE_ID and PTW_SITE hold the same column, as do CATEGORY_ID and PTW_CATEGORY,
        /// PERMIT_TO_WORK_NAME and PTW_NAME, and the two issuer user id constants. A renamed column
        /// must be changed in each of the pair.
        /// </summary>
        public const string SITE_ID = "permit_to_work.site_id";
        public const string PTW_SITE = "permit_to_work.site_id";
        public const string CATEGORY_ID = "permit_to_work.category_id";
        public const string PTW_CATEGORY = "permit_to_work.category_id";
        /// <summary>
        /// The reference permit number and ptw_uid are separate columns.
        /// </summary>
        public const string PERMIT_TO_WORK_REF_NUM = "permit_to_work.reference_permit_no";
        public const string PERMIT_TO_WORK_NUMBER = "permit_to_work.ptw_uid";
        public const string PERMIT_TO_WORK_NAME = "permit_to_work.ptw_name";
        public const string PTW_NAME = "permit_to_work.ptw_name";
        public const string PERMIT_TO_WORK_DESCRIPTION = "permit_to_work.work_description";
        /// <summary>
        /// Requester and issuer each have a user id. Their signatures are stored differently: the
        /// requester's as an image id, the issuer's as an image URL.
        /// </summary>
        public const string PTW_REQUESTER_USER_ID = "permit_to_work.requested_by";
        public const string PTW_REQUESTER_SIGNATURE_IMAGE_ID = "permit_to_work.requester_signature_image_id";
        public const string PERMIT_TO_WORK_ISSUER_USER_ID = "permit_to_work.issued_by";
        public const string PERMIT_ISSUER_USER_ID = "permit_to_work.issued_by";
        public const string PERMIT_TO_WORK_ISSUER_SIGNATURE_IMAGE_URL = "permit_to_work.issuer_signature_image_url";
        /// <summary>
        /// Request status and permit status are separate columns.
        /// </summary>
        public const string PERMIT_TO_WORK_REQUEST_STATUS = "permit_to_work.request_status";
        public const string PTW_STATUS = "permit_to_work.ptw_status";
        public const string PTW_REQUIREMENT_ID = "permit_to_work.ptw_requirement_id";
        /// <summary>
        /// The execution date is separate from the start and end dates.
        /// </summary>
        public const string PTW_EXECUTION_DATE = "permit_to_work.ptw_execution_date";
        public const string PERMIT_TO_WORK_START_DATE = "permit_to_work.ptw_start_date";
        public const string PERMIT_TO_WORK_END_DATE = "permit_to_work.ptw_end_date";
        public const string CREATED_ON = "permit_to_work.created_on";
        public const string GEO_LOCATION = "permit_to_work.geo_location";
        public const string SAFETY_OFFICERS_DESIGNATION = "permit_to_work.safety_officers_designation";
        public const string SECURITY_OFFICERS_DESIGNATION = "permit_to_work.security_officers_designation";
        public const string SPECIAL_INSTRUCTIONS = "permit_to_work.special_instructions";
        public const string LIST_OF_DANGER = "permit_to_work.list_of_danger";
        public const string CROSS_SITE_APPROVAL_STATUS = "permit_to_work.cross_site_approval_status";
        public const string ALLOWED_ROLES = "permit_to_work.allowed_roles";
        public const string ASSIGNED_USERS = "permit_to_work.assigned_users";
        public const string CONTRACTORS_JSON = "permit_to_work.contractors_json";
    }
}
