#!/usr/bin/env bash
# Starts MariaDB (scripts/mariadb.sh), builds the solution and runs every test, then stops
# MariaDB again, also when a test fails.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/mariadb.sh start
trap 'bash scripts/mariadb.sh stop' EXIT
dotnet test NorvaVel.Reports.sln
