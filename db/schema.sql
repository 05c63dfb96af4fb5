-- Schema of Back end, in its plainest working form. Loaded once into an empty database:
--   mysql -h 127.0.0.1 -P 3307 -u root incident_reporter < db/schema.sql
-- Each part keeps its tables in its own section; a table is created once (IF NOT EXISTS), and a
-- later section adds a column it needs with ALTER TABLE ... ADD COLUMN IF NOT EXISTS.

-- ==================== 001 DAL: tables the repositories read and write ====================

-- ==================== end 001 ====================



-- ==================== 003 API ====================

-- ==================== end 003 ====================



-- ==================== 002 RenewalReminder ====================

-- Employee (user) KPIs: lookups, masters with their per-lookup configs, and each user's KPI rows
-- whose achieved numbers the sp_employeekpi_* procedures write (EMPLOYEE_KPI).
CREATE TABLE IF NOT EXISTS user_kpi_master_lookup (
  id INT AUTO_INCREMENT PRIMARY KEY,
  description VARCHAR(255) NOT NULL,
  unit VARCHAR(50) NULL,
  mimeto_module_id INT NULL,
  category_id INT NULL,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL
);
ALTER TABLE user_kpi_master_lookup ADD COLUMN IF NOT EXISTS mimeto_module_id INT NULL;
ALTER TABLE user_kpi_master_lookup ADD COLUMN IF NOT EXISTS category_id INT NULL;

CREATE TABLE IF NOT EXISTS user_kpi_master (
  id INT AUTO_INCREMENT PRIMARY KEY,
  organisation_id INT NOT NULL,
  kpi_master_name VARCHAR(255) NULL,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL
);
ALTER TABLE user_kpi_master ADD COLUMN IF NOT EXISTS organisation_id INT NOT NULL DEFAULT 0;

CREATE TABLE IF NOT EXISTS user_kpi_master_config (
  id INT AUTO_INCREMENT PRIMARY KEY,
  organisation_id INT NULL,
  user_kpi_master_id INT NOT NULL,
  user_kpi_master_lookup_id INT NOT NULL,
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
  modified_by INT NULL
);
ALTER TABLE user_kpi_master_config ADD COLUMN IF NOT EXISTS user_kpi_master_lookup_id INT NOT NULL DEFAULT 0;
ALTER TABLE user_kpi_master_config ADD COLUMN IF NOT EXISTS rating_0 INT NOT NULL DEFAULT 0;
ALTER TABLE user_kpi_master_config ADD COLUMN IF NOT EXISTS rating_1 INT NOT NULL DEFAULT 0;
ALTER TABLE user_kpi_master_config ADD COLUMN IF NOT EXISTS rating_2 INT NOT NULL DEFAULT 0;
ALTER TABLE user_kpi_master_config ADD COLUMN IF NOT EXISTS rating_3 INT NOT NULL DEFAULT 0;
ALTER TABLE user_kpi_master_config ADD COLUMN IF NOT EXISTS rating_4 INT NOT NULL DEFAULT 0;
ALTER TABLE user_kpi_master_config ADD COLUMN IF NOT EXISTS rating_5 INT NOT NULL DEFAULT 0;

CREATE TABLE IF NOT EXISTS user_kpis (
  id INT AUTO_INCREMENT PRIMARY KEY,
  organisation_id INT NOT NULL,
  user_id INT NOT NULL,
  user_kpi_master_config_id INT NOT NULL,
  user_kpi_master_lookup_id INT NOT NULL,
  start_date DATETIME NULL,
  end_date DATETIME NULL,
  expected_numbers DECIMAL(18,2) NULL,
  achieved_number DECIMAL(18,2) NULL,
  achieved_rating DECIMAL(4,2) NULL,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL
);
ALTER TABLE user_kpis ADD COLUMN IF NOT EXISTS achieved_number DECIMAL(18,2) NULL;
ALTER TABLE user_kpis ADD COLUMN IF NOT EXISTS achieved_rating DECIMAL(4,2) NULL;

-- Plant (site) KPIs: lookups (the daily and monthly site KPI jobs compute those marked
-- is_computed, by frequency), masters with their configs, and each site's KPI rows whose achieved
-- numbers the sp_plantkpi_* procedures write (PLANT_KPI).
CREATE TABLE IF NOT EXISTS plant_kpi_master_lookup (
  id INT AUTO_INCREMENT PRIMARY KEY,
  description VARCHAR(255) NOT NULL,
  unit VARCHAR(50) NULL,
  mimeto_module_id INT NULL,
  category_id INT NULL,
  frequency VARCHAR(20) NULL,
  is_computed TINYINT NOT NULL DEFAULT 0,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL
);

CREATE TABLE IF NOT EXISTS plant_kpi_master (
  id INT AUTO_INCREMENT PRIMARY KEY,
  organisation_id INT NOT NULL,
  kpi_master_name VARCHAR(255) NULL,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL
);

CREATE TABLE IF NOT EXISTS plant_kpi_master_config (
  id INT AUTO_INCREMENT PRIMARY KEY,
  organisation_id INT NULL,
  plant_kpi_master_id INT NOT NULL,
  plant_kpi_master_lookup_id INT NOT NULL,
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
  modified_by INT NULL
);

CREATE TABLE IF NOT EXISTS site_kpis (
  id INT AUTO_INCREMENT PRIMARY KEY,
  organisation_id INT NOT NULL,
  site_id INT NOT NULL,
  plant_kpi_master_config_id INT NOT NULL,
  plant_kpi_master_lookup_id INT NOT NULL,
  start_date DATETIME NULL,
  end_date DATETIME NULL,
  expected_number DECIMAL(18,2) NULL,
  achieved_number DECIMAL(18,2) NULL,
  achieved_rating DECIMAL(4,2) NULL,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL
);

-- Per-site counts written by the daily and monthly site KPI jobs (PLANT_KPI): one row per site,
-- lookup and day (or month, stored as its first day).
CREATE TABLE IF NOT EXISTS daily_site_kpi_counts (
  id INT AUTO_INCREMENT PRIMARY KEY,
  organisation_id INT NOT NULL,
  site_id INT NOT NULL,
  plant_kpi_master_lookup_id INT NOT NULL,
  kpi_date DATE NOT NULL,
  count INT NOT NULL DEFAULT 0,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  UNIQUE KEY uq_daily_site_kpi (site_id, plant_kpi_master_lookup_id, kpi_date)
);

CREATE TABLE IF NOT EXISTS monthly_site_kpi_counts (
  id INT AUTO_INCREMENT PRIMARY KEY,
  organisation_id INT NOT NULL,
  site_id INT NOT NULL,
  plant_kpi_master_lookup_id INT NOT NULL,
  kpi_month DATE NOT NULL,
  count INT NOT NULL DEFAULT 0,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  created_by INT NULL,
  modified_on DATETIME NULL,
  modified_by INT NULL,
  UNIQUE KEY uq_monthly_site_kpi (site_id, plant_kpi_master_lookup_id, kpi_month)
);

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

-- Assets as the scheduled jobs read them (AssetsRepo): sites (asset_locations), scheduled
-- maintenance with its roles, assignees and logs (HOURLY_EXECUTE), usage readings, units and
-- usage-based maintenance with its alerts (HOURLY_EXECUTE), incidents linked to assets and the
-- monthly asset stats (MONTHLY_EXECUTE).
CREATE TABLE IF NOT EXISTS assets (
  id INT AUTO_INCREMENT PRIMARY KEY,
  organisation_id INT NOT NULL,
  asset_type_id INT NULL,
  name VARCHAR(255) NULL,
  unique_asset_id VARCHAR(100) NULL,
  brand VARCHAR(255) NULL,
  is_active TINYINT NOT NULL DEFAULT 1,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  modified_on DATETIME NULL
);
ALTER TABLE assets ADD COLUMN IF NOT EXISTS asset_type_id INT NULL;
ALTER TABLE assets ADD COLUMN IF NOT EXISTS unique_asset_id VARCHAR(100) NULL;

CREATE TABLE IF NOT EXISTS asset_locations (
  id INT AUTO_INCREMENT PRIMARY KEY,
  asset_id INT NOT NULL,
  location_id INT NOT NULL,
  status TINYINT NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS incident_assets (
  id INT AUTO_INCREMENT PRIMARY KEY,
  incident_id INT NOT NULL,
  asset_id INT NOT NULL
);

CREATE TABLE IF NOT EXISTS asset_maintenance (
  id INT AUTO_INCREMENT PRIMARY KEY,
  asset_id INT NULL,
  organisation_id INT NULL,
  start_date DATETIME NULL,
  frequency INT NOT NULL DEFAULT 0,
  module_category_id INT NOT NULL DEFAULT 0,
  comment VARCHAR(1000) NULL,
  mimeto_module_id INT NOT NULL DEFAULT 0,
  created_on DATETIME NULL,
  modified_on DATETIME NULL,
  status TINYINT NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS asset_maintenance_roles (
  id INT AUTO_INCREMENT PRIMARY KEY,
  asset_maintenance_id INT NOT NULL,
  mimeto_role_id INT NOT NULL,
  status TINYINT NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS asset_maintenance_assignees (
  id INT AUTO_INCREMENT PRIMARY KEY,
  asset_maintenance_id INT NOT NULL,
  user_id INT NOT NULL,
  status TINYINT NOT NULL DEFAULT 1
);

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

CREATE TABLE IF NOT EXISTS asset_stats (
  id INT AUTO_INCREMENT PRIMARY KEY,
  organisation_id INT NULL,
  asset_id INT NULL,
  asset_type_id INT NULL,
  month INT NULL,
  year INT NULL,
  total_resolved_incidents INT NULL,
  total_resolved_days INT NULL,
  max_resolved_days INT NULL,
  min_resolved_days INT NULL,
  avg_resolve_days INT NULL,
  incidents_list TEXT NULL,
  resolved_incidents_list TEXT NULL,
  created_on DATETIME NULL
);

CREATE TABLE IF NOT EXISTS usage_units (
  id INT AUTO_INCREMENT PRIMARY KEY,
  unit VARCHAR(50) NOT NULL,
  organisation_id INT NOT NULL,
  status TINYINT NOT NULL DEFAULT 1,
  created_on DATETIME NULL,
  modified_on DATETIME NULL
);

CREATE TABLE IF NOT EXISTS asset_usage (
  id INT AUTO_INCREMENT PRIMARY KEY,
  asset_id INT NOT NULL,
  organisation_id INT NOT NULL,
  asset_usage DECIMAL(18,2) NOT NULL DEFAULT 0,
  unit_id INT NOT NULL,
  recorded_on DATETIME NOT NULL,
  status TINYINT NOT NULL DEFAULT 1
);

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
                                       OR (p_module_category_id IS NULL AND c.name REGEXP 'cat(egory)?[ -]?[123]([^0-9]|$)'))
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
                                       OR (p_module_category_id IS NULL AND c.name LIKE '%fire%'))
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
                                       OR (p_module_category_id IS NULL AND c.name REGEXP p_name_pattern))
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


-- ==================== end 002 ====================



-- ==================== 004 NotificationSender ====================

-- ==================== end 004 ====================
