#!/usr/bin/env bash
# Creates the role cv (password cv) and the database (cv, or the name given) on the local PostgreSQL,
# and applies the schema, anew.
set -euo pipefail
cd "$(dirname "$0")/.."
DB="${1:-cv}"
as_pg() { if [ "$(id -un)" = postgres ]; then "$@"; else su postgres -c "$(printf '%q ' "$@")"; fi; }
as_pg psql -qtAc "select 1 from pg_roles where rolname='cv'" | grep -q 1 \
    || as_pg psql -qc "create role cv login superuser password 'cv'"
as_pg dropdb --if-exists "$DB"
as_pg createdb -O cv "$DB"
PGPASSWORD=cv psql -q -v ON_ERROR_STOP=1 -h localhost -U cv -d "$DB" -f Persistence/schema.sql
