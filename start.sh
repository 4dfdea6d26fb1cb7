#!/bin/bash
# Builds and starts the site with all it needs: MariaDB, the stand-ins in stubs/, fastcgi-mono-server4 and
# nginx. The site answers on http://127.0.0.1:8080/; the stand-ins keep their files under $GARDATRO_DATA.
set -euo pipefail
cd "$(dirname "$0")"
DATA=${GARDATRO_DATA:-/tmp/gardatro}
mkdir -p "$DATA/ftp" "$DATA/gcs"

PACKAGES="curl mono-runtime mono-fastcgi-server4 nginx-light mariadb-server ffmpeg"
if ! dpkg -s $PACKAGES >/dev/null 2>&1; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q $PACKAGES
fi

dotnet build src/GardaTro.csproj
dotnet build stubs/SqlServer -o "$DATA/sqlserver"
(cd stubs/Ftp && npm ci --no-audit --no-fund)

if ! mariadb-admin ping >/dev/null 2>&1; then
    mkdir -p /run/mysqld && chown mysql /run/mysqld
    setsid mariadbd --user=mysql >"$DATA/mariadb.log" 2>&1 &
    until mariadb-admin ping >/dev/null 2>&1; do sleep 1; done
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS GardaTro;
    CREATE USER IF NOT EXISTS gardatro@localhost IDENTIFIED BY 'gardatro';
    GRANT ALL ON GardaTro.* TO gardatro@localhost;"
mariadb GardaTro <src/App_Data/GardaTro.sql

pkill -f "sqlserver/SqlServer.dll|stubs/(Ftp|Gcs)/server.js|fastcgi-mono-server4" || true
[ -f "$DATA/nginx.pid" ] && nginx -c "$DATA/nginx.conf" -s stop 2>/dev/null || true
sleep 1
setsid dotnet "$DATA/sqlserver/SqlServer.dll" 14330 "Server=localhost;Database=GardaTro;User ID=gardatro;Password=gardatro" >"$DATA/sqlserver.log" 2>&1 &
setsid node stubs/Ftp/server.js 2121 "$DATA/ftp" >"$DATA/ftp.log" 2>&1 &
setsid node stubs/Gcs/server.js 4443 "$DATA/gcs" >"$DATA/gcs.log" 2>&1 &
MONO_IOMAP=all STORAGE_EMULATOR_HOST=127.0.0.1:4443 setsid fastcgi-mono-server4 /applications=/:"$PWD/src/" \
    /socket=tcp:127.0.0.1:9000 >"$DATA/site.log" 2>&1 &

# fastcgi-mono-server4 turns / into /index.html: nginx hands it on as /Home/Index, the default route's page.
cat >"$DATA/nginx.conf" <<CONF
worker_processes 1;
pid $DATA/nginx.pid;
error_log $DATA/nginx.log;
events {}
http {
    access_log off;
    map \$uri \$page { / /Home/Index; default \$uri; }
    server {
        listen 127.0.0.1:8080;
        location / {
            fastcgi_param REQUEST_METHOD \$request_method;
            fastcgi_param QUERY_STRING \$query_string;
            fastcgi_param CONTENT_TYPE \$content_type;
            fastcgi_param CONTENT_LENGTH \$content_length;
            fastcgi_param SCRIPT_NAME \$page;
            fastcgi_param SCRIPT_FILENAME $PWD/src\$page;
            fastcgi_param PATH_INFO "";
            fastcgi_param SERVER_NAME \$server_name;
            fastcgi_param SERVER_PORT \$server_port;
            fastcgi_param SERVER_PROTOCOL \$server_protocol;
            fastcgi_param REMOTE_ADDR \$remote_addr;
            fastcgi_pass 127.0.0.1:9000;
        }
    }
}
CONF
nginx -c "$DATA/nginx.conf"
for i in $(seq 120); do
    curl -sf -o /dev/null http://127.0.0.1:8080/Home/About && echo "The site answers on http://127.0.0.1:8080/" && exit 0
    sleep 1
done
echo "The site did not start: see $DATA/site.log" >&2
exit 1
