#!/usr/bin/env bash
# Starts the built sidecar under Mono with the stand-ins it needs: the serial modem-line shim
# preloaded, and the Xvfb display of hosts.sh for the designer window unless DISPLAY is set. The
# host pipes its stdin and stdout. NORRADEX_SIDECAR_DIR names another build output folder.
here=$(cd "$(dirname "$0")/.." && pwd)
out=${NORRADEX_SIDECAR_DIR:-$here/src/bin/Debug/net48}
export DISPLAY=${DISPLAY:-:99}
export LD_PRELOAD="$out/libttyshim.so${LD_PRELOAD:+:$LD_PRELOAD}"
exec mono "$out/NorraDex.Client.Sidecar.exe"
