#!/usr/bin/env bash
# Starts the local PostgreSQL (installing Debian's package when absent), creates the program's login
# and database, and applies the schema in Storage.Dal.Postgre.Impl/sql/ (safe to run again).
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
if [ ! -d /usr/lib/postgresql ] || ! command -v pg_ctlcluster >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
ver=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$ver main" || pg_createcluster "$ver" main >/dev/null
pg_ctlcluster "$ver" main start >/dev/null 2>&1 || true
export PGOPTIONS="-c client_min_messages=warning"
for _ in $(seq 1 30); do pg_isready -q -h localhost && break; sleep 1; done
as_pg() { su postgres -c "psql -v ON_ERROR_STOP=1 -qtAc \"$1\""; }
# Every test class starts the program with its own pools and hosted services: room for all of them at once.
if [ "$(as_pg "SHOW max_connections")" -lt 500 ]; then
  as_pg "ALTER SYSTEM SET max_connections = 500"
  pg_ctlcluster "$ver" main restart >/dev/null
  for _ in $(seq 1 30); do pg_isready -q -h localhost && break; sleep 1; done
fi
[ "$(as_pg "SELECT 1 FROM pg_roles WHERE rolname='storage'")" = 1 ] || as_pg "CREATE ROLE storage LOGIN PASSWORD 'storage'"
[ "$(as_pg "SELECT 1 FROM pg_database WHERE datname='storage'")" = 1 ] || as_pg "CREATE DATABASE storage OWNER storage"
[ "$(as_pg "SELECT 1 FROM pg_database WHERE datname='pagesdb'")" = 1 ] || as_pg "CREATE DATABASE pagesdb OWNER storage"
for f in "$here"/Storage.Dal.Postgre.Impl/sql/*.sql; do
  PGPASSWORD=storage psql -q -h localhost -U storage -d storage -v ON_ERROR_STOP=1 -f "$f"
done
for f in "$here"/Storage.Dal.Postgre.Impl/sql/pages/*.sql; do
  PGPASSWORD=storage psql -q -h localhost -U storage -d pagesdb -v ON_ERROR_STOP=1 -f "$f"
done
