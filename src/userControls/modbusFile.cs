using System;
using System.IO;
using System.ComponentModel;
using Piattaforma.Interfaces;

namespace Piattaforma.userControls
{
    [System.Drawing.ToolboxBitmap(typeof(System.IO.Ports.SerialPort))]
	public class modbusFile : modbusDevice
    {
		protected ushort[] _buffer;

		public override void Open()
		{
			try
			{
                // The prefix length is cut off without checking that Source starts with it.
                string filename = Source.Substring("file://".Length);
                _buffer = new ushort[Size];
				if (File.Exists(filename))
				{
				    // Values are read as little-endian UInt16; a file shorter than Size registers
				    // ends in EndOfStreamException, leaving the remaining registers at zero.
				    BinaryReader reader = new BinaryReader(File.Open(filename, FileMode.Open));
                    try
                    {
                        for (int i = 0; i < _buffer.Length; i++)
                        {
                            _buffer[i] = reader.ReadUInt16();
                        }
                    }
                    catch(EndOfStreamException)
                    {

                    }
                    finally
                    {
                        reader.Close();
                    }
				}
				else
				{
					for (int i = 0; i < _buffer.Length; i++)
						_buffer[i] = 0;
				}
				base.Open();
			}
			catch(System.Exception e)
			{
				// On failure the error is only logged and base.Open is not reached.
				utils.log(e);
			}
		}


		public override void Close()
		{
			// Nothing is written back on close, so writes not saved with _SaveAs are lost.
			_buffer = null;
			base.Close();
			State = state.OFFLINE;
		}

        public override ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
			ushort[] result = new ushort[numberOfPoints];
            // Reads past the end are clipped: with Size 100, start 98 and 5 points, 2 values are
            // copied and the last 3 stay zero.
            if (startAddress < Size)
                Array.Copy(_buffer, startAddress, result, 0, Math.Min(result.Length, _buffer.Length - startAddress));
			return result;
        }

        public override void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            // Data beyond the end of the array is dropped.
            if(startAddress < Size)
                Array.Copy(data, 0, _buffer, startAddress, Math.Min(data.Length, _buffer.Length - startAddress));
        }

        public override void _SaveAs(string filename)
        {
            FileWorker.ReportProgress(0);
            BinaryWriter writer = new BinaryWriter(File.Open(filename, FileMode.Create));
            try
            {
                for (int i = 0; i < _buffer.Length; i++)
                {
                    writer.Write(_buffer[i]);
                    // Progress is reported every 16 registers, as a percentage of Size.
                    if ((i % 16) == 0)
                        FileWorker.ReportProgress((i * 100) / Size);
                }
            }
            finally
            {
                writer.Close();
            }
            Source = "file://" + filename;
            // Reopening reloads the registers from the file just written.
            Open();
            FileWorker.ReportProgress(100);
        }

        protected override void FileWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            string[] args = (string[])e.Argument;
            string cmd = args[0];
            string  Filename = args[1];

            // Polling is paused during the save and resumed only if it was active or timed out,
            // also when the save fails.
            bool isPolling = IsPolling || IsTimeout;
            PausePolling();
            try
            {
                // Only "SaveAs" is handled; any other command does nothing.
                switch (cmd)
                {
                    case "SaveAs": _SaveAs(Filename); break;
                }
            }
            finally
            {
                if (isPolling)
                    ResumePolling();
            }
        }
    }
}
