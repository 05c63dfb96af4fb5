#!/usr/bin/env bash
# Starts the API under its ASP.NET host (stubs/AspNetHost) on 127.0.0.1:8085, in the background, serving out/site
# (built first if it is not there), and waits until it answers. Log: .run/api.log, pid: .run/api.pid.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")/.." && pwd)
RUN=$ROOT/.run
SITE=$ROOT/out/site
PORT=${API_PORT:-8085}
mkdir -p "$RUN"
export MONO_IOMAP=all

if [ ! -f "$SITE/bin/IncidentReporter.API.dll" ] || [ ! -f "$SITE/bin/AspNetHost.exe" ]; then
  (cd "$ROOT" && dotnet build IncidentReporter.API/IncidentReporter.API.csproj -v q -clp:NoSummary)
fi

if [ -f "$RUN/api.pid" ] && kill -0 "$(cat "$RUN/api.pid")" 2> /dev/null; then
  echo "API already running (pid $(cat "$RUN/api.pid"))"
  exit 0
fi

# The host's working directory is the site folder: API_BASE_FOLDER "." and NLog.config are read from there.
cd "$SITE"
nohup mono --debug bin/AspNetHost.exe "$PORT" "$SITE" > "$RUN/api.log" 2>&1 < /dev/null &
echo $! > "$RUN/api.pid"

# The first request starts the application (Global.asax Application_Start); any HTTP answer counts.
for _ in $(seq 1 120); do
  if ! kill -0 "$(cat "$RUN/api.pid")" 2> /dev/null; then
    echo "API host exited:"; tail -30 "$RUN/api.log"; exit 1
  fi
  code=$(curl -s -o /dev/null -m 60 -w '%{http_code}' "http://127.0.0.1:$PORT/" || true)
  if [ -n "$code" ] && [ "$code" != "000" ]; then
    echo "API on http://127.0.0.1:$PORT/ (first answer: $code)"
    exit 0
  fi
  sleep 1
done
echo "API did not answer on port $PORT"; tail -30 "$RUN/api.log"; exit 1
