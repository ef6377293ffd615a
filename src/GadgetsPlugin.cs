/*
 * Opens one gadget configuration window from the devices main form and copies gadget settings from
 * incoming GADGET_GET and GADGET_SET messages into it. CreateForm must run first, because Fill
 * ignores messages while no window exists. Both message kinds take the same path into Fill.
 */
using ENVIS.Facade;
using ENVIS.Model;
using System.Windows.Forms;
using KMB.Remoting.Message;

namespace EOnlineGadgets.eplug
{
    [PluginDescAttribute("cs", "ENVIS.Online Gadgety", "Grafické miniaplikace na ploše")]
    [PluginDescAttribute("ENVIS.Online Gadgets", "Graphical mini-applications on desktop")]

    public class GadgetsPlugin : IEOnlineGadgetClientPlugin
    {
        /// <summary>
        /// Holds the last window created; it is reused while visible and replaced once hidden.
        /// </summary>
        FRM_GadgetConfig FRM_GadgetConfig;

        public void CreateForm(object MainForm)
        {
            // Null or any other form type is ignored, so no window opens.
            if (MainForm != null && MainForm is ENVIS.Online.Client.Devices_Form)
            {
                // A window that is no longer visible is replaced by a new one rather than shown
                // again.
                if (FRM_GadgetConfig == null || !FRM_GadgetConfig.Visible)
                {
                    FRM_GadgetConfig = new FRM_GadgetConfig(MainForm as ENVIS.Online.Client.Devices_Form);
                    FRM_GadgetConfig.Show();
                }
                else
                    FRM_GadgetConfig.BringToFront();
            }
        }

        public void ProcessMessage(KMB.Remoting.Message.Msg Mes)
        {
            // Requests with any other name are dropped without effect.
            if (Mes.hd.Req == "GADGET_GET")
                this.Fill(Mes);
            else
                if (Mes.hd.Req == "GADGET_SET")
                    this.Fill(Mes);

        }

        public void Fill(KMB.Remoting.Message.Msg Mes)
        {
            if (this.FRM_GadgetConfig != null && Mes != null && Mes.bd != null)
            {
                FRM_GadgetConfig.Port = Mes.bd.GadgetConfig.Port;

                // Each array is copied only when present, so a null array keeps the window's
                // previous value.
                if (Mes.bd.Gadget_GraphConfigArray != null)
                    FRM_GadgetConfig.GraphConfig = Mes.bd.Gadget_GraphConfigArray;

                if (Mes.bd.Gadget_ActDataConfigArray != null)
                    FRM_GadgetConfig.ActDataConfig = Mes.bd.Gadget_ActDataConfigArray;

                if (Mes.bd.Gadget_GraphConfigDBArray != null)
                    FRM_GadgetConfig.GraphConfigDB = Mes.bd.Gadget_GraphConfigDBArray;

                // Unlike the arrays, the device list is assigned even when null.
                FRM_GadgetConfig.DevsList = Mes.bd.ListAvailableDevice;
            }
        }
    }
}
