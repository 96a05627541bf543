#!/usr/bin/env bash
# Builds everything, starts the web service stand-in on 127.0.0.1 and the device program pointed at it.
set -euo pipefail
cd "$(dirname "$0")"
port=${PORT:-5080}
dotnet build TelroRel.slnx -v q -nologo
dotnet stubs/Server/bin/Debug/net10.0/Server.dll --urls "http://127.0.0.1:$port" > server.log 2>&1 &
server=$!
trap 'kill $server' EXIT
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
TELROREL_URL="http://127.0.0.1:$port/" dotnet stubs/Android/Phone/bin/Debug/net10.0/Phone.dll "$@"
