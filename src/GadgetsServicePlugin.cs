/*
 * Runs a small local HTTP server that returns PNG images of live-value panels, live-history graphs
 * and database-archive graphs, and that starts one of three executables for action paths, all
 * driven by ten-slot configuration arrays stored in GadgetConfig.xml. Start launches a background
 * thread running Listening, which passes each request path to ProcessRequestFromGadget, and arms a
 * one-shot timer whose handler tmr_Elapsed reloads data, redraws the shared bitmap arrays and
 * rearms itself while KeepListening is true. Set, LoadFromStructure, the RemoveByID overloads and
 * RemoveAll replace or edit the configuration, then call Save. The ZamekSetting lock guards the
 * configuration arrays and the bitmap slots: the timer swaps images under it and request handlers
 * clone images under it. SetMainThread must run before Load, Save or the first timer tick, because
 * nearly every path reads the device list, live data and config folder from Main.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing;
using System.Reflection;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Xml.Serialization;
using ENVIS.Facade;
using ENVIS.Model;
using ENVIS.Online;
using ENVIS.Online.WindowsApi;
using KMB.Communication;
using KMB.Lib;
using KMB.Lib.DownloadManager;
using KMB.Remoting.Message;
using KMB.Remoting.Structures;
using KMB.Structures;
using KMB.Types;
using ZedGraph;
using DevExpress.Xpo;


namespace EOnlineGadgets.eplug
{
    [PluginID(1025)]
    [PluginDesc("cs", "Služba ENVIS.Online Gadgety", "Grafické miniaplikace na ploše")]
    [PluginDesc("de", "ENVIS.Online Gadgets service", "Graphische Mini-Applikation am Desktop.")]
    [PluginDesc("ENVIS.Online Gadgets service", "Graphical mini-applications on desktop")]
    public partial class GadgetsServicePlugin : IOnlineGadgetsPlugin
    {
        /// <summary>
        /// Host object that supplies the device list, live data, archive objects, config folder and
        /// message queues; only SetMainThread assigns it, and RefreshData is the only method here
        /// that returns early when it is null.
        /// </summary>
        private ServiceMainThread Main;
        /// <summary>
        /// Thread running Listening; Start waits for an earlier thread to end before it replaces
        /// this reference, and Stop waits on it and aborts it after a timeout.
        /// </summary>
        private Thread WorkingThread;
        private readonly log4net.ILog ServiceLog = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string urlstringname = "ENVISOnline";
        /// <summary>
        /// Listener prefix; InitializeListenerAdress rewrites its ":digits/" segment to the current
        /// port, so the 8080 written here is replaced whenever port holds another value.
        /// </summary>
        private string address = string.Format(@"http://localhost:8080/{0}/", urlstringname);
        /// <summary>
        /// Port for the listener prefix; ChangePort and LoadFromStructure store 8080 whenever the
        /// configuration supplies 0, so this never holds 0 through those paths.
        /// </summary>
        private ushort port = 8080;

        private System.Net.HttpListener listener;
        /// <summary>
        /// Loop flag for Listening and the rearm condition for the timer; Listening sets it to true
        /// itself, and Stop or the error limits inside Listening set it to false. Start checks it,
        /// so calling Start while the loop runs just returns true.
        /// </summary>
        private bool KeepListening;
        /// <summary>
        /// Timer period in milliseconds, also passed to Main.ActData.GetData in RefreshData as its
        /// second argument.
        /// </summary>
        private int interval = 10000;
        private System.Timers.Timer tmr = new System.Timers.Timer();
        /// <summary>
        /// Consecutive-failure counters for the listener loop, one per kind of exception;
        /// ResetErrorCounters zeroes them after each request that gets through GetContext, so only
        /// failures in a row count toward the limits of 20, 30 and 20.
        /// </summary>
        private int ErrorCounter_AccessDenied = 0;
        private int ErrorCounter_Exception = 0;
        private int ErrorCounter_ObjectDisposed = 0;
        /// <summary>
        /// Counts how many times Listening has started.
        /// </summary>
        private int Counter = 0;
        private bool _isCommWithDevicesEnabled;
        /// <summary>
        /// Curve palette indexed by curve position within one graph; the constructor fills 17
        /// entries, and a graph with more curves appends Teal, so the list grows and keeps the
        /// added entries for later draws.
        /// </summary>
        private List<Color> clr = new List<Color>();

        public override string ToString()
        {
            return "ENVIS.Online Gadgets";
        }

        private void ResetErrorCounters()
        {
            ErrorCounter_AccessDenied = 0;
            ErrorCounter_ObjectDisposed = 0;
            ErrorCounter_Exception = 0;
        }

        public bool isCommWithDevicesEnabled { get; set; }

        public bool isGadgetsSupported()
        {
            return true;
        }

        public bool isForService()
        {
            return true;
        }

        /// <summary>
        /// Request paths compared whole and case-sensitively with Url.AbsolutePath in
        /// ProcessRequestFromGadget's switch; a query string is not part of AbsolutePath, so it
        /// does not affect the match.
        /// </summary>
        private const string REQ_DataXML = "/ENVISOnline/data.xml";

        /// <summary>
        /// Live-history graph images; the digit in the path is the bitmap slot passed to GetGraph.
        /// </summary>
        private const string REQ_GraphData0PNG = "/ENVISOnline/GraphData0.png";
        private const string REQ_GraphData1PNG = "/ENVISOnline/GraphData1.png";
        private const string REQ_GraphData2PNG = "/ENVISOnline/GraphData2.png";
        private const string REQ_GraphData3PNG = "/ENVISOnline/GraphData3.png";
        private const string REQ_GraphData4PNG = "/ENVISOnline/GraphData4.png";
        private const string REQ_GraphData5PNG = "/ENVISOnline/GraphData5.png";
        private const string REQ_GraphData6PNG = "/ENVISOnline/GraphData6.png";
        private const string REQ_GraphData7PNG = "/ENVISOnline/GraphData7.png";
        private const string REQ_GraphData8PNG = "/ENVISOnline/GraphData8.png";
        private const string REQ_GraphData9PNG = "/ENVISOnline/GraphData9.png";
        private const string REQ_GraphData10PNG = "/ENVISOnline/GraphData10.png";

        /// <summary>
        /// Database-archive graph images; the digit is the slot passed to GetGraphDB.
        /// </summary>
        private const string REQ_GraphDataDB0PNG = "/ENVISOnline/GraphDataDB0.png";
        private const string REQ_GraphDataDB1PNG = "/ENVISOnline/GraphDataDB1.png";
        private const string REQ_GraphDataDB2PNG = "/ENVISOnline/GraphDataDB2.png";
        private const string REQ_GraphDataDB3PNG = "/ENVISOnline/GraphDataDB3.png";
        private const string REQ_GraphDataDB4PNG = "/ENVISOnline/GraphDataDB4.png";
        private const string REQ_GraphDataDB5PNG = "/ENVISOnline/GraphDataDB5.png";
        private const string REQ_GraphDataDB6PNG = "/ENVISOnline/GraphDataDB6.png";
        private const string REQ_GraphDataDB7PNG = "/ENVISOnline/GraphDataDB7.png";
        private const string REQ_GraphDataDB8PNG = "/ENVISOnline/GraphDataDB8.png";
        private const string REQ_GraphDataDB9PNG = "/ENVISOnline/GraphDataDB9.png";
        private const string REQ_GraphDataDB10PNG = "/ENVISOnline/GraphDataDB10.png";

        /// <summary>
        /// Live-value panel images; the digit is the slot passed to GetActDataBitmap.
        /// </summary>
        private const string REQ_ActData0PNG = "/ENVISOnline/ActData0.png";
        private const string REQ_ActData1PNG = "/ENVISOnline/ActData1.png";
        private const string REQ_ActData2PNG = "/ENVISOnline/ActData2.png";
        private const string REQ_ActData3PNG = "/ENVISOnline/ActData3.png";
        private const string REQ_ActData4PNG = "/ENVISOnline/ActData4.png";
        private const string REQ_ActData5PNG = "/ENVISOnline/ActData5.png";
        private const string REQ_ActData6PNG = "/ENVISOnline/ActData6.png";
        private const string REQ_ActData7PNG = "/ENVISOnline/ActData7.png";
        private const string REQ_ActData8PNG = "/ENVISOnline/ActData8.png";
        private const string REQ_ActData9PNG = "/ENVISOnline/ActData9.png";

        /// <summary>
        /// Action paths with no image; each one calls RunApp with a different code and gets an
        /// empty response body.
        /// </summary>
        private const string REQ_EO = "/ENVISOnline/EO";
        private const string REQ_E = "/ENVISOnline/E";
        private const string REQ_ED = "/ENVISOnline/ED";

        /// <summary>
        /// Ten live-value panel configurations; a null slot draws nothing, and Set,
        /// LoadFromStructure and RemoveAll replace the whole array.
        /// </summary>
        public Gadget_ActDataConfig[] ActDataConfig = new Gadget_ActDataConfig[10] { null, null, null, null, null, null, null, null, null, null };

        /// <summary>
        /// Default BMP
        /// </summary>
        private Bitmap DefaultActDataBMP;

        /// <summary>
        /// Fallback graph colours used when a configured colour converts to ARGB 0.
        /// </summary>
        private static Color Default_bkg = Color.FromArgb(20, 20, 20);
        private static Color Default_lns = Color.White;
        /// <summary>
        /// Fallback panel colours used when a configured colour converts to ARGB 0;
        /// DrawActDataBitmap darkens the background by 15 per channel for the inner rectangle.
        /// </summary>
        private static Color DefaultAct_bkg = Color.FromArgb(117, 144, 22);
        private static Color DefaultAct_lns = Color.FromArgb(55, 68, 50);
        /// <summary>
        /// The locks are static, so every instance of the plugin shares them; ZamekSetting guards
        /// configuration arrays and bitmap slots, ZamekTimer guards timer setup in Start and
        /// stopping in Stop.
        /// </summary>
        private static Object ZamekData = new Object();
        private static Object ZamekSetting = new Object();
        private static Object ZamekTimer = new Object();
        private static Object Zamek_DefaultBMP = new Object();

        private System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// Rendered panel images indexed by the configuration's Type; a null slot makes
        /// GetActDataBitmap serve a copy of the default panel image.
        /// </summary>
        private Bitmap[] ActDataArray = new Bitmap[10] { null, null, null, null, null, null, null, null, null, null };
        /// <summary>
        /// Panel images are drawn at 300 by 200 pixels, the same size as the hard-coded background
        /// rectangles in DrawActDataBitmap.
        /// </summary>
        private float ActDataWidth = 300;
        private float ActDataHeight = 200;
        private float GraphWidth = 300;
        private float GraphHeight = 200;

        public Gadget_GraphConfig[] GraphConfig = new Gadget_GraphConfig[10] { null, null, null, null, null, null, null, null, null, null };
        /// <summary>
        /// Rendered live-history graphs indexed by the configuration's Type; DrawGraph disposes the
        /// old image before replacing it.
        /// </summary>
        private Bitmap[] GraphDataArray = new Bitmap[10] { null, null, null, null, null, null, null, null, null, null };
        private float GraphDBWidth = 300;
        private float GraphDBHeight = 200;
        /// <summary>
        /// Ten database graph configurations; entries in their lists supply the keys used by iDS
        /// and RefreshDataDB.
        /// </summary>
        public Gadget_GraphConfigDB[] GraphConfigDB = new Gadget_GraphConfigDB[] { null, null, null, null, null, null, null, null, null, null };

        /// <summary>
        /// Archive rows per source key, thinned by RefreshDataDB and disposed by CleanDataDB at the
        /// end of the same timer tick, so it is empty between ticks.
        /// </summary>
        private Dictionary<String, XPBaseCollection> dataDB = new Dictionary<String, XPBaseCollection>();

        private Dictionary<String, ArchDescriptionDB> ArchiveInfodataDB = new Dictionary<String, ArchDescriptionDB>();

        /// <summary>
        /// Data sources per key built as DB.ToString() plus MnameObject.ToString(); they persist
        /// across ticks, and Set disposes the session of any key that the new configuration no
        /// longer lists.
        /// </summary>
        private Dictionary<String, IDataSource> iDS = new Dictionary<string, IDataSource>();

        /// <summary>
        /// Rendered database graphs indexed by the configuration's Type; GetGraphDB serves a copy
        /// of DefaultGraphBMP for a null slot.
        /// </summary>
        private Bitmap[] GraphDBDataArray = new Bitmap[10] { null, null, null, null, null, null, null, null, null, null };

        /// <summary>
        /// Default BMP
        /// </summary>
        private Bitmap DefaultGraphBMP;

        /// <summary>
        /// Countdown for the database section of tmr_Elapsed: it runs when this is 0 or less and
        /// resets it to 2, so it runs on ticks 1, 4, 7 and so on, every third tick.
        /// </summary>
        private int refreshDB = 0;

        /// <summary>
        /// Default images are drawn first so GetActDataBitmap, GetGraph and GetGraphDB have a
        /// fallback to clone before any timer tick has run.
        /// </summary>
        public GadgetsServicePlugin()
        {
            DrawDefBitmaps();

            //0	Color.Red
            clr.Add(Color.Red);
            //1	Color.Blue
            clr.Add(Color.Blue);
            //2	Color.Lime
            clr.Add(Color.Lime);
            //3	Color.Purple
            clr.Add(Color.Purple);
            //4	Color.Aqua
            clr.Add(Color.Aqua);
            //5	Color.BurlyWood
            clr.Add(Color.BurlyWood);
            //6	Color.Coral
            clr.Add(Color.Coral);
            //7	Color.Crimson	
            clr.Add(Color.Crimson);
            //8	Color.DarkGray
            clr.Add(Color.DarkGray);
            //9	Color.DarkOrange
            clr.Add(Color.DarkOrange);
            //10	Color.DarkViolet
            clr.Add(Color.DarkViolet);
            //11	Color.ForestGreen
            clr.Add(Color.ForestGreen);
            //12	Color.Azure
            clr.Add(Color.Azure);
            //13	Color.DarkOliveGreen
            clr.Add(Color.DarkOliveGreen);
            //14	Color.HotPink
            clr.Add(Color.HotPink);
            //15	Color.Indigo
            clr.Add(Color.Indigo);
            //16	Color.MediumBlue
            clr.Add(Color.MediumBlue);
        }

        /// <summary>
        /// Starts the listener thread and the timer unless the loop flag is already set; the wait
        /// loop polls a previous thread every 5 ms, and after about 5000 polls (at least 25 s)
        /// aborts it and returns false without starting anything.
        /// </summary>
        public bool Start()
        {
            try
            {
                if (!KeepListening)
                {
                    int c = 0;
                    if (WorkingThread != null)
                        while (WorkingThread.IsAlive)
                        {
                            c++;
                            Thread.Sleep(5);
                            if (c > 5000)
                            {
                                WorkingThread.Abort();
                                return false;
                            }
                        }
                    // A background thread does not keep the process alive on exit.
                    WorkingThread = new Thread(new ThreadStart(Listening));
                    WorkingThread.IsBackground = true;
                    WorkingThread.Start();
                    lock (ZamekTimer)
                    {
                        // With AutoReset false the timer fires once; tmr_Elapsed re-enables it at
                        // its end, so ticks never overlap and the real period is the interval plus
                        // the time the tick's work takes.
                        tmr.AutoReset = false;
                        tmr.Interval = interval;
                        // Removing the handler before adding it keeps exactly one subscription
                        // when Start runs more than once, because removing a handler that is not
                        // subscribed does nothing.
                        tmr.Elapsed -= new System.Timers.ElapsedEventHandler(tmr_Elapsed);
                        tmr.Elapsed += new System.Timers.ElapsedEventHandler(tmr_Elapsed);
                        tmr.Enabled = true;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                ServiceLog.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// One tick refreshes live data before drawing graphs and panels, and each part has its own
        /// try so a failure in one still lets the others run; the outer try covers the database
        /// section and CleanDataDB.
        /// </summary>
        private void tmr_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                #region Gadgety Live
                try
                {
                    // RefreshData runs before DrawGraphByCfg so the graphs read the values fetched
                    // on this tick.
                    RefreshData();
                    DrawGraphByCfg();
                }
                catch (Exception ex)
                {
                    ServiceLog.Error(ex);
                }

                #region DrawActDataBitmapByCfg
                try
                {
                    DrawActDataBitmapByCfg();
                }
                catch (Exception ex)
                {
                    ServiceLog.Error(ex);
                }
                #endregion
                #endregion
                #region Gadgety DB
                // Every third tick the database graphs are reloaded and redrawn, then the loaded
                // rows are disposed.
                if (refreshDB <= 0)
                {
                    refreshDB = 2;
                    try
                    {
                        RefreshDataDB();
                        DrawGraphDBByCfg();
                    }
                    catch (Exception ex)
                    {
                        ServiceLog.Error(ex);
                    }

                    // CleanDataDB sits outside the inner try, so the collections loaded by
                    // RefreshDataDB are disposed even when loading or drawing threw.
                    CleanDataDB();
                }
                else refreshDB--;
                #endregion
            }
            catch (Exception ex)
            {
                ServiceLog.Error(ex);
            }

            // The timer rearms only while the listener loop runs; after Stop, or after Listening
            // gives up on repeated errors, this tick is the last one.
            tmr.Enabled = KeepListening;
        }

        #region Get Data
        /// <summary>
        /// Gathers the distinct device IDs named by any graph or panel slot under the settings
        /// lock, then asks for each device's data outside the lock; for example slots naming
        /// devices 3, 5 and 5 give two calls, for 3 and 5.
        /// </summary>
        private void RefreshData()
        {
            if (Main == null) return;
            if (Main.ActData == null) return;
            if (Main.DevList == null) return;

            List<int> idlist = new List<int>();

            lock (ZamekSetting)
            {
                if (GraphConfig != null)
                    foreach (Gadget_GraphConfig k in GraphConfig)
                        if (k != null && k.List != null)
                            foreach (AlarmDev ad in k.List)
                                if (!idlist.Contains(ad.DevID))
                                    idlist.Add(ad.DevID);

                if (ActDataConfig != null)
                    foreach (Gadget_ActDataConfig k in ActDataConfig)
                        if (k != null && k.List != null)
                            foreach (AlarmDev ad in k.List)
                                if (!idlist.Contains(ad.DevID))
                                    idlist.Add(ad.DevID);
            }

            // The values this call returns are not kept here; the draw methods request the data
            // again when they render.
            foreach (int k in idlist)
                Main.ActData.GetData(k, interval);
        }

        #endregion

        /// <summary>
        /// Runs on WorkingThread: each pass makes sure a listener exists and is listening, blocks
        /// for one request, writes the response and resets the error counters; exceptions are
        /// sorted by kind with a wait and a limit for each.
        /// </summary>
        private void Listening()
        {
            Counter++;
            KeepListening = true;
            // Brings the address in line with the current port before the first listener is
            // created.
            InitializeListenerAdress();

            while (KeepListening)
            {
                try
                {
                    if (listener == null)
                    {
                        ServiceLog.Info("Creating HTTP Listener");
                        listener = new System.Net.HttpListener();
                        ServiceLog.Info("Adding Listener Prefixes");
                        ServiceLog.Info("Adding adress: " + address);
                        listener.Prefixes.Add(address);
                        ServiceLog.Info("Starting Listener");
                        listener.Start();
                    }
                    else
                    {
                        // A listener made in the ObjectDisposedException branch has no prefix and
                        // is not started, so this branch adds the prefix and the next check starts
                        // it.
                        if (listener.Prefixes == null || listener.Prefixes.Count <= 0)
                        {
                            ServiceLog.Info("Adding Listener new Prefixes");
                            listener.Prefixes.Add(address);
                        }
                        if (!listener.IsListening)
                        {
                            ServiceLog.Info("Starting stopped listener");
                            listener.Start();
                        }
                    }

                    // Blocks until a request arrives; Stop closes the listener, which makes this
                    // throw so the loop can see KeepListening is false.
                    HttpListenerContext ctx = listener.GetContext();
                    HttpListenerRequest request = ctx.Request;
                    if (request == null) continue;
                    if (request.Url == null) continue;

                    try
                    {
                        // The stream is null when ProcessRequestFromGadget threw and empty for
                        // action or unknown paths; in both cases nothing is written and disposing
                        // the response sends it with no body.
                        using (MemoryStream ms = ProcessRequestFromGadget(request.Url.AbsolutePath, ctx))
                        {
                            using (HttpListenerResponse resp = ctx.Response)
                            {
                                try
                                {
                                    if (ms != null && ms.Length > 0)
                                    {
                                        ms.Position = 0;
                                        ms.WriteTo(resp.OutputStream);
                                    }
                                }
                                catch (Exception) { }
                            }
                        }
                    }
                    catch (Exception) { }

                    // Reached only after a request was served, so the counters measure failures in
                    // a row rather than totals.
                    ResetErrorCounters();
                }

                catch (HttpListenerException ex)
                {
                    // Error code 995 is logged as the listener having stopped, which is how
                    // GetContext ends after Stop closes it; the loop then checks KeepListening.
                    if (ex.ErrorCode == 995) ServiceLog.Debug("HTTPListener stopped");
                    else if (ex.ErrorCode == 5)
                    {
                        ServiceLog.Error(string.Format("{0}. {1}", ex.Message, "Check your permissions"));
                        if (ErrorCounter_AccessDenied >= 20)
                        {
                            KeepListening = false;
                            ServiceLog.Error(string.Format("Failed to establish httplistener {0}x in row. Gadget service will be disabled now", ErrorCounter_AccessDenied));
                            return;
                        }
                        ErrorCounter_AccessDenied++;
                        Thread.Sleep(60000);
                        listener = null;
                    }
                    else ServiceLog.Error(ex);
                }
                catch (System.PlatformNotSupportedException ex)
                {
                    ServiceLog.Error(ex.Message);
                    KeepListening = false;
                    return;
                }
                catch (ObjectDisposedException ex)
                {
                    ServiceLog.Error(ex);
                    if (ErrorCounter_ObjectDisposed >= 30)
                    {
                        KeepListening = false;
                        ServiceLog.Error(string.Format("Unresolvable error with httplistener occured {0}x in row. Gadget service will be disabled now", ErrorCounter_ObjectDisposed));
                        return;
                    }
                    ErrorCounter_ObjectDisposed++;
                    Thread.Sleep(5000);
                    listener = new HttpListener();
                }
                catch (Exception ex)
                {
                    ServiceLog.Error(ex);
                    if (ErrorCounter_Exception >= 20)
                    {
                        KeepListening = false;
                        ServiceLog.Error(string.Format("Unsupported exception in httplistener occured {0}x in row. Gadget service will be disabled now", ErrorCounter_Exception));
                        return;
                    }
                    ErrorCounter_Exception++;
                    Thread.Sleep(20000);
                    try {
                        listener.Abort();
                        listener = null; }
                    catch { listener = null; }
                }
            }

            // After the loop the listener is closed and cleared, so a later Start runs Listening
            // with a freshly created listener; any exception here is only logged.
            try
            {
                listener.Close();
                listener = null;
            }
            catch (Exception ex)
            {
                listener = null;
                ServiceLog.Error(ex);
            }
        }

        /// <summary>
        /// Maps an exact request path to a freshly cloned bitmap, encodes it as PNG into a new
        /// stream and disposes the clone; action paths start a program and return an empty stream,
        /// unknown paths are logged and return an empty stream, and any exception returns null.
        /// </summary>
        private MemoryStream ProcessRequestFromGadget(string request, HttpListenerContext context)
        {
            try
            {
                Bitmap b = null;
                MemoryStream ms = new MemoryStream();

                switch (request)
                {
                    #region Graph
                    #region REQ_GraphData0PNG
                    case REQ_GraphData0PNG:
                        b = GetGraph(0);
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_GraphData1PNG
                    case REQ_GraphData1PNG:
                        b = GetGraph(1);
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_GraphData2PNG
                    case REQ_GraphData2PNG:
                        b = GetGraph(2);
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_GraphData3PNG
                    case REQ_GraphData3PNG:
                        b = GetGraph(3);
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_GraphData4PNG
                    case REQ_GraphData4PNG:
                        b = GetGraph(4);
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_GraphData5PNG
                    case REQ_GraphData5PNG:
                        b = GetGraph(5);
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_GraphData6PNG
                    case REQ_GraphData6PNG:
                        b = GetGraph(6);
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_GraphData7PNG
                    case REQ_GraphData7PNG:
                        b = GetGraph(7);
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_GraphData8PNG
                    case REQ_GraphData8PNG:
                        b = GetGraph(8);
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_GraphData9PNG
                    case REQ_GraphData9PNG:
                        b = GetGraph(9);
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #endregion

                    #region GraphDB
                    #region REQ_GraphDataDB0PNG
                    case REQ_GraphDataDB0PNG:
                        b = GetGraphDB(0);
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_GraphDataDB1PNG
                    case REQ_GraphDataDB1PNG:
                        b = GetGraphDB(1);
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_GraphDataDB2PNG
                    case REQ_GraphDataDB2PNG:
                        b = GetGraphDB(2);
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_GraphDataDB3PNG
                    case REQ_GraphDataDB3PNG:
                        b = GetGraphDB(3);
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_GraphDataDB4PNG
                    case REQ_GraphDataDB4PNG:
                        b = GetGraphDB(4);
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_GraphDataDB5PNG
                    case REQ_GraphDataDB5PNG:
                        b = GetGraphDB(5);
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_GraphDataDB6PNG
                    case REQ_GraphDataDB6PNG:
                        b = GetGraphDB(6);
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_GraphDataDB7PNG
                    case REQ_GraphDataDB7PNG:
                        b = GetGraphDB(7);
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_GraphDataDB8PNG
                    case REQ_GraphDataDB8PNG:
                        b = GetGraphDB(8);
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_GraphDataDB9PNG
                    case REQ_GraphDataDB9PNG:
                        b = GetGraphDB(9);
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                   #endregion

                    #region ActData
                    #region REQ_ActData0PNG
                    case REQ_ActData0PNG:
                        b = GetActDataBitmap(0); // vraci jen PNG
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_ActData1PNG
                    case REQ_ActData1PNG:
                        b = GetActDataBitmap(1); // vraci jen PNG
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_ActData2PNG
                    case REQ_ActData2PNG:
                        b = GetActDataBitmap(2); // vraci jen PNG
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_ActData3PNG
                    case REQ_ActData3PNG:
                        b = GetActDataBitmap(3); // vraci jen PNG
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_ActData4PNG
                    case REQ_ActData4PNG:
                        b = GetActDataBitmap(4); // vraci jen PNG
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_ActData5PNG
                    case REQ_ActData5PNG:
                        b = GetActDataBitmap(5); // vraci jen PNG
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_ActData6PNG
                    case REQ_ActData6PNG:
                        b = GetActDataBitmap(6); // vraci jen PNG
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_ActData7PNG
                    case REQ_ActData7PNG:
                        b = GetActDataBitmap(7); // vraci jen PNG
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_ActData8PNG
                    case REQ_ActData8PNG:
                        b = GetActDataBitmap(8); // vraci jen PNG
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #region REQ_ActData9PNG
                    case REQ_ActData9PNG:
                        b = GetActDataBitmap(9); // vraci jen PNG
                        b.Save(ms, ImageFormat.Png);
                        break;
                    #endregion
                    #endregion

                    #region Aktions
                    #region REQ_EO
                    // The switch compares whole paths, so the short action path matches only
                    // itself and is not a prefix match for the two longer ones.
                    case REQ_EO:
                        RunApp(0);
                        break;
                    #endregion
                    #region REQ_ED
                    case REQ_ED:
                        RunApp(1);
                        break;
                    #endregion
                    #region REQ_E
                    case REQ_E:
                        RunApp(2);
                        break;
                    #endregion
                    #endregion
                    // An unknown path, including slot numbers with no case, leaves the stream
                    // empty, so the client gets an empty response.
                    default:
                        ServiceLog.Debug("Unsupported request: " + request);
                        break;
                }
                // The image is a copy made for this request.
                if (b != null) b.Dispose();
                return ms;
            }
            catch (Exception ex)
            {
                ServiceLog.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Maps code 0, 1 or 2 to an executable name in the application's base directory and hands
        /// its path to ProcessAsUser.Launch if the file exists; any other code returns without
        /// action and a missing file is only logged.
        /// </summary>
        private void RunApp(int p)
        {
            try
            {
                string path = AppDomain.CurrentDomain.BaseDirectory;
                string exe = string.Empty;
                switch (p)
                {
                    case 0:
                        exe = "ENVIS.Online Client.exe";
                        break;
                    case 1:
                        exe = "ENVIS.Daq.exe";
                        break;
                    case 2:
                        exe = "ENVIS.exe";
                        break;
                    default:
                        return;
                }
                // The path is a plain concatenation, so it relies on BaseDirectory ending with a
                // directory separator.
                if (System.IO.File.Exists(path + exe))
                {
                    ProcessAsUser.Launch(path + exe);
                    ServiceLog.Debug("Starting App: " + path + exe);
                }
                else
                    ServiceLog.Debug("App not found: " + path + exe);
            }
            catch (Exception ex)
            {
                ServiceLog.Error(ex);
            }
        }

        /// <summary>
        /// Clears the loop flag first so Listening exits, closes the listener to unblock
        /// GetContext, then polls the thread every 10 ms; after about 500 polls (at least 5 s) it
        /// aborts the listener and the thread and returns false without stopping the timer. If
        /// Start never ran, WorkingThread is null, the outer catch logs it and Stop returns false.
        /// </summary>
        public bool Stop()
        {
            try
            {
                KeepListening = false;
                try
                {
                    // Closing is the step that unblocks GetContext; an exception here, such as
                    // when the listener is null, is ignored so the wait still runs.
                    listener.Close();
                }
                catch { }
                int c = 0;
                while (WorkingThread.IsAlive)
                {
                    c++;
                    Thread.Sleep(10);
                    if (c > 500)
                    {
                        listener.Abort();
                        listener = null;
                        WorkingThread.Abort();
                        return false;
                    }
                }
                lock (ZamekTimer)
                {
                    // Stopping the timer here ends the next pending tick; a tick already running
                    // finishes and, seeing KeepListening false, does not rearm.
                    tmr.Stop();
                }
                return true;
            }
            catch (Exception ex)
            {
                ServiceLog.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Replaces all three configuration arrays with the message's arrays by reference; a null
        /// or empty array becomes ten empty slots. Data sources whose key no longer appears are
        /// disposed and dropped, then ChangePort may restart the listener, all under the settings
        /// lock, and Save writes the result.
        /// </summary>
        public void Set(Msg Mes)
        {
            if (Mes == null) return;
            if (Mes.bd == null) return;
            lock (ZamekSetting)
            {
                if (Mes.bd.Gadget_GraphConfigArray == null || Mes.bd.Gadget_GraphConfigArray.Length == 0)
                    GraphConfig = new Gadget_GraphConfig[10];
                else
                {
                    GraphConfig = Mes.bd.Gadget_GraphConfigArray;
                }
                #region GraphConfigDB
                if (Mes.bd.Gadget_GraphConfigDBArray==null || Mes.bd.Gadget_GraphConfigDBArray.Length==0)
                    GraphConfigDB = new Gadget_GraphConfigDB[10];
                else
                {
                    //Smazat existujicich DataSourcu, ktere neexistuji v novem nastaveni
                    Dictionary<string,ToDB> newSourceKeys=new Dictionary<string,ToDB>();
                    // Builds the set of source keys in the new database configuration; only the
                    // presence of a key is read below, the ToDB values are not.
                    foreach (Gadget_GraphConfigDB key in Mes.bd.Gadget_GraphConfigDBArray)
                    {
                        if (key == null) continue;
                        if (key.List == null) continue;
                        foreach (Gadget_GraphConfigDB_Descr descr in key.List)
                        {
                            if (descr == null) continue;
                            // This key must be built exactly as RefreshDataDB builds it, or a
                            // source that is still configured would be disposed here and recreated
                            // on the next database tick.
                            string Name=descr.DB.ToString() + descr.MnameObject.ToString();
                            if(!newSourceKeys.ContainsKey(Name))
                            {
                                newSourceKeys.Add(Name,null);
                                newSourceKeys[Name]=new ToDB(descr.DB.SQLServerName,descr.DB.DBName,descr.DB.UserID,descr.DB.PasswordD);
                            }
                        }
                    }
                    if(iDS!=null && iDS.Keys!=null && iDS.Keys.Count >0)
                    {
                        List<string> classlist=new List<string>();
                        // The keys are copied to a list first because removing from iDS while
                        // enumerating its key collection would throw.
                        classlist.AddRange(iDS.Keys);
                        for(int i=0;i<classlist.Count;i++)
                        {
                            if(!newSourceKeys.ContainsKey(classlist[i]))
                            {
                                if (iDS[classlist[i]] != null && iDS[classlist[i]].DefaultSession != null)
                                    iDS[classlist[i]].DefaultSession.Dispose();
                                iDS.Remove(classlist[i]);
                            }
                        }
                    }
                    GraphConfigDB = Mes.bd.Gadget_GraphConfigDBArray;
                }
                #endregion
                if (Mes.bd.Gadget_ActDataConfigArray == null || Mes.bd.Gadget_ActDataConfigArray.Length == 0)
                    ActDataConfig = new Gadget_ActDataConfig[10];
                else
                {
                    ActDataConfig = Mes.bd.Gadget_ActDataConfigArray;
                }
                ChangePort(Mes);
            }
            Save();
        }

        private void InitializeListenerAdress()
        {
            // Replaces a colon, one to five digits and a slash with the current port; for port
            // 9000, ":8080/" becomes ":9000/", while "http:" is left alone because at least one
            // digit must follow the colon.
            address = Regex.Replace(address, "[:][0-9]{1,5}[\\/]", ":" + port.ToString() + "/");
        }

        /// <summary>
        /// Applies the message's port, with 0 meaning 8080; when it differs from the current one it
        /// rewrites the address, restarts the listener with a 100 ms pause between Stop and Start,
        /// and saves. An unchanged port does nothing.
        /// </summary>
        public void ChangePort(Msg Mes)
        {
            if (Mes == null) return;
            if (Mes.bd == null) return;
            if (Mes.bd.GadgetConfig == null) return;
            ushort p = Mes.bd.GadgetConfig.Port == 0 ? (ushort)8080 : Mes.bd.GadgetConfig.Port;
            if (port != p)
            {
                port = p;
                InitializeListenerAdress();
                ServiceLog.Debug("Listener port changed, Restarting Listener....");
                Stop();
                Thread.Sleep(100);
                Start();
                Save();
            }
        }
        /// <summary>
        /// Installs a stored configuration: null gives ten empty slots of each kind with the
        /// current port. Arrays of up to ten entries are copied into fresh ten-slot arrays, and
        /// longer ones are kept as they are; graph and panel entries are re-resolved by URL and a
        /// slot left with no entries becomes null, while database slots are copied unchecked. Port
        /// 0 becomes 8080 without restarting the listener, and the result is saved.
        /// </summary>
        public void LoadFromStructure(GadgetConfig gg)
        {
            if (gg == null) gg = new GadgetConfig(new Gadget_GraphConfig[] { null, null, null, null, null, null, null, null, null, null },
                                                            new Gadget_ActDataConfig[] { null, null, null, null, null, null, null, null, null, null },
                                                            new Gadget_GraphConfigDB[] { null, null, null, null, null, null, null, null, null, null },
                                                             port);
            else
            {
                if (gg.GraphConfig == null) gg.GraphConfig = new Gadget_GraphConfig[] { null, null, null, null, null, null, null, null, null, null };
                // For example, a three-entry array [slot with no entries, null, B] becomes [null,
                // null, B] followed by seven nulls, with B's entries given current device IDs.
                if (gg.GraphConfig.Length <= 10)
                {
                    Gadget_GraphConfig[] GG = new Gadget_GraphConfig[] { null, null, null, null, null, null, null, null, null, null };
                    for (int i = 0; i < gg.GraphConfig.Length; i++)
                        if (gg.GraphConfig[i] != null)
                        {
                            ReasignInstruments(gg.GraphConfig[i].List);
                            GG[i] = gg.GraphConfig[i];
                            if (gg.GraphConfig[i].List == null || gg.GraphConfig[i].List.Count == 0) GG[i] = null;
                        }
                    gg.GraphConfig = GG;
                }

                if (gg.ActDataConfig == null) gg.ActDataConfig = new Gadget_ActDataConfig[] { null, null, null, null, null, null, null, null, null, null };
                if (gg.ActDataConfig.Length <= 10)
                {
                    Gadget_ActDataConfig[] aDC = new Gadget_ActDataConfig[] { null, null, null, null, null, null, null, null, null, null };
                    for (int i = 0; i < gg.ActDataConfig.Length; i++)
                        if (gg.ActDataConfig[i] != null)
                        {
                            ReasignInstruments(gg.ActDataConfig[i].List);
                            aDC[i] = gg.ActDataConfig[i];
                            if (gg.ActDataConfig[i].List == null || gg.ActDataConfig[i].List.Count == 0) aDC[i] = null;
                        }
                    gg.ActDataConfig = aDC;
                }
                #region GraphConfigDB
                if (gg.GraphConfigDB == null)
                    gg.GraphConfigDB = new Gadget_GraphConfigDB[] { null, null, null, null, null, null, null, null, null, null };
                if (gg.GraphConfigDB.Length <= 10)
                {
                    Gadget_GraphConfigDB[] GG = new Gadget_GraphConfigDB[] { null, null, null, null, null, null, null, null, null, null };
                    for (int i = 0; i < gg.GraphConfigDB.Length; i++)
                        GG[i] = gg.GraphConfigDB[i];
                    gg.GraphConfigDB = GG;
                }
                #endregion
            }
            lock (ZamekSetting)
            {
                port = gg.Port == 0 ? (ushort)8080 : gg.Port;
                GraphConfig = gg.GraphConfig;
                ActDataConfig = gg.ActDataConfig;
                GraphConfigDB = gg.GraphConfigDB;
                // Resolves device IDs again across every slot, which also covers arrays longer
                // than ten that skipped the per-slot step above.
                AsignToCorrectDevNumber();

            }
            Save();
        }

        /// <summary>
        /// Looks up each entry's URL in the device list; ID 0 means no known device, so the entry
        /// is removed and the index stays put to check the one that moved into its place. For
        /// example [a→7, b→0, c→4] becomes [a with 7, c with 4].
        /// </summary>
        private void ReasignInstruments(List<AlarmDev> list)
        {
            if (list == null) return;
            if (list.Count <= 0) return;
            int i = 0;
            while (i < list.Count)
            {
                int k = Main.DevList.GetDevID(list[i].DevUrl);
                if (k == 0) list.RemoveAt(i);
                else
                {
                    list[i].DevID = k;
                    i++;
                }
            }
        }

        /// <summary>
        /// Points every graph and panel entry that isSameDevice matches with oldurl at newurl and
        /// the ID the device list gives for it, then saves; returns false only when an exception
        /// was logged. Database slots are not touched.
        /// </summary>
        public bool AsignToNewDevice(DeviceUrl oldurl, DeviceUrl newurl)
        {
            try
            {
                lock (ZamekSetting)
                {
                    int num = 0;

                    #region GraphConfig
                    num = 0;
                    if (GraphConfig != null)
                        for (int j = 0; j < GraphConfig.Length; j++)
                            if (GraphConfig[j] != null)
                                if (GraphConfig[j].List != null)
                                {
                                    while (num < GraphConfig[j].List.Count)
                                    {
                                        if (new KMB.Communication.DeviceUrl(GraphConfig[j].List[num].DevUrl).isSameDevice(oldurl))
                                        {
                                            int newid = Main.DevList.GetDevID(newurl.UrlString);
                                            GraphConfig[j].List[num].DevID = newid;
                                            GraphConfig[j].List[num].DevUrl = newurl.UrlString;
                                        }
                                        num++;
                                    }
                                    num = 0;
                                }
                    #endregion
                    #region ActDataConfig
                    num = 0;
                    if (ActDataConfig != null)
                        for (int j = 0; j < ActDataConfig.Length; j++)
                            if (ActDataConfig[j] != null)
                                if (ActDataConfig[j].List != null)
                                {
                                    while (num < ActDataConfig[j].List.Count)
                                    {
                                        if (new KMB.Communication.DeviceUrl(ActDataConfig[j].List[num].DevUrl).isSameDevice(oldurl))
                                        {
                                            int newid = Main.DevList.GetDevID(newurl.UrlString);
                                            ActDataConfig[j].List[num].DevID = newid;
                                            ActDataConfig[j].List[num].DevUrl = newurl.UrlString;
                                        }
                                        num++;
                                    }
                                    num = 0;
                                }
                    #endregion
                }
                Save();
                return true;
            }
            catch (Exception ex)
            {
                ServiceLog.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Same pass as ReasignInstruments but over every graph and panel slot: RemoveAt(i--) steps
        /// back so the entry shifted into position i is checked next. Slots left with no entries
        /// stay non-null here.
        /// </summary>
        private void AsignToCorrectDevNumber()
        {
            lock (ZamekSetting)
            {
                if (GraphConfig != null)
                    for (int s = 0; s < GraphConfig.Length; s++)
                        if (GraphConfig[s] != null && GraphConfig[s].List != null)
                            for (int i = 0; i < GraphConfig[s].List.Count; i++)
                            {
                                int k = Main.DevList.GetDevID(GraphConfig[s].List[i].DevUrl);
                                if (k == 0) GraphConfig[s].List.RemoveAt(i--);
                                else GraphConfig[s].List[i].DevID = k;
                            }
                if (ActDataConfig != null)
                    for (int s = 0; s < ActDataConfig.Length; s++)
                        if (ActDataConfig[s] != null && ActDataConfig[s].List != null)
                            for (int i = 0; i < ActDataConfig[s].List.Count; i++)
                            {
                                int k = Main.DevList.GetDevID(ActDataConfig[s].List[i].DevUrl);
                                if (k == 0) ActDataConfig[s].List.RemoveAt(i--);
                                else ActDataConfig[s].List[i].DevID = k;
                            }
            }
        }

        /// <summary>
        /// Reads GadgetConfig.xml from the config folder with DTD processing prohibited and passes
        /// the result to LoadFromStructure, which also saves it back; a missing file changes
        /// nothing, and the "loaded" message is logged even after an error.
        /// </summary>
        public void Load()
        {
            try
            {
                if (System.IO.File.Exists(string.Format(@"{0}GadgetConfig.xml", Main.ConfigsFolderName)))
                {
                    XmlSerializer XS = new XmlSerializer(typeof(GadgetConfig));
                    GadgetConfig u;
                    using (TextReader rd = new StreamReader(string.Format(@"{0}GadgetConfig.xml", Main.ConfigsFolderName)))
                    using (System.Xml.XmlReader xr = System.Xml.XmlReader.Create(rd, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit }))
                    {
                        u = (GadgetConfig)XS.Deserialize(xr);
                    }
                    LoadFromStructure(u);
                }
            }
            catch (InvalidOperationException ex)
            {
                ServiceLog.Error("Wrong format of GadgetConfig.xml", ex);
            }
            catch (IOException ex)
            {
                ServiceLog.Error("GadgetConfig.xml read error", ex);
            }
            catch (Exception ex)
            {
                ServiceLog.Fatal("Unsuported exception", ex);
            }
            ServiceLog.Info("List of GadgetConfig loaded");
        }

        /// <summary>
        /// Writes the current three arrays and port to GadgetConfig.xml as UTF-16, replacing the
        /// old file and creating the folder if needed; holding the settings lock keeps the arrays
        /// from being swapped while they are serialized. Errors are only logged.
        /// </summary>
        public void Save()
        {
            lock (ZamekSetting)
            {
                try
                {
                    XmlSerializer XS = new XmlSerializer(typeof(GadgetConfig));
                    GadgetConfig GC = new GadgetConfig(GraphConfig, ActDataConfig, GraphConfigDB, port);

                    Main.CheckAndCreateFolder(Main.ConfigsFolderName);
                    using (StreamWriter w = new StreamWriter(string.Format(@"{0}GadgetConfig.xml", Main.ConfigsFolderName), false, Encoding.Unicode))
                    {
                        XS.Serialize(w, GC);
                        w.Flush();
                    }
                    ServiceLog.Info("List of operations saved");
                }
                catch (IOException ex)
                {
                    ServiceLog.Error("Error while saving list of loops" + ex);
                }
                catch (Exception ex)
                {
                    ServiceLog.Fatal("Unsuported exception", ex);
                }
            }
        }
        /// <summary>
        /// Draws the two 300 by 200 fallback images that every getter clones when its slot is
        /// empty; an exception is swallowed, leaving whichever image was not finished null.
        /// </summary>
        private void DrawDefBitmaps()
        {
            try
            {
                #region Graph
                DefaultGraphBMP = new Bitmap(300, 200);
                Graphics g = Graphics.FromImage(DefaultGraphBMP);

                using (SolidBrush solidBrush2 = new SolidBrush(Default_bkg))
                {
                    g.FillRectangle(solidBrush2, 0, 0, 300, 200);
                    g.DrawRectangle(new Pen(Default_lns, 1), 5, 5, 290, 190);
                    g.DrawString("No Data for Graph", new System.Drawing.Font("Arial", 16), Brushes.White, 60, 90);
                }

                #endregion
                #region ActData
                DefaultActDataBMP = new Bitmap(300, 200);
                g = Graphics.FromImage(DefaultActDataBMP);

                using (SolidBrush backgroundBrush = new SolidBrush(DefaultAct_bkg))
                using (SolidBrush solidBrush2 = new SolidBrush(DefaultAct_lns))
                {
                    g.FillRectangle(backgroundBrush, 0, 0, 300, 200);
                    g.DrawString("No Actual Data", new System.Drawing.Font("Arial", 16), solidBrush2, 70, 90);
                }

                #endregion


            }
            catch
            {
            }
        }
        #region Get ActData
        /// <summary>
        /// Returns the live array, not a copy: edits to its entries made later by AsignToNewDevice
        /// or RemoveByID show through, while a later Set or RemoveAll installs a new array the
        /// caller does not see.
        /// </summary>
        public Gadget_ActDataConfig[] GetActDataConfig()
        {
            Gadget_ActDataConfig[] r = null;
            lock(ZamekSetting) r = ActDataConfig;
            return r;

        }
        /// <summary>
        /// Vrati Bitmapu podle poradoveho cisla, pokud cislo nemá přiřazenou bitmapu, vrati se default
        /// </summary>
        public Bitmap GetActDataBitmap(int type)
        {
            Bitmap r = null;
            #region v service
            // Each request gets a copy of its slot's image, or of the default when the slot has
            // none, so the timer can replace the shared images while the copy is saved.
            lock (ZamekSetting)
            {
                if (ActDataArray[type] == null)
                    r = (Bitmap)DefaultActDataBMP.Clone();
                else r = (Bitmap)ActDataArray[type].Clone();
            }
            #endregion
            return r;
        }

        /// <summary>
        /// For each non-null slot, one with no entries clears the image at its own index i, while
        /// one with entries is drawn into the image at the index given by its Type; the two indexes
        /// agree only when Type equals the slot's position.
        /// </summary>
        private void DrawActDataBitmapByCfg()
        {
            for (int i = 0; i < ActDataConfig.Length; i++)
                if (ActDataConfig[i] != null)
                {
                    #region odstraneni obrazku, pokud je list prazdny
                    if (ActDataConfig[i].List == null || ActDataConfig[i].List.Count <= 0)
                    {
                        ActDataArray[i] = null;
                        continue;
                    }
                    #endregion
                    // Colours come from the stored ARGB integers; a value of 0 converts to an
                    // empty colour, which DrawActDataBitmap replaces with the panel defaults.
                    DrawActDataBitmap(ActDataConfig[i].Reload, ActDataConfig[i].List, ActDataWidth, ActDataHeight,
                                        ActDataConfig[i].Type, Color.FromArgb(ActDataConfig[i].Color_BackgroundInt), Color.FromArgb(ActDataConfig[i].Color_LinesInt));
                }
        }
        /// <summary>
        /// vykresli jen jeden obrazek. 
        /// </summary>
        private void DrawActDataBitmap(int reload, List<AlarmDev> alarmdev, float width, float height,int typeID,Color bkg,Color lns)
        {
            try
            {
                if (lns.IsEmpty || lns.ToArgb() == 0) lns = DefaultAct_lns;
                if (bkg.IsEmpty || bkg.ToArgb() == 0) bkg = DefaultAct_bkg;

                // Each channel is reduced by 15 and floored at 0; the default background (117,
                // 144, 22) becomes (102, 129, 7), and a channel of 10 becomes 0. The result is
                // fully opaque.
                Color innerShade=Color.FromArgb( bkg.R - 15 > 0 ? bkg.R - 15 : 0, bkg.G - 15 > 0 ? bkg.G - 15 : 0, bkg.B - 15 > 0 ? bkg.B - 15 : 0);

                string name = "";
                string Velicina = "";
                string Jednotka = "";
                Bitmap PocetBitmap = new Bitmap((int)ActDataWidth, (int)ActDataHeight);

                using (Graphics g = Graphics.FromImage(PocetBitmap))
                {
                    // Each value row moves the value, quantity and unit text down by rowHeight (42 px).
                    float valueY = -5;
                    float rowHeight = 42;
                    float valueX = 218;
                    float labelX = 214;
                    float quantityY = 5;
                    float unitY = 24;
                    float nameX = 8;
                    // Every entry draws its name at this same point, over the names drawn before
                    // it.
                    float nameY = 176;

                    bool paintBackground = true;

                    Dictionary<int, List<AlarmDev>> groups = GroupByDevice(alarmdev);

                    foreach (KeyValuePair<int, List<AlarmDev>> group in groups)
                    {
                        int devID = group.Key;
                        // The second argument is the entry's reload value; a null result marks
                        // every entry of the device with "-".
                        List<InfoDataMB> infoData = Main.ActData.GetData(devID, reload);
                        string valueText="";
                        InfoDataMB info=null;
                        // info and ord are declared per device group, so an entry whose value is
                        // missing keeps the ord of the entry before it, and the unit prefix
                        // follows that earlier value.
                        Int32 ord=0;

                        foreach (AlarmDev pp in group.Value)
                        {
                            if (infoData != null)
                            {
                                float f = -5;

                                info = KMB.Remoting.Structures.InfoDataMB.GetValue(infoData, pp.Data);
                                if (info == null)
                                {
                                    f = float.NaN;
                                }
                                else
                                {
                                    f = info.ActValue;
                                }
                                // The en-US culture makes the decimal separator a dot whatever the
                                // service's regional settings.
                                CultureInfo Ci = new CultureInfo("en-US");
                                // Values of a million or more are divided by a million and given
                                // an M unit prefix, values of a thousand or more are divided by a
                                // thousand with a k prefix, then decimals depend on size: below 10
                                // three places, below 100 two, below 1000 one, otherwise none. For
                                // example 12345.6 becomes "12.35" and a unit of W becomes kW; 0.5
                                // becomes "0.500".
                                if (!float.IsNaN(f) && !float.IsNegativeInfinity(f))
                                {
                                    if (Math.Abs(f) >= 1000000)
                                    {
                                        f = f / 1000000;
                                        ord = 2;
                                    }
                                    else if (Math.Abs(f) >= 1000)
                                    {
                                        f = f / 1000;
                                        ord = 1;
                                    }
                                    else ord = 0;
                                    if (Math.Abs(f) < 10)
                                    {
                                        valueText = string.Format(Ci, "{0:0.000}", f);
                                    }
                                    else if (Math.Abs(f) < 100)
                                    {
                                        valueText = string.Format(Ci, "{0:0.00}", f);
                                    }
                                    else if (Math.Abs(f) < 1000)
                                    {
                                        valueText = string.Format(Ci, "{0:0.0}", f);
                                    }
                                    else valueText = string.Format(Ci, "{0:0}", f);
                                }
                                else valueText = "- - -";
                            }
                            else valueText = "-";

                            string unit = "";
                            string quantity = "-";

                            if (info != null)
                            {
                                unit = info.Jednotka;
                                quantity = info.Velicina;
                            }
                            Velicina = quantity;
                            // A prefix is added only to a non-empty unit, so a unitless value
                            // shows no k or M even after it was scaled.
                            if (!string.IsNullOrEmpty(unit))
                            {
                                switch (ord)
                                {
                                    case 1:
                                        unit = 'k' + unit;
                                        break;
                                    case 2:
                                        unit = 'M' + unit;
                                        break;
                                    default:
                                        break;
                                }
                            }
                            Jednotka = unit;

                            name = pp.ToShortString();

                            lock (ZamekSetting)
                            {
                                // The background is filled only before the first row, so later
                                // rows do not erase the ones above them.
                                if (paintBackground)
                                {
                                    paintBackground = false;

                                    using (SolidBrush SB1 = new SolidBrush(bkg))
                                    using (SolidBrush SB2 = new SolidBrush(innerShade))
                                    {
                                        g.FillRectangle(SB1, 0, 0, 300, 200);
                                        g.FillRectangle(SB2, 6, 6, 288, 188);
                                    }
                                }

                                using (Font f1 = new Font("Arial Black", 14))
                                using (Font f2 = new Font("Arial Black", 34))
                                using (Font f3 = new Font("Arial", 11))
                                using (SolidBrush SB = new SolidBrush(lns))
                                {
                                    g.DrawString(Velicina, f1, SB, labelX, quantityY);
                                    g.DrawString(Jednotka, f1, SB, labelX, unitY);

                                    // Far alignment right-aligns the value so its right edge sits
                                    // at valueX, next to the quantity and unit column.
                                    g.DrawString(valueText, f2, SB, valueX, valueY, new System.Drawing.StringFormat
                                    {
                                        Alignment = StringAlignment.Far
                                    });

                                    valueY += rowHeight;
                                    quantityY += rowHeight;
                                    unitY += rowHeight;
                                    g.DrawString(name, f3, SB, nameX, nameY);


                                }
                                paintBackground = false;
                                #region Licence
                                // When the plugin is not licensed, a watermark at alpha 50 is
                                // drawn rotated 327 degrees; it sits inside the entry loop, so it
                                // is drawn once per entry.
                                VerifyPluginLicense vpl = new VerifyPluginLicense();
                                if (!vpl.isPluginLicensed(this.GetType()))
                                {
                                    using (Font f2 = new Font("Arial", 17f))
                                    using (Graphics gg = Graphics.FromImage(PocetBitmap))
                                    {
                                        gg.RotateTransform(327);
                                        using (SolidBrush LG = new SolidBrush(Color.FromArgb(50, lns)))
                                            gg.DrawString(EOnlineGadgets.eplug.Resources.Translation.ForEvaluationPurposesOnly, f2, LG, -80, width / 2);
                                    }
                                }
                                #endregion
                            }
                        }
                    }
                    // The swap happens under the same lock the getters clone under, so a request
                    // never clones an image that has already been disposed.
                    lock (ZamekSetting)
                    {
                        if (ActDataArray[typeID] != null)
                        {
                            ActDataArray[typeID].Dispose();
                            ActDataArray[typeID] = null;
                        }
                        ActDataArray[typeID] = PocetBitmap;
                    }

                }
            }
            catch (Exception ex)
            {
                ServiceLog.Error(ex);
            }

        }
        /// <summary>
        /// The entries by device; an entry with device ID 0 counts for the device of its URL.
        /// </summary>
        private Dictionary<int, List<AlarmDev>> GroupByDevice(List<AlarmDev> alarmdev)
        {
            Dictionary<int, List<AlarmDev>> groups = new Dictionary<int, List<AlarmDev>>();
            foreach (AlarmDev ss in alarmdev)
            {
                int id = ss.DevID;
                if (id == 0) id = Main.DevList.GetDevID(ss.DevUrl);
                if (!groups.ContainsKey(id))
                    groups.Add(id, new List<AlarmDev>());
                groups[id].Add(ss);
            }
            return groups;
        }
        /// <summary>
        /// Copies the device list's Notebook and Identify values into every graph and panel entry
        /// with this device ID; the device is looked up once, on the first matching entry, and a
        /// null value leaves the entry's field as it was.
        /// </summary>
        private void SetIdentAndNotebook(int id)
        {
            AvailableDevice DS = null;
            lock (ZamekSetting)
            {
                #region GraphConfig
                for (int i = 0; i < GraphConfig.Length; i++)
                    if (GraphConfig[i] != null)
                        if (GraphConfig[i].List != null)
                            for (int j = 0; j < GraphConfig[i].List.Count; j++)
                                if (GraphConfig[i].List[j].DevID == id)
                                {
                                    if (DS == null)
                                        DS = Main.DevList.GetSelectedDevice(id);
                                    if (DS != null)
                                    {
                                        if (DS.Notebook != null)
                                            GraphConfig[i].List[j].Notebook = DS.Notebook;
                                        if (DS.Identify != null)
                                            GraphConfig[i].List[j].Ident = DS.Identify;
                                    }
                                }
                #endregion
                #region ActDataConfig
                for (int i = 0; i < ActDataConfig.Length; i++)
                    if (ActDataConfig[i] != null)
                        if (ActDataConfig[i].List != null)
                            for (int j = 0; j < ActDataConfig[i].List.Count; j++)
                                if (ActDataConfig[i].List[j].DevID == id)
                                {
                                    if (DS == null)
                                        DS = Main.DevList.GetSelectedDevice(id);
                                    if (DS != null)
                                    {
                                        if (DS.Notebook != null)
                                            ActDataConfig[i].List[j].Notebook = DS.Notebook;
                                        if (DS.Identify != null)
                                            ActDataConfig[i].List[j].Ident = DS.Identify;
                                    }
                                }

                #endregion
            }
        }
        #endregion

        #region Get Graph
        /// <summary>
        /// Returns a clone under the settings lock so the caller can encode and dispose it while
        /// the timer replaces the slot image; a type outside 0 to 9 throws an index exception.
        /// </summary>
        public Bitmap GetGraph(int type)
        {
            Bitmap r = null;
            lock (ZamekSetting)
            {
                if (GraphDataArray[type] == null)
                {
                    r = (Bitmap)DefaultGraphBMP.Clone();
                }
                else r = (Bitmap)GraphDataArray[type].Clone();
            }
            return r;
        }
        /// <summary>
        /// Each non-null slot is drawn into the slot numbered by its Type with the fixed graph
        /// size; a slot with no entries ends up with a copy of the default graph image.
        /// </summary>
        private void DrawGraphByCfg()
        {
            foreach (Gadget_GraphConfig gc in GraphConfig)
                if (gc != null)
                {
                    DrawGraph(gc.Range, gc.List, GraphWidth, GraphHeight, gc.Type, Color.FromArgb(gc.Color_BackgroundInt), Color.FromArgb(gc.Color_LinesInt));
                }
        }

        /// <summary>
        /// Builds a ZedGraph pane with one curve per entry whose device has history, each sample
        /// giving a point at its UTC update time with the value or NaN, which breaks the line. With
        /// no curves the slot gets a copy of the default image; otherwise the pane is styled, its
        /// time axis fixed to the last range minutes, rendered, captioned and watermarked if
        /// unlicensed.
        /// </summary>
        public void DrawGraph(int range, List<AlarmDev> alarmdev, float width, float height, int type, Color bkg, Color lns)
        {
            try
            {
                string name = "Legenda";
                if (lns.IsEmpty || lns.ToArgb() == 0) lns = Default_lns;
                if (bkg.IsEmpty || bkg.ToArgb() == 0) bkg = Default_bkg;

                Color lns2 = lns;
                Color bkg2 = bkg;

                GraphPane myPane = new GraphPane(new RectangleF(0, 0, width, height), "", "", "");

                int clrC = 0;
                bool missingIdent = false;

                
                Dictionary<int, List<AlarmDev>> groups = GroupByDevice(alarmdev);

                foreach (KeyValuePair<int, List<AlarmDev>> group in groups)
                {

                    int devID = group.Key;
                    // History is fetched once per device group and shared by all entries of that
                    // device; a null or empty history adds no curve for them.
                    List<ActualDataStructure> history = Main.ActData.ActDataList(devID, range);
                    
                    foreach (AlarmDev pp in group.Value)
                    {
                        PointPairList points = new PointPairList();
                        if (history != null && history.Count>0)
                        {
                            foreach (ActualDataStructure sample in history)
                            {
                                float f = float.NaN;
                                InfoDataMB d = KMB.Remoting.Structures.InfoDataMB.GetValue(sample.ActualData, pp.Data);
                                if (d != null)
                                {
                                    f = d.ActValue;
                                    if (f != float.NaN)
                                    {
                                        // Times are converted to UTC to match the axis limits,
                                        // which are also built from UTC time.
                                        XDate x = new XDate(sample.LastUpdateTime.ToUniversalTime());
                                        points.Add(x, f);
                                    }
                                    else
                                    {
                                        XDate x = new XDate(sample.LastUpdateTime.ToUniversalTime());
                                        points.Add(x, Double.NaN);
                                    }
                                }
                                else
                                {
                                    XDate x = new XDate(sample.LastUpdateTime.ToUniversalTime());
                                    points.Add(x, Double.NaN);
                                }

                            }
                            // An entry used in a curve but lacking Notebook or Ident causes one
                            // SetIdentAndNotebook call for its device after the group, so later
                            // draws find those fields filled.
                            if (pp.Notebook == null || pp.Ident == null) missingIdent = true;
                            name = pp.ToString();
                            // clrC counts curves in this graph only, so a graph's 18th curve
                            // appends one Teal entry, and later graphs of that size reuse it.
                            if (clrC > clr.Count - 1)
                            {
                                clr.Add(Color.Teal);
                            }
                            myPane.AddCurve(name, points, clr[clrC++], SymbolType.None);
                        }
                    }
                    if (missingIdent)
                    {
                        SetIdentAndNotebook(devID);
                        missingIdent = false;
                    }
                }

                #region Save BMP
                

                // An empty pane leaves the slot with a copy of the default image and skips styling
                // and rendering.
                if (myPane.CurveList == null || myPane.CurveList.Count == 0)
                {
                    if (myPane.CurveList == null || myPane.CurveList.Count == 0)
                    {
                        lock (ZamekSetting)
                        {
                            if (GraphDataArray[type] != null)
                            {
                                GraphDataArray[type].Dispose();
                                GraphDataArray[type] = null;
                            }
                            GraphDataArray[type] = (Bitmap)DefaultGraphBMP.Clone();
                        }
                        return;
                    }
                }
                // The 1 by 1 bitmap only supplies a Graphics for AxisChange, which lays out the
                // scales before the image is rendered at full size.
                using (Bitmap bmp = new Bitmap(1, 1))
                using (Graphics g2 = Graphics.FromImage(bmp))
                {
                    #region GraphPane - Style setup
                    myPane.Fill.Color = bkg2;
                    myPane.Legend.Fill = myPane.Fill;

                    myPane.Chart.Fill = myPane.Fill;
                    myPane.Chart.Border.Color = lns2;
                    myPane.XAxis.Color = lns2;
                    myPane.XAxis.MajorGrid.Color = lns2;
                    myPane.XAxis.MinorGrid.Color = lns2;
                    myPane.XAxis.MajorTic.Color = lns2;
                    myPane.XAxis.MinorTic.Color = lns2;
                    myPane.XAxis.Scale.FontSpec.FontColor = lns2;
                    myPane.XAxis.Title.FontSpec.FontColor = lns2;
                    myPane.YAxis.Color = lns2;
                    myPane.YAxis.MajorGrid.Color = lns2;
                    myPane.YAxis.MinorGrid.Color = lns2;
                    myPane.YAxis.MajorTic.Color = lns2;
                    myPane.YAxis.MinorTic.Color = lns2;
                    myPane.YAxis.Scale.FontSpec.FontColor = lns2;
                    myPane.YAxis.Title.FontSpec.FontColor = lns2;
                    myPane.Legend.FontSpec.FontColor = lns2;
                    myPane.Margin.All = 2;
                    
                    myPane.XAxis.Type = AxisType.Date;

                    myPane.YAxis.MajorGrid.IsVisible = true;

                    // Turning off automatic limits and grace keeps the time axis exactly [now
                    // minus range minutes, now], even when the data covers less.
                    myPane.XAxis.Scale.MinAuto = false;
                    myPane.XAxis.Scale.MaxAuto = false;
                    myPane.XAxis.Scale.MaxGrace = 0.0;
                    myPane.XAxis.Scale.MinGrace = 0.0;
                    myPane.XAxis.Scale.Max = new XDate(DateTime.Now.ToUniversalTime());
                    myPane.XAxis.Scale.Min = new XDate(DateTime.Now.ToUniversalTime().AddMinutes(-range));


                    myPane.IsFontsScaled = false;
                    myPane.Legend.Border.IsVisible = false;

                    myPane.Legend.FontSpec.Size = 9;
                    myPane.XAxis.Scale.FontSpec.Size = 9;
                    myPane.XAxis.Title.FontSpec.Size = 9;
                    myPane.YAxis.Title.FontSpec.Size = 9;
                    myPane.YAxis.Scale.FontSpec.Size = 9;
                    myPane.LineType = LineType.Normal;
                    #endregion

                    // Make sure the Graph gets resized properly
                    myPane.AxisChange(g2);

                    lock (ZamekSetting)
                    {
                        if (GraphDataArray[type] != null)
                        {
                            GraphDataArray[type].Dispose();
                            GraphDataArray[type] = null;
                        }
                        // Rendered at width by height with the resolution argument 2400 and
                        // antialiasing on; the previous image was disposed just above.
                        GraphDataArray[type] = myPane.GetImage((int)width, (int)height, 2400, true);
                        string rangeText = GetTimeRangeString(range);

                        // The caption numbers slots from 1, so slot 0 reads "Act 1", followed by
                        // the range text from GetTimeRangeString.
                        string str = string.Format("Act {0} - {1}", type + 1, rangeText);
                        using (Font fn = new Font("Arial", 0.3f))
                        using (Graphics captionGraphics = Graphics.FromImage(GraphDataArray[type]))
                        using (SolidBrush SB = new SolidBrush(lns2))
                        {
                            #region Nastaveni + Text Osa X

                            captionGraphics.RotateTransform(270);
                            // After the 270-degree rotation the drawing x axis runs up the image,
                            // so an x of minus half the height, less half the measured text width
                            // scaled by 1/fn.Size, centres the caption vertically, and a y of
                            // width minus 12 places it near the right edge.
                            captionGraphics.DrawString(str, fn, SB,
                                    -(height / 2) - (MeasureString(str, fn).Width * (1 / fn.Size) / 2),
                                    width - 12
                                    );
                            #endregion
                        }
                        #region Licence
                        // Same watermark as the panels, drawn once over the finished graph while
                        // the lock is still held.
                        VerifyPluginLicense vpl = new VerifyPluginLicense();
                        if (!vpl.isPluginLicensed(this.GetType()))
                        {
                            using (Font f2 = new Font("Arial", 0.7f))
                            using (Graphics gg = Graphics.FromImage(GraphDataArray[type]))
                            {
                                gg.RotateTransform(327);
                                using (SolidBrush LG = new SolidBrush(Color.FromArgb(50, lns)))
                                    gg.DrawString(EOnlineGadgets.eplug.Resources.Translation.ForEvaluationPurposesOnly, f2, LG, -80, width / 2);
                            }
                        }
                        #endregion

                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                ServiceLog.Error(ex);
            }
        }
        /// <summary>
        /// Vrací definici grafu.
        /// </summary>
        public Gadget_GraphConfig[] GetGraphConfig()
        {
            Gadget_GraphConfig[] r = null;
            lock (ZamekSetting) r = GraphConfig;
            return r;
        }
        #endregion

        #region Get Graph from DB
        /// <summary>
        /// Clears the caches, then for each distinct source key across the database slots keeps the
        /// descriptor from the slot with the largest Range, so one load covers every graph of that
        /// key. For each key it creates the data source once, finds the object and measurement by
        /// name, loads rows for that range, thins them and stores the collection in dataDB with its
        /// archive description.
        /// </summary>
        private void RefreshDataDB()
        {
            dataDB.Clear();
            ArchiveInfodataDB.Clear();
            if (GraphConfigDB != null)
            {
                Dictionary<String, int> ranges = new Dictionary<String, int>();
                Dictionary<String, MnameObject> mnameObjects = new Dictionary<String, MnameObject>();
                Dictionary<String, ToDB> dbn = new Dictionary<string, ToDB>();
                foreach (Gadget_GraphConfigDB key in GraphConfigDB)
                {
                    if (key == null) continue;
                    if (key.List == null) continue;
                    foreach (Gadget_GraphConfigDB_Descr descr in key.List)
                    {
                        if (descr == null) continue;
                        String Name = descr.DB.ToString() + descr.MnameObject.ToString();
                        if (!ranges.ContainsKey(Name))
                        {
                            // Int32.MinValue guarantees the first descriptor seen for a key passes
                            // the Range comparison below and fills its entries.
                            ranges.Add(Name, Int32.MinValue);
                            mnameObjects.Add(Name, null);
                            dbn.Add(Name, null);
                            // A null placeholder registers the key; the data source itself is
                            // created in the loop below the first time the key is processed.
                            if (!iDS.ContainsKey(Name))
                                iDS.Add(Name, null);
                        }
                        // For example, if key K appears in slots with ranges 60 and 1440, the
                        // 1440-minute descriptor wins and the archive is read over 1440 minutes.
                        if (key.Range > ranges[Name])
                        {
                            ranges[Name] = key.Range;
                            mnameObjects[Name] = descr.MnameObject;
                            dbn[Name] = new ToDB(descr.DB.SQLServerName, descr.DB.DBName, descr.DB.UserID, descr.DB.PasswordD);
                        }

                    }
                }

                foreach (KeyValuePair<String, int> key in ranges)
                {
                    if (key.Key == null) continue;
                    // The try is per key, so a failing database or measurement skips only that
                    // key.
                    try
                    {
                        if (!dbn.ContainsKey(key.Key)) continue;
                        if (dbn[key.Key] == null) continue;
                        if (!mnameObjects.ContainsKey(key.Key)) continue;
                        if (mnameObjects[key.Key] == null) continue;

                        DBDataSource ids = null;
                        // A data source and its session are created once per key and then reused
                        // on later ticks. They are closed and dropped only when Set no longer lists
                        // the key.
                        if (iDS[key.Key] == null)
                        {
                            EDownloadResul res = EDownloadResul.otherError;
                            Session session = ENVIS.Business.ServiceBll.serviceBll.CreateSession(dbn[key.Key].SQLServerName, dbn[key.Key].DBName, dbn[key.Key].UserID, dbn[key.Key].PasswordD, ref res);

                            ids = new DBDataSource(session);
                            ids.Init(null);
                            iDS[key.Key] = ids;
                        }
                        else
                            ids = iDS[key.Key] as DBDataSource;

                        SmpObjectDB[] elements = Main.MyGetObjects(ids.DefaultSession);
                        if (elements == null) continue;

                        SmpObjectDB measObject = null;
                        SmpMeasNameDB[] measurements = null;
                        SmpMeasNameDB measurement = null;
                        foreach (SmpObjectDB element in elements)
                        {
                            if (!string.IsNullOrEmpty(element.objekt))
                                if (element.objekt == mnameObjects[key.Key].Object)
                                {
                                    measObject = element;
                                    measurements = ids.GetRecords(measObject);
                                    if (measurements != null)
                                        foreach (SmpMeasNameDB man in measurements)
                                        {
                                            // A measurement matches by name; when both it and the
                                            // configured item carry identify data, DeviceNo,
                                            // DeviceAddr and HardwareVersion must also match,
                                            // otherwise the first name match is taken.
                                            if (man.measName == mnameObjects[key.Key].MName)
                                            {
                                                if (man.identifyDB == null || mnameObjects[key.Key].SmpIdentify == null)
                                                {
                                                    measurement = man;
                                                    break;
                                                }
                                                else if (
                                                    man.identifyDB.DeviceNo == mnameObjects[key.Key].SmpIdentify.DeviceNo &&
                                                    man.identifyDB.DeviceAddr == mnameObjects[key.Key].SmpIdentify.DeviceAddr &&
                                                    man.identifyDB.HardwareVersion == mnameObjects[key.Key].SmpIdentify.HardwareVersion
                                                    )
                                                {
                                                    measurement = man;
                                                    break;
                                                }
                                            }
                                        }
                                }
                        }

                        // No matching measurement means this key gets no entry in dataDB on this
                        // tick.
                        if (measurement == null) continue;


                        ArchDescriptionDB archDescr = GetArchiveDescription(measurement.identifyDB);

                        String Name = dbn[key.Key].ToString() + mnameObjects[key.Key].ToString();
                        if (!dataDB.ContainsKey(Name))
                        {
                            if (ArchiveInfodataDB.ContainsKey(Name)) ArchiveInfodataDB.Remove(Name);
                            dataDB.Add(Name, null);
                            ArchiveInfodataDB.Add(Name, null);
                        }

                        //load archive
                        RowCollection collOfElements =
                                            ids.GetRows(measurement, archDescr,
                                            new DateRange(DateTime.Now.AddMinutes(-key.Value).ToUniversalTime(), DateTime.Now.ToUniversalTime()),
                                            ids.DefaultSession,
                                            0,
                                            false);

                        // Starting interval at int.MaxValue makes the first row pass the keep
                        // test, and that row sets the real period.
                        int interval = int.MaxValue;
                        XPBaseCollection tagColl = new XPCollection(ids.DefaultSession as Session, archDescr.archType);
                        tagColl.LoadingEnabled = false;

                        int mincount = 1;
                        int nextrecinterval = 150;

                        // Ranges above 86,400 minutes (1440 × 60) raise the spacing target from
                        // 150 to 1200.
                        if (key.Value > 1440 * 60)
                            nextrecinterval = 20 * 60;
                        bool periodSet = false;
                        foreach (KmbStructure tmp in collOfElements)
                        {
                            // A row is kept when the count since the last kept row times the
                            // period reaches the target: with a period of 10 and a target of 150,
                            // every 15th row is kept; with a period of 150 or more, every row is.
                            if (mincount++ * interval >= nextrecinterval)
                            {
                                if (!periodSet)
                                {
                                    #region # Nastaveni delky archivace
                                    interval = tmp.GetRecordPeriod();
                                    if (interval < nextrecinterval)
                                    {
                                        // A period of 0 becomes the target itself; rows of the two
                                        // archive types below also have their stored interval set
                                        // to a tenth of the target, and a period of 1 for any
                                        // other type becomes 600.
                                        interval = interval == 0 ? nextrecinterval : interval;
                                        if (tmp is SmpArchiveMainDB)
                                            (((SmpArchiveMainDB)tmp).conf.arcConfig as KMB.Structures.SMP.SmpArcConfig).RecInterval = nextrecinterval / 10;
                                        else if (tmp is SmyzArchiveDataDB)
                                            (((SmyzArchiveDataDB)tmp).status as KMB.Structures.SMY_Z.SmyzStatus).RecIntU16 = (ushort)(nextrecinterval / 10);
                                        else interval = interval == 1 ? 600 : interval;
                                    }
                                    #endregion
                                    periodSet = true;
                                }
                                tagColl.BaseAdd(tmp);
                                mincount = 1;
                            }
                        }
                        // The collection is owned by dataDB from here until CleanDataDB disposes
                        // it at the end of the tick.
                        dataDB[Name] = tagColl;
                        ArchiveInfodataDB[Name] = archDescr;

                        measurement = null;
                        measurements = null;
                        measObject = null;
                        archDescr = null;
                    }
                    catch (Exception ex)
                    {
                        ServiceLog.Error(ex);
                    }
                }
                dbn.Clear();
                mnameObjects.Clear();
                ranges.Clear();
            }
        }
        /// <summary>
        /// Returns the first archive description whose type is one of the five listed archive
        /// types, or, for other types, whose device type is SMP3Min; returns null when none
        /// qualifies.
        /// </summary>
        private ArchDescriptionDB GetArchiveDescription(SmpIdentifyDB smpIdentifyDB)
        {
            ArchDescriptionDB[] ard = ArchDescriptionDB.GetArchiveList(smpIdentifyDB);
            ArchDescriptionDB ardX = null;
            foreach (ArchDescriptionDB ard2 in ard)
            {
                if (ard2.archType != typeof(SmpArchiveMainDB) &&
                   ard2.archType != typeof(SmyzArchiveDataDB) &&
                   ard2.archType != typeof(PA33ArchivedActDataDB) &&
                   ard2.archType != typeof(SMCActDataDB) &&
                   ard2.archType != typeof(NovStateDB))
                {
                    if (!ard2.devType.isDeviceType(EDeviceType.SMP3Min)) continue;
                }

                ardX = ard2;
                if (ardX != null)
                    break;
            }
            return ardX;
        }

        /// <summary>
        /// Disposes every stored collection and empties both caches; the data sources in iDS and
        /// their sessions are kept for the next database tick.
        /// </summary>
        private void CleanDataDB()
        {
            try
            {
                if (dataDB != null)
                {
                    foreach (KeyValuePair<String, XPBaseCollection> entry in dataDB)
                        if(entry.Value!=null)
                        entry.Value.Dispose();

                    dataDB.Clear(); 
                    ArchiveInfodataDB.Clear();
                }
                else
                {
                    dataDB = new Dictionary<string, XPBaseCollection>();
                    ArchiveInfodataDB = new Dictionary<string, ArchDescriptionDB>();
                }
            }
            catch(Exception ex)
            {
                ServiceLog.Error(ex);
            }
        }
        public Gadget_GraphConfigDB[] GetGraphConfigDB()
        {
            Gadget_GraphConfigDB[] r = null;
            lock (ZamekSetting) r = GraphConfigDB;
            return r;
        }
        public ushort GetPort()
        {
            return port;
        }
        /// <summary>
        /// Clones under the settings lock like GetGraph, falling back to a copy of the default
        /// graph image when the slot is empty.
        /// </summary>
        public Bitmap GetGraphDB(int type)
        {
            Bitmap r2 = null;
            lock (ZamekSetting)
            {
                if (GraphDBDataArray[type] == null)
                {
                    ServiceLog.Debug("Setting default DB bitmap (3)");
                    r2 = (Bitmap)DefaultGraphBMP.Clone();
                }
                else
                {
                    r2 = (Bitmap)GraphDBDataArray[type].Clone();
                    if (r2 == null)
                    {
                        ServiceLog.Debug("Setting default DB bitmap (4)");
                        return (Bitmap)DefaultGraphBMP.Clone();
                    }

                }
            }
            return r2;
        }
        /// <summary>
        /// Each non-null database slot is drawn into the slot numbered by its Type with the fixed
        /// database graph size.
        /// </summary>
        private void DrawGraphDBByCfg()
        {
            foreach (Gadget_GraphConfigDB gc in GraphConfigDB)
                if (gc != null)
                {
                    DrawGraphDB(gc.Range, gc.List, GraphDBWidth, GraphDBHeight, gc.Type, Color.FromArgb(gc.Color_BackgroundInt), Color.FromArgb(gc.Color_LinesInt));
                }
        }
        /// <summary>
        /// Groups the slot's descriptors by database and asks GetDataDB for each one's points over
        /// the range; each non-null result becomes a curve. Empty results leave a copy of the
        /// default image in slot type; otherwise the pane is styled, rendered, captioned "DB" plus
        /// the slot number from 1 and watermarked exactly as DrawGraph does.
        /// </summary>
        public void DrawGraphDB(int range, List<Gadget_GraphConfigDB_Descr> alarmdev, float width, float height, int type, Color bkg, Color lns)
        {
            string name = "Legenda";

            // The colour fallback runs before the try, and the caption and watermark below use the
            // adjusted colours.
            if (lns.IsEmpty || lns.ToArgb() == 0) lns = Default_lns;
            if (bkg.IsEmpty || bkg.ToArgb() == 0) bkg = Default_bkg;

            Color lns2 = lns;
            Color bkg2 = bkg;

            try
            {

                GraphPane myPane = new GraphPane(new RectangleF(0, 0, width, height), "", "", "");
                PointPairList points = null;

                int clrC = 0;
                Dictionary<ToDB, List<Gadget_GraphConfigDB_Descr>> groups = new Dictionary<ToDB, List<Gadget_GraphConfigDB_Descr>>();
                foreach (Gadget_GraphConfigDB_Descr ss in alarmdev)
                {
                    // Grouping uses ToDB as the dictionary key, so descriptors share a group only
                    // when their DB values compare equal under ToDB's equality.
                    if (!groups.ContainsKey(ss.DB))
                        groups.Add(ss.DB, new List<Gadget_GraphConfigDB_Descr>());
                    groups[ss.DB].Add(ss);
                }

                foreach (KeyValuePair<ToDB, List<Gadget_GraphConfigDB_Descr>> group in groups)
                {
                    foreach (Gadget_GraphConfigDB_Descr pp in group.Value)
                    {
                        points = GetDataDB(group.Key, pp.MnameObject, pp.Name, range);
                        if (points != null)
                        {
                            name = pp.ToString();
                            if(clrC>clr.Count -1)
                            {
                                clr.Add(Color.Teal);
                            }
                            myPane.AddCurve(name, points, clr[clrC++], SymbolType.None);
                        }
                    }
                }
                #region Save BMP
                if (myPane.CurveList == null || myPane.CurveList.Count == 0)
                {
                    if (myPane.CurveList == null || myPane.CurveList.Count == 0)
                    {
                        lock (ZamekSetting)
                        {
                            if (GraphDBDataArray[type] != null)
                            {
                                GraphDBDataArray[type].Dispose();
                                GraphDBDataArray[type] = null;
                            }
                            ServiceLog.Debug("Setting default DB bitmap (1)");
                            GraphDBDataArray[type] = (Bitmap)DefaultGraphBMP.Clone();
                        }
                        return;

                    }
                }
                using (Bitmap bmp = new Bitmap(1, 1))
                using (Graphics g2 = Graphics.FromImage(bmp))
                {
                    #region GraphPane - Style setup
                    myPane.Fill.Color = bkg2;
                    myPane.Legend.Fill = myPane.Fill;

                    myPane.Chart.Fill = myPane.Fill;
                    myPane.Chart.Border.Color = lns2;
                    myPane.XAxis.Color = lns2;
                    myPane.XAxis.MajorGrid.Color = lns2;
                    myPane.XAxis.MinorGrid.Color = lns2;
                    myPane.XAxis.MajorTic.Color = lns2;
                    myPane.XAxis.MinorTic.Color = lns2;
                    myPane.XAxis.Scale.FontSpec.FontColor = lns2;
                    myPane.XAxis.Title.FontSpec.FontColor = lns2;
                    myPane.YAxis.Color = lns2;
                    myPane.YAxis.MajorGrid.Color = lns2;
                    myPane.YAxis.MinorGrid.Color = lns2;
                    myPane.YAxis.MajorTic.Color = lns2;
                    myPane.YAxis.MinorTic.Color = lns2;
                    myPane.YAxis.Scale.FontSpec.FontColor = lns2;
                    myPane.YAxis.Title.FontSpec.FontColor = lns2;
                    myPane.Legend.FontSpec.FontColor = lns2;
                    myPane.Margin.All = 2;
                    
                    myPane.XAxis.Type = AxisType.Date;

                    myPane.YAxis.MajorGrid.IsVisible = true;

                    myPane.XAxis.Scale.MinAuto = false;
                    myPane.XAxis.Scale.MaxAuto = false;
                    myPane.XAxis.Scale.MaxGrace = 0.0;
                    myPane.XAxis.Scale.MinGrace = 0.0;
                    myPane.XAxis.Scale.Max = new XDate(DateTime.Now.ToUniversalTime());
                    myPane.XAxis.Scale.Min = new XDate(DateTime.Now.ToUniversalTime().AddMinutes(-range));

                    myPane.IsFontsScaled = false;
                    myPane.Legend.Border.IsVisible = false;

                    myPane.Legend.FontSpec.Size = 9;
                    myPane.XAxis.Scale.FontSpec.Size = 9;
                    myPane.XAxis.Title.FontSpec.Size = 9;
                    myPane.YAxis.Title.FontSpec.Size = 9;
                    myPane.YAxis.Scale.FontSpec.Size = 9;
                    myPane.LineType = LineType.Normal;
                    #endregion

                    // Make sure the Graph gets resized properly
                    myPane.AxisChange(g2);


                    lock (ZamekSetting)
                    {
                        if (GraphDBDataArray[type] != null)
                        {
                            GraphDBDataArray[type].Dispose();
                            GraphDBDataArray[type] = null;
                            ServiceLog.Debug("ReSetting DB bitmap (2)");
                        }
                        GraphDBDataArray[type] = myPane.GetImage((int)width, (int)height, 2400, true);
                        // The image is already rendered, so clearing the last point list no longer
                        // affects it.
                        if (points != null) points.Clear();
                        points = null;
                        string rangeText = GetTimeRangeString(range);

                        string str = string.Format("DB {0} - {1}", type + 1, rangeText);
                        using (Font fn = new Font("Arial", 0.3f))
                        using (Graphics captionGraphics = Graphics.FromImage(GraphDBDataArray[type]))
                        using (SolidBrush SB = new SolidBrush(lns2))
                        {
                            #region Nastaveni + Text Osa X

                            captionGraphics.RotateTransform(270);
                            captionGraphics.DrawString(str, fn, SB,
                                    -(height / 2) - (MeasureString(str, fn).Width * (1 / fn.Size) / 2),
                                    width - 12
                                    );
                            #endregion
                        }
                        #region Licence
                        VerifyPluginLicense vpl = new VerifyPluginLicense();
                        if (!vpl.isPluginLicensed(this.GetType()))
                        {
                            using (Font f2 = new Font("Arial", 0.7f))
                            using (Graphics gg = Graphics.FromImage(GraphDBDataArray[type]))
                            {
                                gg.RotateTransform(327);
                                using (SolidBrush LG = new SolidBrush(Color.FromArgb(50, lns)))
                                    gg.DrawString(EOnlineGadgets.eplug.Resources.Translation.ForEvaluationPurposesOnly, f2, LG, -80, width / 2);
                            }
                        }
                        #endregion

                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                ServiceLog.Error(ex);
            }
        }


        /// <summary>
        /// Picks the largest whole unit with integer division: 45 gives "45m", 90 gives "1h", 1440
        /// gives "1d" and 3000 gives "2d" (3000 / 60 = 50, 50 / 24 = 2).
        /// </summary>
        private string GetTimeRangeString(int range)
        {
            string timeStr = string.Empty;
            string addStr = string.Empty;
            if (range < 60)
            {
                addStr = "m";
                timeStr = range.ToString();
            }
            else if (range < 1440)
            {
                addStr = "h";
                int hours = range / 60;
                timeStr = hours.ToString();
            }
            else
            {
                addStr = "d";
                timeStr = ((range / 60) / 24).ToString();
            }
            return string.Format("{0}{1}", timeStr, addStr);

        }
        /// <summary>
        /// Measures text with the WinForms TextRenderer; on any exception it returns 0 by 0, which
        /// leaves the caption starting at the vertical middle instead of centred on it.
        /// </summary>
        private Size MeasureString(string str, Font f)
        {
            try
            {
                return System.Windows.Forms.TextRenderer.MeasureText(str, f);
            }
            catch
            {
                return new Size(0, 0);
            }
        }

        /// <summary>
        /// Decides whether two consecutive archive rows are far enough apart to break the plotted
        /// line. A null old row is never a gap and rows of unrelated types always are. For
        /// SmpSimonMainDBBase rows a configuration change is a gap, a set bit 0 in flags returns
        /// checkPowerFail, and otherwise the time between the rows is compared with a maximum;
        /// other rows are compared through their record period and date ranges.
        /// </summary>
        private bool IsSpace(KmbStructure oldArch, KmbStructure newArch, bool checkPowerFail, ref double lastspace)
        {
            if (oldArch == null)
                return false;

            if (oldArch.GetType() != newArch.GetType())
            {
                Type oldArchType = oldArch.GetType();
                Type newArchType = newArch.GetType();
                if (!(oldArchType.IsSubclassOf(newArchType) ||
                        newArchType.IsSubclassOf(oldArchType))
                        )
                    return true;
            }
            if (oldArch is SmpSimonMainDBBase)
            {
                SmpSimonMainDBBase oldSmpArchMainDB = (SmpSimonMainDBBase)oldArch;
                SmpSimonMainDBBase newSmpArchMainDB = (SmpSimonMainDBBase)newArch;

                if (newSmpArchMainDB.conf != oldSmpArchMainDB.conf)
                    return true;
                if ((newSmpArchMainDB.flags & 1) == 1)
                    return checkPowerFail;

                long maxSpace;
                // The maximum treats RecInterval as seconds at 10,000,000 ticks each: 1.1 times
                // the interval plus 0.2 s, so a RecInterval of 10 allows 112,000,000 ticks, 11.2
                // s; a RecInterval of -1 allows 4,200,000 ticks, 0.42 s.
                if (((KMB.Structures.SMP.SmpArcConfig)newSmpArchMainDB.conf.arcConfig).RecInterval == -1)
                    maxSpace = 420L * 10000L;
                else
                    maxSpace = (long)(10000000L * ((KMB.Structures.SMP.SmpArcConfig)newSmpArchMainDB.conf.arcConfig).RecInterval * 1.1 + 2000000);
                // The gap is measured from the later of the old row's endTime and key time, and
                // taken as an absolute value so rows in either order compare the same way.
                DateTime older = oldSmpArchMainDB.endTime < oldSmpArchMainDB.key.Time ? oldSmpArchMainDB.key.Time : oldSmpArchMainDB.endTime;
                long actSpace = (newSmpArchMainDB.key.Time - older).Ticks;
                if (actSpace < 0)
                    actSpace = -actSpace;
                if (actSpace > maxSpace)
                    return true;
            }
            else
            {
                // A period of int.MaxValue is treated as 20, and a period of 0 or less always
                // reports a gap.
                int regPer = newArch.GetRecordPeriod();
                if (regPer == int.MaxValue)
                    regPer = 20;
                if (regPer <= 0)
                    return true;
                DateRange dateRange;
                dateRange = newArch.GetDateRange();
                if (dateRange == null)
                    return true;
                DateTime dt = dateRange.DateMin;
                dateRange = oldArch.GetDateRange();
                DateTime ddt = dateRange.DateMax;
                // With a period of 1 the spacing is compared with the previous spacing kept in
                // lastspace: more than ten times it is a gap, and lastspace is updated otherwise;
                // a lastspace of 0 is first set to the current spacing.
                if (regPer == 1)
                {
                    if (lastspace == 0)
                        lastspace = (dt - ddt).TotalMilliseconds;

                    if ((dt - ddt).TotalMilliseconds > lastspace * 10)
                        return true;

                    lastspace = (dt - ddt).TotalMilliseconds;

                    return false;
                }
                else
                    if ((dt - ddt).TotalMilliseconds / 100 > (regPer * 3) + 10)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Get Data from DB
        /// </summary>
        private PointPairList GetDataFromDB(ToDB DB, MnameObject mnob, IDataSource DS, string Name, int range)
        {
            PointPairList r = new PointPairList();
            try
            {
                if (mnob == null) return null;


                SmpMeasNameDB[] measurements = null;
                SmpMeasNameDB measurement = null;
                SmpObjectDB[] elements = Main.MyGetObjects(DS.DefaultSession);
                if (elements == null) return null;

                SmpObjectDB measObject = null;

                foreach (SmpObjectDB element in elements)
                {
                    if (!string.IsNullOrEmpty(element.objekt) && element.objekt == mnob.Object)
                    {
                        measObject = element;
                        measurements = DS.GetRecords(measObject);
                        if (measurements == null) return null;
                        foreach (SmpMeasNameDB man in measurements)
                        {
                            if (man.measName == mnob.MName)
                            {
                                measurement = man;
                                break;
                            }
                        }
                        // Only the first object with a matching name is searched; if it has no
                        // measurement of that name, later objects of the same name are not tried.
                        break;
                    }
                }

                if (measurement == null) return null;


                ArchDescriptionDB archDescr = null;
                SmpArcConfigDB[] arcConfigArray;
                arcConfigArray = DS.GetAllArcConfigs(measurement);

                archDescr = GetArchiveDescription(measurement.identifyDB);
                // A measurement with no archive configurations returns null before any rows are
                // read.
                if (arcConfigArray == null || arcConfigArray.Length <= 0) return null;

                RowCollection collOfElements =
                        DS.GetRows(measurement, archDescr,
                        new DateRange(DateTime.Now.AddMinutes(-range).ToUniversalTime(), DateTime.Now.ToUniversalTime()),
                        DS.DefaultSession,
                            0,
                       false);


                AddRows(collOfElements, Name, r);
                collOfElements.Dispose();
            }
            catch(Exception ex)
            {
                ServiceLog.Error(ex);
            }
            return r;
        }

        /// <summary>
        /// Adds the rows' values named by Name to r, with a NaN break at each gap.
        /// </summary>
        private void AddRows(System.Collections.IEnumerable rows, string Name, PointPairList r)
        {
            object member = null;
            SmpArchiveMainDB previous = null;
            // The starting value is nonzero, so IsSpace does not reset it, and large enough that
            // the first pair of period-1 rows is never reported as a gap.
            Double lastspace = 1.6342664862384688E+307;
            // The loop casts every row to SmpArchiveMainDB, so a collection holding any other row
            // type throws and ends the loop.
            foreach (SmpArchiveMainDB tmp in rows)
            {
                bool gap = IsSpace(previous, tmp, true, ref lastspace);
                object value = new object();
                member = tmp.GetMemberValue(Name.Split('.')[0]);

                if (member is SmpArchiveMainPsumDB)
                {
                    if (Name.Split('.')[1] == "p1C")
                        value = ((SmpArchiveMainPsumDB)member).p1C;
                    else if (Name.Split('.')[1] == "p2C")
                        value = ((SmpArchiveMainPsumDB)member).p2C;
                    else if (Name.Split('.')[1] == "p3C")
                        value = ((SmpArchiveMainPsumDB)member).p3C;
                    else if (Name.Split('.')[1] == "p4C")
                        value = ((SmpArchiveMainPsumDB)member).p4C;
                    else if (Name.Split('.')[1] == "p3PC")
                        value = ((SmpArchiveMainPsumDB)member).p3PC;
                }
                else if (member is XPLiteObject)
                {
                    value = ((XPLiteObject)member).GetMemberValue(Name.Split('.')[1]);
                }
                // A gap adds a NaN point at the previous row's time, which ZedGraph draws as a
                // break before the next real point.
                if (gap)
                    r.Add(new XDate(((SmpSimonMainDBBase)previous).key.Time), double.NaN);
                if (value is float)
                    r.Add(new XDate(tmp.key.Time), (float)value);
                previous = tmp;
            }
            previous = null;
        }

#endregion

        #region Remove funkce
        /// <summary>
        /// Removes every entry with this device ID from graph and panel slots whose Type equals
        /// type, then saves; the index advances only when nothing was removed, so consecutive
        /// matches are all caught. Slots left with no entries stay non-null and database slots are
        /// untouched.
        /// </summary>
        public void RemoveByID(int DevID, int type)
        {
            lock (ZamekSetting)
            {
                #region GraphConfig
                int num = 0;
                if (GraphConfig != null)
                    for (int j = 0; j < GraphConfig.Length; j++)
                        if (GraphConfig[j] != null && GraphConfig[j].Type == type)
                            if (GraphConfig[j].List != null)
                            {
                                while (num < GraphConfig[j].List.Count)
                                {
                                    if (GraphConfig[j].List[num].DevID == DevID)
                                    {
                                        GraphConfig[j].List.RemoveAt(num);
                                    }
                                    else
                                        num++;
                                }
                                num = 0;
                            }
                #endregion
                #region ActDataConfig
                num = 0;
                if (ActDataConfig != null)
                    for (int j = 0; j < ActDataConfig.Length; j++)
                        if (ActDataConfig[j] != null && ActDataConfig[j].Type == type)
                            if (ActDataConfig[j].List != null)
                            {
                                while (num < ActDataConfig[j].List.Count)
                                {
                                    if (ActDataConfig[j].List[num].DevID == DevID)
                                    {
                                        ActDataConfig[j].List.RemoveAt(num);
                                    }
                                    else
                                        num++;
                                }
                                num = 0;
                            }
                #endregion
            }
            Save();
        }

        /// <summary>
        /// Same removal as the overload above but across every graph and panel slot regardless of
        /// Type.
        /// </summary>
        public void RemoveByID(int DevID)
        {
            lock (ZamekSetting)
            {
                #region GraphConfig
                int num = 0;
                if (GraphConfig != null)
                    for (int j = 0; j < GraphConfig.Length; j++)
                        if (GraphConfig[j] != null)
                            if (GraphConfig[j].List != null)
                            {
                                while (num < GraphConfig[j].List.Count)
                                {
                                    if (GraphConfig[j].List[num].DevID == DevID)
                                    {
                                        GraphConfig[j].List.RemoveAt(num);
                                    }
                                    else
                                        num++;
                                }
                                num = 0;
                            }
                #endregion
                #region ActDataConfig
                num = 0;
                if (ActDataConfig != null)
                    for (int j = 0; j < ActDataConfig.Length; j++)
                        if (ActDataConfig[j] != null)
                            if (ActDataConfig[j].List != null)
                            {
                                while (num < ActDataConfig[j].List.Count)
                                {
                                    if (ActDataConfig[j].List[num].DevID == DevID)
                                    {
                                        ActDataConfig[j].List.RemoveAt(num);
                                    }
                                    else
                                        num++;
                                }
                                num = 0;
                            }
                #endregion
            }
            Save();
        }
        #endregion

        /// <summary>
        /// Fills the message body with ten-slot arrays holding, at their original indexes, the
        /// graph and panel slots that contain the header's device ID; other positions stay null.
        /// The slots are shared references, not copies. A null message returns null and a null
        /// header returns the message unchanged.
        /// </summary>
        public Msg GetConfigsByID(Msg Mes)
        {
            Gadget_GraphConfig[] gcfg = new Gadget_GraphConfig[10] { null, null, null, null, null, null, null, null, null, null };
            Gadget_ActDataConfig[] atdcfg = new Gadget_ActDataConfig[10] { null, null, null, null, null, null, null, null, null, null };

            int id = 0;
            if (Mes == null) return null;
            if (Mes.hd == null) return Mes;

            id = Mes.hd.Device;
            lock (ZamekSetting)
            {
                int num = 0;
                if (GraphConfig != null)
                    for (int j = 0; j < GraphConfig.Length; j++)
                        if (GraphConfig[j] != null)
                            if (GraphConfig[j].List != null)
                            {
                                for (; num < GraphConfig[j].List.Count; num++)
                                {
                                    if (GraphConfig[j].List[num].DevID == id)
                                    {
                                        gcfg[j] = GraphConfig[j];
                                    }
                                }
                                num = 0;
                            }

                num = 0;
                if (ActDataConfig != null)
                    for (int j = 0; j < ActDataConfig.Length; j++)
                        if (ActDataConfig[j] != null)
                            if (ActDataConfig[j].List != null)
                            {
                                for (; num < ActDataConfig[j].List.Count; num++)
                                {
                                    if (ActDataConfig[j].List[num].DevID == id)
                                    {
                                        atdcfg[j] = ActDataConfig[j];
                                    }
                                }
                                num = 0;
                            }
            }
            Mes.bd.Gadget_GraphConfigArray = gcfg;
            Mes.bd.Gadget_ActDataConfigArray = atdcfg;
            return Mes;
        }

        /// <summary>
        /// True when any panel or graph slot has an entry with this device ID; database slots are
        /// not checked.
        /// </summary>
        public bool Exists(int DevID)
        {
            lock (ZamekSetting)
            {
                for (int i = 0; i < ActDataConfig.Length; i++)
                    if (ActDataConfig[i] != null && ActDataConfig[i].List != null)
                        foreach (AlarmDev ad in ActDataConfig[i].List)
                            if (ad.DevID == DevID)
                                return true;
                for (int i = 0; i < GraphConfig.Length; i++)
                    if (GraphConfig[i] != null && GraphConfig[i].List != null)
                        foreach (AlarmDev ad in GraphConfig[i].List)
                            if (ad.DevID == DevID)
                                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns false for every device ID.
        /// </summary>
        public bool isEnabled(int DevID)
        {
            return false;
        }

        /// <summary>
        /// Takes the three arrays and port together under the settings lock, so the backup shows
        /// one consistent configuration; the arrays are shared with the live configuration, not
        /// copied.
        /// </summary>
        internal GadgetConfig GetToBackup()
        {
            GadgetConfig r = null;
            lock (ZamekSetting)
            {
                r= new GadgetConfig(GraphConfig, ActDataConfig, GraphConfigDB,port);
            }
            return r;
        }

        /// <summary>
        /// Dispatches on the header's request name; reply sends the updated message through
        /// Main.queues, and rtrn makes only GADGET_GETBYDEVICE and BACKUP_SAVE return a message,
        /// every other path returning null. An unknown request name does nothing.
        /// </summary>
        public Msg ProcessMessage(Msg Mes, bool reply, bool rtrn)
        {
            if (Mes.hd.Req == "GADGET_GET")
            {
                Mes.bd = new MsgBody();
                Mes.bd.Gadget_GraphConfigArray = GetGraphConfig();
                Mes.bd.Gadget_ActDataConfigArray = GetActDataConfig();
                Mes.bd.Gadget_GraphConfigDBArray = GetGraphConfigDB();
                Mes.bd.GadgetConfig = new GadgetConfig();
                Mes.bd.GadgetConfig.Port = GetPort();
                Mes.bd.ListAvailableDevice = Main.DevList.GetList();
                if (reply)
                    Main.queues.SerializeAndSend(Mes);

            }
            else if (Mes.hd.Req == "GADGET_GETPORT")
            {
                Mes.bd = new MsgBody();
                Mes.bd.GadgetConfig = new GadgetConfig();
                Mes.bd.GadgetConfig.Port = GetPort();
                if (reply)
                    Main.queues.SerializeAndSend(Mes);
            }
            else if (Mes.hd.Req == "GADGET_GETBYDEVICE")
            {
                GetConfigsByID(Mes);
                if (reply)
                    Main.queues.SerializeAndSend(Mes);
                if (rtrn)
                    return Mes;
            }
            else if (Mes.hd.Req == "GADGET_SET")
            {
                // Unlike the other requests, GADGET_SET keeps the incoming body and overwrites
                // only the configuration, device list and port fields after applying them.
                Set(Mes);
                Mes.bd.Gadget_GraphConfigArray = GetGraphConfig();
                Mes.bd.Gadget_ActDataConfigArray = GetActDataConfig();
                Mes.bd.Gadget_GraphConfigDBArray = GetGraphConfigDB();
                Mes.bd.ListAvailableDevice = Main.DevList.GetList();
                Mes.bd.GadgetConfig = new GadgetConfig();
                Mes.bd.GadgetConfig.Port = GetPort();
                if (reply)
                    Main.queues.SerializeAndSend(Mes);

            }
            else if (Mes.hd.Req == "GADGET_SETPORT")
            {
                ChangePort(Mes);
                Mes.bd = new MsgBody();
                Mes.bd.GadgetConfig = new GadgetConfig();
                Mes.bd.GadgetConfig.Port = GetPort();
                if (reply)
                    Main.queues.SerializeAndSend(Mes);
            }
            else if (Mes.hd.Req == "GADGET_LOADLOOPS")
            {
                // A load request without a body returns at once; a body with a null GadgetConfig
                // resets everything to empty slots through LoadFromStructure.
                if (Mes.bd == null) return null;

                LoadFromStructure(Mes.bd.GadgetConfig);

            }
            else if (Mes.hd.Req == "BACKUP_SAVE")
            {
                Msg r = new Msg();
                r.bd = new MsgBody();
                // The backup is returned in a new message and never sent, whatever reply holds.
                r.bd.GadgetConfig = GetToBackup();
                if (rtrn)
                    return r;
            }
            else if (Mes.hd.Req == "GADGET_GETMEASVALS")
            {
                Mes.bd = new MsgBody();
                // long.MaxValue is passed as the second argument of GetData, and this reply is
                // sent whether or not reply is set.
                Mes.bd.ListInfoData = Main.ActData.GetData(Mes.hd.Device, long.MaxValue);
                Main.queues.SerializeAndSend(Mes);
            }
            else if (Mes.hd.Req == "GADGET_REMOVEALL")
            {
                RemoveAll();
            }


            return null;
        }

        /// <summary>
        /// Replaces all three arrays with ten empty slots under the settings lock and saves; the
        /// port is kept.
        /// </summary>
        private void RemoveAll()
        {
            lock (ZamekSetting)
            {
                GraphConfig = new Gadget_GraphConfig[] { null, null, null, null, null, null, null, null, null, null };
                ActDataConfig = new Gadget_ActDataConfig[] { null, null, null, null, null, null, null, null, null, null };
                GraphConfigDB = new Gadget_GraphConfigDB[] { null, null, null, null, null, null, null, null, null, null };
            }
            Save();
        }



        #region IOnlinePlugin Members


        public void SetMainThread(object mainThread)
        {
            // The as-cast leaves Main null when the object is not a ServiceMainThread.
            Main = mainThread as ServiceMainThread;
        }

        #endregion
    }
}
