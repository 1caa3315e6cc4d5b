#!/usr/bin/env bash
# Builds both programs, starts MariaDB and the stand-ins, and runs both test suites.
set -uo pipefail
cd "$(dirname "$0")"

bash scripts/mariadb.sh || exit 1
dotnet build stubs/Stubs.csproj -c Release -nologo -v q || exit 1
dotnet build tests/RenmeVia.Tests/RenmeVia.Tests.csproj -nologo -v q || exit 1
dotnet build tests/SetupBootstrapper.Tests/SetupBootstrapper.Tests.csproj -c Release -nologo -v q || exit 1

# A fresh test database from schema.sql; the server's startup steps add the rest.
TEST_DB="${TEST_DB:-selmetra_test}"
export TEST_DB
db() { mariadb --no-defaults --protocol=TCP -h127.0.0.1 -P3313 -uroot "$@"; }
db -e "DROP DATABASE IF EXISTS \`$TEST_DB\`; CREATE DATABASE \`$TEST_DB\` CHARACTER SET utf8 COLLATE utf8_bin;" || exit 1
db "$TEST_DB" < 002_RenmeVia/schema.sql || exit 1

pids=()
cleanup() { for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done; }
trap cleanup EXIT
port_open() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

STUB_CLOUD_PORT="${STUB_CLOUD_PORT:-18080}"
export STUB_CLOUD_PORT
if ! port_open "$STUB_CLOUD_PORT"; then
  dotnet stubs/bin/Release/net10.0/Stubs.dll >/tmp/renmevia-test-stubs.log 2>&1 &
  pids+=($!)
  for _ in $(seq 1 60); do port_open "$STUB_CLOUD_PORT" && break; sleep 0.5; done
fi

status=0
dotnet test tests/RenmeVia.Tests/RenmeVia.Tests.csproj --no-build -nologo || status=1
# The installer's tests run under mono on a virtual display (they install into the installer's own
# places, as root).
MONO_IOMAP=all xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/SetupBootstrapper.Tests/bin/Release/net48/SetupBootstrapper.Tests.dll || status=1
exit $status
