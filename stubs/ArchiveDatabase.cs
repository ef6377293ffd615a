// Stand-in for the archive database's data layer (the host's data source and archive record types).
// The database is the text file that DevExpress.Xpo.Session reads (see Xpo.cs); a server name is the
// folder of <database>.txt. User and password are not checked.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DevExpress.Xpo;
using ENVIS.Model;
using KMB.Lib.DownloadManager;
using KMB.Structures;
using KMB.Types;

namespace ENVIS.Business
{
    public class ServiceBll
    {
        public static readonly ServiceBll serviceBll = new ServiceBll();

        public Session CreateSession(string server, string database, string user, string password, ref EDownloadResul result)
        {
            string file = Path.Combine(server, database + ".txt");
            result = File.Exists(file) ? EDownloadResul.ok : EDownloadResul.otherError;
            return new Session(file);
        }
    }
}

namespace KMB.Lib.DownloadManager
{
    public enum EDownloadResul { ok, otherError }
}

namespace KMB.Types
{
    public class DateRange
    {
        public DateRange(DateTime dateMin, DateTime dateMax)
        {
            DateMin = dateMin;
            DateMax = dateMax;
        }

        public DateTime DateMin { get; private set; }
        public DateTime DateMax { get; private set; }
    }

    public enum EDeviceType { SMP3Min }

    public static class EDeviceTypeExtensions
    {
        public static bool isDeviceType(this EDeviceType type, EDeviceType other)
        {
            return type == other;
        }
    }
}

namespace ENVIS.Model
{
    public class SmpObjectDB
    {
        public string objekt { get; set; }
    }

    public class SmpIdentifyDB
    {
        public int DeviceNo { get; set; }
        public int DeviceAddr { get; set; }
        public int HardwareVersion { get; set; }
    }

    public class SmpMeasNameDB
    {
        public string measName { get; set; }
        public SmpIdentifyDB identifyDB { get; set; }
        internal string objekt;
    }

    public class SmpArcConfigDB
    {
        public object arcConfig { get; set; }
    }

    public class ArchDescriptionDB
    {
        public Type archType { get; set; }
        public EDeviceType devType { get; set; }

        public static ArchDescriptionDB[] GetArchiveList(SmpIdentifyDB identify)
        {
            return new[] { new ArchDescriptionDB { archType = typeof(SmpArchiveMainDB), devType = EDeviceType.SMP3Min } };
        }
    }

    public interface IDataSource
    {
        Session DefaultSession { get; }
        SmpMeasNameDB[] GetRecords(SmpObjectDB objekt);
        SmpArcConfigDB[] GetAllArcConfigs(SmpMeasNameDB measurement);
        RowCollection GetRows(SmpMeasNameDB measurement, ArchDescriptionDB archive, DateRange range, Session session, int top, bool descending);
    }

    public class DBDataSource : IDataSource
    {
        public DBDataSource(Session session)
        {
            DefaultSession = session;
        }

        public Session DefaultSession { get; private set; }

        /// <summary>Nothing to prepare: every call reads the database file afresh.</summary>
        public void Init(object options) { }

        public SmpMeasNameDB[] GetRecords(SmpObjectDB objekt)
        {
            List<SmpMeasNameDB> list = new List<SmpMeasNameDB>();
            foreach (string[] r in DefaultSession.ReadRows())
                if (r[0] == objekt.objekt && !list.Exists(m => m.measName == r[1]))
                    list.Add(new SmpMeasNameDB { measName = r[1], objekt = r[0] });
            return list.ToArray();
        }

        public SmpArcConfigDB[] GetAllArcConfigs(SmpMeasNameDB measurement)
        {
            return new List<SmpArcConfigDB>(Configs(DefaultSession.ReadRows(), measurement).Values).ToArray();
        }

        /// <summary>The measurement's rows in the range, oldest first; rows of one configuration share its object.</summary>
        public RowCollection GetRows(SmpMeasNameDB measurement, ArchDescriptionDB archive, DateRange range, Session session, int top, bool descending)
        {
            List<string[]> lines = session.ReadRows();
            Dictionary<int, SmpArcConfigDB> configs = Configs(lines, measurement);
            List<KmbStructure> rows = new List<KmbStructure>();
            foreach (string[] r in lines)
            {
                if (r[0] != measurement.objekt || r[1] != measurement.measName) continue;
                SmpArchiveMainDB row = ArchiveRow.TryParse(r);
                if (row.key.Time < range.DateMin || row.key.Time > range.DateMax) continue;
                row.conf = configs[int.Parse(r[3], CultureInfo.InvariantCulture)];
                rows.Add(row);
            }
            rows.Sort((a, b) => ((SmpArchiveMainDB)a).key.Time.CompareTo(((SmpArchiveMainDB)b).key.Time));
            if (descending) rows.Reverse();
            if (top > 0 && rows.Count > top) rows.RemoveRange(top, rows.Count - top);
            return new RowCollection(rows);
        }

        private static Dictionary<int, SmpArcConfigDB> Configs(List<string[]> lines, SmpMeasNameDB measurement)
        {
            Dictionary<int, SmpArcConfigDB> configs = new Dictionary<int, SmpArcConfigDB>();
            foreach (string[] r in lines)
            {
                int interval = int.Parse(r[3], CultureInfo.InvariantCulture);
                if (r[0] == measurement.objekt && r[1] == measurement.measName && !configs.ContainsKey(interval))
                    configs.Add(interval, new SmpArcConfigDB { arcConfig = new KMB.Structures.SMP.SmpArcConfig { RecInterval = interval } });
            }
            return configs;
        }
    }

    /// <summary>Reads one row of the database file.</summary>
    internal static class ArchiveRow
    {
        /// <summary>The row's record, or null when the line is no row.</summary>
        internal static SmpArchiveMainDB TryParse(string[] r)
        {
            DateTime time;
            int interval;
            float[] p = new float[5];
            if (!DateTime.TryParse(r[2], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time)) return null;
            if (!int.TryParse(r[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out interval)) return null;
            for (int i = 0; i < 5; i++)
                if (!float.TryParse(r[4 + i], NumberStyles.Float, CultureInfo.InvariantCulture, out p[i])) return null;
            SmpArchiveMainDB row = new SmpArchiveMainDB();
            row.key.Time = time;
            row.endTime = time;
            row.psum = new SmpArchiveMainPsumDB { p1C = p[0], p2C = p[1], p3C = p[2], p4C = p[3], p3PC = p[4] };
            return row;
        }
    }
}

namespace KMB.Structures
{
    public class KmbStructure : XPLiteObject
    {
        /// <summary>In tenths of a second.</summary>
        public virtual int GetRecordPeriod() { return 0; }

        public virtual DateRange GetDateRange() { return null; }
    }

    public class ArchiveKey
    {
        public DateTime Time;
    }

    public class SmpSimonMainDBBase : KmbStructure
    {
        public ArchiveKey key = new ArchiveKey();
        public DateTime endTime;
        public int flags;
        public SmpArcConfigDB conf;

        public override int GetRecordPeriod()
        {
            return ((SMP.SmpArcConfig)conf.arcConfig).RecInterval * 10;
        }

        public override DateRange GetDateRange()
        {
            return new DateRange(key.Time, endTime);
        }
    }

    public class SmpArchiveMainDB : SmpSimonMainDBBase
    {
        public SmpArchiveMainPsumDB psum;
    }

    public class SmpArchiveMainPsumDB
    {
        public float p1C, p2C, p3C, p4C, p3PC;
    }

    public class SmyzArchiveDataDB : KmbStructure
    {
        public object status;
    }

    public class PA33ArchivedActDataDB : KmbStructure { }

    public class SMCActDataDB : KmbStructure { }

    public class NovStateDB : KmbStructure { }

    public class RowCollection : IEnumerable, IDisposable
    {
        private readonly List<KmbStructure> rows;

        public RowCollection(List<KmbStructure> rows)
        {
            this.rows = rows;
        }

        public IEnumerator GetEnumerator()
        {
            return rows.GetEnumerator();
        }

        public void Dispose()
        {
            rows.Clear();
        }
    }
}

namespace KMB.Structures.SMP
{
    public class SmpArcConfig
    {
        /// <summary>In seconds.</summary>
        public int RecInterval { get; set; }
    }
}

namespace KMB.Structures.SMY_Z
{
    public class SmyzStatus
    {
        public ushort RecIntU16 { get; set; }
    }
}
