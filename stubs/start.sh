#!/usr/bin/env bash
# Starts a stand-in on ./PORT, a pseudo-terminal pair made by socat, which Mono's SerialPort opens
# as PORT (COMn) from this folder:
#   stubs/start.sh gsm01 PORT [IMAGE]   the GSM-01 (stubs/gsm01.py)
#   stubs/start.sh modem PORT           an AT modem (stubs/modem.py)
#   stubs/start.sh none PORT            a port where nothing answers
# A program that opens PORT needs LD_PRELOAD=.../stubs/ptyioctl.so, which this script builds.
# stubs/stop.sh PORT stops it.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
kind=$1 port=$2
shift 2
[ -f "$stubs/ptyioctl.so" ] || gcc -shared -fPIC -o "$stubs/ptyioctl.so" "$stubs/ptyioctl.c" -ldl
socat pty,link="$port",raw,echo=0 pty,link="$port.standin",raw,echo=0 &
echo $! > "$port.pids"
for i in $(seq 100); do [ -e "$port" ] && [ -e "$port.standin" ] && break; sleep 0.1; done
# Holds PORT open, so that socat goes on when a program closes it.
sleep infinity <> "$port" &
echo $! >> "$port.pids"
if [ "$kind" != none ]; then
    /usr/bin/python3 "$stubs/$kind.py" "$port.standin" "$@" &
    echo $! >> "$port.pids"
    # Ready once the stand-in holds its end open.
    pts=$(readlink -f "$port.standin")
    for i in $(seq 100); do ls -l /proc/$!/fd 2>/dev/null | grep -q " $pts$" && break; sleep 0.1; done
fi
