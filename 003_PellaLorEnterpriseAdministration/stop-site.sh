#!/bin/sh
# Stop the administration site's nginx and fastcgi-mono-server4 by the pids they were started with.
RUN=${PELLALOR_RUN:?set PELLALOR_RUN to the run folder}/site
for PF in "$RUN/nginx.pid.bg" "$RUN/fastcgi.pid"; do
  [ -f "$PF" ] || continue
  PID=$(cat "$PF")
  kill "$PID" 2>/dev/null || { rm -f "$PF"; continue; }
  for i in $(seq 1 50); do kill -0 "$PID" 2>/dev/null || break; sleep 0.2; done
  kill -0 "$PID" 2>/dev/null && echo "pid $PID still running" || { rm -f "$PF"; echo "stopped pid $PID"; }
done
