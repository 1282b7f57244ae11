#!/usr/bin/env bash
# Builds Backup.sln and runs the tests under Mono and Xvfb; ends with "N passed, N failed".
# On a new machine it first installs what is missing (Debian's mono-complete, xvfb, gcc).
set -u
cd "$(dirname "$0")"
ROOT=$(pwd)

need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v xvfb-run >/dev/null || need+=(xvfb xauth)
command -v gcc >/dev/null || need+=(gcc libc6-dev)
# the close test starts the restore program with start.sh and clicks through the X server
command -v xdotool >/dev/null || need+=(xdotool)
fc-list 2>/dev/null | grep -q "Nimbus Sans" || need+=(fonts-urw-base35)
# the plug-in restore tests start private PostgreSQL and MariaDB servers on 127.0.0.1
{ ls /usr/lib/postgresql/*/bin/initdb && [ -x /usr/sbin/mariadbd ]; } >/dev/null 2>&1 || need+=(postgresql mariadb-server)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null || exit 1
fi

# kernel32's INI calls: a native stand-in, mapped in by each assembly's .config (<dllmap>).
bash stubs/kernel32/build.sh || exit 1
export LD_LIBRARY_PATH="$ROOT/stubs/kernel32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

dotnet build Backup.sln -nologo -v q -clp:ErrorsOnly || { echo "build failed"; exit 1; }

PKGS=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
# The runner, with Mono's OleDb finalizer throws kept from ending the test process.
RUNDIR=$(mktemp -d)
cp -r "$PKGS/xunit.runner.console/2.9.3/tools/net48/." "$RUNDIR"
sed -i 's#<runtime>#<runtime><legacyUnhandledExceptionPolicy enabled="1" />#' "$RUNDIR/xunit.console.exe.config"
RUNNER="$RUNDIR/xunit.console.exe"
export MONO_IOMAP=all
export MONO_REGISTRY_PATH=$(mktemp -d)
export TEST_ROOT="$ROOT"
OUT=$(mktemp)
xvfb-run -a mono "$RUNNER" tests/bin/Debug/net48/Tests.dll -noshadow -nologo -parallel none "$@" 2>&1 | tee "$OUT"
rm -rf "$MONO_REGISTRY_PATH" "$RUNDIR"

line=$(grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+" "$OUT" | tail -1)
rm -f "$OUT"
if [ -z "$line" ]; then echo "0 passed, 1 failed"; exit 1; fi
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$line")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$line")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$line")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$line")
failed=$((failed + errors))
echo "$((total - failed - skipped)) passed, $failed failed, $skipped skipped"
[ "$failed" -eq 0 ] && [ "$total" -gt 0 ]
