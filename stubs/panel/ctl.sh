#!/bin/sh
# XG1000 面板替身（四块 RP2040 板的伪终端串口，见 Panel.cs）：build | start [--name L1=新名字 …] | stop
cd "$(dirname "$0")" || exit 1
RUN=${SOLVEREN_RUN:-/tmp/solveren-run}; PID=$RUN/panel.pid
export XG1000_PANEL_DIR="${XG1000_PANEL_DIR:-$RUN/panel}"
# 已退出但未被回收的僵尸进程不算在运行
running() { p=$(cat "$PID" 2>/dev/null) && kill -0 "$p" 2>/dev/null && ! grep -q '^State:.*Z' "/proc/$p/status"; }
case "$1" in
build) dotnet build panel.csproj -nologo -v q -o out ;;
start)
    shift; running && exit 0
    mkdir -p "$RUN" "$XG1000_PANEL_DIR"; rm -f "$XG1000_PANEL_DIR/ports.txt"
    mono out/panel.exe "$@" >"$RUN/panel.out" 2>&1 & echo $! >"$PID"
    # 等四个串口与注册表就位（ports.txt 写出）
    for _ in $(seq 100); do [ -s "$XG1000_PANEL_DIR/ports.txt" ] && exit 0; running || break; sleep 0.1; done
    echo "面板替身未能启动，见 $RUN/panel.out" >&2; exit 1 ;;
stop)
    running && { kill "$(cat "$PID")"; for _ in $(seq 50); do running || break; sleep 0.1; done; }
    rm -f "$PID" ;;
*) echo "用法：$0 build|start|stop" >&2; exit 2 ;;
esac
