#!/usr/bin/env bash
# Stand-in for the patch server's serving side: Debian's nginx serving WEBROOT
# as static files (with Range, for resumed downloads) on 127.0.0.1:PORT. It
# runs in the foreground as this script's own pid: stop it with kill.
# Usage: serve.sh WEBROOT PORT
set -euo pipefail
[ $# -eq 2 ] || { echo "usage: $0 WEBROOT PORT" >&2; exit 2; }
root=$(cd "$1" && pwd) port=$2
conf=$(mktemp -d)
cat > "$conf/nginx.conf" <<CONF
daemon off;
master_process off;
pid $conf/nginx.pid;
error_log stderr;
events {}
http {
    access_log off;
    client_body_temp_path $conf;
    proxy_temp_path $conf;
    fastcgi_temp_path $conf;
    uwsgi_temp_path $conf;
    scgi_temp_path $conf;
    server {
        listen 127.0.0.1:$port;
        root $root;
    }
}
CONF
exec /usr/sbin/nginx -e stderr -p "$conf" -c "$conf/nginx.conf"
