#!/bin/bash
# Nextcloud stand-in for TAP-Uploader: starts Debian's Apache (mod_dav, mod_ssl, Basic auth) on
# localhost with the host port, user, app password and folder from include/config.h. Safe to run
# twice; files stay in $NC_ROOT between runs.
set -e
cd "$(dirname "$0")/.."
value() { sed -n "s/^.*\*\s*$1\s*=\s*\"\(.*\)\";.*$/\1/p" include/config.h; }
host=$(value NEXTCLOUD_HOST)
export NC_PORT=${host##*:} NC_USER=$(value NEXTCLOUD_USER) NC_FOLDER=$(value NEXTCLOUD_FOLDER)
export NC_ROOT=${NC_ROOT:-/tmp/tap-uploader-nextcloud}
mkdir -p "$NC_ROOT/data$NC_FOLDER" "$NC_ROOT/lock"
htpasswd -bc "$NC_ROOT/htpasswd" "$NC_USER" "$(value NEXTCLOUD_APP_PASSWORD)" 2>/dev/null
if [ ! -f "$NC_ROOT/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
    -addext subjectAltName=DNS:localhost -keyout "$NC_ROOT/key.pem" -out "$NC_ROOT/cert.pem" 2>/dev/null
fi
cert-sync --user "$NC_ROOT/cert.pem" >/dev/null
# Started as root, Apache's children run as www-data and must write the folder and lock database.
if [ "$(id -u)" = 0 ]; then chown -R www-data: "$NC_ROOT/data" "$NC_ROOT/lock"; fi
if [ -f "$NC_ROOT/apache.pid" ] && kill "$(cat "$NC_ROOT/apache.pid")" 2>/dev/null; then
  while [ -f "$NC_ROOT/apache.pid" ]; do sleep 0.2; done
fi
apache2 -f "$PWD/stubs/nextcloud-apache.conf" -k start
echo "Nextcloud-Stand-in laeuft: https://$host/remote.php/dav/files/$NC_USER$NC_FOLDER/"
