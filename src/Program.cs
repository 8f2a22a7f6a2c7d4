/*
 * Starts the weather-board setup tool: turns on visual styles and runs the main window on the
 * STA thread that Windows Forms needs.
 */
using System;
using System.Windows.Forms;

namespace WelvoNex
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
