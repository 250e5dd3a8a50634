/*
 * Runs a SQL string through DBHelper and maps every returned row to T with an ITable<T>'s
 * GetEquipmentByDr. The three Get methods share this loop and differ only in where the mapper
 * comes from. The two-type-argument form constructs an O with its parameterless constructor, while
 * the other two take a ready instance. Each returns null when DBHelper gives no table and an empty
 * list when it has no rows.
 */
using System.Collections.Generic;

namespace VS802_Update.Cls
{
    public class ServiceWrap
    {
        /// <summary>
        /// O needs a public parameterless constructor because a fresh mapper is built on each call.
        /// </summary>
        public static List<T> Get<O, T>(string s) where O : ITable<T>, new()
        {
            DBHelper db = new DBHelper();
            System.Data.DataTable dt = db.MySql(s);
            if (dt != null)
            {
                O o = new O();
                List<T> listObj = new List<T>();
                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    listObj.Add(o.GetEquipmentByDr(dr));
                }
                return listObj;
            }
            else
            {
                return null;
            }
        }
        public static List<T> Get<T>(ITable<T> obj, string s)
        {
            DBHelper db = new DBHelper();
            System.Data.DataTable dt = db.MySql(s);
            if (dt != null)
            {
                List<T> listObj = new List<T>();
                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    listObj.Add(obj.GetEquipmentByDr(dr));
                }
                return listObj;
            }
            else
            {
                return null;
            }
        }
    }

    public class ServiceWrap<T>
    {
        public static List<T> Get(ITable<T> obj, string s)
        {
            DBHelper db = new DBHelper();
            System.Data.DataTable dt = db.MySql(s);
            if (dt != null)
            {
                List<T> listObj = new List<T>();
                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    listObj.Add(obj.GetEquipmentByDr(dr));
                }
                return listObj;
            }
            else
            {
                return null;
            }
        }
    }
}
