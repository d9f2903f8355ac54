#!/usr/bin/env bash
# Installs MariaDB from Debian's packages when it is missing, starts it on 127.0.0.1 and creates
# the user sysafen (password sysafen) with the schemas sysafen_user and sysafen_data
# (and those that the other schema files create).
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
schema="$here/src/DalvaRia/Schema"

if [ ! -x /usr/sbin/mariadbd ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi

if ! mariadb-admin ping --silent >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  [ -d /var/lib/mysql/mysql ] || mariadb-install-db --user=mysql --datadir=/var/lib/mysql >/dev/null
  (mariadbd-safe --user=mysql --bind-address=127.0.0.1 >/dev/null 2>&1 &)
  for _ in $(seq 1 60); do mariadb-admin ping --silent >/dev/null 2>&1 && break; sleep 1; done
fi

mariadb <<SQL
CREATE USER IF NOT EXISTS 'sysafen'@'127.0.0.1' IDENTIFIED BY 'sysafen';
CREATE USER IF NOT EXISTS 'sysafen'@'localhost' IDENTIFIED BY 'sysafen';
GRANT ALL PRIVILEGES ON *.* TO 'sysafen'@'127.0.0.1';
GRANT ALL PRIVILEGES ON *.* TO 'sysafen'@'localhost';
CREATE DATABASE IF NOT EXISTS sysafen_user;
CREATE DATABASE IF NOT EXISTS sysafen_data;
FLUSH PRIVILEGES;
SQL
# The user and market-data schema files name no database; the others create their own.
mariadb sysafen_user < "$schema/user_schema.sql"
for f in "$schema"/*.sql; do
  case "$(basename "$f")" in
    user_schema.sql) ;;
    data_schema.sql) mariadb sysafen_data < "$f" ;;
    *) mariadb < "$f" ;;
  esac
done
