/*
 * Runs the main window's WinForms message loop on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace GarlaNor
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new main());
        }
    }
}
