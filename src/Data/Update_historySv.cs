/*
 * Stores upgrade results as a tab-separated file through TextTable, one row per device per
 * upgrade: id, hex type, hex number, old and new version, local time and "1" or "0". Add appends
 * and rewrites the whole file, Del_exceed_5000_records rewrites it without the oldest rows, and
 * the queries load every row and filter in memory. A static lock keeps reads and rewrites in this
 * process from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VS802_Update;
using VS802_Update.Cls;

namespace Data
{
    /// <summary>
    /// The upgrade history in file mode (DataMode=File): the same results as the MySQL
    /// VS802_Update.Cls.Update_historySv, kept in Data\update_history.txt.
    /// </summary>
    public class Update_historySv : Update_historytBaseFactory
    {
        private const string FILE_NAME = "update_history.txt";
        /// <summary>
        /// Static, so every instance in this process shares one lock over the file.
        /// </summary>
        private static readonly object file_lock = new object();

        public override List<Update_history> GetList()
        {
            lock (file_lock)
            {
                return TextTable.Read(FILE_NAME).Select(GetHistoryByRow).ToList();
            }
        }

        /// <summary>
        /// The filters of the MySQL query: type when given, number without its '-' when given,
        /// time within both dates, and result unless the index is 2 (all).
        /// </summary>
        public override List<Update_history> GetListBy(string devTypeValue, string search_number, DateTime datetime1, DateTime datetime2, int upgrade_result_comboboxSelectedIndex)
        {
            // E.g. "12-34-56" becomes "123456", the form numbers are stored in; an empty result
            // means no number filter.
            string number = search_number.Replace("-", "");
            // Times are fixed-width "yyyy-MM-dd HH:mm:ss", so ordinal string order matches time
            // order and the range below is inclusive at both ends.
            string time1 = datetime1.ToString("yyyy-MM-dd HH:mm:ss");
            string time2 = datetime2.ToString("yyyy-MM-dd HH:mm:ss");
            // An index of 0 or 1 must equal the stored success text "0" or "1"; 2 keeps both, and
            // a null or empty type keeps every type.
            return GetList().Where(h =>
                (string.IsNullOrEmpty(devTypeValue) || h.equip_type == devTypeValue) &&
                (number.Length == 0 || h.equip_number == number) &&
                string.CompareOrdinal(h.time, time1) >= 0 && string.CompareOrdinal(h.time, time2) <= 0 &&
                (upgrade_result_comboboxSelectedIndex == 2 || h.success == upgrade_result_comboboxSelectedIndex.ToString())).ToList();
        }

        public override List<Update_history> GetListByEquip_type(string equip_type)
        {
            return GetList().Where(h => h.equip_type == equip_type).ToList();
        }

        public override List<Update_history> GetListByEquip_number(string equip_number)
        {
            return GetList().Where(h => h.equip_number == equip_number).ToList();
        }

        /// <summary>
        /// Keeps the 5000 newest rows, as the MySQL store does.
        /// </summary>
        public override bool Del_exceed_5000_records()
        {
            lock (file_lock)
            {
                List<string[]> rows = TextTable.Read(FILE_NAME);
                if (rows.Count > 5000)
                {
                    // Takes the 5000th newest time; with 5003 rows, e.g., the three with earlier
                    // times go. Rows sharing that exact second all stay, so a little more than
                    // 5000 can remain.
                    string oldest_kept = rows.Select(row => row[5]).OrderByDescending(time => time, StringComparer.Ordinal).ElementAt(4999);
                    // Kept rows stay in file order and keep their ids.
                    TextTable.Write(FILE_NAME, rows.Where(row => string.CompareOrdinal(row[5], oldest_kept) >= 0));
                }
            }
            // True whether or not anything was removed.
            return true;
        }

        public override void Add(DEVICE_INFO dev_info)
        {
            lock (file_lock)
            {
                List<string[]> rows = TextTable.Read(FILE_NAME);
                // Old and new versions are left empty; the time is the local clock at the moment
                // of adding.
                TextTable.AddRow(rows, dev_info.dest_addr[0].ToString("X2"), MainWindow.ToHexString(dev_info.dest_addr, 1, 5),
                    "", "", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), dev_info.result ? "1" : "0");
                TextTable.Write(FILE_NAME, rows);
            }
        }

        /// <summary>
        /// Expects the seven columns in Add's order; a non-numeric id throws.
        /// </summary>
        private Update_history GetHistoryByRow(string[] row)
        {
            Update_history update_historyObj = new Update_history();
            update_historyObj.id = int.Parse(row[0]);
            update_historyObj.equip_type = row[1];
            update_historyObj.equip_number = row[2];
            update_historyObj.old_version = row[3];
            update_historyObj.new_version = row[4];
            update_historyObj.time = row[5];
            update_historyObj.success = row[6];
            return update_historyObj;
        }
    }
}
