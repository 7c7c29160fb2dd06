#!/usr/bin/env bash
# Installs (apt-get, when missing) and starts MariaDB, Redis and PostgreSQL on 127.0.0.1, then
# creates the databases afresh and loads db/schema.sql. Safe to run again while they run.
set -euo pipefail
cd "$(dirname "$0")/.."

need=()
command -v mariadbd >/dev/null || need+=(mariadb-server)
command -v redis-server >/dev/null || need+=(redis-server)
ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1 || need+=(postgresql)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

wait_for() { for _ in $(seq 60); do "$@" >/dev/null 2>&1 && return 0; sleep 1; done; echo "not started: $*" >&2; return 1; }

# Redis: platform Redis in database 0, tenants' ERP Redis in others
if ! redis-cli -h 127.0.0.1 ping >/dev/null 2>&1; then
  redis-server --bind 127.0.0.1 --port 6379 --daemonize yes --save '' --appendonly no
  wait_for redis-cli -h 127.0.0.1 ping
fi
redis-cli -h 127.0.0.1 flushall >/dev/null

# MariaDB
if ! mariadb-admin ping -h 127.0.0.1 >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  [ -d /var/lib/mysql/mysql ] || mariadb-install-db --user=mysql >/dev/null
  nohup mariadbd --user=mysql --bind-address=127.0.0.1 --port=3306 >/tmp/mariadb.log 2>&1 &
  wait_for mariadb-admin ping -h 127.0.0.1
fi
mariadb -uroot <<'SQL'
CREATE USER IF NOT EXISTS 'backend'@'127.0.0.1' IDENTIFIED BY 'backend';
CREATE USER IF NOT EXISTS 'backend'@'localhost' IDENTIFIED BY 'backend';
GRANT ALL ON *.* TO 'backend'@'127.0.0.1';
GRANT ALL ON *.* TO 'backend'@'localhost';
SQL
for db in backend_platform backend_tenant backend_erp; do
  mariadb -uroot -e "DROP DATABASE IF EXISTS $db; CREATE DATABASE $db CHARACTER SET utf8mb4;"
  mariadb -uroot "$db" < db/schema.sql
done

# PostgreSQL: CAP's storage
ver=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
pg_lsclusters -h | grep -q "^$ver main" || pg_createcluster "$ver" main >/dev/null
if ! pg_isready -h 127.0.0.1 -q; then
  pg_ctlcluster "$ver" main start
  wait_for pg_isready -h 127.0.0.1
fi
psql_postgres() { su postgres -c "psql -qtA -c \"$1\""; }
[ "$(psql_postgres "SELECT 1 FROM pg_roles WHERE rolname='backend'")" = 1 ] || psql_postgres "CREATE ROLE backend LOGIN PASSWORD 'backend'"
psql_postgres "DROP DATABASE IF EXISTS backend_cap" >/dev/null 2>&1
psql_postgres "CREATE DATABASE backend_cap OWNER backend"
echo "MariaDB, Redis and PostgreSQL are running on 127.0.0.1"
