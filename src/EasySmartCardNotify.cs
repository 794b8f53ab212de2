/*
 * Starts the socket server thread when the tray object is built, and ends the process from the
 * exit menu item.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace EasySmartCardApp
{
    partial class EasySmartCardNotify
    {
        public EasySmartCardNotify()
        {
            InitializeComponent();

            //建立執行緒
            Thread serverThread = new Thread(EasyCardSocketServer.StartServer);
            serverThread.Start();
        }

        private void MiExit_Click(object sender, EventArgs e)
        {
            notifyIcon1.Visible = false;
            Application.Exit();
            // The server thread is a foreground thread that loops forever, so Environment.Exit is
            // what actually ends the process.
            Environment.Exit(Environment.ExitCode);
        }

    }
}
