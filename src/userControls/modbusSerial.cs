/*
 * Speaks Modbus RTU over a serial port as a modbusDevice. Open builds the port and the RTU master,
 * runs the base Open, and releases both again if the device ends up offline; Close releases them
 * and forces OFFLINE. Register reads and writes go to the master, and a timeout or an IOException
 * is passed to the base's handler before it is rethrown. whoIam can read the identity registers
 * whether or not the device is open.
 */
using System;
using System.IO;
using System.IO.Ports;
using Modbus.Device;
using Piattaforma.Interfaces;

namespace Piattaforma.userControls
{
    // GSM-01 su porta seriale: Modbus RTU a 115200 baud, 8N1.
    [System.Drawing.ToolboxBitmap(typeof(System.IO.Ports.SerialPort))]
    public class modbusSerial : modbusDevice
    {
        protected SerialPort _port;
        protected IModbusMaster _master;

        private void openPort()
        {
            _port = new SerialPort(Source, 115200, Parity.None, 8, StopBits.One);
            // With 250 ms timeouts, a slave that stays silent makes a read or a write end in a
            // TimeoutException after about a quarter of a second.
            _port.ReadTimeout = 250;
            _port.WriteTimeout = 250;
            _port.Open();
            _master = ModbusSerialMaster.CreateRtu(_port);
        }

        private void closePort()
        {
            if (_master != null) { _master.Dispose(); }
            if (_port != null) { _port.Dispose(); }
            _master = null;
            _port = null;
        }

        public override void Open()
        {
            if (IsOpen) return;
            try
            {
                openPort();
                // Checks the identity of the device on the COM port.
                base.Open();
            }
            catch (System.Exception e)
            {
                // A failure to open, such as a port that does not exist, is reported through Error
                // rather than thrown.
                Error(e);
            }
            if (IsOffline) closePort();
        }

        public override void Close()
        {
            closePort();
            base.Close();
            State = state.OFFLINE;
        }

        public override ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            try
            {
                return _master.ReadHoldingRegisters(slaveAddress, startAddress, numberOfPoints);
            }
            catch (TimeoutException) { TimeoutHandler(); throw; }
            catch (IOException) { IOExceptionHandler(); throw; }
        }

        public override void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            try
            {
                _master.WriteMultipleRegisters(slaveAddress, startAddress, data);
            }
            catch (TimeoutException) { TimeoutHandler(); throw; }
            catch (IOException) { IOExceptionHandler(); throw; }
        }

        /// <summary>
        /// The identity text at 65504, or "" when nothing answers. A device that is not open has
        /// its port opened for the read and let go after it.
        /// </summary>
        public string whoIam()
        {
            // Only a port that this call opened is closed in finally, so an open device keeps its
            // port.
            bool open = IsOpen;
            try
            {
                if (!open) openPort();
                return utils.Ushorts2Text(_master.ReadHoldingRegisters(Slave, 65504, 10)).Trim();
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                if (!open) closePort();
            }
        }
    }
}
