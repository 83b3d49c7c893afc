#!/usr/bin/env bash
# Stand-in for a game client and its launcher's registration. Lays out a client folder
# (game_info.xml, the client executable the code looks for, mods/<patch>/, an older patch, replays,
# logs) and registers it in the launcher data where GameDiscovery looks by default
# (CommonApplicationData/Wargaming.net/GameCenter; on Linux CommonApplicationData is /usr/share).
# Usage: stubs/make-client.sh <client folder> [patch] [older patch] [launcher data folder]
set -euo pipefail
root=$(realpath -m "$1")
patch=${2:-1.27.0}
older=${3:-1.26.1}
launcher=${4:-/usr/share/Wargaming.net/GameCenter}
mkdir -p "$root/mods/$patch" "$root/mods/$older" "$root/replays" "$root/logs" "$launcher/apps/wot"
printf '<?xml version="1.0" encoding="utf-8"?>\n<protocol name="wgc_metadata" version="3.0"><game><client_type>SD</client_type></game></protocol>\n' > "$root/game_info.xml"
: > "$root/WorldOfTanks.exe"
head -c 2500000 /dev/zero > "$root/replays/20261201_1830_battle.mtreplay"
echo "client log" > "$root/logs/wot.log"
echo "python log" > "$root/python.log"
printf '%s' "$root" > "$launcher/apps/wot/$(basename "$root")"
echo "$root"
