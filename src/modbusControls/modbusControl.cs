using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Piattaforma.modbusControls
{
    // modbusControl è la base dei controlli che mostrano i registri: legge Words registri a
    // Offset + Address e li disegna con updateModbusControl.
    public class modbusControl : UserControl, Piattaforma.Interfaces.IModbusControl
    {
        #region variables

        protected Piattaforma.Interfaces.IModbusDevice _device;

        protected ushort _offset;
        protected ushort _address;
        protected ushort _words = 1;

        protected bool _cache;
        protected bool _pause;
        protected bool _isread;
        protected ulong _counter;
        protected ushort[] u = new ushort[1];

        protected Piattaforma.Interfaces.AddressType _addressing = Piattaforma.Interfaces.AddressType.RELATIVO;
        protected Piattaforma.Interfaces.Frequency _frequency = Piattaforma.Interfaces.Frequency.REALTIME;

        #endregion

        #region properties

        [Category("modbus")]
        [Description("This is a modbusControl Property")]
        public Piattaforma.Interfaces.IModbusDevice Device
        {
            get { return _device; }
            set { _device = value; }
        }

        [Category("modbus")]
        [Description("This is a modbusControl Property")]
        public ushort Offset
        {
            // Derived as in modbusPanel: the parent's, or through a TabPage the grandparent's,
            // Offset plus Address; 0 without such a container or when not RELATIVO.
            get
            {
                Piattaforma.Interfaces.IModbusControl item = null;

                Control control = this.Parent is TabPage ? this.Parent.Parent : this.Parent;
                item = (control is Piattaforma.Interfaces.IModbusControl) ? (Piattaforma.Interfaces.IModbusControl)control : item;

                _offset = (ushort)((item != null) ? item.Offset + item.Address : 0);
                _offset = (ushort)((_addressing == Piattaforma.Interfaces.AddressType.RELATIVO) ? _offset : 0);

                return _offset;
            }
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
            get { return _words; }
            set { _words = value; }
        }

        [Category("modbus")]
        [Description("This is a modbusControl Property")]
        public bool Cache
        {
            get { return _cache; }
            set { _cache = value; }
        }

        [Category("modbus")]
        [Description("This is a modbusControl Property")]
        public Piattaforma.Interfaces.Frequency Frequency
        {
            get { return _frequency; }
            set { _frequency = value; }
        }

        [Category("modbus")]
        [Description("This is a modbusControl Property")]
        public bool Pause
        {
            get { return _pause; }
            set { _pause = value; }
        }

        [Category("modbus")]
        [Description("This is a modbusControl Property")]
        public bool isRead
        {
            get { return _isread; }
        }

        #endregion

        #region methods

        /// <summary>
        /// With Cache the words come from the device's cache entry at the address, which the
        /// polling cycle fills; without it they are read from the device.
        /// </summary>
        public ushort[] ReadData()
        {
            ushort address = (ushort)(Offset + Address);
            if (_cache)
            {
                return utils.sub(_device.Cache[address].Values, 0, _words);
            }
            return _device.ReadHoldingRegisters(_device.Slave, address, _words);
        }

        public ushort[] GetData()
        {
            return u;
        }

        public void SaveData()
        {
            _device.WriteMultipleRegisters(_device.Slave, (ushort)(Offset + Address), u);
        }

        public virtual void Reset()
        {
            u = new ushort[_words];
            _isread = false;
            _counter = 0;
        }

        public delegate void InvokeDelegate(ushort[] v);

        public virtual void updateModbusControl(ushort[] v) { }

        /// <summary>
        /// Called by the polling worker. Frequency picks the calls that read: REALTIME every one,
        /// UNO_SU_2 one in two, UNO_SU_4 one in four, UNA_VOLTA until the first read. A failed
        /// read is logged and the data stay as they were.
        /// </summary>
        public void UpdateGui()
        {
            if (_pause || _device == null) return;

            bool read = true;
            switch (_frequency)
            {
                case Piattaforma.Interfaces.Frequency.UNA_VOLTA: read = !_isread; break;
                case Piattaforma.Interfaces.Frequency.UNO_SU_4: read = (_counter % 4) == 0; break;
                case Piattaforma.Interfaces.Frequency.UNO_SU_2: read = (_counter % 2) == 0; break;
            }
            _counter++;
            if (!read) return;

            try
            {
                u = ReadData();
                _isread = true;
                if (this.InvokeRequired)
                {
                    this.Invoke(new InvokeDelegate(this.updateModbusControl), u);
                }
                else
                {
                    updateModbusControl(u);
                }
            }
            catch (Exception ex)
            {
                utils.log(ex);
            }
        }

        #endregion
    }
}
