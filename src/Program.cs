/*
 * Runs a BootForm built from the command-line arguments as the main window.
 */
using System;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Application.Run(new BootForm(args));
    }
}
