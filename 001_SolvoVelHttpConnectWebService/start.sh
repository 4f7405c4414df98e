#!/usr/bin/env bash
# Starts the web service in the foreground: Mono's ASP.NET (fastcgi-mono-server4) behind nginx, both on loopback.
# URL: http://127.0.0.1:$PORT/HttpConnectWS/HttpConnectWS.asmx (PORT defaults to 8080; FastCGI listens on PORT+1).
# Stopping this script (Ctrl-C or SIGTERM) stops both.
set -eu
here="$(cd "$(dirname "$0")" && pwd)"
PORT="${PORT:-8080}"
FCGI_PORT="${FCGI_PORT:-$((PORT + 1))}"
run="$(mktemp -d)"
trap 'kill $(jobs -p) 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit 0' INT TERM
sed -e "s/@PORT@/$PORT/; s/@FCGI_PORT@/$FCGI_PORT/" "$here/nginx.conf" > "$run/nginx.conf"
MONO_IOMAP=all fastcgi-mono-server4 /applications=/HttpConnectWS:"$here/src" /socket=tcp:127.0.0.1:"$FCGI_PORT" &
nginx -p "$run" -e stderr -c "$run/nginx.conf" -g 'daemon off;' &
wait -n
