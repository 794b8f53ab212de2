/*
 * Installer hooks that stop any running EasySmartCardApp process before install and before
 * uninstall. Once installation finishes, they launch the installed executable from the installer
 * assembly's folder.
 */
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;

namespace EasySmartCardApp
{
    [RunInstaller(true)]
    public partial class EasySmartCardInstaller : Installer
    {
        public EasySmartCardInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Every process on the machine is enumerated; only the ones named EasySmartCardApp are
        /// killed, and each Process handle is disposed.
        /// </summary>
        protected override void OnBeforeInstall(IDictionary savedState)
        {
            System.Diagnostics.Process[] myProcesses = System.Diagnostics.Process.GetProcesses();
            foreach (System.Diagnostics.Process myProcess in myProcesses)
            {
                if (myProcess.ProcessName == "EasySmartCardApp") myProcess.Kill();
                myProcess.Dispose();
            }
            base.OnBeforeInstall(savedState);
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // Strips the file name from the assembly's location but keeps the trailing backslash,
            // so the executable is started from the same directory.
            string path = assembly.Location.Remove(assembly.Location.LastIndexOf("\\")) + @"\";

            System.Diagnostics.Process.Start(path + @"EasySmartCardApp.exe");

            base.OnAfterInstall(savedState);
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            System.Diagnostics.Process[] myProcesses = System.Diagnostics.Process.GetProcesses();
            foreach (System.Diagnostics.Process myProcess in myProcesses)
            {
                if (myProcess.ProcessName == "EasySmartCardApp") myProcess.Kill();
                myProcess.Dispose();
            }
        }
    }
}
