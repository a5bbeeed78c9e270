# Sourced by the start scripts and tests/run: where a run keeps the registry, the event log,
# the log file and the stand-ins' data (.run/ of the checkout, or $PELLALOR_RUN).
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
export PELLALOR_RUN=${PELLALOR_RUN:-$ROOT/.run}
mkdir -p "$PELLALOR_RUN/registry" "$PELLALOR_RUN/eventlog" "$PELLALOR_RUN/exstore"
export MONO_REGISTRY_PATH="$PELLALOR_RUN/registry" MONO_EVENTLOG_TYPE="local:$PELLALOR_RUN/eventlog"
export EXCHANGE_STORE="$PELLALOR_RUN/exstore"
export LD_PRELOAD=libnss_wrapper.so NSS_WRAPPER_HOSTS="$ROOT/stubs/ActiveDirectory/hosts.nsswrap"
ENGINE_DIR="$ROOT/PellaLor.Enterprise.Engine/bin/Debug/net48"
