#!/bin/bash
# Runs a command with the SQL Server stand-in and a local Kerberos realm, e.g.
#   bash stubs/realm.sh mono bin/Debug/net48/Security.exe
# It creates the realm under a temporary folder, starts krb5kdc and the stand-in (its logins in
# $SECURITY_LOGINS, starting with sa=), runs kinit for the current user, runs the command with
# KRB5_CONFIG, KRB5_KDC_PROFILE and KRB5CCNAME exported, prints the logins and stops both afterwards.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
realm=$(mktemp -d)
export KRB5_CONFIG=$stubs/krb5.conf KRB5_KDC_PROFILE=$realm/kdc.conf KRB5CCNAME=FILE:$realm/ccache
export SECURITY_LOGINS=$realm/logins
cat > "$KRB5_KDC_PROFILE" <<CONF
[realms]
	SECURITY.TEST = {
		database_name = $realm/principal
		key_stash_file = $realm/stash
		kdc_ports = 18088
		kdc_tcp_ports = 18088
	}
CONF
user=$(id -un)
kdb5_util create -s -r SECURITY.TEST -P "$(head -c 12 /dev/urandom | base64)" > /dev/null
printf '%s\n' "addprinc -randkey $user" "addprinc -randkey MSSQLSvc/localhost" "ktadd -k $realm/user.keytab $user" | kadmin.local > /dev/null 2>&1
echo "sa=" > "$SECURITY_LOGINS"
dotnet build -v q -nologo "$stubs/SqlServer/SqlServer.csproj" > /dev/null
krb5kdc -n -P "$realm/kdc.pid" &
kdc=$!
mono "$stubs/SqlServer/bin/Debug/net48/SqlServer.exe" "$SECURITY_LOGINS" &
server=$!
trap 'kill $kdc $server; echo "logins: $(cat "$SECURITY_LOGINS")"; rm -rf "$realm"' EXIT
sleep 1
kinit -k -t "$realm/user.keytab" "$user"
"$@"
