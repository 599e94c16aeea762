#!/usr/bin/env bash
# SFTP test server: Debian's OpenSSH sshd on 127.0.0.1:2222 with its own config, host key, log and
# pid file under /tmp/vg-sshd (the system sshd and its config are not touched). Test user vgsftp
# (password vgsftp-pw, home /tmp/vg-sshd/home) logs in with that password or with the key pair
# /tmp/vg-sshd/id_ed25519; only SFTP is allowed. Usage: sshd.sh start|stop
set -euo pipefail
DIR=/tmp/vg-sshd PORT=2222 USER_NAME=vgsftp PASSWORD=vgsftp-pw
PIDFILE=$DIR/sshd.pid

running() { [ -f "$PIDFILE" ] && kill -0 "$(cat "$PIDFILE")" 2>/dev/null; }
answers() { timeout 2 bash -c "exec 3<>/dev/tcp/127.0.0.1/$PORT && head -c 4 <&3" 2>/dev/null | grep -q SSH; }

case "${1:-}" in
start)
  running && answers && exit 0
  mkdir -p "$DIR" && chmod 755 "$DIR"
  # sshd refuses to start without its privilege separation directory.
  mkdir -p /run/sshd && chmod 755 /run/sshd
  [ -f "$DIR/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$DIR/ssh_host_ed25519_key"
  [ -f "$DIR/id_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -C vg-test -f "$DIR/id_ed25519"
  # The tests may run as a user other than root and must be able to read this test-only key.
  chmod 644 "$DIR/id_ed25519"
  id "$USER_NAME" >/dev/null 2>&1 || useradd -M -d "$DIR/home" -s /usr/sbin/nologin "$USER_NAME"
  echo "$USER_NAME:$PASSWORD" | chpasswd
  # StrictModes: the home folder and .ssh must belong to the user and not be group/world-writable.
  mkdir -p "$DIR/home/.ssh"
  cp "$DIR/id_ed25519.pub" "$DIR/home/.ssh/authorized_keys"
  chown -R "$USER_NAME:" "$DIR/home"
  chmod 755 "$DIR/home" && chmod 700 "$DIR/home/.ssh" && chmod 600 "$DIR/home/.ssh/authorized_keys"
  cat > "$DIR/sshd_config" <<CFG
Port $PORT
ListenAddress 127.0.0.1
HostKey $DIR/ssh_host_ed25519_key
PidFile $PIDFILE
AuthorizedKeysFile .ssh/authorized_keys
StrictModes yes
PasswordAuthentication yes
PubkeyAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
PermitRootLogin no
AllowUsers $USER_NAME
AllowTcpForwarding no
X11Forwarding no
Subsystem sftp internal-sftp
ForceCommand internal-sftp
CFG
  running && kill "$(cat "$PIDFILE")" && sleep 0.5
  # Without -D sshd detaches by itself and writes the pid file.
  /usr/sbin/sshd -f "$DIR/sshd_config" -E "$DIR/sshd.log"
  for _ in $(seq 50); do answers && exit 0; sleep 0.2; done
  echo "sshd did not answer on 127.0.0.1:$PORT; see $DIR/sshd.log" >&2; exit 1 ;;
stop)
  running && kill "$(cat "$PIDFILE")" || true
  rm -f "$PIDFILE" ;;
*) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
