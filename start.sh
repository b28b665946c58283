#!/usr/bin/env bash
# Builds WheelchairBuilder, brings up the stand-in chairs (stubs/start-standins.sh) in the program's
# folder, which is its working directory, and starts the program under Mono (under xvfb-run where
# there is no display). Arguments are handed to the program. The stand-ins stop when it closes.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build WheelchairBuilder.slnx -v q -nologo
root="$PWD"
out="$root/WheelchairBuilder/bin/Debug/net48"
eval "$(stubs/start-standins.sh "$out")"
trap '"$root/stubs/stop-standins.sh" "$out"' EXIT
cd "$out"
if [ -n "${DISPLAY:-}" ]; then
    mono WheelchairBuilder.exe "$@"
else
    xvfb-run -a -s "-screen 0 1600x1000x24" mono WheelchairBuilder.exe "$@"
fi
