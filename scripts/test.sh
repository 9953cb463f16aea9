#!/usr/bin/env bash
# Installs the ODBC drivers when missing (scripts/odbc.sh), starts MariaDB (scripts/mariadb.sh),
# builds the solution and runs every test, then stops MariaDB again, also when a test fails.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/odbc.sh
bash scripts/mariadb.sh start
trap 'bash scripts/mariadb.sh stop' EXIT
dotnet test NorvaVel.Reports.sln
