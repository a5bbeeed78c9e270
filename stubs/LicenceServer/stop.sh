#!/bin/sh
# Stop the licence-server stand-in by the pid it was started with (never by name).
PF=${PELLALOR_RUN:?set PELLALOR_RUN to the run folder}/licenceserver.pid
[ -f "$PF" ] || { echo "no pidfile"; exit 0; }
PID=$(cat "$PF")
kill "$PID" 2>/dev/null || { echo "pid $PID not running"; rm -f "$PF"; exit 0; }
for i in $(seq 1 50); do kill -0 "$PID" 2>/dev/null || break; sleep 0.2; done
kill -0 "$PID" 2>/dev/null && echo "pid $PID still running" || { rm -f "$PF"; echo "stopped pid $PID"; }
