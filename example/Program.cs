/*
 * Builds a window holding one panel of eight bit switches, connects it to a serial device when the
 * first argument starts with COM and to a file device otherwise, polls while the window runs and
 * closes the device once Application.Run returns.
 */
using System;
using System.Windows.Forms;
using Piattaforma;
using Piattaforma.Interfaces;
using Piattaforma.modbusControls;
using Piattaforma.userControls;

namespace example
{
    // Mostra i bit 0-7 del registro 0 di un dispositivo: file://PERCORSO (modbusFile) o COMn (modbusSerial).
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            modbusDevice device = args[0].StartsWith("COM") ? (modbusDevice)new modbusSerial() : new modbusFile();
            device.Source = args[0];

            modbusForm form = new modbusForm();
            modbusPanel panel = new modbusPanel();
            panel.Text = "Registro 0";
            panel.Address = 0;
            panel.SetBounds(8, 8, 280, 60);
            for (int bit = 0; bit < 8; bit++)
            {
                modbusSwitch contact = new modbusSwitch();
                contact.Bit = bit;
                // Switches sit 33 pixels apart: bit 0 at x 8 and bit 7 at x 239, inside the
                // 280-pixel-wide panel.
                contact.Location = new System.Drawing.Point(8 + bit * 33, 24);
                panel.Controls.Add(contact);
            }
            form.Controls.Add(panel);
            form.Device = device;

            device.Add(form);
            device.StartPolling();
            Application.Run(form);
            device.Close();
        }
    }
}
