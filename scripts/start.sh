#!/usr/bin/env bash
# Builds the web application and serves its folder (WebAccessMobile) with
# fastcgi-mono-server4 behind nginx, both on 127.0.0.1 (ports in scripts/ports.sh).
# Logs and pid files go to .run/. Stop with scripts/stop.sh.
set -euo pipefail
cd "$(dirname "$0")/.."
. scripts/ports.sh
TOP=$PWD
WEBROOT=$TOP/WebAccessMobile
RUN=$TOP/.run
mkdir -p "$RUN/tmp"
dotnet build "$WEBROOT/WebAccessMobile.csproj" -nologo -v q
# No MONO_IOMAP: Mono 6.8 maps "\" in paths for some calls and not for others (File.Move,
# Path.GetFullPath), which breaks uploads and app logs; without it, a path the code builds with "\"
# is a plain file name, as in the tests.
# The install path (HKLM Software\Obnevio\Mobile\<version>\InstallPath) is the web root: Mono keeps
# HKLM under MONO_REGISTRY_PATH, the key names in lower case. Without it the path is the relative
# Obnevio/Mobile/ (%ProgramFiles% is empty on Mono).
export MONO_REGISTRY_PATH=$RUN/registry
mkdir -p "$RUN/registry/LocalMachine/software/obnevio/mobile/10.2.0"
echo "<values><value name=\"InstallPath\" type=\"string\">$WEBROOT/</value></values>" \
    > "$RUN/registry/LocalMachine/software/obnevio/mobile/10.2.0/values.xml"
# The Cloud Import Services (an outside service, not here) get the stand-in install
# stubs/CloudImportServices, copied once into .run/ (the configuration page saves their
# ServiceConfig.xml there) and found through HKLM Software\Obnevio\CloudImportServices:
# CurrentVersion, then that version's InstallPath.
cp -rn stubs/CloudImportServices "$RUN/"
mkdir -p "$RUN/registry/LocalMachine/software/obnevio/cloudimportservices/10.0"
echo '<values><value name="CurrentVersion" type="string">10.0</value></values>' \
    > "$RUN/registry/LocalMachine/software/obnevio/cloudimportservices/values.xml"
echo "<values><value name=\"InstallPath\" type=\"string\">$RUN/CloudImportServices/</value></values>" \
    > "$RUN/registry/LocalMachine/software/obnevio/cloudimportservices/10.0/values.xml"
# ASP.NET loads the assemblies from its shadow copy, without the native SQLite.Interop.dll of bin/
# (the device and trace log): Mono then looks for it through LD_LIBRARY_PATH.
LD_LIBRARY_PATH="$WEBROOT/bin" nohup fastcgi-mono-server4 /applications=/:"$WEBROOT" /socket=tcp:127.0.0.1:"$WAM_FASTCGI_PORT" \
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
