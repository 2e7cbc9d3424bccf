/*
 * Shows one bit of register data as one of two images, chosen by Bit and redrawn on each update.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Piattaforma.modbusControls
{
    public partial class modbusSwitch : modbusControl
    {
        #region variables

        private int _bit;

        #endregion

        #region constructors and initializers

        public modbusSwitch()
        {
            InitializeComponent();
            InitializeCustom();
        }

        private void InitializeCustom()
        {
            // Starts on image 0, keyed ContattoAperto.ico; Reset returns to it after the base
            // reset.
            pictureBox1.Image = imageList1.Images[0];
        }

        #endregion

        #region accessors

        [Category("modbus")]
        [Description("This is a modbusControl Property")]
        public Int32 Bit
        {
            get { return _bit; }
            set { _bit = value; }
        }

        #endregion

        #region events

        public override void Reset()
        {
            base.Reset();
            pictureBox1.Image = imageList1.Images[0];
        }

        public override void updateModbusControl(ushort[] value)
        {
            // Bit 3 gives mask 8; a zero masked value picks image 0, any set bit picks image 1.
            // Int shifts use only the low five bits of the count, and bits 16 and up always meet
            // zeros in a ushort.
            int b = 1 << _bit;
            bool v = (this.u[0] & b) == 0;

            pictureBox1.Image = (v ? imageList1.Images[0] : imageList1.Images[1]);
            pictureBox1.Update();
        }

        #endregion
    }
}
