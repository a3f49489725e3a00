#!/usr/bin/env bash
# Builds the web application and serves its folder (001_ObnevioWebAccessMobile) with
# fastcgi-mono-server4 behind nginx, both on 127.0.0.1 (ports in scripts/ports.sh).
# Logs and pid files go to .run/. Stop with scripts/stop.sh.
set -euo pipefail
cd "$(dirname "$0")/.."
. scripts/ports.sh
TOP=$PWD
WEBROOT=$TOP/001_ObnevioWebAccessMobile
RUN=$TOP/.run
mkdir -p "$RUN/tmp"
dotnet build "$WEBROOT/WebAccessMobile.csproj" -nologo -v q
export MONO_IOMAP=all
nohup fastcgi-mono-server4 /applications=/:"$WEBROOT" /socket=tcp:127.0.0.1:"$WAM_FASTCGI_PORT" \
    /logfile="$RUN/fastcgi.log" /loglevels=Standard > "$RUN/fastcgi.out" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
user=""; [ "$(id -u)" = 0 ] && user="user root;"
sed -e "s|@USER@|$user|" -e "s|@RUN@|$RUN|g" -e "s|@WEBROOT@|$WEBROOT|g" \
    -e "s|@HTTP_PORT@|$WAM_HTTP_PORT|g" -e "s|@FASTCGI_PORT@|$WAM_FASTCGI_PORT|g" \
    scripts/nginx.conf.in > "$RUN/nginx.conf"
nginx -c "$RUN/nginx.conf" -p "$RUN"
# nginx answers 502 until fastcgi-mono-server4 listens; any other answer comes from the application.
for i in $(seq 1 60); do
    case $(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$WAM_HTTP_PORT/") in
        000|502|504) sleep 1 ;;
        *) echo "serving http://127.0.0.1:$WAM_HTTP_PORT/"; exit 0 ;;
    esac
done
echo "the server did not answer; see $RUN/fastcgi.out and $RUN/nginx-error.log" >&2
exit 1
