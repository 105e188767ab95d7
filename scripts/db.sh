#!/usr/bin/env bash
# Installs PostgreSQL where needed, starts it, and creates the roles and databases:
#   eb_owner (owns the schema: migrations, backups), eb_app (the app role, under row-level security),
#   databases drararix (the campus server) and drararix_test (the tests, made anew each run).
set -euo pipefail
SUDO=""; [ "$(id -u)" = 0 ] || SUDO="sudo"
if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  $SUDO apt-get update -qq && DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -qq postgresql >/dev/null
fi
VER=$(ls /usr/lib/postgresql | sort -n | tail -1)
[ -d "/etc/postgresql/$VER/main" ] || $SUDO pg_createcluster "$VER" main >/dev/null
$SUDO pg_ctlcluster "$VER" main start 2>/dev/null || true
for i in $(seq 1 30); do pg_isready -h 127.0.0.1 -q && break; sleep 1; done
psql_su() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qAt "$@"; else sudo -u postgres psql -v ON_ERROR_STOP=1 -qAt "$@"; fi; }
psql_su -c "DO \$\$ BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname='eb_owner') THEN CREATE ROLE eb_owner LOGIN CREATEDB PASSWORD 'drararix'; END IF;
  IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname='eb_app') THEN CREATE ROLE eb_app LOGIN PASSWORD 'drararix'; END IF;
END \$\$;"
# The tests start from an empty database on every run.
psql_su -c "DROP DATABASE IF EXISTS drararix_test WITH (FORCE)"
for db in drararix drararix_test; do
  [ "$(psql_su -c "SELECT 1 FROM pg_database WHERE datname='$db'")" = 1 ] || psql_su -c "CREATE DATABASE $db OWNER eb_owner"
done
