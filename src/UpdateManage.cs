/*
 * Runs device search and multi-device upgrade over one UDP endpoint opened at construction. A
 * search sends asks for each address from a background thread, collects the replies that udp_recv
 * routes to search_reply, and hands the de-duplicated list to its finish callback. An upgrade
 * queues the devices, runs up to device_max DeviceTask objects at once and refills a slot each
 * time one ends, reporting a mean progress and calling finish once. The IP-keyed task map and each
 * run's state are shared by the caller, the receive thread and task callbacks, so start_next,
 * device_finish, device_progress and get_device_task work on them under update_lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using ManagerCenter.IO;

namespace VS802_Update
{
    /// <summary>
    /// Searches devices and upgrades them over the one Udp_Connect of the program. The settings
    /// local_port (this end), device_port and search_ip (where search asks go) come from the XML
    /// settings file. Every packet received is routed here: a search reply to the running search,
    /// a protocol, start or end reply to the DeviceTask of its IP, and a file-transfer packet to
    /// that DeviceTask's FileTask of its fid.
    /// </summary>
    public class UpdateManage
    {
        /// <summary>
        /// One search target: the 6-byte address passed to Protocol.Creat_DeviceSearch_Pack.
        /// </summary>
        public class DEVICE_ADDR
        {
            public byte[] addr;
        }

        public class information
        {
            /// <summary>
            /// True after a search that ran to its end, false after one that was stopped.
            /// </summary>
            public static bool search_flag = false;
        }

        public delegate void Device_Search_Progress_Delegate(int progress);
        public delegate void Device_Search_Finish_Delegate(List<DEVICE_BASE_INFO> dev_info_list);
        public delegate void Update_Finish_Delegate(List<DEVICE_INFO> dev_info_list, int success_count, int fail_count);
        public delegate void Update_Progress_Delegate(int progress);

        /// <summary>
        /// Milliseconds between two search addresses, and how long replies are awaited after the
        /// last one.
        /// </summary>
        private const int SEARCH_INTERVAL = 20;
        private const int SEARCH_WAIT = 1000;

        /// <summary>
        /// Used for both search and upgrade; its receive callback is udp_recv.
        /// </summary>
        public Udp_Connect udp_connect;
        private UInt16 local_port;
        private UInt16 device_port;
        private static Random random = new Random();

        /// <summary>
        /// Guarded by search_lock; true from search_device until the search thread takes its
        /// result, and search_reply drops replies outside that span.
        /// </summary>
        private bool searching = false;
        /// <summary>
        /// Volatile so the search thread's loops see a stop set from another thread without taking
        /// a lock.
        /// </summary>
        private volatile bool search_stop_flag = false;
        private string search_sec_code;
        /// <summary>
        /// Replaced for each search; search copies it before calling finish, so the list finish
        /// gets does not change afterwards.
        /// </summary>
        private List<DEVICE_BASE_INFO> search_list = new List<DEVICE_BASE_INFO>();
        private readonly object search_lock = new object();

        /// <summary>
        /// Read by start_next each time it fills slots, so set_device_max also applies to a run
        /// already going; 1 upgrades the devices one after another.
        /// </summary>
        private int device_max = 1;
        private readonly object update_lock = new object();
        private readonly object progress_lock = new object();
        /// <summary>
        /// Keyed by IP because udp_recv has only the sender's IP to find the task a reply belongs
        /// to.
        /// </summary>
        private Dictionary<string, DeviceTask> device_task_by_ip = new Dictionary<string, DeviceTask>();

        public UpdateManage(string local_ip)
        {
            // UInt16.Parse throws if a port setting is missing or not a number.
            local_port = UInt16.Parse(ManagerCenter.Common.ReadXmlConfig("local_port"));
            device_port = UInt16.Parse(ManagerCenter.Common.ReadXmlConfig("device_port"));
            udp_connect = new Udp_Connect(local_ip, local_port);
            // Set before start_recv so no packet arrives without a handler.
            udp_connect.udp_recv_delegate = udp_recv;
            udp_connect.start_recv();
        }

        public void set_device_max(int max)
        {
            device_max = max;
        }

        #region 设备搜索
        /// <summary>
        /// Sends a search ask in both protocol forms for every address, reporting progress in
        /// percent, then waits for the last replies and calls finish once with one entry per
        /// answering device. Returns false while another search runs.
        /// </summary>
        public bool search_device(string sec_code, string model, List<DEVICE_ADDR> addr_list,
            Device_Search_Progress_Delegate progress, Device_Search_Finish_Delegate finish)
        {
            // Checking and setting searching together under the lock keeps two callers from both
            // starting a search.
            lock (search_lock)
            {
                if (searching)
                    return false;
                searching = true;
                search_stop_flag = false;
                search_sec_code = sec_code;
                search_list = new List<DEVICE_BASE_INFO>();
            }
            // Background thread, so an unfinished search does not keep the process alive; progress
            // and finish run on it, not on the caller's thread.
            Thread search_thread = new Thread(delegate() { search(sec_code, model, addr_list, progress, finish); });
            search_thread.IsBackground = true;
            search_thread.Start();
            return true;
        }

        /// <summary>
        /// Ends a running search early; its finish is still called once. After the end it does
        /// nothing.
        /// </summary>
        public void search_stop()
        {
            // The next search_device clears it again, so a stop with no search running has no
            // lasting effect.
            search_stop_flag = true;
        }

        private void search(string sec_code, string model, List<DEVICE_ADDR> addr_list,
            Device_Search_Progress_Delegate progress, Device_Search_Finish_Delegate finish)
        {
            string search_ip = ManagerCenter.Common.ReadXmlConfig("search_ip");
            // One cid serves every ask of this search.
            byte[] cid = new_cid();
            for (int i = 0; i < addr_list.Count && !search_stop_flag; i++)
            {
                // Versions 1 and 2 are the two protocol forms, so a device that knows either one
                // can answer.
                for (int version = 1; version <= 2; version++)
                {
                    Protocol.SEND_BUFF sendbuff = Protocol.Creat_DeviceSearch_Pack(cid, addr_list[i].addr, model, sec_code, version);
                    udp_connect.creat_udp_pack(search_ip, device_port, sendbuff.buff, sendbuff.len);
                }
                // Integer percent after each address, e.g. 3 addresses report 33, 66 and 100; an
                // empty list reports nothing and goes straight to the wait.
                if (progress != null)
                    progress((i + 1) * 100 / addr_list.Count);
                Thread.Sleep(SEARCH_INTERVAL);
            }
            // 1000 ms in 20 ms steps, so a stop ends the wait within about one step.
            for (int waited = 0; waited < SEARCH_WAIT && !search_stop_flag; waited += SEARCH_INTERVAL)
            {
                Thread.Sleep(SEARCH_INTERVAL);
            }
            List<DEVICE_BASE_INFO> found;
            lock (search_lock)
            {
                // The flag, the end of the search and the copy happen under one lock, so a reply
                // arriving after this is dropped by search_reply and cannot change what finish
                // gets.
                information.search_flag = !search_stop_flag;
                searching = false;
                found = new List<DEVICE_BASE_INFO>(search_list);
            }
            // Called outside the lock, so finish may start a new search at once.
            finish(found);
        }

        /// <summary>
        /// A search reply: address at byte 8, model in the 50 bytes from 14, then key=value lines
        /// with the V1.x keys when the function code has bit 0x80, else the old ones.
        /// </summary>
        private void search_reply(string ip, byte[] pack)
        {
            // A shorter packet cannot hold the address, the model and the start of the key=value
            // text.
            if (pack.Length < 64)
                return;
            // Bit 0x80 of the function code byte marks the V1.x form; udp_recv masks it off for
            // routing.
            bool v10 = (pack[4] & 0x80) != 0;
            // Everything from byte 64 on is read as the key=value text.
            string sdp = Encoding.ASCII.GetString(pack, 64, pack.Length - 64);
            DEVICE_BASE_INFO info = new DEVICE_BASE_INFO();
            info.dest_addr = new byte[6];
            Array.Copy(pack, 8, info.dest_addr, 0, 6);
            info.dev_model = Encoding.ASCII.GetString(pack, 14, 50).Split('\0')[0];
            info.hardware_version = sdp_value(sdp, v10 ? Protocol.SDP_HARDWARE_V10 : Protocol.SDP_HARDWARE);
            info.software_version = sdp_value(sdp, v10 ? Protocol.SDP_SOFTWARE_V10 : Protocol.SDP_SOFTWARE);
            info.mcu_version = sdp_value(sdp, v10 ? Protocol.SDP_MCU_V10 : Protocol.SDP_MCU);
            info.mac = sdp_value(sdp, v10 ? Protocol.SDP_MAC_V10 : Protocol.SDP_MAC);
            // Only V1.x replies carry a protocol; the others get an empty one, which start_next
            // turns into "V0.0".
            info.protocol = v10 ? sdp_value(sdp, Protocol.SDP_PROTOCOL_V10) : "";
            info.dest_ip = ip;
            info.comments = "";
            // The reply is parsed outside the lock; only the state check and the list change need
            // it.
            lock (search_lock)
            {
                if (!searching)
                    return;
                // Every device found takes the security code the search was started with.
                info.sec_code = search_sec_code;
                // A device answering both search forms, or more than once, is kept once, matched
                // on IP plus full address.
                if (!search_list.Any(d => d.dest_ip == ip && d.dest_addr.SequenceEqual(info.dest_addr)))
                    search_list.Add(info);
            }
        }

        /// <summary>
        /// Lines are split on newline or NUL; the key is the text before the first '=' and both
        /// sides are trimmed, so "key = 1.2\r" gives "1.2". The first matching line wins; a line
        /// starting with '=' never matches, and no match gives an empty string.
        /// </summary>
        private static string sdp_value(string sdp, string key)
        {
            foreach (string line in sdp.Split('\n', '\0'))
            {
                int index = line.IndexOf('=');
                if (index > 0 && line.Substring(0, index).Trim() == key)
                    return line.Substring(index + 1).Trim();
            }
            return "";
        }

        /// <summary>
        /// Prints the count, then one line per device led by its full 6-byte address in hex.
        /// </summary>
        public static void device_search_list_printf(List<DEVICE_BASE_INFO> list)
        {
            Console.WriteLine("search device count: " + list.Count);
            foreach (DEVICE_BASE_INFO info in list)
            {
                Console.WriteLine(string.Format("{0} {1} model={2} hardware={3} software={4} mcu={5} mac={6} protocol={7}",
                    MainWindow.ToHexString(info.dest_addr, 0, 6), info.dest_ip, info.dev_model, info.hardware_version,
                    info.software_version, info.mcu_version, info.mac, info.protocol));
            }
        }
        #endregion

        #region 设备升级
        /// <summary>
        /// The state of one update_device call, so the callbacks of its tasks change only their own
        /// run.
        /// </summary>
        private class UpdateRun
        {
            public List<DEVICE_INFO> list;
            public Update_Finish_Delegate finish;
            public Update_Progress_Delegate progress;
            public Queue<DEVICE_INFO> waiting;
            /// <summary>
            /// Maps each running task's descriptor back to its device; the entry goes when the task
            /// finishes.
            /// </summary>
            public Dictionary<DeviceTask.DEVICE_TASK_DESC, DEVICE_INFO> device_by_desc = new Dictionary<DeviceTask.DEVICE_TASK_DESC, DEVICE_INFO>();
            /// <summary>
            /// Holds every device of the run from the start, so devices not yet started count as 0
            /// in the mean.
            /// </summary>
            public Dictionary<DEVICE_INFO, int> progress_by_device = new Dictionary<DEVICE_INFO, int>();
            public int running;
            public int success_count;
            public int fail_count;
            /// <summary>
            /// Set once finish has been called, so a later start_next cannot call it again.
            /// </summary>
            public bool finished;
        }

        /// <summary>
        /// Upgrades every device of the list with a DeviceTask of its own, at most set_device_max
        /// at once, and sets each result. Progress is the mean over the devices, a finished one
        /// counting 100; finish is called once with the success and fail counts.
        /// </summary>
        public void update_device(List<DEVICE_INFO> list, Update_Finish_Delegate finish, Update_Progress_Delegate progress)
        {
            UpdateRun run = new UpdateRun();
            run.list = list;
            run.finish = finish;
            run.progress = progress;
            run.waiting = new Queue<DEVICE_INFO>(list);
            foreach (DEVICE_INFO info in list)
            {
                run.progress_by_device[info] = 0;
            }
            // An empty list starts nothing, so start_next calls finish at once on the caller's
            // thread with both counts 0.
            start_next(run);
        }

        private void start_next(UpdateRun run)
        {
            bool all_done;
            lock (update_lock)
            {
                // Fills free slots up to device_max from the queue, in list order.
                while (run.running < device_max && run.waiting.Count > 0)
                {
                    DEVICE_INFO info = run.waiting.Dequeue();
                    DeviceTask.DEVICE_TASK_DESC desc = new DeviceTask.DEVICE_TASK_DESC();
                    desc.cid = new_cid();
                    desc.dest_addr = info.dest_addr;
                    desc.dest_ip = info.dest_ip;
                    desc.dest_port = device_port;
                    desc.local_port = local_port;
                    desc.dev_model = info.dev_model;
                    desc.sec_code = info.sec_code;
                    desc.version = info.version;
                    // A device without a detected protocol is driven as "V0.0".
                    desc.protocol = string.IsNullOrEmpty(info.protocol) ? "V0.0" : info.protocol;
                    run.device_by_desc[desc] = info;
                    run.running++;
                    // Stored by IP because udp_recv finds tasks only through this map; the
                    // callbacks capture run so they update this run alone.
                    device_task_by_ip[desc.dest_ip] = new DeviceTask(desc, udp_connect,
                        delegate(DeviceTask.DEVICE_TASK_DESC d, Protocol.UPDATE_FLAG result) { device_finish(run, d, result); },
                        delegate(DeviceTask.DEVICE_TASK_DESC d, int p) { device_progress(run, d, p); }, false);
                }
                // True only for the call that first sees nothing running or waiting; finished is
                // set at once so no other call repeats finish.
                all_done = run.running == 0 && run.waiting.Count == 0 && !run.finished;
                run.finished |= all_done;
            }
            if (all_done)
            {
                // Called outside update_lock, so finish can start a new upgrade without waiting.
                run.finish(run.list, run.success_count, run.fail_count);
            }
        }

        private void device_finish(UpdateRun run, DeviceTask.DEVICE_TASK_DESC desc, Protocol.UPDATE_FLAG result)
        {
            lock (update_lock)
            {
                DEVICE_INFO info = run.device_by_desc[desc];
                info.result = result == Protocol.UPDATE_FLAG.UPDATE_FLAG_OK;
                if (info.result)
                    run.success_count++;
                else
                    run.fail_count++;
                // A finished device counts fully in the mean whether it succeeded or failed.
                run.progress_by_device[info] = 100;
                run.device_by_desc.Remove(desc);
                run.running--;
                // Later packets from this IP find no task and are dropped by udp_recv.
                device_task_by_ip.Remove(desc.dest_ip);
            }
            // Progress is reported before the freed slot is filled; update_lock is released before
            // this call, since report_progress takes progress_lock first and update_lock inside
            // it.
            report_progress(run);
            start_next(run);
        }

        private void device_progress(UpdateRun run, DeviceTask.DEVICE_TASK_DESC desc, int progress)
        {
            lock (update_lock)
            {
                DEVICE_INFO info;
                // A report after the device finished finds no entry and is ignored, so the 100 set
                // by device_finish stays.
                if (!run.device_by_desc.TryGetValue(desc, out info))
                    return;
                run.progress_by_device[info] = progress;
            }
            report_progress(run);
        }

        /// <summary>
        /// Reports go out one at a time, so the last one out is the newest mean.
        /// </summary>
        private void report_progress(UpdateRun run)
        {
            lock (progress_lock)
            {
                int mean;
                lock (update_lock)
                {
                    // Truncated mean, e.g. devices at 100, 33 and 0 give 44.
                    mean = (int)run.progress_by_device.Values.Average();
                }
                if (run.progress != null)
                    run.progress(mean);
            }
        }
        #endregion

        #region 接收处理
        /// <summary>
        /// Runs on the receive thread for every packet; a V1.x packet whose key does not check is
        /// dropped by RE_BUFF_Modify_V10.
        /// </summary>
        private void udp_recv(string destip, byte[] buff, int len)
        {
            try
            {
                // Only the returned pack is read from here on; null means the packet was rejected.
                byte[] pack = Protocol.RE_BUFF_Modify_V10(buff, len);
                // Bytes 4 and 5, the function code and the command, must exist.
                if (pack == null || pack.Length < 8)
                    return;
                byte cmd = pack[5];
                // Bit 0x80 only marks the V1.x form, so both forms reach the same case.
                switch ((Protocol.FUNC_CODE)(pack[4] & 0x7F))
                {
                    case Protocol.FUNC_CODE.FUNC_UPDATE_MANAGE:
                        if (cmd == (byte)Protocol.UPDATE_MANAGE_COMMON.CMD_SEARCH_REPLY)
                            search_reply(destip, pack);
                        else if (cmd == (byte)Protocol.UPDATE_MANAGE_COMMON.CMD_UPDATE_START_REPLY)
                            send_device_msg(destip, DeviceTask.DEVICE_TASK_MSG_VAL.MSG_UPDATE_START_REPLY, pack);
                        else if (cmd == (byte)Protocol.UPDATE_MANAGE_COMMON.CMD_UPDATE_END_REPLY)
                            send_device_msg(destip, DeviceTask.DEVICE_TASK_MSG_VAL.MSG_UPDATE_END_REPLY, pack);
                        break;
                    case Protocol.FUNC_CODE.FUNC_PROTOCOL_DETECT:
                        if (cmd == (byte)Protocol.PROTOCOL_DETECT_COMMON.CMD_PROTOCOL_REPLY)
                            send_device_msg(destip, DeviceTask.DEVICE_TASK_MSG_VAL.MSG_UPDATE_PROTOCOL_REPLY, pack);
                        break;
                    case Protocol.FUNC_CODE.FUNC_FILE_TRANSFER:
                        // The fid sits at byte 8 in a data ask and at 24 in an end ask, where
                        // FileTask.recv_pack also reads it.
                        int fid_offset = cmd == (byte)Protocol.FILE_TRANSFER_COMMON.CMD_FILE_DATA_ASK ? 8 : 24;
                        DeviceTask device_task = get_device_task(destip);
                        // Packets with no upgrade running for that IP, or too short to hold the
                        // fid, are dropped.
                        if (device_task == null || pack.Length < fid_offset + 2)
                            return;
                        FileTask file_task = device_task.search_file_task(new byte[] { pack[fid_offset], pack[fid_offset + 1] });
                        if (file_task != null)
                            file_task.recv_pack(pack);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from parsing or routing is logged here, so none leaves the receive
                // callback.
                LogWrite.Add_log_unusual("UpdateManage.udp_recv异常:" + ex.ToString());
            }
        }

        private DeviceTask get_device_task(string ip)
        {
            // Locked because start_next and device_finish change the map on other threads.
            lock (update_lock)
            {
                DeviceTask device_task;
                device_task_by_ip.TryGetValue(ip, out device_task);
                return device_task;
            }
        }

        private void send_device_msg(string ip, DeviceTask.DEVICE_TASK_MSG_VAL msg_val, byte[] pack)
        {
            DeviceTask device_task = get_device_task(ip);
            if (device_task == null)
                return;
            DeviceTask.DEVICE_TASK_MSG msg = new DeviceTask.DEVICE_TASK_MSG();
            msg.msg = msg_val;
            msg.argc = pack;
            msg.dest_ip = ip;
            // The whole packet goes to the task as argc.
            device_task.send_msg(msg);
        }
        #endregion

        private static byte[] new_cid()
        {
            byte[] cid = new byte[4];
            // Locked because System.Random is not thread-safe and cids are made both on the search
            // thread and in start_next.
            lock (random)
            {
                random.NextBytes(cid);
            }
            return cid;
        }
    }
}
