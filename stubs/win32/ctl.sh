#!/bin/sh
# Win32 stand-in (user32, kernel32, dxva2, time-zone ids) and the serial tty shim: build only, into out/.
set -e
cd "$(dirname "$0")"
case "$1" in
build)
    mkdir -p out
    cc="gcc -shared -fPIC -O2 -Wall"
    $cc -o out/libuser32.so user32.c -lX11 -lXss -lXRes -lpthread
    $cc -o out/libkernel32.so kernel32.c
    $cc -o out/libdxva2.so dxva2.c
    $cc -o out/libttyshim.so ttyshim.c -ldl
    # Mono's own config maps kernel32.dll to __Internal: out/mono.config (MONO_CONFIG) sends
    # SetThreadExecutionState to the stand-in instead
    sed 's|<dllmap dll="i:kernel32.dll">|&<dllentry dll="libkernel32.so" name="SetThreadExecutionState" target="SetThreadExecutionState"/>|' \
        /etc/mono/config > out/mono.config
    # Windows time-zone ids that src/ names, as links into the system's zoneinfo: out/zoneinfo (TZDIR)
    rm -rf out/zoneinfo && mkdir out/zoneinfo
    ln -s /usr/share/zoneinfo/* out/zoneinfo/
    ln -s /usr/share/zoneinfo/Asia/Shanghai "out/zoneinfo/China Standard Time"
    ln -s /usr/share/zoneinfo/Europe/London "out/zoneinfo/GMT Standard Time"
    ln -s /usr/share/zoneinfo/America/New_York "out/zoneinfo/Eastern Standard Time" ;;
*) echo "usage: $0 build" >&2; exit 2 ;;
esac
