/*
 * Starts the update form, running the update immediately when any argument exactly equals /esegui.
 */
using System;
using System.Windows.Forms;
using AggiornamentiRegistriTelematici;

namespace AggiornamentiFix
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            bool esegui = Array.IndexOf(args, "/esegui") >= 0;
            Application.Run(new FrmAggiorna(esegui));
        }
    }
}
