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
# The stand-ins send the Yemeksepeti order webhook and the Beko Token payment webhook to this server.
hook_token="${RUN_WEBHOOK_TOKEN:-yerel-webhook}"
export STUB_YEMEKSEPETI_WEBHOOK_URL="${STUB_YEMEKSEPETI_WEBHOOK_URL:-http://127.0.0.1:5000/api/yemeksepeti/webhook}"
export STUB_YEMEKSEPETI_WEBHOOK_TOKEN="$hook_token"
# The cloud portal stand-in keeps each web account's sync snapshot across restarts in this file.
export STUB_CLOUD_STATE="${STUB_CLOUD_STATE:-$PWD/.data/cloud-state.json}"
if ! port_open "$STUB_CLOUD_PORT"; then
  dotnet stubs/bin/Release/net10.0/Stubs.dll >/tmp/renmevia-stubs.log 2>&1 &
  pids+=($!)
  for _ in $(seq 1 60); do port_open "$STUB_CLOUD_PORT" && break; sleep 0.5; done
fi

export SelfQrMenu__Host="${SelfQrMenu__Host:-http://127.0.0.1:$STUB_CLOUD_PORT}"
export SelfQrMenu__Username="${SelfQrMenu__Username:-demo}"
export SelfQrMenu__Password="${SelfQrMenu__Password:-demo}"
export AutoUpdate__ManifestUrl="${AutoUpdate__ManifestUrl:-http://127.0.0.1:$STUB_CLOUD_PORT/updates/manifest.json}"
# Marketplaces and the Beko Token cloud: the stand-ins of stubs/ (README, "Stand-ins").
stub() { printf 'http://127.0.0.1:%s' "$1"; }
export Getir__Enabled=true Getir__ApiBaseUrl="$(stub 18091)" Getir__AppSecretKey=yerel Getir__RestaurantSecretKey=yerel
export TrendyolGo__Enabled=true TrendyolGo__ApiBaseUrl="$(stub 18092)/integrator/" TrendyolGo__SupplierId=9001 \
  TrendyolGo__StoreId=77 TrendyolGo__ApiKey=yerel TrendyolGo__ApiSecretKey=yerel TrendyolGo__ExecutorUser=yerel
export Yemeksepeti__Enabled=true Yemeksepeti__ApiBaseUrl="$(stub 18093)" Yemeksepeti__ClientId=yerel \
  Yemeksepeti__ClientSecret=yerel Yemeksepeti__ChainId=yerel-zincir Yemeksepeti__WebhookAuthorizationToken="$hook_token"
export UberEats__Enabled=true UberEats__ApiBaseUrl="$(stub 18094)" UberEats__TokenEndpoint="$(stub 18094)/oauth/v2/token" \
  UberEats__ClientId=yerel UberEats__ClientSecret=yerel
export BekoToken__AuthBaseUrl="$(stub 18452)" BekoToken__ApiBaseUrl="$(stub 18452)" BekoToken__ClientId=yerel \
  BekoToken__ClientSecret=yerel BekoToken__WebhookAuthorizationToken="$hook_token" BekoToken__WebhookBaseUrl=http://127.0.0.1:5000
# The server reads appsettings.json beside its program (it writes the default one on first start).
cd 002_RenmeVia/bin/Release/net10.0
dotnet RenmeVia.dll "$@"
