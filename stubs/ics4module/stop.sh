#!/usr/bin/env bash
# Stops the stand-in ICS4 master module that start.sh <workdir> started (it removes its COM<n>
# and COM<n>.wmi itself).
set -euo pipefail
workdir="${1:?usage: stop.sh <workdir>}"
if [ -f "$workdir/ics4module.pid" ]; then
    kill "$(cat "$workdir/ics4module.pid")" 2>/dev/null || true
    rm -f "$workdir/ics4module.pid"
fi
