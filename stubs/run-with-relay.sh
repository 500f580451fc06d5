#!/bin/bash
# Builds, then starts socat, the program and the stand-in relay (RelayStandIn.cs) with the pseudo-terminal
# fix preloaded. Pick the port /tmp/ttyRELE0 in the window; type N=V or in=V here to change the relay's
# registers or inputs; Ctrl-C ends the relay. Arguments go to the relay as its start values.
cd "$(dirname "$0")/.." && dotnet build tests -v q || exit 1
socat pty,raw,echo=0,link=/tmp/ttyRELE0 pty,raw,echo=0,link=/tmp/ttyRELE1 &
trap "kill $!" EXIT
sleep 1
export LD_PRELOAD=$PWD/src/bin/Debug/net48/libptyfix.so
mono src/bin/Debug/net48/ReleConfigurator.exe &
mono stubs/bin/Debug/net48/RelayStandIn.exe /tmp/ttyRELE1 "$@"
