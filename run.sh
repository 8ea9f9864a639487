#!/usr/bin/env bash
# bash run.sh test   installs what is missing, builds, starts the stand-ins and the site, runs all tests, stops them
# bash run.sh serve  builds and serves the site at http://127.0.0.1:8080 with the stand-ins until stopped
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
site="$root/src/EnterpriseIQ.Web"
state="$root/.run"

install() {
  if ! command -v mono >/dev/null || ! command -v fastcgi-mono-server4 >/dev/null || ! command -v nginx >/dev/null; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-devel mono-fastcgi-server4 nginx
  fi
  [ -d "$root/stubs/node_modules" ] || (cd "$root/stubs" && npm ci --no-audit --no-fund)
}

build() {
  dotnet build "$site/EnterpriseIQ.Web.csproj" -nologo -v q
}

stop() {
  for pid in $(cat "$state"/*.pid 2>/dev/null); do kill "$pid" 2>/dev/null || true; done
  rm -f "$state"/*.pid
}

wait_for() {
  for _ in $(seq 1 120); do curl -s -o /dev/null "$1" && return 0; sleep 1; done
  echo "not answering: $1" >&2; return 1
}

start() {
  mkdir -p "$state/nginx"
  stop
  node "$root/stubs/cosmosdb.js" > "$state/cosmosdb.log" 2>&1 & echo $! > "$state/cosmosdb.pid"
  node "$root/stubs/azure.js" > "$state/azure.log" 2>&1 & echo $! > "$state/azure.pid"
  MONO_IOMAP=all fastcgi-mono-server4 --applications=/:"$site" --socket=tcp:127.0.0.1:9000 > "$state/site.log" 2>&1 & echo $! > "$state/site.pid"
  sed "s|@STATE@|$state/nginx|g; s|@SITE@|$site|g" "$root/stubs/nginx.conf" > "$state/nginx/nginx.conf"
  nginx -c "$state/nginx/nginx.conf" -p "$state/nginx" -e "$state/nginx/error.log" > "$state/nginx.log" 2>&1 & echo $! > "$state/nginx.pid"
  wait_for http://127.0.0.1:8081/
  wait_for http://127.0.0.1:8085/
  wait_for http://127.0.0.1:8080/
}

case "${1:-}" in
  test)
    install; build; trap stop EXIT; start
    dotnet test "$root/tests/EnterpriseIQ.Web.Tests/EnterpriseIQ.Web.Tests.csproj" -nologo
    ;;
  serve)
    install; build; trap stop EXIT; start
    echo "EnterpriseIQ.Web at http://127.0.0.1:8080/ (Ctrl-C stops it)"; wait
    ;;
  *) echo "usage: bash run.sh test|serve" >&2; exit 2 ;;
esac
