/*
 * Starts the Windows Forms application with SIE_Control as its main form.
 */
using System;
using System.Windows.Forms;

namespace OBTETIX
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new SIE_Control());
        }
    }
}
