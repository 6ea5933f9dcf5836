#!/usr/bin/env bash
# Starts the directory's stand-in for the library's directory jobs: Debian's slapd (apt-get install slapd)
# on the address of the example's DirectoryServer setting (site/Web.config), with the small AD schema
# (ad.schema) and the users and group of directory.ldif, loaded fresh on every start.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" "$here/../site/Web.config"; }
server=$(setting DirectoryServer)
data=$here/../site/App_Data/directory

if [ -f "$data/slapd.pid" ]; then
    kill "$(cat "$data/slapd.pid")" 2>/dev/null || true
    sleep 1
fi
rm -rf "$data"
mkdir -p "$data/db"
cat > "$data/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include $here/ad.schema
pidfile $data/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix "$(setting DirectoryContainer)"
rootdn "$(setting DirectoryUser)"
rootpw $(setting DirectoryPassword)
directory $data/db
access to attrs=userPassword by anonymous auth by self write by * none
access to * by * read
CONF
slapadd -q -f "$data/slapd.conf" -l "$here/directory.ldif"
/usr/sbin/slapd -f "$data/slapd.conf" -h "ldap://$server/"
for i in $(seq 1 50); do
    (exec 3<>"/dev/tcp/${server%:*}/${server##*:}") 2>/dev/null && exit 0
    sleep 0.2
done
echo "slapd did not start on $server" >&2
exit 1
