# build.sh 与 start.sh 共用：缺包安装、运行环境变量、替身的启停。用 source 引入。
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
PACKAGES="mono-complete xvfb xauth libgdiplus fonts-noto-cjk gcc libx11-dev libxss-dev libxres-dev openssl ca-certificates-mono xdotool"

install_packages() {
  local missing=()
  for p in $PACKAGES; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
  [ ${#missing[@]} -eq 0 ] && return 0
  if [ "$(id -u)" != 0 ]; then echo "缺少软件包：${missing[*]}（请以 root 运行一次）" >&2; return 1; fi
  apt-get update -qq
  # 软件包的安装脚本要跑 mono 工具：不带启动器运行时的 mono 变量（MONO_CONFIG 所指的文件此时还没有）
  env -u MONO_CONFIG -u MONO_IOMAP -u LD_LIBRARY_PATH -u TZDIR DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
}

export SOLVEREN_RUN=${SOLVEREN_RUN:-/tmp/solveren-run}
export SOLVEREN_DXVA2_DIR=${SOLVEREN_DXVA2_DIR:-$SOLVEREN_RUN/dxva2}
export XG1000_PANEL_DIR=${XG1000_PANEL_DIR:-$SOLVEREN_RUN/panel}
export SOLVEREN_WEB_DIR=${SOLVEREN_WEB_DIR:-$SOLVEREN_RUN/web}
export WINDIR=${WINDIR:-$SOLVEREN_RUN/windows}
export LD_LIBRARY_PATH=$ROOT/stubs/win32/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export MONO_CONFIG=$ROOT/stubs/win32/out/mono.config   # kernel32.dll 指到 libkernel32.so（mono 默认映射到 __Internal）
export MONO_IOMAP=all
export TZDIR=$ROOT/stubs/win32/out/zoneinfo   # 系统时区加 src/ 所用的 Windows 时区 id
APP_DIR=$ROOT/src/bin/Debug/net48
TEST_DIR=$ROOT/tests/SolveRen.Tests/bin/Debug/net48
mkdir -p "$SOLVEREN_RUN" "$SOLVEREN_DXVA2_DIR" "$XG1000_PANEL_DIR" "$SOLVEREN_WEB_DIR" "$WINDIR"

# 没有 DISPLAY 时起一块 2048x1536 的 Xvfb 屏（面板屏），显示号取第一个空闲的
start_xvfb() {
  [ -n "${DISPLAY:-}" ] && return 0
  local n=99
  while [ -e /tmp/.X11-unix/X$n ] || [ -e /tmp/.X$n-lock ]; do n=$((n + 1)); done
  Xvfb ":$n" -screen 0 2048x1536x24 -nolisten tcp >/dev/null 2>&1 &
  echo $! > "$SOLVEREN_RUN/xvfb.pid"
  export DISPLAY=":$n"
  for _ in $(seq 50); do [ -e /tmp/.X11-unix/X$n ] && break; sleep 0.1; done
  echo "Xvfb 已在 DISPLAY=$DISPLAY 启动"
}

build_all() {
  dotnet build "$ROOT/src/SolveRen.csproj" -nologo -v q
  for s in win32 panel MobiFlight sim web; do "$ROOT/stubs/$s/ctl.sh" build; done
  rm -rf "$APP_DIR/MobiFlight" && cp -r "$ROOT/stubs/MobiFlight/out/MobiFlight" "$APP_DIR/MobiFlight"
}

# 串口 tty 垫片在构建之后才有：只给替身和 mono 进程预载，构建时不设（否则 ld.so 的报错被编译器当成错误）
start_standins() {
  export LD_PRELOAD=$ROOT/stubs/win32/out/libttyshim.so
  "$ROOT/stubs/panel/ctl.sh" start
  "$ROOT/stubs/web/ctl.sh" start
  "$ROOT/stubs/sim/ctl.sh" setup
}

stop_standins() {
  for s in sim web panel; do "$ROOT/stubs/$s/ctl.sh" stop || true; done
  if [ -f "$SOLVEREN_RUN/xvfb.pid" ]; then kill "$(cat "$SOLVEREN_RUN/xvfb.pid")" 2>/dev/null || true; rm -f "$SOLVEREN_RUN/xvfb.pid"; fi
}
