#!/usr/bin/env bash
# Stand-in support, not part of the program: installs PostgreSQL from Debian's packages when it is
# missing, starts it, and makes the role and database that the SQL Server stand-in uses
# (user vss, password vss, database vss on 127.0.0.1:5432, as in example.json).
set -euo pipefail
if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | awk '{print $1" "$2}' | grep -q "^$version main$" || pg_createcluster "$version" main
pg_ctlcluster "$version" main status >/dev/null 2>&1 || pg_ctlcluster "$version" main start
as_postgres() { runuser -u postgres -- "$@"; }
as_postgres psql -tAc "SELECT 1 FROM pg_roles WHERE rolname = 'vss'" | grep -q 1 \
  || as_postgres psql -c "CREATE ROLE vss LOGIN PASSWORD 'vss'"
as_postgres psql -tAc "SELECT 1 FROM pg_database WHERE datname = 'vss'" | grep -q 1 \
  || as_postgres createdb -O vss vss
