using System;
using System.IO;
using System.Threading;
using ManagerCenter.IO;

namespace VS802_Update
{
    /// <summary>
    /// Sends one file to a device. The start ask tells the device the file; the device then asks
    /// for it block by block and each ask is answered from the local file; the device's end ask is
    /// answered and ends the task with the device's flag. Silence past time_out, or
    /// File_Task_Destroy, ends it with an error. The finish callback runs once.
    /// </summary>
    public class FileTask
    {
        public class FILE_TASK_DESC
        {
            public byte[] cid;
            public byte[] fid;
            public UInt32 file_len;
            public UInt32 file_framelen;
            public string local_file_name;
            public string file_name;
            public string dest_ip;
            public UInt16 dest_port;
            public UInt16 local_port;
            public Protocol.FILE_CHECK_TYPE check_type;
            public UInt32 resend_delay;
            public UInt32 time_out;
            public UInt32 block_size;
            public Protocol.FILE_TRANSFER_TYPE type;
            public string protocol;
            public string Transport;
        }

        public delegate void FileTask_Finish_CallBack(FILE_TASK_DESC task_desc, Protocol.FILE_FLAG result);
        public delegate void FileTask_Progress_CallBack(FILE_TASK_DESC task_desc, int progress);

        public FILE_TASK_DESC task_desc;
        private Udp_Connect udp_connect;
        private FileTask_Finish_CallBack finish_callback;
        private FileTask_Progress_CallBack progress_callback;
        private byte[] file_data = new byte[0];
        private Timer silence_timer;
        private bool finished = false;
        private bool device_answered = false;
        private readonly object finish_lock = new object();

        /// <summary>
        /// With auto_start the task starts at once; otherwise File_Task_Start starts it.
        /// </summary>
        public FileTask(FILE_TASK_DESC task_desc, Udp_Connect udp_con, bool auto_start,
            FileTask_Finish_CallBack finish_callback, FileTask_Progress_CallBack progress_callback)
        {
            this.task_desc = task_desc;
            this.udp_connect = udp_con;
            this.finish_callback = finish_callback;
            this.progress_callback = progress_callback;
            if (auto_start)
            {
                File_Task_Start();
            }
        }

        /// <summary>
        /// The start ask is resent every resend_delay until the device's first ask. A file that
        /// cannot be read is never offered, and the silence timer ends the task.
        /// </summary>
        public void File_Task_Start()
        {
            silence_timer = new Timer(delegate { Finish(Protocol.FILE_FLAG.FILE_FLAG_ERRO); }, null, task_desc.time_out, Timeout.Infinite);
            try
            {
                file_data = File.ReadAllBytes(task_desc.local_file_name);
            }
            catch (Exception ex)
            {
                LogWrite.Add_log_unusual("FileTask读取文件失败:" + ex.Message);
                return;
            }
            Protocol.SEND_BUFF sendbuff = Protocol.Creat_FileStartAsk_Pack(task_desc.cid, task_desc.fid, task_desc.type,
                task_desc.local_port, task_desc.file_len, task_desc.file_name, task_desc.protocol);
            udp_connect.creat_udp_pack(task_desc.dest_ip, task_desc.dest_port, sendbuff.buff, sendbuff.len,
                (int)Math.Max(2, task_desc.time_out / task_desc.resend_delay), 10, (int)task_desc.resend_delay, null, Build_Pack_Magic());
        }

        public void File_Task_Destroy()
        {
            ThreadPool.QueueUserWorkItem(delegate { Finish(Protocol.FILE_FLAG.FILE_FLAG_ERRO); });
        }

        /// <summary>
        /// A file-transfer packet of the device, without its key: a data ask (fid at byte 8,
        /// offset at 11, length at 15) or an end ask (fid at 24, flag at 26, check code at 28).
        /// </summary>
        public void recv_pack(byte[] pack)
        {
            if (finished)
                return;
            silence_timer.Change(task_desc.time_out, Timeout.Infinite);
            if (!device_answered)
            {
                device_answered = true;
                udp_connect.remove_pack(task_desc.dest_ip, Build_Pack_Magic());
            }
            Protocol.SEND_BUFF sendbuff;
            if (pack[5] == (byte)Protocol.FILE_TRANSFER_COMMON.CMD_FILE_DATA_ASK)
            {
                uint offset = Math.Min(BitConverter.ToUInt32(pack, 11), (uint)file_data.Length);
                uint data_len = Math.Min(Math.Min(BitConverter.ToUInt32(pack, 15), task_desc.block_size), (uint)file_data.Length - offset);
                byte[] data = new byte[data_len];
                Array.Copy(file_data, offset, data, 0, data_len);
                sendbuff = Protocol.Creat_FileDataReply_Pack(task_desc.cid, task_desc.fid, Protocol.FILE_FLAG.FILE_FLAG_OK,
                    offset, data_len, data, task_desc.protocol);
                udp_connect.creat_udp_pack(task_desc.dest_ip, task_desc.dest_port, sendbuff.buff, sendbuff.len);
                if (progress_callback != null && file_data.Length > 0)
                {
                    progress_callback(task_desc, (int)((offset + data_len) * 100L / file_data.Length));
                }
            }
            else if (pack[5] == (byte)Protocol.FILE_TRANSFER_COMMON.CMD_FILE_END_ASK && pack.Length >= 32)
            {
                Protocol.FILE_FLAG flag = (Protocol.FILE_FLAG)pack[26];
                byte[] check_code = new byte[4];
                Array.Copy(pack, 28, check_code, 0, 4);
                sendbuff = Protocol.Creat_FileEndReply_Pack(task_desc.cid, task_desc.fid, flag, task_desc.check_type,
                    check_code, "", task_desc.protocol);
                udp_connect.creat_udp_pack(task_desc.dest_ip, task_desc.dest_port, sendbuff.buff, sendbuff.len);
                Finish(flag);
            }
        }

        private void Finish(Protocol.FILE_FLAG result)
        {
            lock (finish_lock)
            {
                if (finished)
                    return;
                finished = true;
            }
            silence_timer.Dispose();
            udp_connect.remove_pack(task_desc.dest_ip, Build_Pack_Magic());
            if (result == Protocol.FILE_FLAG.FILE_FLAG_OK && progress_callback != null)
            {
                progress_callback(task_desc, 100);
            }
            if (finish_callback != null)
            {
                finish_callback(task_desc, result);
            }
        }

        private string Build_Pack_Magic()
        {
            return "FileStartAsk" + MainWindow.ToHexString(task_desc.fid, 0, 2) + task_desc.dest_ip;
        }
    }
}
