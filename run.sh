#!/usr/bin/env bash
# run.sh setup | test | start
#   setup: instala lo que falta (mono, fastcgi-mono-server4, nginx, mariadb, curl)
#   test:  compila, levanta MariaDB, el sustituto de SQL Server y el sitio, corre las pruebas y detiene todo
#   start: compila y levanta lo mismo, y sirve hasta Ctrl+C
set -euo pipefail
cd "$(dirname "$0")"
RAIZ=$(pwd)
PUERTO=${PUERTO:-8080}
RUN=${RUN:-/tmp/garbeLix-run}

setup() {
    local faltan=()
    for p in mono-devel mono-fastcgi-server4 nginx-light mariadb-server curl; do
        dpkg -s "$p" >/dev/null 2>&1 || faltan+=("$p")
    done
    if [ ${#faltan[@]} -gt 0 ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${faltan[@]}"
    fi
}

compilar() {
    dotnet build src/garbeLix.csproj -nologo -v q
    dotnet build stubs/SqlServer/SqlServer.csproj -nologo -v q -o "$RUN/sqlserver"
}

levantar() {
    mkdir -p "$RUN"
    compilar
    # MariaDB y el esquema (idempotente)
    if ! mariadb -u root -e 'select 1' >/dev/null 2>&1; then
        service mariadb start >/dev/null
        touch "$RUN/mariadb.iniciada"
    fi
    mariadb -u root < src/Database/garbeLix.sql
    # sustituto de SQL Server en 127.0.0.1:1433
    dotnet "$RUN/sqlserver/SqlServer.dll" >"$RUN/sqlserver.log" 2>&1 &
    echo $! > "$RUN/sqlserver.pid"
    # sitio: fastcgi-mono-server4 detras de nginx
    fastcgi-mono-server4 /applications=/:"$RAIZ/src" /socket=tcp:127.0.0.1:9000 >"$RUN/fastcgi.log" 2>&1 &
    echo $! > "$RUN/fastcgi.pid"
    sed -e "s|@PUERTO@|$PUERTO|" -e "s|@RAIZ@|$RAIZ/src|" -e "s|@RUN@|$RUN|g" nginx.conf > "$RUN/nginx.conf"
    nginx -c "$RUN/nginx.conf" -p "$RUN"
    for i in $(seq 120); do curl -sf -o /dev/null "http://127.0.0.1:$PUERTO/" && break; sleep 1; done
}

detener() {
    nginx -c "$RUN/nginx.conf" -p "$RUN" -s stop 2>/dev/null || true
    for f in fastcgi sqlserver; do
        [ -f "$RUN/$f.pid" ] && kill "$(cat "$RUN/$f.pid")" 2>/dev/null || true
    done
    rm -f "$RUN"/*.pid
    if [ -f "$RUN/mariadb.iniciada" ]; then
        service mariadb stop >/dev/null || true
        rm -f "$RUN/mariadb.iniciada"
    fi
}

case "${1:-}" in
    setup) setup ;;
    test)
        trap detener EXIT
        levantar
        GARBELIX_URL="http://127.0.0.1:$PUERTO" dotnet test tests/garbeLix.Tests.csproj -nologo
        ;;
    start)
        trap detener EXIT
        trap 'exit 130' INT TERM
        levantar
        echo "garbeLix: http://127.0.0.1:$PUERTO/ (Ctrl+C para detener)"
        wait
        ;;
    *) echo "uso: bash run.sh setup|test|start" >&2; exit 2 ;;
esac
