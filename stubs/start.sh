#!/usr/bin/env bash
# Starts the stand-ins for the Lorvotia service and for S3 (s3rver), used for local runs and tests.
# Env: SERVICE_PORT (5443), S3_PORT (4568), S3_BUCKET (lorvotia), STUB_STATE_DIR (pids, logs, S3 data).
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
SERVICE_PORT="${SERVICE_PORT:-5443}"
S3_PORT="${S3_PORT:-4568}"
S3_BUCKET="${S3_BUCKET:-lorvotia}"
state="${STUB_STATE_DIR:-${TMPDIR:-/tmp}/lorvotia-stubs-$SERVICE_PORT}"
[ -d "$here/node_modules" ] || (cd "$here" && npm ci --no-audit --no-fund) </dev/null
rm -rf "$state/data"
mkdir -p "$state/data"
setsid "$here/node_modules/.bin/s3rver" -d "$state/data" -a 127.0.0.1 -p "$S3_PORT" --configure-bucket "$S3_BUCKET" \
  </dev/null >"$state/s3rver.log" 2>&1 &
echo $! >"$state/pids"
Stub__Port="$SERVICE_PORT" Stub__Bucket="$S3_BUCKET" Stub__S3Endpoint="http://127.0.0.1:$S3_PORT" \
  setsid dotnet run --project "$here/LorvotiaService" -c Release </dev/null >"$state/service.log" 2>&1 &
echo $! >>"$state/pids"
for _ in $(seq 180); do
  if curl -s -o /dev/null "http://127.0.0.1:$S3_PORT/" &&
     curl -s -o /dev/null --cacert "$here/cert.pem" "https://127.0.0.1:$SERVICE_PORT/"; then
    echo "S3 stand-in:      http://127.0.0.1:$S3_PORT (bucket $S3_BUCKET)"
    echo "Service stand-in: https://127.0.0.1:$SERVICE_PORT"
    echo "Pids and logs:    $state"
    exit 0
  fi
  sleep 1
done
echo "stand-ins did not start; logs in $state" >&2
STUB_STATE_DIR="$state" "$here/stop.sh"
exit 1
