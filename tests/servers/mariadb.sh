#!/usr/bin/env bash
# MariaDB server for the MySQL dump tests: Debian's mariadb-server with its own data folder under
# /tmp, listening on 127.0.0.1:33306 (socket /tmp/vg-mariadb/mysqld.sock). It creates the user
# vg / vgpass with the rights mysqldump needs (also for --all-databases) and the database vgtest
# with the table items holding the row (1, 'vaultguard-row'). --no-defaults keeps the machine's
# /etc/mysql settings out. Run as root (root logs in through the socket to set things up).
# Usage: mariadb.sh start|stop.
set -u
PORT=33306
DIR=/tmp/vg-mariadb
DATA=$DIR/data
SOCK=$DIR/mysqld.sock
PIDFILE=$DIR/mysqld.pid

up() { mariadb-admin --no-defaults --socket="$SOCK" -uroot ping >/dev/null 2>&1; }

case "${1:-}" in
  start)
    if ! up; then
      mkdir -p "$DIR"
      chown mysql:mysql "$DIR"
      if [ ! -d "$DATA/mysql" ]; then
        mariadb-install-db --no-defaults --user=mysql --datadir="$DATA" --skip-test-db \
          >"$DIR/install.log" 2>&1 || { cat "$DIR/install.log" >&2; exit 1; }
      fi
      # setsid + nohup detach the server from this shell so it outlives the script.
      setsid nohup mariadbd --no-defaults --user=mysql --datadir="$DATA" --socket="$SOCK" \
        --port=$PORT --bind-address=127.0.0.1 --pid-file="$PIDFILE" --log-error="$DIR/error.log" \
        >/dev/null 2>&1 < /dev/null &
      for _ in $(seq 1 300); do up && break; sleep 0.1; done
      up || { echo "MariaDB did not start; see $DIR/error.log" >&2; cat "$DIR/error.log" >&2; exit 1; }
    fi
    mariadb --no-defaults --socket="$SOCK" -uroot <<'SQL' || exit 1
CREATE USER IF NOT EXISTS 'vg'@'localhost' IDENTIFIED BY 'vgpass';
CREATE USER IF NOT EXISTS 'vg'@'127.0.0.1' IDENTIFIED BY 'vgpass';
GRANT SELECT, SHOW VIEW, TRIGGER, LOCK TABLES, EVENT, PROCESS ON *.* TO 'vg'@'localhost', 'vg'@'127.0.0.1';
CREATE DATABASE IF NOT EXISTS vgtest;
CREATE TABLE IF NOT EXISTS vgtest.items (id INT PRIMARY KEY, name VARCHAR(100));
INSERT IGNORE INTO vgtest.items VALUES (1, 'vaultguard-row');
SQL
    exit 0
    ;;
  stop)
    [ -f "$PIDFILE" ] && kill "$(cat "$PIDFILE")" 2>/dev/null
    for _ in $(seq 1 100); do [ -f "$PIDFILE" ] || break; sleep 0.1; done
    exit 0
    ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
