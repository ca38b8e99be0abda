# Environment for running the project's programs on the Windows stand-ins; source it.
# Builds the stand-in library if needed.
KY_STUBS="$(cd "$(dirname "${BASH_SOURCE[0]:-$0}")" && pwd)"
"$KY_STUBS/win32/build"
export KY_STUB_DIR="${KY_STUB_DIR:-/tmp/kystub}"
mkdir -p "$KY_STUB_DIR"
export LD_PRELOAD="$KY_STUBS/win32/libkystub.so"
export LD_LIBRARY_PATH="$KY_STUBS/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_EVENTLOG_TYPE="local:$KY_STUB_DIR/eventlog"
export MONO_REGISTRY_PATH="$KY_STUB_DIR/registry"
export MONO_TRACE_LISTENER=Console.Out
export DISPLAY="${DISPLAY:-:99}"
