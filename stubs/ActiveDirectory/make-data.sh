#!/bin/sh
# Stand-in for Active Directory: writes the directory data (LDIF) for DC=corp,DC=example with mail users homed on this machine's hostname.
# usage: sh make-data.sh [HOST]   (default: $(hostname))
H=${1:-$(hostname)}
EXSRV="/o=Example Org/ou=Exchange Administrative Group (FYDIBOHF23SPDLT)/cn=Configuration/cn=Servers"
cat <<LDIF
dn: DC=corp,DC=example
objectClass: top
objectClass: domain
dc: corp

dn: CN=Users,DC=corp,DC=example
objectClass: top
objectClass: container
cn: Users

dn: CN=Microsoft Exchange System Objects,DC=corp,DC=example
objectClass: top
objectClass: container
cn: Microsoft Exchange System Objects

dn: CN=Jo Smith,CN=Users,DC=corp,DC=example
objectClass: top
objectClass: person
objectClass: organizationalPerson
objectClass: user
cn: Jo Smith
sn: Smith
givenName: Jo
objectCategory: person
sAMAccountName: jo
mailNickname: jo
mail: jo@corp.example
userAccountControl: 512
msExchHomeServerName: $EXSRV/cn=$H

dn: CN=Ann Lee,CN=Users,DC=corp,DC=example
objectClass: top
objectClass: person
objectClass: organizationalPerson
objectClass: user
cn: Ann Lee
sn: Lee
objectCategory: person
sAMAccountName: ann
mailNickname: ann
mail: ann@corp.example
userAccountControl: 66048
msExchHomeServerName: $EXSRV/cn=$H

dn: CN=Kim Plain,CN=Users,DC=corp,DC=example
objectClass: top
objectClass: person
objectClass: organizationalPerson
objectClass: user
cn: Kim Plain
sn: Plain
objectCategory: person
sAMAccountName: kim
mailNickname: kim
mail: kim
userAccountControl: 512
msExchHomeServerName: $EXSRV/cn=$H

dn: CN=Bob Gone,CN=Users,DC=corp,DC=example
objectClass: top
objectClass: person
objectClass: organizationalPerson
objectClass: user
cn: Bob Gone
sn: Gone
objectCategory: person
sAMAccountName: bob
mailNickname: bob
mail: bob@corp.example
userAccountControl: 514
msExchHomeServerName: $EXSRV/cn=$H

dn: CN=Eve Elsewhere,CN=Users,DC=corp,DC=example
objectClass: top
objectClass: person
objectClass: organizationalPerson
objectClass: user
cn: Eve Elsewhere
sn: Elsewhere
objectCategory: person
sAMAccountName: eve
mailNickname: eve
mail: eve@corp.example
userAccountControl: 512
msExchHomeServerName: $EXSRV/cn=OTHERSRV

dn: CN=SystemMailbox{0F3A1C2B-5D4E-4F60-8A7B-9C0D1E2F3A4B},CN=Microsoft Exchange System Objects,DC=corp,DC=example
objectClass: top
objectClass: person
objectClass: organizationalPerson
objectClass: user
cn: SystemMailbox{0F3A1C2B-5D4E-4F60-8A7B-9C0D1E2F3A4B}
sn: SystemMailbox
sAMAccountName: SM_0f3a1c2b5d4e4f608
mailNickname: SystemMailbox{0F3A1C2B-5D4E-4F60-8A7B-9C0D1E2F3A4B}
mail: SystemMailbox{0F3A1C2B-5D4E-4F60-8A7B-9C0D1E2F3A4B}@corp.example
userAccountControl: 66050
msExchHomeServerName: $EXSRV/cn=$H
LDIF
