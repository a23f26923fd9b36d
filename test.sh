#!/usr/bin/env bash
# Builds everything, then runs all tests under Mono inside a network namespace of their own
# (loopback only, Xvfb for the windows) and ends with a line "N passed, N failed".
set -u
cd "$(dirname "$0")"
# The tests share this machine's ProgramData folder and Mono's user registry: one run at a time.
exec 9>/tmp/elratro-tests.lock && flock 9
dotnet build ElraTro.slnx -nologo -v q -clp:ErrorsOnly || { echo "0 passed, 1 failed"; exit 1; }
out=tests/ElraTro.Tests/bin/Debug/net48
# The runner beside the tests, so that Mono loads what the tests' folder holds (the service control stand-in).
cp ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/* "$out/" && runner=$out/xunit.console.exe
rm -f "$out/results.xml"
# Mono's machine registry (where the SQL Server stand-in records its instance and services) is the run's own.
export MONO_REGISTRY_PATH=$(mktemp -d /tmp/elratro-registry.XXXXXX)
trap 'rm -rf "$MONO_REGISTRY_PATH"' EXIT
unshare -n bash -c '
  ip link set lo up
  if [ -z "${DISPLAY:-}" ]; then
    n=91; while [ -e /tmp/.X$n-lock ]; do n=$((n + 1)); done
    Xvfb :$n -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 & xvfb=$!; export DISPLAY=:$n; sleep 1
  fi
  export MONO_IOMAP=all
  mono "$1" "$2/ElraTro.Tests.dll" -noappdomain -parallel none -xml "$2/results.xml" "${@:3}"
  rc=$?
  [ -n "${xvfb:-}" ] && kill $xvfb
  exit $rc' _ "$runner" "$out" "$@"
rc=$?
if [ -f "$out/results.xml" ]; then
  total=$(grep -o '<assembly [^>]*' "$out/results.xml" | grep -o ' total="[0-9]*"' | grep -o '[0-9]*')
  failed=$(grep -o '<assembly [^>]*' "$out/results.xml" | grep -o ' failed="[0-9]*"' | grep -o '[0-9]*')
  errors=$(grep -o '<assembly [^>]*' "$out/results.xml" | grep -o ' errors="[0-9]*"' | grep -o '[0-9]*')
  skipped=$(grep -o '<assembly [^>]*' "$out/results.xml" | grep -o ' skipped="[0-9]*"' | grep -o '[0-9]*')
  echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
  [ "$rc" = 0 ] && [ "$((failed + errors))" = 0 ] && [ "$total" -gt 0 ]
else
  echo "0 passed, 1 failed"
  exit 1
fi
