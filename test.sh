#!/usr/bin/env bash
# Installs what the tests need, starts a private MariaDB on loopback, builds the solution and runs
# the tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"

SUDO=""
[ "$(id -u)" -eq 0 ] || SUDO=sudo
packages="mono-complete xvfb xauth unixodbc libsqliteodbc odbc-mariadb mariadb-server mariadb-client"
missing=""
for package in $packages; do
    dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    $SUDO apt-get update
    DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y $missing
fi

# A private MariaDB for MySqlTarget, on 127.0.0.1 and a free port, removed when the tests end.
data=$(mktemp -d /tmp/welrofen-mariadb.XXXXXX)
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
mariadb-install-db --datadir="$data/db" --user="$(id -un)" >"$data/install.log" 2>&1
mariadbd --no-defaults --datadir="$data/db" --socket="$data/mysqld.sock" --port="$port" \
    --bind-address=127.0.0.1 --user="$(id -un)" --log-error="$data/mysqld.log" --pid-file="$data/mysqld.pid" &
mariadb_pid=$!
trap 'kill $mariadb_pid 2>/dev/null; wait $mariadb_pid 2>/dev/null; rm -rf "$data"' EXIT
for _ in $(seq 1 60); do
    mariadb-admin --socket="$data/mysqld.sock" -uroot ping >/dev/null 2>&1 && break
    sleep 0.5
done
mariadb --socket="$data/mysqld.sock" -uroot -e "CREATE DATABASE welrofen;
    CREATE USER 'welrofen'@'127.0.0.1' IDENTIFIED BY 'welrofen';
    GRANT ALL ON welrofen.* TO 'welrofen'@'127.0.0.1';"
export WELROFEN_MYSQL_ODBC="Driver={MariaDB Unicode};Server=127.0.0.1;Port=$port;Database=welrofen;Uid=welrofen;Pwd=welrofen;"

dotnet build WelroFen.sln
xvfb-run -a dotnet test WelroFen.sln --no-build
