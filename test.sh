#!/usr/bin/env bash
# Builds everything in FPCM.sln and runs every test, the device tests against the stand-in module.
set -e
cd "$(dirname "$0")"
if ! command -v socat >/dev/null; then
    apt-get update -qq && apt-get install -y -qq socat
fi
# A pseudo-terminal has no modem lines: the preload lets SerialPort's RTS/DTR calls succeed there.
mkdir -p stubs/modemlines/bin
gcc -shared -fPIC -o stubs/modemlines/bin/libmodemlines.so stubs/modemlines/modemlines.c -ldl
dotnet build FPCM.sln
# The tests' local application data (installed-package records, backups, logs) goes to a
# temporary folder, not the user's own.
export XDG_DATA_HOME="$(mktemp -d)"
trap 'rm -rf "$XDG_DATA_HOME"' EXIT
LD_PRELOAD="$PWD/stubs/modemlines/bin/libmodemlines.so" dotnet test FPCM.sln --no-build
