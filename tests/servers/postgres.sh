#!/usr/bin/env bash
# PostgreSQL server for the PostgreSQL dump tests: the preinstalled PostgreSQL 15 with its own
# cluster under /tmp, listening on 127.0.0.1:55432 (socket folder /tmp/vg-postgres). TCP logins
# need a password (scram-sha-256). It creates the user vg / vgpass and the database vgtest with the
# table items holding the row (1, 'vaultguard-row'). vg is a superuser because pg_dumpall (the
# "*" case) reads the roles' passwords, which only a superuser may. Runs the server as the
# postgres user; run as root. Usage: postgres.sh start|stop.
set -u
PORT=55432
BIN=/usr/lib/postgresql/15/bin
DIR=/tmp/vg-postgres
DATA=$DIR/data

as_pg() { runuser -u postgres -- "$@"; }
up() { "$BIN/pg_isready" -q -h 127.0.0.1 -p $PORT; }
psql_su() { as_pg "$BIN/psql" -X -q -v ON_ERROR_STOP=1 -h "$DIR" -p $PORT -U postgres "$@"; }

case "${1:-}" in
  start)
    if ! up; then
      id postgres >/dev/null 2>&1 || useradd --system --home-dir "$DIR" --shell /bin/sh postgres
      mkdir -p "$DIR"
      chown postgres "$DIR"
      if [ ! -f "$DATA/PG_VERSION" ]; then
        # Local socket logins are trusted (setup below); TCP ones need the password.
        as_pg "$BIN/initdb" -D "$DATA" -U postgres --auth-local=trust --auth-host=scram-sha-256 \
          >"$DIR/initdb.log" 2>&1 || { cat "$DIR/initdb.log" >&2; exit 1; }
      fi
      # pg_ctl leaves the server running on its own, detached from this shell.
      as_pg "$BIN/pg_ctl" -D "$DATA" -l "$DIR/server.log" -w -t 60 \
        -o "-p $PORT -k $DIR -c listen_addresses=127.0.0.1" start >/dev/null \
        || { echo "PostgreSQL did not start; see $DIR/server.log" >&2; cat "$DIR/server.log" >&2; exit 1; }
      for _ in $(seq 1 100); do up && break; sleep 0.1; done
    fi
    psql_su -d postgres <<'SQL' || exit 1
DO $$ BEGIN
  IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'vg') THEN
    CREATE ROLE vg LOGIN SUPERUSER PASSWORD 'vgpass';
  END IF;
END $$;
SELECT 'CREATE DATABASE vgtest OWNER vg' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'vgtest')\gexec
SQL
    psql_su -d vgtest <<'SQL' || exit 1
SET client_min_messages = warning;
CREATE TABLE IF NOT EXISTS items (id int PRIMARY KEY, name text);
INSERT INTO items VALUES (1, 'vaultguard-row') ON CONFLICT DO NOTHING;
SQL
    exit 0
    ;;
  stop)
    [ -f "$DATA/postmaster.pid" ] && as_pg "$BIN/pg_ctl" -D "$DATA" -m fast -w stop >/dev/null 2>&1
    exit 0
    ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
