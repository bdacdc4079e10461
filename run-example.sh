#!/usr/bin/env bash
# Builds the solution, starts the stand-in services on a loopback port, runs the example sale
# through the plugin on the stand-in front, and stops the services.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build TalsaVan.sln -v quiet -nologo
port=${PORT:-18080}
mono stubs/Services/bin/Debug/net472/TalsaVan.Services.exe --port "$port" --user admin --password secret --transport-key transport-key &
services=$!
trap 'kill $services' EXIT
sleep 1
mono example/bin/Debug/net472/TalsaVan.Example.exe "http://127.0.0.1:$port/" admin secret
