using System;
using System.Windows.Forms;

namespace OBTETIX.Tests
{
    /// <summary>
    /// For the tests: starts the second version of the form, SIE_ControlV2, as Program.Main starts SIE_Control
    /// </summary>
    static class V2Host
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new SIE_ControlV2());
        }
    }
}
