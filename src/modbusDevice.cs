/*
 * Base Modbus master that tracks a connection state, polls registered controls on
 * backgroundWorker1 and hands file work to FileWorker. Open checks the link, then the polling loop
 * applies queued Add and Remove calls, refreshes the register cache through monitoraggio and calls
 * UpdateGui on each control, sleeping 50 ms per cycle. Pause, resume, stop and timeouts only
 * change State; the loop reacts to it, and once State leaves the polling, pause and timeout states
 * the worker completes and sets OFFLINE. Each State change raises StateChanged on the thread that
 * made it, often the worker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Media;
using System.Threading;
using System.Windows.Forms;

using Modbus.Device;
using Modbus.IO;

namespace Piattaforma
{
    public partial class modbusDevice : Component, Piattaforma.Interfaces.IModbusDevice, IModbusMaster
    {
        #region event handlers

        public event EventHandler ExceptionOccurred;
        public event EventHandler StateChanged;
        public event EventHandler ProgressChanged;

        /// <summary>
        /// Events are raised synchronously on the calling thread; with no subscriber nothing
        /// happens.
        /// </summary>
        public void fireExceptionOccurred(string message)
        {
            if (ExceptionOccurred != null)
            {
                ExceptionOccurred(this, new Events.EventString(message));
            }
        }

        public void fireStateChanged(Piattaforma.Interfaces.state old, Piattaforma.Interfaces.state status)
        {
            if (StateChanged != null)
            {
                StateChanged(this, new Events.EventState(old, status));
            }
        }

        public void fireProgressChanged(ProgressChangedEventArgs e)
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(this, e);
            }
        }

        #endregion

        #region variables

        protected string _source;
        /// <summary>
        /// Slave id used for every read made in this class; defaults to 1.
        /// </summary>
        protected byte _slave = 1;

        protected Piattaforma.Interfaces.state _state;
        protected Piattaforma.Interfaces.state _oldstate;

        protected ICollection<Piattaforma.Interfaces.IModbusControl> _modbuscontrols = new List<Piattaforma.Interfaces.IModbusControl>();

        /// <summary>
        /// Filled by Add and Remove, drained by the worker; both sides hold lockThis.
        /// </summary>
        private ICollection<Piattaforma.Interfaces.IModbusControl> _tobeadded = new List<Piattaforma.Interfaces.IModbusControl>();
        private ICollection<Piattaforma.Interfaces.IModbusControl> _toberemoved = new List<Piattaforma.Interfaces.IModbusControl>();

        protected int _offset;

        public DateTime _start = DateTime.Now;

        /// <summary>
        /// Filled by monitoraggio and emptied when a polling run starts or a timeout occurs.
        /// </summary>
        protected Piattaforma.modbusDevices.modbusCache _cache = new Piattaforma.modbusDevices.modbusCache();

        object lockThis = new object();

        #endregion

        #region Constructors and Initializers

        public modbusDevice()
        {
            InitializeComponent();
        }

        #endregion

        #region accessors

        public string Source
        {
            get { return _source; }
            set { _source = value; }
        }

        public byte Slave
        {
            get { return _slave; }
            set { _slave = value; }
        }

        public virtual string Number
        {
            // Base devices have no number; the setter ignores values.
            get { return ""; }
            set { }
        }

        public ushort Size 
        {
            get { return 32768; } 
        }

        public bool IsOpen
        {
            // ONLINE, PAUSE, POLLING, TIMEOUT and FILE_TRANSFER count as open; CLOSING, OFFLINE
            // and any other state do not, so Open runs its checks again after a close.
            get { return State == Piattaforma.Interfaces.state.ONLINE || State == Piattaforma.Interfaces.state.PAUSE||
                         State == Piattaforma.Interfaces.state.POLLING || State == Piattaforma.Interfaces.state.TIMEOUT || State == Piattaforma.Interfaces.state.FILE_TRANSFER; }
        }

        public bool IsPolling
        {
            // FILE_TRANSFER counts as polling, which keeps the worker loop alive during an upgrade
            // while it skips the reads.
            get { return State == Piattaforma.Interfaces.state.POLLING || State == Piattaforma.Interfaces.state.FILE_TRANSFER; }
        }

        public bool IsPausing
        {
            get { return State == Piattaforma.Interfaces.state.PAUSE; }
        }

        public bool IsTimeout
        {
            get { return State == Piattaforma.Interfaces.state.TIMEOUT; }
        }

        public bool IsClosing
        {
            get { return State == Piattaforma.Interfaces.state.CLOSING; }
        }

        public bool IsOffline
        {
            get { return State == Piattaforma.Interfaces.state.OFFLINE; }
        }
        
        public bool IsFirmwareUpgrading
        {
            get { return State == Piattaforma.Interfaces.state.FILE_TRANSFER; }
        }

        public ICollection<Piattaforma.Interfaces.IModbusControl> ModbusControls
        {
            // Returns the live list the worker enumerates each cycle; Add and Remove queue their
            // changes instead of editing it.
            get { return _modbuscontrols; }
        }

        public Piattaforma.Interfaces.state State
        {
            get { return _state; }
            set
            {
                // Only a real change is recorded and announced: setting POLLING while already
                // POLLING fires nothing.
                if (value != _state) 
                {
                    _oldstate = _state; 
                    _state = value;
                    fireStateChanged(_oldstate, _state);
                }
            }
        }

        public DateTime Start
        {
            get { return _start; }
        }

        public Piattaforma.modbusDevices.modbusCache Cache
        {
            get { return _cache; }
        }

        #endregion

        #region other methods for handling modbusControls

        public void Add(Piattaforma.Interfaces.IModbusControl control)
        {
            // Duplicates are ignored. Additions are queued and applied by the polling worker at
            // the start of a cycle, so the worker does not alter the list while enumerating it.
            // The queues are shared with the worker under lockThis.
            lock (lockThis)
            {
                if (!_modbuscontrols.Contains(control)
                  &&!_tobeadded.Contains(control))
                {
                    _tobeadded.Add(control);
                }
            }
        }

        public void Remove(Piattaforma.Interfaces.IModbusControl control)
        {
            lock (lockThis)
            {
                // Only controls already active are queued; one still waiting in the add queue
                // stays there and joins the list on the next cycle.
                if (_modbuscontrols.Contains(control))
                {
                    _toberemoved.Add(control);
                }
            }
        }

        #endregion

        #region I/O methods

        public virtual void Save()
        {
            // Passes an empty name, which the base SaveAs does not act on.
            SaveAs("");
        }

        public virtual void SaveAs(string filename)
        {
            try
            {
                // An empty name or a busy FileWorker drops the request; the worker receives the
                // command name and the file as a two-string array.
                if (filename != "" && !FileWorker.IsBusy)
                {
                    FileWorker.RunWorkerAsync(new String[] { "SaveAs", filename });
                }
            }
            catch (Exception ex)
            {
                utils.log(ex);
            }
        }

        public void FirmwareUpgrade(string filename)
        {
            try
            {
                // Only an empty name opens the .etf picker. The upgrade is queued for the given or
                // confirmed name when FileWorker is idle.
                if (filename == "")
                {
                    OpenFileDialog dlg = new OpenFileDialog();
                    dlg.InitialDirectory = Application.StartupPath;
                    dlg.Filter = "Firmware (*.etf) |*.etf";
                    dlg.CheckFileExists = true;
                    dlg.RestoreDirectory = false;
                    // Cancelling the dialog leaves the name empty, so nothing is queued.
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        filename = dlg.FileName;
                    }

                }
                if (filename != "" && !FileWorker.IsBusy)
                {
                    FileWorker.RunWorkerAsync(new String[] { "FirmwareUpgrade", filename });
                }
            }
            catch (Exception ex)
            {
                utils.log(ex);
            }
        }

        public virtual ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            // The base device has no link of its own: modbusFile and modbusSerial supply it.
            throw new NotSupportedException();
        }

        public virtual void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Empty hooks in the base; virtual so derived devices can supply the work.
        /// </summary>
        public virtual void _SaveAs(string filename) { }

        public virtual void _FirmwareUpgrade(string filename) { }

        #endregion

        #region error methods

        public void Error(string msg)
        {
            // Logged under the EXCEPTION tag, then raised as an EventString carrying the message.
            utils.log(msg, "EXCEPTION");
            fireExceptionOccurred(msg);
        }

        public void Error(Exception ex)
        {
            // Only the message is passed on; the stack trace is not logged here.
            Error(ex.Message);
        }

        #endregion

        #region connection methods

        // 0 = dispositivo non riconosciuto, 1 = GSM01, 2 = errore di comunicazione
        private int checkDeviceIsGsm01()
        {
            try
            {
                // Identity expected from the device, compared after trailing whitespace is
                // trimmed.
                string expected = "GSM01HW101BL101";
                // Reads 10 registers from address 65504; an exception here or in the text
                // conversion returns 2.
                ushort[] registers = ReadHoldingRegisters(Slave, 65504, 10);
                string identity = utils.Ushorts2Text(registers).TrimEnd();
                if (expected.Equals(identity))
                {
                    return 1;
                }
            }
            catch (Exception)
            {
                return 2;
            }
            return 0;
        }

        public virtual void Open()
        {
            if (IsOpen)
            {
                return;
            }

            // Sources not starting with COM skip the identity check and go ONLINE directly.
            if (!_source.StartsWith("COM"))
            {
                State = Piattaforma.Interfaces.state.ONLINE;
                return;
            }

            int result = checkDeviceIsGsm01();
            if (result == 1)
            {
                State = Piattaforma.Interfaces.state.ONLINE;
            }
            else if (result == 0)
            {
                // Sets the field directly, so no StateChanged fires for this OFFLINE, then tells
                // the user the device was not recognised.
                _state = Piattaforma.Interfaces.state.OFFLINE;
                MessageBox.Show("Il dispositivo collegato non è un GSM-01 \r\nVerificare le impostazioni e riprovare",
                                "Dispositivo manuale non riconosciuto",
                                MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            else
            {
                // A communication error goes OFFLINE through the setter, which raises
                // StateChanged.
                State = Piattaforma.Interfaces.state.OFFLINE;
            }
        }

        public virtual void Close()
        {
            // Close only requests CLOSING; the worker loop sees it and ends, and its completion
            // handler sets OFFLINE.
            if (!IsOffline)
            {
                StopPolling();
            }
        }

        #endregion

        #region polling methods

        public void StartPolling()
        {
            if (!backgroundWorker1.IsBusy)
            {
                // A call while the worker is still running is ignored.
                backgroundWorker1.RunWorkerAsync();
            }
        }

        public void ResumePolling()
        {
            // PAUSE or FILE_TRANSFER becomes POLLING; any other state, such as OFFLINE, stays
            // unchanged.
            State = (State == Piattaforma.Interfaces.state.PAUSE || State == Piattaforma.Interfaces.state.FILE_TRANSFER) ? Piattaforma.Interfaces.state.POLLING : State;
        }

        public void PausePolling()
        {
            // POLLING or TIMEOUT becomes PAUSE; the loop keeps running but skips reads until
            // resumed.
            State = (State == Piattaforma.Interfaces.state.POLLING || State == Piattaforma.Interfaces.state.TIMEOUT) ? Piattaforma.Interfaces.state.PAUSE : State;
        }

        public void StopPolling()
        {
            // The loop tests for CLOSING every cycle and before each control update, so the worker
            // stops after the control it is on.
            State = Piattaforma.Interfaces.state.CLOSING;
        }

        public void TimeoutHandler()
        {
            // A closing device stays CLOSING so the shutdown is not undone; the beep, log and
            // cache clear still happen.
            if (!IsClosing)
            {
                State = Piattaforma.Interfaces.state.TIMEOUT;
            }
            SystemSounds.Beep.Play();
            utils.log("Beep!", "TIMEOUT");
            // The emptied cache is refilled by monitoraggio on the next polling cycle.
            _cache.Clear();
        }

        public void IOExceptionHandler()
        {
            // An I/O failure is handled as a stop request.
            Close();
        }

        // legge i registri di stato e li memorizza nella cache
        private void monitoraggio()
        {
            ushort[] registers;
            try
            {
                // Reads registers 0 to 35 in one request; on failure the cache keeps its old
                // values and the second read is skipped.
                registers = ReadHoldingRegisters(Slave, 0, 36);
            }
            catch
            {
                return;
            }

            // Paired by index, and addresses double as indices because the read starts at 0:
            // address 9 with length 10 stores registers 9 to 18 under key 9, and 33 with length 2
            // stores 33 and 34. Every slice ends within the 36 registers read.
            ushort[] addresses = new ushort[] { 4, 5, 6, 7, 8, 9, 19, 29, 30, 31, 32, 33 };
            ushort[] lengths = new ushort[] { 1, 1, 1, 1, 1, 10, 10, 1, 1, 1, 1, 2 };
            for (int i = 0; i < addresses.Length; i++)
            {
                Cache.Remove(addresses[i]);
                // Each key's entry is removed and re-added with the fresh slice; utils.sub is
                // given the start index and the count.
                Cache.Add(addresses[i], utils.sub(registers, addresses[i], lengths[i]));
            }

            try
            {
                // Registers 115 and 116 are read together and cached as two one-register entries.
                registers = ReadHoldingRegisters(Slave, 115, 2);
            }
            catch
            {
                return;
            }

            Cache.Remove(115);
            Cache.Add(115, utils.sub(registers, 0, 1));
            Cache.Remove(116);
            Cache.Add(116, utils.sub(registers, 1, 1));
        }

        #endregion

        #region background workers

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Open runs on the worker thread, including its identity read and any message box.
                Open();
                _cache.Clear();

                // A stop requested before or during Open ends the run here, and completion then
                // sets OFFLINE.
                if (State == Piattaforma.Interfaces.state.CLOSING) return;

                // ONLINE or PAUSE becomes POLLING; an OFFLINE left by a failed Open is kept, so
                // the loop below never runs.
                State = (State == Piattaforma.Interfaces.state.ONLINE || State == Piattaforma.Interfaces.state.PAUSE) ? Piattaforma.Interfaces.state.POLLING : State;
                // Start reports when this polling run began.
                _start = DateTime.Now;
                Console.WriteLine("DoWork ... polling");

                // PAUSE and FILE_TRANSFER keep the loop alive but do no reads, only the 50 ms
                // sleep.
                while (IsPolling || IsTimeout || IsPausing)
                {
                    try
                    {
                        if (IsClosing) break;

                        if (IsTimeout)
                        {
                            // Waits 750 ms, then returns to POLLING unless the state changed
                            // during the wait (a pause, a stop or an upgrade).
                            Thread.Sleep(750);
                            if (IsTimeout)
                            {
                                State = Piattaforma.Interfaces.state.POLLING;
                            }
                        }

                        if (IsPolling && !IsFirmwareUpgrading)
                        {
                            // Queued changes are applied before the list is enumerated below,
                            // under the lock shared with Add and Remove.
                            lock (lockThis)
                            {
                                foreach (Piattaforma.Interfaces.IModbusControl control in _tobeadded)
                                {
                                    ModbusControls.Add(control);
                                }
                                _tobeadded.Clear();

                                foreach (Piattaforma.Interfaces.IModbusControl control in _toberemoved)
                                {
                                    ModbusControls.Remove(control);
                                }
                                _toberemoved.Clear();
                            }

                            monitoraggio();

                            // UpdateGui runs on the worker thread; a stop, pause or upgrade
                            // requested mid-cycle skips the remaining controls.
                            foreach (Piattaforma.Interfaces.IModbusControl control in ModbusControls)
                            {
                                if (IsClosing || IsPausing || IsFirmwareUpgrading) break;
                                control.UpdateGui();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors in one cycle are logged and polling continues with the next
                        // cycle.
                        utils.log(ex);
                    }
                    Thread.Sleep(50);
                }
            }
            catch (Exception ex)
            {
                utils.log(ex);
            }
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Close sets CLOSING when needed, then the device settles OFFLINE, raising
            // StateChanged only if the state changes.
            Close();
            State = Piattaforma.Interfaces.state.OFFLINE;
        }

        /// <summary>
        /// Receives the command array from SaveAs or FirmwareUpgrade; empty in the base and virtual
        /// so derived devices can act on it.
        /// </summary>
        protected virtual void FileWorker_DoWork(object sender, DoWorkEventArgs e) { }

        private void FileWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Forwards FileWorker progress to ProgressChanged subscribers.
            fireProgressChanged(e);
        }

        private void FileWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) { }

        #endregion
    }
}
