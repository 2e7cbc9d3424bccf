/*
 * Fills the combo box with five fixed serial baud rates, from 9600 to 115200, as strings,
 * replacing any items present when it is constructed.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Piattaforma.other
{
    public class ComboBoxBaudrate : ComboBox
    {
        public ComboBoxBaudrate()
        {
            InitializeCustom();
        }

        private void InitializeCustom()
        {
            string[] rates =
            {
                "9600", "19200", "38400", "57600", "115200"
            };
            this.Items.Clear();
            this.Items.AddRange(rates);
        }
    }
}
