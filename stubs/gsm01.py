#!/usr/bin/python3
"""Stand-in for a GSM-01 on a serial port: a Modbus RTU slave (address 1) served by pymodbus.

usage: gsm01.py PORT [IMAGE]
65536 holding registers, all zero but for the identity text GSM01HW101BL101 at 65504 and the
device name STANDIN at 9 to 24, low byte first as Piattaforma's utils.Text2Ushort packs text.
IMAGE, a register image (little-endian 16-bit words, register 0 first, as modbusFile reads it),
fills the rest. Writes are kept while it runs.
"""
import struct
import sys

from pymodbus.datastore import ModbusSequentialDataBlock, ModbusServerContext, ModbusSlaveContext
from pymodbus.server import StartSerialServer
from pymodbus.transaction import ModbusRtuFramer


def text(s, words):
    return list(struct.unpack("<%dH" % words, s.encode("ascii").ljust(words * 2, b"\0")))


registers = [0] * 65536
if len(sys.argv) > 2:
    with open(sys.argv[2], "rb") as image:
        data = image.read(len(registers) * 2)
    registers[: len(data) // 2] = struct.unpack("<%dH" % (len(data) // 2), data[: len(data) // 2 * 2])
registers[9:25] = text("STANDIN", 16)
registers[65504:65514] = text("GSM01HW101BL101", 10)

slave = ModbusSlaveContext(hr=ModbusSequentialDataBlock(0, registers), zero_mode=True)
StartSerialServer(context=ModbusServerContext(slaves={1: slave}, single=False),
                  framer=ModbusRtuFramer, port=sys.argv[1], baudrate=115200)
