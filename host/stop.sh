#!/usr/bin/env bash
# Stops what host/start.sh started.
cd "$(dirname "$0")/.."
[ -f .run/nginx.pid ] && nginx -p "$(pwd)/" -c host/nginx.conf -s stop 2>/dev/null
for p in fastcgi sqlserver cas sms; do
    [ -f .run/$p.pid ] && kill "$(cat .run/$p.pid)" 2>/dev/null
    rm -f .run/$p.pid
done
[ -f .run/mariadb.pid ] && kill "$(cat .run/mariadb.pid)" 2>/dev/null && sleep 1
rm -f .run/mariadb.pid
exit 0
