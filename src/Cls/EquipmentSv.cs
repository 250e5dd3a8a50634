/*
 * Reads, adds and clears rows of the MySQL equipment table, turning each result row into an
 * Equipment object. The three list queries all go through GetListMethod, which runs the SQL
 * through DBHelper and maps every row with GetEquipmentByDr. The lookups by type and number pass
 * their value as a MySqlParameter. Add instead builds a literal insert statement, escaping each
 * text value first. Each call creates its own DBHelper, so no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;

namespace VS802_Update.Cls
{
    public class EquipmentSv : EquipmentBaseFactory
    {
        public List<Equipment> GetList()
        {
            string sqlCmd = "select * from equipment";
            return this.GetListMethod(sqlCmd);
        }

        public override List<Equipment> GetListByEquip_type(string equip_type)
        {
            string sqlCmd = "select * from equipment where equip_type=@equip_type ";

            return this.GetListMethod(sqlCmd, new MySqlParameter("@equip_type", equip_type));
        }

        public override List<Equipment> GetListByEquip_number(string equip_number)
        {
            string sqlCmd = "select * from equipment where equip_number=@equip_number ";

            return this.GetListMethod(sqlCmd, new MySqlParameter("@equip_number", equip_number));
        }

        public override bool Del()
        {
            string sqlCmd = "delete from equipment";

            DBHelper db = new DBHelper();
            return db.operateMySql(sqlCmd);
        }

        public override void Add(DEVICE_BASE_INFO dev_info)
        {
            // The type column gets the first address byte as two uppercase hex digits, so 0x0A
            // becomes "0A". The number column comes from MainWindow.ToHexString over the same
            // array with arguments 1 and 5. insert ignore makes MySQL skip a row that would clash
            // with a unique key instead of raising an error, and the result of operateMySql is
            // dropped.
            string sqlCmd = "insert ignore into equipment ( equip_type,equip_number,equip_xinghao,hardware_version,software_version,MCU_version,IP,MAC,comments,sec_code,protocol) values ('"
                            + dev_info.dest_addr[0].ToString("X2") + "','"
                            + MainWindow.ToHexString(dev_info.dest_addr, 1, 5) + "','"
                            + MySqlHelper.EscapeString(dev_info.dev_model.Trim()) + "','"
                            + EscapeValue(dev_info.hardware_version) + "','"
                            + EscapeValue(dev_info.software_version) + "','"
                            + EscapeValue(dev_info.mcu_version) + "','"
                            + EscapeValue(dev_info.dest_ip) + "','"
                            + EscapeValue(dev_info.mac) + "','"
                            + EscapeValue(dev_info.comments) + "','"
                            + EscapeValue(dev_info.sec_code) + "','"
                            + EscapeValue(dev_info.protocol)
                            + "')";
            DBHelper db = new DBHelper();
            db.operateMySql(sqlCmd);
            return;
        }

        /// <summary>
        /// Null values come out as an empty string, so optional fields are written as ''. dev_model
        /// in Add is different: it is trimmed before escaping and so must not be null.
        /// </summary>
        private static string EscapeValue(object value)
        {
            return MySqlHelper.EscapeString(Convert.ToString(value) ?? "");
        }

        /// <summary>
        /// Returns null when DBHelper.MySql yields no table and an empty list when the table has no
        /// rows, so callers must tell the two apart.
        /// </summary>
        private List<Equipment> GetListMethod(string sqlCmd, params MySqlParameter[] parameters)
        {
            DBHelper db = new DBHelper();
            System.Data.DataTable dt = db.MySql(sqlCmd, parameters);
            if (dt != null)
            {
                List<Equipment> listObj = new List<Equipment>();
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

        private Equipment GetEquipmentByDr(System.Data.DataRow dr)
        {
            Equipment equipmentObj = new Equipment();
            // id is parsed from its text form and throws if that is not an integer. The other
            // columns are read as text, where a database NULL becomes an empty string.
            equipmentObj.id = Convert.ToInt32(dr["id"].ToString());
            equipmentObj.equip_type = dr["equip_type"].ToString();

            equipmentObj.equip_number = dr["equip_number"].ToString();
            equipmentObj.equip_xinghao = dr["equip_xinghao"].ToString();
            equipmentObj.hardware_version = dr["hardware_version"].ToString();
            equipmentObj.software_version = dr["software_version"].ToString();
            equipmentObj.MCU_version = dr["MCU_version"].ToString();
            equipmentObj.IP = dr["IP"].ToString();
            equipmentObj.MAC = dr["MAC"].ToString();
            equipmentObj.comments = dr["comments"].ToString();
            equipmentObj.sec_code = dr["sec_code"].ToString();
            equipmentObj.protocol = dr["protocol"].ToString();
            return equipmentObj;
        }
    }
}
