#!/usr/bin/env bash
# Runs the LicenseCheck example (mono) against the licence server stand-in (stubs/LicenseServer),
# both on 127.0.0.1, after `dotnet build ElraTro.slnx`. Usage: examples/LicenseCheck/run.sh [port]
# With no licence file a program has nothing to check in with, so the example gets a private per-user
# data folder (XDG_DATA_HOME) holding a licence file that no licence server signed: it reads as
# Tampered, is sent with the check-in, and the stand-in refuses it.
set -u
cd "$(dirname "$0")/../.."
port=${1:-5080}
data=$(mktemp -d)
mkdir -p "$data/ElraTro Pro"
payload=$(printf '{"licenseKey":"ERPC-EXAMP-LE000-00000-00000","customer":"Example"}' | base64 -w0)
printf '{"format":1,"payload":"%s","signature":"bm90IHNpZ25lZA=="}\n' "$payload" > "$data/ElraTro Pro/license.lic"

dotnet stubs/LicenseServer/bin/Debug/net10.0/LicenseServer.dll "$port" > "$data/server.log" 2>&1 &
server=$!
for _ in $(seq 50); do grep -q "listening on" "$data/server.log" && break; sleep 0.1; done

XDG_DATA_HOME=$data ELRATRO_LICENSE_SERVER=http://127.0.0.1:$port/ mono examples/LicenseCheck/bin/Debug/net48/LicenseCheck.exe
rc=$?
kill $server
echo "--- stand-in log:"; cat "$data/server.log"
rm -rf "$data"
exit $rc
