#!/usr/bin/env bash
# Starts MariaDB (Debian's packages) in a folder of its own, .run/db, on 127.0.0.1:3307; creates the database
# incident_reporter and the user ir/ir, and loads db/schema.sql. Safe to run again: a running server is kept and the
# schema loaded again over the tables it has. With --fresh the database is dropped first (an empty one gets the schema).
set -euo pipefail
ROOT=$(cd "$(dirname "$0")/.." && pwd)
RUN=$ROOT/.run
DB=$RUN/db
SOCK=$DB/mysqld.sock
mkdir -p "$DB"

if [ ! -d "$DB/data/mysql" ]; then
  mariadb-install-db --no-defaults --datadir="$DB/data" --user="$(id -un)" \
    --auth-root-authentication-method=normal --skip-test-db > "$RUN/db-install.log" 2>&1
fi

if ! mariadb-admin --no-defaults --socket="$SOCK" -uroot ping > /dev/null 2>&1; then
  nohup mariadbd --no-defaults --datadir="$DB/data" --bind-address=127.0.0.1 --port=3307 \
    --socket="$SOCK" --pid-file="$DB/mysqld.pid" --user="$(id -un)" --log-error="$RUN/db.log" \
    --log-bin-trust-function-creators=1 --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci \
    > /dev/null 2>&1 &
  for _ in $(seq 1 60); do
    mariadb-admin --no-defaults --socket="$SOCK" -uroot ping > /dev/null 2>&1 && break
    sleep 1
  done
  mariadb-admin --no-defaults --socket="$SOCK" -uroot ping > /dev/null || { tail -20 "$RUN/db.log"; exit 1; }
fi

if [ "${1:-}" = "--fresh" ]; then
  mariadb --no-defaults --socket="$SOCK" -uroot -e "DROP DATABASE IF EXISTS incident_reporter"
fi
mariadb --no-defaults --socket="$SOCK" -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS incident_reporter CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'ir'@'127.0.0.1' IDENTIFIED BY 'ir';
CREATE USER IF NOT EXISTS 'ir'@'localhost' IDENTIFIED BY 'ir';
GRANT ALL PRIVILEGES ON incident_reporter.* TO 'ir'@'127.0.0.1';
GRANT ALL PRIVILEGES ON incident_reporter.* TO 'ir'@'localhost';
FLUSH PRIVILEGES;
SQL
mariadb --no-defaults --socket="$SOCK" -uroot incident_reporter < "$ROOT/db/schema.sql" \
  || { echo "db/schema.sql did not load over the existing tables; try: bash scripts/db-start.sh --fresh"; exit 1; }
echo "MariaDB on 127.0.0.1:3307, database incident_reporter (user ir/ir), schema loaded"
