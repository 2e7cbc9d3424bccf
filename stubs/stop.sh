#!/usr/bin/env bash
# Stops the stand-in that stubs/start.sh started on ./PORT.
port=$1
[ -f "$port.pids" ] && kill $(cat "$port.pids") 2>/dev/null
rm -f "$port.pids" "$port" "$port.standin"
