#!/usr/bin/env bash
# Runs the desktop program against the stand-ins on the current display: trusts the server
# stand-in's certificate, starts the server on a copy of stubs/data, lays out and registers a
# stand-in client, then starts the program pointed at them. Runs as root (certificate, /usr/share).
#   RENMEREN_STUB_DIR  where the data copy and the client live (default /tmp/renmeren-stub)
#   RENMEREN_STUB_PORT the server's port (default 8443)
set -euo pipefail
cd "$(dirname "$0")/.."
work=${RENMEREN_STUB_DIR:-/tmp/renmeren-stub}
port=${RENMEREN_STUB_PORT:-8443}
install -m 644 stubs/ModpackServer/localhost.crt /usr/local/share/ca-certificates/renmeren-stub.crt
update-ca-certificates >/dev/null
mkdir -p "$work" "${XDG_CONFIG_HOME:-$HOME/.config}"
[ -d "$work/data" ] || cp -r stubs/data "$work/data"
[ -d "$work/World_of_Tanks" ] || bash stubs/make-client.sh "$work/World_of_Tanks" >/dev/null
dotnet build -v q -nologo stubs/ModpackServer >/dev/null
dotnet build -v q -nologo src/Renmeren.Modpack.Desktop >/dev/null
dotnet stubs/ModpackServer/bin/Debug/net10.0/ModpackServer.dll "$work/data" "$port" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
until curl -sf -o /dev/null "https://127.0.0.1:$port/maintenance.json" || [ -f "$work/data/maintenance.on" ]; do sleep 0.5; done
export RENMEREN_CATALOG_URL="https://127.0.0.1:$port/catalog.json"
export RENMEREN_TWITCH_STATUS_URL="https://127.0.0.1:$port/twitch-status.json"
dotnet src/Renmeren.Modpack.Desktop/bin/Debug/net10.0/Renmeren.Modpack.Desktop.dll
