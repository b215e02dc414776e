#!/usr/bin/env bash
# Stops what scripts/start.sh started, by its pid files.
root=$(cd "$(dirname "$0")/.." && pwd)
for name in nginx fastcgi services mariadb; do
    pidfile="$root/var/run/$name.pid"
    [ -f "$pidfile" ] || continue
    pid=$(cat "$pidfile")
    if kill "$pid" 2>/dev/null; then
        for i in $(seq 60); do kill -0 "$pid" 2>/dev/null || break; sleep 0.5; done
    fi
    rm -f "$pidfile"
done
