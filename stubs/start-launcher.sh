#!/bin/bash
# Starts SalesRoomLauncher here (Debian, Mono) the way a user's folder holds it: builds it into run/,
# puts the server replacement and the tunnel client stand-in beside the exe, writes a
# launcher-config.json that points at this machine's server where there is none yet, points
# ProgramFiles and PATH at the Windows programs' stand-ins, and starts Xvfb and trayer when no
# DISPLAY is set.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
run=$root/run
dotnet build "$root/src/SalesRoomLauncher.csproj" -o "$run" -v quiet -nologo
cp "$root/stubs/sales-room-server.js" "$root/stubs/cloudflared.exe" "$run/"
if [ ! -f "$run/launcher-config.json" ]; then
  printf '{\n  "targetUrl": "http://localhost:3300",\n  "localPort": 3300,\n  "kioskPrinting": true\n}\n' > "$run/launcher-config.json"
fi
if [ -z "$DISPLAY" ]; then
  export DISPLAY=:99
  Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 &
  sleep 1
  trayer --edge bottom --align right --widthtype pixel --width 100 --height 24 >/dev/null 2>&1 &
  trap 'kill $(jobs -p) 2>/dev/null' EXIT
fi
export ProgramFiles=$root/stubs/ProgramFiles PATH=$root/stubs/bin:$PATH MONO_IOMAP=all
mono "$run/SalesRoomLauncher.exe"
