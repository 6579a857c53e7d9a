#!/usr/bin/env bash
# Builds and starts MiteVia here with its stand-ins: the tile-server stand-in runs in the
# background on 127.0.0.1:8642 and MiteVia reads the stand-in's MapSources.xml (online mode); the
# GPS stand-in plays stubs/gps-track.txt; the default map folder (Maps beside the program) holds an
# .nmap of the track's area, downloaded from the stand-in by MiteVia's own NmapMapper when the
# folder has none yet. Uses the display in DISPLAY, or starts Xvfb on :99 when DISPLAY is not set.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build MiteVia.sln -v q -nologo

# A fixed folder that keeps what the program saves beside itself (settings, Maps, Logs).
run="${TMPDIR:-/tmp}/mitevia-run"
mkdir -p "$run/Maps" "$run/Logs"
cp -r 001_MiteVia/bin/Debug/net48/. "$run"
cp stubs/TileServer/MapSources.xml "$run"

pids=""
trap 'kill $pids 2>/dev/null || true' EXIT
mono stubs/TileServer/bin/Debug/net48/TileServer.exe 8642 18 14400 &
pids="$pids $!"
sleep 1

if ! ls "$run"/Maps/*.nmap >/dev/null 2>&1; then
    # The area of the recorded walk at zoom 10 to 16, from the stand-in's second source.
    (cd "$run" && csharp -r:MiteViaMap.dll -r:MiteVia.exe) <<EOF
using System.IO;
using System.Reflection;
using MiteVia.Map;
var fetcher = new OsmTileFetcher("$run/MapSources.xml", 5, 3);
fetcher.Type = fetcher.MapSources[1];
var area = new RectLatLng(new PointLatLng(47.375, 8.535), new PointLatLng(47.357, 8.558));
var zooms = new List<int> { 10, 11, 12, 13, 14, 15, 16 };
var mapper = new NmapMapper(fetcher, 3);
var done = new System.Threading.ManualResetEvent(false);
mapper.DownloadProgressChanged += (s, e) => { if (e.Finished) done.Set(); };
mapper.BeginDownloadMap(area, zooms, "$run/Maps/Walk.nmap", zooms.Sum(z => MapCore.Instance.GetAreaTileList(area, z).Count));
// The writer thread stores the last tiles after the finish is reported.
if (done.WaitOne(120000)) ((System.Threading.Thread)typeof(NmapMapper).GetField("tileToMapThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mapper)).Join();
print(mapper.FinishedCounterTotal + " of " + mapper.TileCountTotal + " tiles in Maps/Walk.nmap");
if (!mapper.DownloadFinished || !mapper.Success) { File.Delete("$run/Maps/Walk.nmap"); Environment.Exit(1); }
EOF
fi

if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:99
    Xvfb "$DISPLAY" -screen 0 1024x768x24 -nolisten tcp >/dev/null 2>&1 &
    pids="$pids $!"
    sleep 1
fi

MONO_IOMAP=all MITEVIA_GPS_TRACK="$PWD/stubs/gps-track.txt" mono "$run/MiteVia.exe"
