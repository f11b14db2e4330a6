/*
 * Turns on visual styles and runs the main window on an STA thread until it closes.
 */
using System;
using System.Windows.Forms;

namespace BarracudaRDS {
    static class Program {
        /* Main
         * STARTS THE MAIN WINDOW
         */
        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
