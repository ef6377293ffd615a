// Stand-in for the host program's plug-in API and its licence check; the real ones come with the host.
using System;
using KMB.Communication;
using KMB.Remoting.Message;

namespace ENVIS.Facade
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PluginDescAttribute : Attribute
    {
        public PluginDescAttribute(string name, string description) : this(null, name, description) { }

        public PluginDescAttribute(string language, string name, string description)
        {
            Language = language;
            Name = name;
            Description = description;
        }

        public string Language { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginIDAttribute : Attribute
    {
        public PluginIDAttribute(int id) { ID = id; }

        public int ID { get; private set; }
    }

    public interface IOnlineGadgetsPlugin
    {
        void SetMainThread(object mainThread);
        Msg ProcessMessage(Msg Mes, bool reply, bool rtrn);
        void Load();
        void Save();
        bool Start();
        bool Stop();
        void RemoveByID(int DevID);
        bool isEnabled(int DevID);
        bool Exists(int DevID);
        bool AsignToNewDevice(DeviceUrl oldDev, DeviceUrl newDev);
        bool isGadgetsSupported();
        bool isForService();
    }

    public interface IEOnlineGadgetClientPlugin
    {
        void CreateForm(object MainForm);
        void ProcessMessage(Msg Mes);
    }
}

namespace KMB.Lib
{
    /// <summary>Stand-in for the licence check: no licence is ever granted here.</summary>
    public class VerifyPluginLicense
    {
        public bool isPluginLicensed(Type pluginType)
        {
            return false;
        }
    }
}
