#!/usr/bin/env bash
# Installs what the programs need (Firebird 3 server, Mono, Xvfb, npm; for the tests iproute2's network
# namespaces and the pyftpdlib FTP server), starts Firebird on loopback and creates the main
# catalog (POS.FDB), sales (DATASALE.FDB) and log server (LOGSERVER.FDB) databases from
# OblaRo.ProductEdge/schema/ when they are missing.
#   scripts/setup.sh [database folder] [--fresh]
# The folder defaults to /var/lib/firebird/3.0/data/oblaro; --fresh creates the databases anew.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
dir="${1:-/var/lib/firebird/3.0/data/oblaro}"
fresh="${2:-}"
password="${OBLARO_FIREBIRD_PASSWORD:-masterkey}"
sudo=""; [ "$(id -u)" = 0 ] || sudo="sudo"

missing=()
command -v isql-fb >/dev/null || missing+=(firebird3.0-server firebird3.0-utils)
command -v mono >/dev/null || missing+=(mono-devel)
command -v xvfb-run >/dev/null || missing+=(xvfb xauth)
command -v ip >/dev/null || missing+=(iproute2)
command -v npm >/dev/null || missing+=(npm)  # P3's build fetches the STRICH scanner SDK with it
/usr/bin/python3 -c 'import pyftpdlib' 2>/dev/null || missing+=(python3-pyftpdlib)
if [ ${#missing[@]} -gt 0 ]; then
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq "${missing[@]}" >/dev/null
fi

# Firebird: a known SYSDBA password, then the server itself (no systemd here).
if ! pgrep -x firebird >/dev/null; then
  echo "ALTER USER SYSDBA PASSWORD '$password';" | $sudo isql-fb -q -user SYSDBA /var/lib/firebird/3.0/system/security3.fdb >/dev/null
  $sudo mkdir -p /run/firebird3.0 && $sudo chown firebird:firebird /run/firebird3.0
  $sudo -u firebird /usr/sbin/fbguard -daemon -forever 2>/dev/null || $sudo su -s /bin/sh firebird -c "/usr/sbin/fbguard -daemon -forever"
  for _ in $(seq 1 30); do (echo > /dev/tcp/127.0.0.1/3050) 2>/dev/null && break; sleep 1; done
fi

$sudo mkdir -p "$dir" && $sudo chown firebird:firebird "$dir"
create() { # file, schema files
  local path="$dir/$1"
  if [ "$fresh" = "--fresh" ]; then $sudo rm -f "$path"; fi
  [ -f "$path" ] && return
  { echo "CREATE DATABASE 'localhost:$path' USER 'SYSDBA' PASSWORD '$password' DEFAULT CHARACTER SET UTF8;"
    for schema in "${@:2}"; do cat "$root/OblaRo.ProductEdge/schema/$schema"; done; echo "COMMIT;"; } | isql-fb -q -bail -user SYSDBA -password "$password" >/dev/null
}
create POS.FDB main.sql main-restaurant.sql
create DATASALE.FDB sales.sql
create LOGSERVER.FDB logserver.sql
echo "Firebird databases ready in $dir (SYSDBA on localhost:3050)"
