#!/usr/bin/env bash
# Starts AC-Server Hub here: builds it, starts the hub server stand-in (stubs/server) with a demo account
# (demo / demo, an admin), points the program's ServerUrl at it, and runs the program with Mono, under
# Xvfb unless a $DISPLAY is given. Usage: ./start.sh [data-dir] [program arguments...]
set -euo pipefail
cd "$(dirname "$0")"
data="$(realpath -m "${1:-/tmp/hub-data}")"
shift || true
dotnet build tests/HubDesktop.Tests.csproj -v q -nologo > /dev/null
mkdir -p "$data" "$data-server"
# The emulator stand-ins, as the builds the server offers (stubs/server/Games.cs).
mkdir -p "$data-server/hub-app/dolphin" "$data-server/hub-app/lichii"
cp stubs/emulators/bin/Debug/net48/Dolphin.exe "$data-server/hub-app/dolphin/"
cp stubs/emulators/bin/Debug/net48/eden-cli.exe "$data-server/hub-app/lichii/"
rm -f "$data-server/port"
mono stubs/server/bin/Debug/net48/HubServer.exe --data "$data-server" --user demo:demo:admin:videostream > "$data-server/server.log" 2>&1 &
server=$!
trap 'kill $server 2> /dev/null' EXIT
until [ -s "$data-server/port" ]; do sleep 0.2; done
python3 - "$data/settings.json" "http://127.0.0.1:$(cat "$data-server/port")" <<'PY'
import json, os, sys
path, url = sys.argv[1], sys.argv[2]
settings = json.load(open(path)) if os.path.exists(path) else {}
settings["ServerUrl"] = url
json.dump(settings, open(path, "w"), indent=2)
PY
export PATH="$PWD/stubs/explorer:$PATH"
export LD_LIBRARY_PATH="$PWD/src/bin/Debug/net48${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
run=(mono src/bin/Debug/net48/ACServerHub.exe --data-dir "$data" "$@")
if [ -n "${DISPLAY:-}" ]; then "${run[@]}"; else xvfb-run -a -s "-screen 0 1280x800x24" "${run[@]}"; fi
