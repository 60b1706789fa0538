/*
 * Starts the program by running the Windows Forms message loop until MainView closes.
 */
using System;
using System.Windows.Forms;
using Pelritro.Jaltelio.Commissining.App.Views;

namespace Pelritro.Jaltelio.Commissining.App
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new MainView());
        }
    }
}
