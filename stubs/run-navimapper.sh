#!/usr/bin/env bash
# Builds and starts NaviMapper here with the tile-server stand-in: the stand-in runs in the
# background on 127.0.0.1:8642 and NaviMapper reads the stand-in's MapSources.xml. Uses the
# display in DISPLAY, or starts Xvfb on :99 when DISPLAY is not set.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build MiteVia.sln -v q -nologo

# A fixed folder: the saved settings (MapFolder) belong to the program's path.
run="${TMPDIR:-/tmp}/navimapper-run"
rm -rf "$run"
mkdir -p "$run"
cp -r 003_NaviMapper/bin/Debug/net48/. "$run"
cp stubs/TileServer/MapSources.xml "$run"

pids=""
trap 'kill $pids 2>/dev/null || true' EXIT
mono stubs/TileServer/bin/Debug/net48/TileServer.exe 8642 18 14400 &
pids="$pids $!"
if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:99
    Xvfb "$DISPLAY" -screen 0 1024x768x24 -nolisten tcp >/dev/null 2>&1 &
    pids="$pids $!"
    sleep 1
fi

MONO_IOMAP=all mono "$run/NaviMapper.exe"
