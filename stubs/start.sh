#!/usr/bin/env bash
# Starts the stand-ins on loopback, runs the given command with their environment, then stops them:
# Debian's MIT KDC (its files in a folder of its own) for SqlClient's Integrated Security (Kerberos) login,
# and the SQL Server stand-in (stubs/SqlServer). Installs what is missing (Mono, the KDC) and creates the
# local account 'ivanov@corp.local' that stands in for a domain account.
# Usage: bash stubs/start.sh COMMAND [ARGS...]
# Settings: MODES_SQL_PORT (14330), MODES_KDC_PORT (18088); the command gets MODES_SQL_DATASOURCE.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${MODES_SQL_PORT:-14330}
kdc_port=${MODES_KDC_PORT:-18088}
realm=MODES.TEST

packages=()
command -v mono >/dev/null || packages+=(mono-devel)
command -v krb5kdc >/dev/null || packages+=(krb5-kdc krb5-admin-server)
command -v kinit >/dev/null || packages+=(krb5-user)
if [ ${#packages[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${packages[@]}" >/dev/null
fi
id 'ivanov@corp.local' >/dev/null 2>&1 || useradd --badname -M 'ivanov@corp.local'

dir=$(mktemp -d)
trap 'kill $(cat "$dir"/*.pid 2>/dev/null) 2>/dev/null; rm -rf "$dir"' EXIT
export KRB5_CONFIG=$dir/krb5.conf KRB5_KDC_PROFILE=$dir/kdc.conf KRB5CCNAME=FILE:$dir/ccache
cat > "$KRB5_CONFIG" <<END
[libdefaults]
    default_realm = $realm
    dns_lookup_realm = false
    dns_lookup_kdc = false
    rdns = false
    dns_canonicalize_hostname = false
[realms]
    $realm = {
        kdc = 127.0.0.1:$kdc_port
    }
[domain_realm]
    localhost = $realm
END
cat > "$KRB5_KDC_PROFILE" <<END
[kdcdefaults]
    kdc_ports = $kdc_port
    kdc_tcp_ports = $kdc_port
[realms]
    $realm = {
        database_name = $dir/principal
        key_stash_file = $dir/stash
    }
[logging]
    kdc = FILE:$dir/kdc.log
END
password=$(od -An -N12 -tx1 /dev/urandom | tr -d ' \n')
kdb5_util create -s -r "$realm" -P "$password" >/dev/null
kadmin.local -q "addprinc -pw $password $(whoami)" >/dev/null 2>&1
kadmin.local -q "addprinc -randkey MSSQLSvc/localhost:$port" >/dev/null 2>&1
krb5kdc -P "$dir/kdc.pid"
echo "$password" | kinit "$(whoami)" >/dev/null

dotnet build "$here/SqlServer" -nologo -v q >/dev/null
dotnet "$here/SqlServer/bin/Debug/net10.0/SqlServer.dll" "$port" >"$dir/sqlserver.log" 2>&1 &
echo $! >"$dir/sqlserver.pid"
for _ in $(seq 100); do
    (echo >"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
    sleep 0.1
done
export MODES_SQL_DATASOURCE="localhost,$port"
"$@"
