#!/bin/sh
# Start the licence-server / error-report stand-in (ordinary background process) on
# 127.0.0.1:8086, where the stubs/Registry seed points Connect and WebURL.
# Run folder: $PELLALOR_RUN (pid file, log, error-reports/). Build first (dotnet build).
set -e
D=$(cd "$(dirname "$0")" && pwd)
RUN=${PELLALOR_RUN:?set PELLALOR_RUN to the run folder}
PORT=8086
PF="$RUN/licenceserver.pid"
mkdir -p "$RUN"
if [ -f "$PF" ] && kill -0 "$(cat "$PF")" 2>/dev/null; then echo "already running, pid $(cat "$PF")"; exit 0; fi
nohup mono "$D/bin/Debug/net48/LicenceServer.exe" "$PORT" "$RUN/error-reports" > "$RUN/licenceserver.log" 2>&1 &
echo $! > "$PF"
for i in $(seq 1 50); do
  grep -q listening "$RUN/licenceserver.log" && break
  kill -0 "$(cat "$PF")" 2>/dev/null || { cat "$RUN/licenceserver.log"; rm -f "$PF"; exit 1; }
  sleep 0.2
done
echo "licence server stand-in running, pid $(cat "$PF"), http://127.0.0.1:$PORT/"
