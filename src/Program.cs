/*
 * Starts the setup wizard with visual styles and GDI text rendering, and runs frmSetup on this STA
 * thread until it closes.
 */
using Selnodex.PDV.UpdateApplicationService.Setup.View;
using System;
using System.Windows.Forms;

namespace Selnodex.PDV.UpdateApplicationService.Setup
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmSetup());
        }
    }
}
