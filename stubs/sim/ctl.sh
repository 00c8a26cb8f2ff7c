#!/bin/bash
# Stand-in for the MSFS 2020 simulator: FlightSimulator.exe (one pop-out window) and its UserCfg.opt.
# build | setup (UserCfg.opt under the run's HOME, InstalledPackagesPath -> $HOME/MSFS/Packages with Community/) | start | stop
set -e
cd "$(dirname "$0")"
RUN="${SOLVEREN_RUN:-/tmp/solveren-run}"; PID="$RUN/sim.pid"
case "$1" in
  build)
    dotnet build FlightSimulator.csproj -c Release -nologo -v q -o out -p:BaseIntermediateOutputPath="$PWD/out/obj/"
    # the Mono runtime under the name FlightSimulator, so the process is named FlightSimulator
    rm -f out/FlightSimulator; cp "$(readlink -f "$(command -v mono)")" out/FlightSimulator ;;
  setup)
    cfg="${XDG_CONFIG_HOME:-$HOME/.config}/Microsoft Flight Simulator"; pkgs="$HOME/MSFS/Packages"
    mkdir -p "$cfg" "$pkgs/Community"
    printf 'Version 1\nInstalledPackagesPath "%s"\n' "$pkgs" > "$cfg/UserCfg.opt" ;;
  start)
    [ -f "$PID" ] && kill -0 "$(cat "$PID")" 2>/dev/null && exit 0
    mkdir -p "$RUN"
    nohup out/FlightSimulator out/FlightSimulator.exe >"$RUN/sim.log" 2>&1 &
    echo $! > "$PID" ;;
  stop)
    [ -f "$PID" ] && kill "$(cat "$PID")" 2>/dev/null || true
    rm -f "$PID" ;;
  *) echo "usage: $0 build|setup|start|stop" >&2; exit 2 ;;
esac
