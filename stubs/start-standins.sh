#!/usr/bin/env bash
# Brings up the chair stand-ins for the program, whose working directory is <workdir>:
#   - the stand-in ICS3 chair (stubs/ics3chair/ics3chair.py) on a pseudo-terminal linked as
#     <workdir>/COM<n> (default COM7) and on the dongle socket <workdir>/RnetDongle.sock, loaded
#     from <workdir>/.standins/chair.json (a copy of [state.json], default the sample chair, made
#     once; what the program writes is kept there);
#   - the R-net dongle: <workdir>/RnetDongle.wmi, which the WMI stand-in lists as the dongle
#     (USB\VID_0403&PID_E128), while the dongle stand-in library tunnels to the socket above;
#   - the stand-in ICS4 master module (stubs/ics4module/start.sh) on <workdir>/COM4;
#   - stubs/ptyfix, compiled with cc into <workdir>/.standins/libptyfix.so, which Mono needs
#     preloaded to open the pseudo-terminal as a serial port.
# Prints the line to evaluate before starting mono in <workdir>:
#   eval "$(stubs/start-standins.sh <workdir>)"    ->  export LD_PRELOAD=<workdir>/.standins/libptyfix.so
# Stop them with stubs/stop-standins.sh <workdir>.
# Usage: start-standins.sh <workdir> [COM<n>] [state.json]
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
workdir="$(cd "${1:?usage: start-standins.sh <workdir> [COM<n>] [state.json]}" && pwd)"
port="${2:-COM7}"
state="${3:-$stubs/ics3chair/sample-chair.json}"
own="$workdir/.standins"
mkdir -p "$own"
cc -shared -fPIC -O2 -o "$own/libptyfix.so" "$stubs/ptyfix/ptyfix.c" -ldl
[ -f "$own/chair.json" ] || cp "$state" "$own/chair.json"
if [ -f "$own/ics3chair.pid" ] && kill -0 "$(cat "$own/ics3chair.pid")" 2>/dev/null; then
    echo "stand-in chair already running (pid $(cat "$own/ics3chair.pid"))" >&2
else
    rm -f "$workdir/$port"
    nohup python3 "$stubs/ics3chair/ics3chair.py" "$own/chair.json" --dir "$workdir" --port "$port" --save \
        >"$own/ics3chair.log" 2>&1 </dev/null &
    echo $! >"$own/ics3chair.pid"
    for _ in $(seq 50); do [ -e "$workdir/$port" ] && break; sleep 0.1; done
    [ -e "$workdir/$port" ] || { echo "stand-in chair did not start: see $own/ics3chair.log" >&2; exit 1; }
fi
"$stubs/ics4module/start.sh" "$workdir"
printf '%s\n' "R-net USB Dongle" 'USB\VID_0403&PID_E128\RNET0001' >"$workdir/RnetDongle.wmi"
echo "ICS3 chair on $workdir/$port and $workdir/RnetDongle.sock (dongle); state $own/chair.json" >&2
echo "export LD_PRELOAD=\"$own/libptyfix.so\""
