#!/usr/bin/env bash
# Builds the web application and starts, on 127.0.0.1 only: the SQL Server replacement
# (stubs/sqlserver, port 14333), the CAS/Authin stand-in (stubs/cas, port 8090), the SMS gateway
# stand-in (stubs/sms, port 8095), MariaDB (port 3306, for MySQL data sources),
# fastcgi-mono-server4 (port 9000) serving src/, and nginx (port 8080). FRESH=1 starts on a new, empty database. Stop with host/stop.sh.
set -euo pipefail
cd "$(dirname "$0")/.."
ROOT="$(pwd)"
mkdir -p .run
bash host/stop.sh >/dev/null 2>&1 || true
if [ "${FRESH:-0}" = "1" ]; then rm -rf .run/data; fi
mkdir -p .run/data
# Uploads are written to App_Data, which ASP.NET sites ship with; git keeps no empty folder.
mkdir -p src/App_Data

dotnet build stubs/sqlserver/SqlServerStub.csproj -nologo -v q
dotnet build stubs/cas/CasStub.csproj -nologo -v q
dotnet build stubs/sms/SmsStub.csproj -nologo -v q
dotnet build src/Web.csproj -nologo -v q

nohup dotnet stubs/sqlserver/bin/SqlServerStub.dll --port 14333 --data .run/data \
    --schema src/EDMs/Schema.sql >.run/sqlserver.log 2>&1 &
echo $! >.run/sqlserver.pid

# MariaDB for MySQL data sources: 127.0.0.1, port MYSQL_PORT (3306 by default), its files in
# .run/mysql, user "dashboard" with password "dashboard".
MYSQL_PORT="${MYSQL_PORT:-3306}"
if [ "${FRESH:-0}" = "1" ]; then rm -rf .run/mysql; fi
if [ ! -d .run/mysql/mysql ]; then
    mariadb-install-db --datadir="$ROOT/.run/mysql" --user=root --auth-root-authentication-method=normal >.run/mariadb-install.log 2>&1
fi
nohup /usr/sbin/mariadbd --no-defaults --datadir="$ROOT/.run/mysql" --socket="$ROOT/.run/mysql.sock" --port="$MYSQL_PORT" \
    --bind-address=127.0.0.1 --user=root --pid-file="$ROOT/.run/mariadb.pid" --skip-name-resolve >.run/mariadb.log 2>&1 &
for i in $(seq 1 60); do
    mariadb --socket="$ROOT/.run/mysql.sock" -uroot -e "SELECT 1" >/dev/null 2>&1 && break
    sleep 0.5
done
mariadb --socket="$ROOT/.run/mysql.sock" -uroot -e "CREATE USER IF NOT EXISTS 'dashboard'@'127.0.0.1' IDENTIFIED BY 'dashboard'; GRANT ALL ON *.* TO 'dashboard'@'127.0.0.1';"

nohup dotnet stubs/cas/bin/CasStub.dll --port 8090 >.run/cas.log 2>&1 &
echo $! >.run/cas.pid

nohup dotnet stubs/sms/bin/SmsStub.dll --port 8095 --log .run/sms-messages.log >.run/sms.log 2>&1 &
echo $! >.run/sms.pid

export MONO_IOMAP=all
nohup fastcgi-mono-server4 /applications=/:"$ROOT/src" /socket=tcp:127.0.0.1:9000 \
    /loglevels=Standard /logfile="$ROOT/.run/fastcgi.log" >.run/fastcgi.out 2>&1 &
echo $! >.run/fastcgi.pid

nginx -p "$ROOT/" -c host/nginx.conf

for i in $(seq 1 120); do
    code=$(curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1:8080/api/SampleRestfull/get || true)
    if [ "$code" = "200" ]; then echo "started: http://127.0.0.1:8080/"; exit 0; fi
    sleep 1
done
echo "the site did not answer; see .run/*.log" >&2
exit 1
