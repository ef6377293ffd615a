/*
 * Sets up one plug-in host per test in a unique temp folder. It writes Readings.txt with three
 * device readings and, when a config is given, GadgetConfig.xml through XmlSerializer. Then it
 * creates the main-thread object on that folder, records every sent message in Sent, and loads a
 * GadgetsServicePlugin. Static helpers build settings, entries and requests, pick free ports,
 * fetch over HTTP and poll conditions. The assembly attribute runs tests one at a time, which the
 * client tests need because they read the process-wide Application.OpenForms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;
using ENVIS.Model;
using ENVIS.Online;
using EOnlineGadgets.eplug;
using KMB.Remoting.Message;
using KMB.Remoting.Structures;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EOnlineGadgets.Tests
{
    /// <summary>Joins the plug-ins to the host stand-ins the way the host does, on a folder of its own.</summary>
    internal class TestHost : IDisposable
    {
        /// <summary>
        /// These URLs match the lines of Readings.txt, which is how the service ties entries to
        /// device ids 1 and 2.
        /// </summary>
        public const string Hall = "tcp://hall-meter:502";
        public const string Office = "tcp://office-meter:502";

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "gadgets-" + Guid.NewGuid().ToString("N"));
        public readonly List<Msg> Sent = new List<Msg>();
        public ServiceMainThread Main;
        public GadgetsServicePlugin Service;

        public TestHost(GadgetConfig config)
        {
            Directory.CreateDirectory(Folder);
            // Each row holds a device id, URL, value name, a fourth field and the reading. Device
            // 1 (hall) has P and U1 = 231.4, and device 2 (office) has P.
            File.WriteAllText(Path.Combine(Folder, "Readings.txt"),
                "1;" + Hall + ";P;W;12345.6\n1;" + Hall + ";U1;V;231.4\n2;" + Office + ";P;W;845.2\n");
            // When config is null, no settings file is written, so Load starts from none.
            if (config != null)
                using (StreamWriter w = new StreamWriter(Path.Combine(Folder, "GadgetConfig.xml")))
                    new XmlSerializer(typeof(GadgetConfig)).Serialize(w, config);
            Main = new ServiceMainThread(Folder);
            // Subscribing before Load catches every message the service sends from then on.
            Main.queues.Sent += m => Sent.Add(m);
            Service = new GadgetsServicePlugin();
            // SetMainThread must come before Load, which reads the settings from the folder given
            // here.
            Service.SetMainThread(Main);
            Service.Load();
        }

        /// <summary>A service started anew on the same folder, after its Load.</summary>
        public GadgetsServicePlugin LoadedAnew()
        {
            GadgetsServicePlugin s = new GadgetsServicePlugin();
            s.SetMainThread(new ServiceMainThread(Folder));
            s.Load();
            return s;
        }

        public static AlarmDev Entry(int id, string url, string data)
        {
            return new AlarmDev { DevID = id, DevUrl = url, Data = data };
        }

        public static GadgetConfig Config(ushort port, Gadget_GraphConfig graph, Gadget_ActDataConfig act, Gadget_GraphConfigDB db)
        {
            // Each kind gets a one-element array, with the given gadget, possibly null, in slot 0.
            return new GadgetConfig(new[] { graph }, new[] { act }, new[] { db }, port);
        }

        /// <summary>A live graph of both devices' P in slot 0, the office's P as actual values in slot 0.</summary>
        public static GadgetConfig TwoDevices(ushort port)
        {
            return Config(port,
                new Gadget_GraphConfig { Type = 0, Range = 10, List = new List<AlarmDev> { Entry(1, Hall, "P"), Entry(2, Office, "P") } },
                new Gadget_ActDataConfig { Type = 0, List = new List<AlarmDev> { Entry(2, Office, "P") } },
                null);
        }

        public static Msg Request(string req, int device = 0)
        {
            // Device 0 is the default when the request names no device.
            return new Msg { hd = new MsgHeader { Req = req, Device = device } };
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose an unused port. The listener is stopped before
            // returning so the caller can bind it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>The answer's body, or null when nothing listens.</summary>
        public static byte[] Get(int port, string path)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create("http://localhost:" + port + path);
            // Without a proxy, localhost requests go straight to the service.
            r.Proxy = null;
            r.Timeout = 5000;
            try
            {
                using (WebResponse resp = r.GetResponse())
                using (MemoryStream ms = new MemoryStream())
                {
                    resp.GetResponseStream().CopyTo(ms);
                    return ms.ToArray();
                }
            }
            catch (WebException)
            {
                // HttpWebRequest throws WebException for a refused connection, a timeout and an
                // error status alike, so all of them return null.
                return null;
            }
        }

        /// <summary>Waits up to 40 s for the condition.</summary>
        public static bool WaitFor(Func<bool> condition)
        {
            // 160 tries with 250 ms sleeps give the 40 s limit.
            for (int i = 0; i < 160; i++)
            {
                if (condition()) return true;
                Thread.Sleep(250);
            }
            return false;
        }

        public static Bitmap Image(byte[] png)
        {
            // The stream is left open because a Bitmap made from a stream needs it for its whole
            // life.
            return new Bitmap(new MemoryStream(png));
        }

        public void Dispose()
        {
            // The listener is stopped before the folder it reads from is deleted.
            Service.Stop();
            Directory.Delete(Folder, true);
        }
    }
}
