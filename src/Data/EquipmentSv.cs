/*
 * Keeps the device list as a tab-separated file through TextTable, each row being an id, the hex
 * type, the hex number and the fields of a searched device. Every method reads the whole file, and
 * Add and Del rewrite it, all under one static lock so a read and a rewrite in this process never
 * interleave. The lookups filter the full list in memory.
 */
using System.Collections.Generic;
using System.Linq;
using VS802_Update;
using VS802_Update.Cls;

namespace Data
{
    /// <summary>
    /// The device list in file mode (DataMode=File): the same results as the MySQL
    /// VS802_Update.Cls.EquipmentSv, kept in Data\equipment.txt.
    /// </summary>
    public class EquipmentSv : EquipmentBaseFactory
    {
        private const string FILE_NAME = "equipment.txt";
        /// <summary>
        /// Static, so every instance in this process shares one lock over the file.
        /// </summary>
        private static readonly object file_lock = new object();

        public List<Equipment> GetList()
        {
            lock (file_lock)
            {
                return TextTable.Read(FILE_NAME).Select(GetEquipmentByRow).ToList();
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on the stored two-digit uppercase hex, e.g. "0A" and not
        /// "a".
        /// </summary>
        public override List<Equipment> GetListByEquip_type(string equip_type)
        {
            return GetList().Where(e => e.equip_type == equip_type).ToList();
        }

        public override List<Equipment> GetListByEquip_number(string equip_number)
        {
            return GetList().Where(e => e.equip_number == equip_number).ToList();
        }

        /// <summary>
        /// Replaces the file with an empty one, removing every device; it always reports true.
        /// </summary>
        public override bool Del()
        {
            lock (file_lock)
            {
                TextTable.Write(FILE_NAME, new string[0][]);
            }
            return true;
        }

        /// <summary>
        /// Like insert ignore on the unique type and number: a device already stored is left as
        /// it is.
        /// </summary>
        public override void Add(DEVICE_BASE_INFO dev_info)
        {
            lock (file_lock)
            {
                List<string[]> rows = TextTable.Read(FILE_NAME);
                string equip_type = dev_info.dest_addr[0].ToString("X2");
                // Type is dest_addr[0] and number is bytes 1 to 5, both as uppercase hex:
                // {0x0A,0x00,0x00,0x01,0x02,0x03} gives "0A" and "0000010203", the forms compared
                // against columns 1 and 2.
                string equip_number = MainWindow.ToHexString(dev_info.dest_addr, 1, 5);
                if (rows.Any(row => row[1] == equip_type && row[2] == equip_number))
                    return;
                // The new row gets the highest id plus one, so after Del the ids start again at 1.
                TextTable.AddRow(rows, equip_type, equip_number, dev_info.dev_model.Trim(),
                    dev_info.hardware_version, dev_info.software_version, dev_info.mcu_version, dev_info.dest_ip,
                    dev_info.mac, dev_info.comments, dev_info.sec_code, dev_info.protocol);
                TextTable.Write(FILE_NAME, rows);
            }
        }

        /// <summary>
        /// Columns are read in Add's order: id, type, number, model, hardware, software, MCU, IP,
        /// MAC, comments, security code, protocol; a row with fewer than 12 columns or a
        /// non-numeric id throws.
        /// </summary>
        private Equipment GetEquipmentByRow(string[] row)
        {
            Equipment equipmentObj = new Equipment();
            equipmentObj.id = int.Parse(row[0]);
            equipmentObj.equip_type = row[1];
            equipmentObj.equip_number = row[2];
            equipmentObj.equip_xinghao = row[3];
            equipmentObj.hardware_version = row[4];
            equipmentObj.software_version = row[5];
            equipmentObj.MCU_version = row[6];
            equipmentObj.IP = row[7];
            equipmentObj.MAC = row[8];
            equipmentObj.comments = row[9];
            equipmentObj.sec_code = row[10];
            equipmentObj.protocol = row[11];
            return equipmentObj;
        }
    }
}
