#!/usr/bin/env bash
# Local LDAP directory for the LDAP jobs (sign-in of LDAP users, LDAP health check, import): Debian's slapd, installed
# when absent and started without systemd on ldap://127.0.0.1:389 with a small directory (see README, "LDAP"):
#   suffix dc=storage,dc=local, administrator cn=admin,dc=storage,dc=local / admin-password,
#   users uid=carol and uid=dave under ou=users (passwords carol-password, dave-password), group cn=staff under ou=groups.
# The directory is kept in /var/lib/storage-ldap and loaded once. Safe to run again.
set -euo pipefail
dir=/var/lib/storage-ldap
if ! command -v slapd >/dev/null && [ ! -x /usr/sbin/slapd ]; then
  echo "slapd slapd/no_configuration boolean true" | debconf-set-selections
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq slapd ldap-utils >/dev/null
fi
command -v ldapsearch >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq ldap-utils >/dev/null; }

mkdir -p "$dir/db"
cat > "$dir/slapd.conf" <<CONF
# Written by scripts/ldap-setup.sh: the storage server's local LDAP directory.
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include /etc/ldap/schema/nis.schema
modulepath /usr/lib/ldap
moduleload back_mdb
# Sorted and virtual-list searches, which the LDAP provider asks for.
moduleload sssvlv
pidfile $dir/slapd.pid
database mdb
maxsize 104857600
suffix "dc=storage,dc=local"
rootdn "cn=admin,dc=storage,dc=local"
rootpw admin-password
directory $dir/db
overlay sssvlv
CONF

if [ ! -f "$dir/db/data.mdb" ]; then
  /usr/sbin/slapadd -f "$dir/slapd.conf" <<'LDIF'
dn: dc=storage,dc=local
objectClass: top
objectClass: dcObject
objectClass: organization
o: storage
dc: storage

dn: ou=users,dc=storage,dc=local
objectClass: organizationalUnit
ou: users

dn: ou=groups,dc=storage,dc=local
objectClass: organizationalUnit
ou: groups

dn: uid=carol,ou=users,dc=storage,dc=local
objectClass: inetOrgPerson
uid: carol
cn: Carol Ldap
sn: Ldap
givenName: Carol
mail: carol@storage.local
title: Accountant
userPassword: carol-password

dn: uid=dave,ou=users,dc=storage,dc=local
objectClass: inetOrgPerson
uid: dave
cn: Dave Ldap
sn: Ldap
givenName: Dave
mail: dave@storage.local
userPassword: dave-password

dn: cn=staff,ou=groups,dc=storage,dc=local
objectClass: groupOfNames
cn: staff
member: uid=carol,ou=users,dc=storage,dc=local
member: uid=dave,ou=users,dc=storage,dc=local
LDIF
fi

if ! { [ -f "$dir/slapd.pid" ] && kill -0 "$(cat "$dir/slapd.pid")" 2>/dev/null; }; then
  /usr/sbin/slapd -f "$dir/slapd.conf" -h "ldap://127.0.0.1:389/"
fi

# Wait until it answers.
for _ in $(seq 1 30); do
  ldapsearch -x -H ldap://127.0.0.1:389 -D "cn=admin,dc=storage,dc=local" -w admin-password \
    -b "dc=storage,dc=local" -s base >/dev/null 2>&1 && exit 0
  sleep 1
done
echo "slapd did not answer on 127.0.0.1:389" >&2
exit 1
