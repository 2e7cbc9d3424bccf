// Stand-in for NModbus, which no registry reachable here serves: Modbus RTU framing over a SerialPort.
using System;
using System.IO;
using System.IO.Ports;
using Modbus.Utility;

namespace Modbus.IO
{
    public class RtuTransport : IDisposable
    {
        private readonly SerialPort _port;

        public RtuTransport(SerialPort port)
        {
            _port = port;
        }

        /// <summary>
        /// Sends slave, function and data with their CRC and returns the whole reply of a function 3
        /// or 16 request. A bad CRC, a reply from another slave or function, or an exception reply
        /// throws; a reply that does not come within the port's ReadTimeout throws TimeoutException.
        /// </summary>
        public byte[] Request(byte[] request)
        {
            ushort crc = Crc.Compute(request, request.Length);
            _port.DiscardInBuffer();
            _port.Write(request, 0, request.Length);
            _port.Write(new byte[] { (byte)crc, (byte)(crc >> 8) }, 0, 2);

            byte[] reply = new byte[256];
            Read(reply, 0, 3);
            int length = ((reply[1] & 0x80) != 0 ? 3 : reply[1] == 3 ? 3 + reply[2] : 6) + 2;
            Read(reply, 3, length - 3);
            Array.Resize(ref reply, length);

            if (Crc.Compute(reply, length - 2) != (reply[length - 2] | reply[length - 1] << 8))
                throw new IOException("Modbus RTU: CRC error");
            if (reply[0] != request[0] || (reply[1] & 0x7F) != request[1])
                throw new IOException("Modbus RTU: unexpected reply");
            if ((reply[1] & 0x80) != 0)
                throw new InvalidOperationException("Modbus RTU: slave exception " + reply[2]);
            return reply;
        }

        private void Read(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = _port.Read(buffer, offset, count);
                offset += n;
                count -= n;
            }
        }

        public void Dispose()
        {
            _port.Dispose();
        }
    }
}
