/*
 * Queries, filters, trims and appends rows of the MySQL update_history table, mapping each row to
 * an Update_history. Every read goes through GetListMethod and GetEquipmentByDr. GetListBy
 * assembles its where clause from optional pieces, and Del_exceed_5000_records reads the whole
 * table newest first before deleting older rows. Add records one upgrade result stamped with the
 * current local time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;

namespace VS802_Update.Cls
{
    public class Update_historySv : Update_historytBaseFactory
    {
        private List<Update_history> GetListMethod(string sqlCmd, params MySqlParameter[] parameters)
        {
            DBHelper db = new DBHelper();
            System.Data.DataTable dt = db.MySql(sqlCmd, parameters);
            if (dt != null)
            {
                List<Update_history> listObj = new List<Update_history>();
                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    listObj.Add(this.GetEquipmentByDr(dr));
                }
                return listObj;
            }
            else
            {
                return null;
            }
        }

        private Update_history GetEquipmentByDr(System.Data.DataRow dr)
        {
            Update_history update_historyObj = new Update_history();
            // Every column except id is kept as text, so time and success are strings here, and a
            // NULL column becomes an empty string.
            update_historyObj.id = Convert.ToInt32(dr["id"].ToString());
            update_historyObj.equip_type = dr["equip_type"].ToString();

            update_historyObj.equip_number = dr["equip_number"].ToString();
            update_historyObj.old_version = dr["old_version"].ToString();
            update_historyObj.new_version = dr["new_version"].ToString();
            update_historyObj.time = dr["time"].ToString();
            update_historyObj.success = dr["success"].ToString();

            return update_historyObj;
        }

        public override List<Update_history> GetList()
        {
            string sqlCmd = "select * from update_history";
            return this.GetListMethod(sqlCmd);
        }

        public override List<Update_history> GetListBy(string devTypeValue, string search_number, DateTime datetime1, DateTime datetime2, int upgrade_result_comboboxSelectedIndex)
        {
            // Every filter piece starts with " and", and the time range is always present, so the
            // text always reads "where and ..." until the Replace call removes that first " and".
            // Example: type "0A", no number and result index 1 give select * from update_history
            // where equip_type=@equip_type and time>='...' and time<='...' and success='1'.
            string sqlCmd = "select * from update_history where";

            string devTypeValuetemp = "";
            string search_numbertemp = "";
            string datetime1temp = "";
            string upgrade_result_comboboxtemp = "";

            if (string.IsNullOrEmpty(devTypeValue))
            {
                devTypeValuetemp = "";
            }
            else
            {
                devTypeValuetemp = " and equip_type=@equip_type";
            }

            //搜索编号可以包括"-"或者不包含，都进行编号搜索  本身pin编号搜索时，会自动插入'-'，但做_number搜索sql查询时，该"-"应去掉，否则搜索不到（强制后台做搜索时去掉）
            if (search_number.Length == 0)
            {
                search_numbertemp = "";
            }
            else
            {
                // Dashes are removed before matching, so "12-34" searches for 1234. search_number
                // must not be null, since its Length is read.
                search_numbertemp = " and equip_number='" + MySqlHelper.EscapeString(search_number.Replace("-", "")) + "'";
            }

            String datetimestring1 = datetime1.ToString("yyyy-MM-dd HH:mm:ss");
            String datetimestring2 = datetime2.ToString("yyyy-MM-dd HH:mm:ss");

            datetime1temp = " and time>='" + datetimestring1 + "'";
            datetime1temp += " and time<='" + datetimestring2 + "'";


            // Index 2 means no result filter. Any other index is written as the success value, so
            // 0 and 1 match the rows stored by Add.
            if (upgrade_result_comboboxSelectedIndex == 2)
            {
                upgrade_result_comboboxtemp = "";
            }
            else
            {
                upgrade_result_comboboxtemp = " and success='" + upgrade_result_comboboxSelectedIndex.ToString() + "'";
            }


            sqlCmd += devTypeValuetemp + search_numbertemp + datetime1temp + upgrade_result_comboboxtemp;

            sqlCmd = sqlCmd.Replace("where and", "where");
            Console.WriteLine(sqlCmd);
            // The @equip_type parameter is passed even when the type filter is left out.
            return GetListMethod(sqlCmd, new MySqlParameter("@equip_type", devTypeValue));
        }

        public override List<Update_history> GetListByEquip_type(string equip_type)
        {
            string sqlCmd = "select * from update_history where equip_type=@equip_type ";

            return this.GetListMethod(sqlCmd, new MySqlParameter("@equip_type", equip_type));
        }

        public override List<Update_history> GetListByEquip_number(string equip_number)
        {
            string sqlCmd = "select * from update_history where equip_number=@equip_number ";

            return this.GetListMethod(sqlCmd, new MySqlParameter("@equip_number", equip_number));
        }

        public override bool Del_exceed_5000_records()//删除超过5000条目记录的数据
        {
            // Sorted newest first, so element 4999 is the 5000th newest row.
            string sqlCmd = "select * from update_history order by time desc";
            List<Update_history> listObj = this.GetListMethod(sqlCmd);
            if (listObj == null)
                return false;

            if (listObj.Count > 5000)//如果数据库里已经存了5000条以上的数据
            {
                // Only rows strictly older than that row's time are deleted, so rows sharing its
                // timestamp stay and slightly more than 5000 can remain. With 5000 or fewer rows
                // nothing is deleted and true is returned.
                string del_sqlCmd = "delete from update_history where time<'" + listObj[4999].time + "'";

                DBHelper db = new DBHelper();
                return db.operateMySql(del_sqlCmd);
            }

            return true;
        }

        public override void Add(DEVICE_INFO dev_info)
        {
            string sqlCmd = "insert ignore into update_history (equip_type,equip_number,time,success) values ('{0}','{1}','{2}','{3}')";
            // Type and number are derived from dest_addr the same way as in EquipmentSv.Add.
            // success is 1 for a true result and 0 otherwise.
            sqlCmd = string.Format(sqlCmd, dev_info.dest_addr[0].ToString("X2"),
                                           MainWindow.ToHexString(dev_info.dest_addr, 1, 5),
                                           DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                                           dev_info.result ? 1 : 0);
            DBHelper db = new DBHelper();
            db.operateMySql(sqlCmd);
            return;
        }
    }
}
