#!/usr/bin/env bash
# Stand-in ICS4 master module (see ics4module.py): brings it up on a pseudo-terminal linked as
# COM<n> (default COM4) in <workdir>, with COM<n>.wmi for the System.Management stand-in, its
# state in <workdir>/ics4module.json (copied from Sample.json when missing). Runs in the
# background; its process id goes to <workdir>/ics4module.pid. Stop it with stop.sh <workdir>.
# Usage: start.sh <workdir> [COM<n>]
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
workdir="$(cd "${1:?usage: start.sh <workdir> [COM<n>]}" && pwd)"
com="${2:-COM4}"
python3 "$here/ics4module.py" "$workdir" --com "$com" >"$workdir/ics4module.log" 2>&1 &
echo $! >"$workdir/ics4module.pid"
# Ready once the port and its descriptor exist.
for _ in $(seq 50); do
    [ -e "$workdir/$com.wmi" ] && exit 0
    sleep 0.1
done
echo "ICS4 module did not start; see $workdir/ics4module.log" >&2
exit 1
