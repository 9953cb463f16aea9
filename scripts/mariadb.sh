#!/usr/bin/env bash
# MariaDB for the program and the tests, on 127.0.0.1:3306 without systemd.
#   start: installs mariadb-server when missing, starts a server with its own data folder and
#          creates the database `webreports` and the user webreports/webreports, who may also
#          create and drop databases named webreports* (the tests make their own).
#   stop:  stops the server that `start` started and removes its data folder; nothing else.
set -euo pipefail
dir="${MARIADB_DIR:-/tmp/norvavel-mariadb}"
sock="$dir/mysqld.sock"

case "${1:-}" in
start)
    if ! command -v mariadbd >/dev/null; then
        apt-get update
        DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends mariadb-server mariadb-client
    fi
    if [ -f "$dir/mysqld.pid" ] && mariadb-admin --socket="$sock" -uroot ping >/dev/null 2>&1; then
        echo "MariaDB already running from $dir"
        exit 0
    fi
    rm -rf "$dir"
    mkdir -p "$dir"
    chown mysql:mysql "$dir"
    mariadb-install-db --no-defaults --user=mysql --datadir="$dir/data" --skip-test-db >"$dir/install.log"
    setsid mariadbd --no-defaults --user=mysql --datadir="$dir/data" --socket="$sock" \
        --pid-file="$dir/mysqld.pid" --bind-address=127.0.0.1 --port=3306 \
        --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci \
        --log-error="$dir/error.log" </dev/null >/dev/null 2>&1 &
    for _ in $(seq 60); do
        mariadb-admin --socket="$sock" -uroot ping >/dev/null 2>&1 && break
        sleep 1
    done
    mariadb --socket="$sock" -uroot <<'SQL' || { cat "$dir/error.log" >&2; exit 1; }
CREATE DATABASE IF NOT EXISTS webreports;
CREATE USER IF NOT EXISTS 'webreports'@'%' IDENTIFIED BY 'webreports';
GRANT ALL PRIVILEGES ON `webreports%`.* TO 'webreports'@'%';
SQL
    echo "MariaDB running on 127.0.0.1:3306 (data in $dir)"
    ;;
stop)
    if [ -f "$dir/mysqld.pid" ]; then
        pid="$(cat "$dir/mysqld.pid")"
        kill "$pid" 2>/dev/null || true
        while kill -0 "$pid" 2>/dev/null; do sleep 1; done
        rm -rf "$dir"
        echo "MariaDB stopped"
    fi
    ;;
*)
    echo "usage: $0 start|stop" >&2
    exit 2
    ;;
esac
