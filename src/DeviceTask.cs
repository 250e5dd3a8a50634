//utf-8
using System;
using System.Threading;
using System.Windows;
using ManagerCenter;
using ManagerCenter.IO;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;

namespace VS802_Update
{
    /// <summary>
    /// Runs one device's update session over a Udp_Connect. It negotiates transfer parameters, asks
    /// the device to start, sends every file found under two local folders through FileTask
    /// objects, then sends an end request and reports the outcome through the finish callback. A
    /// thread-pool loop in device_update drains a queue that send_msg fills. Replies, resend
    /// timeouts and destroy requests all arrive there as DEVICE_TASK_MSG values, and
    /// Device_Task_Msg_deal acts on each one only in its matching DEVICE_TASK_STATE. File
    /// completions come back through FileTask_Finish_CallBack, which retries failed files, moves
    /// from the loader list to the main list and sends the end request once nothing is left.
    /// task_state, both FILE_INFO lists and file_task_list are shared between the loop and those
    /// callbacks.
    /// </summary>
    public class DeviceTask
    {
        /// <summary>
        /// Message kinds carried on the device queue. REPLY values are posted from outside through
        /// send_msg with the device payload in argc. TIMEOUT values are posted by the matching ask
        /// delegate. DESTORY is posted by Device_Task_Destroy and by the final failure of a file.
        /// </summary>
        public enum DEVICE_TASK_MSG_VAL
        {
            MSG_UPDATE_START_ASK,
            MSG_UPDATE_START_REPLY,
            MSG_UPDATE_START_TIMEOUT,
            MSG_UPDATE_END_ASK,
            MSG_UPDATE_END_REPLY,
            MSG_UPDATE_END_TIMEOUT,
            MSG_UPDATE_PROTOCOL_ASK,
            MSG_UPDATE_PROTOCOL_REPLY,
            MSG_UPDATE_PROTOCOL_TIMEOUT,
            MSG_UPDATE_DESTORY,
        }

        /// <summary>
        /// Session states. Each reply or timeout is handled only while the state is its matching
        /// wait state, so a late duplicate reply or a timeout after a reply is ignored.
        /// STA_UPDATE_EXIT is entered only when a destroy arrives while FileTasks are still
        /// running, and it holds until the last of them reports back.
        /// </summary>
        public enum DEVICE_TASK_STATE
        {
            STA_NORMOAL_STANDBY,
            STA_WAIT_PROTOCOL_REPLY,
            STA_WAIT_START_REPLY,
            STA_UPDATING_STEP1,
            STA_UPDATING_STEP2,
            STA_UPDATE_EXIT,
            STA_WAIT_END_REPLY,
        }

        /// <summary>
        /// Per-file life cycle. toggle_file_transfer moves IDEL to TRANSFERING. A failure with
        /// retries left moves the file back to IDEL so it is picked again. Success or a final
        /// failure both end in FINISHED, and FILE_INFO.result tells which.
        /// </summary>
        public enum FILE_TASK_STATE
        {
            STA_IDEL,
            STA_TRANSFERING,
            STA_FINISHED,
        }

        /// <summary>
        /// Session parameters shared by every file. Zero numeric fields are filled by
        /// device_task_desc_preinit, and time_out, resend_delay, block_size, task_max and Transport
        /// may be changed by the protocol reply before any file is sent.
        /// </summary>
        public class DEVICE_TASK_DESC
        {
            public string dest_ip;
            public UInt16 dest_port;
            public UInt16 local_port;
            public string dev_model;
            public string sec_code;
            public string version;

            /// <summary>
            /// Builds the same field dump that device_task_desc_printf writes to the upgrade log,
            /// with one field per CRLF-terminated line.
            /// </summary>
            public override string ToString()
            {
                String str = String.Empty;
                str += "DEVICE TASK DESC:";
                str += "\r\n";
                str += "cid: " + ByteToString(cid, 4);
                str += "\r\n";
                str += "dest_addr: " + ByteToString(dest_addr, 6);
                str += "\r\n";
                str += "dest_ip: " + dest_ip;
                str += "\r\n";
                str += "dest_port: " + dest_port;
                str += "\r\n";
                str += "local_port: " + local_port;
                str += "\r\n";
                str += "sec_code: " + sec_code;
                str += "\r\n";
                str += "dev_model: " + dev_model;
                str += "\r\n";
                str += "version: " + version;
                str += "\r\n";
                str += "block_size: " + block_size;
                str += "\r\n";
                str += "time_out: " + time_out;
                str += "\r\n";
                str += "task_max: " + task_max;
                str += "\r\n";
                str += "resend_delay: " + resend_delay;
                str += "\r\n";
                str += "try_count: " + try_count;
                str += "\r\n";
                str += "check_type: " + check_type;
                str += "\r\n";
                str += "Transport: " + Transport;
                str += "\r\n";
                return str;
            }
            /// <summary>
            /// Formats exactly len bytes as two-digit uppercase hex, each followed by a space, so
            /// {0x0A, 0xFF} with len 2 gives "0A FF ". A len larger than the array throws
            /// IndexOutOfRangeException.
            /// </summary>
            public string ByteToString(byte[] InBytes, int len)
            {
                string returnStr = "";
                for (int i = 0; i < len; i++)
                {
                    returnStr += string.Format("{0:X2} ", InBytes[i]);
                }
                return returnStr;
            }
            /// <summary>
            /// Four bytes sent in every request and used in Build_Pack_Magic keys, so resend
            /// entries for different devices on the same IP stay apart.
            /// </summary>
            public Byte[] cid = new Byte[4];
            public Byte[] dest_addr = new Byte[6];
            public UInt32 block_size = 0;
            public Protocol.FILE_CHECK_TYPE check_type = Protocol.FILE_CHECK_TYPE.TYPE_NONE;
            public UInt32 time_out = 0;
            public UInt32 resend_delay = 0;
            public UInt32 task_max = 0;
            public UInt32 try_count = 0;
            /// <summary>
            /// Protocol tag. A value containing "V1.4" makes device_update send the uppercase SDP
            /// keys.
            /// </summary>
            public string protocol = "V0.0";
            public string Transport = "UDP";
        }

        /// <summary>
        /// One local file to be sent. The two-byte fid links this entry to the FileTask that
        /// carries it, and it is replaced with a new unique value each time the file is started.
        /// </summary>
        public class FILE_INFO
        {
            public string local_file_name;
            /// <summary>
            /// Device-side name built by creat_file_info_list, with a drive-like prefix such as
            /// "0:".
            /// </summary>
            public string file_name;
            public UInt32 file_len;
            public byte[] fid = new byte[2];
            public int progress;
            public bool result = false;
            public FILE_TASK_STATE stat = FILE_TASK_STATE.STA_IDEL;
            public int try_count = 0;
            public override string ToString()
            {
                String str = String.Empty;
                str += string.Format("local_file_name={0}  ", local_file_name);
                str += string.Format("file_name={0}  ", file_name);
                str += string.Format("fid={0} {1}  ", fid[0], fid[1]);
                str += string.Format("file_len={0}  ", file_len);
                str += string.Format("result={0}  ", result);
                str += string.Format("stat={0}  ", stat);
                str += string.Format("progress={0}  ", progress);
                str += string.Format("try_count={0}  ", try_count);
                return str;
            }
        }

        /// <summary>
        /// One queued event. argc holds the raw reply bytes, and its byte at offset 80 is the
        /// status flag read for start and end replies.
        /// </summary>
        public class DEVICE_TASK_MSG
        {
            public DEVICE_TASK_MSG_VAL msg;
            public byte[] argc;
            public string dest_ip;
            public string dest_port;
            public override string ToString()
            {
                String str = String.Empty;
                str += msg.ToString();
                str += "\r\n";
                // Encoding.Default throws ArgumentNullException on a null argc, so this is only
                // for messages that carry a payload.
                str += System.Text.Encoding.Default.GetString(this.argc);
                str += "\r\n";
                str += dest_ip;
                str += "\r\n";
                str += dest_port;
                return str;
            }
        }




        /// <summary>
        /// Receives the whole-device percentage from calculate_device_progress, not a single file's
        /// value.
        /// </summary>
        public delegate void DeviceTask_Progress_CallBack(DEVICE_TASK_DESC task_desc, int progress);
        public delegate void DeviceTask_Finish_CallBack(DEVICE_TASK_DESC task_desc, Protocol.UPDATE_FLAG result);

        public DEVICE_TASK_DESC devic_desc;
        /// <summary>
        /// Set only by destroy. device_update returns once it sees it, and the inner drain loop
        /// stops between messages.
        /// </summary>
        private bool update_finish = false;
        private bool start_flag = false;

        private Udp_Connect udp_connect;
        
        /// <summary>
        /// FileTasks now running. toggle_file_transfer adds under file_task_lock and
        /// FileTask_Finish_CallBack removes under it, so its Count is the number of transfers in
        /// flight.
        /// </summary>
        private List<FileTask> file_task_list = new List<FileTask>();

        public static UInt32 TASK_MAX = 1;//同时传输任务线程数量

        /// <summary>
        /// Instance defaults used by device_task_desc_preinit only for fields that arrive as zero;
        /// time_out and resend_delay are in the units the resend logic expects, passed on
        /// unchanged.
        /// </summary>
        public UInt32 TIMEOUT_MAX = 5000;
        public UInt32 RESEND_DELAY = 500;
        public UInt32 BLOCK_SIZE = 1024;
        public UInt32 TRY_COUNT_MAX = 3;

        /// <summary>
        /// Starts as OK in the constructor, and every later assignment sets ERRO, so one failure
        /// anywhere makes the end request and the finish callback report an error.
        /// </summary>
        private Protocol.UPDATE_FLAG task_result;

        /// <summary>
        /// Files from file_path1, sent one at a time in step 1 before any file of the second list.
        /// </summary>
        List<FILE_INFO> file_info_list1 = new List<FILE_INFO>();
        /// <summary>
        /// Files from file_path2, sent in step 2 with up to task_max transfers at once.
        /// </summary>
        List<FILE_INFO> file_info_list2 = new List<FILE_INFO>();




        /// <summary>
        /// Wakes device_update when send_msg queues a message. destroy sets it one last time,
        /// disposes it and nulls it, and send_msg checks for null afterwards.
        /// </summary>
        private AutoResetEvent autoreset = new AutoResetEvent(false);
        /// <summary>
        /// FIFO of pending messages. The head is handled first and only then removed, so messages
        /// posted while it is handled wait behind it.
        /// </summary>
        private List<DEVICE_TASK_MSG> Device_Task_Queue = new List<DEVICE_TASK_MSG>();
        private readonly object file_task_lock = new object();
        private object file_task_process_lock = new object();
        private readonly object file_info_list1_lock = new object();
        /// <summary>
        /// Guards Add in send_msg, RemoveAt in device_update and the dispose of autoreset in
        /// destroy.
        /// </summary>
        Mutex mutex_Device_Task_Queue = new Mutex();
        Thread update_thread;

        private DEVICE_TASK_STATE task_state;


        /// <summary>
        /// Loader files for step 1. The directory must exist, or get_all_files throws when the
        /// constructor runs.
        /// </summary>
        public static string file_path1 = MainWindow.baseDirectory + "temp\\loader\\";
        public static string file_path2 = MainWindow.baseDirectory + "temp\\files\\";

        private int fid_test = 0;
        /// <summary>
        /// Diagnostic counters, written by FileTask_Finish_CallBack and not read elsewhere in the
        /// class.
        /// </summary>
        private UInt32 finish_CallBack_count = 0;
        private int unfinish_file_count1 = 0;
        private int unfinish_file_count2 = 0;
        /// <summary>
        /// Gates the verbose per-file log lines in FileTask_Finish_CallBack.
        /// </summary>
        private bool print_enable = true;
        private DeviceTask_Finish_CallBack device_finish_callback;
        private DeviceTask_Progress_CallBack device_progress_callback;
        
        /// <summary>
        /// Setup order matters. Defaults are filled before printing so the log shows the values
        /// really used. Both file lists are built before the loop is queued, because the start
        /// reply and the finish callback read them. The session starts as soon as the thread pool
        /// runs device_update, so the caller does not start it separately.
        /// </summary>
        public DeviceTask(DEVICE_TASK_DESC devic_desc, Udp_Connect udp_con, 
            DeviceTask_Finish_CallBack finish_callback, DeviceTask_Progress_CallBack progress_callback, bool start_flag)
        {
            this.devic_desc = devic_desc;
            this.udp_connect = udp_con;
            this.start_flag = start_flag;
            device_finish_callback = finish_callback;
            device_progress_callback = progress_callback;
            task_result = Protocol.UPDATE_FLAG.UPDATE_FLAG_OK;
            device_task_desc_preinit(devic_desc);

            device_task_desc_printf(devic_desc);
            creat_file_info_list(get_all_files(file_path1), file_info_list1);
            creat_file_info_list(get_all_files(file_path2), file_info_list2);
            ThreadPool.QueueUserWorkItem(device_update, null);
        }

        /// <summary>
        /// Stops the loop directly through destroy. Unlike the destroy message, it neither sends an
        /// end request nor calls the finish callback.
        /// </summary>
        public void Stop()
        {
            destroy();
            if (update_thread != null)
            {
                update_thread.Abort();
            }
        }
        /// <summary>
        /// Changes the caller's object in place. Each zero field takes the class default, so a desc
        /// with task_max 0 ends with TASK_MAX, which is 1 unless changed. check_type is forced to
        /// TYPE_NONE whatever the caller set.
        /// </summary>
        public void device_task_desc_preinit(DEVICE_TASK_DESC desc)
        {
            if (desc.block_size == 0)
            {
                desc.block_size = BLOCK_SIZE;
            }
            if (desc.resend_delay == 0)
            {
                desc.resend_delay = RESEND_DELAY;
            }
            if (desc.task_max == 0)
            {
                desc.task_max = TASK_MAX;
            }
            if (desc.time_out == 0)
            {
                desc.time_out = TIMEOUT_MAX;
            }
            if (desc.try_count == 0)
            {
                desc.try_count = TRY_COUNT_MAX;
            }
            desc.check_type = Protocol.FILE_CHECK_TYPE.TYPE_NONE;
        }
        /// <summary>
        /// Starts new FileTasks until file_task_list reaches the step's limit. In step 1 the limit
        /// is 1, so loader files go strictly one after another. In step 2 the limit is task_max. An
        /// empty loader list moves straight to step 2. It returns 0 when it started tasks or found
        /// the limit already reached, and -1 when the state is neither step or no file is idle.
        /// info carries the reason to the caller's log.
        /// </summary>
        private int toggle_file_transfer(ref string info)
        {

            // Held across the whole fill, so two callbacks finishing together cannot both see room
            // for one more task and exceed the limit.
            lock (file_task_lock)
            {
                {
                    List<FILE_INFO> list;
                    UInt32 increment;
                    if (task_state == DEVICE_TASK_STATE.STA_UPDATING_STEP1)
                    {
                        list = file_info_list1;
                        increment = 1;
                        // Only a list that is empty from the start switches here. A loader list
                        // whose files are all finished is moved to step 2 by
                        // FileTask_Finish_CallBack instead.
                        if (file_info_list1.Count == 0)
                        {
                            list = file_info_list2;
                            task_state = DEVICE_TASK_STATE.STA_UPDATING_STEP2;
                            increment = devic_desc.task_max;
                        }
                    }
                    else if (task_state == DEVICE_TASK_STATE.STA_UPDATING_STEP2)
                    {
                        list = file_info_list2;
                        increment = devic_desc.task_max;
                    }
                    else
                    {
                        increment = 1;
                        info = string.Format("task_state任务状态未知，不等于STA_UPDATING_STEP1，也不等于STA_UPDATING_STEP2,导致提前返回,file_task_list.Count={0}", file_task_list.Count);
                        return -1;
                    }

                    int idel_file_count = get_idel_file_count(list);
                    FILE_INFO file;
                    if (idel_file_count > 0)
                    {
                        // A full list is not an error. info is set, the loop below runs zero
                        // times, and the method still returns 0.
                        if (!(file_task_list.Count < increment))
                        {
                            info = string.Format("file_task_list.Count < task_max不成立,导致提前返回,file_task_list.Count={0}", file_task_list.Count);
                        }
                        // Example: in step 2 with task_max 3, one task running and two idle files,
                        // the loop starts two tasks and stops at Count 3.
                        while (file_task_list.Count < increment)
                        {
                            file = get_next_file(list);
                            if (file == null)//file_info_list里没有等待传输的文件
                            {
                                info = string.Format("file = get_next_file(list)得到的结果为null，导致提前返回,file_task_list.Count={0}", file_task_list.Count);
                                return 0;
                            }
                            // Marking the file TRANSFERING before the next get_next_file keeps the
                            // same file from being picked twice in this loop.
                            file.stat = FILE_TASK_STATE.STA_TRANSFERING;
                            file.progress = 0;

                            FileTask.FILE_TASK_DESC file_task_desc = new FileTask.FILE_TASK_DESC();

                            DateTime before = DateTime.Now;
                            // A fresh fid for each attempt, so a report from an earlier attempt of
                            // the same file cannot match this one.
                            file.fid = getFid();
                            DateTime after = DateTime.Now;
                            TimeSpan ts = after.Subtract(before);
                            Console.WriteLine(string.Format("生成file.fid用时：{0}", ts.Milliseconds));

                            file_task_desc.cid = devic_desc.cid;
                            file_task_desc.fid = file.fid;
                            file_task_desc.file_len = file.file_len;
                            // Whole kilobytes, truncated: a 5000-byte file gives 4. This is
                            // independent of block_size.
                            file_task_desc.file_framelen = file.file_len / 1024;
                            file_task_desc.local_file_name = file.local_file_name;
                            file_task_desc.file_name = file.file_name;
                            file_task_desc.dest_ip = devic_desc.dest_ip;
                            file_task_desc.dest_port = devic_desc.dest_port;
                            file_task_desc.check_type = devic_desc.check_type;
                            file_task_desc.local_port = devic_desc.local_port;
                            file_task_desc.resend_delay = devic_desc.resend_delay;
                            file_task_desc.time_out = devic_desc.time_out;
                            file_task_desc.block_size = devic_desc.block_size;
                            file_task_desc.type = Protocol.FILE_TRANSFER_TYPE.TYPE_DOWMLOAD;
                            file_task_desc.protocol = devic_desc.protocol;
                            file_task_desc.Transport = devic_desc.Transport;

                            // Each FileTask reports back through this object's finish and progress
                            // callbacks, which find the file again by fid.
                            FileTask file_task = new FileTask(file_task_desc, this.udp_connect, false, this.FileTask_Finish_CallBack
                                , this.FileTask_Progress_CallBack);
                            file_task.File_Task_Start();
                            file_task_list.Add(file_task);
                        }
                        return 0;
                    }
                    else
                    {
                        info = string.Format("没有需要传输的任务了，get_idel_file_count(list)={0}", idel_file_count);
                    }
                }
            }
            
            return -1;
        }

        /// <summary>
        /// Draws fids until one matches no entry in either file list, so every fid in use is unique
        /// across both lists.
        /// </summary>
        private byte[] getFid()
        {
            byte[] fid = Get_fid();

            while (search_file_fid_exist(fid))
            {
                fid = Get_fid();
            }

            return fid;
        }

        /// <summary>
        /// Writes the parameters to the console and the full ToString dump to the upgrade log. It
        /// is called once at construction and again after negotiation, so both the requested and
        /// the agreed values are logged.
        /// </summary>
        public void device_task_desc_printf(DEVICE_TASK_DESC desc)
        {
            Console.WriteLine("DEVICE TASK DESC:");

            Console.WriteLine("cid: " + ByteToString(desc.cid, 4));
            Console.WriteLine("dest_addr: " + ByteToString(desc.dest_addr, 6));
            Console.WriteLine("dest_ip: " + desc.dest_ip);
            Console.WriteLine("dest_port: " + desc.dest_port);
            Console.WriteLine("local_port: " + desc.local_port);
            Console.WriteLine("sec_code: " + desc.sec_code);
            Console.WriteLine("dev_model: " + desc.dev_model);
            Console.WriteLine("version: " + desc.version);
            Console.WriteLine("block_size: " + desc.block_size);
            Console.WriteLine("time_out: " + desc.time_out);
            Console.WriteLine("task_max: " + desc.task_max);
            Console.WriteLine("resend_delay: " + desc.resend_delay);
            Console.WriteLine("try_count: " + desc.try_count);
            Console.WriteLine("check_type: " + desc.check_type);

            LogWrite.Add_log_upgrade(desc.ToString());
        }
        /// <summary>
        /// The mutex guards the queue against the removal in device_update, and the event against
        /// destroy. The event is set after the add, so the loop finds the message when it wakes; a
        /// message after destroy is queued and never handled.
        /// </summary>
        public void send_msg(DEVICE_TASK_MSG msg)
        {
            mutex_Device_Task_Queue.WaitOne();
            Device_Task_Queue.Add(msg);
            if (autoreset != null)
                autoreset.Set();
            mutex_Device_Task_Queue.ReleaseMutex();
        }

        private void Device_Task_Start()
        {
            if (start_flag == false)
            {
                update_thread.Start();
                set_task_stat(DEVICE_TASK_STATE.STA_WAIT_PROTOCOL_REPLY);
                Send_Update_Protocol_Ask(build_sdp_info());
            }

        }
        /// <summary>
        /// Teardown goes through the queue so it runs on the loop thread and follows the state
        /// rules in Device_Task_Msg_deal, instead of racing a message already being handled.
        /// </summary>
        public void Device_Task_Destroy()
        {
            DEVICE_TASK_MSG msg = new DEVICE_TASK_MSG();
            msg.msg = DEVICE_TASK_MSG_VAL.MSG_UPDATE_DESTORY;
            send_msg(msg);
        }


        /// <summary>
        /// Same format as DEVICE_TASK_DESC.ByteToString: two hex digits and a trailing space per
        /// byte.
        /// </summary>
        public string ByteToString(byte[] InBytes, int len)
        {
            string returnStr = "";
            for (int i = 0; i < len; i++)
            {
                returnStr += string.Format("{0:X2} ", InBytes[i]);
            }
            return returnStr;
        }
        /// <summary>
        /// Key under which udp_connect keeps a resending packet. The same command name, cid and IP
        /// are rebuilt for remove_pack when the reply arrives. With cid 01 02 03 04 the protocol
        /// key is "ProtocolAsk01 02 03 04 " followed by dest_ip.
        /// </summary>
        private string Build_Pack_Magic(string cmd_str)
        {
            string str = cmd_str;
            str += ByteToString(devic_desc.cid, 4);
            str += devic_desc.dest_ip;
            return str;
        }
        /// <summary>
        /// Called by udp_connect with the current send count. Counts 1 to 3 do nothing. Count 4,
        /// the same 4 passed to creat_udp_pack, posts the protocol timeout, which the loop honours
        /// only if no reply has moved the state on.
        /// </summary>
        private void Update_Protocol_Ask_Delegate(int sendcount)
        {
            switch (sendcount)
            {
                case 1:
                case 2:
                case 3:
                    break;
                case 4:
                    {

                        DEVICE_TASK_MSG msg = new DEVICE_TASK_MSG();
                        msg.msg = DEVICE_TASK_MSG_VAL.MSG_UPDATE_PROTOCOL_TIMEOUT;
                        send_msg(msg);
                    }
                    break;
            }
        }

        /// <summary>
        /// Same rule as Update_Protocol_Ask_Delegate: only send count 4 posts the start timeout.
        /// </summary>
        private void Update_Start_Ask_Delegate(int sendcount)
        {
            switch (sendcount)
            {
                case 1:
                case 2:
                case 3:
                    break;
                case 4:
                    {

                        DEVICE_TASK_MSG msg = new DEVICE_TASK_MSG();
                        msg.msg = DEVICE_TASK_MSG_VAL.MSG_UPDATE_START_TIMEOUT;
                        send_msg(msg);
                    }
                    break;
            }
        }

        /// <summary>
        /// Same rule again: only send count 4 posts the end timeout.
        /// </summary>
        private void Update_End_Ask_Delegate(int sendcount)
        {
            switch (sendcount)
            {
                case 1:
                case 2:
                case 3:
                    break;
                case 4:
                    {

                        DEVICE_TASK_MSG msg = new DEVICE_TASK_MSG();
                        msg.msg = DEVICE_TASK_MSG_VAL.MSG_UPDATE_END_TIMEOUT;
                        send_msg(msg);
                    }
                    break;
            }
        }
        /// <summary>
        /// Hands the request to udp_connect for repeated sending every resend_delay. Only
        /// remove_pack with the matching Build_Pack_Magic key stops the resends, so each reply
        /// handler removes its packet before moving on.
        /// </summary>
        private void Send_Update_Protocol_Ask(string sdp_info)
        {

            Protocol.SEND_BUFF sendbuff = Protocol.Creat_UpdateProtocolAsk_Pack(devic_desc.cid,
                sdp_info, devic_desc.protocol);
            udp_connect.creat_udp_pack(devic_desc.dest_ip, devic_desc.dest_port, sendbuff.buff, sendbuff.len,
                4, 10, (int)devic_desc.resend_delay, Update_Protocol_Ask_Delegate, Build_Pack_Magic("ProtocolAsk"));
        }
        private void Send_Update_Start_Ask()
        {
            Protocol.SEND_BUFF sendbuff = Protocol.Creat_UpdateStartAsk_Pack(devic_desc.cid, 
                devic_desc.dest_addr, devic_desc.dev_model, devic_desc.version, devic_desc.protocol);
            udp_connect.creat_udp_pack(devic_desc.dest_ip, devic_desc.dest_port, sendbuff.buff, sendbuff.len,
                4, 10, (int)devic_desc.resend_delay, Update_Start_Ask_Delegate, Build_Pack_Magic("UpdateStartAsk"));
        }
        /// <summary>
        /// task_result goes into the request, so every path sets it to its final value before
        /// calling this.
        /// </summary>
        private void Send_Update_End_Ask()
        {
            Protocol.SEND_BUFF sendbuff = Protocol.Creat_UpdateEndAsk_Pack(devic_desc.cid,
                devic_desc.dest_addr, devic_desc.dev_model, task_result, devic_desc.version, devic_desc.protocol);
            udp_connect.creat_udp_pack(devic_desc.dest_ip, devic_desc.dest_port, sendbuff.buff, sendbuff.len,
                4, 10, (int)devic_desc.resend_delay, Update_End_Ask_Delegate, Build_Pack_Magic("UpdateEndAsk"));
            LogWrite.Add_log_unusual(devic_desc.dest_ip + "发送升级结束请求, 具体数据");
        }
        /// <summary>
        /// update_finish is set first so the woken loop sees it and returns. The event is set
        /// before it is disposed, which releases a loop blocked in WaitOne. Nulling it under the
        /// mutex makes later send_msg calls skip Set.
        /// </summary>
        private void destroy()
        {
            update_finish = true;

            mutex_Device_Task_Queue.WaitOne();
            if (autoreset != null)
            {
                autoreset.Set();
                autoreset.Dispose();
                autoreset = null;
            }
            mutex_Device_Task_Queue.ReleaseMutex();
        }
        /// <summary>
        /// A plain field write with no lock. It is called from the loop thread and from FileTask
        /// callbacks alike.
        /// </summary>
        public void set_task_stat(DEVICE_TASK_STATE stat)
        {
            task_state = stat;
        }
        public DEVICE_TASK_STATE get_task_stat()
        {
            return task_state;
        }
        /// <summary>
        /// Entry point on the thread pool. It sends the protocol ask, then loops: it waits while
        /// the queue is empty and handles messages in order until destroy sets update_finish.
        /// </summary>
        private void device_update(object o)
        {
            // The session passes through standby and at once waits for the protocol reply, so a
            // reply that arrives after this point is accepted.
            set_task_stat(DEVICE_TASK_STATE.STA_NORMOAL_STANDBY);
            set_task_stat(DEVICE_TASK_STATE.STA_WAIT_PROTOCOL_REPLY);
            if (devic_desc.protocol != null && devic_desc.protocol.Contains("V1.4"))
            {
                Send_Update_Protocol_Ask(build_sdp_info_V10());
            } 
            else
            {
                Send_Update_Protocol_Ask(build_sdp_info());
            }

            DEVICE_TASK_MSG temp_msg;
            while (true)
            {
                if (update_finish == true)
                {
                    return;
                }

                // An AutoResetEvent stays set until one wait consumes it, so a message queued
                // between this check and WaitOne still lets the wait return at once.
                if (Device_Task_Queue.Count == 0)
                {
                    autoreset.WaitOne();
                }

                // A break on update_finish leaves any remaining messages in the queue unhandled.
                while (Device_Task_Queue.Count > 0)
                {
                    if (update_finish == true)
                    {
                        break;
                    }

                    temp_msg = Device_Task_Queue[0];
                    // A null entry is skipped but still removed below, so it cannot block the
                    // queue.
                    if (temp_msg != null)
                    {
                        Device_Task_Msg_deal(temp_msg);
                    }
                    mutex_Device_Task_Queue.WaitOne();
                    Device_Task_Queue.RemoveAt(0);
                    mutex_Device_Task_Queue.ReleaseMutex();
                }
            }
        }
        
        private void Device_Task_Msg_deal(DEVICE_TASK_MSG revmsg)
        {

            switch (revmsg.msg)
            {
                case DEVICE_TASK_MSG_VAL.MSG_UPDATE_START_REPLY:
                    {
                        if (get_task_stat() == DEVICE_TASK_STATE.STA_WAIT_START_REPLY)
                        {
                            udp_connect.remove_pack(devic_desc.dest_ip, Build_Pack_Magic("UpdateStartAsk"));
                            // Byte 80 of the start reply is the status: 1 starts the transfer. A
                            // missing or shorter payload counts as an error.
                            if (revmsg.argc != null && revmsg.argc.Length > 80 && revmsg.argc[80] == 1)
                            {
                                set_task_stat(DEVICE_TASK_STATE.STA_UPDATING_STEP1);
                                string str = null;
                                // In step 1 this starts the first loader file, or moves to step 2
                                // and starts up to task_max files if there are no loader files.
                                toggle_file_transfer(ref str);
                                // A package with no file to send goes straight to the end request.
                                if (file_info_list1.Count == 0 && file_info_list2.Count == 0)
                                {
                                    set_task_stat(DEVICE_TASK_STATE.STA_WAIT_END_REPLY);
                                    Send_Update_End_Ask();
                                }
                                LogWrite.Add_log_unusual(revmsg.dest_ip + "收到升级开始应答0185，执行toggle_file_transfer（）");
                                if (str != null)
                                {
                                    LogWrite.Add_log_unusual(revmsg.dest_ip + str);
                                    Console.WriteLine(revmsg.dest_ip + str);
                                }
                            } // 1 表示ok
                            else //0表示 error
                            {
                                // Any status other than 1 ends the session with an error before
                                // any file is sent.
                                task_result = Protocol.UPDATE_FLAG.UPDATE_FLAG_ERRO;
                                set_task_stat(DEVICE_TASK_STATE.STA_WAIT_END_REPLY);
                                Send_Update_End_Ask();
                                // 设备回复升级开始应答，但状态错误, 则上位机向设备发送终止升级请求
                                LogWrite.Add_log_unusual("收到设备升级开始应答，但状态为error, 具体数据" + System.Text.Encoding.ASCII.GetString(revmsg.argc));
                            }
                        }
                    }
                    break;
                case DEVICE_TASK_MSG_VAL.MSG_UPDATE_START_TIMEOUT:
                    {
                        if (get_task_stat() == DEVICE_TASK_STATE.STA_WAIT_START_REPLY)
                        {
                            task_result = Protocol.UPDATE_FLAG.UPDATE_FLAG_ERRO;
                            set_task_stat(DEVICE_TASK_STATE.STA_WAIT_END_REPLY);
                            Send_Update_End_Ask();
                            // 由于长时间未收到设备回复的开始升级应答指令，PC发送终止升级指令
                            LogWrite.Add_log_unusual("由于长时间未收到设备回复的开始升级应答指令，PC发送终止升级指令");
                        }
                    }
                    break;
                case DEVICE_TASK_MSG_VAL.MSG_UPDATE_PROTOCOL_REPLY:
                    {
                        if (get_task_stat() == DEVICE_TASK_STATE.STA_WAIT_PROTOCOL_REPLY)
                        {
                            // The ask's resends stop here, before parsing, so a malformed reply
                            // still stops them.
                            udp_connect.remove_pack(devic_desc.dest_ip, Build_Pack_Magic("ProtocolAsk"));
                            string str = System.Text.Encoding.ASCII.GetString(revmsg.argc);
                            LogWrite.Add_log_upgrade(string.Format("收到的设备信息描述:{0}", str));
                            string timeout_str;
                            string resend_str;
                            string pack_str;
                            string concur_str;
                            string trans_str;
                            // Protocol.check_protocol_version picks the key set: the uppercase
                            // keys when it accepts devic_desc.protocol, otherwise the older
                            // mixed-case keys. A key that is absent yields "" and leaves that
                            // setting unchanged.
                            if (Protocol.check_protocol_version(devic_desc.protocol))
                            {
                                timeout_str = Get_SDP_value(str, "TIMEOUT");
                                resend_str = Get_SDP_value(str, "RESENDTIME");
                                pack_str = Get_SDP_value(str, "PACKSIZE");
                                concur_str = Get_SDP_value(str, "CONCURRENCY");
                                trans_str = Get_SDP_value(str, "TRANSPORT");
                            }
                            else
                            {
                                timeout_str = Get_SDP_value(str, "Time_Out");
                                resend_str = Get_SDP_value(str, "Resend_Delay");
                                pack_str = Get_SDP_value(str, "Pack_Size");
                                concur_str = Get_SDP_value(str, "Concurrency");
                                trans_str = Get_SDP_value(str, "Mode");
                            }
                            UInt32 sdp_val;
                            // Timing values only grow: with a local time_out of 5000, a device
                            // value of 8000 raises it to 8000, while 3000 leaves 5000. A value
                            // that UInt32.TryParse rejects is ignored.
                            if (timeout_str != "" && UInt32.TryParse(timeout_str, out sdp_val))
                            { 
                                if (devic_desc.time_out < sdp_val) { 
                                    devic_desc.time_out = sdp_val; 
                                } 
                            }
                            if (resend_str != "" && UInt32.TryParse(resend_str, out sdp_val))
                            { 
                                if (devic_desc.resend_delay < sdp_val) { 
                                    devic_desc.resend_delay = sdp_val;
                                }
                            }
                            // Size and concurrency only shrink: a local block_size of 1024 becomes
                            // 512 if the device offers 512, but stays 1024 if it offers 2048. A
                            // device value of 0 would lower it to 0.
                            if (pack_str != "" && UInt32.TryParse(pack_str, out sdp_val))
                            {
                                if (devic_desc.block_size > sdp_val) { 
                                    devic_desc.block_size = sdp_val; 
                                }
                            }
                            if (concur_str != "" && UInt32.TryParse(concur_str, out sdp_val))
                            {
                                if (devic_desc.task_max > sdp_val) {
                                    devic_desc.task_max = sdp_val;
                                }
                            }
                            // Any non-empty value replaces Transport as given, and each FileTask
                            // receives it later.
                            if (trans_str != "")
                            {
                                devic_desc.Transport = trans_str;
                            }
                             
                            device_task_desc_printf(devic_desc);
                            // The state changes before the ask is sent, so a fast start reply
                            // already finds STA_WAIT_START_REPLY.
                            set_task_stat(DEVICE_TASK_STATE.STA_WAIT_START_REPLY);
                            Send_Update_Start_Ask();
                        }
                    }
                    break;
                case DEVICE_TASK_MSG_VAL.MSG_UPDATE_PROTOCOL_TIMEOUT:
                    {
                        if (get_task_stat() == DEVICE_TASK_STATE.STA_WAIT_PROTOCOL_REPLY)
                        {
                            // Negotiation failed, so no start or end request is sent. The finish
                            // callback reports the error and the loop stops.
                            task_result = Protocol.UPDATE_FLAG.UPDATE_FLAG_ERRO;
                            set_task_stat(DEVICE_TASK_STATE.STA_NORMOAL_STANDBY);
                            if(device_finish_callback!=null)
                            {
                                device_finish_callback(devic_desc, task_result);
                            }
                            destroy();
                        }
                    }
                    break;
                case DEVICE_TASK_MSG_VAL.MSG_UPDATE_END_REPLY:
                    {
                        if (get_task_stat() == DEVICE_TASK_STATE.STA_WAIT_END_REPLY)
                        {
                            udp_connect.remove_pack(devic_desc.dest_ip, Build_Pack_Magic("UpdateEndAsk"));
                            
                            // A missing, short or zero status marks failure. Any non-zero byte 80
                            // keeps task_result as it is, which may already be ERRO from a failed
                            // file.
                            if (revmsg.argc == null || revmsg.argc.Length <= 80 || revmsg.argc[80] == 0)
                            {//设备那边明确指出设备没有升级成功 则告诉界面此设备升级失败，跳出升级线程
                                Console.WriteLine("device mean erro!");
                                task_result = Protocol.UPDATE_FLAG.UPDATE_FLAG_ERRO;
                            }

                            // The end reply is the normal final step. The callback receives the
                            // settled result, then destroy stops the loop.
                            if (device_finish_callback != null)
                            {
                                device_finish_callback(devic_desc, task_result);
                            }
                            destroy();
                        }
                    }
                    break;
                case DEVICE_TASK_MSG_VAL.MSG_UPDATE_END_TIMEOUT:
                    {
                        if (get_task_stat() == DEVICE_TASK_STATE.STA_WAIT_END_REPLY)
                        {
                            // A lost end reply is reported as failure even if every file was sent.
                            task_result = Protocol.UPDATE_FLAG.UPDATE_FLAG_ERRO;
                            set_task_stat(DEVICE_TASK_STATE.STA_NORMOAL_STANDBY);
                            if (device_finish_callback != null)
                            {
                                device_finish_callback(devic_desc, task_result);
                            }
                            destroy();
                        }
                    }
                    break;
                case DEVICE_TASK_MSG_VAL.MSG_UPDATE_DESTORY:
                    {
                        switch (get_task_stat())
                        {
                            // Nothing is in flight, so the result is reported at once as an error.
                            case DEVICE_TASK_STATE.STA_NORMOAL_STANDBY:
                                task_result = Protocol.UPDATE_FLAG.UPDATE_FLAG_ERRO;
                                if (device_finish_callback != null)
                                {
                                    device_finish_callback(devic_desc, task_result);
                                }
                                destroy();
                                break;
                            case DEVICE_TASK_STATE.STA_WAIT_PROTOCOL_REPLY:
                                udp_connect.remove_pack(devic_desc.dest_ip, Build_Pack_Magic("ProtocolAsk"));
                                task_result = Protocol.UPDATE_FLAG.UPDATE_FLAG_ERRO;
                                set_task_stat(DEVICE_TASK_STATE.STA_NORMOAL_STANDBY);
                                if (device_finish_callback != null)
                                {
                                    device_finish_callback(devic_desc, task_result);
                                }
                                destroy();
                                break;
                            // Nothing was sent, so the end request carries an error, and the end
                            // reply or its timeout can only keep it.
                            case DEVICE_TASK_STATE.STA_WAIT_START_REPLY:
                                udp_connect.remove_pack(devic_desc.dest_ip, Build_Pack_Magic("UpdateStartAsk"));
                                task_result = Protocol.UPDATE_FLAG.UPDATE_FLAG_ERRO;
                                set_task_stat(DEVICE_TASK_STATE.STA_WAIT_END_REPLY);
                                Send_Update_End_Ask();
                                break;
                            // The end request already carries the result, so it is reported
                            // unchanged and only the pending resend is cancelled.
                            case DEVICE_TASK_STATE.STA_WAIT_END_REPLY:
                                udp_connect.remove_pack(devic_desc.dest_ip, Build_Pack_Magic("UpdateEndAsk"));
                                set_task_stat(DEVICE_TASK_STATE.STA_NORMOAL_STANDBY);
                                if (device_finish_callback != null)
                                {
                                    device_finish_callback(devic_desc, task_result);
                                }
                                destroy();
                                break;
                            // Not every file was sent, so the end request carries an error. Running
                            // FileTasks are destroyed first. The end request is then sent from
                            // FileTask_Finish_CallBack once file_task_list is empty in
                            // STA_UPDATE_EXIT. With no task running, it goes out at once.
                            case DEVICE_TASK_STATE.STA_UPDATING_STEP1:
                            case DEVICE_TASK_STATE.STA_UPDATING_STEP2:
                                {
                                    task_result = Protocol.UPDATE_FLAG.UPDATE_FLAG_ERRO;
                                    if (file_task_list.Count > 0)
                                    {
                                        set_task_stat(DEVICE_TASK_STATE.STA_UPDATE_EXIT);
                                        Destory_All_FileTask();
                                    }
                                    else
                                    {
                                        set_task_stat(DEVICE_TASK_STATE.STA_WAIT_END_REPLY);
                                        Send_Update_End_Ask();
                                    }
                                }
                                break;
                            default:
                    LogWrite.Add_log_unusual("revmsg.msg=DEVICE_TASK_MSG_VAL.MSG_UPDATE_DESTORY,get_task_stat()未知");
                                break;
                        }
                    }
                    break;
                default:
                    LogWrite.Add_log_unusual("Device_Task_Msg_dea方法收到未知消息，消息为：" + revmsg.ToString());
                    break;
            }
        }

        /// <summary>
        /// Only asks each FileTask to stop. The entries stay in file_task_list, because only
        /// FileTask_Finish_CallBack removes them.
        /// </summary>
        private void Destory_All_FileTask()
        {
            for (int i = 0; i < file_task_list.Count; i++)
            {
                file_task_list[i].File_Task_Destroy();
            }
        }

        /// <summary>
        /// Handles one FileTask's outcome. It looks up the task and its FILE_INFO by fid, records
        /// success or a retry, then decides the next step from the state: finish the exit, switch
        /// to step 2, start more files, or send the end request. Unknown fids are logged and
        /// ignored.
        /// </summary>
        private void FileTask_Finish_CallBack(FileTask.FILE_TASK_DESC task_desc, Protocol.FILE_FLAG result)
        {
            {
                try
                {
                    if(print_enable)LogWrite.Add_log_unusual(string.Format( task_desc.dest_ip+"文件完成回调函数result={0}，get_unfinish_file_count(file_info_list1)={1}，get_unfinish_file_count(file_info_list2)={2}", result.ToString(),get_unfinish_file_count(file_info_list1),get_unfinish_file_count(file_info_list2)));
                    FileTask file_task;
                    if ((file_task = search_file_task(task_desc.fid)) == null)
                    {
                        Console.WriteLine("Unknow file task, fid:" + task_desc.fid);
                        LogWrite.Add_log_unusual("FileTask_Finish_CallBack方法遇到Unknow file task, fid:" + task_desc.fid);
                        return;
                    }
                    this.finish_CallBack_count++;
                    FILE_INFO file_info;
                    // Fids are unique across both lists, so the first match is the only one.
                    if ((file_info = search_file_info(task_desc.fid, file_info_list1)) == null)
                    {
                        file_info = search_file_info(task_desc.fid, file_info_list2);
                    }
                    if (file_info == null)
                    {
                        Console.WriteLine("Unknow file info, fid:" + ByteToString(task_desc.fid, 2)+"file_name:"+task_desc.file_name);
                        LogWrite.Add_log_unusual("FileTask_Finish_CallBack方法遇到Unknow file info, fid:" + ByteToString(task_desc.fid,2)+"file_name:"+task_desc.file_name);
                        return;
                    }
                    if (result == Protocol.FILE_FLAG.FILE_FLAG_OK)//文件传输成功的情况
                    {
                        // A second success report for a finished file is only logged. The file is
                        // marked finished again and processing continues.
                        if (file_info.stat == FILE_TASK_STATE.STA_FINISHED)
                        {
                            LogWrite.Add_log_unusual(task_desc.dest_ip +"遇到错误，文件已完成"+ file_info.ToString());
                        }
                        Console.WriteLine("file " + file_info.file_name + " transfer success, fid: " + ByteToString(file_info.fid, 2)+"try count: "+file_info.try_count);
                        file_info.stat = FILE_TASK_STATE.STA_FINISHED;
                        file_info.result = true;

                        lock (file_task_lock) file_task_list.Remove(file_task);

                        if (print_enable) LogWrite.Add_log_unusual(task_desc.dest_ip + "文件信息" + file_info.ToString());

                    }
                    else//文件传输失败的情况
                    {
                        LogWrite.Add_log_unusual("FileTask_Finish_CallBack方法遇到FileTask任务返回的result == Protocol.FILE_FLAG.FILE_FLAG_ERRO，导致所有文件任务终止");
                        file_info.try_count++;
                        Console.WriteLine("file " + file_info.file_name + " transfer fail, fid: " + ByteToString(file_info.fid, 2)+"try count: "+file_info.try_count);
                        // With the default try_count of 3, the first two failures send the file
                        // back to IDEL for another attempt, and the third marks it finished and
                        // failed.
                        if (file_info.try_count >= devic_desc.try_count)
                        {
                            file_info.stat = FILE_TASK_STATE.STA_FINISHED;
                            file_info.result = false;

                            lock (file_task_lock) file_task_list.Remove(file_task);
                            task_result = Protocol.UPDATE_FLAG.UPDATE_FLAG_ERRO;

                            // A final failure during a transfer requests teardown through the
                            // queue. During STA_UPDATE_EXIT a teardown is already under way, so
                            // the code goes on to the exit check below.
                            if (get_task_stat() != DEVICE_TASK_STATE.STA_UPDATE_EXIT)
                            {
                                Device_Task_Destroy();
                                return;
                            }
                            
                        }
                        else
                        {
                            // Back to IDEL, so the toggle_file_transfer call below may restart
                            // this same file with a new fid.
                            file_info.stat = FILE_TASK_STATE.STA_IDEL;
                            file_info.result = false;
                            lock (file_task_lock) file_task_list.Remove(file_task);
                        }
                        
                    }

                    // In STA_UPDATE_EXIT the end request waits for the last running task. Each
                    // callback removes one task, and the one that empties the list sends the
                    // request.
                    if (get_task_stat() == DEVICE_TASK_STATE.STA_UPDATE_EXIT)
                    {
                        if (file_task_list.Count == 0)
                        {
                            set_task_stat(DEVICE_TASK_STATE.STA_WAIT_END_REPLY);
                            Send_Update_End_Ask();
                        }
                        else
                        {
                            LogWrite.Add_log_unusual(string.Format(task_desc.dest_ip + "get_task_stat() == DEVICE_TASK_STATE.STA_UPDATE_EXIT file_task_list.Count={0}",file_task_list.Count));
                        }
                    }
                    else
                    {
                        if (get_task_stat() == DEVICE_TASK_STATE.STA_UPDATING_STEP1)
                        {
                            // Once every loader file is finished, step 2 begins and up to task_max
                            // files start at once; with no other file the end request goes out.
                            if (get_unfinish_file_count(file_info_list1) == 0)
                            {
                                set_task_stat(DEVICE_TASK_STATE.STA_UPDATING_STEP2);
                                string str = null;
                                if (get_unfinish_file_count(file_info_list2) == 0)
                                {
                                    set_task_stat(DEVICE_TASK_STATE.STA_WAIT_END_REPLY);
                                    Send_Update_End_Ask();
                                }
                                else
                                    toggle_file_transfer(ref str);
                                if (print_enable) LogWrite.Add_log_unusual(task_desc.dest_ip + "第二部分升级状态时调用，执行toggle_file_transfer（）");
                                if (str != null)
                                {
                                    LogWrite.Add_log_unusual(task_desc.dest_ip + str);
                                    Console.WriteLine(task_desc.dest_ip + str);
                                }
                            }
                            else
                            {
                                string str = null;
                                // Still in step 1 with loader files left: this starts the next
                                // idle one, keeping one loader transfer at a time.
                                toggle_file_transfer(ref str);
                                if (print_enable) LogWrite.Add_log_unusual(task_desc.dest_ip + "第一部分升级状态时调用，执行toggle_file_transfer（）");
                                if (str != null)
                                {
                                    LogWrite.Add_log_unusual(task_desc.dest_ip + str);
                                    Console.WriteLine(task_desc.dest_ip + str);
                                }
                            }

                        }
                        else if (get_task_stat() == DEVICE_TASK_STATE.STA_UPDATING_STEP2)
                        {
                            // Step 2 ends only when every file in the second list is finished,
                            // successful or not. Otherwise the freed slot is refilled.
                            if (get_unfinish_file_count(file_info_list2) == 0)
                            {
                                set_task_stat(DEVICE_TASK_STATE.STA_WAIT_END_REPLY);
                                Send_Update_End_Ask();
                            }
                            else
                            {
                                string str = null;
                                toggle_file_transfer(ref str);
                                if (print_enable) LogWrite.Add_log_unusual(task_desc.dest_ip + "第二部分升级完成状态时调用，执行toggle_file_transfer（）");
                                if (str != null)
                                {
                                    LogWrite.Add_log_unusual(task_desc.dest_ip + str);
                                    Console.WriteLine(task_desc.dest_ip + str);
                                }
                            }
                        }
                    }
                    if (get_unfinish_file_count(file_info_list1) == 0 && get_unfinish_file_count(file_info_list2) == 0)
                    {
                        if (print_enable) LogWrite.Add_log_unusual(string.Format(task_desc.dest_ip + "所有文件传输已完成result={0},get_task_stat()={1}",
                            result.ToString(), get_task_stat().ToString()));
                    }
                    // After the handling above the file should be FINISHED or IDEL. It is also
                    // TRANSFERING when a failed file was set back to IDEL and restarted just
                    // above, and either case only writes a log line.
                    if (file_info.stat == FILE_TASK_STATE.STA_TRANSFERING)
                    {

                        // The index is taken from the second list whatever list the file belongs
                        // to, and only goes into the log line.
                        int i = get_unfinish_file_first_index(file_info_list2);
                        
                        LogWrite.Add_log_unusual(task_desc.dest_ip + "传输状态出错" + string.Format("file_info.stat={0},index={1}", file_info.stat, i) + file_info.ToString());

                        
                    }
                    unfinish_file_count1 = get_unfinish_file_count(file_info_list1);
                    unfinish_file_count2 = get_unfinish_file_count(file_info_list2);
                    if (print_enable) LogWrite.Add_log_unusual(string.Format( task_desc.dest_ip + "退出文件完成回调函数result={0}，get_unfinish_file_count(file_info_list1)={1}，get_unfinish_file_count(file_info_list2)={2}", result.ToString(), unfinish_file_count1, unfinish_file_count2));
                }
                catch(Exception ex)
                {
                    // Every exception is caught and shown in a message box, so none propagates
                    // back into the FileTask that called.
                    CYMessageBox.Show(ex.ToString());
                }
               
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It records one file's clamped percentage and reports the
        /// recomputed device total. Items for different files can run in any order, and an unknown
        /// fid is only logged.
        /// </summary>
        private void deal_FileTask_Progress_CallBack(object obj)
        {
            ObjectFileTask_Progress objFTP = obj as ObjectFileTask_Progress;
            FileTask.FILE_TASK_DESC task_desc = objFTP.task_desc;
            int progress = objFTP.progress;

            FILE_INFO file_info = search_file_info(task_desc.fid, file_info_list1);
            if(file_info==null)
            {
                file_info = search_file_info(task_desc.fid, file_info_list2);
            }
            if (file_info == null)
            {
                Console.WriteLine("Unknow device info, fid: " + ByteToString(task_desc.fid, 2));
                return;
            }
            if(progress> 100)
            {
                progress = 100;
            }
            file_info.progress = progress;

            if (device_progress_callback != null)
            {
                device_progress_callback(devic_desc, calculate_device_progress());
            }
        }

        public class ObjectFileTask_Progress
        {
            public FileTask.FILE_TASK_DESC task_desc;
            public int progress;
        }

        /// <summary>
        /// Moves the work onto the thread pool so the FileTask's thread does not wait for the UI
        /// progress callback.
        /// </summary>
        private void FileTask_Progress_CallBack(FileTask.FILE_TASK_DESC task_desc, int progress)
        {
            ThreadPool.QueueUserWorkItem(deal_FileTask_Progress_CallBack, new ObjectFileTask_Progress { task_desc=task_desc,progress=progress});
        }

        delegate void FileTask_Progress_CallBack_Delegate(FileTask.FILE_TASK_DESC task_desc, int progress);
        private void Update_FileTask_Progress_CallBack(FileTask.FILE_TASK_DESC task_desc, int progress)
        {
            FileTask_Progress_CallBack_Delegate fun = new FileTask_Progress_CallBack_Delegate(Load_FileTask_Progress_CallBack);
            fun.BeginInvoke(task_desc, progress, null, null);
        }

        private void Load_FileTask_Progress_CallBack(FileTask.FILE_TASK_DESC task_desc, int progress)
        {
            FILE_INFO file_info = search_file_info(task_desc.fid, file_info_list1);
            if (file_info == null)
            {
                file_info = search_file_info(task_desc.fid, file_info_list2);
            }
            if (file_info == null)
            {
                Console.WriteLine("Unknow device info, fid: " + ByteToString(task_desc.fid, 2));
                return;
            }
            if (progress > 100)
            {
                progress = 100;
            }
            file_info.progress = progress;

            if (device_progress_callback != null)
            {
                device_progress_callback(devic_desc, calculate_device_progress());
            }
        }

        /// <summary>
        /// Averages the per-file percentages over both lists, with every file weighted equally
        /// whatever its size. Example: three files at 100, 50 and 0 give sum 150, and 150*100/300 =
        /// 50. Integer division truncates, so 2/3 done reports 66.
        /// </summary>
        private int calculate_device_progress()
        {
            int sum = 0;
            foreach (FILE_INFO file_info in file_info_list1)
            {
                sum += file_info.progress;
            }
            foreach (FILE_INFO file_info in file_info_list2)
            {
                sum += file_info.progress;
            }
            return sum * 100 / ((file_info_list1.Count + file_info_list2.Count) * 100);
        }

        /// <summary>
        /// Older key set sent in the protocol ask. With defaults it reads "Mode=UDP",
        /// "Protocol=Custom", "Pack_Size=1024", "Time_Out=5000", "Resend_Delay=500" and
        /// "Concurrency=1", one per line, followed by a NUL character.
        /// </summary>
        private string build_sdp_info()
        {
            string sdp = "";

            sdp += "Mode=UDP\n";
            sdp += "Protocol=Custom\n";
            sdp += "Pack_Size=" + devic_desc.block_size + "\n";
            sdp += "Time_Out=" + devic_desc.time_out + "\n";
            sdp += "Resend_Delay=" + devic_desc.resend_delay + "\n";
            sdp += "Concurrency=" + devic_desc.task_max + "\n";
            sdp += "\0";

            return sdp;
        }
        /// <summary>
        /// Same values under the uppercase keys, used when devic_desc.protocol contains "V1.4".
        /// </summary>
        private string build_sdp_info_V10()
        {
        string sdp = "";

            sdp += "TRANSPORT=UDP\n";
            sdp += "PROTOCOL=Custom\n";
            sdp += "PACKSIZE=" + devic_desc.block_size + "\n";
            sdp += "TIMEOUT=" + devic_desc.time_out + "\n";
            sdp += "RESENDTIME=" + devic_desc.resend_delay + "\n";
            sdp += "CONCURRENCY=" + devic_desc.task_max + "\n";
            sdp += "\0";

            return sdp;
        }
        /// <summary>
        /// Maps each local path to a device name. Both base folders are stripped, backslashes
        /// become slashes, and the first slash becomes a colon. Example:
        /// "...temp\files\1\app\x.bin" becomes "1/app/x.bin" and then "1:app/x.bin". A file
        /// directly in a folder, such as "boot.bin", becomes "0:boot.bin".
        /// </summary>
        private void creat_file_info_list(List<string> file_name_arg, List<FILE_INFO> list)
        {
            string temp_file_name;
            for (int i = 0; i < file_name_arg.Count; i++)
            {
                FILE_INFO temp_file_info = new FILE_INFO();
                temp_file_info.local_file_name = file_name_arg[i];
                temp_file_name = temp_file_info.local_file_name.Replace(file_path1, "");
                temp_file_name = temp_file_name.Replace(file_path2, "");
                temp_file_name = temp_file_name.Replace("\\", "/");
                if (temp_file_name.IndexOf('/') == -1)
                {
                    temp_file_info.file_name = "0:" + temp_file_name;
                }
                else
                {
                    temp_file_info.file_name = new StringBuilder(temp_file_name).Replace("/", ":", temp_file_name.IndexOf('/'), 1).ToString();
                }

                FileInfo temp_file = new FileInfo(temp_file_info.local_file_name);
                // FileInfo.Length is a long. The cast keeps only the low 32 bits, and the value
                // feeds both file_len and file_framelen.
                temp_file_info.file_len = (UInt32)(temp_file.Length);

                temp_file_info.progress = 0;
                list.Add(temp_file_info);
            }
        }
        /// <summary>
        /// Recursively collects full paths of every file under dir, in GetFileSystemEntries order.
        /// Each file with the ReadOnly attribute has its attributes reset to Normal first, which
        /// also clears any other attribute it had.
        /// </summary>
        public static List<string> get_all_files(string dir) // 参数:搜索目录
        {
            List<string> file_list = new List<string>();

            string[] fileOrDir = Directory.GetFileSystemEntries(dir);
            for (int i = 0; i < fileOrDir.Length; i++)
            {
                string fileName = fileOrDir[i];
                if (File.Exists(fileName))//判断是否文件
                {
                    FileInfo t = new FileInfo(fileName);
                    if (t.Attributes.ToString().IndexOf("ReadOnly") != -1)
                        t.Attributes = FileAttributes.Normal;
                    file_list.Add(t.FullName);
                }
                else
                {
                    DirectoryInfo dInfo = new DirectoryInfo(fileName);
                    // Empty subdirectories are skipped. Any entry that is not a file is treated as
                    // a directory.
                    if (dInfo.GetFiles().Length != 0 || dInfo.GetDirectories().Length != 0)
                    {
                        file_list.AddRange(get_all_files(dInfo.FullName));
                    }

                } // Directory
            }

            return file_list;
        }
        public void file_info_list_printf(List<FILE_INFO> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                Console.WriteLine("file :" + i);
                Console.WriteLine("file_name:" + list[i].file_name);
                Console.WriteLine("file_len:" + list[i].file_len);
                Console.WriteLine("fid:" + ByteToString(list[i].fid, 2));
                Console.WriteLine("stat:" + list[i].stat);
                Console.WriteLine("result:" + list[i].result);
                Console.WriteLine("try_count:" + list[i].try_count);
            }
        }
        /// <summary>
        /// Counts entries whose last attempt succeeded. Files that are idle or still running count
        /// as not successful.
        /// </summary>
        public int get_success_count_from_file_info_list(List<FILE_INFO> list)
        {
            int count = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].result == true)
                {
                    count++;
                }
            }
            return count;
        }
        private static byte[] strToToHexByte(string hexString)
        {
            hexString = hexString.Replace(" ", "");
            if (hexString.Length % 2 != 0) hexString += " ";
            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++) returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            return returnBytes;
        }
        /// <summary>
        /// Returns the position of the first entry whose fid matches in its first two bytes, or -1
        /// if none does. A fid shorter than two bytes throws.
        /// </summary>
        public int search_file_info_list(byte[] fid, List<FILE_INFO> list)
        { 
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].fid[0] == fid[0] && list[i].fid[1] == fid[1])
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Same two-byte match as search_file_info_list, but returns the entry or null.
        /// </summary>
        public FILE_INFO search_file_info(byte[] fid, List<FILE_INFO> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].fid[0] == fid[0] && list[i].fid[1] == fid[1])
                {
                    return list[i];
                }
            }
            return null;
        }
        /// <summary>
        /// Two-byte fid match against the running FileTasks, returning the index or -1. It takes no
        /// lock.
        /// </summary>
        public int search_file_task_list(byte[] fid)
        {

            for (int i = 0; i < file_task_list.Count; i++)
            {
                if (file_task_list[i].task_desc.fid[0] == fid[0] && file_task_list[i].task_desc.fid[1] == fid[1])
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Compares whole fids of equal length in both lists. getFid relies on it to keep a new fid
        /// clear of every fid already assigned.
        /// </summary>
        public bool search_file_fid_exist(byte[] fid)
        {
            foreach (var item in file_info_list1)
            {
                if (item.fid.Length == fid.Length)
                {
                    if (Equals(item.fid, fid, fid.Length))
                    {
                        return true;
                    }
                }
            }
            foreach (var item in file_info_list2)
            {
                if (item.fid.Length == fid.Length)
                {
                    if (Equals(item.fid, fid, fid.Length))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Two-byte fid match against the running FileTasks, returning the task or null.
        /// FileTask_Finish_CallBack uses it to find the task it removes.
        /// </summary>
        public FileTask search_file_task(byte[] fid)
        {

            for (int i = 0; i < file_task_list.Count; i++)
            {
                if (file_task_list[i].task_desc.fid[0] == fid[0] && file_task_list[i].task_desc.fid[1] == fid[1])
                {
                    return file_task_list[i];
                }
            }
            return null;
        }
        /// <summary>
        /// Looks for an exact device name, as produced by creat_file_info_list, in either list.
        /// </summary>
        public bool check_file(string file_name)
        {
            for (int i = 0; i < file_info_list1.Count; i++)
            {
                if (file_info_list1[i].file_name == file_name)
                {
                    return true;
                }
            }
            for (int i = 0; i < file_info_list2.Count; i++)
            {
                if (file_info_list2[i].file_name == file_name)
                {
                    return true;
                }
            }
            return false;
        }
        public static String ToHexString(byte[] bytes) // 0xae00cf => "AE00CF"
        {

            string hexString = string.Empty;

            // A null array gives an empty string. Unlike ByteToString, there are no separating
            // spaces.
            if (bytes != null)

            {

                StringBuilder strB = new StringBuilder();

                for (int i = 0; i < bytes.Length; i++)

                {

                    strB.Append(bytes[i].ToString("X2"));

                }

                hexString = strB.ToString();

            }

            return hexString;

        }
        /// <summary>
        /// Compares only the first len bytes. Callers check that both arrays have that length,
        /// since a shorter array would throw.
        /// </summary>
        bool Equals(byte[] b1, byte[] b2, int len)
        {
            for (int i = 0; i < len; i++)
                if (b1[i] != b2[i])
                    return false;
            return true;
        }
        /// <summary>
        /// Idle and running files both count as unfinished, so 0 means every file has ended in
        /// success or final failure.
        /// </summary>
        private int get_unfinish_file_count(List<FILE_INFO> list)
        {
            int count = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].stat != FILE_TASK_STATE.STA_FINISHED)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Returns 0 both when the first entry is unfinished and when none is, so a 0 alone does
        /// not tell these apart.
        /// </summary>
        private int get_unfinish_file_first_index(List<FILE_INFO> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].stat != FILE_TASK_STATE.STA_FINISHED)
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Picks the first idle file in list order, so retried files are picked again before later
        /// files that are still idle.
        /// </summary>
        private FILE_INFO get_next_file(List<FILE_INFO> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].stat == FILE_TASK_STATE.STA_IDEL)
                {
                    return list[i];
                }
            }
            return null;
        }
        private int get_idel_file_count(List<FILE_INFO> list)
        {
            int count = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].stat == FILE_TASK_STATE.STA_IDEL)
                {
                    count++;
                }
            }
            return count;
        }
        /// <summary>
        /// Takes the second group of a new GUID's text, four hex digits, as a ushort. BitConverter
        /// then gives two bytes in machine order: group "3fa2" is 0x3FA2, which becomes {0xA2,
        /// 0x3F} on a little-endian machine.
        /// </summary>
        public Byte[] Get_fid() 
        {
            string[] guids = Guid.NewGuid().ToString().Split('-');
            ushort random_value;
            
            random_value = UInt16.Parse(guids[1], System.Globalization.NumberStyles.AllowHexSpecifier);
            return BitConverter.GetBytes(random_value);
        }

        /// <summary>
        /// Returns the text after the first '=' on the first line that contains search_str
        /// anywhere, up to the next '=' if there is one. For "TIMEOUT=3000\nPACKSIZE=512" with key
        /// "PACKSIZE" it returns "512". The value is not trimmed, so the caller's TryParse decides
        /// whether it is used. A missing key or a line without '=' gives "".
        /// </summary>
        private string Get_SDP_value(string src_str, string search_str)
        {
            if (src_str.Contains(search_str))
            {
                string[] sArray = src_str.Split('\n');
                for (int i = 0; i < sArray.Length; i++)
                {
                    if (sArray[i].Contains(search_str))
                    {
                        Regex rx = new Regex("=");
                        string[] s = rx.Split(sArray[i]);
                        return s.Length > 1 ? s[1] : "";
                    }

                }

                return "";
            }
            else
            {
                return "";
            }
            
        }
    }
}
