#!/usr/bin/env bash
# Starts the stand-in FPCM module on a pseudo-terminal at LINK, which SerialPort opens as its port;
# the link survives the port being closed and opened again. Needs socat (Debian package socat).
# Usage: start.sh LINK [--serial 10HEX] [--firmware x.y.z] [--fw-key FILE] [--device-key USERROW.hex]
set -e
link=${1:?usage: start.sh LINK [stand-in options]}
shift
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/FpcmModule.csproj" -c Release -o "$here/bin/start" >/dev/null
exec socat pty,raw,echo=0,link="$link",ignoreeof EXEC:"dotnet $here/bin/start/FpcmModule.dll $*"
