#!/usr/bin/env bash
# Starts the local SSH server that the tests and the example run against: sshd on 127.0.0.1:2222
# for the user norbenor, with password norbenor-test or the key /var/tmp/norbenor-sshd/id_rsa
# (passphrase norbenor-key), and the ascmd replacement (stubs/ascmd) on the PATH; its host key goes
# into the known_hosts file of the user who runs this script.
# It installs what is missing and can be run again at any time.
set -e
[ "$(id -u)" = 0 ] || exec sudo bash "$0" "$@"
here=$(cd "$(dirname "$0")" && pwd)
state=/var/tmp/norbenor-sshd
user=norbenor

if [ ! -x /usr/sbin/sshd ]; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssh-server >/dev/null
fi
id "$user" >/dev/null 2>&1 || useradd -m -s /bin/bash "$user"
echo "$user:norbenor-test" | chpasswd
install -m 755 "$here/ascmd/ascmd" /usr/local/bin/ascmd

mkdir -p "$state" /run/sshd
[ -f "$state/host_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$state/host_key"
[ -f "$state/id_rsa" ] || ssh-keygen -q -t rsa -b 2048 -m PEM -N norbenor-key -f "$state/id_rsa"
chmod 644 "$state/id_rsa"
install -d -m 700 -o "$user" -g "$user" "/home/$user/.ssh"
install -m 600 -o "$user" -g "$user" "$state/id_rsa.pub" "/home/$user/.ssh/authorized_keys"
# The command client trusts only the host keys in the known_hosts file of the user who runs it.
owner=${SUDO_USER:-root}
known="$(getent passwd "$owner" | cut -d: -f6)/.ssh/known_hosts"
install -d -m 700 -o "$owner" "$(dirname "$known")"
entry="[127.0.0.1]:2222 $(cut -d' ' -f1,2 "$state/host_key.pub")"
grep -qxF "$entry" "$known" 2>/dev/null || { echo "$entry" >> "$known"; chown "$owner" "$known"; }
cat > "$state/sshd_config" <<CONFIG
ListenAddress 127.0.0.1
Port 2222
HostKey $state/host_key
PidFile $state/sshd.pid
AllowUsers $user
PasswordAuthentication yes
PubkeyAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
Subsystem sftp internal-sftp
CONFIG

if [ "$(cat "/proc/$(cat "$state/sshd.pid" 2>/dev/null)/comm" 2>/dev/null)" != sshd ]; then
	/usr/sbin/sshd -f "$state/sshd_config"
fi
