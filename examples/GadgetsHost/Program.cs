using System;
using System.IO;
using System.Windows.Forms;
using ENVIS.Online;
using ENVIS.Online.Client;
using EOnlineGadgets.eplug;

namespace GadgetsHost
{
    /// <summary>
    /// Does the host's part: starts the service plug-in on a configuration folder and shows the client
    /// main window, whose gadgets button opens the settings window of the client plug-in.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            log4net.Config.BasicConfigurator.Configure();
            string folder = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample");
            ServiceMainThread service = new ServiceMainThread(folder);
            GadgetsServicePlugin servicePlugin = new GadgetsServicePlugin();
            GadgetsClientPlugin clientPlugin = new GadgetsClientPlugin();
            servicePlugin.SetMainThread(service);
            servicePlugin.Load();
            servicePlugin.Start();

            Devices_Form mainWindow = new Devices_Form();
            mainWindow.GadgetsButton.Click += delegate { clientPlugin.SetMainThread(mainWindow); };
            mainWindow.SendToService = m => servicePlugin.ProcessMessage(m, true, false);
            service.queues.Sent += m => clientPlugin.ProcessMessage(m, false, false);
            Application.Run(mainWindow);
            servicePlugin.Stop();
        }
    }
}
