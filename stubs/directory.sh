#!/bin/bash
# Stand-in for Active Directory: (re)starts OpenLDAP slapd on ldap://127.0.0.1:3389/
# from slapd.conf with a fresh database seeded from seed.ldif, and leaves it running.
set -e
cd "$(dirname "$0")"
state=/tmp/office365adutil-slapd
[ -f $state/slapd.pid ] && kill "$(cat $state/slapd.pid)" 2>/dev/null && sleep 0.5
rm -rf $state
mkdir -p $state/data
slapadd -q -f slapd.conf -l seed.ldif
slapd -f slapd.conf -h ldap://127.0.0.1:3389/
for i in $(seq 50); do
	(exec 3<>/dev/tcp/127.0.0.1/3389) 2>/dev/null && exit 0
	sleep 0.1
done
echo "slapd did not start" >&2
exit 1
