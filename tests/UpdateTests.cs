/*
 * Drives searches and upgrades end to end. Each test opens a Network on Env.SEGMENT_IP and
 * Env.DEVICE_PORT with Device objects, calls search_device or update_device on the process-wide
 * Env.Manager, and blocks on a ManualResetEvent that the completion delegate sets. Afterwards the
 * devices' recorded Files and Sessions show what arrived, in what order and when. Env.Manager and
 * its device limit are shared by all tests, so a set_device_max call stays in force for the next
 * test; the tests rely on parallel runs being off. Two tests call Protocol and Udp_Connect
 * directly instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DeviceStandIn;
using Xunit;

namespace VS802_Update.Tests
{
    /// <summary>
    /// Search and upgrade over UDP through UpdateManage, DeviceTask and FileTask, against the
    /// device stand-in on loopback.
    /// </summary>
    public class UpdateTests
    {
        public UpdateTests()
        {
            Env.Init();
        }

        private static Device NewDevice(string ip, string addr, string protocol)
        {
            return new Device
            {
                Ip = ip,
                Addr = Env.Hex(addr),
                Model = "IS-" + ip.Split('.').Last(),
                SecCode = "1234",
                SoftwareVersion = "IS_V1_" + ip.Split('.').Last(),
                Protocol = protocol,
            };
        }

        /// <summary>
        /// Makes one address per unit from unit_min to unit_max inclusive: Addresses(0x61, 1, 2, 3)
        /// gives 61 01 02 FF FF FF and 61 01 03 FF FF FF.
        /// </summary>
        private static List<UpdateManage.DEVICE_ADDR> Addresses(byte type, int building, int unit_min, int unit_max)
        {
            return Enumerable.Range(unit_min, unit_max - unit_min + 1).Select(unit => new UpdateManage.DEVICE_ADDR
            {
                addr = new byte[] { type, (byte)building, (byte)unit, 0xFF, 0xFF, 0xFF }
            }).ToList();
        }

        /// <summary>
        /// The result is the list handed to the completion delegate, and search_flag must read true
        /// once a search has run to its end.
        /// </summary>
        private static List<DEVICE_BASE_INFO> Search(string sec_code, List<UpdateManage.DEVICE_ADDR> addr_list)
        {
            List<DEVICE_BASE_INFO> found = null;
            ManualResetEvent done = new ManualResetEvent(false);
            Assert.True(Env.Manager.search_device(sec_code, "ALL", addr_list, null, delegate(List<DEVICE_BASE_INFO> list)
            {
                found = list;
                done.Set();
            }));
            Env.WaitFor(done, 30);
            Assert.True(UpdateManage.information.search_flag);
            return found;
        }

        /// <summary>
        /// A V0.0 device gets an empty protocol, matching how search reports it; every target asks
        /// for IS_V2_0.bin.
        /// </summary>
        private static DEVICE_INFO Target(Device device)
        {
            DEVICE_INFO info = new DEVICE_INFO();
            info.dest_addr = device.Addr;
            info.dest_ip = device.Ip;
            info.dev_model = device.Model;
            info.sec_code = device.SecCode;
            info.protocol = device.Protocol == "V0.0" ? "" : device.Protocol;
            info.version = "IS_V2_0.bin";
            return info;
        }

        /// <summary>
        /// Returns the success count, the fail count and the last progress value seen when
        /// completion fires. Both delegates lock progress, so that value is read consistently with
        /// the list.
        /// </summary>
        private static int[] Upgrade(List<DEVICE_INFO> targets, List<int> progress, int seconds)
        {
            int[] counts = null;
            ManualResetEvent done = new ManualResetEvent(false);
            Env.Manager.update_device(targets, delegate(List<DEVICE_INFO> list, int success_count, int fail_count)
            {
                lock (progress)
                {
                    counts = new[] { success_count, fail_count, progress.LastOrDefault() };
                }
                done.Set();
            }, delegate(int value)
            {
                lock (progress)
                {
                    progress.Add(value);
                }
            });
            Env.WaitFor(done, seconds);
            return counts;
        }

        [Fact]
        public void Search_finds_the_devices_of_its_type_range_and_code()
        {
            List<Device> devices = new List<Device>
            {
                NewDevice("127.0.0.2", "610102030401", "V0.0"),
                NewDevice("127.0.0.3", "610103030401", "V1.0"),
                NewDevice("127.0.0.4", "320102000001", "V1.0"),
            };
            using (new Network(Env.SEGMENT_IP, Env.DEVICE_PORT, devices))
            {
                // Only building 1, unit 2 is searched, so 610102030401 matches; 610103030401 is
                // unit 3 and 320102000001 is another type.
                DEVICE_BASE_INFO old = Search("1234", Addresses(0x61, 1, 2, 2)).Single();
                // H1.0, M1.0 and a MAC ending in the address bytes come back from the device, and
                // a V0.0 device reports an empty protocol.
                Assert.Equal(new[] { "127.0.0.2", "610102030401", "IS-2", "H1.0", "IS_V1_2", "M1.0", "02:01:02:03:04:01", "", "1234" },
                    new[] { old.dest_ip, MainWindow.ToHexString(old.dest_addr, 0, 6), old.dev_model, old.hardware_version,
                        old.software_version, old.mcu_version, old.mac, old.protocol, old.sec_code });

                // Units 2 to 3 find both type 61 devices but never the type 32 one.
                List<DEVICE_BASE_INFO> both = Search("1234", Addresses(0x61, 1, 2, 3));
                Assert.Equal(new[] { "127.0.0.2", "127.0.0.3" }, both.Select(d => d.dest_ip).OrderBy(ip => ip));
                DEVICE_BASE_INFO v1 = both.Single(d => d.dest_ip == "127.0.0.3");
                Assert.Equal(new[] { "V1.0", "IS_V1_3", "IS-3" }, new[] { v1.protocol, v1.software_version, v1.dev_model });

                // A wrong code gives an empty list, not null.
                Assert.Empty(Search("9999", Addresses(0x61, 1, 2, 3)));
            }
        }

        [Fact]
        public void Search_stop_ends_a_long_search_early()
        {
            int finished = 0;
            ManualResetEvent done = new ManualResetEvent(false);
            // Searches 402 addresses over two buildings, far more than 300 ms can cover, so the
            // search is still running when it is stopped.
            Assert.True(Env.Manager.search_device("1234", "ALL", Addresses(0x61, 1, 0, 200).Concat(Addresses(0x61, 2, 0, 200)).ToList(), null,
                delegate(List<DEVICE_BASE_INFO> list)
                {
                    Interlocked.Increment(ref finished);
                    done.Set();
                }));
            Thread.Sleep(300);
            Env.Manager.search_stop();
            Env.WaitFor(done, 3);
            // A stopped search leaves search_flag false.
            Assert.False(UpdateManage.information.search_flag);
            // A second stop after the end must not fire completion again, so finished stays 1.
            Env.Manager.search_stop();
            Thread.Sleep(200);
            Assert.Equal(1, finished);
        }

        [Fact]
        public void Upgrade_sends_every_file_loader_first_to_both_protocols()
        {
            // Names are as the device records them: volume 0 for the top-level entries, and volume
            // 1 with the path after the colon for 1/cfg/a.ini.
            Dictionary<string, byte[]> sent = new Dictionary<string, byte[]>
            {
                { "0:bootloader.bin", Env.Bytes(3000, 1) },
                { "0:recovery.img", Env.Bytes(1500, 2) },
                { "0:app.bin", Env.Bytes(5000, 3) },
                { "1:cfg/a.ini", Env.Bytes(700, 4) },
            };
            string package = Env.Package(Env.Entry("bootloader.bin", sent["0:bootloader.bin"]), Env.Entry("recovery.img", sent["0:recovery.img"]),
                Env.Entry("app.bin", sent["0:app.bin"]), Env.Entry("1/cfg/a.ini", sent["1:cfg/a.ini"]));
            string error = "";
            // Type 1 unpacks both loader entries without the boxes.
            Assert.True(new FileAnalyzeVS802().Analyze_all_files(package, false, false, 1, ref error));
            List<Device> devices = new List<Device> { NewDevice("127.0.0.2", "610102030401", "V0.0"), NewDevice("127.0.0.3", "610103030401", "V1.0") };
            List<DEVICE_INFO> targets = devices.Select(Target).ToList();
            List<int> progress = new List<int>();
            // Allows one device at a time, so the two sessions must not overlap.
            Env.Manager.set_device_max(1);
            using (new Network(Env.SEGMENT_IP, Env.DEVICE_PORT, devices))
            {
                // Expects two successes and no failures, with progress at 100 by completion.
                Assert.Equal(new[] { 2, 0, 100 }, Upgrade(targets, progress, 60));
            }

            Assert.All(targets, t => Assert.True(t.result));
            foreach (Device device in devices)
            {
                // Every file reached each device whole, its bytes equal to the package entry.
                Assert.Equal(sent.OrderBy(f => f.Key), device.Files.ToDictionary(f => f.Name, f => f.Data).OrderBy(f => f.Key));
                List<ReceivedFile> in_order = device.Files.OrderBy(f => f.Started).ToList();
                // The two loader files start first, in either order. The first finishes before the
                // second starts, and both finish before any other file starts.
                Assert.Equal(new[] { "0:bootloader.bin", "0:recovery.img" }, in_order.Take(2).Select(f => f.Name).OrderBy(n => n));
                Assert.True(in_order[0].Completed <= in_order[1].Started);
                Assert.True(in_order.Take(2).Max(f => f.Completed) <= in_order.Skip(2).Min(f => f.Started));
            }
            // Each device had exactly one session, and with a limit of one the later session
            // starts only after the earlier one ends.
            Session first = devices.Select(d => d.Sessions.Single()).OrderBy(s => s.Started).First();
            Session second = devices.Select(d => d.Sessions.Single()).OrderBy(s => s.Started).Last();
            Assert.True(first.Ended <= second.Started);
        }

        [Fact]
        public void A_package_of_loader_files_alone_ends_the_upgrade()
        {
            byte[] bootloader = Env.Bytes(2000, 6);
            string error = "";
            // Type 1 with a bootloader-only package: the upgrade still ends, counting one success
            // with progress at 100.
            Assert.True(new FileAnalyzeVS802().Analyze_all_files(Env.Package(Env.Entry("bootloader.bin", bootloader)), false, false, 1, ref error));
            Device device = NewDevice("127.0.0.7", "610102030407", "V1.0");
            List<DEVICE_INFO> targets = new List<DEVICE_INFO> { Target(device) };
            using (new Network(Env.SEGMENT_IP, Env.DEVICE_PORT, new List<Device> { device }))
            {
                Assert.Equal(new[] { 1, 0, 100 }, Upgrade(targets, new List<int>(), 30));
            }
            Assert.Equal(bootloader, device.Files.Single(f => f.Name == "0:bootloader.bin").Data);

            // Without its box the loader is left out, and nothing is left to send.
            Assert.True(new FileAnalyzeVS802().Analyze_all_files(Env.Package(Env.Entry("bootloader.bin", bootloader)), false, false, 0, ref error));
            // Type 0 leaves the loader out, so no files remain to send; the device must still be
            // counted once, as a success or a failure.
            using (new Network(Env.SEGMENT_IP, Env.DEVICE_PORT, new List<Device> { device }))
            {
                int[] counts = Upgrade(targets, new List<int>(), 30);
                Assert.Equal(1, counts[0] + counts[1]);
            }
        }

        [Fact]
        public void File_end_ask_takes_the_device_protocol_form()
        {
            byte[] cid = { 1, 2, 3, 4 }, fid = { 5, 6 }, check = new byte[4];
            // Byte 4 of the pack follows the protocol string: 0x84 for V1.0 and 0x04 for V0.0,
            // with all other arguments equal.
            Assert.Equal(0x84, Protocol.Creat_FileEndAsk_Pack(cid, fid, Protocol.FILE_FLAG.FILE_FLAG_OK, Protocol.FILE_CHECK_TYPE.TYPE_NONE, check, "V1.0").buff[4]);
            Assert.Equal(0x04, Protocol.Creat_FileEndAsk_Pack(cid, fid, Protocol.FILE_FLAG.FILE_FLAG_OK, Protocol.FILE_CHECK_TYPE.TYPE_NONE, check, "V0.0").buff[4]);
        }

        [Fact]
        public void Udp_connect_goes_on_past_a_bad_pack_and_beside_a_second_instance()
        {
            List<string> received = new List<string>();
            // first gets its receive delegate before start_recv; second only sends.
            Udp_Connect first = new Udp_Connect("127.0.0.1", 12011);
            first.udp_recv_delegate = delegate(string ip, byte[] buff, int len) { lock (received) received.Add(System.Text.Encoding.ASCII.GetString(buff, 0, len)); };
            Thread.Sleep(200);
            Udp_Connect second = new Udp_Connect("127.0.0.1", 12012);
            first.start_recv();
            second.start_recv();
            try
            {
                byte[] data = System.Text.Encoding.ASCII.GetBytes("12345678");
                List<int> counts = new List<int>();
                // Makes two sends to a name that cannot be resolved, the first with 2, 0, 300 and
                // a count callback. Within the second that follows, the callback must have been
                // given 1 and then 2, and neither failure may stop the good send after them.
                second.creat_udp_pack("no.such.address", 12011, data, data.Length, 2, 0, 300, delegate(int count) { lock (counts) counts.Add(count); }, "bad");
                second.creat_udp_pack("no.such.address", 12011, data, data.Length);
                second.creat_udp_pack("127.0.0.1", 12011, data, data.Length);
                Thread.Sleep(1000);
                lock (counts)
                    Assert.Equal(new[] { 1, 2 }, counts);
                lock (received)
                    Assert.Equal(new[] { "12345678" }, received);
            }
            finally
            {
                // Both connections are closed in finally, so a failed assertion still closes them.
                first.close();
                second.close();
            }
        }

        [Fact]
        public void Refusing_and_silent_devices_end_as_failures()
        {
            // An Android package gives exactly one file to send, app.apk.
            FileAnalyzeAndroid analyze = new FileAnalyzeAndroid();
            analyze.import_file_name = Env.Package(Env.Entry("app.bin", Env.Bytes(100, 5)));
            analyze.import_safefile_name = "app.apk";
            Assert.True(analyze.Aanalyze());
            Device refusing = NewDevice("127.0.0.5", "610102030405", "V1.0");
            // One device refuses the start and the other never answers; with a limit of two, both
            // run together.
            refusing.RefuseStart = true;
            Device silent = NewDevice("127.0.0.6", "610102030406", "V0.0");
            silent.Silent = true;
            List<DEVICE_INFO> targets = new[] { refusing, silent }.Select(Target).ToList();
            Env.Manager.set_device_max(2);
            using (new Network(Env.SEGMENT_IP, Env.DEVICE_PORT, new List<Device> { refusing, silent }))
            {
                // Both devices count as failures, and progress still reaches 100.
                Assert.Equal(new[] { 0, 2, 100 }, Upgrade(targets, new List<int>(), 30));
            }
            Assert.All(targets, t => Assert.False(t.result));
            // A refused start means no file was ever sent to that device.
            Assert.Empty(refusing.Files);
        }
    }
}
