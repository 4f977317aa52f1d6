#!/usr/bin/env bash
# Builds the page and starts the site on 127.0.0.1: MariaDB (SysBase schema loaded when missing),
# fastcgi-mono-server4 behind nginx. Prints the site's address. Run again to restart.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
web=$root/src/dataprinthelper/app/Web
run=$root/.run
port=${PORT:-8080}

dotnet build "$root/src/dataprinthelper" -nologo -v q

service mariadb status >/dev/null || service mariadb start >/dev/null
mariadb -e "use SysBase" 2>/dev/null || mariadb < "$root/src/dataprinthelper/sql/schema.sql"
mariadb -e "CREATE USER IF NOT EXISTS 'sysbase'@'localhost' IDENTIFIED BY 'sysbase'; GRANT ALL ON SysBase.* TO 'sysbase'@'localhost';"

mkdir -p "$run"
[ -f "$run/nginx.pid" ] && kill "$(cat "$run/nginx.pid")" 2>/dev/null || true
[ -f "$run/fcgi.pid" ] && kill "$(cat "$run/fcgi.pid")" 2>/dev/null || true
sleep 1
rm -f "$run/fcgi.sock"
cat > "$run/nginx.conf" <<CONF
user root;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:$port;
        root $web;
        location / {
            fastcgi_pass unix:$run/fcgi.sock;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF
nohup fastcgi-mono-server4 /applications=/:"$web" /socket=unix:"$run/fcgi.sock" >"$run/fcgi.log" 2>&1 &
echo $! > "$run/fcgi.pid"
nginx -c "$run/nginx.conf"
for i in $(seq 60); do
    curl -sf -o /dev/null "http://127.0.0.1:$port/stubs/login.aspx" && break
    sleep 1
done
echo "http://127.0.0.1:$port/"
