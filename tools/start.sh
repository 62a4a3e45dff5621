#!/usr/bin/env bash
# Builds the program, lays out site/, creates the database from db/schema.sql when it is missing,
# and serves site/ with fastcgi-mono-server4 behind nginx on 127.0.0.1.
# Settings: PORT (default 8080), FCGI_PORT (default 9000), REDIS_PORT (default 6379). Stop with Ctrl-C or `bash tools/start.sh stop`.
set -u
cd "$(dirname "$0")/.."
top=$(pwd)
run="$top/run"
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-9000}
REDIS_PORT=${REDIS_PORT:-6379}

stop()
{
    for f in "$run"/*.pid; do
        [ -f "$f" ] || continue
        kill "$(cat "$f")" 2>/dev/null
        rm -f "$f"
    done
}

if [ "${1:-}" = "stop" ]; then
    stop
    exit 0
fi

stop
mkdir -p "$run/nginx"
dotnet build src/Norvivia.csproj -nologo -v q || exit 1
sed -i "s/<CacheREDIS ip=\"127.0.0.1\" port=\"[0-9]*\"/<CacheREDIS ip=\"127.0.0.1\" port=\"$REDIS_PORT\"/" site/bin/ConnCfg.xml

# client libraries from npm (package.json) to the paths the C# registers
npm ci --no-audit --no-fund -s || exit 1
c="$top/site/conn"
mkdir -p "$c/jsfile/jquery" "$c/cssfile/custom-theme"
cp node_modules/jquery/dist/jquery.min.js "$c/jsfile/jquery.min.js"
cp node_modules/jquery-ui-dist/jquery-ui.js "$c/jsfile/jquery/jquery-ui-1.10.3.custom.js"
cp node_modules/jquery-ui-dist/jquery-ui.css "$c/cssfile/custom-theme/jquery-ui-1.10.4.custom.css"
cp -r node_modules/jquery-ui-dist/images "$c/cssfile/custom-theme/"
cp node_modules/blueimp-md5/js/md5.js "$c/jsfile/md5.js"

db="$top/site/App_Data/norvivia.db"
if [ ! -f "$db" ]; then
    mkdir -p "$(dirname "$db")"
    sqlite3 "$db" < db/schema.sql || { rm -f "$db"; exit 1; }
fi

cat > "$run/nginx.conf" <<CONF
worker_processes 1;
pid $run/nginx.pid;
error_log $run/nginx/error.log;
events { worker_connections 256; }
http {
    include /etc/nginx/mime.types;
    access_log $run/nginx/access.log;
    client_body_temp_path $run/nginx/body;
    fastcgi_temp_path $run/nginx/fastcgi;
    proxy_temp_path $run/nginx/proxy;
    uwsgi_temp_path $run/nginx/uwsgi;
    scgi_temp_path $run/nginx/scgi;
    client_max_body_size 50m;
    server {
        listen 127.0.0.1:$PORT;
        root $top/site;
        index Default.aspx;
        location / {
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_read_timeout 300;
        }
    }
}
CONF

redis-server --port $REDIS_PORT --bind 127.0.0.1 --save '' --daemonize no > "$run/redis.log" 2>&1 &
echo $! > "$run/redis.pid"

export MONO_IOMAP=all
fastcgi-mono-server4 /applications=/:"$top/site/" /socket=tcp:127.0.0.1:$FCGI_PORT > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"
nginx -c "$run/nginx.conf" -g "daemon off;" > "$run/nginx/stdout.log" 2>&1 &
echo $! > "$run/nginxd.pid"

trap 'stop; exit 0' INT TERM
# the first request starts the application: make it before anyone else does, and wait for its answer
for i in $(seq 1 60); do
    [ "$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$PORT/Default.aspx")" = 200 ] && break
    sleep 1
done
echo "Norvivia: http://127.0.0.1:$PORT/"
wait
