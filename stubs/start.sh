#!/bin/sh
# Starts the update-service stand-in (static files on 127.0.0.1:8000) and the built launcher under
# Mono, with the game-client stand-in packed as client.zip beside it. Build first with dotnet build.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
bin="$root/bin/Debug"
classes=$(mktemp -d)
javac -d "$classes" "$root/stubs/game-client/AnyingGameClient.java"
rm -f "$bin/client.zip" && jar cf "$bin/client.zip" -C "$classes" . && rm -rf "$classes"
python3 -m http.server 8000 --bind 127.0.0.1 --directory "$root/stubs/update-service" >/dev/null 2>&1 &
server=$!
trap 'kill $server' EXIT
sleep 1
mono "$bin/暗影启动器.exe"
