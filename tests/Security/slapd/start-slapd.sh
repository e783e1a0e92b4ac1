#!/bin/bash
# Starts a throwaway slapd on 127.0.0.1 (port $1, default 3890) holding directory.ldif, for the
# LDAP test. Its files live under ${TMPDIR:-/tmp}/slapd-test-$port; it runs until killed
# (its pid is in slapd.pid there).
set -euo pipefail
port="${1:-3890}"
here="$(cd "$(dirname "$0")" && pwd)"
dir="${TMPDIR:-/tmp}/slapd-test-$port"

if [ -f "$dir/slapd.pid" ] && kill -0 "$(cat "$dir/slapd.pid")" 2>/dev/null; then
    kill "$(cat "$dir/slapd.pid")"
    sleep 1
fi
rm -rf "$dir"
mkdir -p "$dir/data"

cat > "$dir/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include /etc/ldap/schema/nis.schema
pidfile $dir/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix "dc=example,dc=com"
rootdn "cn=admin,dc=example,dc=com"
rootpw adminpwd
directory $dir/data
access to attrs=userPassword by anonymous auth by * none
access to * by * read
CONF

slapadd -f "$dir/slapd.conf" -l "$here/directory.ldif" > /dev/null
slapd -f "$dir/slapd.conf" -h "ldap://127.0.0.1:$port/"

for _ in $(seq 1 50); do
    if ldapsearch -x -H "ldap://127.0.0.1:$port" -b "dc=example,dc=com" -s base > /dev/null 2>&1; then
        exit 0
    fi
    sleep 0.2
done
echo "slapd did not answer on 127.0.0.1:$port" >&2
exit 1
