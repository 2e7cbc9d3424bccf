/*
 * Static helpers: conversions between byte arrays, 16-bit words and ASCII text in both byte
 * orders, an append-only log file in the temporary folder, a decrypt routine, and serial port
 * probing. devicename opens a port through openSerialPort and tries AT commands read back with
 * wait4string and waitnl. When they fail it falls back to Modbus RTU reads, and it closes any port
 * it opened through closeSerialPort. Logging goes through log(string, string), which names the
 * caller with GetCallingMethod.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;
using Modbus.Device;
using Modbus.Utility;
using Piattaforma;
using Piattaforma.Interfaces;
using Piattaforma.userControls;

namespace Piattaforma
{
    /// <example><code>
    /// string[] ports = SerialPort.GetPortNames();
    ///if (ports.Length > 0)
    ///{
    ///    object[] item = new object[1];
    ///    foreach (string port in ports)
    ///    {
    ///        string[] s = utils.devicename(port);
    ///        item[0] = s[0];
    ///        deviceCombo.Items.Add(new ComboboxItem(s[0], port + s[1]));
    ///    }
    ///}
    /// </code></example>
    public static class utils
    {
        /// <summary>
        /// Log file in the temporary folder, appended to by every log call; the same string object
        /// also serves as the lock.
        /// </summary>
        static string filename = Path.Combine(Path.GetTempPath(), "log.txt");

        /// <summary>
        /// Both arrays must be non-null; the result holds a followed by b.
        /// </summary>
        public static byte[] cat(byte[] a, byte[] b)
        {
            byte[] c = new byte[a.Length + b.Length];
            Array.Copy(a, 0, c, 0, a.Length);
            Array.Copy(b, 0, c, a.Length, b.Length);
            return c;
        }
        /// <summary>
        /// low keeps the lower 8 bits and hi the upper 8, so 0x1234 gives 0x34 and 0x12.
        /// </summary>
        public static byte low(ushort n)
        {
            return (byte)n;
        }
        public static byte hi(ushort n)
        {
            return (byte)(n >> 8);
        }
        /// <summary>
        /// Little-endian pairing: bytes {0x01, 0x02} give 0x0201. An odd trailing byte is dropped
        /// because the length is halved.
        /// </summary>
        public static ushort[] Bytes2Ushorts(byte[] b)
        {
            ushort[] x = new ushort[b.Length / 2];
            for (int i = 0; i < x.Length; i++)
            {
                x[i] = (ushort)(b[i * 2] | b[i * 2 + 1] << 8);
            }
            return x;
        }

        /// <summary>
        /// Big-endian pairing: bytes {0x01, 0x02} give 0x0102; an odd last byte is dropped.
        /// </summary>
        public static ushort[] Bytes2UshortsLH(byte[] b)
        {
            ushort[] x = new ushort[b.Length / 2];
            for (int i = 0; i < x.Length; i++)
            {
                x[i] = (ushort)(b[i * 2] << 8 | b[i * 2 + 1]);
            }
            return x;
        }

        /// <summary>
        /// Writes the high byte first, so it undoes Bytes2UshortsLH, not Bytes2Ushorts: 0x0102
        /// becomes {0x01, 0x02}.
        /// </summary>
        public static byte[] Ushorts2Bytes(ushort[] u)
        {
            byte[] bytes = new byte[u.Length * 2];
            for (int i = 0; i < u.Length; i++)
            {
                bytes[i * 2] = (byte)(u[i] >> 8);
                bytes[i * 2 + 1] = (byte)(u[i] >> 0);
            }
            return bytes;
        }

        /// <summary>
        /// Takes the low byte of each word first and stops at the first zero byte, cutting the
        /// buffer there. {0x4241, 0x0043} gives 'A', 'B', 'C', and the zero high byte then ends the
        /// text as "ABC". Null gives an empty string.
        /// </summary>
        public static string Ushorts2Text(ushort[] u)
        {
            if (u == null) { return ""; }
            byte[] b = new byte[u.Length * 2];
            for (int i = 0; i < u.Length; i++)
            {
                if ((byte)u[i] == 0)
                {
                    Array.Resize(ref b, i * 2);
                    break;
                }
                b[i * 2] = (byte)u[i];
                if ((byte)(u[i] >> 8) == 0)
                {
                    Array.Resize(ref b, i * 2 + 1);
                    break;
                }
                b[i * 2 + 1] = (byte)(u[i] >> 8);
            }
            return (new ASCIIEncoding()).GetString(b);
        }
        /// <summary>
        /// High byte first with no stop, so zero bytes stay in the result as NUL characters.
        /// </summary>
        public static string Ushorts2TextLH(ushort[] u)
        {
            if (u == null) { return ""; }
            byte[] b = new byte[u.Length * 2];
            for (int i = 0; i < u.Length; i++)
            {
                b[i * 2] = (byte)(u[i] >> 8);
                b[i * 2 + 1] = (byte)u[i];
            }
            return (new ASCIIEncoding()).GetString(b);
        }
        /// <summary>
        /// ASCII encoding turns non-ASCII characters into '?', and a null text throws from
        /// GetBytes. An odd length gets a trailing zero byte, so "ABC" becomes {0x4241, 0x0043},
        /// which Ushorts2Text reads back as "ABC".
        /// </summary>
        public static ushort[] Text2Ushort(string text)
        {
            byte[] tmp = (new ASCIIEncoding()).GetBytes(text);
            byte[] b = null;

            if (tmp.Length % 2 == 0) { b = tmp; }
            else
            {
                b = new byte[tmp.Length + 1];
                Array.Copy(tmp, 0, b, 0, tmp.Length);
            }
            return utils.Bytes2Ushorts(b);
        }

        /// <summary>
        /// Here the padding zero goes in front, so "ABC" becomes bytes {0, 'A', 'B', 'C'} and words
        /// {0x4100, 0x4342}.
        /// </summary>
        public static ushort[] Text2UshortFW(string text)
        {
            byte[] tmp = (new ASCIIEncoding()).GetBytes(text);
            byte[] b = null;

            if (tmp.Length % 2 == 0) { b = tmp; }
            else
            {
                b = new byte[tmp.Length + 1];
                Array.Copy(tmp, 0, b, 1, tmp.Length);
            }
            return utils.Bytes2Ushorts(b);
        }

        /// <summary>
        /// Trailing zero padding with big-endian pairs: "ABC" becomes {0x4142, 0x4300}.
        /// </summary>
        public static ushort[] Text2UshortLH(string text)
        {
            byte[] tmp = (new ASCIIEncoding()).GetBytes(text);
            byte[] b = null;

            if (tmp.Length % 2 == 0) { b = tmp; }
            else
            {
                b = new byte[tmp.Length + 1];
                Array.Copy(tmp, 0, b, 0, tmp.Length);
            }
            return utils.Bytes2UshortsLH(b);
        }

        /// <summary>
        /// Either array null gives false. Only the shorter length is compared, and a position where
        /// both words are zero ends the comparison as equal, so {1, 0, 5} matches {1, 0, 7}, and
        /// {1} matches {1, 2}.
        /// </summary>
        public static bool WordsEquals(ushort[] a, ushort[] b)
        {
            if (a == null || b == null) { return false; }
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                if (a[i] == 0 && b[i] == 0) { break; }
                if (a[i] != b[i]) { return false; }
            }
            return true;
        }


        /// <summary>
        /// Copies n words starting at index from; a range past the end of src makes Array.Copy
        /// throw.
        /// </summary>
        public static ushort[] sub(ushort[] src, int from, int n)
        {
            ushort[] a = new ushort[n];
            Array.Copy(src, from, a, 0, n);
            return a;
        }

        public static string safename(string filename)
        {
            int seq = 0;
            // Adds " (n).gsm" after the whole given name, with the next n each time, until the
            // name is unused.
            string name = filename;
            // If "data" and "data (1).gsm" both exist, "data (2).gsm" is returned.
            while (File.Exists(filename))
            {
                filename = name + " (" + (++seq) + ").gsm";
            }
            return filename;
        }


        /// <summary>
        /// Walks the current stack from the innermost frame and returns "Type.Method" of the first
        /// frame that calls a method named MethodAfter from a differently named method. It returns
        /// an empty string when there is none or on any error.
        /// </summary>
        public static string GetCallingMethod(string MethodAfter)
        {
            string ret = "";
            try
            {
                StackTrace _stackTrace = new StackTrace();
                StackFrame[] _stackFrames = _stackTrace.GetFrames();
                
                // Iterate through the stack frames.    
                for (int i = 0; i < _stackTrace.FrameCount - 1; i++)
                {
                    // Overloads share a name, so consecutive log frames are skipped: from
                    // log(Exception) the stack reads GetCallingMethod, log, log, caller, and the
                    // caller is returned.
                    if ((_stackFrames[i].GetMethod().Name.Equals(MethodAfter)) && (!_stackFrames[i + 1].GetMethod().Name.Equals(MethodAfter)))
                    {
                        ret = _stackFrames[i + 1].GetMethod().ReflectedType.FullName + "." + _stackFrames[i + 1].GetMethod().Name;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                ret = "";
            }

            return ret;
        }

        /// <summary>
        /// Log a message
        /// </summary>
        /// <param name="text">message to be logged</param>
        /// <param name="type">type of message expressed as Exception, Debug, Info, etc.</param>
        public static void log(string text, string type)
        {
            try
            {
                // Locking on the static path string serializes appends from threads of this
                // process.
                lock (filename)
                {

                    using (StreamWriter sw = File.AppendText(filename))
                    {
                        // Each line reads "[type:time:caller]text"; the file is opened, written
                        // and closed on every call.
                        sw.WriteLine("[" + type + ":" + DateTime.Now + ":" + GetCallingMethod("log") + "]" + text);
                        sw.Flush();
                    }
                }

                Console.WriteLine("[" + type + ":" + DateTime.Now + ":" + GetCallingMethod("log") + "]" + text);
            }
            catch (Exception e)
            {
                // A failed write or console output is reported only by its message on the console,
                // so logging does not pass the exception to its caller.
                Console.WriteLine(e.Message);
            }
        }

        public static void log(Exception ex)
        {
            // The message and stack trace are followed by a separator line and logged under the
            // type EXCEPTION.
            string s = ex.Message + "\n" + ex.StackTrace + "\n";
            s += "----------------------------------------\n";
            log(s, "EXCEPTION");
        }

        /// <summary>
        /// Decrypts with Rijndael in the class's default CBC mode with PKCS7 padding, using the IV
        /// from the constant string and the key padded with spaces to 32 characters, which gives a
        /// 256-bit key for ASCII keys up to 32 characters. A longer key is passed on unshortened,
        /// and Rijndael accepts only 16, 24 or 32 byte keys. The plaintext is read back as ASCII.
        /// </summary>
        public static string Decrypt(byte[] text, string key)
        {
            string iv = "@1B2c3D4e5F6g7H8";
            string pass = key.PadRight(32);
            RijndaelManaged rijndael = new RijndaelManaged();
            rijndael.IV = Encoding.ASCII.GetBytes(iv);
            rijndael.Key = Encoding.ASCII.GetBytes(pass);

            ICryptoTransform decryptor = rijndael.CreateDecryptor();

            MemoryStream mem = new MemoryStream();
            CryptoStream cs = new CryptoStream(mem, decryptor, CryptoStreamMode.Write);
            cs.Write(text, 0, text.Length);
            // Closing the CryptoStream writes the final padded block into mem, so it must come
            // before mem.ToArray.
            cs.Close();
            return Encoding.ASCII.GetString(mem.ToArray());
        }

        /// <summary>
        /// True only when the device on portname answers whoIam with exactly this identification
        /// string.
        /// </summary>
        public static bool isGSM01HW101BL101(string portname)
        {
            modbusSerial device = new modbusSerial();
            device.Source = portname;
            return device.whoIam().Equals("GSM01HW101BL101");
        }

        /// <summary>
        /// Opens the port at 115200 baud, 8 data bits, no parity and one stop bit, with 250 ms read
        /// and write timeouts and CRLF line endings. Up to three attempts are made, but a failure
        /// once 500 ms have passed ends the retries. If the whole call took 1000 ms or more, even
        /// an opened port is closed and null is returned, which devicename reports as a port in
        /// use.
        /// </summary>
        private static SerialPort openSerialPort(string portname)
        {
            const int baudrate = 115200;
            const int timeout = 250;    //ms
            const int totaltimeout = 500;    //ms

            int ntry = 3;
            SerialPort _port = null;
            DateTime start = DateTime.Now;
            while (ntry > 0)
            {
                ntry--;
                try
                {
                    _port = new SerialPort(portname);
                    _port.BaudRate = baudrate;
                    _port.DataBits = 8;
                    _port.Parity = Parity.None;
                    _port.StopBits = StopBits.One;
                    _port.ReadTimeout = timeout; //Milisecond
                    _port.WriteTimeout = timeout; //Milisecond
                    _port.NewLine = "\r\n";
                    _port.Open();
                    _port.DiscardOutBuffer();
                    _port.DtrEnable = true;
                    _port.RtsEnable = true;
                    ntry = 0;
                }
                catch (Exception)
                {
                    closeSerialPort(_port);
                    _port = null;
                    TimeSpan elapsed = DateTime.Now - start;
                    if (elapsed.TotalMilliseconds >= totaltimeout) { ntry = 0; }
                }
            }
            // Input that arrived while opening is discarded, so the first read sees only replies
            // to the next command.
            if (_port != null && _port.IsOpen) { _port.DiscardInBuffer(); }
            TimeSpan t = DateTime.Now - start;
            if (t.TotalMilliseconds >= (totaltimeout * 2)) { closeSerialPort(_port); _port = null; return _port; } 

            return _port;
        }

        private static void closeSerialPort(SerialPort _port)
        {
            // Errors from closing or disposing are logged instead of thrown.
            try
            {
                if (_port != null && _port.IsOpen)
                {
                    _port.Close();
                    while (_port.IsOpen) ;
                }
                _port.Dispose();
            }
            catch (Exception e)
            {
                Piattaforma.utils.log(e);
            }
        }

        /// <summary>
        /// Returns a display name and a code string. A port that cannot be opened gives the name
        /// plus " (In uso)" and "4". Otherwise AT commands are tried first: the reply to the first
        /// becomes the name, and the code is "0" when two lines follow the second command without
        /// an error word, "1" when one appears. Any exception, such as the timeouts from
        /// wait4string and waitnl, switches to Modbus RTU on slave 1, giving "2", or the bare port
        /// name with "3" if that fails too.
        /// </summary>
        public static string[] devicename(string portname)
        {
            const byte address = 1;
            string[] ret = { "", "" };

            SerialPort _port = openSerialPort(portname);
            if (_port == null)
            {
                ret[0] = portname + " (In uso)";
                ret[1] = "4";
                return ret;
            }

            try
            {
                _port.WriteLine("ate0i");
                ret[0] = wait4string(_port);

                _port.WriteLine("at+cind?");
                ret[1] = waitnl(_port, 2) ? "0" : "1";
            }
            catch (Exception)
            {
                IModbusMaster master = null;
                try
                {
                    _port.ReadTimeout = 250; //Milisecond
                    _port.WriteTimeout = 250; //Milisecond

                    master = ModbusSerialMaster.CreateRtu(_port);
                    // Reads 10 holding registers at 65504 as text. When they match the
                    // identification that isGSM01HW101BL101 checks for, 16 registers at 9 are read
                    // and wrapped as "GSM01(...)".
                    ret[0] = Ushorts2Text(master.ReadHoldingRegisters(address, 65504, 10)).Trim();
                    if (ret[0] == "GSM01HW101BL101")
                    {
                        ret[0] = Ushorts2Text(master.ReadHoldingRegisters(address, 9, 16)).Trim();
                        ret[0] = "GSM01(" + ret[0] + ")";
                    }
                    ret[1] = "2";
                }
                catch (Exception)
                {
                    ret[0] = portname;
                    ret[1] = "3";
                }
                finally
                {
                    // The master is disposed here, and the outer finally closes the port whichever
                    // branch ran.
                    if (master != null) { master.Dispose(); }
                }
            }
            finally
            {
                closeSerialPort(_port);
                _port = null;
            }
            return ret;
        }


        /// <summary>
        /// Reads lines until n have arrived, returning false as soon as one contains BUSY, ERROR,
        /// NO CARRIER or NO DIALTONE. Failed reads are counted separately, and after 3 × n of them
        /// (6 for n = 2) a TimeoutException is thrown.
        /// </summary>
        private static bool waitnl(SerialPort _port, int n)
        {
            string s = "";
            bool got_response = false;
            int nok = 0;
            int nko = 0;
            int ntry = 3 * n;

            while (!got_response || (nok < n))
            {
                try
                {
                    s = _port.ReadLine();
                    if ((s.Contains("BUSY")) || (s.Contains("ERROR")) || (s.Contains("NO CARRIER")) || (s.Contains("NO DIALTONE")))
                    {
                        return false;
                    }
                    nok++;
                    got_response = true;
                }
                catch (Exception)
                {
                    got_response = false;
                    if (++nko >= ntry)
                    {
                        throw (new TimeoutException());
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Collects the reply lines, trimmed and space-separated, until one contains OK, leaving
        /// out the echo of the command; an error word returns that raw line instead. Three failed
        /// reads in total throw TimeoutException. Lines "ate0i", "ABC 1", "OK" build "ABC 1 OK ",
        /// and removing OK and trimming gives "ABC 1". Every OK in the text is removed, not only
        /// the final one.
        /// </summary>
        private static string wait4string(SerialPort _port)
        {
            string s = "";
            string r = "";
            bool got_response = false;
            int nko = 0;

            while (!got_response || !s.Contains("OK"))
            {
                try
                {
                    s = _port.ReadLine();
                    r += (s.Contains("ate0i") ? "" : s.Trim()+" ");
                    System.Console.WriteLine(_port.PortName+":)"+s);
                    if ((s.Contains("BUSY")) || (s.Contains("ERROR")) || (s.Contains("NO CARRIER")) || (s.Contains("NO DIALTONE")))
                    {
                        return s;
                    }
                    got_response = true;
                }
                catch (Exception)
                {
                    got_response = false;
                    if (++nko >= 3)
                    {
                        throw (new TimeoutException());
                    }
                }
            }
            return r.Replace("OK", "").Trim();
        }


    }
}
