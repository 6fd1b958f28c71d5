#!/usr/bin/env bash
# Runs a command against the SQL Server stand-in: installs PostgreSQL if it is missing, starts
# it, gives the login role its password, builds and starts stubs/MsSqlServer, runs the command,
# then stops the stand-in. Settings (environment): PNP_MSSQL_PORT, PNP_MSSQL_USER, PNP_MSSQL_PASSWORD.
set -euo pipefail
cd "$(dirname "$0")/.."
export PNP_MSSQL_PORT="${PNP_MSSQL_PORT:-14330}" PNP_MSSQL_USER="${PNP_MSSQL_USER:-postgres}" PNP_MSSQL_PASSWORD="${PNP_MSSQL_PASSWORD:-Plant3d}"
if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
if ! pg_lsclusters -h | grep -q .; then
  pg_createcluster "$(ls /usr/lib/postgresql | sort -n | tail -1)" main >/dev/null
fi
pg_lsclusters -h | awk '$4 != "online" {print $1, $2}' | while read -r ver name; do pg_ctlcluster "$ver" "$name" start; done
PGPORT_USED=$(pg_lsclusters -h | awk 'NR==1 {print $3}')
until pg_isready -q -h 127.0.0.1 -p "$PGPORT_USED"; do sleep 1; done
su postgres -c "psql -q -p $PGPORT_USED -c \"alter role \\\"$PNP_MSSQL_USER\\\" with login superuser password '$PNP_MSSQL_PASSWORD'\"" 2>/dev/null \
  || su postgres -c "psql -q -p $PGPORT_USED -c \"create role \\\"$PNP_MSSQL_USER\\\" with login superuser password '$PNP_MSSQL_PASSWORD'\""
export MSSQL_STANDIN_PG="Host=127.0.0.1;Port=$PGPORT_USED;Username=$PNP_MSSQL_USER;Password=$PNP_MSSQL_PASSWORD"
dotnet build -v q -nologo stubs/MsSqlServer -o stubs/MsSqlServer/bin/run >/dev/null
dotnet stubs/MsSqlServer/bin/run/MsSqlServer.dll > stubs/MsSqlServer/server.log 2>&1 &
SERVER=$!
trap 'kill $SERVER 2>/dev/null || true' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/"$PNP_MSSQL_PORT") 2>/dev/null; do
  kill -0 $SERVER 2>/dev/null || { cat stubs/MsSqlServer/server.log; exit 1; }
  sleep 1
done
"$@"
