// Stand-in for NModbus, which no registry reachable here serves: the Modbus master that Piattaforma
// calls, speaking Modbus RTU (functions 3 and 16) over the SerialPort it is given.
using System;
using System.IO.Ports;
using Modbus.IO;

namespace Modbus.Device
{
    public interface IModbusMaster : IDisposable
    {
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
    }

    public class ModbusSerialMaster : IModbusMaster
    {
        private readonly RtuTransport _transport;

        private ModbusSerialMaster(RtuTransport transport)
        {
            _transport = transport;
        }

        public static ModbusSerialMaster CreateRtu(SerialPort serialPort)
        {
            return new ModbusSerialMaster(new RtuTransport(serialPort));
        }

        /// <summary>
        /// NModbus rejects a count outside 1 to 125 with an ArgumentException; this stub sends any
        /// count unchecked.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] reply = _transport.Request(new byte[] { slaveAddress, 3,
                (byte)(startAddress >> 8), (byte)startAddress, (byte)(numberOfPoints >> 8), (byte)numberOfPoints });
            ushort[] values = new ushort[reply[2] / 2];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = (ushort)(reply[3 + i * 2] << 8 | reply[4 + i * 2]);
            }
            return values;
        }

        /// <summary>
        /// NModbus also rejects data of fewer than 1 or more than 123 words, while this stub sends
        /// any length.
        /// </summary>
        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            byte[] request = new byte[7 + data.Length * 2];
            request[0] = slaveAddress;
            request[1] = 16;
            request[2] = (byte)(startAddress >> 8);
            request[3] = (byte)startAddress;
            request[4] = (byte)(data.Length >> 8);
            request[5] = (byte)data.Length;
            request[6] = (byte)(data.Length * 2);
            for (int i = 0; i < data.Length; i++)
            {
                request[7 + i * 2] = (byte)(data[i] >> 8);
                request[8 + i * 2] = (byte)data[i];
            }
            _transport.Request(request);
        }

        public void Dispose()
        {
            _transport.Dispose();
        }
    }
}
