/*
 * Makes a GroupBox act as one modbus control for the IModbusControl children it holds. Setting
 * Device, Cache, Frequency or Pause stores the value where a field exists and pushes it to each
 * direct child that implements IModbusControl. Reset, SaveData and UpdateGui pass down to the
 * children the same way, Words sums them and isRead combines them. Offset is derived on each read
 * from the enclosing modbus control, so nested panels chain their offsets. Children inside a plain
 * container, or added after a setter ran, do not receive the pushed values.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace Piattaforma.modbusControls
{
    public partial class modbusPanel : GroupBox, Piattaforma.Interfaces.IModbusControl
    {
        #region variables

        /// <summary>
        /// The Device setter hands this same device to each modbus child when it is assigned.
        /// </summary>
        protected Piattaforma.Interfaces.IModbusDevice _device;

        protected ushort _offset;
        protected ushort _address;
        protected ushort _words;

        protected bool _cache;
        /// <summary>
        /// Relative addressing by default, so Offset follows the enclosing control unless
        /// Addressing is changed.
        /// </summary>
        protected Piattaforma.Interfaces.AddressType _addressing = Piattaforma.Interfaces.AddressType.RELATIVO;
        protected Piattaforma.Interfaces.Frequency _frequency = Piattaforma.Interfaces.Frequency.REALTIME;

        protected List<Piattaforma.Interfaces.IModbusControl> _modbuscontrols = new List<Piattaforma.Interfaces.IModbusControl>();

        #endregion

        #region constructors and initializers

        public modbusPanel()
        {
            InitializeComponent();
        }

        #endregion

        #region properties

        [Category("modbus")]
        [Description("This is a modbusControl Property")]
        public Piattaforma.Interfaces.IModbusDevice Device
        {
            get { return _device; }
            set
            {
                _device = value;
                // Only direct children are visited; a child that is itself a modbusPanel repeats
                // the push for its own children through this same setter.
                foreach (Control control in Controls)
                {
                    if (control is Piattaforma.Interfaces.IModbusControl)
                    {
                        Piattaforma.Interfaces.IModbusControl _control;
                        _control = (Piattaforma.Interfaces.IModbusControl)control;
                        _control.Device = Device;
                    }
                }
            }
        }

        [Category("modbus")]
        [Description("This is a modbusControl Property")]
        public ushort Offset
        {
            get
            {
                Piattaforma.Interfaces.IModbusControl item = null;

                // Inside a TabPage the enclosing control is the page's parent; with no parent at
                // all, control is null, no item is found and the offset becomes 0.
                Control control = this.Parent is TabPage ? this.Parent.Parent : this.Parent;
                item = (control is Piattaforma.Interfaces.IModbusControl) ? (Piattaforma.Interfaces.IModbusControl)control : item;

                // The base is the enclosing control's Offset plus its Address: a parent at Offset
                // 100 with Address 20 gives 120. The ushort cast wraps in an unchecked context, so
                // 65530 + 10 gives 4.
                _offset = (ushort)((item != null) ? item.Offset + item.Address : 0);

                // Any addressing other than RELATIVO forces 0, ignoring the enclosing control.
                _offset = (ushort)((_addressing == Piattaforma.Interfaces.AddressType.RELATIVO) ? _offset : 0);

                return _offset;
            }
            // Offset is recomputed on every read, so assigned values are discarded.
            set { }
        }

        [Category("modbus")]
        [Description("This is a modbusControl Property")]
        public ushort Address 
        {
            get { return _address; }
            set { _address = value; }
        }

        [Category("modbus")]
        [Description("This is a modbusControl Property")]
        public Piattaforma.Interfaces.AddressType Addressing
        {
            get { return _addressing; }
            set { _addressing = value; }
        }

        [Category("modbus")]
        [Description("This is a modbusControl Property")]
        public ushort Words 
        {
            get 
            {
                // Recomputed from the children on each read; an empty panel gives 0 and assigned
                // values are discarded.
                _words = 0;

                foreach (Control control in Controls)
                {
                    if (control is Piattaforma.Interfaces.IModbusControl)
                    {
                        Piattaforma.Interfaces.IModbusControl _control;
                        _control = (Piattaforma.Interfaces.IModbusControl)control;
                        // Children of 2 and 10 words give 12; the ushort sum wraps past 65535.
                        _words += _control.Words;
                    }
                }

                return _words; 
            }
            set {}
        }

        [Category("modbus")]
        [Description("This is a modbusControl Property")]
        public bool Cache
        {
            get { return _cache; }
            set
            {
                _cache = value;
                // Reaches only the modbus children present now; controls added later keep their
                // own setting.
                foreach (Control control in Controls)
                {
                    if (control is Piattaforma.Interfaces.IModbusControl)
                    {
                        Piattaforma.Interfaces.IModbusControl _control;
                        _control = (Piattaforma.Interfaces.IModbusControl)control;
                        _control.Cache = _cache;
                    }
                }
            }
        }

        [Category("modbus")]
        [Description("This is a modbusControl Property")]
        public Piattaforma.Interfaces.Frequency Frequency
        {
            get { return _frequency; }
            set 
            {
                _frequency = value;
                foreach (Control control in Controls)
                {
                    if (control is Piattaforma.Interfaces.IModbusControl)
                    {
                        Piattaforma.Interfaces.IModbusControl _control;
                        _control = (Piattaforma.Interfaces.IModbusControl)control;
                        _control.Frequency = _frequency;
                    }
                }
            }
        }

        [Category("modbus")]
        [Description("This is a modbusControl Property")]
        public bool isRead 
        { 
            get
            {
                // Starts true, so a panel with no modbus children reports read; the loop stops at
                // the first child that is not.
                bool b = true;
                foreach (Control control in Controls)
                {
                    if (control is Piattaforma.Interfaces.IModbusControl)
                    {
                        Piattaforma.Interfaces.IModbusControl _control;
                        _control = (Piattaforma.Interfaces.IModbusControl)control;
                        b &= _control.isRead;
                        if (!b) break;
                    }
                }

                return b;
            } 
        }

        #endregion

        #region methods

        /// <summary>
        /// Virtual, so a derived panel can extend the reset; the base only resets each modbus
        /// child.
        /// </summary>
        public virtual void Reset()
        {
            foreach (Control control in Controls)
            {
                if (control is Piattaforma.Interfaces.IModbusControl)
                {
                    Piattaforma.Interfaces.IModbusControl _control;
                    _control = (Piattaforma.Interfaces.IModbusControl)control;
                    _control.Reset();
                }
            }
        }

        public bool Pause
        {
            // The getter reports true whatever the children's state; only the setter reaches them.
            get { return true; }
            set
            {
                foreach (Control control in Controls)
                {
                    if (control is Piattaforma.Interfaces.IModbusControl)
                    {
                        Piattaforma.Interfaces.IModbusControl _control;
                        _control = (Piattaforma.Interfaces.IModbusControl)control;
                        _control.Pause = value;
                    }
                }
            }
        }

        /// <summary>
        /// The panel holds no register array of its own: ReadData and GetData both return null.
        /// </summary>
        [Category("modbus")]
        [Description("This is a modbusControl Property")]
        public ushort[] ReadData() { return null; }

        [Category("modbus")]
        [Description("This is a modbusControl Property")]
        public ushort[] GetData() { return null; }

        [Category("modbus")]
        [Description("This is a modbusControl Property")]
        public void SaveData()
        {
            // Each modbus child saves its own data; the panel saves nothing itself.
            foreach (Control control in Controls)
            {
                if (control is Piattaforma.Interfaces.IModbusControl)
                {
                    Piattaforma.Interfaces.IModbusControl _control;
                    _control = (Piattaforma.Interfaces.IModbusControl)control;
                    _control.SaveData();
                }
            }
        }

        [Category("modbus")]
        [Description("This is a modbusControl Property")]
        public void UpdateGui()
        {
            // Refreshes each modbus child in turn; a child that is itself a modbusPanel refreshes
            // its own children the same way.
            foreach (Control control in Controls)
            {
                if (control is Piattaforma.Interfaces.IModbusControl)
                {
                    Piattaforma.Interfaces.IModbusControl _control;
                    _control = (Piattaforma.Interfaces.IModbusControl)control;
                    _control.UpdateGui();
                }
            }
        }
        #endregion
    }
}
