/*
 * Routes gadget messages into a single gadget configuration window. SetMainThread opens that
 * window, or brings it to the front, when it gets a Devices_Form. ProcessMessage picks Fill or
 * FillActData by the request name, and both copy data from the message body into the window's
 * properties. Both fill methods do nothing until the window exists, so messages that arrive before
 * SetMainThread are dropped.
 */
using KMB.Communication;
using KMB.Remoting.Message;
using Client = ENVIS.Online.Client;
using System;
using ENVIS.Model;
using ENVIS.Model.DTOs;
using ENVIS.Facade;
namespace EOnlineGadgets.eplug
{
    public static class VersionInformation
    {
        public static string FullVersionInfo
        {
            // The placeholders are reordered so the text reads name, "rev.", assembly version,
            // file version in parentheses, and then the release type.
            get { return String.Format("{0} rev. {1} ({3}) {2}", AssemblyName, AssemblyVersion, ReleaseType, AssemblyFileVersion); }
        }
        public const string WCREV = "10832";
        public const string MajorVersion = "1.8";
        public const string MinorVersion = "36.10832";
        /// <summary>
        /// The string is joined at compile time as MajorVersion + "." + MinorVersion, which gives
        /// "1.8.36.10832". AssemblyVersion below is built the same way.
        /// </summary>
        public const string AssemblyFileVersion = MajorVersion + "." + MinorVersion;
        public const string AssemblyVersion = MajorVersion + "." + MinorVersion;
        public const string WCDATE = "2020/06/30 13:35:59";
        public const string WCBUILD = "2020/07/01 23:09:23";
        public const string ReleaseType = "R";
        public const string AssemblyName = "EOnlineGadgets.eplug";
    }

    [PluginDesc("ENVIS.Online Gadgets", "Graphical mini-applications on desktop")]
    [PluginDesc("de", "ENVIS.Online Gadgets service", "Graphische Mini-Applikation am Desktop.")]
    [PluginDesc("cs", "ENVIS.Online Gadgety", "Grafické miniaplikace na ploše")]
    [PluginID(1026)]
    public class GadgetsClientPlugin : IOnlineGadgetsPlugin
    {
        /// <summary>
        /// Holds at most one window at a time, shared by SetMainThread and both fill methods.
        /// </summary>
        FRM_GadgetConfig FRM_GadgetConfig;

        #region IOnlineGadgetPlugin Members

        public void SetMainThread(object MainForm)
        {
            // The "is" test is false for null, so any argument that is not a Devices_Form is
            // ignored.
            if (MainForm != null && MainForm is Client.Devices_Form)
            {
                // If the window was never made or is no longer visible, a new one replaces it.
                // Otherwise the existing window is brought to the front rather than opening a
                // second one.
                if (FRM_GadgetConfig == null || !FRM_GadgetConfig.Visible)
                {
                    FRM_GadgetConfig = new FRM_GadgetConfig(MainForm as Client.Devices_Form);
                    FRM_GadgetConfig.Show();
                }
                else
                    FRM_GadgetConfig.BringToFront();
            }
        }

        #endregion

        #region IEnvisPlugIn Members

        public Msg ProcessMessage(Msg Mes, bool reply, bool rtrn)
        {
            // GADGET_GET and GADGET_SET take the same path. Any other request name does nothing.
            if (Mes.hd.Req == "GADGET_GET")
            {
                Fill(Mes);
            }
            else if (Mes.hd.Req == "GADGET_SET")
            {
                Fill(Mes);
            }
            else if (Mes.hd.Req == "GADGET_GETMEASVALS")
            {
                FillActData(Mes);
            }
            // No reply message is built for any request.
            return null;
        }
        public void FillActData(Msg Mes)
        {
            if (FRM_GadgetConfig == null || Mes == null || Mes.bd == null)
                return;
            // The device ID from the header is set before the measured-value list from the body.
            FRM_GadgetConfig.DevID = Mes.hd.Device;
            FRM_GadgetConfig.LInfodataMB = Mes.bd.ListInfoData;
        }
        public void Fill(Msg Mes)
        {
            if (FRM_GadgetConfig != null && Mes != null && Mes.bd != null)
            {
                FRM_GadgetConfig.Port = Mes.bd.GadgetConfig.Port;
                // A null array leaves the window's earlier value in place.
                if (Mes.bd.Gadget_GraphConfigArray != null)
                {
                    FRM_GadgetConfig.GraphConfig = Mes.bd.Gadget_GraphConfigArray;
                }
                if (Mes.bd.Gadget_ActDataConfigArray != null)
                {
                    FRM_GadgetConfig.ActDataConfig = Mes.bd.Gadget_ActDataConfigArray;
                }
                if (Mes.bd.Gadget_GraphConfigDBArray != null)
                {
                    FRM_GadgetConfig.GraphConfigDB = Mes.bd.Gadget_GraphConfigDBArray;
                }
                // The device list is assigned without a null check, so a null list replaces the
                // previous one.
                FRM_GadgetConfig.DevsList = Mes.bd.ListAvailableDevice;
            }
        }

        public void Load()
        {
            throw new NotImplementedException();
        }

        public void Save()
        {
            throw new NotImplementedException();
        }

        public bool Start()
        {
            throw new NotImplementedException();
        }

        public bool Stop()
        {
            throw new NotImplementedException();
        }

        #endregion

        #region IOnlineGadgetPlugin Members

        public void RemoveByID(int DevID)
        {
            throw new NotImplementedException();
        }

        public bool isEnabled(int DevID)
        {
            throw new NotImplementedException();
        }

        public bool Exists(int DevID)
        {
            throw new NotImplementedException();
        }

        public bool AsignToNewDevice(KMB.Communication.DeviceUrl oldDev, KMB.Communication.DeviceUrl newDev)
        {
            throw new NotImplementedException();
        }

        public bool isGadgetsSupported()
        {
            throw new NotImplementedException();
        }

        public bool isForService()
        {
            // Always reports that this plugin is not for the service side.
            return false;
        }


        #endregion
    }
}
