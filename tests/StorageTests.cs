/*
 * Exercises the device list and the upgrade history through the base factory types. Each theory
 * body runs once against the MySQL agencies and once against the Data file stores, as chosen by
 * Equipments and Histories. Both back ends keep their rows between runs, so each test clears them
 * first: Del for devices, SeedHistory for history. SeedHistory writes rows directly, in the file
 * layout or through its own connection, so the history tests control exact times and counts that
 * Add could not give.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MySql.Data.MySqlClient;
using VS802_Update.Cls;
using Xunit;

namespace VS802_Update.Tests
{
    /// <summary>
    /// The device list and the upgrade history, in MySQL (the agencies with no DataMode, against
    /// the MariaDB that .ci/run starts) and in file mode (the Data stores).
    /// </summary>
    public class StorageTests
    {
        /// <summary>
        /// SeedHistory writes through this string and the history tests then read through
        /// Update_historyAgency, so both must reach the same database.
        /// </summary>
        private const string CONNECTION = "Database=vs802_database;Data Source=localhost;User Id=root;Password=your_password;Port=3307;CharSet=utf8;";

        public StorageTests()
        {
            Env.Init();
        }

        /// <summary>
        /// Any mode other than "File" selects the MySQL agency.
        /// </summary>
        private static EquipmentBaseFactory Equipments(string mode)
        {
            return mode == "File" ? (EquipmentBaseFactory)new Data.EquipmentSv() : new EquipmenAgency();
        }

        private static Update_historytBaseFactory Histories(string mode)
        {
            return mode == "File" ? (Update_historytBaseFactory)new Data.Update_historySv() : new Update_historyAgency();
        }

        /// <summary>
        /// The six address bytes split into type and number: 610102030405 is stored as type "61"
        /// and number "0102030405". dev_model carries surrounding spaces, and the tests expect it
        /// to be stored trimmed as "IS-1".
        /// </summary>
        private static DEVICE_INFO Device(string addr, bool result)
        {
            DEVICE_INFO info = new DEVICE_INFO();
            info.dest_addr = Env.Hex(addr);
            info.dev_model = " IS-1 ";
            info.hardware_version = "H1.0";
            info.software_version = "IS_V1_2";
            info.mcu_version = "M1.0";
            info.dest_ip = "10.0.0.7";
            info.mac = "02:01:02:03:04:05";
            info.sec_code = "1234";
            info.protocol = "V1.0";
            info.result = result;
            return info;
        }

        /// <summary>
        /// Empties the history and seeds rows with the given times directly.
        /// </summary>
        private static void SeedHistory(string mode, IEnumerable<string> times)
        {
            // File mode writes one tab-separated line per row: an id counted from 1, type 61,
            // number 0102030405, two empty fields, the time and success 1. An empty times list
            // leaves an empty file.
            if (mode == "File")
            {
                Directory.CreateDirectory(Env.Base + "Data");
                File.WriteAllLines(Env.Base + "Data/update_history.txt",
                    times.Select((time, i) => string.Join("\t", (i + 1).ToString(), "61", "0102030405", "", "", time, "1")));
                return;
            }
            using (MySqlConnection connection = new MySqlConnection(CONNECTION))
            {
                connection.Open();
                // The delete runs outside the transaction. The inserts share one transaction and
                // one parameterised command, so all 5003 rows are committed together.
                new MySqlCommand("delete from update_history", connection).ExecuteNonQuery();
                MySqlTransaction transaction = connection.BeginTransaction();
                MySqlCommand insert = new MySqlCommand("insert into update_history (equip_type,equip_number,time,success) values ('61','0102030405',@time,'1')", connection, transaction);
                insert.Parameters.Add("@time", MySqlDbType.VarChar);
                foreach (string time in times)
                {
                    insert.Parameters["@time"].Value = time;
                    insert.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        [Theory]
        [InlineData("MySQL")]
        [InlineData("File")]
        public void Devices_are_stored_once_and_listed_per_type(string mode)
        {
            EquipmentBaseFactory store = Equipments(mode);
            // Rows from earlier runs would change the counts, so the store is emptied first.
            store.Del();
            store.Add(Device("610102030405", true));
            store.Add(Device("610102030406", true));
            store.Add(Device("320102000001", true));
            // The first address is added again, and the listing must still hold it only once.
            store.Add(Device("610102030405", true));

            List<Equipment> indoor = store.GetListByEquip_type("61");
            Assert.Equal(new[] { "0102030405", "0102030406" }, indoor.Select(e => e.equip_number).OrderBy(n => n));
            Equipment first = indoor.Single(e => e.equip_number == "0102030405");
            // Each DEVICE_INFO field must land in its Equipment counterpart, with the model
            // trimmed.
            Assert.Equal(new[] { "61", "IS-1", "H1.0", "IS_V1_2", "M1.0", "10.0.0.7", "02:01:02:03:04:05", "1234", "V1.0" },
                new[] { first.equip_type, first.equip_xinghao, first.hardware_version, first.software_version, first.MCU_version, first.IP, first.MAC, first.sec_code, first.protocol });
            Assert.Single(store.GetListByEquip_type("32"));
            Assert.Single(store.GetListByEquip_number("0102030406"));
            // Hex letters stay upper case in both parts: C101020304A5 gives type C1 and number
            // 01020304A5.
            store.Add(Device("C101020304A5", true));
            Assert.Equal("01020304A5", store.GetListByEquip_type("C1").Single().equip_number);
            Assert.Equal("C1", store.GetListByEquip_number("01020304A5").Single().equip_type);

            store.Del();
            // After Del, a type that had two rows lists none.
            Assert.Empty(store.GetListByEquip_type("61"));
        }

        [Fact]
        public void Device_list_reads_while_another_thread_stores()
        {
            // Runs against MySQL only; the reader and the writer share one EquipmenAgency.
            EquipmentBaseFactory store = Equipments("MySQL");
            store.Del();
            store.Add(Device("610102030405", true));
            // Makes 300 adds of type 62 that cycle through 100 addresses (i % 100), so the last
            // 200 repeat earlier ones.
            Thread writer = new Thread(delegate()
            {
                for (int i = 0; i < 300; i++)
                    store.Add(Device("6201020304" + (i % 100).ToString("D2"), true));
            });
            writer.Start();
            int failed = 0;
            // Reads type 61 for as long as the writer runs, and the one seeded row must come back
            // every time. A null list or any other count is tallied rather than asserted, so the
            // writer is always joined before the test fails.
            while (writer.IsAlive)
            {
                List<Equipment> list = store.GetListByEquip_type("61");
                if (list == null || list.Count != 1)
                    failed++;
            }
            writer.Join();
            Assert.Equal(0, failed);
        }

        [Theory]
        [InlineData("MySQL")]
        [InlineData("File")]
        public void History_is_searched_by_type_number_dates_and_result(string mode)
        {
            // Seeding no times empties the history in either mode.
            SeedHistory(mode, new string[0]);
            Update_historytBaseFactory store = Histories(mode);
            store.Add(Device("610102030405", true));
            store.Add(Device("320102000001", false));
            // A window of five minutes either side of now holds the two rows just added.
            DateTime from = DateTime.Now.AddMinutes(-5), to = DateTime.Now.AddMinutes(5);

            List<Update_history> all = store.GetList();
            Assert.Equal(2, all.Count);
            Update_history success = all.Single(h => h.equip_type == "61");
            Assert.Equal("1", success.success);
            // Add stamps the current time as yyyy-MM-dd HH:mm:ss: today's date fills the first ten
            // characters, and the whole is 19.
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), success.time.Substring(0, 10));
            Assert.Equal(19, success.time.Length);

            // The last argument selects by result: 0 gives failed rows only, 1 successful only and
            // 2 both, as the three checks below show. An empty number matches any number.
            Assert.Equal("0102030405", store.GetListBy("61", "", from, to, 2).Single().equip_number);
            // A null type matches any type, and dashes in the searched number are ignored:
            // 0102-0304-05 finds 0102030405.
            Assert.Single(store.GetListBy(null, "0102-0304-05", from, to, 2));
            Assert.Single(store.GetListBy(null, "0102000001", from, to, 2));
            // The same window moved two days back finds nothing, so the dates do filter.
            Assert.Empty(store.GetListBy(null, "", from.AddDays(-2), to.AddDays(-2), 2));
            Assert.Equal("32", store.GetListBy(null, "", from, to, 0).Single().equip_type);
            Assert.Equal("61", store.GetListBy(null, "", from, to, 1).Single().equip_type);
            Assert.Equal(2, store.GetListBy(null, "", from, to, 2).Count);
            Assert.Single(store.GetListByEquip_type("32"));
            // Letters in the address stay upper case in the history too.
            store.Add(Device("C101020304A5", true));
            Assert.Equal("01020304A5", store.GetListBy("C1", "", from, to, 2).Single().equip_number);
            Assert.Single(store.GetListByEquip_type("C1"));
            Assert.Single(store.GetListByEquip_number("01020304A5"));
        }

        [Theory]
        [InlineData("MySQL")]
        [InlineData("File")]
        public void History_past_5000_rows_keeps_the_newest_5000(string mode)
        {
            DateTime start = new DateTime(2026, 1, 1);
            // Seeds 5003 rows one second apart, oldest first, in the same fixed-width format that
            // Add uses.
            SeedHistory(mode, Enumerable.Range(0, 5003).Select(i => start.AddSeconds(i).ToString("yyyy-MM-dd HH:mm:ss")));
            Update_historytBaseFactory store = Histories(mode);

            // With three rows over the limit, the oldest three must go.
            Assert.True(store.Del_exceed_5000_records());

            // Ordinal order of fixed-width time strings is time order, so the first entry is the
            // oldest one kept: start plus three seconds.
            List<string> times = store.GetList().Select(h => h.time).OrderBy(t => t, StringComparer.Ordinal).ToList();
            Assert.Equal(5000, times.Count);
            Assert.Equal(start.AddSeconds(3).ToString("yyyy-MM-dd HH:mm:ss"), times[0]);
        }
    }
}
