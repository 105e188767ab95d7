#!/usr/bin/env bash
# Builds every part and runs the tests. On a clean machine it installs PostgreSQL (Debian's
# package) when absent, starts it, and creates the roles and databases on 127.0.0.1 that the
# tests and the campus server use.
set -euo pipefail
cd "$(dirname "$0")"

bash scripts/db.sh

dotnet build DraraRix.sln -c Release
dotnet test DraraRix.sln -c Release --no-build --logger "console;verbosity=normal"
