#!/usr/bin/env bash
# Runs the installer (001_SetupBootstrapper) under mono, beside the cloud portal stand-in (stubs/).
# On a display: $DISPLAY if set, else a new Xvfb on a free display (look at it with a screenshot, e.g.
# `DISPLAY=:N import -window root shot.png`). Type the printed stand-in address into the form's host fields.
set -euo pipefail
cd "$(dirname "$0")"

STUB_CLOUD_PORT="${STUB_CLOUD_PORT:-18080}"
export STUB_CLOUD_PORT

dotnet build 001_SetupBootstrapper/SetupBootstrapper.csproj -c Release -nologo -v q
dotnet build stubs/Stubs.csproj -c Release -nologo -v q

pids=()
cleanup() { for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done; }
trap cleanup EXIT

port_open() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

if port_open "$STUB_CLOUD_PORT"; then
  echo "Cloud stand-in already answers on port $STUB_CLOUD_PORT."
else
  dotnet stubs/bin/Release/net10.0/Stubs.dll >/tmp/renmevia-stubs.log 2>&1 &
  pids+=($!)
  for _ in $(seq 1 60); do port_open "$STUB_CLOUD_PORT" && break; sleep 0.5; done
  port_open "$STUB_CLOUD_PORT" || { echo "Cloud stand-in did not start; see /tmp/renmevia-stubs.log" >&2; exit 1; }
fi
echo "Cloud stand-in: http://127.0.0.1:$STUB_CLOUD_PORT (type it into the SelfQR host fields)"

if [ -z "${DISPLAY:-}" ]; then
  display=99
  while [ -e "/tmp/.X11-unix/X$display" ] || [ -e "/tmp/.X$display-lock" ]; do display=$((display + 1)); done
  Xvfb ":$display" -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 &
  pids+=($!)
  export DISPLAY=":$display"
  for _ in $(seq 1 50); do [ -e "/tmp/.X11-unix/X$display" ] && break; sleep 0.1; done
  echo "Xvfb on DISPLAY=$DISPLAY"
fi

MONO_IOMAP=all mono 001_SetupBootstrapper/bin/Release/net48/SetupBootstrapper.exe "$@"
