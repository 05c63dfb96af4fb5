#!/usr/bin/env bash
# Starts the stand-ins for outside services: stubs/ServiceStandIn on 127.0.0.1:8086 (built first if needed; it
# records what it is sent under .run/standin/) and, where it is installed, moto_server (AWS SNS/S3) on 127.0.0.1:8087.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")/.." && pwd)
RUN=$ROOT/.run
mkdir -p "$RUN/standin"
export MONO_IOMAP=all
EXE=$ROOT/stubs/ServiceStandIn/bin/Debug/ServiceStandIn.exe

if [ ! -f "$EXE" ]; then
  (cd "$ROOT" && dotnet build stubs/ServiceStandIn/ServiceStandIn.csproj -v q -clp:NoSummary)
fi

if [ -f "$RUN/standin.pid" ] && kill -0 "$(cat "$RUN/standin.pid")" 2> /dev/null; then
  echo "stand-in already running (pid $(cat "$RUN/standin.pid"))"
else
  nohup mono --debug "$EXE" 8086 "$RUN/standin" > "$RUN/standin.log" 2>&1 < /dev/null &
  echo $! > "$RUN/standin.pid"
  for _ in $(seq 1 30); do
    curl -s -o /dev/null -m 5 "http://127.0.0.1:8086/" && break
    sleep 1
  done
  curl -s -o /dev/null -m 5 "http://127.0.0.1:8086/" || { echo "stand-in did not start"; tail -20 "$RUN/standin.log"; exit 1; }
  echo "stand-in on http://127.0.0.1:8086/ (records in .run/standin/)"
fi

if command -v moto_server > /dev/null 2>&1; then
  if [ -f "$RUN/moto.pid" ] && kill -0 "$(cat "$RUN/moto.pid")" 2> /dev/null; then
    echo "moto_server already running"
  else
    # moto_server's app imports flask_cors; where its Python lacks that module, Debian's python3-flask-cors is put on
    # its path alone (not the rest of Debian's dist-packages, which would shadow moto's own Flask).
    if ! python3 -c "import flask_cors" 2> /dev/null && [ -d /usr/lib/python3/dist-packages/flask_cors ]; then
      mkdir -p "$RUN/pylib"
      ln -sfn /usr/lib/python3/dist-packages/flask_cors "$RUN/pylib/flask_cors"
      export PYTHONPATH=$RUN/pylib${PYTHONPATH:+:$PYTHONPATH}
    fi
    nohup moto_server -H 127.0.0.1 -p 8087 > "$RUN/moto.log" 2>&1 < /dev/null &
    echo $! > "$RUN/moto.pid"
    for _ in $(seq 1 30); do
      curl -s -o /dev/null -m 5 "http://127.0.0.1:8087/" && break
      sleep 1
    done
    # The over-the-air update topic (004's SNS_TOPIC_ARN_TELMEVO_ALRATEC), on which the gateway stand-in publishes, and
    # 004's S3 bucket (S3_BUCKET_NAME). (moto tells the service from the request's credential scope.)
    curl -s -o /dev/null -m 5 "http://127.0.0.1:8087/" -d Action=CreateTopic -d Name=telmevo-alratec \
      -H "Authorization: AWS4-HMAC-SHA256 Credential=testing/20260101/us-east-1/sns/aws4_request, SignedHeaders=host, Signature=0"
    curl -s -o /dev/null -m 5 -X PUT "http://127.0.0.1:8087/incident-reporter-media"
    # The push platform applications the API registers devices under (Web.config ANDROID_APP_ARN, IOS_APP_ARN).
    for platform in GCM APNS; do
      curl -s -o /dev/null -m 5 "http://127.0.0.1:8087/" -H "Authorization: AWS4-HMAC-SHA256 Credential=testing/20260101/us-east-1/sns/aws4_request" \
        --data "Action=CreatePlatformApplication&Name=incident-reporter&Platform=$platform"
    done
    echo "moto_server on http://127.0.0.1:8087/"
  fi
else
  echo "moto_server not installed: AWS SNS/S3 calls have no local endpoint"
fi
