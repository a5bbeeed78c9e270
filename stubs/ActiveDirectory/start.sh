#!/bin/sh
# Stand-in for Active Directory: starts a private slapd (an ordinary background process, not a
# service) on 127.0.0.1:389 with the data of make-data.sh, homed on this machine's host name.
# Its folder is .run/slapd of the checkout. A slapd already answering on 389 is left as it is.
# Processes that use the directory run with
#   LD_PRELOAD=libnss_wrapper.so NSS_WRAPPER_HOSTS=<this folder>/hosts.nsswrap
# so that Mono's "LDAP://rootDSE" and "LDAP://DC=corp,DC=example" reach 127.0.0.1.
set -e
# slapd itself runs without the name mapping (with it, it binds 127.0.0.1 twice and fails).
unset LD_PRELOAD
S=$(cd "$(dirname "$0")" && pwd)
D=$S/../../.run/slapd
mkdir -p "$D/db"
D=$(cd "$D" && pwd)
if ldapsearch -x -H ldap://127.0.0.1:389 -b "" -s base -LLL dn >/dev/null 2>&1; then
  echo "slapd already answering on ldap://127.0.0.1:389/"; exit 0
fi
sed "s#@STUBS@#$S#g; s#@RUN@#$D#g" "$S/slapd.conf" > "$D/slapd.conf"
rm -f "$D"/db/*.mdb
sh "$S/make-data.sh" > "$D/data.ldif"
slapadd -f "$D/slapd.conf" -l "$D/data.ldif"
nohup slapd -f "$D/slapd.conf" -h "ldap://127.0.0.1:389/" -d stats > "$D/slapd.log" 2>&1 &
for i in $(seq 1 50); do
  ldapsearch -x -H ldap://127.0.0.1:389 -b "" -s base -LLL dn >/dev/null 2>&1 && break
  sleep 0.2
done
echo "slapd running, pid $(cat "$D/slapd.pid"), ldap://127.0.0.1:389/"
