-- Schema of Back end, in its plainest working form. Loaded once into an empty database:
--   mysql -h 127.0.0.1 -P 3307 -u root incident_reporter < db/schema.sql
-- Each part keeps its tables in its own section; a table is created once (IF NOT EXISTS), and a
-- later section adds a column it needs with ALTER TABLE ... ADD COLUMN IF NOT EXISTS.

-- ==================== 001 DAL: tables the repositories read and write ====================

-- Every table that the SQL in IncidentReporter.DAL/src/Repositories reads or writes, with the columns
-- that SQL names. Types follow the DBO/DTO property that Dapper fills from a column (by its AS name or
-- its own name), else the column name (ids INT, *_on/*_at DATETIME, is_*/can_* TINYINT(1), json and
-- free text TEXT, geo_fence/center GEOMETRY, other text VARCHAR(255)). Every column is nullable; each table has
-- an id key. Each complete statement of the repositories' SQL runs against these tables.
-- Where another section also declares one of these tables, its column definitions are taken over here, so
-- that the table has both sets of columns whichever CREATE runs first.

CREATE TABLE IF NOT EXISTS `active_ptw_stats` (
  id INT NOT NULL AUTO_INCREMENT,
  `active_ptw_man_hours_decimal` DECIMAL(18,4) NULL,
  `active_ptws_total` INT NULL,
  `company_id` INT NULL,
  `created_on` DATETIME NULL,
  `date` VARCHAR(255) NULL,
  `location_id` INT NULL,
  `organisation_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `activities` (
  id INT NOT NULL AUTO_INCREMENT,
  `activity_type` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `data` VARCHAR(255) NULL,
  `incident_id` INT NULL,
  `organisation_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `activities_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `activities_v2_state` VARCHAR(255) NULL,
  `activities_v2_state_type_id` INT NULL,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `activities_v2_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `activities_v2_id` INT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `admin_modules` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `description` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `module_name` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `admin_role_privileges` (
  id INT NOT NULL AUTO_INCREMENT,
  `can_create` TINYINT(1) NULL,
  `can_delete` TINYINT(1) NULL,
  `can_read` TINYINT(1) NULL,
  `can_update` TINYINT(1) NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `module_id` INT NULL,
  `role_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `admin_roles` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `description` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `role_name` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `admin_user_organisations` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `admin_user_roles` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `role_id` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `api_routes` (
  id INT NOT NULL AUTO_INCREMENT,
  `api` VARCHAR(255) NULL,
  `module_id` INT NULL,
  `type` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `api_tokens` (
  id INT NOT NULL AUTO_INCREMENT,
  `created` DATETIME NULL,
  `created_by` INT NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `token` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `app_user_preferences` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `preference_name` VARCHAR(255) NULL,
  `preferences` TEXT NULL,
  `screen` VARCHAR(255) NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `app_versions` (
  id INT NOT NULL AUTO_INCREMENT,
  `created` DATETIME NULL,
  `description` TEXT NULL,
  `device_type` VARCHAR(20) NULL,
  `is_deprecated` TINYINT(1) NULL,
  `is_latest_version` TINYINT(1) NULL,
  `is_telmevo` TINYINT(1) NULL,
  `modified` DATETIME NULL,
  `release_notes` TEXT NULL,
  `version` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `appointment_settings` (
  id INT NOT NULL AUTO_INCREMENT,
  `organisation_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `appointments` (
  id INT NOT NULL AUTO_INCREMENT,
  `appointment_end_time` DATETIME NULL,
  `appointment_start_time` DATETIME NULL,
  `organisation_id` INT NULL,
  `purpose` VARCHAR(255) NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `area_sites` (
  id INT NOT NULL AUTO_INCREMENT,
  `area_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `areas` (
  id INT NOT NULL AUTO_INCREMENT,
  `area_name` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `asset_iot_devices` (
  id INT NOT NULL AUTO_INCREMENT,
  `asset_id` INT NULL,
  `created_on` DATETIME NULL,
  `device_id` INT NULL,
  `device_snapshot` VARCHAR(255) NULL,
  `device_type` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `asset_maintenance` (
  id INT NOT NULL AUTO_INCREMENT,
  asset_id INT NULL,
  comment VARCHAR(1000) NULL,
  created_on DATETIME NULL,
  frequency INT NOT NULL DEFAULT 0,
  mimeto_module_id INT NOT NULL DEFAULT 0,
  modified_on DATETIME NULL,
  module_category_id INT NOT NULL DEFAULT 0,
  organisation_id INT NULL,
  start_date DATETIME NULL,
  status TINYINT NOT NULL DEFAULT 1,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `asset_maintenance_mimeto_modules` (
  id INT NOT NULL AUTO_INCREMENT,
  `mimeto_module_id` INT NULL,
  `module_name` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `asset_stats` (
  id INT NOT NULL AUTO_INCREMENT,
  asset_id INT NULL,
  asset_type_id INT NULL,
  avg_resolve_days INT NULL,
  created_on DATETIME NULL,
  incidents_list TEXT NULL,
  max_resolved_days INT NULL,
  min_resolved_days INT NULL,
  month INT NULL,
  organisation_id INT NULL,
  resolved_incidents_list TEXT NULL,
  total_resolved_days INT NULL,
  total_resolved_incidents INT NULL,
  year INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `asset_types` (
  id INT NOT NULL AUTO_INCREMENT,
  `asset_type` VARCHAR(255) NULL,
  `is_default` TINYINT(1) NULL,
  `org_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `assets` (
  id INT NOT NULL AUTO_INCREMENT,
  asset_type_id INT NULL,
  brand VARCHAR(255) NULL,
  `created` DATETIME NULL,
  created_on DATETIME NULL,
  is_active TINYINT NOT NULL DEFAULT 1,
  modified_on DATETIME NULL,
  name VARCHAR(255) NULL,
  organisation_id INT NOT NULL,
  status TINYINT NOT NULL DEFAULT 1,
  unique_asset_id VARCHAR(100) NULL,
  `model` VARCHAR(255) NULL,
  `description` VARCHAR(1000) NULL,
  `start_date` DATETIME NULL,
  `end_date` DATETIME NULL,
  `company_id` INT NULL,
  `latitude` DOUBLE NULL,
  `longitude` DOUBLE NULL,
  `location` VARCHAR(255) NULL,
  `qr_code_png_path` VARCHAR(255) NULL,
  `created_by` INT NULL,
  `modified_by` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `assets_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `assets_v2_state` VARCHAR(255) NULL,
  `assets_v2_state_type_id` INT NULL,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `assets_v2_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `assets_v2_id` INT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `attachments` (
  id INT NOT NULL AUTO_INCREMENT,
  `attachment_type` VARCHAR(50) NULL,
  `created` DATETIME NULL,
  `created_by` INT NULL,
  `entity_id` INT NULL,
  `entity_type` INT NULL,
  `file_name` VARCHAR(255) NULL,
  `path` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `audit_log_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `comments` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `entity_type` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `module_id` INT NULL,
  `new_value` VARCHAR(255) NULL,
  `old_value` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `audit_log_records` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_by_name` VARCHAR(255) NULL,
  `entity_id` INT NULL,
  `module_id` INT NULL,
  `new_value` VARCHAR(255) NULL,
  `old_value` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `transition_history_data` TEXT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `audit_logs` (
  id INT NOT NULL AUTO_INCREMENT,
  application_id INT NOT NULL,
  change_type INT NOT NULL,
  changed_by_id INT NULL,
  changed_by_name VARCHAR(255) NULL,
  changes LONGTEXT NULL,
  entity_id INT NOT NULL,
  entity_type_id INT NOT NULL,
  new_value LONGTEXT NULL,
  old_value LONGTEXT NULL,
  timestamp DATETIME(6) NOT NULL,
  PRIMARY KEY (id),
  KEY ix_audit_logs_entity (entity_type_id, entity_id, timestamp)
);

CREATE TABLE IF NOT EXISTS `audit_type_sites` (
  id INT NOT NULL AUTO_INCREMENT,
  `audit_type_id` INT NULL,
  `created_on` DATETIME NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `audit_types` (
  id INT NOT NULL AUTO_INCREMENT,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `audits_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `allocation_availability_checks` TEXT NULL,
  `allocation_booked_state_ids` TEXT NULL,
  `allocation_one_audit_per_day` TINYINT(1) NULL,
  `audit_state` VARCHAR(255) NULL,
  `audit_state_type_id` INT NULL,
  `category_id` INT NULL,
  `end_date` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `start_date` DATETIME NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `batch_attachments` (
  id INT NOT NULL AUTO_INCREMENT,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `batch_attendance_ocr_jobs` (
  id INT NOT NULL AUTO_INCREMENT,
  `batch_id` INT NULL,
  `created_on` DATETIME NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `batch_contractor_participants` (
  id INT NOT NULL AUTO_INCREMENT,
  `attendance` VARCHAR(255) NULL,
  `batch_id` INT NULL,
  `batch_status` VARCHAR(255) NULL,
  `company_name` VARCHAR(255) NULL,
  `emp_code` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `post_marks` VARCHAR(255) NULL,
  `pre_marks` VARCHAR(255) NULL,
  `remarks` TEXT NULL,
  `role` INT NULL,
  `status` INT NULL,
  `worker_name` VARCHAR(255) NULL,
  `ContractorParticipantsCount` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `batch_contractors` (
  id INT NOT NULL AUTO_INCREMENT,
  `batch_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `ptw_company_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `batch_face_recognition` (
  id INT NOT NULL AUTO_INCREMENT,
  `annotated_image_path` VARCHAR(255) NULL,
  `batch_id` INT NULL,
  `batch_participant_id` INT NULL,
  `created_by` INT NULL,
  `is_recognized` TINYINT(1) NULL,
  `modified_by` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `batch_faculties` (
  id INT NOT NULL AUTO_INCREMENT,
  `batch_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_faculties_id` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `batch_participants` (
  id INT NOT NULL AUTO_INCREMENT,
  `attendance` VARCHAR(255) NULL,
  `attendance_marked_by` INT NULL,
  `attendance_marked_on` DATETIME NULL,
  `batch_id` INT NULL,
  `batch_status` VARCHAR(255) NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `emp_code` VARCHAR(255) NULL,
  `incharge_id` INT NULL,
  `incharge_signed_date` DATETIME NULL,
  `is_additional_participant` TINYINT(1) NULL,
  `marks` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `participant_course_status` VARCHAR(255) NULL,
  `participant_name` VARCHAR(255) NULL,
  `post_marks` VARCHAR(255) NULL,
  `pre_marks` VARCHAR(255) NULL,
  `remarks` TEXT NULL,
  `result` VARCHAR(255) NULL,
  `schedule_confirmed_by` INT NULL,
  `schedule_confirmed_on` DATETIME NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  `InductionResult` VARCHAR(255) NULL,
  `InductionScore` DECIMAL(18,4) NULL,
  `InductionStatus` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `batch_sites` (
  id INT NOT NULL AUTO_INCREMENT,
  `batch_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `breakdown_maintenance` (
  id INT NOT NULL AUTO_INCREMENT,
  `breakdown_maintenance_state` VARCHAR(255) NULL,
  `breakdown_maintenance_state_type_id` INT NULL,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `due_date` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `breakdown_maintenance_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `breakdown_maintenance_id` INT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `bulk_export_requests` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `file_path` VARCHAR(255) NULL,
  `filters_json` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `module_id` INT NULL,
  `org_id` INT NULL,
  `requested_by` INT NULL,
  `status` INT NULL,
  `task_engine_batch_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `category_configurations` (
  id INT NOT NULL AUTO_INCREMENT,
  `configuration` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `for_module_id` INT NULL,
  `is_published` TINYINT(1) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `module_id` INT NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `pending_configuration` TEXT NULL,
  `short_code` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `category_configurations_sites` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `category_hierarchy_mappings` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `include_descendants` VARCHAR(255) NULL,
  `is_pending` TINYINT(1) NULL,
  `node_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `checklist_reponses` (
  id INT NOT NULL AUTO_INCREMENT,
  `answer` TEXT NULL,
  `checklist_id` INT NULL,
  `incident_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `checklists` (
  id INT NOT NULL AUTO_INCREMENT,
  `checklist_type` INT NULL,
  `display_order` INT NULL,
  `division_id` INT NULL,
  `is_mandatory` INT NULL,
  `multi_select` TINYINT(1) NULL,
  `no_of_options` INT NULL,
  `option_1` VARCHAR(255) NULL,
  `option_2` VARCHAR(255) NULL,
  `option_3` VARCHAR(255) NULL,
  `option_4` VARCHAR(255) NULL,
  `options` VARCHAR(255) NULL,
  `question` TEXT NULL,
  `question_type` TEXT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `checks_types_supported` (
  id INT NOT NULL AUTO_INCREMENT,
  `config_schema` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `company_key_contacts` (
  id INT NOT NULL AUTO_INCREMENT,
  `company_id` INT NULL,
  `org_id` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `consequence_management` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `consequence_management_state` VARCHAR(255) NULL,
  `consequence_management_state_type_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `consequence_management_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `consequence_management_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `contractor_lifecycle` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `contractor_lifecycle_state` VARCHAR(255) NULL,
  `contractor_lifecycle_state_type_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `contractor_lifecycle_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `contractor_lifecycle_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `conversations` (
  id INT NOT NULL AUTO_INCREMENT,
  `message_sid` TEXT NULL,
  `message_status` TEXT NULL,
  `message_text` TEXT NULL,
  `ptw_id` INT NULL,
  `response_time` DATETIME NULL,
  `sent_time` DATETIME NULL,
  `status` INT NULL,
  `user_involved_id` INT NULL,
  `user_response` TEXT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `countries` (
  id INT NOT NULL AUTO_INCREMENT,
  `country_code` VARCHAR(255) NULL,
  `country_name` VARCHAR(255) NULL,
  `phone_code` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `coupon_usage` (
  id INT NOT NULL AUTO_INCREMENT,
  `coupon_id` INT NULL,
  `created` DATETIME NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `coupons` (
  id INT NOT NULL AUTO_INCREMENT,
  `coupon_code` VARCHAR(255) NULL,
  `discount_percentage` INT NULL,
  `end_date` DATETIME NULL,
  `max_value_gbp` DOUBLE NULL,
  `max_value_inr` DOUBLE NULL,
  `max_value_usd` DOUBLE NULL,
  `no_of_users` INT NULL,
  `start_date` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `course_batches` (
  id INT NOT NULL AUTO_INCREMENT,
  `attendance_sheet_path` VARCHAR(255) NULL,
  `batch_name` VARCHAR(255) NULL,
  `batch_status` VARCHAR(255) NULL,
  `comments` TEXT NULL,
  `course_id` INT NULL,
  `course_schedule_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `created_source` VARCHAR(255) NULL,
  `external_trainer_company` VARCHAR(255) NULL,
  `external_trainer_name` VARCHAR(255) NULL,
  `group_photo_path` VARCHAR(255) NULL,
  `is_absentees_batch` TINYINT(1) NULL,
  `is_frozen` TINYINT(1) NULL,
  `is_participants_photo_updated` TINYINT(1) NULL,
  `is_post_training_quiz_released` TINYINT(1) NULL,
  `is_pre_training_quiz_released` TINYINT(1) NULL,
  `location` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `qr_code_png_path` VARCHAR(255) NULL,
  `site_id` INT NULL,
  `start_date` DATETIME NULL,
  `status` INT NULL,
  `training_need_identification_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `course_contents` (
  id INT NOT NULL AUTO_INCREMENT,
  `course_id` INT NULL,
  `created_by` INT NULL,
  `modified_by` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `course_schedule_faculties` (
  id INT NOT NULL AUTO_INCREMENT,
  `course_schedule_id` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `course_schedule_sites` (
  id INT NOT NULL AUTO_INCREMENT,
  `course_schedule_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `course_schedules` (
  id INT NOT NULL AUTO_INCREMENT,
  `course_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `faculty_user_id` INT NULL,
  `frequency` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `next_schedule_date` DATETIME NULL,
  `number_of_sessions` INT NULL,
  `site_id` INT NULL,
  `start_date` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `course_sites` (
  id INT NOT NULL AUTO_INCREMENT,
  `course_id` INT NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `courses` (
  id INT NOT NULL AUTO_INCREMENT,
  `batch_size` INT NULL,
  `course_certification` VARCHAR(255) NULL,
  `course_days` INT NULL,
  `course_hrs` INT NULL,
  `course_name` VARCHAR(255) NULL,
  `course_prerequisites` VARCHAR(255) NULL,
  `course_short_code` VARCHAR(255) NULL,
  `course_weeks` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `description` TEXT NULL,
  `end_date` DATETIME NULL,
  `holidays` VARCHAR(255) NULL,
  `is_online_training` TINYINT(1) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `start_date` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `customer_complaint_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `customer_complaint_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `customer_complaint_configurations` (
  id INT NOT NULL AUTO_INCREMENT,
  `configuration` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `customer_complaint_configurations_sites` (
  id INT NOT NULL AUTO_INCREMENT,
  `configuration_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `customer_complaint_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `comments` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `customer_complaint_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `customer_complaints` (
  id INT NOT NULL AUTO_INCREMENT,
  `complaint_state` VARCHAR(255) NULL,
  `complaint_state_type_id` INT NULL,
  `configuration_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `customer_complaints_assignees` (
  id INT NOT NULL AUTO_INCREMENT,
  `assigned_to` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `customer_complaint_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `dashboard_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `dashboard_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `dashboard_users` (
  id INT NOT NULL AUTO_INCREMENT,
  `country_code` VARCHAR(255) NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `email` VARCHAR(255) NULL,
  `mobile_number` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `password` VARCHAR(255) NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `dashboards` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `default_incident_types` (
  id INT NOT NULL AUTO_INCREMENT,
  `created` DATETIME NULL,
  `incident_type` VARCHAR(255) NULL,
  `modified` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `default_industry_types` (
  id INT NOT NULL AUTO_INCREMENT,
  `industry_type` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `department_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `commented_by` INT NULL,
  `comments` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `entity_type` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `department_sites` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `department_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `departments` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `location` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `division_asset` (
  id INT NOT NULL AUTO_INCREMENT,
  `asset_type_id` INT NULL,
  `division_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `division_field_staff` (
  id INT NOT NULL AUTO_INCREMENT,
  `division_id` INT NULL,
  `role_id` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `division_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `commented_by` INT NULL,
  `comments` TEXT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `entity_type` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `duplicate_incidents` (
  id INT NOT NULL AUTO_INCREMENT,
  `duplicate_incident_id` BIGINT NULL,
  `incident_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `employee_recognition` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `description` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `path` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `entity_comments` (
  id INT NOT NULL AUTO_INCREMENT,
  `comments` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `entity_type` INT NULL,
  `module_id` INT NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `entity_tasks` (
  id INT NOT NULL AUTO_INCREMENT,
  `assigned_by` INT NULL,
  `entity_category_id` INT NULL,
  `entity_id` INT NULL,
  `entity_section_id` INT NULL,
  `entity_uid` VARCHAR(255) NULL,
  `mimeto_module_id` INT NULL,
  `status` INT NULL,
  `task_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `environment_management_checks_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `environment_management_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `environment_management_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `environment_management_state` VARCHAR(255) NULL,
  `environment_management_state_type_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `escalate_cron` (
  id INT NOT NULL AUTO_INCREMENT,
  `created` DATETIME NULL,
  `escalate_type` INT NULL,
  `escalated_master_id` INT NULL,
  `incident_id` INT NULL,
  `modified` DATETIME NULL,
  `notification_time` DATETIME NULL,
  `response` TEXT NULL,
  `retry_count` INT NULL,
  `status` INT NULL,
  `user_details` TEXT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `escalate_master` (
  id INT NOT NULL AUTO_INCREMENT,
  `assigned_to_notification` TINYINT(1) NULL,
  `created` DATETIME NULL,
  `days_after_escalation` INT NULL,
  `division_id` INT NULL,
  `hrs_after_escalation` INT NULL,
  `mins_after_escalation` INT NULL,
  `modified` DATETIME NULL,
  `notification_type` INT NULL,
  `parent_uuid` VARCHAR(255) NULL,
  `user_id` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `event_module_mapping` (
  id INT NOT NULL AUTO_INCREMENT,
  `event_name` VARCHAR(255) NULL,
  `mimeto_module_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `failed_login_attempts` (
  id INT NOT NULL AUTO_INCREMENT,
  `attempt_time` DATETIME NULL,
  `blocked_until` DATETIME NULL,
  `ip_address` VARCHAR(255) NULL,
  `login_identifier` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `features` (
  id INT NOT NULL AUTO_INCREMENT,
  `feature_name` VARCHAR(255) NULL,
  `sorting_order` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `fieldstaff_stats` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_on` DATETIME NULL,
  `incidents_list` TEXT NULL,
  `max_resolved_days` INT NULL,
  `min_resolved_days` INT NULL,
  `month` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `total_resolved_days` INT NULL,
  `total_resolved_incidents` INT NULL,
  `user_id` INT NULL,
  `year` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `health_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `health_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `health_checks_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `health_v2_id` INT NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `health_checkup_setup` (
  id INT NOT NULL AUTO_INCREMENT,
  `config` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `description` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `org_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `health_checkup_setup_site_mapping` (
  id INT NOT NULL AUTO_INCREMENT,
  `setup_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `health_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `commented_by` INT NULL,
  `comments` TEXT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `entity_type` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `health_incident_mapping` (
  id INT NOT NULL AUTO_INCREMENT,
  `health_id` INT NULL,
  `incident_id` INT NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `health_organisation_statuses` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `past_tense_name` VARCHAR(255) NULL,
  `position` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `health_request_processes` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `health_request_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `process_list_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `health_requests` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `department_id` INT NULL,
  `description` TEXT NULL,
  `due_date` DATETIME NULL,
  `health_status_id` INT NULL,
  `initiated_by` INT NULL,
  `location` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `patient_company` VARCHAR(255) NULL,
  `patient_company_id` INT NULL,
  `patient_id` INT NULL,
  `patient_name` VARCHAR(255) NULL,
  `patient_type` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `supervisor_id` INT NULL,
  `type_of_illness_id` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `health_requests_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `health_state` VARCHAR(255) NULL,
  `health_state_type_id` INT NULL,
  `linked_incident_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `health_type` (
  id INT NOT NULL AUTO_INCREMENT,
  `configuration` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `description` TEXT NULL,
  `health_type_name` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `short_code` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `health_type_of_illness` (
  id INT NOT NULL AUTO_INCREMENT,
  `name` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `health_type_sites` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_on` DATETIME NULL,
  `health_type_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `hira_checks_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `hira_id` INT NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `hira_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `hira_state` VARCHAR(255) NULL,
  `hira_state_type_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_assets` (
  id INT NOT NULL AUTO_INCREMENT,
  asset_id INT NOT NULL,
  incident_id INT NOT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_assignees` (
  id INT NOT NULL AUTO_INCREMENT,
  `assigned_to` VARCHAR(255) NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `incident_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_escalations` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `escalated_at` DATETIME NULL,
  `escalated_from_user_id` INT NULL,
  `escalated_to_user_id` INT NULL,
  `escalation_level` INT NULL,
  `escalation_status` VARCHAR(255) NULL,
  `incident_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `next_escalation_at` DATETIME NULL,
  `org_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_field_staff` (
  id INT NOT NULL AUTO_INCREMENT,
  `incident_id` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `comments` TEXT NULL,
  `created` DATETIME NULL,
  `created_by` INT NULL,
  `incident_id` INT NULL,
  `incident_status` INT NULL,
  `incident_status_id` INT NULL,
  `incident_update_comments` TEXT NULL,
  `modified` DATETIME NULL,
  `modified_by` INT NULL,
  `users_involved` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_location_companies` (
  id INT NOT NULL AUTO_INCREMENT,
  `company_id` INT NULL,
  `incident_location_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_locations` (
  id INT NOT NULL AUTO_INCREMENT,
  `calendar_config` TEXT NULL,
  `center` GEOMETRY NULL,
  `created_on` DATETIME NULL,
  `geo_fence` GEOMETRY NULL,
  `is_active` TINYINT(1) NULL,
  `latitude` DECIMAL(18,4) NULL,
  `location_address` TEXT NULL,
  `location_id` INT NULL,
  `location_name` VARCHAR(255) NULL,
  `longitude` DECIMAL(18,4) NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `permit_all_companies` INT NULL,
  `permit_all_users` INT NULL,
  `ppe_return_expected_by_in_days` INT NULL,
  `qr_code_attendance_png_path` VARCHAR(255) NULL,
  `qr_code_png_path` VARCHAR(255) NULL,
  `short_code` VARCHAR(255) NULL,
  `short_name` VARCHAR(255) NULL,
  `status` INT NULL,
  `zoom_level` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_management_incident_approvers` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `incident_management_incident_id` INT NULL,
  `is_approved` TINYINT(1) NULL,
  `level_of_approver` VARCHAR(255) NULL,
  `mimeto_role_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `sequence` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_management_incident_categories` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_management_incident_category_sites` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_management_incident_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `incident_management_incident_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_management_incident_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `commented_by` INT NULL,
  `comments` TEXT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `entity_type` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_management_incident_statuses` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `past_tense_name` VARCHAR(255) NULL,
  `position` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_management_incidents` (
  id INT NOT NULL AUTO_INCREMENT,
  `area_id` INT NULL,
  `associated_health_id` INT NULL,
  `category_id` INT NULL,
  `created_on` DATETIME NULL,
  `department_id` INT NULL,
  `incident_date_time` DATETIME NULL,
  `incident_description` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `reported_by` VARCHAR(255) NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `status_id` INT NULL,
  `treatment_of_injury` VARCHAR(255) NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_management_investigation` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `incident_id` INT NULL,
  `investigation_category_id` INT NULL,
  `investigation_uid` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `status_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_management_investigation_approvers` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_date` DATETIME NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `investigation_id` INT NULL,
  `is_approved` TINYINT(1) NULL,
  `level_of_approver` VARCHAR(255) NULL,
  `mimeto_role_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `sequence` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_management_investigation_category` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_management_investigation_category_sites` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_on` DATETIME NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_management_investigation_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `checks` TEXT NULL,
  `investigation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_management_investigation_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `commented_by` INT NULL,
  `comments` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `entity_type` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_management_investigation_statuses` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `past_tense_name` VARCHAR(255) NULL,
  `position` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_sites` (
  id INT NOT NULL AUTO_INCREMENT,
  `incident_location_id` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_stats` (
  id INT NOT NULL AUTO_INCREMENT,
  `division_id` INT NULL,
  `incidents_list` TEXT NULL,
  `max_resolved_days` INT NULL,
  `min_resolved_days` INT NULL,
  `month` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `total_incident_count` INT NULL,
  `total_resolved_days` INT NULL,
  `total_resolved_incidents` INT NULL,
  `year` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_status_users` (
  id INT NOT NULL AUTO_INCREMENT,
  `incident_id` INT NULL,
  `incident_status` INT NULL,
  `incident_status_id` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_statuses` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `past_tense_name` VARCHAR(255) NULL,
  `position` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_type_locations` (
  id INT NOT NULL AUTO_INCREMENT,
  `incident_location_id` INT NULL,
  `incident_type_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incident_users_involved` (
  id INT NOT NULL AUTO_INCREMENT,
  `incident_id` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incidents` (
  id INT NOT NULL AUTO_INCREMENT,
  `anonymously_reported` TINYINT(1) NULL,
  `area_id` INT NULL,
  `assigned_on` DATETIME NULL,
  `assigned_to` VARCHAR(255) NULL,
  `can_escalated` TINYINT(1) NULL,
  `comments` TEXT NULL,
  `created` DATETIME NULL,
  `department_id` INT NULL,
  `division_id` INT NULL,
  `image_count` INT NULL,
  `incident_created_on` DATETIME NULL,
  `incident_description` TEXT NULL,
  `incident_status` INT NULL,
  `incident_status_id` INT NULL,
  `incident_uid` VARCHAR(255) NULL,
  `latitude` DECIMAL(18,4) NULL,
  `location` VARCHAR(255) NULL,
  `location_id` INT NULL,
  `longitude` DECIMAL(18,4) NULL,
  `modified` DATETIME NULL,
  `organisation_id` INT NULL,
  `others_involved` VARCHAR(255) NULL,
  `owner_id` INT NULL,
  `pending_with` VARCHAR(255) NULL,
  `reported_by` VARCHAR(255) NULL,
  `resolved_by` VARCHAR(255) NULL,
  `resolved_on` DATETIME NULL,
  `severity` INT NULL,
  `status` INT NULL,
  `target_date` DATETIME NULL,
  `user_id` INT NULL,
  `users_involved` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `incidents_sync_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `created` DATETIME NULL,
  `external_id` VARCHAR(255) NULL,
  `incident_id` INT NULL,
  `integration_id` INT NULL,
  `sync_status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `industry_incident_types` (
  id INT NOT NULL AUTO_INCREMENT,
  `incident_type_id` INT NULL,
  `industry_type_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `inspection_assignees` (
  id INT NOT NULL AUTO_INCREMENT,
  `assigned_to` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `inspection_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `inspection_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `config_checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `inspection_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `inspection_checks_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `inspection_id` INT NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `inspection_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `commented_by` INT NULL,
  `comments` TEXT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `entity_type` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `inspection_reminder_status` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_on` DATETIME NULL,
  `inspection_id` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `reminder_id` INT NULL,
  `reminder_status` INT NULL,
  `reminder_trigger_date` DATETIME NULL,
  `triggered_on` DATETIME NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `inspection_reminders` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `days` INT NULL,
  `email` VARCHAR(255) NULL,
  `hours` INT NULL,
  `inspection_id` INT NULL,
  `inspection_uid` VARCHAR(255) NULL,
  `minutes` INT NULL,
  `modified_on` DATETIME NULL,
  `notification` TINYINT(1) NULL,
  `organisation_id` INT NULL,
  `reminder_time` DATETIME NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  `whatsapp` TINYINT(1) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `inspection_signature_departments` (
  id INT NOT NULL AUTO_INCREMENT,
  `assigned_to_user_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `department_id` INT NULL,
  `inspection_id` INT NULL,
  `is_signed` TINYINT(1) NULL,
  `mimeto_role_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `signature_check_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `inspection_statuses` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `location_name` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `past_tense_name` VARCHAR(255) NULL,
  `position` INT NULL,
  `status` INT NULL,
  `status_description` TEXT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `inspection_tasks` (
  id INT NOT NULL AUTO_INCREMENT,
  `inspection_id` INT NULL,
  `status` INT NULL,
  `task_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `inspection_type_asset_types` (
  id INT NOT NULL AUTO_INCREMENT,
  `asset_type_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `inspection_type_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `inspection_type_inspector_roles` (
  id INT NOT NULL AUTO_INCREMENT,
  `inspection_type_id` INT NULL,
  `mimeto_role_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `inspection_type_notification_role_ids` (
  id INT NOT NULL AUTO_INCREMENT,
  `inspection_type_id` INT NULL,
  `organisation_id` INT NULL,
  `role_ids` TEXT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `inspection_type_notification_user_ids` (
  id INT NOT NULL AUTO_INCREMENT,
  `inspection_type_id` INT NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `user_ids` TEXT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `inspection_type_processes` (
  id INT NOT NULL AUTO_INCREMENT,
  `inspection_type_id` INT NULL,
  `organisation_id` INT NULL,
  `process_list_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `inspection_type_sites` (
  id INT NOT NULL AUTO_INCREMENT,
  `inspection_type_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `inspection_types` (
  id INT NOT NULL AUTO_INCREMENT,
  `asset_type_id` INT NULL,
  `config` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `frequency` VARCHAR(255) NULL,
  `inspection_type` VARCHAR(255) NULL,
  `is_for_qr_user` TINYINT(1) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `short_code` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `inspections` (
  id INT NOT NULL AUTO_INCREMENT,
  `area_id` INT NULL,
  `asset_id` INT NULL,
  `asset_type_id` INT NULL,
  `auto_inspection_created` TINYINT(1) NOT NULL DEFAULT 0,
  `company_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `department_id` INT NULL,
  `due_date` DATETIME NULL,
  `frequency` VARCHAR(255) NULL,
  `incident_location_id` INT NULL,
  `inspection_status_id` INT NULL,
  `inspection_type_id` INT NULL,
  `last_inspected_by_id` INT NULL,
  `location` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `non_telmevo_assets` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `process_id` INT NULL,
  `project_id` INT NULL,
  `save_status` VARCHAR(255) NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `inspections_team_member_status_view` (
  id INT NOT NULL AUTO_INCREMENT,
  `due_date` DATETIME NULL,
  `inspection_id` INT NULL,
  `inspection_type_id` INT NULL,
  `is_my_turn` TINYINT(1) NULL,
  `organisation_id` INT NULL,
  `raised_by` INT NULL,
  `site_id` INT NULL,
  `status_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `inspections_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `due_date` DATETIME NULL,
  `inspection_state` VARCHAR(255) NULL,
  `inspection_state_type_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `integration_settings` (
  id INT NOT NULL AUTO_INCREMENT,
  `integration_id` INT NULL,
  `key_name` VARCHAR(255) NULL,
  `key_value` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `integrations` (
  id INT NOT NULL AUTO_INCREMENT,
  `created` DATETIME NULL,
  `organisation_id` INT NULL,
  `remarks` TEXT NULL,
  `status` INT NULL,
  `type` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `inventory` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `inventory_name` VARCHAR(255) NULL,
  `inventory_state` VARCHAR(255) NULL,
  `inventory_state_type_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `inventory_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `inventory_id` INT NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `inventory_sites` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `inventory_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `invoices` (
  id INT NOT NULL AUTO_INCREMENT,
  `amount_paid` DOUBLE NULL,
  `comments` TEXT NULL,
  `coupon_id` INT NULL,
  `created` DATETIME NULL,
  `created_by` INT NULL,
  `currency_code` VARCHAR(255) NULL,
  `division_id` INT NULL,
  `end_date` DATETIME NULL,
  `location_id` INT NULL,
  `modified` DATETIME NULL,
  `no_of_months` INT NULL,
  `organisation_id` INT NULL,
  `package_id` INT NULL,
  `payment_reference_number` VARCHAR(255) NULL,
  `start_date` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `jwt_token_blacklist` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `is_blacklisted` TINYINT(1) NULL,
  `jti` VARCHAR(255) NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `kiken_yochi_training` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `kiken_yochi_training_state` VARCHAR(255) NULL,
  `kiken_yochi_training_state_type_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `kiken_yochi_training_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `kiken_yochi_training_id` INT NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `kpi_mimeto_modules` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `mimeto_module_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `last_minute_risk_assessment` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `last_minute_risk_assessment_state` VARCHAR(255) NULL,
  `last_minute_risk_assessment_state_type_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `last_minute_risk_assessment_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `last_minute_risk_assessment_id` INT NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `library_categories` (
  id INT NOT NULL AUTO_INCREMENT,
  `allow_multiple_upload` TINYINT(1) NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `description` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `short_code` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `library_category_documents` (
  id INT NOT NULL AUTO_INCREMENT,
  `document_id` INT NULL,
  `library_category_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `library_document_files` (
  id INT NOT NULL AUTO_INCREMENT,
  `attachment_type` VARCHAR(50) NULL,
  `file_name` VARCHAR(255) NULL,
  `library_document_id` INT NULL,
  `path` VARCHAR(255) NULL,
  `status` INT NULL,
  `uploaded_by` INT NULL,
  `uploaded_on` DATETIME NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `library_documents` (
  id INT NOT NULL AUTO_INCREMENT,
  `checks` TEXT NULL,
  `enable_temp_block` TINYINT(1) NULL,
  `is_active` TINYINT(1) NULL,
  `keywords` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  `uploaded_by` INT NULL,
  `uploaded_on` DATETIME NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `library_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `commented_by` INT NULL,
  `comments` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `entity_type` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `locations` (
  id INT NOT NULL AUTO_INCREMENT,
  `is_active` TINYINT(1) NULL,
  `location_name` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `login_otp_disabled_numbers` (
  id INT NOT NULL AUTO_INCREMENT,
  `country_code` VARCHAR(255) NULL,
  `created_on` DATETIME NULL,
  `mobile_number` VARCHAR(255) NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `loto_device_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `loto_device_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `loto_devices` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `loto_devices_state` VARCHAR(255) NULL,
  `loto_devices_state_type_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `loto_execution` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `loto_execution_state` VARCHAR(255) NULL,
  `loto_execution_state_type_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `loto_execution_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `loto_execution_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `master_dashboard_charts` (
  id INT NOT NULL AUTO_INCREMENT,
  `master_dashboard_id` INT NULL,
  `status` INT NULL,
  `superset_wrapper_uuid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `master_dashboards` (
  id INT NOT NULL AUTO_INCREMENT,
  `category` VARCHAR(255) NULL,
  `description` TEXT NULL,
  `name` VARCHAR(255) NULL,
  `status` INT NULL,
  `superset_full_dashboard_uuid` VARCHAR(255) NULL,
  `superset_full_embed_uuid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `mimeto_app_modules_lookup` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `mimeto_app_module_id` INT NULL,
  `mimeto_portal_module_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `mimeto_module_privileges` (
  id INT NOT NULL AUTO_INCREMENT,
  `create` INT NULL,
  `mimeto_module_id` INT NULL,
  `mimeto_role_id` INT NULL,
  `read` INT NULL,
  `update` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `mimeto_modules` (
  id INT NOT NULL AUTO_INCREMENT,
  `description` TEXT NULL,
  `name` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `mimeto_roles` (
  id INT NOT NULL AUTO_INCREMENT,
  `description` TEXT NULL,
  `name` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `moc_approvers` (
  id INT NOT NULL AUTO_INCREMENT,
  `is_approved` TINYINT(1) NULL,
  `level_of_approver` VARCHAR(255) NULL,
  `moc_id` INT NULL,
  `sequence` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  mimeto_role_id INT NULL,
  action_date DATETIME NULL,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `moc_categories` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `moc_requests` (
  id INT NOT NULL AUTO_INCREMENT,
  `organisation_id` INT NULL,
  `status` INT NULL,
  department_id INT NULL,
  uid VARCHAR(100) NULL,
  site_id INT NULL,
  location VARCHAR(255) NULL,
  category_id INT NULL,
  initiated_by INT NULL,
  moc_status_id INT NULL,
  due_date DATETIME NULL,
  description TEXT NULL,
  closed_on DATETIME NULL,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  name VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `moc_site_categories` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_on` DATETIME NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `moc_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `category_of_change` VARCHAR(255) NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `description` TEXT NULL,
  `initiated_by` INT NULL,
  `moc_end_date` DATETIME NULL,
  `moc_start_date` DATETIME NULL,
  `moc_state` VARCHAR(255) NULL,
  `moc_state_type_id` INT NULL,
  `moc_uid` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `moc_v2_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `moc_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `module_assigned_to_preferences` (
  id INT NOT NULL AUTO_INCREMENT,
  `inform_to_mimeto_role_id` INT NULL,
  `inform_to_user_id` INT NULL,
  `mimeto_module_id` INT NULL,
  `mimeto_role_id` INT NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `status_id` INT NULL,
  `status_name` VARCHAR(255) NULL,
  `title` VARCHAR(255) NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `module_entity_lifecycles` (
  id INT NOT NULL AUTO_INCREMENT,
  `closed_on` DATETIME NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `is_renewed` TINYINT(1) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `module_id` INT NULL,
  `organisation_id` INT NULL,
  `parent_entity_id` INT NULL,
  `renewal_count` INT NULL,
  `renewal_deadline` DATETIME NULL,
  `renewed_entity_id` INT NULL,
  `root_entity_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `module_hierarchy_levels` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `is_root` TINYINT(1) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `module_id` INT NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `source_key` VARCHAR(255) NULL,
  `source_module_id` INT NULL,
  `source_type` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `module_hierarchy_nodes` (
  id INT NOT NULL AUTO_INCREMENT,
  `child_level_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `level_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `module_id` INT NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `parent_node_id` INT NULL,
  `path` VARCHAR(255) NULL,
  `source_record_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `module_id_table_mapping` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `entity_id_column_name` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `module_id` INT NULL,
  `status` INT NULL,
  `table_name` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `module_notifications` (
  id INT NOT NULL AUTO_INCREMENT,
  created_by INT NULL,
  created_on DATETIME NULL,
  entity_id INT NOT NULL,
  mimeto_module_id INT NOT NULL,
  modified_by INT NULL,
  modified_on DATETIME NULL,
  notification_type INT NOT NULL,
  organisation_id INT NOT NULL,
  status TINYINT NOT NULL DEFAULT 1,
  view_link VARCHAR(1024) NULL,
  PRIMARY KEY (id),
  KEY ix_module_notifications_entity (organisation_id, entity_id, mimeto_module_id, notification_type, status)
);

CREATE TABLE IF NOT EXISTS `module_record_associations` (
  id INT NOT NULL AUTO_INCREMENT,
  `allow_cross_site_visibility` TINYINT(1) NULL,
  `association_config_id` INT NULL,
  `check_id` VARCHAR(255) NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `section_id` INT NULL,
  `source_module_id` INT NULL,
  `source_record_id` INT NULL,
  `status` INT NULL,
  `target_module_id` INT NULL,
  `target_record_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `module_table_configs` (
  id INT NOT NULL AUTO_INCREMENT,
  `checks_id_column` VARCHAR(255) NULL,
  `checks_json_column` TEXT NULL,
  `checks_table` VARCHAR(255) NULL,
  `mimeto_module_id` INT NULL,
  `module_display_name` VARCHAR(255) NULL,
  `name_column` VARCHAR(255) NULL,
  `status` INT NULL,
  `table_name` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `module_trigger_execution_logs` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_type` VARCHAR(255) NULL,
  `execution_status` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `target_module_id` INT NULL,
  `target_record_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `module_versions` (
  id INT NOT NULL AUTO_INCREMENT,
  `last_updated_on` DATETIME NULL,
  `module_id` INT NULL,
  `organisation_id` INT NULL,
  `type` VARCHAR(255) NULL,
  `version` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `modules_name_customisations` (
  id INT NOT NULL AUTO_INCREMENT,
  `custom_name` VARCHAR(255) NULL,
  `mimeto_module_id` INT NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `non_conformance_report` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `non_conformance_report_state` VARCHAR(255) NULL,
  `non_conformance_report_state_type_id` INT NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `non_conformance_report_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `non_conformance_report_id` INT NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `notification_entities` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_on` DATETIME NULL,
  `entity_type` INT NULL,
  `modified_on` DATETIME NULL,
  `module_id` INT NULL,
  `status` INT NULL,
  `variables` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `notification_queue` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `event_json` TEXT NULL,
  `event_name` VARCHAR(255) NULL,
  `last_error` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `org_id` INT NULL,
  `processed_on` DATETIME NULL,
  `queue_status` INT NULL,
  `retry_count` INT NULL,
  `scheduled_for` DATETIME NULL,
  `status` INT NULL,
  `topic_name` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `notification_sounds` (
  id INT NOT NULL AUTO_INCREMENT,
  `channel_type` VARCHAR(255) NULL,
  `file_name` VARCHAR(255) NULL,
  `name` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `notification_templates` (
  id INT NOT NULL AUTO_INCREMENT,
  `body` TEXT NULL,
  `channel` VARCHAR(255) NULL,
  `created_on` DATETIME NULL,
  `description` TEXT NULL,
  `entity_type` INT NULL,
  `event_type` VARCHAR(255) NULL,
  `html_preview` TEXT NULL,
  `jsreport_template_id` INT NULL,
  `local_file_path` VARCHAR(255) NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `provider` VARCHAR(255) NULL,
  `provider_template_sid` TEXT NULL,
  `status` INT NULL,
  `subject` VARCHAR(255) NULL,
  `variables` VARCHAR(255) NULL,
  `version` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `notifications` (
  id INT NOT NULL AUTO_INCREMENT,
  `created` DATETIME NULL,
  `description` TEXT NULL,
  `file_type` VARCHAR(255) NULL,
  `file_url` VARCHAR(255) NULL,
  `link_url` VARCHAR(255) NULL,
  `modified` DATETIME NULL,
  `notification_deliver_type` INT NULL,
  `notification_status` INT NULL,
  `notification_type` INT NULL,
  `organisation_id` INT NULL,
  `owner_id` INT NULL,
  `schedule_time` DATETIME NULL,
  `scheduled_time` DATETIME NULL,
  `status` INT NULL,
  `video_url` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `org_invoice_details` (
  id INT NOT NULL AUTO_INCREMENT,
  `item_name` VARCHAR(255) NULL,
  `org_invoice_id` BIGINT NULL,
  `price` DOUBLE NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `org_invoices` (
  id INT NOT NULL AUTO_INCREMENT,
  `appointment_id` INT NULL,
  `created_on` DATETIME NULL,
  `currency_code` VARCHAR(255) NULL,
  `due_date` DATETIME NULL,
  `incident_id` INT NULL,
  `invoice_number` VARCHAR(255) NULL,
  `invoice_status` INT NULL,
  `organisation_id` INT NULL,
  `paid_on` DATETIME NULL,
  `payment_reference_number` VARCHAR(255) NULL,
  `payment_type` INT NULL,
  `total_amount` DOUBLE NULL,
  `updated_by` INT NULL,
  `updated_on` DATETIME NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `org_module_association_configs` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `check_id` VARCHAR(255) NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `is_primary_association` TINYINT(1) NULL,
  `label` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `section_id` INT NULL,
  `source_module_id` INT NULL,
  `status` INT NULL,
  `target_module_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `org_module_jsreport_templates` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `file_extension` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `module_id` INT NULL,
  `organisation_id` INT NULL,
  `section_id` INT NULL,
  `status` INT NULL,
  `template_id` VARCHAR(255) NULL,
  `template_name` TEXT NULL,
  `template_usage` TEXT NULL,
  `template_version` TEXT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `org_module_lifecycle_configs` (
  id INT NOT NULL AUTO_INCREMENT,
  `auto_close_enabled` TINYINT(1) NULL,
  `auto_close_from_state_type_id` INT NULL,
  `auto_close_to_state_type_id` INT NULL,
  `auto_close_trigger` VARCHAR(255) NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `max_renewals` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `module_id` INT NULL,
  `organisation_id` INT NULL,
  `renewal_enabled` TINYINT(1) NULL,
  `renewal_window_days` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `org_module_trigger_configs` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_type` VARCHAR(255) NULL,
  `condition_check_id` VARCHAR(255) NULL,
  `condition_operator` VARCHAR(255) NULL,
  `condition_section_id` INT NULL,
  `condition_value` VARCHAR(255) NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `enable_reverse_association` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `reverse_check_id` VARCHAR(255) NULL,
  `reverse_section_id` INT NULL,
  `source_module_id` INT NULL,
  `source_module_type_id` INT NULL,
  `status` INT NULL,
  `target_module_id` INT NULL,
  `target_module_type_id` INT NULL,
  `trigger_event` VARCHAR(255) NULL,
  `trigger_from_status_id` VARCHAR(255) NULL,
  `trigger_to_status_id` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `org_module_trigger_field_mappings` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `source_check_id` VARCHAR(255) NULL,
  `source_db_column` VARCHAR(255) NULL,
  `source_section_id` INT NULL,
  `source_static_value` VARCHAR(255) NULL,
  `source_type` VARCHAR(255) NULL,
  `status` INT NULL,
  `target_check_id` VARCHAR(255) NULL,
  `target_db_column` VARCHAR(255) NULL,
  `target_section_id` INT NULL,
  `target_type` VARCHAR(255) NULL,
  `trigger_config_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `org_module_trigger_status_mappings` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `source_state_type_id` INT NULL,
  `status` INT NULL,
  `target_state_type_id` INT NULL,
  `trigger_config_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `org_module_trigger_target_mappings` (
  id INT NOT NULL AUTO_INCREMENT,
  `organisation_id` INT NULL,
  `source_module_id` INT NULL,
  `status` INT NULL,
  `target_module_ids` TEXT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `organisation_company_types` (
  id INT NOT NULL AUTO_INCREMENT,
  `company_type` VARCHAR(255) NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `organisation_dashboard_access` (
  id INT NOT NULL AUTO_INCREMENT,
  `granted_on` DATETIME NULL,
  `master_dashboard_id` INT NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `organisation_designations` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `description` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `organisation_divisions` (
  id INT NOT NULL AUTO_INCREMENT,
  `anonymous_reporting` TINYINT(1) NULL,
  `assets_enabled` INT NULL,
  `assigned_to` INT NULL,
  `created_at` DATETIME NULL,
  `division_name` VARCHAR(255) NULL,
  `dup_det_location_proximity` INT NULL,
  `dup_det_timeframe` INT NULL,
  `duplicate_detection` TINYINT(1) NULL,
  `escalate_after` INT NULL,
  `incidents_in_geofence_only` TINYINT(1) NULL,
  `media_enabled` TINYINT(1) NULL,
  `modified_at` DATETIME NULL,
  `organisation_id` INT NULL,
  `permit_all_app_users` TINYINT(1) NULL,
  `permit_all_field_staff` TINYINT(1) NULL,
  `preferred_emails` VARCHAR(255) NULL,
  `preferred_phone_numbers` VARCHAR(255) NULL,
  `short_code` VARCHAR(255) NULL,
  `status` INT NULL,
  `users_enabled` TINYINT(1) NULL,
  `whatsapp_to_app_users` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `organisation_faculties` (
  id INT NOT NULL AUTO_INCREMENT,
  `faculty_name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `organisation_field_staff` (
  id INT NOT NULL AUTO_INCREMENT,
  `organisation_id` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `organisation_grid_filter_preferences` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `organisation_grid_filter_preferences_lookup` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `mimeto_module_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_filter_preferences_id` INT NULL,
  `preference_name` VARCHAR(255) NULL,
  `preferences_json` TEXT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `organisation_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `commented_by` INT NULL,
  `comments` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `organisation_mimeto_role` (
  id INT NOT NULL AUTO_INCREMENT,
  `mimeto_role_id` INT NULL,
  `organisation_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `organisation_mimeto_role_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `comment` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `entity_type` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `organisation_modules` (
  id INT NOT NULL AUTO_INCREMENT,
  `is_mandatory` INT NULL,
  `is_visible` INT NULL,
  `module_flags_description` TEXT NULL,
  `modules` VARCHAR(255) NULL,
  `position` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `organisation_owners` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `updated_by` INT NULL,
  `updated_on` DATETIME NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `organisation_ppe_items` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `item_description` TEXT NULL,
  `item_name` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `return_period_days` INT NULL,
  `return_period_months` INT NULL,
  `return_period_years` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `organisation_preferences` (
  id INT NOT NULL AUTO_INCREMENT,
  `enable_summary_email` TINYINT(1) NULL,
  `org_id` INT NULL,
  `page_flags` TEXT NULL,
  `preferences` TEXT NULL,
  `user_password_retention_days` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `organisation_sections` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `description` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `organisation_settings` (
  id INT NOT NULL AUTO_INCREMENT,
  `additional_settings` TEXT NULL,
  `audio_duration` INT NULL,
  `audio_size` DOUBLE NULL,
  `created` DATETIME NULL,
  `file_size` DOUBLE NULL,
  `image_size` DOUBLE NULL,
  `modified` DATETIME NULL,
  `organisation_id` INT NULL,
  `user_consent_required` TINYINT(1) NULL,
  `video_duration` INT NULL,
  `video_size` DOUBLE NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `organisations` (
  id INT NOT NULL AUTO_INCREMENT,
  `address` TEXT NULL,
  `allow_portal_user_creation` TINYINT(1) NULL,
  `allow_sms` TINYINT(1) NULL,
  `calendar_config` TEXT NULL,
  `call_out` TINYINT(1) NULL,
  `can_resolve_incidents` TINYINT(1) NULL,
  `center` GEOMETRY NULL,
  `created_at` DATETIME NULL,
  `default_company_id` INT NULL,
  `division` VARCHAR(255) NULL,
  `email` VARCHAR(255) NULL,
  `enable_assigned_to` TINYINT(1) NULL,
  `enable_payments` TINYINT(1) NULL,
  `enable_severity` TINYINT(1) NULL,
  `feed_status` TINYINT(1) NULL,
  `geo_fence` GEOMETRY NULL,
  `geofencing_buffer_distance_meters` INT NULL,
  `industry_type_id` INT NULL,
  `invoice_id` INT NULL,
  `is_close_organisation` TINYINT(1) NULL,
  `is_incident_closed` TINYINT(1) NULL,
  `last_login_at` DATETIME NULL,
  `modified_at` DATETIME NULL,
  `organisation_banner` VARCHAR(255) NULL,
  `organisation_icon` VARCHAR(255) NULL,
  `organisation_name` VARCHAR(255) NULL,
  `organisation_uid` VARCHAR(255) NULL,
  `owner_id` INT NULL,
  `paypal_email` VARCHAR(255) NULL,
  `preferred_emails` VARCHAR(255) NULL,
  `severity_config` TEXT NULL,
  `short_code` VARCHAR(255) NULL,
  `status` INT NULL,
  `sub_domain` VARCHAR(255) NULL,
  `tenant_id` INT NULL,
  `timezone_id` INT NULL,
  `user_id` INT NULL,
  `verification_status` INT NULL,
  `visibility` TINYINT(1) NULL,
  `zoom_level` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `otps` (
  id INT NOT NULL AUTO_INCREMENT,
  `country_code` VARCHAR(255) NULL,
  `created` DATETIME NULL,
  `expires_on` DATETIME NULL,
  `mobile_number` VARCHAR(255) NULL,
  `otp` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `package_discounts` (
  id INT NOT NULL AUTO_INCREMENT,
  `discount_percentage` INT NULL,
  `min_qty` INT NULL,
  `package_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `package_features` (
  id INT NOT NULL AUTO_INCREMENT,
  `enabled` TINYINT(1) NULL,
  `feature_id` INT NULL,
  `feature_threshold` VARCHAR(255) NULL,
  `package_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `packages` (
  id INT NOT NULL AUTO_INCREMENT,
  `name` VARCHAR(255) NULL,
  `price_per_month_gbp` DOUBLE NULL,
  `price_per_month_inr` DOUBLE NULL,
  `price_per_month_usd` DOUBLE NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `password_reset_tokens` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `expires_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `notification_medium` INT NULL,
  `org_id` INT NULL,
  `organisation_name` VARCHAR(255) NULL,
  `reset_on` DATETIME NULL,
  `reset_status` INT NULL,
  `status` INT NULL,
  `token` VARCHAR(255) NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `periodic_health_checkup_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `commented_by` INT NULL,
  `comments` TEXT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `entity_type` VARCHAR(50) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);
-- PeriodicHealthCheckupRepo writes and reads the entity type by its name (HealthCheckupEntityType).
ALTER TABLE periodic_health_checkup_history MODIFY COLUMN entity_type VARCHAR(50) NULL;

CREATE TABLE IF NOT EXISTS `permit_definitions` (
  id INT NOT NULL AUTO_INCREMENT,
  `description` TEXT NULL,
  `document_type_id` INT NULL,
  `issuing_authority` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `permit_number` VARCHAR(255) NULL,
  `recipient_of_permit` VARCHAR(255) NULL,
  `size_category` VARCHAR(255) NULL,
  `special_work_permit` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `permit_to_work` (
  id INT NOT NULL AUTO_INCREMENT,
  `approved_by` INT NULL,
  `approved_on` DATETIME NULL,
  `approver_assigned_to` INT NULL,
  `closure_requested_by` INT NULL,
  `closure_requested_on` DATETIME NULL,
  `company_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `department_id` INT NULL,
  `is_online` INT NULL,
  `is_uninterrupted_work` TINYINT(1) NULL,
  `issued_by` INT NULL,
  `issued_on` DATETIME NULL,
  `issuer_assigned_to` INT NULL,
  `last_pending_notification_sent_on` DATETIME NULL,
  `lat` DOUBLE NULL,
  `latest_extension_uid` VARCHAR(255) NULL,
  `long` DECIMAL(18,4) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `no_of_workers` INT NULL,
  `organisation_id` INT NULL,
  `ptw_end_date` DATETIME NULL,
  `ptw_end_time` TIME NULL,
  `ptw_start_date` DATETIME NULL,
  `ptw_start_time` TIME NULL,
  `ptw_status` INT NULL,
  `ptw_uid` VARCHAR(255) NULL,
  `ptw_version` INT NULL,
  `reference_permit_no` VARCHAR(255) NULL,
  `requested_by` INT NULL,
  `requested_on` DATETIME NULL,
  `reviewed_by` INT NULL,
  `reviewed_on` DATETIME NULL,
  `reviewer_assigned_to` INT NULL,
  `scope_of_work` VARCHAR(255) NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `status_updated_on` DATETIME NULL,
  `tools_used` VARCHAR(255) NULL,
  `work_description` TEXT NULL,
  `work_location` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `permit_to_work_activity` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `lat` DOUBLE NULL,
  `long` DECIMAL(18,4) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `ptw_activity_status` VARCHAR(255) NULL,
  `ptw_extension_id` INT NULL,
  `ptw_id` INT NULL,
  `ptw_validation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `permit_to_work_job_types` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `job_type_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `permit_to_work_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `pmc_checks_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `pmc_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `pmc_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `due_date` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `pmc_state` VARCHAR(255) NULL,
  `pmc_state_type_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ppe_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `comments` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `entity_type` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ppe_issuance_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `ppe_issuance_v2_state` VARCHAR(255) NULL,
  `ppe_issuance_v2_state_type_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ppe_issuance_v2_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `ppe_issuance_v2_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ppe_issue_attachments` (
  id INT NOT NULL AUTO_INCREMENT,
  `attachment_type` VARCHAR(50) NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `entity_type` INT NULL,
  `file_path` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `ppe_issue_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ppe_issued_items` (
  id INT NOT NULL AUTO_INCREMENT,
  `ppe_due_date` DATETIME NULL,
  `ppe_issue_id` INT NULL,
  `ppe_item_comments` TEXT NULL,
  `ppe_item_id` INT NULL,
  `ppe_item_issued_at` DATETIME NULL,
  `ppe_variant` VARCHAR(255) NULL,
  `returned_on` DATETIME NULL,
  `returned_status` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ppe_issues` (
  id INT NOT NULL AUTO_INCREMENT,
  `collected_by` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `issue_status` INT NULL,
  `issued_by` INT NULL,
  `issued_to` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `ppe_status_id` INT NULL,
  `ppe_uid` VARCHAR(255) NULL,
  `ptw_id` INT NULL,
  `returned_by` INT NULL,
  `returned_on` DATETIME NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ppe_item_sites` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `ppe_item_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ppe_items` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `ppe_items_state` VARCHAR(255) NULL,
  `ppe_items_state_type_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ppe_items_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `ppe_items_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ppe_org_statuses` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `position` INT NULL,
  `status` INT NULL,
  `status_display_name` VARCHAR(255) NULL,
  `status_name` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ppe_status_actions` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `ppe_id` INT NULL,
  `ppe_status_id` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `pre_startup_safety_review_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `pssr_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `pre_startup_safety_reviews` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `department_id` INT NULL,
  `location` VARCHAR(255) NULL,
  `moc_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `pssr_state` VARCHAR(255) NULL,
  `pssr_state_type_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `precast_column_registry` (
  id INT NOT NULL AUTO_INCREMENT,
  `column_class` VARCHAR(255) NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `data_type` VARCHAR(255) NULL,
  `element_type` VARCHAR(255) NULL,
  `key` VARCHAR(255) NULL,
  `label` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `org_id` INT NULL,
  `sort_order` VARCHAR(255) NULL,
  `status` INT NULL,
  `visible` TINYINT(1) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `precast_elements` (
  id INT NOT NULL AUTO_INCREMENT,
  `casted_date` DATETIME NULL,
  `casting_remarks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `custom_attrs` VARCHAR(255) NULL,
  `dispatch_date` DATETIME NULL,
  `dispatch_remarks` TEXT NULL,
  `element_type` VARCHAR(255) NULL,
  `erection_date` DATETIME NULL,
  `erection_remarks` TEXT NULL,
  `full_id` VARCHAR(255) NULL,
  `grade` VARCHAR(255) NULL,
  `length` INT NULL,
  `level` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `org_id` INT NULL,
  `plan_cast_date` DATETIME NULL,
  `plan_dispatch_date` DATETIME NULL,
  `planned_erection_date` DATETIME NULL,
  `pour` VARCHAR(255) NULL,
  `project_id` INT NULL,
  `sd_id` VARCHAR(255) NULL,
  `status` INT NULL,
  `thickness` INT NULL,
  `tonnage_mt` DECIMAL(18,4) NULL,
  `tower_id` INT NULL,
  `unique_id` VARCHAR(255) NULL,
  `vol_m3` DECIMAL(18,4) NULL,
  `width` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `preventive_maintenance` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `due_date` DATETIME NULL,
  `maintenance_state` VARCHAR(255) NULL,
  `maintenance_state_type_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `preventive_maintenance_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `maintenance_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `process_lists` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `process_name` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `projects` (
  id INT NOT NULL AUTO_INCREMENT,
  `project_name` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `pssr_approvers` (
  id INT NOT NULL AUTO_INCREMENT,
  `is_approved` TINYINT(1) NULL,
  `pssr_id` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `pssr_organisation_statuses` (
  id INT NOT NULL AUTO_INCREMENT,
  `name` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `pssr_requests` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `status_id` INT NULL,
  department_id INT NULL,
  modified_by INT NULL,
  modified_on DATETIME NULL,
  initiated_by INT NULL,
  location VARCHAR(255) NULL,
  uid VARCHAR(100) NULL,
  moc_id INT NULL,
  due_date DATETIME NULL,
  created_by INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_check_configuration` (
  id INT NOT NULL AUTO_INCREMENT,
  `check_configuration` TEXT NULL,
  `check_id` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_check_options` (
  id INT NOT NULL AUTO_INCREMENT,
  `check_id` VARCHAR(255) NULL,
  `option_text` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `permit_to_work_checks` TEXT NULL,
  `permit_to_work_id` INT NULL,
  `ptw_closure_checks` TEXT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_closure_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `check_type` VARCHAR(255) NULL,
  `check_type_value` VARCHAR(255) NULL,
  `closure_check` VARCHAR(255) NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `is_mandatory` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_comment_attachments` (
  id INT NOT NULL AUTO_INCREMENT,
  `attachment_type` VARCHAR(50) NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `path` VARCHAR(255) NULL,
  `ptw_history_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_companies` (
  id INT NOT NULL AUTO_INCREMENT,
  `address` TEXT NULL,
  `batch_id` INT NULL,
  `company_name` VARCHAR(255) NULL,
  `company_type_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `is_active` TINYINT(1) NULL,
  `organisation_id` INT NULL,
  `other_details` TEXT NULL,
  `short_code` VARCHAR(255) NULL,
  `status` INT NULL,
  `updated_by` INT NULL,
  `updated_on` DATETIME NULL,
  `website` VARCHAR(255) NULL,
  `ParticipantCount` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_company_users` (
  id INT NOT NULL AUTO_INCREMENT,
  `company_name` VARCHAR(255) NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `ptw_id` INT NULL,
  `status` INT NULL,
  `user_email` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_configuration_sites` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `ptw_configuration_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_configurations` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `job_type_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `ptw_config` TEXT NULL,
  `site_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_extension_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `check` VARCHAR(255) NULL,
  `check_type` VARCHAR(255) NULL,
  `check_type_value` VARCHAR(255) NULL,
  `created_on` DATETIME NULL,
  `is_mandatory` INT NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `comments` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `entity_type` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `permit_to_work_id` INT NULL,
  `ptw_status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_inspections` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `inspection_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `ptw_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_job_type_companies` (
  id INT NOT NULL AUTO_INCREMENT,
  `company_id` INT NULL,
  `ptw_job_type_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_job_type_section` (
  id INT NOT NULL AUTO_INCREMENT,
  `job_type_id` INT NULL,
  `section_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_job_types` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_on` DATETIME NULL,
  `document_number` VARCHAR(255) NULL,
  `job_type` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `short_code` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_organisation_preference` (
  id INT NOT NULL AUTO_INCREMENT,
  `enable_auto_close` TINYINT(1) NULL,
  `enable_auto_suspend` TINYINT(1) NULL,
  `enable_auto_updates` TINYINT(1) NULL,
  `enable_ptw_daily_summary_mail` TINYINT(1) NULL,
  `organisation_id` INT NULL,
  `ptw_preferences` TEXT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_organisation_shifts` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `shift_end_time` DATETIME NULL,
  `shift_name` VARCHAR(255) NULL,
  `shift_start_time_hours` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_section_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `check` VARCHAR(255) NULL,
  `check_type` VARCHAR(255) NULL,
  `check_type_value` VARCHAR(255) NULL,
  `created_on` DATETIME NULL,
  `is_mandatory` INT NULL,
  `job_type_id` INT NULL,
  `section_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_sections` (
  id INT NOT NULL AUTO_INCREMENT,
  `allow_attachments` TINYINT(1) NULL,
  `created_on` DATETIME NULL,
  `file_upload_control` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `rank` INT NULL,
  `section_name` VARCHAR(255) NULL,
  `section_type` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_statuses` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `display_name` VARCHAR(255) NULL,
  `level` VARCHAR(255) NULL,
  `name` VARCHAR(255) NULL,
  `position` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_tertiary_status_users` (
  id INT NOT NULL AUTO_INCREMENT,
  `approver_assigned_to` INT NULL,
  `company_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `duration` INT NULL,
  `extension_checks` TEXT NULL,
  `extension_uid` VARCHAR(255) NULL,
  `issuer_assigned_to` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `ptw_end_date` DATETIME NULL,
  `ptw_end_time` TIME NULL,
  `ptw_id` INT NULL,
  `rejection_reason` TEXT NULL,
  `reviewer_assigned_to` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_user_job_designations` (
  id INT NOT NULL AUTO_INCREMENT,
  `job_designation_id` INT NULL,
  `organisation_id` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_user_job_types` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `job_type_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_users_involved` (
  id INT NOT NULL AUTO_INCREMENT,
  `country_code` VARCHAR(255) NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `mobile_number` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `ptw_id` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  `validation_id` INT NULL,
  `worker_name` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ptw_validations` (
  id INT NOT NULL AUTO_INCREMENT,
  `approved_by` INT NULL,
  `approved_on` DATETIME NULL,
  `approver_assigned_to` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `issued_by` INT NULL,
  `issued_on` DATETIME NULL,
  `issuer_assigned_to` INT NULL,
  `ptw_data` TEXT NULL,
  `ptw_id` INT NULL,
  `ptw_previous_data` TEXT NULL,
  `rejected_by` INT NULL,
  `rejected_on` DATETIME NULL,
  `rejection_reason` TEXT NULL,
  `requested_by` INT NULL,
  `requested_on` DATETIME NULL,
  `updated_by` INT NULL,
  `updated_on` DATETIME NULL,
  `validation_status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `push_notification_delivery_log` (
  id INT NOT NULL AUTO_INCREMENT,
  `alratec_notification_id` BIGINT NULL,
  `check_count` INT NULL,
  `created_on` DATETIME NULL,
  `delivery_status` VARCHAR(255) NULL,
  `is_resolved` TINYINT(1) NULL,
  `modified_on` DATETIME NULL,
  `user_device_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `pwa_default_courses` (
  id INT NOT NULL AUTO_INCREMENT,
  `course_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `org_id` INT NULL,
  `role_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `training_batch_id` INT NULL,
  `user_type` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `pwa_qrcode_default_roles` (
  id INT NOT NULL AUTO_INCREMENT,
  `mimeto_role_id` INT NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `pwa_qrcode_ticket_categories` (
  id INT NOT NULL AUTO_INCREMENT,
  `division_id` INT NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `quality_management_checks_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `quality_management_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `quality_management_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `quality_management_state` VARCHAR(255) NULL,
  `quality_management_state_type_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `r10` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `r10_state` VARCHAR(255) NULL,
  `r10_state_type_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `r10_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `r10_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `r11` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `r11_state` VARCHAR(255) NULL,
  `r11_state_type_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `r11_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `r11_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `r12` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `r12_state` VARCHAR(255) NULL,
  `r12_state_type_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `r12_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `r12_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `r5` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `r5_state` VARCHAR(255) NULL,
  `r5_state_type_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `r5_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `r5_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `r6` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `r6_state` VARCHAR(255) NULL,
  `r6_state_type_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `r6_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `r6_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `r7` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `r7_state` VARCHAR(255) NULL,
  `r7_state_type_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `r7_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `r7_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `r8` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `r8_state` VARCHAR(255) NULL,
  `r8_state_type_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `r8_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `r8_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `r9` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `r9_state` VARCHAR(255) NULL,
  `r9_state_type_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `r9_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `r9_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `renewal_reminders` (
  id INT NOT NULL AUTO_INCREMENT,
  `created` DATETIME NULL,
  `organisation_id` INT NULL,
  `renewal_days_left` VARCHAR(255) NULL,
  `user_email` VARCHAR(255) NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `report_checks_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `reports_v2_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `reports_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `reports_v2_state` VARCHAR(255) NULL,
  `reports_v2_state_type_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `risk_assessment_activities` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `department_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `type_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `risk_assessment_activity_subactivity` (
  id INT NOT NULL AUTO_INCREMENT,
  `activity_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `sub_activity_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `risk_assessment_activity_types` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `risk_assessment_approvers` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `is_approved` TINYINT(1) NULL,
  `level_of_approver` VARCHAR(255) NULL,
  `mimeto_role_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `risk_assessment_id` INT NULL,
  `sequence` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `risk_assessment_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `activity_id` INT NULL,
  `config_checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `risk_assessment_id` INT NULL,
  `status` INT NULL,
  `sub_activity_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `risk_assessment_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `commented_by` INT NULL,
  `comments` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `entity_type` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `risk_assessment_reminder_status` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_on` DATETIME NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `reminder_id` INT NULL,
  `reminder_status` INT NULL,
  `reminder_trigger_date` DATETIME NULL,
  `risk_assessment_id` INT NULL,
  `triggered_on` DATETIME NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `risk_assessment_reminders` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `days` INT NULL,
  `email` VARCHAR(255) NULL,
  `hours` INT NULL,
  `minutes` INT NULL,
  `modified_on` DATETIME NULL,
  `notification` TINYINT(1) NULL,
  `organisation_id` INT NULL,
  `reminder_time` DATETIME NULL,
  `risk_assessment_id` INT NULL,
  `risk_assessment_uid` VARCHAR(255) NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  `whatsapp` TINYINT(1) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `risk_assessment_statuses` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `past_tense_name` VARCHAR(255) NULL,
  `position` INT NULL,
  `status` INT NULL,
  `status_description` TEXT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `risk_assessment_subactivities` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `type_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `risk_assessment_tasks` (
  id INT NOT NULL AUTO_INCREMENT,
  `risk_assessment_id` INT NULL,
  `status` INT NULL,
  `task_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `risk_assessment_transition_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `org_id` INT NULL,
  `risk_assessment_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `risk_assessment_type_activities` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `risk_assessment_activity_id` INT NULL,
  `risk_assessment_type_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `risk_assessment_type_sites` (
  id INT NOT NULL AUTO_INCREMENT,
  `risk_assessment_type_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `risk_assessment_types` (
  id INT NOT NULL AUTO_INCREMENT,
  `configuration` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `risk_score_max_limit` INT NULL,
  `short_code` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `risk_assessments` (
  id INT NOT NULL AUTO_INCREMENT,
  `aspect_impact_risk_assessment_id` INT NULL,
  `company_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `department_id` INT NULL,
  `document_number` VARCHAR(255) NULL,
  `due_date` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `next_revision_date` DATETIME NULL,
  `organisation_id` INT NULL,
  `revision_number` DECIMAL(18,4) NULL,
  `risk_assessment_status_id` INT NULL,
  `risk_assessment_type_id` INT NULL,
  `risk_score` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `title` VARCHAR(255) NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `safety_alerts` (
  id INT NOT NULL AUTO_INCREMENT,
  `alert_state` VARCHAR(255) NULL,
  `category_id` INT NULL,
  `created_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  uid VARCHAR(255) NULL,
  description TEXT NULL,
  alert_state_type_id INT NULL,
  reported_by INT NULL,
  is_anonymous TINYINT(1) NOT NULL DEFAULT 0,
  alert_timestamp DATETIME NULL,
  due_date DATETIME NULL,
  checks LONGTEXT NULL,
  modified_on DATETIME NULL,
  created_by INT NULL,
  modified_by INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `safety_committee_meeting` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `safety_committee_meeting_state` VARCHAR(255) NULL,
  `safety_committee_meeting_state_type_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `safety_committee_meeting_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `safety_committee_meeting_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `safety_kaizen_approvers` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_date` DATETIME NULL,
  `is_approved` TINYINT(1) NULL,
  `level_of_approver` VARCHAR(255) NULL,
  `mimeto_role_id` INT NULL,
  `safety_kaizen_id` INT NULL,
  `safety_kaizen_status_id` INT NULL,
  `sequence` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `safety_kaizen_categories` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_name` VARCHAR(255) NULL,
  `configuration` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `short_code` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `safety_kaizen_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `safety_kaizen_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `safety_kaizen_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `comments` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `entity_type` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  `status_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `safety_kaizen_organisation_statuses` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `past_tense_name` VARCHAR(255) NULL,
  `position` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `safety_kaizen_reminders` (
  id INT NOT NULL AUTO_INCREMENT,
  `days` INT NULL,
  `email` VARCHAR(255) NULL,
  `hours` INT NULL,
  `minutes` INT NULL,
  `notification` TINYINT(1) NULL,
  `reminder_time` DATETIME NULL,
  `safety_kaizen_id` INT NULL,
  `safety_kaizen_uid` VARCHAR(255) NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  `whatsapp` TINYINT(1) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `safety_kaizen_requests` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `department_id` INT NULL,
  `description` TEXT NULL,
  `due_date` DATETIME NULL,
  `initiated_by` INT NULL,
  `location` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `position` INT NULL,
  `safety_kaizen_status_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `status_id` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `safety_kaizen_site_categories` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_on` DATETIME NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `section_departments` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `department_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `section_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `section_sites` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `section_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `signature_configuration` (
  id INT NOT NULL AUTO_INCREMENT,
  `signature_check_id` INT NULL,
  `signature_check_type` VARCHAR(255) NULL,
  `signature_configuration` TEXT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `site_images` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `filepath` VARCHAR(255) NULL,
  `height` INT NULL,
  `image_order` INT NULL,
  `site_id` INT NULL,
  `width` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `site_markers` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_on` DATETIME NULL,
  `site_image_id` INT NULL,
  `x_coord` DECIMAL(18,4) NULL,
  `y_coord` DECIMAL(18,4) NULL,
  `entityId` INT NULL,
  `entityType` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `site_module_association` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_on` DATETIME NULL,
  `module_id` INT NULL,
  `module_type_id` INT NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `updated_on` DATETIME NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `site_notification_roles` (
  id INT NOT NULL AUTO_INCREMENT,
  `role_id` INT NULL,
  `site_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `sites` (
  id INT NOT NULL AUTO_INCREMENT,
  `address` TEXT NULL,
  `city` VARCHAR(255) NULL,
  `country_id` INT NULL,
  `created_at` DATETIME NULL,
  `facility` VARCHAR(255) NULL,
  `lga` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `site_code` VARCHAR(255) NULL,
  `state` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `sites_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `comments` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `entity_type` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `skill_levels` (
  id INT NOT NULL AUTO_INCREMENT,
  `color` VARCHAR(255) NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `description` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `rank` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `skills` (
  id INT NOT NULL AUTO_INCREMENT,
  `category` VARCHAR(255) NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `description` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `short_code` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `suggestions` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_on` DATETIME NULL,
  `department` VARCHAR(255) NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `phone_number` VARCHAR(255) NULL,
  `site` VARCHAR(255) NULL,
  `status` INT NULL,
  `suggestion` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `task_assets` (
  id INT NOT NULL AUTO_INCREMENT,
  `asset_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  `task_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `task_assignees` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `task_id` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `task_categories` (
  id INT NOT NULL AUTO_INCREMENT,
  `assets_enabled` INT NULL,
  `category_description` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `created_source` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `short_code` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `task_category_asset_type` (
  id INT NOT NULL AUTO_INCREMENT,
  `asset_type_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  `task_category_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `task_category_locations` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_on` DATETIME NULL,
  `location_id` INT NULL,
  `status` INT NULL,
  `task_category_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `task_checklist_options` (
  id INT NOT NULL AUTO_INCREMENT,
  `checklist_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `display_order` INT NULL,
  `label` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `task_checklist_response_answers` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `option_id` INT NULL,
  `response_id` INT NULL,
  `text_value` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `task_checklist_responses` (
  id INT NOT NULL AUTO_INCREMENT,
  `checklist_id` INT NULL,
  `task_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `task_checklists` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `display_order` INT NULL,
  `is_mandatory` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `multi_select` TINYINT(1) NULL,
  `no_of_options` INT NULL,
  `options` VARCHAR(255) NULL,
  `question` TEXT NULL,
  `question_type` TEXT NULL,
  `status` INT NULL,
  `task_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `task_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `commented_by` INT NULL,
  `comments` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `entity_type` INT NULL,
  `is_reopen_comment` TINYINT(1) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `task_reminder_status` (
  id INT NOT NULL AUTO_INCREMENT,
  `completed_on` DATETIME NULL,
  `created_on` DATETIME NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `reminder_status` INT NULL,
  `task_id` INT NULL,
  `task_reminder_date` DATETIME NULL,
  `task_reminder_id` INT NULL,
  `triggered_on` DATETIME NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `task_reminders` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `days` INT NULL,
  `email` VARCHAR(255) NULL,
  `hours` INT NULL,
  `minutes` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `notification` TINYINT(1) NULL,
  `organisation_id` INT NULL,
  `parent_uid` VARCHAR(255) NULL,
  `reminder_time` DATETIME NULL,
  `status` INT NULL,
  `task_id` INT NULL,
  `user_id` INT NULL,
  `whatsapp` TINYINT(1) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `task_status_users` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `task_id` INT NULL,
  `task_status_id` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `task_statuses` (
  id INT NOT NULL AUTO_INCREMENT,
  `closable_status` VARCHAR(255) NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `past_tense_name` VARCHAR(255) NULL,
  `status` INT NULL,
  `v_status` TINYINT(1) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `tasks` (
  id INT NOT NULL AUTO_INCREMENT,
  `assigned_on` DATETIME NULL,
  `category_id` INT NULL,
  `closable_status_on` DATETIME NULL,
  `closed_on` DATETIME NULL,
  `company_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `created_source` VARCHAR(255) NULL,
  `due_date` DATETIME NULL,
  `escalation_notification_sent_on` DATETIME NULL,
  `extensions_requested` INT NULL,
  `mimeto_module_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `parent_task_id` INT NULL,
  `pending_with` VARCHAR(255) NULL,
  `priority` INT NULL,
  `resolved_on` DATETIME NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `task_description` TEXT NULL,
  `task_status` INT NULL,
  `task_title` VARCHAR(255) NULL,
  `task_uid` VARCHAR(255) NULL,
  `validated_on` DATETIME NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `tasks_temporary` (
  id INT NOT NULL AUTO_INCREMENT,
  `assignees` VARCHAR(255) NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `due_date` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `parent_task_id` INT NULL,
  `priority` INT NULL,
  `status` INT NULL,
  `task_description` TEXT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `telmevo_lorvirio` (
  id INT NOT NULL AUTO_INCREMENT,
  `asset_id` INT NULL,
  `asset_uid` VARCHAR(255) NULL,
  `created_on` DATETIME NULL,
  `division_id` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `ticket_tasks` (
  id INT NOT NULL AUTO_INCREMENT,
  `assigned_by` INT NULL,
  `task_id` INT NULL,
  `ticket_id` INT NULL,
  `ticket_uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `timezones` (
  id INT NOT NULL AUTO_INCREMENT,
  `timezone_code` VARCHAR(255) NULL,
  `timezone_region` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `toolbox_talk` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `toolbox_talk_state` VARCHAR(255) NULL,
  `toolbox_talk_state_type_id` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `toolbox_talk_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `toolbox_talk_id` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `total_ptw_stats` (
  id INT NOT NULL AUTO_INCREMENT,
  `company_id` INT NULL,
  `created_on` DATETIME NULL,
  `location_id` INT NULL,
  `organisation_id` INT NULL,
  `total_ptws_created` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `training_attendance_qr_requests` (
  id INT NOT NULL AUTO_INCREMENT,
  `batch_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `decision_reason` TEXT NULL,
  `decision_status` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `participant_user_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `training_need_identification` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_on` DATETIME NULL,
  `end_date` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `start_date` DATETIME NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `training_need_identification_courses` (
  id INT NOT NULL AUTO_INCREMENT,
  `course_id` INT NULL,
  `organisation_id` INT NULL,
  `remarks` TEXT NULL,
  `status` INT NULL,
  `training_need_identification_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `training_need_identification_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `comment` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `entity_type` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `training_need_identification_roles` (
  id INT NOT NULL AUTO_INCREMENT,
  `mimeto_role_id` INT NULL,
  `status` INT NULL,
  `training_need_identification_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `training_nomination_courses` (
  id INT NOT NULL AUTO_INCREMENT,
  `course_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `nomination_id` INT NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `training_nomination_departments` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `department_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `nomination_id` INT NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `training_nomination_sites` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `nomination_id` INT NULL,
  `organisation_id` INT NULL,
  `past_tense_name` VARCHAR(255) NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `training_nomination_users` (
  id INT NOT NULL AUTO_INCREMENT,
  `course_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `nomination_id` INT NULL,
  `remarks` TEXT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `training_nominations` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `nomination_status_id` INT NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `training_need_identification_id` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `training_nominations_statuses` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `nomination_id` INT NULL,
  `organisation_id` INT NULL,
  `past_tense_name` VARCHAR(255) NULL,
  `position` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `training_tni_checks_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `tni_id` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `training_tni_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `tni_state` VARCHAR(255) NULL,
  `tni_state_type_id` INT NULL,
  `uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `usage_maintenance_mimeto_modules` (
  id INT NOT NULL AUTO_INCREMENT,
  `mimeto_module_id` INT NULL,
  `module_name` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_asset_types` (
  id INT NOT NULL AUTO_INCREMENT,
  `asset_type_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_associated_photos` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  `user_image_path` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_companies` (
  id INT NOT NULL AUTO_INCREMENT,
  `organisation_id` INT NULL,
  `ptw_company_id` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_dashboards` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `dashboard_name` VARCHAR(255) NULL,
  `dashboard_preference` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_departments` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `department_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_details_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `comments` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_devices` (
  id INT NOT NULL AUTO_INCREMENT,
  `created` DATETIME NULL,
  `deployment_channel` VARCHAR(255) NULL,
  `device_id` INT NULL,
  `device_type` INT NULL,
  `end_point` VARCHAR(255) NULL,
  `is_app_user` TINYINT(1) NULL,
  `is_telmevo` TINYINT(1) NULL,
  `manufacturer` VARCHAR(255) NULL,
  `model` VARCHAR(255) NULL,
  `owner_id` INT NULL,
  `serial` VARCHAR(255) NULL,
  `status` INT NULL,
  `subscription_arn` VARCHAR(255) NULL,
  `topic_arn` VARCHAR(255) NULL,
  `updated` TINYINT(1) NULL,
  `user_id` INT NULL,
  `uuid` VARCHAR(255) NULL,
  `version` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_grid_filter_preferences` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_grid_filter_preferences_lookup` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `mimeto_module_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_grid_filter_preferences_lookup_id` INT NULL,
  `preference_name` VARCHAR(255) NULL,
  `preferences_json` TEXT NULL,
  `status` INT NULL,
  `user_filter_preferences_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `app_version` VARCHAR(255) NULL,
  `created_by` INT NULL,
  `last_action_app` VARCHAR(255) NULL,
  `last_action_portal` VARCHAR(255) NULL,
  `last_login_ip` VARCHAR(255) NULL,
  `last_opened_app` DATETIME NULL,
  `last_signed_app` DATETIME NULL,
  `last_signed_portal` DATETIME NULL,
  `portal_version` VARCHAR(255) NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_images` (
  id INT NOT NULL AUTO_INCREMENT,
  `created` DATETIME NULL,
  `incident_id` INT NULL,
  `media_url` VARCHAR(255) NULL,
  `modified` DATETIME NULL,
  `status` INT NULL,
  `type` VARCHAR(255) NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_logins` (
  id INT NOT NULL AUTO_INCREMENT,
  `app_password` VARCHAR(255) NULL,
  `email` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `password` VARCHAR(255) NULL,
  `user_id` INT NULL,
  `user_uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_mimeto_role` (
  id INT NOT NULL AUTO_INCREMENT,
  `mimeto_role_id` INT NULL,
  `org_id` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_module_notification_preferences` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `is_notification_allowed` TINYINT(1) NULL,
  `mimeto_module_id` INT NULL,
  `modified_by` INT NULL,
  `org_id` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_module_notifications` (
  id INT NOT NULL AUTO_INCREMENT,
  created_by INT NULL,
  created_on DATETIME NULL,
  is_read TINYINT NOT NULL DEFAULT 0,
  modified_by INT NULL,
  modified_on DATETIME NULL,
  module_notification_id INT NOT NULL,
  notification_body TEXT NULL,
  organisation_id INT NOT NULL,
  status TINYINT NOT NULL DEFAULT 1,
  user_id INT NOT NULL,
  PRIMARY KEY (id),
  KEY ix_user_module_notifications_user (user_id, is_read),
  KEY ix_user_module_notifications_header (module_notification_id)
);

CREATE TABLE IF NOT EXISTS `user_module_type_mapping` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `is_active` TINYINT(1) NULL,
  `mimeto_role_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `module_id` INT NULL,
  `module_type_id` INT NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_notifications` (
  id INT NOT NULL AUTO_INCREMENT,
  `is_read` TINYINT(1) NULL,
  `notification_id` BIGINT NULL,
  `notification_status` INT NULL,
  `receiver_id` BIGINT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_organisation` (
  id INT NOT NULL AUTO_INCREMENT,
  `additional_qualifications` VARCHAR(255) NULL,
  `contract_expires_on` DATETIME NULL,
  `contract_started_on` DATETIME NULL,
  `created_at` DATETIME NULL,
  `created_date` DATETIME NULL,
  `exempt_from_geofencing` TINYINT(1) NULL,
  `is_active` TINYINT(1) NULL,
  `is_portal_user` TINYINT(1) NULL,
  `modified_at` DATETIME NULL,
  `organisation_id` INT NULL,
  `qr_code_pdf_path` VARCHAR(255) NULL,
  `qr_code_png_path` VARCHAR(255) NULL,
  `receive_all_ptw_notification` TINYINT(1) NULL,
  `role_id` INT NULL,
  `see_all_inspections` TINYINT(1) NULL,
  `see_all_ptws` TINYINT(1) NULL,
  `select_all_division` TINYINT(1) NULL,
  `select_all_division_field_staff` TINYINT(1) NULL,
  `send_notifications_on_checked_out` TINYINT(1) NULL,
  `show_all_incidents` TINYINT(1) NULL,
  `status` INT NULL,
  `user_creation_source` INT NULL,
  `user_id` INT NULL,
  `user_login_id` INT NULL,
  `user_type` VARCHAR(255) NULL,
  `verification_status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_password_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_on` DATETIME NULL,
  `password_hash` VARCHAR(255) NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_periodic_health_checkup` (
  id INT NOT NULL AUTO_INCREMENT,
  `checkup_data` TEXT NULL,
  `checkup_date` DATETIME NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `department_id` INT NULL,
  `health_checkup_type` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `org_id` INT NULL,
  `process_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_photos` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_on` DATETIME NULL,
  `media_url` VARCHAR(255) NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_push_notification_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `is_read` TINYINT(1) NULL,
  `message` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `module_id` INT NULL,
  `notification_type` INT NULL,
  `reference_id` INT NULL,
  `status` INT NULL,
  `title` VARCHAR(255) NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_registration_consents` (
  id INT NOT NULL AUTO_INCREMENT,
  `consent_status` INT NULL,
  `consented_on` DATETIME NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `message_sid` TEXT NULL,
  `message_text` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `notification_medium` INT NULL,
  `org_id` INT NULL,
  `reference_id` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_sections` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `modified_by` INT NULL,
  `organisation_id` INT NULL,
  `section_id` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_skills` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `notes` TEXT NULL,
  `organisation_id` INT NULL,
  `skill_id` INT NULL,
  `skill_level_id` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `user_skills_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `changed_by` INT NULL,
  `changed_on` DATETIME NULL,
  `new_level_name` VARCHAR(255) NULL,
  `new_skill_level_id` INT NULL,
  `notes` TEXT NULL,
  `old_level_name` VARCHAR(255) NULL,
  `old_skill_level_id` INT NULL,
  `organisation_id` INT NULL,
  `skill_id` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `users` (
  id INT NOT NULL AUTO_INCREMENT,
  `access_token` VARCHAR(255) NULL,
  `address` TEXT NULL,
  `anonymous_reporting` TINYINT(1) NULL,
  `app_uid_password_last_changed_on` DATETIME NULL,
  `azure_user_id` VARCHAR(255) NULL,
  `city` VARCHAR(255) NULL,
  `country` VARCHAR(255) NULL,
  `country_code` VARCHAR(255) NULL,
  `country_id` INT NULL,
  `created` DATETIME NULL,
  `date_of_birth` VARCHAR(255) NULL,
  `date_of_joining` DATETIME NULL,
  `department` VARCHAR(255) NULL,
  `designation_id` INT NULL,
  `display_name` VARCHAR(255) NULL,
  `email` VARCHAR(255) NULL,
  `emergency_contact_name` VARCHAR(255) NULL,
  `emergency_contact_number` VARCHAR(255) NULL,
  `employee_number` VARCHAR(255) NULL,
  `father_name` VARCHAR(255) NULL,
  `first_name` VARCHAR(255) NULL,
  `gender` INT NULL,
  `last_name` VARCHAR(255) NULL,
  `latitude` DECIMAL(18,4) NULL,
  `location` VARCHAR(255) NULL,
  `longitude` DECIMAL(18,4) NULL,
  `mobile_number` VARCHAR(255) NULL,
  `modified` DATETIME NULL,
  `notification_sound_id` INT NULL,
  `owner_id` INT NULL,
  `password` VARCHAR(255) NULL,
  `photo` VARCHAR(255) NULL,
  `pincode` VARCHAR(255) NULL,
  `portal_password_last_changed_on` DATETIME NULL,
  `refresh_token` VARCHAR(255) NULL,
  `reporting_manager` VARCHAR(255) NULL,
  `role_id` INT NULL,
  `status` INT NULL,
  `user_type` VARCHAR(255) NULL,
  `user_uid` VARCHAR(255) NULL,
  `whatsapp_country_code` VARCHAR(255) NULL,
  `whatsapp_country_id` INT NULL,
  `whatsapp_number` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `users_facemate_ids` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `facemate_user_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  `telmevo_user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `users_reporting_managers` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `org_id` INT NULL,
  `reporting_manager_user_id` INT NULL,
  `status` INT NULL,
  `updated_by` INT NULL,
  `updated_on` DATETIME NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `visitor_gate_otps` (
  id INT NOT NULL AUTO_INCREMENT,
  `country_code` VARCHAR(255) NULL,
  `created_on` DATETIME NULL,
  `expires_on` DATETIME NULL,
  `mobile_number` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `otp` VARCHAR(255) NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  `visitor_management_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `visitor_management` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `is_gate_otp_verified` TINYINT(1) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `pass_otp` VARCHAR(255) NULL,
  `person_to_visit_user_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  `visitor_state` VARCHAR(255) NULL,
  `visitor_state_type_id` INT NULL,
  `visitor_user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `visitor_management_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  `visitor_management_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `visitors_visiting_records` (
  id INT NOT NULL AUTO_INCREMENT,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `visitor_name` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permit_approvers` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_date` DATETIME NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `is_approved` TINYINT(1) NULL,
  `level_of_approver` VARCHAR(255) NULL,
  `mimeto_role_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `sequence` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  `work_permit_id` INT NULL,
  `work_permit_status_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permit_categories` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_name` VARCHAR(255) NULL,
  `configuration` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `created_source` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `short_code` VARCHAR(255) NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permit_category` (
  id INT NOT NULL AUTO_INCREMENT,
  `code` VARCHAR(255) NULL,
  `description` TEXT NULL,
  `organisation_id` INT NULL,
  `permit_badge_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permit_checklist_categories` (
  id INT NOT NULL AUTO_INCREMENT,
  `category` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permit_checklist_detail` (
  id INT NOT NULL AUTO_INCREMENT,
  `badge_color` VARCHAR(255) NULL,
  `badge_name` VARCHAR(255) NULL,
  `checklist_category_id` INT NULL,
  `description` TEXT NULL,
  `organisation_id` INT NULL,
  `question` TEXT NULL,
  `status` INT NULL,
  `work_permit_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permit_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `closure_checks` TEXT NULL,
  `comments` TEXT NULL,
  `e_signature` VARCHAR(255) NULL,
  `extension_id` INT NULL,
  `guidance_notes` TEXT NULL,
  `organisation_id` INT NULL,
  `response` TEXT NULL,
  `work_permit_id` INT NULL,
  `LATEST_VERSION` VARCHAR(255) NULL,
  `VERSION` VARCHAR(255) NULL,
  `checklist_detailsId` INT NULL,
  `verifying_Authority` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permit_checks_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_checks` TEXT NULL,
  `checks` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `list_page_checks` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `transition_history` VARCHAR(255) NULL,
  `work_permit_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permit_company_users` (
  id INT NOT NULL AUTO_INCREMENT,
  `company_name` VARCHAR(255) NULL,
  `country_code` VARCHAR(255) NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `mobile_number` VARCHAR(255) NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `user_email` VARCHAR(255) NULL,
  `work_permit_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permit_compliance_details` (
  id INT NOT NULL AUTO_INCREMENT,
  `organisation_id` INT NULL,
  `safety_induction_required` VARCHAR(255) NULL,
  `site_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permit_extension_approvers` (
  id INT NOT NULL AUTO_INCREMENT,
  `approve_contact` VARCHAR(255) NULL,
  `approve_email` VARCHAR(255) NULL,
  `approver_name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `work_permit_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permit_extensions` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `duration_in_hours` INT NULL,
  `end_date` DATETIME NULL,
  `extension_checks` TEXT NULL,
  `extension_status` INT NULL,
  `handover_user_id` INT NULL,
  `job_performer_name` VARCHAR(255) NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `start_date` DATETIME NULL,
  `status` INT NULL,
  `work_permit_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permit_history` (
  id INT NOT NULL AUTO_INCREMENT,
  `comments` TEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `entity_id` INT NULL,
  `entity_type` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  `work_permit_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permit_job_categories` (
  id INT NOT NULL AUTO_INCREMENT,
  `details` VARCHAR(255) NULL,
  `job_category_id` INT NULL,
  `organisation_id` INT NULL,
  `other` VARCHAR(255) NULL,
  `permit_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permit_job_types` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  `work_permit_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permit_job_types_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `acted_state` VARCHAR(255) NULL,
  `acted_user_id` INT NULL,
  `category_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `jt_action_type` VARCHAR(255) NULL,
  `jt_stage_order` INT NULL,
  `jt_transition_id` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  `work_permit_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permit_organisation_shifts` (
  id INT NOT NULL AUTO_INCREMENT,
  `organisation_id` INT NULL,
  `shift_end_time` DATETIME NULL,
  `shift_name` VARCHAR(255) NULL,
  `shift_start_time_hours` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permit_reminder_status` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_on` DATETIME NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `reminder_id` INT NULL,
  `reminder_status` INT NULL,
  `reminder_trigger_date` DATETIME NULL,
  `triggered_on` DATETIME NULL,
  `user_id` INT NULL,
  `work_permit_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permit_reminders` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `days` INT NULL,
  `email` TINYINT(1) NULL,
  `hours` INT NULL,
  `minutes` INT NULL,
  `modified_on` DATETIME NULL,
  `notification` TINYINT(1) NULL,
  `organisation_id` INT NULL,
  `permit_id` INT NULL,
  `reminder_time` INT NULL,
  `scheduled_time` DATETIME NULL,
  `sent_status` VARCHAR(255) NULL,
  `sent_status_updated_by` INT NULL,
  `sent_status_updated_on` DATETIME NULL,
  `sent_time` DATETIME NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `user_id` INT NULL,
  `users` VARCHAR(255) NULL,
  `whatsapp` TINYINT(1) NULL,
  `work_permit_id` INT NULL,
  `work_permit_status` VARCHAR(255) NULL,
  `work_permit_uid` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permit_settings` (
  id INT NOT NULL AUTO_INCREMENT,
  `arc_verification_required` TINYINT(1) NULL,
  `firewatch_or_safetyobserver_required` TINYINT(1) NULL,
  `hoto_verification_required` TINYINT(1) NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permit_site_categories` (
  id INT NOT NULL AUTO_INCREMENT,
  `category_id` INT NULL,
  `created_on` DATETIME NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permit_statuses` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `description` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `name` VARCHAR(255) NULL,
  `node_type` INT NULL,
  `organisation_id` INT NULL,
  `past_tense_name` VARCHAR(255) NULL,
  `position` INT NULL,
  `state` VARCHAR(255) NULL,
  `status` INT NULL,
  `workFlow_Step` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permit_time_extensions` (
  id INT NOT NULL AUTO_INCREMENT,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permits` (
  id INT NOT NULL AUTO_INCREMENT,
  `arc_flag` INT NULL,
  `checks_json` TEXT NULL,
  `company_id` INT NULL,
  `contractor` VARCHAR(255) NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `department_id` INT NULL,
  `department_incharge_id` INT NULL,
  `description` TEXT NULL,
  `due_date` DATETIME NULL,
  `end_date` DATETIME NULL,
  `end_time` TIME NULL,
  `initiated_by` INT NULL,
  `is_extension` TINYINT(1) NULL,
  `is_online` INT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `permit_definition_id` INT NULL,
  `permit_number` VARCHAR(255) NULL,
  `project_id` INT NULL,
  `shift_id` INT NULL,
  `site_id` INT NULL,
  `start_date` DATETIME NULL,
  `start_time` TIME NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  `work_permit_category_id` INT NULL,
  `work_permit_status_id` INT NULL,
  `working_hrs_flag` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `work_permits_v2` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `due_date` DATETIME NULL,
  `end_date` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `start_date` DATETIME NULL,
  `status` INT NULL,
  `uid` VARCHAR(255) NULL,
  `work_permit_state` VARCHAR(255) NULL,
  `work_permit_state_type_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `workflow_configuration_discriminators` (
  id INT NOT NULL AUTO_INCREMENT,
  `configuration_id` INT NULL,
  `dimension_key` VARCHAR(255) NULL,
  `dimension_value` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `workflow_configurations` (
  id INT NOT NULL AUTO_INCREMENT,
  `module_id` INT NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `workflow_state_types` (
  id INT NOT NULL AUTO_INCREMENT,
  `module_id` INT NULL,
  `name` VARCHAR(255) NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `workflow_states` (
  id INT NOT NULL AUTO_INCREMENT,
  `configuration_id` INT NULL,
  `state_name` VARCHAR(255) NULL,
  `status` INT NULL,
  `type_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `workflow_transition_actor_rules` (
  id INT NOT NULL AUTO_INCREMENT,
  `actor_type` INT NULL,
  `dynamic_actor_key` VARCHAR(255) NULL,
  `role_id` INT NULL,
  `stage_order` INT NULL,
  `static_actor_key` VARCHAR(255) NULL,
  `status` INT NULL,
  `transition_id` INT NULL,
  `user_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `workflow_transitions` (
  id INT NOT NULL AUTO_INCREMENT,
  `approval_mode` INT NULL,
  `configuration_id` INT NULL,
  `from_state_id` INT NULL,
  `intermediate_state_id` INT NULL,
  `require_all_actors_to_act` TINYINT(1) NULL,
  `status` INT NULL,
  `to_state_id` INT NULL,
  `trigger` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `zone_sites` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `status` INT NULL,
  `zone_id` INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS `zones` (
  id INT NOT NULL AUTO_INCREMENT,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `description` TEXT NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `organisation_id` INT NULL,
  `status` INT NULL,
  `zone_name` VARCHAR(255) NULL,
  PRIMARY KEY (id)
);

-- Employee (user) and plant (site) KPIs (EmployeeKpiRepo; EmployeeKpiController, EMPLOYEE_KPI and PLANT_KPI).
-- Lookups; masters with their per-lookup lines (expected number, unit, rating thresholds), sites and (employee)
-- roles; each matching user's / site's KPI rows whose achieved numbers the sp_employeekpi_* / sp_plantkpi_*
-- procedures or a manual entry (is_manual) write; the per-site daily and monthly counts (a month as its first day).
CREATE TABLE IF NOT EXISTS user_kpi_master_lookup (
  id INT NOT NULL AUTO_INCREMENT,
  description VARCHAR(255) NOT NULL DEFAULT '',
  unit VARCHAR(50) NULL,
  mimeto_module_id INT NULL,
  category_id INT NULL,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS user_kpi_master (
  id INT NOT NULL AUTO_INCREMENT,
  organisation_id INT NOT NULL DEFAULT 0,
  kpi_master_name VARCHAR(255) NULL,
  master_uid VARCHAR(50) NULL,
  start_date DATETIME NULL,
  end_date DATETIME NULL,
  title VARCHAR(255) NULL,
  description TEXT NULL,
  plant_kpi_master_id INT NULL,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS user_kpi_master_config (
  id INT NOT NULL AUTO_INCREMENT,
  organisation_id INT NULL,
  user_kpi_master_id INT NOT NULL DEFAULT 0,
  user_kpi_master_lookup_id INT NOT NULL DEFAULT 0,
  expected_number INT NULL,
  unit VARCHAR(50) NULL,
  rating_0 INT NOT NULL DEFAULT 0,
  rating_1 INT NOT NULL DEFAULT 0,
  rating_2 INT NOT NULL DEFAULT 0,
  rating_3 INT NOT NULL DEFAULT 0,
  rating_4 INT NOT NULL DEFAULT 0,
  rating_5 INT NOT NULL DEFAULT 0,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS user_kpi_master_sites (
  id INT NOT NULL AUTO_INCREMENT,
  organisation_id INT NOT NULL,
  user_kpi_master_id INT NOT NULL,
  site_id INT NOT NULL,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS user_kpi_master_roles (
  id INT NOT NULL AUTO_INCREMENT,
  organisation_id INT NOT NULL,
  user_kpi_master_id INT NOT NULL,
  role_id INT NOT NULL,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS user_kpis (
  id INT NOT NULL AUTO_INCREMENT,
  organisation_id INT NOT NULL DEFAULT 0,
  user_id INT NOT NULL DEFAULT 0,
  user_kpi_master_config_id INT NOT NULL DEFAULT 0,
  user_kpi_master_lookup_id INT NOT NULL DEFAULT 0,
  start_date DATETIME NULL,
  end_date DATETIME NULL,
  expected_numbers DECIMAL(18,2) NULL,
  achieved_number DECIMAL(18,2) NULL,
  achieved_rating DECIMAL(4,2) NULL,
  is_manual TINYINT(1) NOT NULL DEFAULT 0,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS plant_kpi_master_lookup (
  id INT NOT NULL AUTO_INCREMENT,
  description VARCHAR(255) NOT NULL DEFAULT '',
  unit VARCHAR(50) NULL,
  mimeto_module_id INT NULL,
  category_id INT NULL,
  frequency VARCHAR(20) NULL,
  is_computed TINYINT NOT NULL DEFAULT 0,
  label VARCHAR(255) NULL,
  position INT NULL,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS plant_kpi_master (
  id INT NOT NULL AUTO_INCREMENT,
  organisation_id INT NOT NULL DEFAULT 0,
  kpi_master_name VARCHAR(255) NULL,
  master_uid VARCHAR(50) NULL,
  start_date DATETIME NULL,
  end_date DATETIME NULL,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS plant_kpi_master_config (
  id INT NOT NULL AUTO_INCREMENT,
  organisation_id INT NULL,
  plant_kpi_master_id INT NOT NULL DEFAULT 0,
  plant_kpi_master_lookup_id INT NOT NULL DEFAULT 0,
  expected_number INT NULL,
  unit VARCHAR(50) NULL,
  rating_0 INT NOT NULL DEFAULT 0,
  rating_1 INT NOT NULL DEFAULT 0,
  rating_2 INT NOT NULL DEFAULT 0,
  rating_3 INT NOT NULL DEFAULT 0,
  rating_4 INT NOT NULL DEFAULT 0,
  rating_5 INT NOT NULL DEFAULT 0,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS plant_kpi_master_sites (
  id INT NOT NULL AUTO_INCREMENT,
  organisation_id INT NOT NULL,
  plant_kpi_master_id INT NOT NULL,
  site_id INT NOT NULL,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS site_kpis (
  id INT NOT NULL AUTO_INCREMENT,
  organisation_id INT NOT NULL DEFAULT 0,
  site_id INT NOT NULL DEFAULT 0,
  plant_kpi_master_config_id INT NOT NULL DEFAULT 0,
  plant_kpi_master_lookup_id INT NOT NULL DEFAULT 0,
  start_date DATETIME NULL,
  end_date DATETIME NULL,
  expected_number DECIMAL(18,2) NULL,
  achieved_number DECIMAL(18,2) NULL,
  achieved_rating DECIMAL(4,2) NULL,
  is_manual TINYINT(1) NOT NULL DEFAULT 0,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS daily_site_kpi_counts (
  id INT NOT NULL AUTO_INCREMENT,
  organisation_id INT NOT NULL DEFAULT 0,
  site_id INT NOT NULL DEFAULT 0,
  plant_kpi_master_lookup_id INT NOT NULL DEFAULT 0,
  kpi_date DATE NOT NULL,
  count INT NOT NULL DEFAULT 0,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  PRIMARY KEY (id),
  UNIQUE KEY uq_daily_site_kpi (site_id, plant_kpi_master_lookup_id, kpi_date)
);

CREATE TABLE IF NOT EXISTS monthly_site_kpi_counts (
  id INT NOT NULL AUTO_INCREMENT,
  organisation_id INT NOT NULL DEFAULT 0,
  site_id INT NOT NULL DEFAULT 0,
  plant_kpi_master_lookup_id INT NOT NULL DEFAULT 0,
  kpi_month DATE NOT NULL,
  count INT NOT NULL DEFAULT 0,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  PRIMARY KEY (id),
  UNIQUE KEY uq_monthly_site_kpi (site_id, plant_kpi_master_lookup_id, kpi_month)
);

-- ==================== end 001 ====================



-- ==================== 003 API ====================
-- AuditV2Repo (Organisations/{orgId}/AuditV2 routes): the audit's author and change columns, and its checks row.
ALTER TABLE audits_v2 ADD COLUMN IF NOT EXISTS created_on DATETIME NULL, ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL,
    ADD COLUMN IF NOT EXISTS created_by INT NULL, ADD COLUMN IF NOT EXISTS modified_by INT NULL;
CREATE TABLE IF NOT EXISTS audit_checks_v2 (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    audit_id INT NOT NULL,
    organisation_id INT NOT NULL,
    checks LONGTEXT NULL,
    action_checks LONGTEXT NULL,
    list_page_checks LONGTEXT NULL,
    transition_history LONGTEXT NULL,
    created_on DATETIME NULL,
    modified_on DATETIME NULL,
    created_by INT NULL,
    modified_by INT NULL,
    status INT NOT NULL DEFAULT 1,
    KEY ix_audit_checks_v2_audit (audit_id)
);

-- AuditLogHistoryRepo.InsertAuditLogRecordAsync: a record's old and new values are JSON (state and checks).
ALTER TABLE audit_log_records MODIFY COLUMN new_value LONGTEXT NULL, MODIFY COLUMN old_value LONGTEXT NULL;

-- ActionTrackersRepo (action trackers): one row per tracker, with the record of another
-- module it was raised from (module_id/entity_id, and the section/check of that record); its answered checks, and
-- its assignees. Columns as the tracker DTOs name them.
CREATE TABLE IF NOT EXISTS `action_trackers` (
  id INT NOT NULL AUTO_INCREMENT,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `category_id` INT NULL,
  `uid` VARCHAR(255) NULL,
  `description` TEXT NULL,
  `action_tracker_state` VARCHAR(255) NULL,
  `action_tracker_state_type_id` INT NULL,
  `reported_by` INT NULL,
  `action_tracker_timestamp` DATETIME NULL,
  `due_date` DATETIME NULL,
  `priority` INT NULL,
  `module_id` INT NULL,
  `entity_id` INT NULL,
  `section_id` INT NULL,
  `check_id` VARCHAR(255) NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  resolved_on DATETIME NULL,
  resolved_by INT NULL,
  PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS `action_tracker_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_tracker_id` INT NULL,
  `organisation_id` INT NULL,
  `checks` LONGTEXT NULL,
  `action_checks` LONGTEXT NULL,
  `list_page_checks` LONGTEXT NULL,
  `transition_history` LONGTEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS `action_tracker_assignees` (
  id INT NOT NULL AUTO_INCREMENT,
  `action_tracker_id` INT NULL,
  `user_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);


-- AppVersionsRepo writes and filters device_type as the DeviceType name in lower case ('android',
-- 'ios'), so the column holds text.
ALTER TABLE app_versions MODIFY COLUMN device_type VARCHAR(20) NULL;

-- AuditLogHelper (GET AuditLog; LogAuditAsync of the module BLLs): one row per compared change of an entity,
-- with the old and new values and the changed paths as JSON.

-- AuditLogHelper.LogGenericAuditAsync and AuditLogHistoryRepo keep entity_type as the AuditLogEntityType name and
-- the old and new values as JSON; entity comments keep the name too.
ALTER TABLE audit_log_history MODIFY COLUMN entity_type VARCHAR(100) NULL,
    MODIFY COLUMN old_value LONGTEXT NULL, MODIFY COLUMN new_value LONGTEXT NULL;
ALTER TABLE entity_comments MODIFY COLUMN entity_type VARCHAR(100) NULL;

-- ModuleIdTableMappingRepo inserts a mapping without a status and reads the rows of status 1.
ALTER TABLE module_id_table_mapping MODIFY COLUMN status INT NULL DEFAULT 1;

-- The inspection and HIRA reminders keep their email channel as a flag (written as the request's bool, read as EmailFlag).
ALTER TABLE inspection_reminders MODIFY COLUMN email TINYINT(1) NULL;
ALTER TABLE risk_assessment_reminders MODIFY COLUMN email TINYINT(1) NULL;

-- ModuleStatusRepo takes a state's name from its state type when the request names none.
ALTER TABLE workflow_state_types ADD COLUMN IF NOT EXISTS name VARCHAR(255) NULL;

-- ModuleStatusRepo (PATCH .../Records/{recordId}/Status) appends to the JSON transition history of a record's
-- checks row, which TransitionHistoryRepo reads back whole.
ALTER TABLE activities_v2_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE assets_v2_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE breakdown_maintenance_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE consequence_management_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE contractor_lifecycle_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE environment_management_checks_v2 MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE health_checks_v2 MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE inspection_checks_v2 MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE inventory_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE kiken_yochi_training_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE last_minute_risk_assessment_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE loto_device_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE loto_execution_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE moc_v2_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE non_conformance_report_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE pmc_checks_v2 MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE ppe_issuance_v2_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE ppe_items_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE pre_startup_safety_review_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE quality_management_checks_v2 MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE r10_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE r11_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE r12_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE r5_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE r6_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE r7_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE r8_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE r9_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE report_checks_v2 MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE safety_committee_meeting_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE toolbox_talk_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE training_tni_checks_v2 MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE visitor_management_checks MODIFY COLUMN transition_history LONGTEXT NULL;
ALTER TABLE work_permit_checks_v2 MODIFY COLUMN transition_history LONGTEXT NULL;

-- IntegrationsRepo writes the IntegrationType enum by its number and IntegrationsBLL looks an organisation's
-- integration up by the type's name: an ENUM column of the type names answers to both.
ALTER TABLE integrations MODIFY COLUMN type ENUM('Dynamics') NULL;

-- LorviRioRepo (POST .../LorviRio/AddAsset) inserts a camera asset without a status and reads the rows of
-- status 1 (Active).
ALTER TABLE telmevo_lorvirio MODIFY COLUMN status INT NULL DEFAULT 1;

-- InvestigationsRepo (investigations): one row per investigation (the FIR it follows,
-- its category and workflow state) and its answered checks, as InvestigationDbo/InvestigationChecksDbo name them.
CREATE TABLE IF NOT EXISTS `investigations` (
  id INT NOT NULL AUTO_INCREMENT,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `uid` VARCHAR(255) NULL,
  `fir_id` INT NULL,
  `category_id` INT NULL,
  `investigation_state` VARCHAR(255) NULL,
  `investigation_state_type_id` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS `investigation_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `investigation_id` INT NULL,
  `organisation_id` INT NULL,
  `checks` LONGTEXT NULL,
  `action_checks` LONGTEXT NULL,
  `list_page_checks` LONGTEXT NULL,
  `transition_history` LONGTEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

-- UsersRepo.GetSiteAttendanceSettingsAsync (the PWA sign-in's geofence check): a site's attendance settings.
CREATE TABLE IF NOT EXISTS site_attendance_settings (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    site_id INT NOT NULL,
    is_geofence_validation_disabled TINYINT(1) NOT NULL DEFAULT 0,
    status INT NOT NULL DEFAULT 1,
    KEY ix_site_attendance_settings_site (organisation_id, site_id)
);

-- VisitorsRepo (the user forms' visitor details): a visitor user's visit to an organisation.
CREATE TABLE IF NOT EXISTS user_organisation_visitors (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    user_id INT NOT NULL,
    organisation_id INT NOT NULL,
    person_to_visit_user_id INT NULL,
    purpose_of_visit VARCHAR(500) NULL,
    visitor_entry_time DATETIME NULL,
    visitor_expected_exit_time DATETIME NULL,
    visitor_actual_exit_time DATETIME NULL,
    status INT NOT NULL DEFAULT 1,
    created_on DATETIME NULL,
    created_by INT NULL,
    modified_on DATETIME NULL,
    modified_by INT NULL,
    KEY ix_user_organisation_visitors_user (user_id, organisation_id)
);

-- OrganisationRepo staff flags (UsersBLL onboarding): a user flagged as staff of an organisation section.
CREATE TABLE IF NOT EXISTS staff_flag_form_builder_org_sections (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    organisation_id INT NOT NULL,
    user_id INT NULL,
    organisation_section_id INT NULL,
    sign_off_form_id INT NULL,
    status INT NOT NULL DEFAULT 1,
    created_on DATETIME NULL,
    KEY ix_staff_flag_sections_user (organisation_id, user_id)
);

-- JwtRepo.SaveJti stores a signed-in token's jti without the flag, and sign-out of all devices
-- (BlacklistAllJtisForUserId) ends the rows still at 0: a new row starts not blacklisted.
ALTER TABLE jwt_token_blacklist MODIFY COLUMN is_blacklisted TINYINT(1) NULL DEFAULT 0;

-- AppointmentsRepo: an appointment's approval, site and times; an organisation's appointment setting
-- (opening hours, slots, auto-approval, working days).
ALTER TABLE appointments ADD COLUMN IF NOT EXISTS approval_status INT NULL,
    ADD COLUMN IF NOT EXISTS location_id INT NULL,
    ADD COLUMN IF NOT EXISTS created_on DATETIME NULL,
    ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL,
    ADD COLUMN IF NOT EXISTS status INT NOT NULL DEFAULT 1;
ALTER TABLE appointment_settings ADD COLUMN IF NOT EXISTS start_time TIME NULL,
    ADD COLUMN IF NOT EXISTS end_time TIME NULL,
    ADD COLUMN IF NOT EXISTS appointments_limit_per_slot INT NULL,
    ADD COLUMN IF NOT EXISTS slot_duration INT NULL,
    ADD COLUMN IF NOT EXISTS auto_approval TINYINT(1) NULL,
    ADD COLUMN IF NOT EXISTS working_days INT NULL,
    ADD COLUMN IF NOT EXISTS location_id INT NULL,
    ADD COLUMN IF NOT EXISTS created_on DATETIME NULL,
    ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL,
    ADD COLUMN IF NOT EXISTS status INT NOT NULL DEFAULT 1;

-- Reference data the sign-up reads: the free-trial package (InvoicesRepo.GetFreeTrailPackageId looks it up by
-- name; its id is Package.FreeTrial). A new organisation's first invoice names it, with no paid period.
INSERT INTO packages (id, name) SELECT 1, 'FreeTrial' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM packages WHERE id = 1);

-- ProjectsRepo (Organisations/{orgId}/Project routes): projects of an organisation and the sites each is
-- mapped to, soft-deleted through status, as zones and zone_sites are.
ALTER TABLE projects ADD COLUMN IF NOT EXISTS description TEXT NULL,
    ADD COLUMN IF NOT EXISTS organisation_id INT NULL, ADD COLUMN IF NOT EXISTS status INT NULL,
    ADD COLUMN IF NOT EXISTS created_by INT NULL, ADD COLUMN IF NOT EXISTS created_on DATETIME NULL,
    ADD COLUMN IF NOT EXISTS modified_by INT NULL, ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL;
CREATE TABLE IF NOT EXISTS project_sites (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    project_id INT NULL,
    site_id INT NULL,
    organisation_id INT NULL,
    created_by INT NULL,
    created_on DATETIME NULL,
    modified_by INT NULL,
    modified_on DATETIME NULL,
    status INT NULL
);

-- FirRepo (FIRs; the API reads a report's details and checks): the report row as FirResponseDto names its
-- columns (the 002 section adds the ones its jobs read), and its checks.
CREATE TABLE IF NOT EXISTS `fir` (
  id INT NOT NULL AUTO_INCREMENT,
  `organisation_id` INT NULL,
  `site_id` INT NULL,
  `category_id` INT NULL,
  `uid` VARCHAR(255) NULL,
  `description` TEXT NULL,
  `fir_state` VARCHAR(255) NULL,
  `fir_state_type_id` INT NULL,
  `reported_by` VARCHAR(255) NULL,
  `fir_timestamp` DATETIME NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS `fir_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `fir_id` INT NULL,
  `organisation_id` INT NULL,
  `checks` LONGTEXT NULL,
  `action_checks` LONGTEXT NULL,
  `list_page_checks` LONGTEXT NULL,
  `transition_history` LONGTEXT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (id)
);

-- Reference data the sign-up and sign-in read (GET Countries; a mobile number's country by its dialling code):
-- the countries of the DAL's Constants.COUNTRIES_DATA, dialling code and name as it gives them.
INSERT INTO countries (phone_code, country_name)
SELECT v.phone_code, v.country_name FROM (
    SELECT NULL AS phone_code, NULL AS country_name UNION ALL VALUES
    ('+91', 'India'),
    ('+44', 'UnitedKingdom'),
    ('+966', 'SaudiArabia'),
    ('+1', 'UnitedStates'),
    ('+86', 'China'),
    ('+61', 'Australia'),
    ('+43', 'Austria'),
    ('+32', 'Belgium'),
    ('+45', 'Denmark'),
    ('+358', 'Finland'),
    ('+33', 'France'),
    ('+49', 'Germany'),
    ('+30', 'Greece'),
    ('+36', 'Hungary'),
    ('+353', 'Ireland'),
    ('+39', 'Italy'),
    ('+356', 'Malta'),
    ('+31', 'Netherlands'),
    ('+47', 'Norway'),
    ('+48', 'Poland'),
    ('+351', 'Portugal'),
    ('+7', 'Russia'),
    ('+34', 'Spain'),
    ('+46', 'Sweden'),
    ('+971', 'UnitedArabEmirates')
) v WHERE v.phone_code IS NOT NULL AND NOT EXISTS (SELECT 1 FROM countries c WHERE c.phone_code = v.phone_code);

-- Reference data of GET Timezones and of every time conversion (TimeConverter, exports, lists, 002's statistics):
-- the time zones, each region an IANA name and its code the id TimeZoneInfo.FindSystemTimeZoneById resolves under
-- Mono (the same name). Sign-up gives a new organisation the zone of Web.config's DEFAULT_TIMEZONE_REGION.
INSERT INTO timezones (timezone_region, timezone_code)
SELECT v.timezone_region, v.timezone_code FROM (
    SELECT NULL AS timezone_region, NULL AS timezone_code UNION ALL VALUES
    ('UTC', 'UTC'),
    ('Europe/London', 'Europe/London'),
    ('Europe/Dublin', 'Europe/Dublin'),
    ('Europe/Lisbon', 'Europe/Lisbon'),
    ('Europe/Paris', 'Europe/Paris'),
    ('Europe/Berlin', 'Europe/Berlin'),
    ('Europe/Rome', 'Europe/Rome'),
    ('Europe/Madrid', 'Europe/Madrid'),
    ('Europe/Amsterdam', 'Europe/Amsterdam'),
    ('Europe/Athens', 'Europe/Athens'),
    ('Europe/Helsinki', 'Europe/Helsinki'),
    ('Europe/Istanbul', 'Europe/Istanbul'),
    ('Europe/Moscow', 'Europe/Moscow'),
    ('Africa/Cairo', 'Africa/Cairo'),
    ('Africa/Johannesburg', 'Africa/Johannesburg'),
    ('Africa/Lagos', 'Africa/Lagos'),
    ('Africa/Nairobi', 'Africa/Nairobi'),
    ('Asia/Riyadh', 'Asia/Riyadh'),
    ('Asia/Qatar', 'Asia/Qatar'),
    ('Asia/Dubai', 'Asia/Dubai'),
    ('Asia/Tehran', 'Asia/Tehran'),
    ('Asia/Karachi', 'Asia/Karachi'),
    ('Asia/Kolkata', 'Asia/Kolkata'),
    ('Asia/Kathmandu', 'Asia/Kathmandu'),
    ('Asia/Dhaka', 'Asia/Dhaka'),
    ('Asia/Bangkok', 'Asia/Bangkok'),
    ('Asia/Jakarta', 'Asia/Jakarta'),
    ('Asia/Singapore', 'Asia/Singapore'),
    ('Asia/Kuala_Lumpur', 'Asia/Kuala_Lumpur'),
    ('Asia/Shanghai', 'Asia/Shanghai'),
    ('Asia/Hong_Kong', 'Asia/Hong_Kong'),
    ('Asia/Manila', 'Asia/Manila'),
    ('Asia/Tokyo', 'Asia/Tokyo'),
    ('Asia/Seoul', 'Asia/Seoul'),
    ('Australia/Perth', 'Australia/Perth'),
    ('Australia/Adelaide', 'Australia/Adelaide'),
    ('Australia/Sydney', 'Australia/Sydney'),
    ('Pacific/Auckland', 'Pacific/Auckland'),
    ('America/Sao_Paulo', 'America/Sao_Paulo'),
    ('America/Argentina/Buenos_Aires', 'America/Argentina/Buenos_Aires'),
    ('America/Mexico_City', 'America/Mexico_City'),
    ('America/New_York', 'America/New_York'),
    ('America/Chicago', 'America/Chicago'),
    ('America/Denver', 'America/Denver'),
    ('America/Phoenix', 'America/Phoenix'),
    ('America/Los_Angeles', 'America/Los_Angeles'),
    ('America/Anchorage', 'America/Anchorage'),
    ('Pacific/Honolulu', 'Pacific/Honolulu'),
    ('America/Toronto', 'America/Toronto')
) v WHERE v.timezone_region IS NOT NULL AND NOT EXISTS (SELECT 1 FROM timezones t WHERE t.timezone_region = v.timezone_region);

-- DepartmentsRepo.CheckDepartmentHasAssociatedDataAsync (DELETE Organisations/{orgId}/Department/{deptId}) looks for
-- the department's active records in each module's table, the MOC and PSSR requests among them.

-- DepartmentsRepo writes a department's history entity_type as the DepartmentEntityType number and reads and clears
-- it by the type's name: an ENUM column of the type names answers to both.
ALTER TABLE department_history MODIFY COLUMN entity_type ENUM('Department') NULL;

-- The repositories that keep attachments (contractors, divisions, incidents, tasks, ...) write attachment_type as
-- the attachment type's name and entity_type as the EntityType number, and read entity_type back by number or by
-- name: attachment_type holds text, entity_type is an ENUM of the EntityType names in their order (1 = Incidents).
ALTER TABLE attachments MODIFY COLUMN attachment_type VARCHAR(50) NULL,
    MODIFY COLUMN entity_type ENUM('Incidents','Divisions','Organisations','IncidentHistory','Assets','Notifications','IncidentLocations','AssetAssociatedDocuments','SitesAssociatedDocuments','UserAssociatedDocuments','Contractors','ContractorAssociatedAttachments','InspectionTypeAssociatedDocuments','Tasks','TaskHistory','Inspections','InspectionHistory','TaskCategoryAssociatedDocuments','RiskAssessments','RiskAssessmentHistory','MocHistory','AuditHistory','Investigation','IncidentManagementIncident','IncidentManagementIncidentHistory','InvestigationHistory','BatchAttendance','TempTasks','WorkPermit','WorkPermitHistory','SafetyKaizenHistory','EsgPurchase','AssetHistory','HealthHistory','PeriodicHealthCheckupHistory','ActionTrackers','LibraryV2','Incident','IncidentCompletionAttachments','IncidentPositoryCommentsAttachments','NearMiss','NearMissCompletionAttachments','Workplaces','RiskAssessment','HazardReporting','Inspection','InspectionResponse','RiskAssessmentCompletion','HazardReportReplyAttachments','IncidentInvestigationAttachments','LibraryHistory') NULL;

-- The V2 records' audit rows (AuditLogHistoryRepo.InsertAuditLogRecordAsync) keep the old and new record as JSON.
ALTER TABLE audit_log_records MODIFY COLUMN old_value LONGTEXT NULL, MODIFY COLUMN new_value LONGTEXT NULL;

-- Safety Kaizen V2 (SafetyKaizenV2Repo): the kaizen's UID and workflow state, and its checks row.
CREATE TABLE IF NOT EXISTS safety_kaizen_v2 (
  id INT AUTO_INCREMENT PRIMARY KEY,
  organisation_id INT NOT NULL,
  site_id INT NULL,
  category_id INT NULL,
  created_on DATETIME NULL,
  status TINYINT NOT NULL DEFAULT 1,
  uid VARCHAR(100) NULL,
  state VARCHAR(100) NULL,
  state_type_id INT NULL,
  modified_on DATETIME NULL,
  created_by INT NULL,
  modified_by INT NULL
);
CREATE TABLE IF NOT EXISTS safety_kaizen_v2_checks (
  id INT AUTO_INCREMENT PRIMARY KEY,
  safety_kaizen_v2_id INT NOT NULL,
  organisation_id INT NOT NULL,
  checks LONGTEXT NULL,
  action_checks LONGTEXT NULL,
  list_page_checks LONGTEXT NULL,
  created_on DATETIME NULL,
  modified_on DATETIME NULL,
  created_by INT NULL,
  modified_by INT NULL,
  status TINYINT NOT NULL DEFAULT 1
);

-- Nominations' batch scheduling keeps a training need identification's progress (BatchSchedulingStatus:
-- 0 pending, 1 processing, 2 completed, 3 failed).
ALTER TABLE training_need_identification ADD COLUMN IF NOT EXISTS batch_scheduling_status INT NOT NULL DEFAULT 0;

-- Library V2 (LibraryV2Repo): folders, nested by parent; the folder configuration and the checks of each document
-- (entity_type Folder / File, one row per entity); the documents are attachments with entity_type LibraryV2.
CREATE TABLE IF NOT EXISTS `libraries` (
  id INT NOT NULL AUTO_INCREMENT,
  `name` VARCHAR(255) NOT NULL,
  `organisation_id` INT NOT NULL,
  `site_id` INT NULL,
  `category_id` INT NULL,
  `parent_library_id` INT NULL,
  `created_on` DATETIME NULL,
  `modified_on` DATETIME NULL,
  `created_by` INT NULL,
  `modified_by` INT NULL,
  `status` INT NOT NULL DEFAULT 1,
  PRIMARY KEY (id),
  KEY `ix_libraries_org` (`organisation_id`, `status`)
);
CREATE TABLE IF NOT EXISTS `libraryv2_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `organisation_id` INT NOT NULL,
  `entity_id` INT NOT NULL,
  `entity_type` VARCHAR(20) NOT NULL,
  `checks` LONGTEXT NULL,
  `created_on` DATETIME NULL,
  `modified_on` DATETIME NULL,
  `created_by` INT NULL,
  `modified_by` INT NULL,
  `status` INT NOT NULL DEFAULT 1,
  PRIMARY KEY (id),
  UNIQUE KEY `ux_libraryv2_checks_entity` (`organisation_id`, `entity_type`, `entity_id`)
);

-- Tasks (TaskController/TaskBLL): status rows kept with their description and who made them;
-- extension requests on tasks; the PSSR history row a task deletion writes.
ALTER TABLE task_statuses ADD COLUMN IF NOT EXISTS status_description VARCHAR(255) NULL;
ALTER TABLE task_statuses ADD COLUMN IF NOT EXISTS created_on DATETIME NULL;
ALTER TABLE task_statuses ADD COLUMN IF NOT EXISTS created_by INT NULL;
ALTER TABLE task_statuses ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL;
ALTER TABLE task_statuses ADD COLUMN IF NOT EXISTS modified_by INT NULL;
CREATE TABLE IF NOT EXISTS entity_extension_requests (
  id INT NOT NULL AUTO_INCREMENT,
  entity_id INT NULL,
  entity_type VARCHAR(50) NULL,
  org_id INT NULL,
  current_due_date DATETIME NULL,
  requested_ext_date DATETIME NULL,
  created_by INT NULL,
  created_on DATETIME NULL,
  modified_by INT NULL,
  modified_on DATETIME NULL,
  status INT NULL,
  PRIMARY KEY (id)
);
ALTER TABLE pssr_organisation_statuses ADD COLUMN IF NOT EXISTS organisation_id INT NULL;
ALTER TABLE pssr_organisation_statuses ADD COLUMN IF NOT EXISTS past_tense_name VARCHAR(255) NULL;
-- task_history.entity_type holds the TaskCommentEntityType names (the repository's SQL compares it with 'Task';
-- rows are written with the number); checklist options are written without a status and read when status = 1.
ALTER TABLE task_history MODIFY COLUMN entity_type ENUM('Task','TaskCategory') NULL;
ALTER TABLE task_checklist_options MODIFY COLUMN status INT NULL DEFAULT 1;
CREATE TABLE IF NOT EXISTS pssr_history (
  id INT NOT NULL AUTO_INCREMENT,
  entity_id INT NULL,
  entity_type INT NULL,
  comment TEXT NULL,
  created_by INT NULL,
  created_on DATETIME NULL,
  modified_by INT NULL,
  modified_on DATETIME NULL,
  status INT NULL,
  PRIMARY KEY (id)
);


-- RiskAssessmentRepo inserts a HIRA type without its dates and reads CreatedOn/ModifiedOn back as set
-- (RiskAssessmentController's types): a new type is dated when it is written.
ALTER TABLE risk_assessment_types MODIFY COLUMN created_on DATETIME NULL DEFAULT CURRENT_TIMESTAMP,
    MODIFY COLUMN modified_on DATETIME NULL DEFAULT CURRENT_TIMESTAMP;

-- PssrController (PssrBLL, PssrRepo.mocrisk): a review's initiator and location, its approvers' roles and
-- dates, the statuses' order; one active checks row per review (the sections as JSON), the files of a review or of
-- one of its comments (entity_type as PssrEntityType's number), and the organisation's PSSR categories with their
-- checks configuration.
ALTER TABLE pssr_approvers ADD COLUMN IF NOT EXISTS mimeto_role_id INT NULL;
ALTER TABLE pssr_approvers ADD COLUMN IF NOT EXISTS created_by INT NULL;
ALTER TABLE pssr_approvers ADD COLUMN IF NOT EXISTS created_on DATETIME NULL;
ALTER TABLE pssr_approvers ADD COLUMN IF NOT EXISTS modified_by INT NULL;
ALTER TABLE pssr_approvers ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL;
ALTER TABLE pssr_organisation_statuses ADD COLUMN IF NOT EXISTS position INT NULL;
CREATE TABLE IF NOT EXISTS pssr_checks (
  id INT NOT NULL AUTO_INCREMENT,
  pssr_id INT NULL,
  checks LONGTEXT NULL,
  created_by INT NULL,
  created_on DATETIME NULL,
  modified_by INT NULL,
  modified_on DATETIME NULL,
  status INT NULL,
  PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS pssr_attachments (
  id INT NOT NULL AUTO_INCREMENT,
  entity_type INT NULL,
  entity_id INT NULL,
  attachment_type VARCHAR(50) NULL,
  file_path VARCHAR(500) NULL,
  created_by INT NULL,
  created_on DATETIME NULL,
  modified_on DATETIME NULL,
  status INT NULL,
  PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS pssr_categories (
  id INT NOT NULL AUTO_INCREMENT,
  category_name VARCHAR(255) NULL,
  organisation_id INT NULL,
  configuration LONGTEXT NULL,
  short_code VARCHAR(50) NULL,
  created_by INT NULL,
  created_on DATETIME NULL,
  modified_by INT NULL,
  modified_on DATETIME NULL,
  status INT NULL,
  PRIMARY KEY (id)
);
-- InspectionsController (InspectionsBLL, InspectionsRepo.mocrisk): a type's save status, what it is based on
-- (InspectionBasedOn's number); a comment's status.
ALTER TABLE inspection_types ADD COLUMN IF NOT EXISTS save_status INT NULL;
ALTER TABLE inspection_types ADD COLUMN IF NOT EXISTS inspection_based_on INT NULL;
ALTER TABLE inspection_history ADD COLUMN IF NOT EXISTS status INT NULL;

-- Incident management incidents (FIRs) as IncidentManagementRepo writes them: the incident's
-- author and skip-investigation flag, a category's short code, configuration and the ticket category a FIR is
-- raised from, outside approvers named by e-mail, the processes and assets of an incident, the user who set each
-- status, and the FIR raised from a ticket.
ALTER TABLE incident_management_incidents ADD COLUMN IF NOT EXISTS created_by INT NULL;
ALTER TABLE incident_management_incidents ADD COLUMN IF NOT EXISTS is_skip_investigation TINYINT(1) NULL;
ALTER TABLE incident_management_incident_categories ADD COLUMN IF NOT EXISTS short_code VARCHAR(255) NULL;
ALTER TABLE incident_management_incident_categories ADD COLUMN IF NOT EXISTS configuration TEXT NULL;
ALTER TABLE incident_management_incident_categories ADD COLUMN IF NOT EXISTS ticket_category_id INT NULL;
ALTER TABLE incident_management_incident_categories ADD COLUMN IF NOT EXISTS created_by INT NULL;
ALTER TABLE incident_management_incident_categories ADD COLUMN IF NOT EXISTS created_on DATETIME NULL;
ALTER TABLE incident_management_incident_categories ADD COLUMN IF NOT EXISTS modified_by INT NULL;
ALTER TABLE incident_management_incident_categories ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL;
ALTER TABLE incident_management_incident_approvers ADD COLUMN IF NOT EXISTS approver_name VARCHAR(255) NULL;
ALTER TABLE incident_management_incident_approvers ADD COLUMN IF NOT EXISTS email_address VARCHAR(255) NULL;
ALTER TABLE incident_management_incident_approvers ADD COLUMN IF NOT EXISTS approval_status_id INT NULL;
CREATE TABLE IF NOT EXISTS incident_management_incident_processes (
  id INT NOT NULL AUTO_INCREMENT,
  incident_id INT NULL,
  process_list_id INT NULL,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  status INT NULL,
  PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS incident_management_incident_assets (
  id INT NOT NULL AUTO_INCREMENT,
  incident_id INT NULL,
  asset_id INT NULL,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  status INT NULL,
  PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS incident_management_status_users (
  id INT NOT NULL AUTO_INCREMENT,
  incident_id INT NULL,
  organisation_id INT NULL,
  user_id INT NULL,
  status_id INT NULL,
  created_on DATETIME NULL,
  status INT NULL,
  PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS ticket_fir_mapping (
  id INT NOT NULL AUTO_INCREMENT,
  ticket_id INT NULL,
  fir_id INT NULL,
  created_by INT NULL,
  created_on DATETIME NULL,
  modified_by INT NULL,
  modified_on DATETIME NULL,
  status INT NULL,
  PRIMARY KEY (id)
);
-- Tickets (IncidentsRepo): a ticket's extension count, an organisation's resolution notifications and monthly
-- ticket limit (none when unset), a site's QR code PDFs and the roles a site is open to.
ALTER TABLE incidents ADD COLUMN IF NOT EXISTS extensions_requested INT NULL;
ALTER TABLE organisations ADD COLUMN IF NOT EXISTS resolution_notification TINYINT(1) NULL;
ALTER TABLE organisations ADD COLUMN IF NOT EXISTS incidents_per_month_limit INT NULL;
ALTER TABLE incident_locations ADD COLUMN IF NOT EXISTS qr_code_pdf_path VARCHAR(255) NULL;
ALTER TABLE incident_locations ADD COLUMN IF NOT EXISTS qr_code_attendance_pdf_path VARCHAR(255) NULL;
CREATE TABLE IF NOT EXISTS site_role_assignments (
  id INT NOT NULL AUTO_INCREMENT,
  site_id INT NULL,
  mimeto_role_id INT NULL,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  status INT NULL,
  PRIMARY KEY (id)
);

-- BrirovelRepo (Organisations/{orgId}/BrirovelChatbot routes): a user's questions to the Brirovel assistant
-- in an organisation, with its answers.
CREATE TABLE IF NOT EXISTS `brirovel_chat_history` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `organisation_id` INT NULL,
  `user_id` INT NULL,
  `query` TEXT NULL,
  `response` TEXT NULL,
  `created_on` DATETIME NULL,
  `status` INT NULL,
  PRIMARY KEY (`id`),
  KEY `ix_brirovel_chat_history_org_user` (`organisation_id`, `user_id`)
);

-- The audit trail's comment attachments (AuditLogBLL) and the library comments' files (LibraryBLL) are stored
-- under the EntityType kinds 38 to 51, named at the end of the attachments.entity_type ENUM above.
-- The library's history rows are written and read by the LibraryCommentEntityType name; documents, their files and
-- category links are inserted without is_active/status and read as active.
ALTER TABLE library_history MODIFY COLUMN entity_type ENUM('LibraryDocument','LibraryCategory') NULL;
ALTER TABLE library_documents MODIFY COLUMN is_active TINYINT(1) NULL DEFAULT 1;
ALTER TABLE library_document_files MODIFY COLUMN status INT NULL DEFAULT 1;
ALTER TABLE library_category_documents MODIFY COLUMN status INT NULL DEFAULT 1;
-- Divisions (DivisionsRepo.CreateDivision) are inserted without a status and read as active (status = 1); the
-- WhatsApp flag is read as DivisionDBO.WhatsAppToAppUsers (bool).
ALTER TABLE organisation_divisions MODIFY COLUMN status INT NULL DEFAULT 1, MODIFY COLUMN whatsapp_to_app_users TINYINT(1) NULL;
-- Energy (EnergyRepo): energy types (ESG material types) and the sites each applies to, ESG purchases (workflow
-- records) with their assignees and checks, and the comments of both (entity_type: the EnergyCommentEntityType number).
CREATE TABLE IF NOT EXISTS esg_material_types (
  id INT NOT NULL AUTO_INCREMENT,
  organisation_id INT NOT NULL,
  category_name VARCHAR(255) NULL,
  configuration LONGTEXT NULL,
  short_code VARCHAR(50) NULL,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  status INT NULL DEFAULT 1,
  PRIMARY KEY (id),
  KEY ix_esg_material_types_org (organisation_id, status)
);
CREATE TABLE IF NOT EXISTS esg_material_type_sites (
  id INT NOT NULL AUTO_INCREMENT,
  type_id INT NOT NULL,
  site_id INT NOT NULL,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  status INT NULL DEFAULT 1,
  PRIMARY KEY (id),
  KEY ix_esg_material_type_sites_type (type_id)
);
CREATE TABLE IF NOT EXISTS energy_history (
  id INT NOT NULL AUTO_INCREMENT,
  entity_id INT NOT NULL,
  entity_type INT NOT NULL,
  comments TEXT NULL,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  status INT NULL DEFAULT 1,
  PRIMARY KEY (id),
  KEY ix_energy_history_entity (entity_type, entity_id)
);
CREATE TABLE IF NOT EXISTS esg_purchases (
  id INT NOT NULL AUTO_INCREMENT,
  organisation_id INT NOT NULL,
  uid VARCHAR(100) NULL,
  location_id INT NULL,
  material_type INT NULL,
  obtained_from VARCHAR(255) NULL,
  purchase_date DATETIME NULL,
  purchase_month INT NULL,
  purchase_year INT NULL,
  unit_purchased DECIMAL(18,4) NULL,
  total_ghg_emission DECIMAL(18,4) NULL,
  state VARCHAR(255) NULL,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  status INT NULL DEFAULT 1,
  PRIMARY KEY (id),
  KEY ix_esg_purchases_org (organisation_id, status)
);
CREATE TABLE IF NOT EXISTS esg_purchase_assignees (
  id INT NOT NULL AUTO_INCREMENT,
  esg_purchase_id INT NOT NULL,
  assigned_to INT NOT NULL,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  status INT NULL DEFAULT 1,
  PRIMARY KEY (id),
  KEY ix_esg_purchase_assignees_purchase (esg_purchase_id)
);
CREATE TABLE IF NOT EXISTS esg_checks (
  id INT NOT NULL AUTO_INCREMENT,
  esg_purchase_id INT NOT NULL,
  checks LONGTEXT NULL,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  status INT NULL DEFAULT 1,
  PRIMARY KEY (id),
  KEY ix_esg_checks_purchase (esg_purchase_id)
);

-- dashboard_users (the admin portal's users) is keyed by user_id: AdminRepo inserts a user without it and
-- answers LAST_INSERT_ID, and every reader and writer finds the user by user_id (sign-in, AdminAuthorise, Admin/Users).
ALTER TABLE dashboard_users DROP COLUMN IF EXISTS id, ADD UNIQUE KEY IF NOT EXISTS dashboard_users_user_id (user_id);
ALTER TABLE dashboard_users MODIFY user_id INT NOT NULL AUTO_INCREMENT;
-- AdminRepo adds a role, a role's privileges and a user's role without a status and lists only those of status 1:
-- a new row is active.
ALTER TABLE admin_roles ALTER COLUMN status SET DEFAULT 1;
ALTER TABLE admin_role_privileges ALTER COLUMN status SET DEFAULT 1;
ALTER TABLE admin_user_roles ALTER COLUMN status SET DEFAULT 1;
-- ForgotPassword keeps the medium the reset link goes by under its name ("Email", "WhatsApp"), as
-- PasswordResetTokenDBO.NotificationMedium holds it.
ALTER TABLE password_reset_tokens MODIFY notification_medium VARCHAR(255) NULL;
-- TaltetorRepo.AddRolesComment writes a role's comment without its time (Roles/{roleId}/Comments lists it with its
-- CreatedOn): a new row is dated when it is written.
ALTER TABLE organisation_mimeto_role_history MODIFY created_on DATETIME NULL DEFAULT CURRENT_TIMESTAMP;
-- UserDeviceRepo keeps a device's time of change in user_devices.updated (its ModifiedOn, written on every change),
-- the push token in device_id and the device type's name (DeviceType.ToString()) in device_type.
ALTER TABLE user_devices MODIFY updated DATETIME NULL, MODIFY device_id VARCHAR(255) NULL, MODIFY device_type VARCHAR(255) NULL;

-- The work permit (V1) module as WorkPermitRepo writes it: the permit's location and approval flag, its
-- checks row (checks JSON, status, audit columns), extension approvers as rows per approver, the status a history
-- row records, and the clarifications approvers ask of the permit's creator.
ALTER TABLE work_permits ADD COLUMN IF NOT EXISTS `location` VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS `is_approved` TINYINT(1) NULL;
ALTER TABLE work_permit_checks ADD COLUMN IF NOT EXISTS `checks` LONGTEXT NULL,
    ADD COLUMN IF NOT EXISTS `status` INT NULL,
    ADD COLUMN IF NOT EXISTS `created_by` INT NULL,
    ADD COLUMN IF NOT EXISTS `created_on` DATETIME NULL,
    ADD COLUMN IF NOT EXISTS `modified_by` INT NULL,
    ADD COLUMN IF NOT EXISTS `modified_on` DATETIME NULL;
ALTER TABLE work_permit_extension_approvers ADD COLUMN IF NOT EXISTS `extension_id` INT NULL,
    ADD COLUMN IF NOT EXISTS `mimeto_role_id` INT NULL,
    ADD COLUMN IF NOT EXISTS `user_id` INT NULL,
    ADD COLUMN IF NOT EXISTS `is_approved` TINYINT(1) NULL,
    ADD COLUMN IF NOT EXISTS `action_date` DATETIME NULL,
    ADD COLUMN IF NOT EXISTS `level_of_approver` VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS `sequence` INT NULL,
    ADD COLUMN IF NOT EXISTS `status` INT NULL,
    ADD COLUMN IF NOT EXISTS `created_by` INT NULL,
    ADD COLUMN IF NOT EXISTS `created_on` DATETIME NULL,
    ADD COLUMN IF NOT EXISTS `modified_by` INT NULL,
    ADD COLUMN IF NOT EXISTS `modified_on` DATETIME NULL;
ALTER TABLE work_permit_history ADD COLUMN IF NOT EXISTS `status_id` INT NULL;
CREATE TABLE IF NOT EXISTS `work_permit_clarifications` (
  id INT NOT NULL AUTO_INCREMENT,
  `work_permit_id` INT NULL,
  `approver_id` INT NULL,
  `user_id` INT NULL,
  `clarification` TEXT NULL,
  `answer` TEXT NULL,
  `clarification_status` INT NULL,
  `clarified_by` INT NULL,
  `status` INT NULL,
  `created_by` INT NULL,
  `created_on` DATETIME NULL,
  `modified_by` INT NULL,
  `modified_on` DATETIME NULL,
  PRIMARY KEY (id)
);
-- permits (Assets V1, AssetsRepo): the asset form's fields and QR code path, an asset type's configuration, the
-- feature attribute values of an asset, an asset's checks, its projects, an entity's sites per kind
-- (Organisation_SitesRepo) and the users a maintenance schedule is assigned to.
ALTER TABLE asset_types ADD COLUMN IF NOT EXISTS `configuration` TEXT NULL;
CREATE TABLE IF NOT EXISTS `asset_attribute_values` (
  id INT NOT NULL AUTO_INCREMENT,
  `asset_id` INT NOT NULL,
  `feature_id` INT NOT NULL,
  `attribute_value` TEXT NULL,
  `organisation_id` INT NULL,
  `status` TINYINT NOT NULL DEFAULT 1,
  `created_on` DATETIME NULL,
  `modified_on` DATETIME NULL,
  PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS `asset_checks` (
  id INT NOT NULL AUTO_INCREMENT,
  `asset_id` INT NOT NULL,
  `checks` LONGTEXT NULL,
  `status` TINYINT NOT NULL DEFAULT 1,
  PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS `asset_projects` (
  id INT NOT NULL AUTO_INCREMENT,
  `asset_id` INT NOT NULL,
  `project_id` INT NOT NULL,
  `status` TINYINT NOT NULL DEFAULT 1,
  PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS `organisation_sites` (
  id INT NOT NULL AUTO_INCREMENT,
  `entity_id` INT NOT NULL,
  `location_id` INT NOT NULL,
  `entity_type` INT NOT NULL,
  `status` TINYINT NOT NULL DEFAULT 1,
  `created_on` DATETIME NULL,
  `modified_on` DATETIME NULL,
  PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS `asset_maintenance_users` (
  id INT NOT NULL AUTO_INCREMENT,
  `asset_maintenance_id` INT NOT NULL,
  `user_id` INT NOT NULL,
  `status` TINYINT NOT NULL DEFAULT 1,
  PRIMARY KEY (id)
);

-- Health (HealthBLL, IncidentManagementRepo) and the TNI of Courses (CoursesRepo).
-- The incident a health record raises keeps the record's supervisor.
ALTER TABLE incident_management_incidents ADD COLUMN IF NOT EXISTS supervisor_id INT NULL;
-- A health history row's entity is an ENUM of the HealthCommentEntityType names in their order (1 = Health):
-- HealthRepo writes the member's number and compares with its name.
ALTER TABLE health_history MODIFY COLUMN entity_type ENUM('Health','HealthType') NULL;
-- A TNI's author and where its attendee allocation stands (AttendeeAllocationStatus), whether each of its
-- courses gets a batch, and who wrote its course and role links when (CoursesRepo).
ALTER TABLE training_need_identification ADD COLUMN IF NOT EXISTS created_by INT NULL,
    ADD COLUMN IF NOT EXISTS attendee_allocation_status INT NOT NULL DEFAULT 0;
ALTER TABLE training_need_identification_courses ADD COLUMN IF NOT EXISTS is_enabled INT NULL,
    ADD COLUMN IF NOT EXISTS created_on DATETIME NULL, ADD COLUMN IF NOT EXISTS created_by INT NULL,
    ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL, ADD COLUMN IF NOT EXISTS modified_by INT NULL;
ALTER TABLE training_need_identification_roles ADD COLUMN IF NOT EXISTS created_on DATETIME NULL,
    ADD COLUMN IF NOT EXISTS created_by INT NULL, ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL,
    ADD COLUMN IF NOT EXISTS modified_by INT NULL;
-- A course's content modules (CourseContentDBO): name, kind (CourseContentType), file or link, duration, stamps, status.
ALTER TABLE course_contents ADD COLUMN IF NOT EXISTS module_name VARCHAR(255) NULL, ADD COLUMN IF NOT EXISTS content_type INT NULL,
    ADD COLUMN IF NOT EXISTS file_url VARCHAR(500) NULL, ADD COLUMN IF NOT EXISTS link_url VARCHAR(500) NULL,
    ADD COLUMN IF NOT EXISTS module_duration VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS created_on DATETIME NULL,
    ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL, ADD COLUMN IF NOT EXISTS status INT NULL;
-- A course schedule's times, quiz timer and faculty notification (CourseScheduleDBO), and who linked its faculty and
-- sites when.
ALTER TABLE course_schedules ADD COLUMN IF NOT EXISTS start_time TIME NULL, ADD COLUMN IF NOT EXISTS end_time TIME NULL,
    ADD COLUMN IF NOT EXISTS timer INT NULL, ADD COLUMN IF NOT EXISTS faculty_user_notification TINYINT(1) NULL;
ALTER TABLE course_schedule_faculties ADD COLUMN IF NOT EXISTS created_on DATETIME NULL, ADD COLUMN IF NOT EXISTS created_by INT NULL,
    ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL, ADD COLUMN IF NOT EXISTS modified_by INT NULL;
ALTER TABLE course_schedule_sites ADD COLUMN IF NOT EXISTS created_on DATETIME NULL, ADD COLUMN IF NOT EXISTS created_by INT NULL,
    ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL, ADD COLUMN IF NOT EXISTS modified_by INT NULL;
-- A batch's attachments (BatchAttachmentDBO): the batch, the file and its kind, who added it when.
ALTER TABLE batch_attachments ADD COLUMN IF NOT EXISTS batch_id INT NULL, ADD COLUMN IF NOT EXISTS file_path VARCHAR(500) NULL,
    ADD COLUMN IF NOT EXISTS attachment_type VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS created_on DATETIME NULL,
    ADD COLUMN IF NOT EXISTS created_by INT NULL;
-- A course's pre/post training quiz (CourseQuizQuestionDBO, CourseQuizOptionDBO) and a participant's submitted quiz with
-- the options answered per question; a batch's QR PDF.
CREATE TABLE IF NOT EXISTS course_quiz_questions (
  id INT NOT NULL AUTO_INCREMENT,
  course_id INT NULL, quiz_type INT NULL, question TEXT NULL, question_type VARCHAR(50) NULL, multi_select TINYINT(1) NULL,
  no_of_options INT NULL, is_mandatory INT NULL, display_order INT NULL, reference_image VARCHAR(500) NULL,
  created_on DATETIME NULL, created_by INT NULL, modified_on DATETIME NULL, modified_by INT NULL, status INT NULL,
  PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS course_quiz_options (
  id INT NOT NULL AUTO_INCREMENT,
  question_id INT NULL, label VARCHAR(1000) NULL, display_order INT NULL, expected_answer TINYINT(1) NULL,
  created_on DATETIME NULL, created_by INT NULL, status INT NULL,
  PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS participant_user_quizzes (
  id INT NOT NULL AUTO_INCREMENT,
  course_id INT NULL, batch_id INT NULL, participant_id INT NULL, quiz_type INT NULL, uid VARCHAR(64) NULL,
  total_marks INT NULL, total_marks_in_percentage DECIMAL(7,2) NULL,
  created_on DATETIME NULL, created_by INT NULL, modified_on DATETIME NULL, modified_by INT NULL, status INT NULL,
  PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS user_question_responses (
  id INT NOT NULL AUTO_INCREMENT,
  participant_quiz_id INT NULL, question_id INT NULL,
  PRIMARY KEY (id)
);
CREATE TABLE IF NOT EXISTS user_question_response_answers (
  id INT NOT NULL AUTO_INCREMENT,
  response_id INT NULL, option_id INT NULL, created_on DATETIME NULL, created_by INT NULL,
  PRIMARY KEY (id)
);
ALTER TABLE course_batches ADD COLUMN IF NOT EXISTS qr_code_pdf_path VARCHAR(500) NULL;

-- Visitors (VisitorsRepo, misc part): the kinds of visit an organisation receives (a row without an organisation is
-- offered to all), and a visit's details, approval, photo, check-in and check-out.
CREATE TABLE IF NOT EXISTS visitor_visit_types (
  id INT NOT NULL AUTO_INCREMENT,
  organisation_id INT NULL,
  name VARCHAR(255) NOT NULL,
  status INT NULL DEFAULT 1,
  PRIMARY KEY (id)
);
ALTER TABLE visitors_visiting_records
  ADD COLUMN IF NOT EXISTS visit_uid VARCHAR(100) NULL,
  ADD COLUMN IF NOT EXISTS visitor_mobile_number VARCHAR(20) NULL,
  ADD COLUMN IF NOT EXISTS visitor_photo VARCHAR(500) NULL,
  ADD COLUMN IF NOT EXISTS visit_type INT NULL,
  ADD COLUMN IF NOT EXISTS site_id INT NULL,
  ADD COLUMN IF NOT EXISTS person_to_visit_user_id INT NULL,
  ADD COLUMN IF NOT EXISTS visitor_count INT NULL,
  ADD COLUMN IF NOT EXISTS other_visitors_names TEXT NULL,
  ADD COLUMN IF NOT EXISTS visitor_entry_time DATETIME NULL,
  ADD COLUMN IF NOT EXISTS visitor_expected_exit_time DATETIME NULL,
  ADD COLUMN IF NOT EXISTS purpose_of_visit VARCHAR(1000) NULL,
  ADD COLUMN IF NOT EXISTS is_induction_done TINYINT(1) NULL,
  ADD COLUMN IF NOT EXISTS visit_approved_by INT NULL,
  ADD COLUMN IF NOT EXISTS visit_request_status INT NULL,
  ADD COLUMN IF NOT EXISTS created_on DATETIME NULL,
  ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL,
  ADD COLUMN IF NOT EXISTS created_by INT NULL,
  ADD COLUMN IF NOT EXISTS modified_by INT NULL,
  ADD COLUMN IF NOT EXISTS checked_in_by INT NULL,
  ADD COLUMN IF NOT EXISTS checked_in_at DATETIME NULL,
  ADD COLUMN IF NOT EXISTS checked_out_by INT NULL,
  ADD COLUMN IF NOT EXISTS checked_out_at DATETIME NULL;

-- The MOC requests of MocController (MocRepo): the organisation's MOC statuses in position order
-- (3 pending with the approvers, 4 sent for clarification, 5 approved/ready for review, 6 rejected); a request's
-- location, description and editor; approvers by role or user with the date they acted; a category's checks
-- configuration and short code; one active checks row per request (the sections as JSON); the clarifications
-- approvers ask of the initiator (status as MocClarificationStatusEnum's number and name); the history of a request
-- or category (entity_type as MocCommentEntityType's number), whose files are attachments of EntityType MocHistory.
CREATE TABLE IF NOT EXISTS moc_organisation_statuses (
  id INT AUTO_INCREMENT PRIMARY KEY,
  organisation_id INT NULL,
  name VARCHAR(255) NULL,
  past_tense_name VARCHAR(255) NULL,
  position INT NULL,
  status INT NULL DEFAULT 1,
  created_on DATETIME NULL,
  modified_on DATETIME NULL
);
ALTER TABLE moc_categories ADD COLUMN IF NOT EXISTS configuration LONGTEXT NULL,
  ADD COLUMN IF NOT EXISTS short_code VARCHAR(20) NULL,
  ADD COLUMN IF NOT EXISTS created_on DATETIME NULL,
  ADD COLUMN IF NOT EXISTS created_by INT NULL,
  ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL,
  ADD COLUMN IF NOT EXISTS modified_by INT NULL;
ALTER TABLE moc_site_categories ADD COLUMN IF NOT EXISTS created_by INT NULL,
  ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL,
  ADD COLUMN IF NOT EXISTS modified_by INT NULL;
CREATE TABLE IF NOT EXISTS moc_checks (
  id INT AUTO_INCREMENT PRIMARY KEY,
  moc_id INT NULL,
  checks LONGTEXT NULL,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  status INT NULL
);
CREATE TABLE IF NOT EXISTS moc_clarifications (
  id INT AUTO_INCREMENT PRIMARY KEY,
  moc_id INT NULL,
  approver_id INT NULL,
  user_id INT NULL,
  clarification TEXT NULL,
  answer TEXT NULL,
  clarification_status INT NULL,
  clarification_status_string VARCHAR(50) NULL,
  clarified_by INT NULL,
  created_by INT NULL,
  created_on DATETIME NULL,
  modified_by INT NULL,
  modified_on DATETIME NULL,
  status INT NULL
);
CREATE TABLE IF NOT EXISTS moc_history (
  id INT AUTO_INCREMENT PRIMARY KEY,
  moc_id INT NULL,
  entity_id INT NULL,
  entity_type INT NULL,
  comment TEXT NULL,
  status_id INT NULL,
  created_by INT NULL,
  modified_by INT NULL,
  created_on DATETIME NULL,
  modified_on DATETIME NULL,
  status INT NULL
);

-- A bulk export's Task Engine batch id is text (BulkExportRepo stores the id the Task Engine answers and
-- finds the export by it when the engine's webhook names the batch).
ALTER TABLE bulk_export_requests MODIFY COLUMN task_engine_batch_id VARCHAR(64) NULL;


-- Safety alerts (SafetyAlertsController / SafetyAlertsRepo): the alert row's own columns, its one
-- active checks row (checks, action checks, list-page checks, transition history) and its assignees.

CREATE TABLE IF NOT EXISTS safety_alert_checks (
  id INT NOT NULL AUTO_INCREMENT,
  safety_alert_id INT NOT NULL,
  organisation_id INT NOT NULL,
  checks LONGTEXT NULL,
  action_checks LONGTEXT NULL,
  list_page_checks LONGTEXT NULL,
  transition_history LONGTEXT NULL,
  created_on DATETIME NULL,
  modified_on DATETIME NULL,
  created_by INT NULL,
  modified_by INT NULL,
  status INT NOT NULL DEFAULT 1,
  PRIMARY KEY (id),
  KEY ix_safety_alert_checks_alert (safety_alert_id)
);

CREATE TABLE IF NOT EXISTS safety_alert_assignees (
  id INT NOT NULL AUTO_INCREMENT,
  safety_alert_id INT NOT NULL,
  user_id INT NOT NULL,
  created_on DATETIME NULL,
  modified_on DATETIME NULL,
  created_by INT NULL,
  modified_by INT NULL,
  status INT NOT NULL DEFAULT 1,
  PRIMARY KEY (id),
  KEY ix_safety_alert_assignees_alert (safety_alert_id)
);

-- ActionTrackersRepo's write side (ActionTrackersBll create/update/delete): a tracker resolved through the
-- workflow keeps when and by whom; an assignee row keeps the tracker's organisation.
ALTER TABLE action_tracker_assignees ADD COLUMN IF NOT EXISTS organisation_id INT NULL;

-- The QR attendance of a training batch (TrainingAttendanceQrRepo.AddHistory) writes a history row's entity_type
-- as the TniCommentEntityType name, CoursesRepo writes and reads it by number: an ENUM column of the type names in
-- their order (1 = Tni) answers to both.
ALTER TABLE training_need_identification_history MODIFY COLUMN entity_type ENUM('Tni','TrainingRegister') NULL;
-- PPERepo writes a PPE attachment's entity_type as the PPEEntityType name and reads it by number: an ENUM of the
-- type names in their order (1 = PPEIssue).
ALTER TABLE ppe_issue_attachments MODIFY COLUMN entity_type ENUM('PPEIssue','PPEItem','PpeComment') NULL;

-- The multi-site ticket counts (IncidentsRepo.GetMultiDashboardIncidentsCounts, POST Organisations/{orgId}/Incidents/Counts).
-- The procedure counts the organisation's active tickets in the given statuses per site (an area under its site) into the
-- session's table `@@TicketsCountForMultipleSites`, which the caller reads next on the same connection: JobsOpened all of
-- them, JobsNew those at the open status position, JobsPendingApproval at the pending one (2), JobsClosed at the closed
-- one (3), JobsInProgress those assigned and not closed, JobsValidated those resolved, JobsNormal/High/Critical by
-- severity (low or moderate, major, critical); a ticket has no stop-work state (JobsStop 0). Optionally one user's own
-- or assigned tickets; the caller's filter text (conditions on i/ts/il/od/u) is appended as given (TicketsCountSource,
-- in the sitecounts block below).
DROP PROCEDURE IF EXISTS GetTicketsCountForMultiSiteOrg;
DELIMITER $$
CREATE PROCEDURE GetTicketsCountForMultiSiteOrg(IN OrgId INT, IN ModuleId INT, IN IncidentStatusIds TEXT, IN OpenStatus INT,
  IN Status INT, IN Modules TEXT, IN Sites TEXT, IN ReportedDateFrom DATETIME, IN ReportedDateTo DATETIME,
  IN ParamterFilters TEXT, IN Lang VARCHAR(20), IN UserId INT, IN ModuleViewTypes TEXT)
BEGIN
  DROP TEMPORARY TABLE IF EXISTS `@@TicketsCountForMultipleSites`;
  CREATE TEMPORARY TABLE `@@TicketsCountForMultipleSites` (SiteId INT NOT NULL, RequestId VARCHAR(64) NULL,
    SiteName VARCHAR(255) NULL, JobsOpened INT NOT NULL, JobsValidated INT NOT NULL, JobsClosed INT NOT NULL,
    JobsNew INT NOT NULL, JobsInProgress INT NOT NULL, JobsNormal INT NOT NULL, JobsHigh INT NOT NULL,
    JobsCritical INT NOT NULL, JobsStop INT NOT NULL, JobsPendingApproval INT NOT NULL);
  SET @mc_open = OpenStatus, @mc_status = Status, @mc_org = OrgId, @mc_statuses = IFNULL(IncidentStatusIds, ''),
      @mc_user = UserId, @mc_from = ReportedDateFrom, @mc_to = ReportedDateTo;
  SET @mc_sql = CONCAT('INSERT INTO `@@TicketsCountForMultipleSites`
    SELECT IFNULL(p.id, il.id), NULL, IFNULL(p.location_name, il.location_name),
      COUNT(DISTINCT i.id),
      COUNT(DISTINCT CASE WHEN i.resolved_on IS NOT NULL THEN i.id END),
      COUNT(DISTINCT CASE WHEN ts.position = 3 THEN i.id END),
      COUNT(DISTINCT CASE WHEN ts.position = @mc_open THEN i.id END),
      COUNT(DISTINCT CASE WHEN ia.id IS NOT NULL AND ts.position <> 3 THEN i.id END),
      COUNT(DISTINCT CASE WHEN IFNULL(i.severity, 1) <= 2 THEN i.id END),
      COUNT(DISTINCT CASE WHEN i.severity = 3 THEN i.id END),
      COUNT(DISTINCT CASE WHEN i.severity = 4 THEN i.id END),
      0,
      COUNT(DISTINCT CASE WHEN ts.position = 2 THEN i.id END)
  ', TicketsCountSource(ParamterFilters), ' GROUP BY IFNULL(p.id, il.id), IFNULL(p.location_name, il.location_name)');
  PREPARE mc_stmt FROM @mc_sql;
  EXECUTE mc_stmt;
  DEALLOCATE PREPARE mc_stmt;
END$$
DELIMITER ;

-- The safety alert counts (IncidentsRepo.GetDashboardSafetyAlertCounts / GetMultiDashboardSafetyAlertCounts,
-- POST Organisations/{orgId}/Incidents/Counts with the organisation's EnableSafetyAlertV2 page flag on). The organisation's
-- active alerts (safety_alerts), counted as the ticket procedure counts tickets: all raised, those open (state 'open'),
-- those assigned and not closed, those closed (state 'closed', as the V2 reports count them, ReportsRepo). The caller's
-- filter text names ticket columns and is appended as given: i is the alert (incident_uid its uid, ticket_module_id its
-- category, created its creation time), ts its workflow state type, ma its category (title its name), il its site, u its
-- reporter, od a division (an alert has none).
DROP PROCEDURE IF EXISTS GetSafetyAlertsCountForOrg;
DROP PROCEDURE IF EXISTS GetSafetyAlertsCountForMultiSiteOrg;
DROP FUNCTION IF EXISTS SafetyAlertsCountSource;
DELIMITER $$
-- The alerts both procedures count, with the tables the filter text names (@sc_* set by the procedure).
CREATE FUNCTION SafetyAlertsCountSource() RETURNS TEXT DETERMINISTIC NO SQL
  RETURN '
    FROM (SELECT sa.*, sa.uid AS incident_uid, sa.category_id AS ticket_module_id, sa.created_on AS created
          FROM safety_alerts sa WHERE sa.organisation_id = @sc_org AND sa.status = @sc_status) i
    INNER JOIN incident_locations il ON il.id = i.site_id
    LEFT JOIN workflow_state_types ts ON ts.id = i.alert_state_type_id
    LEFT JOIN (SELECT id, name AS title FROM category_configurations) ma ON ma.id = i.category_id
    LEFT JOIN organisation_divisions od ON 1 = 0
    LEFT JOIN users u ON u.id = i.reported_by
    LEFT JOIN safety_alert_assignees sa_a ON sa_a.safety_alert_id = i.id AND sa_a.status = @sc_status
    WHERE (@sc_from IS NULL OR i.created >= @sc_from) AND (@sc_to IS NULL OR i.created < @sc_to) '$$
CREATE PROCEDURE GetSafetyAlertsCountForOrg(IN OrgId INT, IN ModuleId INT, IN Status INT, IN Modules TEXT, IN Sites TEXT,
  IN ReportedDateFrom DATETIME, IN ReportedDateTo DATETIME, IN ParamterFilters TEXT)
BEGIN
  SET @sc_status = Status, @sc_org = OrgId, @sc_from = ReportedDateFrom, @sc_to = ReportedDateTo;
  SET @sc_sql = CONCAT('SELECT COUNT(DISTINCT i.id) AS TotalAlert,
      COUNT(DISTINCT CASE WHEN sa_a.id IS NOT NULL AND LOWER(IFNULL(i.alert_state, '''')) <> ''closed'' THEN i.id END) AS AssignedAlert,
      COUNT(DISTINCT CASE WHEN LOWER(i.alert_state) = ''closed'' THEN i.id END) AS ClosedAlert,
      COUNT(DISTINCT CASE WHEN LOWER(i.alert_state) = ''open'' THEN i.id END) AS OpenAlert
  ', SafetyAlertsCountSource(),
    REPLACE(REPLACE(IFNULL(ParamterFilters, ''), '@ReportedDateFrom', '@sc_from'), '@ReportedDateTo', '@sc_to'));
  PREPARE sc_stmt FROM @sc_sql;
  EXECUTE sc_stmt;
  DEALLOCATE PREPARE sc_stmt;
END$$
-- Per site into the session's table `@@SafetyAlertsCountForMultipleSites`, which the caller reads next on the same
-- connection: SafetyObservationsOpened all raised, SafetyObservationsClosed those closed.
CREATE PROCEDURE GetSafetyAlertsCountForMultiSiteOrg(IN OrgId INT, IN ModuleId INT, IN Status INT, IN Modules TEXT,
  IN Sites TEXT, IN ReportedDateFrom DATETIME, IN ReportedDateTo DATETIME, IN ParamterFilters TEXT)
BEGIN
  DROP TEMPORARY TABLE IF EXISTS `@@SafetyAlertsCountForMultipleSites`;
  CREATE TEMPORARY TABLE `@@SafetyAlertsCountForMultipleSites` (SiteId INT NOT NULL, RequestId VARCHAR(64) NULL,
    SiteName VARCHAR(255) NULL, SafetyObservationsOpened INT NOT NULL, SafetyObservationsClosed INT NOT NULL);
  SET @sc_status = Status, @sc_org = OrgId, @sc_from = ReportedDateFrom, @sc_to = ReportedDateTo;
  SET @sc_sql = CONCAT('INSERT INTO `@@SafetyAlertsCountForMultipleSites`
    SELECT il.id, NULL, il.location_name, COUNT(DISTINCT i.id),
      COUNT(DISTINCT CASE WHEN LOWER(i.alert_state) = ''closed'' THEN i.id END)
  ', SafetyAlertsCountSource(),
    REPLACE(REPLACE(IFNULL(ParamterFilters, ''), '@ReportedDateFrom', '@sc_from'), '@ReportedDateTo', '@sc_to'),
    ' GROUP BY il.id, il.location_name');
  PREPARE sc_stmt FROM @sc_sql;
  EXECUTE sc_stmt;
  DEALLOCATE PREPARE sc_stmt;
END$$
DELIMITER ;

-- The single-site ticket counts (IncidentsRepo.GetDashboardIncidentsCounts, GET Organisations/{orgId}/Incidents/
-- Site/{siteId}/Counts; GetDashboardIncidentsCountsForUser). The organisation's tickets are counted as the multi-site
-- procedure counts them (the same tickets and tables, TicketsCountSource), in one row as TicketDashboardCountsDTO names
-- it: TotalAlert all, OpenAlert those at the open status position, ClosedAlert those at the closed one (3, as JobsClosed;
-- the caller's ClosedStatus 4 is the assigned position, IncidentOrgStatusEnum), AssignedAlert those assigned and not
-- closed (as JobsInProgress). The caller's filter text (its site, an area counting under its site) is appended as given.
DROP PROCEDURE IF EXISTS GetTicketsCountForOrg;
DROP FUNCTION IF EXISTS TicketsCountSource;
DELIMITER $$
-- The tickets both procedures count, with the tables the filter text names (@mc_* set by the procedure).
CREATE FUNCTION TicketsCountSource(ParamterFilters TEXT) RETURNS TEXT DETERMINISTIC NO SQL
  RETURN CONCAT('
    FROM incidents i
    INNER JOIN incident_statuses ts ON ts.id = i.incident_status_id
    INNER JOIN incident_locations il ON il.id = i.location_id
    LEFT JOIN incident_locations p ON p.id = il.location_id
    LEFT JOIN organisation_divisions od ON od.id = i.division_id
    LEFT JOIN users u ON u.id = i.user_id
    LEFT JOIN incident_assignees ia ON ia.incident_id = i.id AND ia.status = @mc_status
    WHERE i.organisation_id = @mc_org AND i.status = @mc_status AND FIND_IN_SET(i.incident_status_id, @mc_statuses) > 0
      AND (@mc_user IS NULL OR i.user_id = @mc_user OR ia.assigned_to = @mc_user)
      AND (@mc_from IS NULL OR i.created >= @mc_from) AND (@mc_to IS NULL OR i.created < @mc_to) ',
    REPLACE(REPLACE(IFNULL(ParamterFilters, ''), '@ReportedDateFrom', '@mc_from'), '@ReportedDateTo', '@mc_to'))$$
CREATE PROCEDURE GetTicketsCountForOrg(IN OrgId INT, IN ModuleId INT, IN IncidentStatusIds TEXT, IN OpenStatus INT,
  IN ClosedStatus INT, IN Status INT, IN Modules TEXT, IN Sites TEXT, IN ReportedDateFrom DATETIME,
  IN ReportedDateTo DATETIME, IN ParamterFilters TEXT, IN Lang VARCHAR(20), IN UserId INT, IN ModuleViewTypes TEXT)
BEGIN
  SET @mc_open = OpenStatus, @mc_status = Status, @mc_org = OrgId, @mc_statuses = IFNULL(IncidentStatusIds, ''),
      @mc_user = UserId, @mc_from = ReportedDateFrom, @mc_to = ReportedDateTo;
  SET @mc_sql = CONCAT('SELECT COUNT(DISTINCT i.id) AS TotalAlert,
      COUNT(DISTINCT CASE WHEN ts.position = @mc_open THEN i.id END) AS OpenAlert,
      COUNT(DISTINCT CASE WHEN ts.position = 3 THEN i.id END) AS ClosedAlert,
      COUNT(DISTINCT CASE WHEN ia.id IS NOT NULL AND ts.position <> 3 THEN i.id END) AS AssignedAlert
  ', TicketsCountSource(ParamterFilters));
  PREPARE mc_stmt FROM @mc_sql;
  EXECUTE mc_stmt;
  DEALLOCATE PREPARE mc_stmt;
END$$
DELIMITER ;

-- The notifications a workflow defines on a transition, which the State Router (stand-in) answers with the move
-- (WorkflowTransitionNotificationDto): whom (target type 1 role, 2 user, 3 dynamic actor, 4 static actor), the channel,
-- the template, the approval step it belongs to (scope: 1 intermediate, 2 approval, 3 rejection; none: the move itself)
-- and the recipient scope policy (JSON: Mode, Scopes).
CREATE TABLE IF NOT EXISTS workflow_transition_notifications (
  id INT NOT NULL AUTO_INCREMENT,
  transition_id INT NOT NULL,
  target_type INT NOT NULL DEFAULT 1,
  notify_role_id INT NULL,
  notify_user_id INT NULL,
  dynamic_actor_key VARCHAR(64) NULL,
  static_actor_key VARCHAR(64) NULL,
  notification_channel VARCHAR(500) NULL,
  template_id INT NOT NULL,
  scope INT NULL,
  recipient_scope_policy LONGTEXT NULL,
  status INT NOT NULL DEFAULT 1,
  PRIMARY KEY (id),
  KEY ix_workflow_transition_notifications_transition (transition_id)
);

-- NotificationsRepo inserts a notification and its deliveries (user_notifications) without their row status or
-- read flag and lists only rows of status 1: a new row is active and a new delivery unread.
ALTER TABLE notifications ALTER COLUMN status SET DEFAULT 1;
ALTER TABLE user_notifications ALTER COLUMN status SET DEFAULT 1, ALTER COLUMN is_read SET DEFAULT 0;
-- A notification template's and a notification entity's entity type and a template's JSReport template id are text
-- (NotificationTemplateDBO, NotificationEntitiesDbo), their variables a list, a template's version a number.
ALTER TABLE notification_entities MODIFY entity_type VARCHAR(255) NULL, MODIFY variables TEXT NULL;
ALTER TABLE notification_templates MODIFY entity_type VARCHAR(255) NULL, MODIFY jsreport_template_id VARCHAR(255) NULL,
  MODIFY variables TEXT NULL, MODIFY version INT NULL;
-- A user's push history keeps the push's type by name (UserPushNotificationHistoryDBO.NotificationType, 004's AwsHelper).
ALTER TABLE user_push_notification_history MODIFY notification_type VARCHAR(255) NULL;

-- The pending-with-me filter of the environment management list (PendingWithMeQueryHelper) reads the actions
-- taken on a record from its checks row, as the other V2 modules' checks tables have them.
ALTER TABLE environment_management_checks_v2 ADD COLUMN IF NOT EXISTS `action_checks` TEXT NULL;

-- The State Router stand-in keeps each workflow transition's request (display name, comment and geo-fence flags,
-- next screen, approval policy) as JSON beside its columns, to answer the definition, startable states and transitions.
ALTER TABLE workflow_transitions ADD COLUMN IF NOT EXISTS definition LONGTEXT NULL;

-- ==================== end 003 ====================



-- ==================== 002 RenewalReminder ====================

-- Attendance check-ins/check-outs and the per-user travel stats the midnight job builds from the
-- last day's points (MIDNIGHT_EXECUTE, UserAttendanceStatsHelper).
CREATE TABLE IF NOT EXISTS attendance (
  id INT AUTO_INCREMENT PRIMARY KEY,
  user_id INT NOT NULL,
  organisation_id INT NOT NULL,
  site_id INT NULL,
  check_in_time DATETIME NULL,
  check_out_time DATETIME NULL,
  check_in_comment VARCHAR(500) NULL,
  check_out_comment VARCHAR(500) NULL,
  duration INT NULL,
  check_in_photo VARCHAR(500) NULL,
  check_out_photo VARCHAR(500) NULL,
  check_in_latitude DECIMAL(10,7) NULL,
  check_in_longitude DECIMAL(10,7) NULL,
  check_out_latitude DECIMAL(10,7) NULL,
  check_out_longitude DECIMAL(10,7) NULL,
  geofence_config TEXT NULL,
  session_status VARCHAR(20) NULL,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  created_by INT NULL,
  updated_on DATETIME NULL,
  updated_by INT NULL
);
ALTER TABLE attendance ADD COLUMN IF NOT EXISTS user_id INT NOT NULL DEFAULT 0;
ALTER TABLE attendance ADD COLUMN IF NOT EXISTS organisation_id INT NOT NULL DEFAULT 0;
ALTER TABLE attendance ADD COLUMN IF NOT EXISTS site_id INT NULL;
ALTER TABLE attendance ADD COLUMN IF NOT EXISTS check_in_time DATETIME NULL;
ALTER TABLE attendance ADD COLUMN IF NOT EXISTS check_out_time DATETIME NULL;
ALTER TABLE attendance ADD COLUMN IF NOT EXISTS check_in_comment VARCHAR(500) NULL;
ALTER TABLE attendance ADD COLUMN IF NOT EXISTS check_out_comment VARCHAR(500) NULL;
ALTER TABLE attendance ADD COLUMN IF NOT EXISTS duration INT NULL;
ALTER TABLE attendance ADD COLUMN IF NOT EXISTS check_in_photo VARCHAR(500) NULL;
ALTER TABLE attendance ADD COLUMN IF NOT EXISTS check_out_photo VARCHAR(500) NULL;
ALTER TABLE attendance ADD COLUMN IF NOT EXISTS check_in_latitude DECIMAL(10,7) NULL;
ALTER TABLE attendance ADD COLUMN IF NOT EXISTS check_in_longitude DECIMAL(10,7) NULL;
ALTER TABLE attendance ADD COLUMN IF NOT EXISTS check_out_latitude DECIMAL(10,7) NULL;
ALTER TABLE attendance ADD COLUMN IF NOT EXISTS check_out_longitude DECIMAL(10,7) NULL;
ALTER TABLE attendance ADD COLUMN IF NOT EXISTS geofence_config TEXT NULL;
ALTER TABLE attendance ADD COLUMN IF NOT EXISTS session_status VARCHAR(20) NULL;
ALTER TABLE attendance ADD COLUMN IF NOT EXISTS status TINYINT NOT NULL DEFAULT 1;
ALTER TABLE attendance ADD COLUMN IF NOT EXISTS created_on DATETIME NULL;
ALTER TABLE attendance ADD COLUMN IF NOT EXISTS created_by INT NULL;
ALTER TABLE attendance ADD COLUMN IF NOT EXISTS updated_on DATETIME NULL;
ALTER TABLE attendance ADD COLUMN IF NOT EXISTS updated_by INT NULL;

CREATE TABLE IF NOT EXISTS user_attendance_stats (
  id INT AUTO_INCREMENT PRIMARY KEY,
  user_id INT NOT NULL,
  organisation_id INT NOT NULL,
  kms_travelled DECIMAL(12,3) NOT NULL DEFAULT 0,
  google_maps_polyline TEXT NULL,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  modified_on DATETIME NULL
);
ALTER TABLE user_attendance_stats ADD COLUMN IF NOT EXISTS user_id INT NOT NULL DEFAULT 0;
ALTER TABLE user_attendance_stats ADD COLUMN IF NOT EXISTS organisation_id INT NOT NULL DEFAULT 0;
ALTER TABLE user_attendance_stats ADD COLUMN IF NOT EXISTS kms_travelled DECIMAL(12,3) NOT NULL DEFAULT 0;
ALTER TABLE user_attendance_stats ADD COLUMN IF NOT EXISTS google_maps_polyline TEXT NULL;
ALTER TABLE user_attendance_stats ADD COLUMN IF NOT EXISTS status TINYINT NOT NULL DEFAULT 1;
ALTER TABLE user_attendance_stats ADD COLUMN IF NOT EXISTS created_on DATETIME NULL;
ALTER TABLE user_attendance_stats ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL;

-- Assets as the scheduled jobs read them (AssetsRepo): sites (asset_locations), scheduled
-- maintenance with its roles, assignees and logs (HOURLY_EXECUTE), usage readings, units and
-- usage-based maintenance with its alerts (HOURLY_EXECUTE), incidents linked to assets and the
-- monthly asset stats (MONTHLY_EXECUTE).

CREATE TABLE IF NOT EXISTS asset_locations (
  id INT AUTO_INCREMENT PRIMARY KEY,
  asset_id INT NOT NULL,
  location_id INT NOT NULL,
  status TINYINT NOT NULL DEFAULT 1
);
ALTER TABLE asset_locations ADD COLUMN IF NOT EXISTS asset_id INT NOT NULL DEFAULT 0;
ALTER TABLE asset_locations ADD COLUMN IF NOT EXISTS location_id INT NOT NULL DEFAULT 0;
ALTER TABLE asset_locations ADD COLUMN IF NOT EXISTS status TINYINT NOT NULL DEFAULT 1;

CREATE TABLE IF NOT EXISTS asset_maintenance_roles (
  id INT AUTO_INCREMENT PRIMARY KEY,
  asset_maintenance_id INT NOT NULL,
  mimeto_role_id INT NOT NULL,
  status TINYINT NOT NULL DEFAULT 1
);
ALTER TABLE asset_maintenance_roles ADD COLUMN IF NOT EXISTS asset_maintenance_id INT NOT NULL DEFAULT 0;
ALTER TABLE asset_maintenance_roles ADD COLUMN IF NOT EXISTS mimeto_role_id INT NOT NULL DEFAULT 0;
ALTER TABLE asset_maintenance_roles ADD COLUMN IF NOT EXISTS status TINYINT NOT NULL DEFAULT 1;

CREATE TABLE IF NOT EXISTS asset_maintenance_assignees (
  id INT AUTO_INCREMENT PRIMARY KEY,
  asset_maintenance_id INT NOT NULL,
  user_id INT NOT NULL,
  status TINYINT NOT NULL DEFAULT 1
);
ALTER TABLE asset_maintenance_assignees ADD COLUMN IF NOT EXISTS asset_maintenance_id INT NOT NULL DEFAULT 0;
ALTER TABLE asset_maintenance_assignees ADD COLUMN IF NOT EXISTS user_id INT NOT NULL DEFAULT 0;
ALTER TABLE asset_maintenance_assignees ADD COLUMN IF NOT EXISTS status TINYINT NOT NULL DEFAULT 1;

CREATE TABLE IF NOT EXISTS asset_maintenance_logs (
  id INT AUTO_INCREMENT PRIMARY KEY,
  asset_maintenance_id INT NULL,
  scheduled_on DATETIME NULL,
  entity_ids VARCHAR(1000) NULL,
  mimeto_module_id INT NOT NULL DEFAULT 0,
  created_on DATETIME NULL,
  modified_on DATETIME NULL,
  status TINYINT NOT NULL DEFAULT 0
);
ALTER TABLE asset_maintenance_logs ADD COLUMN IF NOT EXISTS asset_maintenance_id INT NULL;
ALTER TABLE asset_maintenance_logs ADD COLUMN IF NOT EXISTS scheduled_on DATETIME NULL;
ALTER TABLE asset_maintenance_logs ADD COLUMN IF NOT EXISTS entity_ids VARCHAR(1000) NULL;
ALTER TABLE asset_maintenance_logs ADD COLUMN IF NOT EXISTS mimeto_module_id INT NOT NULL DEFAULT 0;
ALTER TABLE asset_maintenance_logs ADD COLUMN IF NOT EXISTS created_on DATETIME NULL;
ALTER TABLE asset_maintenance_logs ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL;
ALTER TABLE asset_maintenance_logs ADD COLUMN IF NOT EXISTS status TINYINT NOT NULL DEFAULT 0;

CREATE TABLE IF NOT EXISTS usage_units (
  id INT AUTO_INCREMENT PRIMARY KEY,
  unit VARCHAR(50) NOT NULL,
  organisation_id INT NOT NULL,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  modified_on DATETIME NULL
);
ALTER TABLE usage_units ADD COLUMN IF NOT EXISTS unit VARCHAR(50) NOT NULL DEFAULT '';
ALTER TABLE usage_units ADD COLUMN IF NOT EXISTS organisation_id INT NOT NULL DEFAULT 0;
ALTER TABLE usage_units ADD COLUMN IF NOT EXISTS status TINYINT NOT NULL DEFAULT 1;
ALTER TABLE usage_units ADD COLUMN IF NOT EXISTS created_on DATETIME NULL;
ALTER TABLE usage_units ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL;

CREATE TABLE IF NOT EXISTS asset_usage (
  id INT AUTO_INCREMENT PRIMARY KEY,
  asset_id INT NOT NULL,
  organisation_id INT NOT NULL,
  asset_usage DECIMAL(18,2) NOT NULL DEFAULT 0,
  unit_id INT NOT NULL,
  recorded_on DATETIME NOT NULL,
  status TINYINT NOT NULL DEFAULT 1
);
ALTER TABLE asset_usage ADD COLUMN IF NOT EXISTS asset_id INT NOT NULL DEFAULT 0;
ALTER TABLE asset_usage ADD COLUMN IF NOT EXISTS organisation_id INT NOT NULL DEFAULT 0;
ALTER TABLE asset_usage ADD COLUMN IF NOT EXISTS asset_usage DECIMAL(18,2) NOT NULL DEFAULT 0;
ALTER TABLE asset_usage ADD COLUMN IF NOT EXISTS unit_id INT NOT NULL DEFAULT 0;
ALTER TABLE asset_usage ADD COLUMN IF NOT EXISTS recorded_on DATETIME NULL;
ALTER TABLE asset_usage ADD COLUMN IF NOT EXISTS status TINYINT NOT NULL DEFAULT 1;

CREATE TABLE IF NOT EXISTS usage_maintenance (
  id INT AUTO_INCREMENT PRIMARY KEY,
  asset_id INT NULL,
  usage_limit DECIMAL(18,2) NOT NULL DEFAULT 0,
  unit_id INT NOT NULL,
  last_serviced_at DECIMAL(18,2) NULL,
  reminder_alert_before DECIMAL(18,2) NULL,
  is_reminder_alert_sent TINYINT NOT NULL DEFAULT 0,
  organisation_id INT NOT NULL,
  mimeto_module_id INT NOT NULL DEFAULT 0,
  module_category_id INT NOT NULL DEFAULT 0,
  comments VARCHAR(1000) NULL,
  created_on DATETIME NULL,
  modified_on DATETIME NULL,
  status TINYINT NOT NULL DEFAULT 1
);
ALTER TABLE usage_maintenance ADD COLUMN IF NOT EXISTS asset_id INT NULL;
ALTER TABLE usage_maintenance ADD COLUMN IF NOT EXISTS usage_limit DECIMAL(18,2) NOT NULL DEFAULT 0;
ALTER TABLE usage_maintenance ADD COLUMN IF NOT EXISTS unit_id INT NOT NULL DEFAULT 0;
ALTER TABLE usage_maintenance ADD COLUMN IF NOT EXISTS last_serviced_at DECIMAL(18,2) NULL;
ALTER TABLE usage_maintenance ADD COLUMN IF NOT EXISTS reminder_alert_before DECIMAL(18,2) NULL;
ALTER TABLE usage_maintenance ADD COLUMN IF NOT EXISTS is_reminder_alert_sent TINYINT NOT NULL DEFAULT 0;
ALTER TABLE usage_maintenance ADD COLUMN IF NOT EXISTS organisation_id INT NOT NULL DEFAULT 0;
ALTER TABLE usage_maintenance ADD COLUMN IF NOT EXISTS mimeto_module_id INT NOT NULL DEFAULT 0;
ALTER TABLE usage_maintenance ADD COLUMN IF NOT EXISTS module_category_id INT NOT NULL DEFAULT 0;
ALTER TABLE usage_maintenance ADD COLUMN IF NOT EXISTS comments VARCHAR(1000) NULL;
ALTER TABLE usage_maintenance ADD COLUMN IF NOT EXISTS created_on DATETIME NULL;
ALTER TABLE usage_maintenance ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL;
ALTER TABLE usage_maintenance ADD COLUMN IF NOT EXISTS status TINYINT NOT NULL DEFAULT 1;

CREATE TABLE IF NOT EXISTS usage_maintenance_alerts (
  id INT AUTO_INCREMENT PRIMARY KEY,
  organisation_id INT NOT NULL,
  asset_id INT NOT NULL,
  usage_maintenance_id INT NULL,
  mimeto_module_id INT NULL,
  usage_value DECIMAL(18,2) NOT NULL DEFAULT 0,
  unit_id INT NOT NULL,
  alert_status INT NOT NULL DEFAULT 0,
  alert_time DATETIME NULL,
  created_on DATETIME NULL,
  modified_on DATETIME NULL,
  status TINYINT NOT NULL DEFAULT 1
);
ALTER TABLE usage_maintenance_alerts ADD COLUMN IF NOT EXISTS organisation_id INT NOT NULL DEFAULT 0;
ALTER TABLE usage_maintenance_alerts ADD COLUMN IF NOT EXISTS asset_id INT NOT NULL DEFAULT 0;
ALTER TABLE usage_maintenance_alerts ADD COLUMN IF NOT EXISTS usage_maintenance_id INT NULL;
ALTER TABLE usage_maintenance_alerts ADD COLUMN IF NOT EXISTS mimeto_module_id INT NULL;
ALTER TABLE usage_maintenance_alerts ADD COLUMN IF NOT EXISTS usage_value DECIMAL(18,2) NOT NULL DEFAULT 0;
ALTER TABLE usage_maintenance_alerts ADD COLUMN IF NOT EXISTS unit_id INT NOT NULL DEFAULT 0;
ALTER TABLE usage_maintenance_alerts ADD COLUMN IF NOT EXISTS alert_status INT NOT NULL DEFAULT 0;
ALTER TABLE usage_maintenance_alerts ADD COLUMN IF NOT EXISTS alert_time DATETIME NULL;
ALTER TABLE usage_maintenance_alerts ADD COLUMN IF NOT EXISTS created_on DATETIME NULL;
ALTER TABLE usage_maintenance_alerts ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL;
ALTER TABLE usage_maintenance_alerts ADD COLUMN IF NOT EXISTS status TINYINT NOT NULL DEFAULT 1;

-- Scheduled escalations that CRON_EXECUTE sends when due (CronHelper): the columns it reads on
-- escalate_cron, which the 001 section creates.
ALTER TABLE escalate_cron ADD COLUMN IF NOT EXISTS escalate_type INT NULL;
ALTER TABLE escalate_cron ADD COLUMN IF NOT EXISTS status INT NULL;

-- Audits, MOCs, PSSRs and their reminders as the scheduled jobs read them (AuditRepo, MocRepo,
-- PssrRepo: MINUTE_EXECUTE's reminders, the weekly report rows, the monthly audit count); the
-- reminder tables follow the inspection reminders' shape.
CREATE TABLE IF NOT EXISTS audits (
  id INT AUTO_INCREMENT PRIMARY KEY,
  uid VARCHAR(100) NULL,
  organisation_id INT NOT NULL,
  site_id INT NULL,
  audit_type_id INT NULL,
  status_id INT NULL,
  name VARCHAR(255) NULL,
  start_date DATETIME NULL,
  end_date DATETIME NULL,
  created_on DATETIME NULL,
  created_by INT NULL,
  status TINYINT NOT NULL DEFAULT 1
);
ALTER TABLE audits ADD COLUMN IF NOT EXISTS uid VARCHAR(100) NULL;
ALTER TABLE audits ADD COLUMN IF NOT EXISTS organisation_id INT NOT NULL DEFAULT 0;
ALTER TABLE audits ADD COLUMN IF NOT EXISTS site_id INT NULL;
ALTER TABLE audits ADD COLUMN IF NOT EXISTS audit_type_id INT NULL;
ALTER TABLE audits ADD COLUMN IF NOT EXISTS status_id INT NULL;
ALTER TABLE audits ADD COLUMN IF NOT EXISTS name VARCHAR(255) NULL;
ALTER TABLE audits ADD COLUMN IF NOT EXISTS start_date DATETIME NULL;
ALTER TABLE audits ADD COLUMN IF NOT EXISTS end_date DATETIME NULL;
ALTER TABLE audits ADD COLUMN IF NOT EXISTS created_on DATETIME NULL;
ALTER TABLE audits ADD COLUMN IF NOT EXISTS created_by INT NULL;
ALTER TABLE audits ADD COLUMN IF NOT EXISTS status TINYINT NOT NULL DEFAULT 1;

CREATE TABLE IF NOT EXISTS audit_reminders (
  id INT AUTO_INCREMENT PRIMARY KEY,
  organisation_id INT NOT NULL,
  audit_id INT NOT NULL,
  user_id VARCHAR(500) NULL,
  days INT NOT NULL DEFAULT 0,
  hours INT NOT NULL DEFAULT 0,
  minutes INT NOT NULL DEFAULT 0,
  notification TINYINT NOT NULL DEFAULT 0,
  email TINYINT NOT NULL DEFAULT 0,
  whatsapp TINYINT NOT NULL DEFAULT 0,
  reminder_time INT NOT NULL DEFAULT 0,
  audit_uid VARCHAR(100) NULL,
  created_by INT NULL,
  created_on DATETIME NULL,
  modified_on DATETIME NULL,
  status TINYINT NOT NULL DEFAULT 1
);
ALTER TABLE audit_reminders ADD COLUMN IF NOT EXISTS organisation_id INT NOT NULL DEFAULT 0;
ALTER TABLE audit_reminders ADD COLUMN IF NOT EXISTS audit_id INT NOT NULL DEFAULT 0;
ALTER TABLE audit_reminders ADD COLUMN IF NOT EXISTS user_id VARCHAR(500) NULL;
ALTER TABLE audit_reminders ADD COLUMN IF NOT EXISTS days INT NOT NULL DEFAULT 0;
ALTER TABLE audit_reminders ADD COLUMN IF NOT EXISTS hours INT NOT NULL DEFAULT 0;
ALTER TABLE audit_reminders ADD COLUMN IF NOT EXISTS minutes INT NOT NULL DEFAULT 0;
ALTER TABLE audit_reminders ADD COLUMN IF NOT EXISTS notification TINYINT NOT NULL DEFAULT 0;
ALTER TABLE audit_reminders ADD COLUMN IF NOT EXISTS email TINYINT NOT NULL DEFAULT 0;
ALTER TABLE audit_reminders ADD COLUMN IF NOT EXISTS whatsapp TINYINT NOT NULL DEFAULT 0;
ALTER TABLE audit_reminders ADD COLUMN IF NOT EXISTS reminder_time INT NOT NULL DEFAULT 0;
ALTER TABLE audit_reminders ADD COLUMN IF NOT EXISTS audit_uid VARCHAR(100) NULL;
ALTER TABLE audit_reminders ADD COLUMN IF NOT EXISTS created_by INT NULL;
ALTER TABLE audit_reminders ADD COLUMN IF NOT EXISTS created_on DATETIME NULL;
ALTER TABLE audit_reminders ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL;
ALTER TABLE audit_reminders ADD COLUMN IF NOT EXISTS status TINYINT NOT NULL DEFAULT 1;

CREATE TABLE IF NOT EXISTS audit_reminder_status (
  id INT AUTO_INCREMENT PRIMARY KEY,
  organisation_id INT NOT NULL,
  reminder_id INT NOT NULL,
  audit_id INT NOT NULL,
  user_id INT NOT NULL,
  reminder_status INT NOT NULL DEFAULT 0,
  triggered_on DATETIME NULL,
  reminder_trigger_date DATETIME NOT NULL,
  created_on DATETIME NULL,
  modified_on DATETIME NULL
);
ALTER TABLE audit_reminder_status ADD COLUMN IF NOT EXISTS organisation_id INT NOT NULL DEFAULT 0;
ALTER TABLE audit_reminder_status ADD COLUMN IF NOT EXISTS reminder_id INT NOT NULL DEFAULT 0;
ALTER TABLE audit_reminder_status ADD COLUMN IF NOT EXISTS audit_id INT NOT NULL DEFAULT 0;
ALTER TABLE audit_reminder_status ADD COLUMN IF NOT EXISTS user_id INT NOT NULL DEFAULT 0;
ALTER TABLE audit_reminder_status ADD COLUMN IF NOT EXISTS reminder_status INT NOT NULL DEFAULT 0;
ALTER TABLE audit_reminder_status ADD COLUMN IF NOT EXISTS triggered_on DATETIME NULL;
ALTER TABLE audit_reminder_status ADD COLUMN IF NOT EXISTS reminder_trigger_date DATETIME NULL;
ALTER TABLE audit_reminder_status ADD COLUMN IF NOT EXISTS created_on DATETIME NULL;
ALTER TABLE audit_reminder_status ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL;

CREATE TABLE IF NOT EXISTS moc_reminders (
  id INT AUTO_INCREMENT PRIMARY KEY,
  organisation_id INT NOT NULL,
  moc_id INT NOT NULL,
  user_id VARCHAR(500) NULL,
  days INT NOT NULL DEFAULT 0,
  hours INT NOT NULL DEFAULT 0,
  minutes INT NOT NULL DEFAULT 0,
  notification TINYINT NOT NULL DEFAULT 0,
  email TINYINT NOT NULL DEFAULT 0,
  whatsapp TINYINT NOT NULL DEFAULT 0,
  reminder_time INT NOT NULL DEFAULT 0,
  moc_uid VARCHAR(100) NULL,
  created_by INT NULL,
  created_on DATETIME NULL,
  modified_on DATETIME NULL,
  status TINYINT NOT NULL DEFAULT 1
);
ALTER TABLE moc_reminders ADD COLUMN IF NOT EXISTS organisation_id INT NOT NULL DEFAULT 0;
ALTER TABLE moc_reminders ADD COLUMN IF NOT EXISTS moc_id INT NOT NULL DEFAULT 0;
ALTER TABLE moc_reminders ADD COLUMN IF NOT EXISTS user_id VARCHAR(500) NULL;
ALTER TABLE moc_reminders ADD COLUMN IF NOT EXISTS days INT NOT NULL DEFAULT 0;
ALTER TABLE moc_reminders ADD COLUMN IF NOT EXISTS hours INT NOT NULL DEFAULT 0;
ALTER TABLE moc_reminders ADD COLUMN IF NOT EXISTS minutes INT NOT NULL DEFAULT 0;
ALTER TABLE moc_reminders ADD COLUMN IF NOT EXISTS notification TINYINT NOT NULL DEFAULT 0;
ALTER TABLE moc_reminders ADD COLUMN IF NOT EXISTS email TINYINT NOT NULL DEFAULT 0;
ALTER TABLE moc_reminders ADD COLUMN IF NOT EXISTS whatsapp TINYINT NOT NULL DEFAULT 0;
ALTER TABLE moc_reminders ADD COLUMN IF NOT EXISTS reminder_time INT NOT NULL DEFAULT 0;
ALTER TABLE moc_reminders ADD COLUMN IF NOT EXISTS moc_uid VARCHAR(100) NULL;
ALTER TABLE moc_reminders ADD COLUMN IF NOT EXISTS created_by INT NULL;
ALTER TABLE moc_reminders ADD COLUMN IF NOT EXISTS created_on DATETIME NULL;
ALTER TABLE moc_reminders ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL;
ALTER TABLE moc_reminders ADD COLUMN IF NOT EXISTS status TINYINT NOT NULL DEFAULT 1;

CREATE TABLE IF NOT EXISTS moc_reminder_status (
  id INT AUTO_INCREMENT PRIMARY KEY,
  organisation_id INT NOT NULL,
  reminder_id INT NOT NULL,
  moc_id INT NOT NULL,
  user_id INT NOT NULL,
  reminder_status INT NOT NULL DEFAULT 0,
  triggered_on DATETIME NULL,
  reminder_trigger_date DATETIME NOT NULL,
  created_on DATETIME NULL,
  modified_on DATETIME NULL
);
ALTER TABLE moc_reminder_status ADD COLUMN IF NOT EXISTS organisation_id INT NOT NULL DEFAULT 0;
ALTER TABLE moc_reminder_status ADD COLUMN IF NOT EXISTS reminder_id INT NOT NULL DEFAULT 0;
ALTER TABLE moc_reminder_status ADD COLUMN IF NOT EXISTS moc_id INT NOT NULL DEFAULT 0;
ALTER TABLE moc_reminder_status ADD COLUMN IF NOT EXISTS user_id INT NOT NULL DEFAULT 0;
ALTER TABLE moc_reminder_status ADD COLUMN IF NOT EXISTS reminder_status INT NOT NULL DEFAULT 0;
ALTER TABLE moc_reminder_status ADD COLUMN IF NOT EXISTS triggered_on DATETIME NULL;
ALTER TABLE moc_reminder_status ADD COLUMN IF NOT EXISTS reminder_trigger_date DATETIME NULL;
ALTER TABLE moc_reminder_status ADD COLUMN IF NOT EXISTS created_on DATETIME NULL;
ALTER TABLE moc_reminder_status ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL;

CREATE TABLE IF NOT EXISTS pssr_reminders (
  id INT AUTO_INCREMENT PRIMARY KEY,
  organisation_id INT NOT NULL,
  pssr_id INT NOT NULL,
  user_id VARCHAR(500) NULL,
  days INT NOT NULL DEFAULT 0,
  hours INT NOT NULL DEFAULT 0,
  minutes INT NOT NULL DEFAULT 0,
  notification TINYINT NOT NULL DEFAULT 0,
  email TINYINT NOT NULL DEFAULT 0,
  whatsapp TINYINT NOT NULL DEFAULT 0,
  reminder_time INT NOT NULL DEFAULT 0,
  pssr_uid VARCHAR(100) NULL,
  created_by INT NULL,
  created_on DATETIME NULL,
  modified_on DATETIME NULL,
  status TINYINT NOT NULL DEFAULT 1
);
ALTER TABLE pssr_reminders ADD COLUMN IF NOT EXISTS organisation_id INT NOT NULL DEFAULT 0;
ALTER TABLE pssr_reminders ADD COLUMN IF NOT EXISTS pssr_id INT NOT NULL DEFAULT 0;
ALTER TABLE pssr_reminders ADD COLUMN IF NOT EXISTS user_id VARCHAR(500) NULL;
ALTER TABLE pssr_reminders ADD COLUMN IF NOT EXISTS days INT NOT NULL DEFAULT 0;
ALTER TABLE pssr_reminders ADD COLUMN IF NOT EXISTS hours INT NOT NULL DEFAULT 0;
ALTER TABLE pssr_reminders ADD COLUMN IF NOT EXISTS minutes INT NOT NULL DEFAULT 0;
ALTER TABLE pssr_reminders ADD COLUMN IF NOT EXISTS notification TINYINT NOT NULL DEFAULT 0;
ALTER TABLE pssr_reminders ADD COLUMN IF NOT EXISTS email TINYINT NOT NULL DEFAULT 0;
ALTER TABLE pssr_reminders ADD COLUMN IF NOT EXISTS whatsapp TINYINT NOT NULL DEFAULT 0;
ALTER TABLE pssr_reminders ADD COLUMN IF NOT EXISTS reminder_time INT NOT NULL DEFAULT 0;
ALTER TABLE pssr_reminders ADD COLUMN IF NOT EXISTS pssr_uid VARCHAR(100) NULL;
ALTER TABLE pssr_reminders ADD COLUMN IF NOT EXISTS created_by INT NULL;
ALTER TABLE pssr_reminders ADD COLUMN IF NOT EXISTS created_on DATETIME NULL;
ALTER TABLE pssr_reminders ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL;
ALTER TABLE pssr_reminders ADD COLUMN IF NOT EXISTS status TINYINT NOT NULL DEFAULT 1;

CREATE TABLE IF NOT EXISTS pssr_reminder_status (
  id INT AUTO_INCREMENT PRIMARY KEY,
  organisation_id INT NOT NULL,
  reminder_id INT NOT NULL,
  pssr_id INT NOT NULL,
  user_id INT NOT NULL,
  reminder_status INT NOT NULL DEFAULT 0,
  triggered_on DATETIME NULL,
  reminder_trigger_date DATETIME NOT NULL,
  created_on DATETIME NULL,
  modified_on DATETIME NULL
);
ALTER TABLE pssr_reminder_status ADD COLUMN IF NOT EXISTS organisation_id INT NOT NULL DEFAULT 0;
ALTER TABLE pssr_reminder_status ADD COLUMN IF NOT EXISTS reminder_id INT NOT NULL DEFAULT 0;
ALTER TABLE pssr_reminder_status ADD COLUMN IF NOT EXISTS pssr_id INT NOT NULL DEFAULT 0;
ALTER TABLE pssr_reminder_status ADD COLUMN IF NOT EXISTS user_id INT NOT NULL DEFAULT 0;
ALTER TABLE pssr_reminder_status ADD COLUMN IF NOT EXISTS reminder_status INT NOT NULL DEFAULT 0;
ALTER TABLE pssr_reminder_status ADD COLUMN IF NOT EXISTS triggered_on DATETIME NULL;
ALTER TABLE pssr_reminder_status ADD COLUMN IF NOT EXISTS reminder_trigger_date DATETIME NULL;
ALTER TABLE pssr_reminder_status ADD COLUMN IF NOT EXISTS created_on DATETIME NULL;
ALTER TABLE pssr_reminder_status ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL;

-- Safety alerts (v2), FIRs, action trackers and safety kaizens (v2) as the hourly EHS summary,
-- the monthly site KPI counts and the monthly report read them.

-- Procedures called by EmployeeKpiRepo. Each KPI procedure takes the organisation and one of its
-- configured KPIs (config, lookup, module, category) and writes the achieved number of every
-- active KPI row under that config, counted over the row's own start/end window. The rating
-- procedures turn achieved numbers into 0-5 stars against the config's thresholds rating_0 to
-- rating_5: ascending thresholds (more is better) are met by achieved >= threshold, descending
-- ones (fewer is better) by achieved <= threshold; the rating is the highest level met.
DROP FUNCTION IF EXISTS fn_kpi_rating;
DROP PROCEDURE IF EXISTS sp_employeekpi_incidents;
DROP PROCEDURE IF EXISTS sp_employeekpi_tasks;
DROP PROCEDURE IF EXISTS sp_employeekpi_incidents_category123;
DROP PROCEDURE IF EXISTS sp_employeekpi_incidents_fire_accident;
DROP PROCEDURE IF EXISTS sp_employeekpi_tasks_hod_department;
DROP PROCEDURE IF EXISTS sp_employeekpi_rating;
DROP PROCEDURE IF EXISTS sp_plantkpi_rating;
DROP PROCEDURE IF EXISTS sp_plantkpi_incidents;
DROP PROCEDURE IF EXISTS sp_plantkpi_action_tracker_closure;
DROP PROCEDURE IF EXISTS sp_plantkpi_safety_walkthrough_by_hod;
DROP PROCEDURE IF EXISTS sp_plantkpi_reportable_accidents;
DROP PROCEDURE IF EXISTS sp_plantkpi_non_reportable_accidents;
DROP PROCEDURE IF EXISTS sp_plantkpi_incident_management_fire_accidents;
DROP PROCEDURE IF EXISTS sp_plantkpi_safety_committee_meeting;
DROP PROCEDURE IF EXISTS sp_plantkpi_im_count;

DELIMITER $$

CREATE FUNCTION fn_kpi_rating(p_achieved DECIMAL(18,2), r0 INT, r1 INT, r2 INT, r3 INT, r4 INT, r5 INT)
RETURNS DECIMAL(4,2) DETERMINISTIC
BEGIN
  DECLARE v_achieved DECIMAL(18,2) DEFAULT IFNULL(p_achieved, 0);
  IF r5 >= r0 THEN
    RETURN CASE WHEN v_achieved >= r5 THEN 5 WHEN v_achieved >= r4 THEN 4 WHEN v_achieved >= r3 THEN 3
                WHEN v_achieved >= r2 THEN 2 WHEN v_achieved >= r1 THEN 1 ELSE 0 END;
  END IF;
  RETURN CASE WHEN v_achieved <= r5 THEN 5 WHEN v_achieved <= r4 THEN 4 WHEN v_achieved <= r3 THEN 3
              WHEN v_achieved <= r2 THEN 2 WHEN v_achieved <= r1 THEN 1 ELSE 0 END;
END$$

-- Safety alerts (incidents) the user raised, of the KPI's category when it has one.
CREATE PROCEDURE sp_employeekpi_incidents(IN p_org_id INT, IN p_kpi_master_config_id INT, IN p_kpi_master_lookup_id INT,
                                          IN p_mimeto_module_id INT, IN p_module_category_id INT)
BEGIN
  UPDATE user_kpis uk
     SET uk.achieved_number = (SELECT COUNT(*) FROM incidents i
                                WHERE i.organisation_id = p_org_id AND i.status = 1 AND i.user_id = uk.user_id
                                  AND (p_module_category_id IS NULL OR i.division_id = p_module_category_id)
                                  AND i.created BETWEEN uk.start_date AND uk.end_date),
         uk.modified_on = UTC_TIMESTAMP()
   WHERE uk.organisation_id = p_org_id AND uk.user_kpi_master_config_id = p_kpi_master_config_id AND uk.status = 1;
END$$

-- Tasks of the KPI's module (and category) assigned to the user and closed in the window.
CREATE PROCEDURE sp_employeekpi_tasks(IN p_org_id INT, IN p_kpi_master_config_id INT, IN p_kpi_master_lookup_id INT,
                                      IN p_mimeto_module_id INT, IN p_module_category_id INT)
BEGIN
  UPDATE user_kpis uk
     SET uk.achieved_number = (SELECT COUNT(DISTINCT t.id) FROM tasks t
                                 JOIN task_assignees ta ON ta.task_id = t.id AND ta.status = 1
                                 JOIN task_statuses ts ON ts.id = t.task_status
                                WHERE t.organisation_id = p_org_id AND t.status = 1 AND ta.user_id = uk.user_id
                                  AND ts.closable_status = 1
                                  AND (p_mimeto_module_id IS NULL OR t.mimeto_module_id = p_mimeto_module_id)
                                  AND (p_module_category_id IS NULL OR t.category_id = p_module_category_id)
                                  AND t.modified_on BETWEEN uk.start_date AND uk.end_date),
         uk.modified_on = UTC_TIMESTAMP()
   WHERE uk.organisation_id = p_org_id AND uk.user_kpi_master_config_id = p_kpi_master_config_id AND uk.status = 1;
END$$

-- Reportable accidents (category 1, 2 or 3, or the KPI's category) in the user's departments.
CREATE PROCEDURE sp_employeekpi_incidents_category123(IN p_org_id INT, IN p_kpi_master_config_id INT, IN p_kpi_master_lookup_id INT,
                                                      IN p_mimeto_module_id INT, IN p_module_category_id INT)
BEGIN
  UPDATE user_kpis uk
     SET uk.achieved_number = (SELECT COUNT(*) FROM incident_management_incidents imi
                                 LEFT JOIN incident_management_incident_categories c ON c.id = imi.category_id
                                WHERE imi.organisation_id = p_org_id AND imi.status = 1
                                  AND imi.department_id IN (SELECT ud.department_id FROM user_departments ud WHERE ud.user_id = uk.user_id)
                                  AND ((p_module_category_id IS NOT NULL AND imi.category_id = p_module_category_id)
                                       OR (p_module_category_id IS NULL AND c.category_name REGEXP 'cat(egory)?[ -]?[123]([^0-9]|$)'))
                                  AND imi.created_on BETWEEN uk.start_date AND uk.end_date),
         uk.modified_on = UTC_TIMESTAMP()
   WHERE uk.organisation_id = p_org_id AND uk.user_kpi_master_config_id = p_kpi_master_config_id AND uk.status = 1;
END$$

-- Fire accidents (a category named fire, or the KPI's category) in the user's departments.
CREATE PROCEDURE sp_employeekpi_incidents_fire_accident(IN p_org_id INT, IN p_kpi_master_config_id INT, IN p_kpi_master_lookup_id INT,
                                                        IN p_mimeto_module_id INT, IN p_module_category_id INT)
BEGIN
  UPDATE user_kpis uk
     SET uk.achieved_number = (SELECT COUNT(*) FROM incident_management_incidents imi
                                 LEFT JOIN incident_management_incident_categories c ON c.id = imi.category_id
                                WHERE imi.organisation_id = p_org_id AND imi.status = 1
                                  AND imi.department_id IN (SELECT ud.department_id FROM user_departments ud WHERE ud.user_id = uk.user_id)
                                  AND ((p_module_category_id IS NOT NULL AND imi.category_id = p_module_category_id)
                                       OR (p_module_category_id IS NULL AND c.category_name LIKE '%fire%'))
                                  AND imi.created_on BETWEEN uk.start_date AND uk.end_date),
         uk.modified_on = UTC_TIMESTAMP()
   WHERE uk.organisation_id = p_org_id AND uk.user_kpi_master_config_id = p_kpi_master_config_id AND uk.status = 1;
END$$

-- Tasks of the KPI's module (and category) closed in the window by anyone in the user's
-- departments (the head of department's department-wide closure).
CREATE PROCEDURE sp_employeekpi_tasks_hod_department(IN p_org_id INT, IN p_kpi_master_config_id INT, IN p_kpi_master_lookup_id INT,
                                                     IN p_mimeto_module_id INT, IN p_module_category_id INT)
BEGIN
  UPDATE user_kpis uk
     SET uk.achieved_number = (SELECT COUNT(DISTINCT t.id) FROM tasks t
                                 JOIN task_assignees ta ON ta.task_id = t.id AND ta.status = 1
                                 JOIN task_statuses ts ON ts.id = t.task_status
                                WHERE t.organisation_id = p_org_id AND t.status = 1 AND ts.closable_status = 1
                                  AND ta.user_id IN (SELECT ud2.user_id FROM user_departments ud2
                                                      WHERE ud2.department_id IN (SELECT ud.department_id FROM user_departments ud WHERE ud.user_id = uk.user_id))
                                  AND (p_mimeto_module_id IS NULL OR t.mimeto_module_id = p_mimeto_module_id)
                                  AND (p_module_category_id IS NULL OR t.category_id = p_module_category_id)
                                  AND t.modified_on BETWEEN uk.start_date AND uk.end_date),
         uk.modified_on = UTC_TIMESTAMP()
   WHERE uk.organisation_id = p_org_id AND uk.user_kpi_master_config_id = p_kpi_master_config_id AND uk.status = 1;
END$$

CREATE PROCEDURE sp_employeekpi_rating(IN p_org_id INT)
BEGIN
  UPDATE user_kpis uk
    JOIN user_kpi_master_config c ON c.id = uk.user_kpi_master_config_id
     SET uk.achieved_rating = fn_kpi_rating(uk.achieved_number, c.rating_0, c.rating_1, c.rating_2, c.rating_3, c.rating_4, c.rating_5),
         uk.modified_on = UTC_TIMESTAMP()
   WHERE uk.organisation_id = p_org_id AND uk.status = 1;
END$$

-- The plant procedures write each site KPI row under the config, counted for its site over its
-- window, then rate the rows of that config.
CREATE PROCEDURE sp_plantkpi_rating(IN p_org_id INT, IN p_kpi_master_config_id INT)
BEGIN
  UPDATE site_kpis sk
    JOIN plant_kpi_master_config c ON c.id = sk.plant_kpi_master_config_id
     SET sk.achieved_rating = fn_kpi_rating(sk.achieved_number, c.rating_0, c.rating_1, c.rating_2, c.rating_3, c.rating_4, c.rating_5)
   WHERE sk.organisation_id = p_org_id AND sk.plant_kpi_master_config_id = p_kpi_master_config_id AND sk.status = 1;
END$$

-- Safety alerts (incidents) raised at the site, of the KPI's category when it has one.
CREATE PROCEDURE sp_plantkpi_incidents(IN p_org_id INT, IN p_kpi_master_config_id INT, IN p_kpi_master_lookup_id INT,
                                       IN p_mimeto_module_id INT, IN p_module_category_id INT)
BEGIN
  UPDATE site_kpis sk
     SET sk.achieved_number = (SELECT COUNT(*) FROM incidents i
                                WHERE i.organisation_id = p_org_id AND i.status = 1 AND i.location_id = sk.site_id
                                  AND (p_module_category_id IS NULL OR i.division_id = p_module_category_id)
                                  AND i.created BETWEEN sk.start_date AND sk.end_date),
         sk.modified_on = UTC_TIMESTAMP()
   WHERE sk.organisation_id = p_org_id AND sk.plant_kpi_master_config_id = p_kpi_master_config_id AND sk.status = 1;
  CALL sp_plantkpi_rating(p_org_id, p_kpi_master_config_id);
END$$

-- Percentage of the site's action tracker tasks (of the KPI's module and category) due since the
-- start of the window's year that are closed.
CREATE PROCEDURE sp_plantkpi_action_tracker_closure(IN p_org_id INT, IN p_kpi_master_config_id INT, IN p_kpi_master_lookup_id INT,
                                                    IN p_mimeto_module_id INT, IN p_module_category_id INT)
BEGIN
  UPDATE site_kpis sk
     SET sk.achieved_number = (SELECT IFNULL(ROUND(100 * SUM(ts.closable_status = 1) / COUNT(*), 2), 0)
                                 FROM tasks t JOIN task_statuses ts ON ts.id = t.task_status
                                WHERE t.organisation_id = p_org_id AND t.status = 1 AND t.site_id = sk.site_id
                                  AND (p_mimeto_module_id IS NULL OR t.mimeto_module_id = p_mimeto_module_id)
                                  AND (p_module_category_id IS NULL OR t.category_id = p_module_category_id)
                                  AND t.created_on BETWEEN MAKEDATE(YEAR(sk.end_date), 1) AND sk.end_date),
         sk.modified_on = UTC_TIMESTAMP()
   WHERE sk.organisation_id = p_org_id AND sk.plant_kpi_master_config_id = p_kpi_master_config_id AND sk.status = 1;
  CALL sp_plantkpi_rating(p_org_id, p_kpi_master_config_id);
END$$

-- Safety walkthrough tasks (the KPI's module and category) at the site created in the window by a
-- department head (a user listed in user_departments).
CREATE PROCEDURE sp_plantkpi_safety_walkthrough_by_hod(IN p_org_id INT, IN p_kpi_master_config_id INT, IN p_kpi_master_lookup_id INT,
                                                       IN p_mimeto_module_id INT, IN p_module_category_id INT)
BEGIN
  UPDATE site_kpis sk
     SET sk.achieved_number = (SELECT COUNT(*) FROM tasks t
                                WHERE t.organisation_id = p_org_id AND t.status = 1 AND t.site_id = sk.site_id
                                  AND t.created_by IN (SELECT ud.user_id FROM user_departments ud)
                                  AND (p_mimeto_module_id IS NULL OR t.mimeto_module_id = p_mimeto_module_id)
                                  AND (p_module_category_id IS NULL OR t.category_id = p_module_category_id)
                                  AND t.created_on BETWEEN sk.start_date AND sk.end_date),
         sk.modified_on = UTC_TIMESTAMP()
   WHERE sk.organisation_id = p_org_id AND sk.plant_kpi_master_config_id = p_kpi_master_config_id AND sk.status = 1;
  CALL sp_plantkpi_rating(p_org_id, p_kpi_master_config_id);
END$$

-- Incident management incidents at the site in the window whose category name matches the
-- pattern (or the KPI's category).
CREATE PROCEDURE sp_plantkpi_im_count(IN p_org_id INT, IN p_kpi_master_config_id INT, IN p_module_category_id INT, IN p_name_pattern VARCHAR(100))
BEGIN
  UPDATE site_kpis sk
     SET sk.achieved_number = (SELECT COUNT(*) FROM incident_management_incidents imi
                                 LEFT JOIN incident_management_incident_categories c ON c.id = imi.category_id
                                WHERE imi.organisation_id = p_org_id AND imi.status = 1 AND imi.site_id = sk.site_id
                                  AND ((p_module_category_id IS NOT NULL AND imi.category_id = p_module_category_id)
                                       OR (p_module_category_id IS NULL AND c.category_name REGEXP p_name_pattern))
                                  AND imi.created_on BETWEEN sk.start_date AND sk.end_date),
         sk.modified_on = UTC_TIMESTAMP()
   WHERE sk.organisation_id = p_org_id AND sk.plant_kpi_master_config_id = p_kpi_master_config_id AND sk.status = 1;
  CALL sp_plantkpi_rating(p_org_id, p_kpi_master_config_id);
END$$

CREATE PROCEDURE sp_plantkpi_reportable_accidents(IN p_org_id INT, IN p_kpi_master_config_id INT, IN p_kpi_master_lookup_id INT,
                                                  IN p_mimeto_module_id INT, IN p_module_category_id INT)
BEGIN
  CALL sp_plantkpi_im_count(p_org_id, p_kpi_master_config_id, p_module_category_id, 'cat(egory)?[ -]?[123]([^0-9]|$)');
END$$

CREATE PROCEDURE sp_plantkpi_non_reportable_accidents(IN p_org_id INT, IN p_kpi_master_config_id INT, IN p_kpi_master_lookup_id INT,
                                                      IN p_mimeto_module_id INT, IN p_module_category_id INT)
BEGIN
  CALL sp_plantkpi_im_count(p_org_id, p_kpi_master_config_id, p_module_category_id, 'cat(egory)?[ -]?[45]([^0-9]|$)|first aid');
END$$

CREATE PROCEDURE sp_plantkpi_incident_management_fire_accidents(IN p_org_id INT, IN p_kpi_master_config_id INT, IN p_kpi_master_lookup_id INT,
                                                                IN p_mimeto_module_id INT, IN p_module_category_id INT)
BEGIN
  CALL sp_plantkpi_im_count(p_org_id, p_kpi_master_config_id, p_module_category_id, 'fire');
END$$

-- Safety committee meetings held at the site in the window.
CREATE PROCEDURE sp_plantkpi_safety_committee_meeting(IN p_org_id INT, IN p_kpi_master_config_id INT, IN p_kpi_master_lookup_id INT,
                                                      IN p_mimeto_module_id INT, IN p_module_category_id INT)
BEGIN
  UPDATE site_kpis sk
     SET sk.achieved_number = (SELECT COUNT(*) FROM safety_committee_meeting m
                                WHERE m.organisation_id = p_org_id AND m.status = 1 AND m.site_id = sk.site_id
                                  AND m.created_on BETWEEN sk.start_date AND sk.end_date),
         sk.modified_on = UTC_TIMESTAMP()
   WHERE sk.organisation_id = p_org_id AND sk.plant_kpi_master_config_id = p_kpi_master_config_id AND sk.status = 1;
  CALL sp_plantkpi_rating(p_org_id, p_kpi_master_config_id);
END$$

DELIMITER ;


-- BATCH_ATTENDANCE_CRON: contractor participants read from an attendance sheet are stored with their creator and time.
ALTER TABLE batch_contractor_participants ADD COLUMN IF NOT EXISTS created_on DATETIME NULL;
ALTER TABLE batch_contractor_participants ADD COLUMN IF NOT EXISTS created_by INT NULL;

-- WORK_INJURY supervisor alerts (WorkInjuryReminderHelper): when the supervisor of a workplace-injury incident was
-- last alerted, so that the next alert waits the organisation's time gap.
ALTER TABLE incident_management_incidents ADD COLUMN IF NOT EXISTS last_alert_sent_on DATETIME NULL;

-- PTW_STATS (PtwStatsHelper.PtwStatusStatsExecution): each day's permits per site, company, job type and status.
CREATE TABLE IF NOT EXISTS ptw_statuses_stats (
  id INT AUTO_INCREMENT PRIMARY KEY,
  organisation_id INT NULL,
  location_id INT NULL,
  company_id INT NULL,
  job_type_id INT NULL,
  ptw_status_id INT NULL,
  total_ptws INT NULL,
  stats_date DATE NULL,
  status INT NULL,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL
);

-- The task reminder job (MINUTE_EXECUTE) reads task_reminders.email as the reminder's e-mail flag, a bool
-- (TaskReminderNotificationDBO.EmailFlag) as the API writes it, like notification and whatsapp beside it.
ALTER TABLE task_reminders MODIFY COLUMN email TINYINT(1) NULL;

-- The auto close and auto suspend jobs (PtwRepo.BulkPtwHistoryInsertionForPtw) write who made a permit's
-- history row as its commenter too.
ALTER TABLE ptw_history ADD COLUMN IF NOT EXISTS commented_by INT NULL;

-- ==================== end 002 ====================



-- ==================== 004 NotificationSender ====================
-- In-app notifications that the NotificationSender writes (NotificationsRepo.InsertModuleNotification /
-- BulkInsertUserModuleNotification) and the API lists: one shared header per alert in module_notifications,
-- one row per user in user_module_notifications.

-- Tables the Notifier reads. A user's general notification settings
-- (GeneralNotificationSettingService.CheckIfUserAllowed): one row per user and GeneralNotificationType; no row
-- means the notification is sent. An audit's checks, internal auditors, leads and auditees, and the audit's own
-- description, scope and rating, as the audit creation/submit notices (AuditRepo) read them.
CREATE TABLE IF NOT EXISTS user_general_notification_settings (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  user_id INT NOT NULL,
  notification_type INT NOT NULL,
  is_allowed TINYINT(1) NOT NULL DEFAULT 1,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  modified_on DATETIME NULL,
  KEY ix_user_general_notification_settings_user (user_id, notification_type)
);
ALTER TABLE audits ADD COLUMN IF NOT EXISTS description TEXT NULL;
ALTER TABLE audits ADD COLUMN IF NOT EXISTS scope TEXT NULL;
ALTER TABLE audits ADD COLUMN IF NOT EXISTS audit_rating DECIMAL(10,2) NULL;
CREATE TABLE IF NOT EXISTS audit_checks (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  audit_id INT NOT NULL,
  checks LONGTEXT NULL,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  KEY ix_audit_checks_audit (audit_id)
);
CREATE TABLE IF NOT EXISTS audit_auditors (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  audit_id INT NOT NULL,
  user_id INT NULL,
  external_auditor_name VARCHAR(255) NULL,
  status TINYINT NOT NULL DEFAULT 1,
  KEY ix_audit_auditors_audit (audit_id)
);
CREATE TABLE IF NOT EXISTS audit_leads (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  audit_id INT NOT NULL,
  user_id INT NOT NULL,
  created_by INT NULL,
  status TINYINT NOT NULL DEFAULT 1,
  KEY ix_audit_leads_audit (audit_id)
);
CREATE TABLE IF NOT EXISTS audit_auditees (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  audit_id INT NOT NULL,
  user_id INT NOT NULL,
  created_by INT NULL,
  status TINYINT NOT NULL DEFAULT 1,
  KEY ix_audit_auditees_audit (audit_id)
);

-- AuditBLL's create and update (AuditRepo), placed after the audit tables the 002 and 004 blocks
-- create: the audit's due date, external lead names and modifier; its type's checklist template (configuration JSON),
-- short code and description; who set a lead or auditee inactive; the inspections an audit covers.
ALTER TABLE audits ADD COLUMN IF NOT EXISTS due_date DATETIME NULL;
ALTER TABLE audits ADD COLUMN IF NOT EXISTS external_audit_lead_names TEXT NULL;
ALTER TABLE audits ADD COLUMN IF NOT EXISTS modified_on DATETIME NULL;
ALTER TABLE audits ADD COLUMN IF NOT EXISTS modified_by INT NULL;
ALTER TABLE audit_types ADD COLUMN IF NOT EXISTS configuration LONGTEXT NULL;
ALTER TABLE audit_types ADD COLUMN IF NOT EXISTS short_code VARCHAR(255) NULL;
ALTER TABLE audit_types ADD COLUMN IF NOT EXISTS description TEXT NULL;
ALTER TABLE audit_leads ADD COLUMN IF NOT EXISTS modified_by INT NULL;
ALTER TABLE audit_auditees ADD COLUMN IF NOT EXISTS modified_by INT NULL;
CREATE TABLE IF NOT EXISTS audit_inspections (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  audit_id INT NOT NULL,
  inspection_id INT NOT NULL,
  created_by INT NULL,
  created_on DATETIME NULL,
  modified_by INT NULL,
  modified_on DATETIME NULL,
  status TINYINT NOT NULL DEFAULT 1,
  KEY ix_audit_inspections_audit (audit_id)
);

-- ==================== end 004 ====================
