-- Schema of Back end, in its plainest working form. Loaded once into an empty database:
--   mysql -h 127.0.0.1 -P 3307 -u root incident_reporter < db/schema.sql
-- Each part keeps its tables in its own section; a table is created once (IF NOT EXISTS), and a
-- later section adds a column it needs with ALTER TABLE ... ADD COLUMN IF NOT EXISTS.

-- ==================== 001 DAL: tables the repositories read and write ====================

-- ==================== end 001 ====================



-- ==================== 003 API ====================

-- AppVersionsRepo / AppVersionDBO: one row per released mobile app version.
-- device_type holds the DeviceType enum name in lower case ('android', 'ios').
CREATE TABLE IF NOT EXISTS app_versions (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    device_type VARCHAR(20) NOT NULL,
    version VARCHAR(50) NULL,
    is_deprecated TINYINT(1) NULL,
    is_latest_version TINYINT(1) NULL,
    description TEXT NULL,
    release_notes TEXT NULL,
    created DATETIME NULL,
    modified DATETIME NULL,
    is_telmevo TINYINT(1) NOT NULL DEFAULT 0
);

-- ==================== end 003 ====================



-- ==================== 002 RenewalReminder ====================

-- ==================== end 002 ====================



-- ==================== 004 NotificationSender ====================

-- ==================== end 004 ====================
