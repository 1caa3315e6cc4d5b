#!/usr/bin/env bash
# Starts a private MariaDB for RenmeVia on 127.0.0.1:3313 (user root, empty password,
# database selmetra), with its files in <repo>/.data/mariadb (git-ignored).
# Needs Debian's mariadb-server installed; installs nothing itself.
#   bash scripts/mariadb.sh        start (does nothing when a server answers on 3313)
#   bash scripts/mariadb.sh stop   shut the private server down
set -euo pipefail

ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
PORT=3313
DB=selmetra
DIR="$ROOT/.data/mariadb"
DATA="$DIR/data"
SOCK="$DIR/mariadb.sock"
PID="$DIR/mariadb.pid"
LOG="$DIR/mariadb.log"
SCHEMA="$ROOT/002_RenmeVia/schema.sql"

client() { mariadb --no-defaults --protocol=TCP -h127.0.0.1 -P"$PORT" -uroot --default-character-set=utf8mb4 "$@"; }
answers() { mariadb-admin --no-defaults --protocol=TCP -h127.0.0.1 -P"$PORT" -uroot --connect-timeout=2 ping >/dev/null 2>&1; }

if [ "${1:-}" = "stop" ]; then
  if answers; then
    mariadb-admin --no-defaults --protocol=TCP -h127.0.0.1 -P"$PORT" -uroot shutdown
  fi
  exit 0
fi

if answers; then
  exit 0
fi

for tool in mariadbd mariadb-install-db mariadb mariadb-admin; do
  if ! command -v "$tool" >/dev/null 2>&1 && [ ! -x "/usr/sbin/$tool" ]; then
    echo "mariadb.sh: $tool not found (apt-get install mariadb-server)" >&2
    exit 1
  fi
done
MARIADBD="$(command -v mariadbd || echo /usr/sbin/mariadbd)"

mkdir -p "$DIR"
if [ ! -d "$DATA/mysql" ]; then
  rm -rf "$DATA"
  mariadb-install-db --no-defaults --user=root --datadir="$DATA" \
    --auth-root-authentication-method=normal --skip-test-db >"$DIR/install.log" 2>&1 || {
    echo "mariadb.sh: mariadb-install-db failed, see $DIR/install.log" >&2
    exit 1
  }
fi

setsid "$MARIADBD" --no-defaults --user=root --datadir="$DATA" \
  --port="$PORT" --bind-address=127.0.0.1 --socket="$SOCK" --pid-file="$PID" \
  --log-error="$LOG" --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci \
  </dev/null >/dev/null 2>&1 &
SERVER=$!

for _ in $(seq 1 60); do
  if answers || ! kill -0 "$SERVER" 2>/dev/null; then break; fi
  sleep 1
done
if ! answers; then
  echo "mariadb.sh: MariaDB did not come up on 127.0.0.1:$PORT; last lines of $LOG:" >&2
  tail -n 20 "$LOG" >&2 || true
  exit 1
fi

# root with an empty password over TCP, whichever host name the connection matches.
client <<'SQL'
CREATE USER IF NOT EXISTS 'root'@'127.0.0.1';
ALTER USER 'root'@'localhost' IDENTIFIED BY '';
ALTER USER 'root'@'127.0.0.1' IDENTIFIED BY '';
GRANT ALL PRIVILEGES ON *.* TO 'root'@'127.0.0.1' WITH GRANT OPTION;
FLUSH PRIVILEGES;
SQL

if [ -z "$(client -N -e "SELECT 1 FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = '$DB'")" ]; then
  client -e "CREATE DATABASE \`$DB\` CHARACTER SET utf8 COLLATE utf8_bin"
  if ! client "$DB" <"$SCHEMA"; then
    client -e "DROP DATABASE \`$DB\`"
    echo "mariadb.sh: loading $SCHEMA failed" >&2
    exit 1
  fi
fi
