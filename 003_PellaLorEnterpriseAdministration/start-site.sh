#!/bin/sh
# Start the administration site (in place of IIS): fastcgi-mono-server4 runs site/ on
# 127.0.0.1:${SITE_FCGI_PORT:-9009} and nginx serves it on http://127.0.0.1:${SITE_PORT:-8080}/,
# both ordinary background processes. Run folder: $PELLALOR_RUN/site (nginx config, pid files,
# temp paths, logs). The site reads the registry the engine uses: set MONO_REGISTRY_PATH.
# Build first (dotnet build fills site/bin).
set -e
D=$(cd "$(dirname "$0")" && pwd)
RUN=${PELLALOR_RUN:?set PELLALOR_RUN to the run folder}/site
PORT=${SITE_PORT:-8080}
FCGI=${SITE_FCGI_PORT:-9009}
: "${MONO_REGISTRY_PATH:?set MONO_REGISTRY_PATH to the registry the engine uses}"
unset LD_PRELOAD
mkdir -p "$RUN/tmp"
RUN=$(cd "$RUN" && pwd)
[ -f "$D/site/bin/PellaLor.Enterprise.Administration.dll" ] || { echo "site/bin is empty: build first"; exit 1; }
if [ -f "$RUN/fastcgi.pid" ] && kill -0 "$(cat "$RUN/fastcgi.pid")" 2>/dev/null; then echo "already running, pid $(cat "$RUN/fastcgi.pid")"; exit 0; fi
export MONO_REGISTRY_PATH
nohup fastcgi-mono-server4 /applications=/:"$D/site/" /socket=tcp:127.0.0.1:$FCGI > "$RUN/fastcgi.log" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
cat > "$RUN/nginx.conf" <<CONF
daemon off;
worker_processes 1;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events { worker_connections 64; }
http {
  access_log $RUN/nginx-access.log;
  client_body_temp_path $RUN/tmp/body;
  fastcgi_temp_path $RUN/tmp/fastcgi;
  proxy_temp_path $RUN/tmp/proxy;
  client_max_body_size 4m;
  include /etc/nginx/mime.types;
  server {
    listen 127.0.0.1:$PORT;
    root $D/site;
    rewrite ^/$ /default.aspx;
    location / {
      fastcgi_pass 127.0.0.1:$FCGI;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
nohup nginx -c "$RUN/nginx.conf" -p "$RUN" > "$RUN/nginx.log" 2>&1 &
echo $! > "$RUN/nginx.pid.bg"
for i in $(seq 1 100); do
  curl -sf -o /dev/null "http://127.0.0.1:$PORT/css/base.css" && break
  kill -0 "$(cat "$RUN/fastcgi.pid")" 2>/dev/null || { cat "$RUN/fastcgi.log"; exit 1; }
  sleep 0.2
done
echo "site running, pids $(cat "$RUN/fastcgi.pid") $(cat "$RUN/nginx.pid.bg"), http://127.0.0.1:$PORT/logon.aspx"
