#!/usr/bin/env bash
# Stops the stand-ins for the Lorvotia service and for S3 started by start.sh (same SERVICE_PORT / STUB_STATE_DIR).
state="${STUB_STATE_DIR:-${TMPDIR:-/tmp}/lorvotia-stubs-${SERVICE_PORT:-5443}}"
[ -f "$state/pids" ] || exit 0
while read -r pid; do kill -- "-$pid" 2>/dev/null || true; done <"$state/pids"
rm -f "$state/pids"
