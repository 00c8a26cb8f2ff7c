#!/usr/bin/env bash
# 启动启动器：需要时先构建；没有 DISPLAY 时起一块 2048x1536 的 Xvfb；起替身（面板、网络服务、模拟器目录），再用 mono 运行启动器。
# ./start.sh --with-vcredist 把运行库安装包替身放进 MobiFlight 文件夹（试补装运行库的弹窗）。
set -euo pipefail
. "$(dirname "$0")/stubs/env.sh"
install_packages
[ -f "$APP_DIR/SolveRen.exe" ] && [ -d "$APP_DIR/MobiFlight" ] || build_all
[ "${1:-}" = "--with-vcredist" ] && cp "$ROOT/stubs/MobiFlight/out/vcredist/vcredist_x86.exe" "$APP_DIR/MobiFlight/"
trap stop_standins EXIT
start_xvfb
start_standins
cd "$APP_DIR"
mono SolveRen.exe
