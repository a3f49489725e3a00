#!/usr/bin/env bash
# Stops what scripts/start.sh started, and waits until both are gone (so a start right after
# this finds the ports free).
cd "$(dirname "$0")/.."
RUN=$PWD/.run
pids=""
if [ -f "$RUN/nginx.pid" ]; then
    pids=$(cat "$RUN/nginx.pid")
    nginx -c "$RUN/nginx.conf" -p "$RUN" -s stop 2>/dev/null
fi
if [ -f "$RUN/fastcgi.pid" ]; then
    pids="$pids $(cat "$RUN/fastcgi.pid")"
    kill "$(cat "$RUN/fastcgi.pid")" 2>/dev/null
    rm -f "$RUN/fastcgi.pid"
fi
for pid in $pids; do
    for i in $(seq 1 20); do kill -0 "$pid" 2>/dev/null || break; sleep 0.5; done
done
exit 0
