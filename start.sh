#!/usr/bin/env bash
# Starts one of the programs under Mono: ./start.sh DBConvert | GarleVik [ra] | FenneFen
# Builds if needed, lays this machine's settings (settings/, pointing at 127.0.0.1 and folders
# under run/) into run/, and runs on $DISPLAY, or under xvfb-run where there is none.
set -eu
cd "$(dirname "$0")"
ROOT=$(pwd)
NAME=${1:?usage: ./start.sh DBConvert|GarleVik|FenneFen [args]}
shift
# Nimbus Sans stands in for the forms' Calibri (NGColors.ini): without it Mono draws no button text.
fc-list 2>/dev/null | grep -q "Nimbus Sans" || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq fonts-urw-base35 >/dev/null; }
EXE="$ROOT/$NAME/bin/Debug/net48/$NAME.exe"
if [ ! -f "$EXE" ]; then
    dotnet build Backup.sln -nologo -v q -clp:ErrorsOnly
fi

bash stubs/kernel32/build.sh
export LD_LIBRARY_PATH="$ROOT/stubs/kernel32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
mkdir -p run/data run/restore run/transfer run/cloud run/ftproot
mkdir -p run/registry
cp -r settings/registry/. run/registry/
find run/registry -name values.xml -exec sed -i "s#@ROOT@#$ROOT#g" {} +
# BackupSetUp.ini: the restore program reads it beside itself and in the registry's ClientDB folder (run/data).
cp settings/BackupSetUp.ini run/data/
cp settings/BackupSetUp.ini "$(dirname "$EXE")/"
export MONO_REGISTRY_PATH="$ROOT/run/registry"
export MONO_IOMAP=all
# The windows take the system drive from %windir%.
export windir='C:\Windows'
# The stand-in for Windows' cmd.exe, which runs the restore program's MySQL batch.
export PATH="$ROOT/stubs/cmd:$PATH"

# The backup FTP server stand-in, for the restore and delete programs.
if [ "$NAME" != DBConvert ]; then
    mono stubs/FtpServer/bin/Debug/net48/FtpServer.exe port=2121 root="$ROOT/run/ftproot" "user=backup;backup;backup" &
    trap 'kill $! 2>/dev/null' EXIT
fi

if [ -n "${DISPLAY:-}" ]; then
    mono "$EXE" "$@"
else
    xvfb-run -a mono "$EXE" "$@"
fi
