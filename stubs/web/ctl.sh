#!/bin/bash
# Stand-in for the public web services (open-meteo, adsb.lol, OpenSky, aviationweather, ip-api, ipwho.is,
# launcher-updates.example; see Program.cs): build | start | stop
# start: CA + server certificate (cached in $SOLVEREN_RUN/web-tls), CA trusted system-wide and in Mono's store,
# the host names mapped to 127.0.0.1 in /etc/hosts, Kestrel on 127.0.0.1:80/443. stop: kill it, unmap the names.
cd "$(dirname "$0")" || exit 1
RUN=${SOLVEREN_RUN:-/tmp/solveren-run}; PID=$RUN/web.pid; TLS=$RUN/web-tls
export SOLVEREN_RUN=$RUN SOLVEREN_WEB_DIR=${SOLVEREN_WEB_DIR:-$RUN/web}
NAMES="api.open-meteo.com api.adsb.lol opensky-network.org aviationweather.gov ip-api.com ipwho.is launcher-updates.example"
CA=/usr/local/share/ca-certificates/solveren-web-ca.crt
running() { [ -f "$PID" ] && kill -0 "$(cat "$PID")" 2>/dev/null; }
# /etc/hosts 可能是挂载进来的，只能原地改写
unmap() { local t; t=$(sed '/# solveren-web begin/,/# solveren-web end/d' /etc/hosts) && printf '%s\n' "$t" > /etc/hosts; }
case "$1" in
build) dotnet build web.csproj -c Release -nologo -v q -o out ;;
start)
    running && exit 0
    [ -f out/webstub.dll ] || "$0" build || exit 1
    mkdir -p "$TLS" "$SOLVEREN_WEB_DIR"
    if [ ! -s "$TLS/server.crt" ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=SolveRen web stand-in CA" \
            -keyout "$TLS/ca.key" -out "$TLS/ca.crt" 2>/dev/null || exit 1
        openssl req -newkey rsa:2048 -nodes -subj "/CN=api.open-meteo.com" -keyout "$TLS/server.key" -out "$TLS/server.csr" 2>/dev/null || exit 1
        printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "$(printf 'DNS:%s,' $NAMES | sed 's/,$//')" > "$TLS/ext.cnf"
        openssl x509 -req -in "$TLS/server.csr" -CA "$TLS/ca.crt" -CAkey "$TLS/ca.key" -CAcreateserial -days 825 \
            -extfile "$TLS/ext.cnf" -out "$TLS/server.crt" 2>/dev/null || exit 1
    fi
    # 系统信任 CA；Mono 用自己的证书库：mono-keystore 钩子只在首次导入可靠，换了同名 CA 时会把新的一并删掉，故再同步一次
    if ! cmp -s "$TLS/ca.crt" "$CA"; then cp "$TLS/ca.crt" "$CA" && update-ca-certificates >/dev/null 2>&1 || exit 1; fi
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null || exit 1
    unmap; printf '# solveren-web begin\n127.0.0.1 %s\n# solveren-web end\n' "$NAMES" >> /etc/hosts
    nohup dotnet out/webstub.dll >"$RUN/web.log" 2>&1 & echo $! >"$PID"
    for _ in $(seq 100); do curl -sf -o /dev/null "https://aviationweather.gov/api/data/metar?ids=ZSSS&format=json" && exit 0; running || break; sleep 0.2; done
    echo "web stand-in did not start, see $RUN/web.log" >&2; exit 1 ;;
stop)
    running && { kill "$(cat "$PID")"; for _ in $(seq 50); do running || break; sleep 0.1; done; }
    rm -f "$PID"; unmap ;;
*) echo "usage: $0 build|start|stop" >&2; exit 2 ;;
esac
