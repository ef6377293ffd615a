// Stand-in for the host service and its devices. The devices are a text file, Readings.txt in the
// configuration folder, with one "device id;device URL;quantity;unit;value" line a reading; every
// device read takes it afresh, so editing it changes the values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using DevExpress.Xpo;
using ENVIS.Model;
using KMB.Remoting.Message;
using KMB.Remoting.Structures;

namespace ENVIS.Online
{
    public class ServiceMainThread
    {
        public ServiceMainThread(string configsFolder)
        {
            ConfigsFolderName = Path.GetFullPath(configsFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            DevList = new DeviceList(ConfigsFolderName + "Readings.txt");
            ActData = new ActualData(DevList);
            queues = new MessageQueues();
        }

        /// <summary>Ends with a separator.</summary>
        public string ConfigsFolderName { get; private set; }
        public DeviceList DevList { get; private set; }
        public ActualData ActData { get; private set; }
        public MessageQueues queues { get; private set; }

        public void CheckAndCreateFolder(string folder)
        {
            Directory.CreateDirectory(folder);
        }

        /// <summary>The objects of an archive database.</summary>
        public SmpObjectDB[] MyGetObjects(Session session)
        {
            if (session == null) return null;
            List<SmpObjectDB> objects = new List<SmpObjectDB>();
            foreach (string[] row in session.ReadRows())
                if (!objects.Exists(o => o.objekt == row[0]))
                    objects.Add(new SmpObjectDB { objekt = row[0] });
            return objects.ToArray();
        }
    }

    public class DeviceList
    {
        private readonly string readingsFile;

        public DeviceList(string readingsFile)
        {
            this.readingsFile = readingsFile;
        }

        public List<AvailableDevice> GetList()
        {
            List<AvailableDevice> list = new List<AvailableDevice>();
            foreach (string[] r in ReadReadings())
                if (!list.Exists(d => d.DevID == int.Parse(r[0])))
                    list.Add(new AvailableDevice { DevID = int.Parse(r[0]), DevUrl = r[1], Identify = r[1], Notebook = string.Empty });
            return list;
        }

        /// <summary>0 when no device has that URL.</summary>
        public int GetDevID(string url)
        {
            AvailableDevice d = GetList().Find(x => new KMB.Communication.DeviceUrl(x.DevUrl).isSameDevice(new KMB.Communication.DeviceUrl(url)));
            return d == null ? 0 : d.DevID;
        }

        public AvailableDevice GetSelectedDevice(int id)
        {
            return GetList().Find(d => d.DevID == id);
        }

        /// <summary>Reads the device's values from the readings file; null for an unknown device.</summary>
        internal List<InfoDataMB> ReadDevice(int id)
        {
            List<InfoDataMB> values = null;
            foreach (string[] r in ReadReadings())
                if (int.Parse(r[0]) == id)
                {
                    if (values == null) values = new List<InfoDataMB>();
                    values.Add(new InfoDataMB { Velicina = r[2], Jednotka = r[3], ActValue = float.Parse(r[4], CultureInfo.InvariantCulture) });
                }
            return values;
        }

        private List<string[]> ReadReadings()
        {
            List<string[]> rows = new List<string[]>();
            if (!File.Exists(readingsFile)) return rows;
            int id;
            float value;
            foreach (string line in File.ReadAllLines(readingsFile))
            {
                string[] r = line.Split(';');
                if (r.Length >= 5 && int.TryParse(r[0], out id) && float.TryParse(r[4], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    rows.Add(r);
            }
            return rows;
        }
    }

    public class ActualData
    {
        private readonly DeviceList devices;
        private readonly Dictionary<int, List<ActualDataStructure>> readings = new Dictionary<int, List<ActualDataStructure>>();

        public ActualData(DeviceList devices)
        {
            this.devices = devices;
        }

        /// <summary>The device's current values, read from the device again when the last reading is older than maxAge ms.</summary>
        public List<InfoDataMB> GetData(int device, long maxAge)
        {
            lock (readings)
            {
                List<ActualDataStructure> list;
                if (!readings.TryGetValue(device, out list))
                    readings[device] = list = new List<ActualDataStructure>();
                if (list.Count == 0 || (DateTime.Now - list[list.Count - 1].LastUpdateTime).TotalMilliseconds > maxAge)
                {
                    List<InfoDataMB> values = devices.ReadDevice(device);
                    if (values == null) return null;
                    list.Add(new ActualDataStructure { LastUpdateTime = DateTime.Now, ActualData = values });
                }
                return list[list.Count - 1].ActualData;
            }
        }

        /// <summary>The readings of the last minutes, oldest first.</summary>
        public List<ActualDataStructure> ActDataList(int device, int minutes)
        {
            lock (readings)
            {
                List<ActualDataStructure> list;
                if (!readings.TryGetValue(device, out list)) return null;
                DateTime from = DateTime.Now.AddMinutes(-minutes);
                return list.FindAll(a => a.LastUpdateTime >= from);
            }
        }
    }

    public class MessageQueues
    {
        /// <summary>Gets a copy of each message sent: the client side listens here.</summary>
        public event Action<Msg> Sent;

        public void SerializeAndSend(Msg message)
        {
            XmlSerializer xs = new XmlSerializer(typeof(Msg));
            StringWriter w = new StringWriter();
            xs.Serialize(w, message);
            Msg copy = (Msg)xs.Deserialize(new StringReader(w.ToString()));
            if (Sent != null) Sent(copy);
        }
    }
}

namespace ENVIS.Online.WindowsApi
{
    public static class ProcessAsUser
    {
        public static void Launch(string path)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = false });
        }
    }
}
