/*
 * Runs the GlOkno form as the application's window, with visual styles enabled.
 */
using System;
using System.Windows.Forms;

namespace GARLAVIK
{
    static class Program
    {
        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.Run(new GlOkno());
        }
    }
}
