#!/usr/bin/env bash
# Starts a throwaway dovecot IMAP server on 127.0.0.1:PORT with its config, state and mailbox in
# DIR: user test@example.org, password secret, plain login without TLS. Mail goes in
# DIR/home/Maildir/new. "dovecot.sh DIR stop" stops it.
set -euo pipefail
PATH=$PATH:/usr/sbin
dir=$1 port=$2
[ "$port" = stop ] && exec dovecot -c "$dir/dovecot.conf" stop
mkdir -p "$dir/run" "$dir/home/Maildir/new" "$dir/home/Maildir/cur" "$dir/home/Maildir/tmp"
chmod 755 "$dir"
echo 'test@example.org:{PLAIN}secret' > "$dir/users"
if [ "$(id -u)" = 0 ]; then
  # Dovecot runs no login or mail process as root; the package's own users take those parts.
  login=dovenull internal=dovecot group=dovecot
  chown -R dovecot:dovecot "$dir/home"
else
  login=$(id -un) internal=$(id -un) group=$(id -gn)
fi
cat > "$dir/dovecot.conf" <<EOF
base_dir = $dir/run
state_dir = $dir/run
log_path = $dir/dovecot.log
protocols = imap
listen = 127.0.0.1
ssl = no
disable_plaintext_auth = no
default_login_user = $login
default_internal_user = $internal
default_internal_group = $group
# The package user dovecot has a system uid, below the default first_valid_uid.
first_valid_uid = 1
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $dir/users
}
userdb {
  driver = static
  args = uid=$internal gid=$group home=$dir/home
}
mail_location = maildir:~/Maildir
service imap-login {
  chroot =
  inet_listener imap {
    address = 127.0.0.1
    port = $port
  }
  inet_listener imaps {
    port = 0
  }
}
service anvil {
  chroot =
}
EOF
# The daemon gets no inherited output, so whoever reads this script's output isn't held open.
if ! dovecot -c "$dir/dovecot.conf" </dev/null >"$dir/start.log" 2>&1; then
  cat "$dir/start.log" >&2
  exit 1
fi
for _ in $(seq 100); do
  (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && exit 0
  sleep 0.1
done
echo "dovecot did not open port $port" >&2
cat "$dir/dovecot.log" >&2
exit 1
