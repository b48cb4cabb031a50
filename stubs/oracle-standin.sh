#!/usr/bin/env bash
# Stand-in for the Oracle server: creates (once) and starts a PostgreSQL cluster in stubs/.pgdata on 127.0.0.1:1521,
# with the user and database that src/setting.ini names, loaded with Oracle.DataAccess/oracle-compat.sql and db/schema.sql.
# The tests' database (the same name with _test) is made afresh on every run. As root the server runs as the postgres user.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
data="$here/.pgdata"
port=1521
setting() { sed -n "s/^$1=//p" "$here/../src/setting.ini" | tr -d '\r'; }
db=$(setting ServerName)
user=$(setting UserName)
pass=$(setting UserPass)
bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
as=()
if [ "$(id -u)" = 0 ]; then as=(runuser -u postgres --); fi
if [ ! -s "$data/PG_VERSION" ]; then
    mkdir -p "$data"
    if [ "$(id -u)" = 0 ]; then chown postgres "$data"; fi
    "${as[@]}" "$bin/initdb" -D "$data" -U postgres --auth-local=trust --auth-host=scram-sha-256 >/dev/null
fi
if ! "${as[@]}" "$bin/pg_ctl" -D "$data" status >/dev/null; then
    "${as[@]}" "$bin/pg_ctl" -D "$data" -l "$data/server.log" -w -o "-p $port -h 127.0.0.1 -k $data" start >/dev/null
fi
psql() { PGOPTIONS="-c client_min_messages=warning" "${as[@]}" "$bin/psql" -h "$data" -p "$port" -v ON_ERROR_STOP=1 -qAt "$@"; }
if [ -z "$(psql -U postgres -d postgres -c "select 1 from pg_roles where rolname='$user'")" ]; then
    psql -U postgres -d postgres -c "create user $user password '$pass'"
fi
psql -U postgres -d postgres -c "drop database if exists ${db}_test"
for name in "$db" "${db}_test"; do
    if [ -z "$(psql -U postgres -d postgres -c "select 1 from pg_database where datname='$name'")" ]; then
        psql -U postgres -d postgres -c "create database $name owner $user" -c "alter database $name set search_path = public, oracle, pg_catalog"
        psql -U "$user" -d "$name" -f "$here/Oracle.DataAccess/oracle-compat.sql" -f "$here/../db/schema.sql"
    fi
done
echo "Oracle stand-in (PostgreSQL) on 127.0.0.1:$port: databases $db and ${db}_test"
