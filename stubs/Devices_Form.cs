// Stand-in for the client program's main window: a button that opens the gadget settings (the host
// wires it) and the way the settings window sends its requests towards the service.
using System;
using System.Windows.Forms;
using KMB.Remoting.Message;

namespace ENVIS.Online.Client
{
    public class Devices_Form : Form
    {
        public Devices_Form()
        {
            Text = "ENVIS.Online Client";
            GadgetsButton = new Button { Text = "Gadgets...", Left = 10, Top = 10, Width = 120 };
            Controls.Add(GadgetsButton);
        }

        public Button GadgetsButton { get; private set; }

        /// <summary>Carries a request to the service; the host sets where it goes.</summary>
        public Action<Msg> SendToService { get; set; }
    }
}
