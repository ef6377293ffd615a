// Stand-in for DevExpress.Xpo, which is not to be had here. A Session is an archive database that is
// a text file, one "object;measurement;UTC time;record interval in s;p1C;p2C;p3C;p4C;p3PC" line a row.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ENVIS.Model;

namespace DevExpress.Xpo
{
    public class Session : IDisposable
    {
        private readonly string file;

        internal Session(string file)
        {
            this.file = file;
        }

        /// <summary>Nothing to close: each call opens and closes the database file itself.</summary>
        public void Dispose() { }

        /// <summary>The rows of the database file, read afresh; lines that are no row are skipped.</summary>
        internal List<string[]> ReadRows()
        {
            List<string[]> rows = new List<string[]>();
            if (!File.Exists(file)) return rows;
            foreach (string line in File.ReadAllLines(file))
            {
                string[] r = line.Split(';');
                if (r.Length >= 9 && r[0].Length > 0 && ArchiveRow.TryParse(r) != null)
                    rows.Add(r);
            }
            return rows;
        }
    }

    public class XPBaseCollection : IEnumerable, IDisposable
    {
        private readonly List<object> items = new List<object>();

        public bool LoadingEnabled { get; set; }

        public int BaseAdd(object item)
        {
            items.Add(item);
            return items.Count - 1;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public void Dispose()
        {
            items.Clear();
        }
    }

    public class XPCollection : XPBaseCollection
    {
        public XPCollection(Session session, Type objectType) { }
    }

    public class XPLiteObject
    {
        /// <summary>The value of the public field or property of that name.</summary>
        public object GetMemberValue(string name)
        {
            FieldInfo f = GetType().GetField(name);
            if (f != null) return f.GetValue(this);
            PropertyInfo p = GetType().GetProperty(name);
            return p == null ? null : p.GetValue(this, null);
        }
    }
}
