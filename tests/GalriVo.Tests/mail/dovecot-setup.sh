#!/usr/bin/env bash
# Test mail server for the GalriVo mail tests: Debian's dovecot on 127.0.0.1, IMAP over implicit
# TLS only, with a self-signed certificate for "localhost" that is added to the machine's trust
# store, \Trash and \Sent special-use folders and one test user. Run as root (.ci/run calls it);
# running it again restarts the server with the same certificate and an emptied mailbox.
set -euo pipefail

PORT="${GALRIVO_TEST_IMAP_PORT:-10993}"
USER_NAME="${GALRIVO_TEST_IMAP_USER:-postfach@galrivo.test}"
PASSWORD="${GALRIVO_TEST_IMAP_PASSWORD:-galrivo-test-kennwort}"
DIR=/var/tmp/galrivo-dovecot

if ! command -v dovecot >/dev/null; then
    apt-get install -y --no-install-recommends dovecot-imapd openssl ca-certificates
fi

if [ -f "$DIR/run/master.pid" ] && kill -0 "$(cat "$DIR/run/master.pid")" 2>/dev/null; then
    kill "$(cat "$DIR/run/master.pid")"
    while kill -0 "$(cat "$DIR/run/master.pid" 2>/dev/null)" 2>/dev/null; do sleep 0.2; done
fi
rm -rf "$DIR/mail" "$DIR/run"
mkdir -p "$DIR/mail" "$DIR/run" "$DIR/state"
chown nobody:nogroup "$DIR/mail"

if [ ! -f "$DIR/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -keyout "$DIR/key.pem" -out "$DIR/cert.pem" 2>/dev/null
    chmod 600 "$DIR/key.pem"
fi
cp "$DIR/cert.pem" /usr/local/share/ca-certificates/galrivo-test-imap.crt
update-ca-certificates >/dev/null

printf '%s:{PLAIN}%s\n' "$USER_NAME" "$PASSWORD" > "$DIR/users"

cat > "$DIR/dovecot.conf" <<CONF
base_dir = $DIR/run
state_dir = $DIR/state
log_path = $DIR/dovecot.log
protocols = imap
listen = 127.0.0.1
ssl = required
ssl_cert = <$DIR/cert.pem
ssl_key = <$DIR/key.pem
auth_mechanisms = plain login
default_internal_user = dovecot
default_login_user = dovenull
mail_location = maildir:$DIR/mail/%u
passdb {
  driver = passwd-file
  args = scheme=PLAIN $DIR/users
}
userdb {
  driver = static
  args = uid=nobody gid=nogroup home=$DIR/mail/%u
}
service imap-login {
  inet_listener imap {
    port = 0
  }
  inet_listener imaps {
    port = $PORT
    ssl = yes
  }
}
namespace inbox {
  inbox = yes
  separator = /
  mailbox Trash {
    special_use = \Trash
    auto = create
  }
  mailbox Sent {
    special_use = \Sent
    auto = create
  }
}
CONF

dovecot -c "$DIR/dovecot.conf"
for _ in $(seq 50); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; then
        echo "dovecot läuft: localhost:$PORT (TLS), Benutzer $USER_NAME"
        exit 0
    fi
    sleep 0.2
done
echo "dovecot ist nicht gestartet, siehe $DIR/dovecot.log" >&2
exit 1
