#!/usr/bin/env bash
# Stops the chair stand-ins stubs/start-standins.sh started for <workdir> (the chair removes its
# COM<n> link and dongle socket itself) and removes the dongle's WMI descriptor. The chair's state
# stays in <workdir>/.standins/chair.json for the next start.
set -euo pipefail
workdir="$(cd "${1:?usage: stop-standins.sh <workdir>}" && pwd)"
pidfile="$workdir/.standins/ics3chair.pid"
if [ -f "$pidfile" ]; then
    pid="$(cat "$pidfile")"
    kill -TERM "$pid" 2>/dev/null || true
    for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    rm -f "$pidfile"
fi
"$(dirname "$0")/ics4module/stop.sh" "$workdir"
rm -f "$workdir/RnetDongle.wmi"
