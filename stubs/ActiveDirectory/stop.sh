#!/bin/sh
# Stand-in for Active Directory: stops the private slapd by the pid it wrote (never by name).
S=$(cd "$(dirname "$0")" && pwd)
PF=$S/../../.run/slapd/slapd.pid
[ -f "$PF" ] || { echo "no slapd pid file"; exit 0; }
PID=$(cat "$PF")
kill "$PID" 2>/dev/null || { echo "pid $PID not running"; rm -f "$PF"; exit 0; }
for i in $(seq 1 50); do kill -0 "$PID" 2>/dev/null || break; sleep 0.2; done
kill -0 "$PID" 2>/dev/null && echo "pid $PID still running" || { rm -f "$PF"; echo "stopped slapd pid $PID"; }
