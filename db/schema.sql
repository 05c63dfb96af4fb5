-- Schema of Back end, in its plainest working form. Loaded once into an empty database:
--   mysql -h 127.0.0.1 -P 3307 -u root incident_reporter < db/schema.sql
-- Each part keeps its tables in its own section; a table is created once (IF NOT EXISTS), and a
-- later section adds a column it needs with ALTER TABLE ... ADD COLUMN IF NOT EXISTS.

-- ==================== 001 DAL: tables the repositories read and write ====================

-- ==================== end 001 ====================



-- ==================== 003 API ====================

-- ==================== end 003 ====================



-- ==================== 002 RenewalReminder ====================

-- ==================== end 002 ====================



-- ==================== 004 NotificationSender ====================
-- In-app notifications that the NotificationSender writes (NotificationsRepo.InsertModuleNotification /
-- BulkInsertUserModuleNotification) and the API lists: one shared header per alert in module_notifications,
-- one row per user in user_module_notifications.
CREATE TABLE IF NOT EXISTS module_notifications (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  organisation_id INT NOT NULL,
  entity_id INT NOT NULL,
  mimeto_module_id INT NOT NULL,
  notification_type INT NOT NULL,
  view_link VARCHAR(1024) NULL,
  created_by INT NULL,
  modified_by INT NULL,
  created_on DATETIME NULL,
  modified_on DATETIME NULL,
  status TINYINT NOT NULL DEFAULT 1,
  KEY ix_module_notifications_entity (organisation_id, entity_id, mimeto_module_id, notification_type, status)
);

CREATE TABLE IF NOT EXISTS user_module_notifications (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  module_notification_id INT NOT NULL,
  organisation_id INT NOT NULL,
  user_id INT NOT NULL,
  notification_body TEXT NULL,
  is_read TINYINT NOT NULL DEFAULT 0,
  created_by INT NULL,
  modified_by INT NULL,
  created_on DATETIME NULL,
  modified_on DATETIME NULL,
  status TINYINT NOT NULL DEFAULT 1,
  KEY ix_user_module_notifications_user (user_id, is_read),
  KEY ix_user_module_notifications_header (module_notification_id)
);

-- ==================== end 004 ====================
