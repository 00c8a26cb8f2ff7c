#!/bin/bash
# Stand-in for MobiFlight Connector (MFConnector.exe/.dll, event module) and the VC++ 2005 installer.
# build: out/MobiFlight/ (MFConnector.exe, MFConnector.dll, the runtime copy MFConnector that gives the process its name,
# the event module; the folder copied as MobiFlight/ beside SolveRen.exe) and out/vcredist/vcredist_x86.exe
# (kept apart: a run copies it into MobiFlight/ only when it wants the runtime installed).
set -e
cd "$(dirname "$0")"
case "$1" in
  build)
    dotnet build Host/Host.csproj -c Release -nologo -v q
    dotnet build VcRedist/VcRedist.csproj -c Release -nologo -v q
    rm -rf out/MobiFlight out/vcredist
    mkdir -p out/MobiFlight/MSFS2020-module/mobiflight-event-module/modules out/vcredist
    cp out/bin/Host/Release/net48/MFConnector.Host.exe out/MobiFlight/MFConnector.exe
    cp out/bin/Host/Release/net48/MFConnector.dll out/MobiFlight/
    # the Mono runtime under the name MFConnector: MFConnector.exe re-executes on it so the process is named MFConnector
    cp "$(readlink -f "$(command -v mono)")" out/MobiFlight/MFConnector
    : > out/MobiFlight/MSFS2020-module/mobiflight-event-module/modules/MobiFlightWasmModule.wasm
    cp out/bin/VcRedist/Release/net48/vcredist_x86.exe out/vcredist/ ;;
  *) echo "usage: $0 build" >&2; exit 2 ;;
esac
