#!/usr/bin/env bash
# SMTP server for the e-mail report tests: Debian's python3-aiosmtpd on 127.0.0.1:2525 with its
# Mailbox handler, which stores every message it accepts in the maildir /tmp/vg-mailbox (created
# by the handler). Usage: smtp.sh start|stop. Debian's /usr/bin/python3 is used on purpose: a
# pyenv python3 earlier on PATH does not see the Debian package.
set -u
PORT=2525
DIR=/tmp/vg-smtp
MAILDIR=/tmp/vg-mailbox
PIDFILE=$DIR/smtp.pid

up() { (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; }

case "${1:-}" in
  start)
    up && exit 0
    mkdir -p "$DIR"
    # setsid + nohup detach the server from this shell so it outlives the script.
    setsid nohup /usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:$PORT" \
      -c aiosmtpd.handlers.Mailbox "$MAILDIR" >"$DIR/smtp.log" 2>&1 < /dev/null &
    echo $! > "$PIDFILE"
    for _ in $(seq 1 100); do up && exit 0; sleep 0.1; done
    echo "SMTP server did not start; see $DIR/smtp.log" >&2
    cat "$DIR/smtp.log" >&2
    exit 1
    ;;
  stop)
    [ -f "$PIDFILE" ] && kill "$(cat "$PIDFILE")" 2>/dev/null
    rm -f "$PIDFILE"
    exit 0
    ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
