#!/usr/bin/env bash
# Stand-in for Active Directory: provisions a throwaway Samba AD domain in a temporary folder and
# runs its domain controller on 127.0.0.1 only, with simple binds allowed over plain LDAP.
#   stubs/samba/dc.sh start   provision (once) and start, or reuse a DC already answering
#   stubs/samba/dc.sh stop    stop the DC this script started
set -euo pipefail

REALM=LIGHTLDAP.TEST
DOMAIN=LIGHTLDAP
ADMIN_PASSWORD='Passw0rd!Admin'
BASE_DN=DC=lightldap,DC=test
DIR=${LIGHTLDAP_DC_DIR:-/tmp/lightldap-dc}

# True once the DC answers an anonymous LDAP bind on 127.0.0.1:389.
answering() {
  python3 - <<'PY'
import socket, sys
try:
    s = socket.create_connection(("127.0.0.1", 389), timeout=2)
    s.sendall(bytes.fromhex("300c020101600702010304008000"))
    sys.exit(0 if s.recv(2)[:1] == b"\x30" else 1)
except OSError:
    sys.exit(1)
PY
}

start() {
  if answering; then
    echo "Samba DC already answering on 127.0.0.1:389"
    return 0
  fi
  if [ ! -f "$DIR/etc/smb.conf" ]; then
    rm -rf "$DIR"
    mkdir -p "$DIR/etc" "$DIR/private" "$DIR/state" "$DIR/cache" "$DIR/lock" "$DIR/run"
    samba-tool domain provision --use-rfc2307 --server-role=dc --dns-backend=NONE \
      --realm="$REALM" --domain="$DOMAIN" --adminpass="$ADMIN_PASSWORD" \
      --host-ip=127.0.0.1 --targetdir="$DIR" \
      >"$DIR/provision.log" 2>&1 || { cat "$DIR/provision.log"; exit 1; }
    sed -i "/^\[global\]/a\\
\tinterfaces = lo\\
\tbind interfaces only = yes\\
\tldap server require strong auth = no\\
\tserver services = ldap\\
\tpid directory = $DIR/run\\
\tlog file = $DIR/log.%m" "$DIR/etc/smb.conf"
    # The group the example's pipelines add new accounts to, and a lockout after five bad passwords.
    samba-tool group add "LightLDAP Roles" -s "$DIR/etc/smb.conf" >>"$DIR/provision.log" 2>&1
    samba-tool domain passwordsettings set --account-lockout-threshold=5 -s "$DIR/etc/smb.conf" >>"$DIR/provision.log" 2>&1
  fi
  samba -s "$DIR/etc/smb.conf" -D
  for _ in $(seq 1 90); do
    if answering; then
      echo "Samba DC started on 127.0.0.1:389 ($REALM, $BASE_DN)"
      return 0
    fi
    sleep 1
  done
  echo "Samba DC did not answer on 127.0.0.1:389" >&2
  exit 1
}

stop() {
  local pidfile="$DIR/run/samba.pid"
  if [ -f "$pidfile" ]; then
    kill "$(cat "$pidfile")" 2>/dev/null || true
  fi
  pkill -f "samba -s $DIR/etc/smb.conf" 2>/dev/null || true
}

case "${1:-start}" in
  start) start ;;
  stop) stop ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
