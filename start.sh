#!/bin/bash
# Builds the site, then serves it on 127.0.0.1:PORT with DATA as its data root until Ctrl-C:
#   ./start.sh [PORT] [DATA]        (defaults: 8080 and ./data)
# Starts mono-fastcgi-server4 for the web root, nginx in front of it, and the mail receiver.
set -e
cd "$(dirname "$0")"
top=$(pwd)
port=${1:-8080}
data=$(realpath -m "${2:-data}")
web=$top/001_MagSite/web
dotnet build 001_MagSite/MagSite.csproj -nologo -v q
mkdir -p "$data"
cat > "$web/local.config" <<EOF
<appSettings>
  <add key="dataRoot" value="$data" />
</appSettings>
EOF
run=$(mktemp -d)
pids=()
cleanup() { kill "${pids[@]}" 2>/dev/null || true; wait 2>/dev/null || true; rm -rf "$run"; }
trap cleanup EXIT
trap 'exit 0' INT TERM
# mail receiver, for every address, into a maildir under the data root
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox "$data/maildir" & pids+=($!)
# stand-ins for openBD, ValueCommerce and Amazon's product pages, on the ports that Web.config names
for stub in openbd:openBDBaseAddress valuecommerce:valueCommerceBaseAddress amazon:peruBaseAddress; do
  stubport=$(grep "\"${stub#*:}\"" "$web/Web.config" | sed -E 's|.*127\.0\.0\.1:([0-9]+)/.*|\1|')
  /usr/bin/python3 "stubs/${stub%%:*}/server.py" "$stubport" & pids+=($!)
done
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$web" /socket=unix /filename="$run/fcgi.sock" /printlog=False & pids+=($!)
for i in $(seq 1 100); do [ -S "$run/fcgi.sock" ] && break; sleep 0.2; done
sed -e "s|@USER@|$(id -un) $(id -gn)|" -e "s|@RUN@|$run|g" -e "s|@PORT@|$port|g" -e "s|@WEBROOT@|$web|g" -e "s|@DATA@|$data|g" nginx/nginx.conf > "$run/nginx.conf"
nginx -c "$run/nginx.conf" -g 'daemon off;' & pids+=($!)
echo "MagSite: http://127.0.0.1:$port/default.modf (data root $data)"
wait -n
