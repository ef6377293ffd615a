using DevExpress.Xpo;
using ENVIS.Model;
using ZedGraph;

namespace EOnlineGadgets.eplug
{
    public partial class GadgetsServicePlugin
    {
        /// <summary>
        /// The curve of the value Name ("member.submember") from the rows that RefreshDataDB loaded
        /// for that database and measurement; null when it loaded none.
        /// </summary>
        private PointPairList GetDataDB(ToDB DB, MnameObject MnameObject, string Name, int range)
        {
            XPBaseCollection rows;
            if (!dataDB.TryGetValue(DB.ToString() + MnameObject.ToString(), out rows) || rows == null)
                return null;
            PointPairList r = new PointPairList();
            AddRows(rows, Name, r);
            return r.Count == 0 ? null : r;
        }
    }
}
