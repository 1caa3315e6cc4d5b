#!/usr/bin/env bash
# Starts MariaDB, the stand-ins (stubs/) and the server: Swagger at http://127.0.0.1:5000/, the API
# under /api on port 5000. The SelfQR cloud settings point at the cloud portal stand-in; its web
# user (SelfQrMenu Username/Password, default demo/demo) is mirrored into a local root account.
set -euo pipefail
cd "$(dirname "$0")"

bash scripts/mariadb.sh
dotnet build stubs/Stubs.csproj -c Release -nologo -v q
dotnet build 002_RenmeVia/RenmeVia.csproj -c Release -nologo -v q

pids=()
cleanup() { for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done; }
trap cleanup EXIT
port_open() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

STUB_CLOUD_PORT="${STUB_CLOUD_PORT:-18080}"
export STUB_CLOUD_PORT
if ! port_open "$STUB_CLOUD_PORT"; then
  dotnet stubs/bin/Release/net10.0/Stubs.dll >/tmp/renmevia-stubs.log 2>&1 &
  pids+=($!)
  for _ in $(seq 1 60); do port_open "$STUB_CLOUD_PORT" && break; sleep 0.5; done
fi

export SelfQrMenu__Host="${SelfQrMenu__Host:-http://127.0.0.1:$STUB_CLOUD_PORT}"
export SelfQrMenu__Username="${SelfQrMenu__Username:-demo}"
export SelfQrMenu__Password="${SelfQrMenu__Password:-demo}"
# The server reads appsettings.json beside its program (it writes the default one on first start).
cd 002_RenmeVia/bin/Release/net10.0
dotnet RenmeVia.dll "$@"
