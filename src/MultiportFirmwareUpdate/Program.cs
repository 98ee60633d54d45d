using System;
using System.Windows.Forms;

namespace MultiportFirmwareUpdate
{
    static class Program
    {
        /// <summary>
        /// Windows Forms requires the UI thread to run in a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new Main());
        }
    }
}
