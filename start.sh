#!/usr/bin/env bash
# Starts ElraTro Setup under Mono against the stand-ins on this machine, inside a network
# namespace of its own (loopback only, so nothing leaves this machine):
#   - the licence server stand-in (stubs/LicenseServer) on 127.0.0.1:5080, passed with --license-server;
#   - the SQL Server stand-in (stubs/SqlServer) as localhost\SQLEXPRESS on 127.0.0.1 (its sa password is printed),
#     which records its instance and services in Mono's registry as SQL Server's setup does;
#   - the program from bin/start: its build output with the service control stand-in (stubs/ServiceControl)
#     beside it, so that it finds, starts and restarts SQL Server's service here;
#   - the download feed folder built by stubs/Installer (ELRATRO_DOWNLOAD_FEED);
#   - Xvfb when there is no DISPLAY (then the window is only on that virtual screen).
# Usage: ./start.sh            (builds first; extra arguments go to the setup program)
set -eu
cd "$(dirname "$0")"
dotnet build ElraTro.slnx -nologo -v q -clp:ErrorsOnly
rm -rf bin/start && mkdir -p bin && cp -r src/WebSetup/bin/Debug/net48 bin/start
cp stubs/ServiceControl/bin/Debug/net48/System.ServiceProcess.dll bin/start/
exec unshare -n bash -c '
  set -u
  ip link set lo up
  pids=()
  # A SQL Server stand-in that the program restarted is found through its service record.
  record="${MONO_REGISTRY_PATH:-/etc/mono/registry}/services/mssql\$sqlexpress"
  trap '\''for p in "${pids[@]}" $(head -1 "$record" 2>/dev/null | tr -dc 0-9); do kill "$p" 2>/dev/null; done'\'' EXIT
  dotnet stubs/LicenseServer/bin/Debug/net10.0/LicenseServer.dll 5080 & pids+=($!)
  # Its databases are kept between runs in this folder; sa gets a new password each run.
  data=${ELRATRO_SQL_DATA:-$HOME/.local/share/elratro-sql-standin}
  sa=Sa1-$(head -c 9 /dev/urandom | base64 | tr -d "/+=")
  echo "SQL Server stand-in: localhost\SQLEXPRESS (127.0.0.1), login sa, password $sa, data in $data"
  dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServerStandIn.dll 0 SQLEXPRESS "$data" "$sa" & pids+=($!)
  if [ -z "${DISPLAY:-}" ]; then
    n=91; while [ -e /tmp/.X$n-lock ]; do n=$((n + 1)); done
    Xvfb :$n -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 & pids+=($!)
    export DISPLAY=:$n
    echo "No display: the setup window is on the virtual screen $DISPLAY"
  fi
  sleep 1
  export ELRATRO_DOWNLOAD_FEED=$PWD/stubs/Installer/bin/feed MONO_IOMAP=all
  mono bin/start/ElraTro.WebSetup.exe --license-server http://127.0.0.1:5080/ "$@"
' _ "$@"
