#!/usr/bin/env bash
# Starts the DVSI USB-3000 dongle stand-in (dongle.c) on a pseudo-terminal made by socat, prints the port name
# once it is there, and runs until stopped (SIGTERM/SIGINT stop socat and the stand-in with it).
# Usage: start.sh [port]  - default /dev/ttyUSB-dvsi0: Mono's SerialPort.GetPortNames lists /dev/ttyUSB*.
# The library finds it with AudioConfig AMBE_TYPE = 1 (or 2) and DVSI_DONGLES = <port>.
# Debian packages: socat gcc make libcodec2-dev libspeexdsp-dev
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
port="${1:-/dev/ttyUSB-dvsi0}"
bin="${DVSI_DONGLE_BIN:-$here/bin}"
make -s -C "$here" OUT="$bin" >&2
socat pty,raw,echo=0,link="$port" EXEC:"$bin/dvsi-dongle" &
pid=$!
trap 'kill $pid 2>/dev/null || true' EXIT
trap 'kill $pid 2>/dev/null || true' INT TERM
for _ in $(seq 100); do
	[ -e "$port" ] && break
	kill -0 $pid 2>/dev/null || { echo "socat failed" >&2; exit 1; }
	sleep 0.1
done
[ -e "$port" ] || { echo "no $port" >&2; exit 1; }
echo "$port"
wait $pid || true	# until socat ends or a signal stops it
wait $pid 2>/dev/null || true
