#!/usr/bin/env bash
# Stops what scripts/start.sh started.
cd "$(dirname "$0")/.."
RUN=$PWD/.run
[ -f "$RUN/nginx.pid" ] && nginx -c "$RUN/nginx.conf" -p "$RUN" -s stop 2>/dev/null
if [ -f "$RUN/fastcgi.pid" ]; then
    kill "$(cat "$RUN/fastcgi.pid")" 2>/dev/null
    rm -f "$RUN/fastcgi.pid"
fi
exit 0
