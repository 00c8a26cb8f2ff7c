#!/usr/bin/env bash
# 一条命令：缺包时安装，构建启动器、替身与测试，起 Xvfb 和替身，用 mono 跑测试，收尾停掉所起的一切。
# ./build.sh --no-test 只构建。
set -euo pipefail
. "$(dirname "$0")/stubs/env.sh"
install_packages
build_all
[ "${1:-}" = "--no-test" ] && exit 0

dotnet build "$ROOT/tests/SolveRen.Tests/SolveRen.Tests.csproj" -nologo -v q
rm -rf "$TEST_DIR/MobiFlight" && cp -r "$ROOT/stubs/MobiFlight/out/MobiFlight" "$TEST_DIR/MobiFlight"

# 测试用全新的 HOME：设置、MobiFlight user.config、模拟器的 Community 目录都落在这里
TEST_HOME=$(mktemp -d)
trap 'stop_standins; rm -rf "$TEST_HOME"' EXIT
export HOME=$TEST_HOME
unset DISPLAY
start_xvfb
start_standins
cd "$TEST_DIR"
set +e
timeout 2400 mono SolveRen.Tests.exe -noColor | tee "$SOLVEREN_RUN/tests.log"
rc=${PIPESTATUS[0]}
set -e
# 统一的收尾行：N passed, N failed
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$SOLVEREN_RUN/tests.log" | tail -1 |
  { read -r total errors failed skipped && echo "tests: $((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"; } || true
exit $rc
