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

-- ==================== end 004 ====================
