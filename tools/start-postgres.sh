#!/usr/bin/env bash
# Starts this machine's PostgreSQL and makes the call history database and user that the
# program's config file (src/App.config: Server, Port, User Id, Password, Database) names.
set -euo pipefail
version=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_ctlcluster "$version" main start 2>/dev/null || pg_ctlcluster "$version" main status >/dev/null
as_postgres() { su postgres -c "psql -v ON_ERROR_STOP=1 -qtAc \"$1\""; }
[ "$(as_postgres "SELECT 1 FROM pg_roles WHERE rolname='alvitia'")" = 1 ] ||
  as_postgres "CREATE USER alvitia PASSWORD 'alvitia'"
[ "$(as_postgres "SELECT 1 FROM pg_database WHERE datname='alvitia'")" = 1 ] ||
  as_postgres "CREATE DATABASE alvitia OWNER alvitia"
