using System.Windows.Forms;

namespace Piattaforma.modbusControls
{
    // ModbusPanel è un contenitore di modbusControl
    partial class modbusPanel
    {
        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
        }
        #endregion
    }
}
