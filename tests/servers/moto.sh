#!/usr/bin/env bash
# S3 test server: moto_server (an in-memory S3 emulation) on 127.0.0.1:5000, logging to
# /tmp/vg-moto.log. Usage: moto.sh start|stop
set -euo pipefail
PORT=5000 PIDFILE=/tmp/vg-moto.pid LOG=/tmp/vg-moto.log

running() { [ -f "$PIDFILE" ] && kill -0 "$(cat "$PIDFILE")" 2>/dev/null; }
answers() { timeout 2 bash -c "exec 3<>/dev/tcp/127.0.0.1/$PORT && printf 'GET / HTTP/1.0\r\n\r\n' >&3 && head -c 8 <&3" 2>/dev/null | grep -q HTTP; }

case "${1:-}" in
start)
  running && answers && exit 0
  # setsid detaches the server from this shell so it outlives the script.
  setsid moto_server -H 127.0.0.1 -p "$PORT" >"$LOG" 2>&1 < /dev/null &
  echo $! > "$PIDFILE"
  for _ in $(seq 100); do answers && exit 0; sleep 0.2; done
  echo "moto_server did not answer on 127.0.0.1:$PORT; see $LOG" >&2; exit 1 ;;
stop)
  running && kill "$(cat "$PIDFILE")" || true
  rm -f "$PIDFILE" ;;
*) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
