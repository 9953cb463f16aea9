#!/usr/bin/env bash
# unixODBC with Debian's MariaDB and PostgreSQL drivers, installed when missing. They register in
# /etc/odbcinst.ini as "MariaDB Unicode", "PostgreSQL Unicode" and "PostgreSQL ANSI", the names a
# DSN's Driver line gives for Standard ODBC connection profiles.
set -euo pipefail
if ! dpkg -s unixodbc odbc-mariadb odbc-postgresql >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends unixodbc odbc-mariadb odbc-postgresql
fi
