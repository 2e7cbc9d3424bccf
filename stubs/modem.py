#!/usr/bin/python3
"""Stand-in for an AT modem on a serial port: answers "ate0i" with an identity line and OK, and
"at+cind?" with a +CIND: line and OK. Other input is ignored.

usage: modem.py PORT
"""
import sys

import serial

port = serial.Serial(sys.argv[1], 115200)
line = b""
while True:
    c = port.read(1)
    if c not in (b"\r", b"\n"):
        line += c
        continue
    command, line = line.strip().lower(), b""
    if command == b"ate0i":
        port.write(b"STANDIN MODEM\r\nOK\r\n")
    elif command == b"at+cind?":
        port.write(b"+CIND: 0,0,0,0,0,0,0\r\nOK\r\n")
