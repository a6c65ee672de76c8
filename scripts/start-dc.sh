#!/usr/bin/env bash
# start-dc.sh: starts the directory that every LDAP job runs against, a real Active Directory
# domain controller from Debian's Samba (realm example.test, domain EXAMPLE, LDAP on 127.0.0.1:389,
# LDAPS on 127.0.0.1:636), with the sample accounts jdoe (active, a public key in info) and mruiz (disabled).
# Run as root. DC_DIR (default /var/lib/utilldap-dc) holds the provisioned domain.
set -euo pipefail
DIR=${DC_DIR:-/var/lib/utilldap-dc}
ADMINPASS='Adm1n.Pass2026'
USERS='CN=Users,DC=example,DC=test'
PKGS="samba samba-ad-dc samba-ad-provision samba-dsdb-modules ldap-utils libldap-2.5-0"

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

dpkg -s $PKGS >/dev/null 2>&1 || {
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $PKGS
}

if listening 389; then echo "start-dc.sh: 127.0.0.1:389 already listens"; exit 0; fi

if [ ! -f "$DIR/etc/smb.conf" ]; then
  mkdir -p "$DIR"
  samba-tool domain provision --targetdir="$DIR" --realm=EXAMPLE.TEST --domain=EXAMPLE --server-role=dc \
    --dns-backend=NONE --host-name=dc1 --adminpass="$ADMINPASS"
  # the library's LDAP:// paths make simple binds on port 389
  sed -i '/^\[global\]/a\	ldap server require strong auth = no\n\tserver services = ldap' "$DIR/etc/smb.conf"
fi

samba -s "$DIR/etc/smb.conf"
for _ in $(seq 60); do
  listening 389 && listening 636 && break
  sleep 1
done
listening 389 && listening 636 || { echo "start-dc.sh: samba did not start" >&2; exit 1; }

if [ ! -f "$DIR/accounts.done" ]; then
  samba-tool user create jdoe 'Jd0e.Pass2026' -s "$DIR/etc/smb.conf"
  samba-tool user create mruiz 'Mru1z.Pass2026' -s "$DIR/etc/smb.conf"
  samba-tool user disable mruiz -s "$DIR/etc/smb.conf"
  ldapmodify -x -H ldap://127.0.0.1 -D 'EXAMPLE\Administrator' -w "$ADMINPASS" <<LDIF
dn: CN=jdoe,$USERS
changetype: modify
replace: info
info: ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIHvQ3ZbO6S0oXJgqG7cTn1m2hJ8r4aLkXw9uPq5sVdEf jdoe@example.test
LDIF
  touch "$DIR/accounts.done"
fi
echo "start-dc.sh: the domain controller listens on 127.0.0.1:389 and :636"
