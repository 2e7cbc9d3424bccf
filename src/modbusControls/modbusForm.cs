/*
 * A dialog that is itself an IModbusControl and holds the IModbusControl children placed on it.
 * Setting Device, Cache, Frequency or Pause, and calling Reset, SaveData or UpdateGui, is
 * forwarded to each direct child, while Words and isRead are gathered back from them. The form
 * subscribes to the current device's events and shows state, progress and errors in its status
 * strip, moving each update onto the UI thread first. Showing the form unpauses, resets and
 * redraws its children; closing it pauses them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Piattaforma;
using Piattaforma.Interfaces;
using Piattaforma.modbusDevices;

#pragma warning disable 1591

namespace Piattaforma.modbusControls
{
    ///<summary>
    ///This is a modbusForm Class
    ///</summary>
    ///<devdoc>
    ///<para>
    /// This class is a container for IModbusControl Class.
    /// It delegates IModbusControl methods to contained modbusControl.
    /// It updates the visual representation of modbusControl (progressBar)
    /// </para> 
    ///</devdoc>
    public class modbusForm : Form, IModbusControl
    {
        private System.ComponentModel.IContainer components = null;
        public System.Windows.Forms.ToolStripProgressBar toolStripProgressBar1;
        public System.Windows.Forms.StatusStrip statusStrip1;
        public System.Windows.Forms.ToolStripStatusLabel statusLabel1;

        protected IModbusDevice _device;
        protected ushort _offset;
        protected ushort _address;
        protected ushort _words;
        protected bool _cache;
        protected ushort[] u;
        protected ulong _counter;
        protected bool _toggle;
        protected bool _iwanttoclose;

        /// <summary>
        /// New forms start with relative addressing, so Offset follows the parent, and with
        /// REALTIME frequency; neither value reaches the children until the matching setter runs.
        /// </summary>
        protected AddressType _addressing = AddressType.RELATIVO;
        protected Frequency _frequency = Frequency.REALTIME;
        protected List<IModbusControl> _modbuscontrols = new List<IModbusControl>();
        public modbusForm()
        {
            InitializeComponent();
            InitializeCustom();
        }

        /// <summary>
        /// The device is set after the designer controls exist, so the setter forwards it to
        /// whatever IModbusControl children Controls holds at that point.
        /// </summary>
        public modbusForm(IModbusDevice device)
            : this()
        {
            Device = device;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Leaves the device's events, so a device that lives on neither keeps the form nor
            // updates its disposed controls.
            if (disposing) { Device = null; }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the status strip with the progress bar and status label, and hooks Shown and
        /// FormClosing, which drive the children's Pause.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(modbusForm));
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripProgressBar1 = new System.Windows.Forms.ToolStripProgressBar();
            this.statusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripProgressBar1,
            this.statusLabel1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 121);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(299, 22);
            this.statusStrip1.TabIndex = 0;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripProgressBar1
            // 
            this.toolStripProgressBar1.Name = "toolStripProgressBar1";
            this.toolStripProgressBar1.Size = new System.Drawing.Size(100, 16);
            // 
            // statusLabel1
            // 
            this.statusLabel1.Name = "statusLabel1";
            this.statusLabel1.Size = new System.Drawing.Size(0, 17);
            // 
            // modbusForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(299, 143);
            this.Controls.Add(this.statusStrip1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.Name = "modbusForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Modbus";
            this.Shown += new System.EventHandler(this.modbusForm_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.modbusForm_FormClosing);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void InitializeCustom()
        {
            // Device events are raised on whatever thread the device uses; their handlers move
            // to the UI thread before they touch the form. The cross-thread check stays off for
            // the whole application.
            CheckForIllegalCrossThreadCalls = false;
        }

        [Description("This is a modbusControl Property"), Category("modbus")]
        public IModbusDevice Device
        {
            get { return _device; }
            set
            {
                // The previous device stops updating this form. Removing before adding also keeps
                // one subscription per handler when the same device is assigned again, so each
                // event still updates the status bar once.
                if (_device != null)
                {
                    _device.ExceptionOccurred -= new EventHandler(_device_ExceptionOccurred);
                    _device.ProgressChanged -= new EventHandler(_device_ProgressChanged);
                    _device.StateChanged -= new EventHandler(_device_StateChanged);
                }
                _device = value;

                if (_device != null)
                {
                    _device.ExceptionOccurred += new EventHandler(_device_ExceptionOccurred);
                    _device.ProgressChanged += new EventHandler(_device_ProgressChanged);
                    _device.StateChanged += new EventHandler(_device_StateChanged);
                }

                // Only direct children in Controls are visited, so a control inside a plain panel
                // is reached only through a container that is itself an IModbusControl. Null is
                // passed on too, so clearing the form's device clears theirs.
                foreach (Control c in Controls)
                {
                    if (c is IModbusControl)
                    {
                        IModbusControl control = (IModbusControl)c;
                        control.Device = value;
                    }
                }

            }
        }

        void _device_ExceptionOccurred(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                // Invoke blocks the device's thread until the UI thread has run this handler
                // again.
                this.Invoke(new EventHandler(_device_ExceptionOccurred), sender, e);
                return;
            }
            statusLabel1.ForeColor = Color.Red;
            // The arguments must be an EventString; any other EventArgs type makes this cast
            // throw.
            statusLabel1.Text = ((Piattaforma.Events.EventString)e).Message;
        }

        private void _device_StateChanged(object sender, EventArgs e)
        {
            // State changes only refresh the status text, through safeupdate, which also moves to
            // the UI thread and logs any failure.
            safeupdate(null);
        }

        private void _device_ProgressChanged(object sender, EventArgs e)
        {
            // Raised on the device's worker thread, the update runs on the UI thread instead.
            if (this.InvokeRequired)
            {
                this.Invoke(new EventHandler(_device_ProgressChanged), sender, e);
                return;
            }
            // The percentage goes straight into the progress bar, which keeps its default 0 to 100
            // range, so a value outside it throws.
            int perc = ((ProgressChangedEventArgs)e).ProgressPercentage;
            toolStripProgressBar1.Value = perc;
            statusLabel1.ForeColor = Color.Black;
            statusLabel1.Text = perc + " %";
            // Concatenating with an empty string turns a null UserState into an empty message, so
            // the title changes only when UserState has text; a UserState of "Upload" becomes the
            // window title.
            string msg = "" + ((ProgressChangedEventArgs)e).UserState;
            if (msg != "") { this.Text = msg; }
        }

        [Description("This is a modbusControl Property"), Category("modbus")]
        public ushort Offset
        {
            get
            {
                // The set value is ignored; the getter rebuilds Offset on every read. A parent
                // with Offset 100 and Address 20 gives 120 under RELATIVO and 0 under ASSOLUTO,
                // and a parent that is not an IModbusControl gives 0. The sum is cast to ushort,
                // so 65530 plus 10 wraps to 4.
                _offset = (ushort)((this.Parent is IModbusControl) ? ((IModbusControl)this.Parent).Offset + ((IModbusControl)this.Parent).Address : 0);
                _offset = (_addressing == AddressType.RELATIVO) ? _offset : (ushort)0;
                return _offset;
            }
            set
            {
            }
        }

        [Description("This is a modbusControl Property"), Category("modbus")]
        public ushort Address
        {
            get { return _address; }
            set { 
                _address = value;
            }
        }
        [Description("This is a modbusControl Property"), Category("modbus")]
        public AddressType Addressing
        {
            get { return _addressing; }
            set { _addressing = value;}
        }

        [Description("This is a modbusControl Property"), Category("modbus")]
        public ushort Words
        {
            get
            {
                // Words is the sum of the direct children's Words, recomputed on every read, while
                // the setter does nothing. The ushort addition wraps, so a total above 65535 comes
                // back reduced modulo 65536.
                _words = 0;
                foreach (Control c in Controls)
                {
                    if (c is IModbusControl)
                    {
                        IModbusControl control = (IModbusControl)c;
                        _words += control.Words;
                    }
                }
                return _words;
            }
            set { }
        }

        [Description("This is a modbusControl Property"), Category("modbus")]
        public bool Cache
        {
            get { return _cache; }
            set
            {
                // The value is kept here and pushed to every direct child, so they all cache
                // alike.
                _cache = value;
                foreach (Control c in Controls)
                {
                    if (c is IModbusControl)
                    {
                        IModbusControl control = (IModbusControl)c;
                        control.Cache = _cache;
                    }
                }
            }
        }


        [Description("This is a modbusControl Property"), Category("modbus")]
        public Frequency Frequency
        {
            get { return _frequency; }
            set
            {
                _frequency = value;
                foreach (Control c in Controls)
                {
                    if (c is IModbusControl)
                    {
                        IModbusControl control = (IModbusControl)c;
                        control.Frequency = _frequency;
                    }
                }
            }
        }

        [Description("This is a modbusControl Property"), Category("modbus")]
        public bool isRead
        {
            get
            {
                // True only when every child reports isRead; the loop stops at the first false. A
                // form with no IModbusControl children counts as read.
                bool use = true;
                foreach (Control c in Controls)
                {
                    if (c is IModbusControl)
                    {
                        IModbusControl control = (IModbusControl)c;
                        use = use && control.isRead;
                        if (!use) { break; }
                    }
                }
                return use;
            }
        }

        /// <summary>
        /// Virtual so derived forms can clear their own display; updateModbusControl calls it
        /// whenever the device is offline or missing.
        /// </summary>
        public virtual void Reset()
        {
            foreach (Control c in Controls)
            {
                if (c is IModbusControl)
                {
                    IModbusControl control = (IModbusControl)c;
                    control.Reset();
                }
            }
        }

        public bool Pause
        {
            // Reading Pause always gives true, whatever the children hold; setting it only
            // forwards the value to them.
            get { return true; }
            set
            {
                foreach (Control c in Controls)
                {
                    if (c is IModbusControl)
                    {
                        IModbusControl control = (IModbusControl)c;
                        control.Pause = value;
                    }
                }
            }
        }

        public ushort[] ReadData()
        {
            return u;
        }

        public ushort[] GetData()
        {
            return u;
        }

        public void SaveData()
        {
            foreach (Control c in Controls)
            {
                if (c is IModbusControl)
                {
                    IModbusControl control = (IModbusControl)c;
                    control.SaveData();
                }
            }
        }

        /// <summary>
        /// Matches updateModbusControl so safeupdate can hand it to Invoke together with the word
        /// array.
        /// </summary>
        public delegate void InvokeDelegate(ushort[] v);

        /// <summary>
        /// It is virtual, so a derived form can draw v; this version shows only the device state.
        /// That state comes from the device, or is OFFLINE when there is none, and only OFFLINE
        /// acts, by resetting the children. Every state then clears the progress bar and shows its
        /// enum name, such as "POLLING", in whatever colour the last progress or error message left
        /// on the label.
        /// </summary>
        public virtual void updateModbusControl(ushort[] v)
        {
            state s = (_device == null) ? state.OFFLINE : _device.State;
            switch (s)
            {
                case state.OFFLINE:
                    Reset();
                    break;
                case state.OPENING:
                    break;
                case state.ONLINE:
                    break;
                case state.POLLING:
                    break;
                case state.TIMEOUT:
                    break;
                case state.PAUSE:
                    break;
                case state.CLOSING:
                    break;
                case state.FILE_TRANSFER:
                    break;
                default:
                    break;
            }
            toolStripProgressBar1.Value = 0;
            statusLabel1.Text = "" + s;
        }

        /// <summary>
        /// Calls updateModbusControl on the UI thread, directly or through a blocking Invoke. Any
        /// exception, from the update or from Invoke itself, is logged and not rethrown, so a
        /// failing redraw does not reach the device's event source.
        /// </summary>
        private void safeupdate(ushort[] v)
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new InvokeDelegate(this.updateModbusControl), v);
                }
                else
                {
                    updateModbusControl(v);
                }
            }
            catch (Exception ex)
            {
                utils.log(ex);
            }
        }


        public virtual void UpdateGui()
        {
            // The form's own status is refreshed before the children redraw.
            safeupdate(null);
            foreach (Control c in Controls)
            {
                if (c is IModbusControl)
                {
                    IModbusControl control = (IModbusControl)c;
                    control.UpdateGui();
                }
            }
        }

        private void modbusForm_Shown(object sender, EventArgs e)
        {
            // Unpausing comes first, then Reset and UpdateGui, so the first redraw after opening
            // starts from reset children.
            Pause = false;
            Reset();
            UpdateGui();
        }



        private void modbusForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Pausing does not cancel the close; the children are paused as the window goes, and
            // Dispose later detaches the device.
            Pause = true;
        }

    }
}
