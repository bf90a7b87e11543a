#!/usr/bin/env bash
# Stand-in for the Active Directory domain controller: starts Debian's OpenLDAP server (slapd) as a
# plain process on 127.0.0.1:PORT with its own configuration and database in DATA_DIR, loaded with
# the AD-like schema (ad.schema) and the test data (directory.ldif, or the LDIF given).
# Usage: start-ldap.sh PORT DATA_DIR [LDIF]    Stop: kill "$(cat DATA_DIR/slapd.pid)"
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
port="$1"
data="$(mkdir -p "$2" && cd "$2" && pwd)"
ldif="${3:-$here/directory.ldif}"
rm -rf "$data/db" && mkdir -p "$data/db"

cat > "$data/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include $here/ad.schema
modulepath /usr/lib/ldap
moduleload back_mdb
moduleload rwm
pidfile $data/slapd.pid
access to dn.base="" by * read
access to dn.base="cn=Subschema" by * read

database mdb
suffix "DC=corp,DC=example"
directory $data/db
# AD's distinguishedName is the entry's own DN, spelt CN=...,OU=...,DC=...; in OpenLDAP's core
# schema it is the supertype of member, manager, ..., and slapd spells DNs cn=...,ou=...,dc=...
# So filters on and reads of distinguishedName go to adDistinguishedName (ad.schema).
overlay rwm
rwm-map attribute distinguishedName adDistinguishedName
access to attrs=userPassword by anonymous auth by * none
access to * by * read
CONF

slapadd -q -f "$data/slapd.conf" -l "$ldif"
slapd -f "$data/slapd.conf" -h "ldap://127.0.0.1:$port/"
for _ in $(seq 50); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
        echo "directory DC=corp,DC=example on ldap://127.0.0.1:$port/ (slapd pid $(cat "$data/slapd.pid"))"
        exit 0
    fi
    sleep 0.1
done
echo "slapd did not start on port $port" >&2
exit 1
