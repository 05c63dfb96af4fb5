#!/usr/bin/env bash
# Stops what the start scripts started: the API host, the stand-ins and MariaDB (by the pids under .run/).
ROOT=$(cd "$(dirname "$0")/.." && pwd)
RUN=$ROOT/.run
for name in api standin moto; do
  if [ -f "$RUN/$name.pid" ]; then
    pid=$(cat "$RUN/$name.pid")
    kill "$pid" 2> /dev/null && echo "stopped $name ($pid)"
    rm -f "$RUN/$name.pid"
  fi
done
if [ -f "$RUN/db/mysqld.pid" ]; then
  mariadb-admin --no-defaults --socket="$RUN/db/mysqld.sock" -uroot shutdown 2> /dev/null \
    || kill "$(cat "$RUN/db/mysqld.pid")" 2> /dev/null
  echo "stopped MariaDB"
fi
exit 0
