// Stand-in for the host program's messages and the structures they carry between service and client.
using System;
using System.Collections.Generic;
using ENVIS.Model;
using KMB.Remoting.Structures;

namespace KMB.Remoting.Message
{
    public class Msg
    {
        public MsgHeader hd { get; set; }
        public MsgBody bd { get; set; }
    }

    public class MsgHeader
    {
        public string Req { get; set; }
        public int Device { get; set; }
    }

    public class MsgBody
    {
        public GadgetConfig GadgetConfig { get; set; }
        public Gadget_GraphConfig[] Gadget_GraphConfigArray { get; set; }
        public Gadget_ActDataConfig[] Gadget_ActDataConfigArray { get; set; }
        public Gadget_GraphConfigDB[] Gadget_GraphConfigDBArray { get; set; }
        public List<AvailableDevice> ListAvailableDevice { get; set; }
        public List<InfoDataMB> ListInfoData { get; set; }
    }
}

namespace KMB.Remoting.Structures
{
    /// <summary>One current value of a device: the quantity (Velicina) and its unit (Jednotka).</summary>
    public class InfoDataMB
    {
        public float ActValue { get; set; }
        public string Velicina { get; set; }
        public string Jednotka { get; set; }

        /// <summary>The item of that quantity, or null.</summary>
        public static InfoDataMB GetValue(List<InfoDataMB> list, string data)
        {
            return list == null ? null : list.Find(i => i.Velicina == data);
        }
    }

    public class ActualDataStructure
    {
        public DateTime LastUpdateTime { get; set; }
        public List<InfoDataMB> ActualData { get; set; }
    }

    public class AvailableDevice
    {
        public int DevID { get; set; }
        public string DevUrl { get; set; }
        public string Identify { get; set; }
        public string Notebook { get; set; }
    }

    /// <summary>One quantity (Data) of one device in a gadget.</summary>
    public class AlarmDev
    {
        public int DevID { get; set; }
        public string DevUrl { get; set; }
        public string Data { get; set; }
        public string Notebook { get; set; }
        public string Ident { get; set; }

        public string ToShortString()
        {
            return string.IsNullOrEmpty(Ident) ? DevUrl : Ident;
        }

        public override string ToString()
        {
            return ToShortString() + " " + Data;
        }
    }
}

namespace KMB.Communication
{
    public class DeviceUrl
    {
        public DeviceUrl(string url) { UrlString = url; }

        public string UrlString { get; private set; }

        public bool isSameDevice(DeviceUrl other)
        {
            return other != null && string.Equals(UrlString, other.UrlString, StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace ENVIS.Model
{
    /// <summary>The gadget settings: the root of GadgetConfig.xml.</summary>
    public class GadgetConfig
    {
        public GadgetConfig() { }

        public GadgetConfig(Gadget_GraphConfig[] graphConfig, Gadget_ActDataConfig[] actDataConfig, Gadget_GraphConfigDB[] graphConfigDB, ushort port)
        {
            GraphConfig = graphConfig;
            ActDataConfig = actDataConfig;
            GraphConfigDB = graphConfigDB;
            Port = port;
        }

        public Gadget_GraphConfig[] GraphConfig { get; set; }
        public Gadget_ActDataConfig[] ActDataConfig { get; set; }
        public Gadget_GraphConfigDB[] GraphConfigDB { get; set; }
        public ushort Port { get; set; }
    }

    public class Gadget_GraphConfig
    {
        public int Type { get; set; }
        /// <summary>Minutes shown.</summary>
        public int Range { get; set; }
        public List<AlarmDev> List { get; set; }
        public int Color_BackgroundInt { get; set; }
        public int Color_LinesInt { get; set; }
    }

    public class Gadget_ActDataConfig
    {
        public int Type { get; set; }
        /// <summary>Largest age in ms of the values shown.</summary>
        public int Reload { get; set; }
        public List<AlarmDev> List { get; set; }
        public int Color_BackgroundInt { get; set; }
        public int Color_LinesInt { get; set; }
    }

    public class Gadget_GraphConfigDB
    {
        public int Type { get; set; }
        public int Range { get; set; }
        public List<Gadget_GraphConfigDB_Descr> List { get; set; }
        public int Color_BackgroundInt { get; set; }
        public int Color_LinesInt { get; set; }
    }

    /// <summary>One archived value: the database, the measurement and the value's "member.submember" name.</summary>
    public class Gadget_GraphConfigDB_Descr
    {
        public ToDB DB { get; set; }
        public MnameObject MnameObject { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            return MnameObject + " " + Name;
        }
    }

    public class ToDB
    {
        public ToDB() { }

        public ToDB(string server, string database, string user, string password)
        {
            SQLServerName = server;
            DBName = database;
            UserID = user;
            PasswordD = password;
        }

        public string SQLServerName { get; set; }
        public string DBName { get; set; }
        public string UserID { get; set; }
        public string PasswordD { get; set; }

        public override string ToString()
        {
            return SQLServerName + "/" + DBName;
        }
    }

    /// <summary>A measurement (MName) of an object in the archive database.</summary>
    public class MnameObject
    {
        public string Object { get; set; }
        public string MName { get; set; }
        public SmpIdentifyDB SmpIdentify { get; set; }

        public override string ToString()
        {
            return Object + "/" + MName;
        }
    }
}

namespace ENVIS.Model.DTOs
{
    /// <summary>The client files import this namespace of the host's; the stand-ins need nothing in it but this mark.</summary>
    internal static class NamespaceMark { }
}
