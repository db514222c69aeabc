#!/usr/bin/env bash
# Installs what the sidecar needs from Debian's packages and starts the hosts and device
# stand-ins its jobs talk to (see README, "Stand-ins"): CUPS with two capture queues
# (LabelPrinter, the default, and OfficePrinter), serial ports /dev/ttyUSB2 and /dev/ttyUSB10 as
# socat pty pairs whose far ends are /tmp/ttyUSB<n>.peer, and an Xvfb display :99.
# Safe to run again: hosts left by an earlier run, which may still be ending, are stopped and
# started anew. Needs root.
set -euo pipefail
trap 'echo "hosts.sh: line $LINENO failed" >&2' ERR
here=$(cd "$(dirname "$0")" && pwd)

packages="mono-complete cups ghostscript socat xvfb xdotool gcc"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $packages
fi

pkill -x cupsd || true
pkill -f 'Xvfb :99' || true
pkill -f 'socat pty,raw,echo=0,link=/dev/ttyUSB' || true
for _ in $(seq 100); do
    pgrep -x cupsd >/dev/null || pgrep -f 'Xvfb :99|link=/dev/ttyUSB' >/dev/null || break
    sleep 0.1
done
rm -f /tmp/.X99-lock /tmp/.X11-unix/X99

install -m 0700 "$here/cups/capture" /usr/lib/cups/backend/capture
mkdir -p /var/tmp/norradex-capture
cupsd
for _ in $(seq 100); do lpstat -r >/dev/null 2>&1 && break; sleep 0.1; done
for queue in LabelPrinter OfficePrinter; do
    lpadmin -p "$queue" -E -v "capture:/$queue" -P "$here/cups/capture.ppd" 2>/dev/null
done
lpadmin -d LabelPrinter

for port in ttyUSB2 ttyUSB10; do
    rm -f "/dev/$port" "/tmp/$port.peer"
    setsid socat pty,raw,echo=0,link="/dev/$port" pty,raw,echo=0,link="/tmp/$port.peer" >/dev/null 2>&1 < /dev/null &
done

setsid Xvfb :99 -screen 0 1024x768x24 >/dev/null 2>&1 < /dev/null &
for _ in $(seq 100); do
    [ -e /dev/ttyUSB2 ] && [ -e /dev/ttyUSB10 ] && [ -e /tmp/.X11-unix/X99 ] && exit 0
    sleep 0.1
done
echo "hosts.sh: the serial ports or the display did not come up" >&2
exit 1
