#!/usr/bin/env bash
# Starts the SQL Server stand-in: a MariaDB server from Debian's mariadb-server on a data
# directory of its own, and the TDS listener in front of it (stubs/TdsListener).
# Settings: STANDIN_DIR (data, socket and logs; /tmp/workflows-sql), MARIADB_PORT (3306),
# TDS_PORT (1433). SqlClient then connects with
# "Data Source=localhost,$TDS_PORT;Initial Catalog=workflows;User ID=sa;Password=any".
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
dir="${STANDIN_DIR:-/tmp/workflows-sql}"
mariadb_port="${MARIADB_PORT:-3306}"
tds_port="${TDS_PORT:-1433}"
mkdir -p "$dir"
if [ ! -d "$dir/data" ]; then
    mariadb-install-db --no-defaults --datadir="$dir/data" --user="$(id -un)" \
        --auth-root-authentication-method=normal >"$dir/install.log" 2>&1
fi
mariadbd --no-defaults --datadir="$dir/data" --socket="$dir/mariadb.sock" --port="$mariadb_port" \
    --bind-address=localhost --pid-file="$dir/mariadb.pid" --user="$(id -un)" >"$dir/mariadb.log" 2>&1 &
for i in $(seq 60); do
    mariadb-admin --no-defaults --socket="$dir/mariadb.sock" -uroot ping >/dev/null 2>&1 && break
    sleep 1
done
mariadb --no-defaults --socket="$dir/mariadb.sock" -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS workflows;
CREATE USER IF NOT EXISTS 'workflows'@'localhost' IDENTIFIED BY 'workflows';
GRANT ALL ON workflows.* TO 'workflows'@'localhost';
SQL
dotnet build "$here/TdsListener.csproj" -c Release -v q -nologo >"$dir/build.log"
nohup dotnet "$here/bin/Release/net10.0/TdsListener.dll" "$tds_port" \
    "Server=localhost;Port=$mariadb_port;User ID=workflows;Password=workflows;Database=workflows" \
    >"$dir/listener.log" 2>&1 &
listener=$!
for i in $(seq 60); do
    (exec 3<>"/dev/tcp/localhost/$tds_port") 2>/dev/null && exit 0
    kill -0 $listener 2>/dev/null || break
    sleep 1
done
echo "The TDS listener did not start; see $dir/listener.log" >&2
exit 1
