// Stand-in for LicMan.exe, the vendor's licence manager, which can't be had here. It activates
// nothing: as a licence stand-in it always refuses, shows one message saying so, and exits.
using System;
using System.Windows.Forms;

namespace LicMan
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            MessageBox.Show("Activation refused: no licence server is reachable.", "LicMan",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
