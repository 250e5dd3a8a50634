/*
 * Builds and adapts byte frames for a device update protocol. Each Creat_*_Pack method fills a new
 * zeroed 1500-byte SEND_BUFF in a common order: 4 cid bytes, a function code, a command code, and
 * a 2-byte total length that is reserved first and patched last, followed by command fields. Most
 * builders also insert an 8-byte random value and an 8-byte key derived from it by UDP_Encrypt.
 * The function code is chosen with check_protocol_version, which picks the codes with bit 7 set
 * when the protocol string contains "V1.". SEND_BUFF_Modify_V10 inserts, and RE_BUFF_Modify_V10
 * checks and strips, an 8-byte key after the first six bytes of such frames.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;

namespace VS802_Update
{
    public class Protocol
    {

        /// <summary>
        /// 不停机更新功能码
        /// </summary>
        public enum FUNC_CODE
        {
           
            FUNC_UPDATE_MANAGE = 1,         //数据管理类命令
            FUNC_PROTOCOL_DETECT = 2,       //协议探知命令
            FUNC_FILE_MANAGE = 3,           //文件管理命令
            FUNC_FILE_TRANSFER = 4,         //文件传输命令
            /// <summary>
            /// Each V1.0 code is its base code plus 128 (1→129, 2→130, 4→132), which sets bit 7.
            /// SEND_BUFF_Modify_V10 and RE_BUFF_Modify_V10 test exactly that bit at frame offset 4.
            /// FUNC_FILE_MANAGE has no V1.0 counterpart.
            /// </summary>
            FUNC_UPDATE_MANAGE_V10 = 129,         //数据管理类命令 
            FUNC_PROTOCOL_DETECT_V10 = 130,       //协议探知命令 
            FUNC_FILE_TRANSFER_V10 = 132,         //文件传输命令 
        }
        public enum UPDATE_MANAGE_COMMON//数据管理类
        {
            //老版协议
            CMD_SEARCH_ASK = 0x01,//设备搜索命令
            /// <summary>
            /// The values count up from 0x01, so CMD_UPDATE_START_ASK is 5, CMD_UPDATE_END_ASK is 6
            /// and CMD_UPDATE_DEVELOPER_ASK is 7.
            /// </summary>
            CMD_VERSION_ASK,//版本命令
            CMD_RELEASE_UPDATE,//升级指令
            CMD_UPDATE_INFO_ASK,//升级完毕提示命令
            CMD_UPDATE_START_ASK,//开始升级命令
            CMD_UPDATE_END_ASK,//结束升级命令
            CMD_UPDATE_DEVELOPER_ASK,//测试模式


            /// <summary>
            /// Each reply is its ask with bit 7 set (0x01→0x81). 0x83 is skipped, so
            /// CMD_RELEASE_UPDATE has no reply value, and the explicit 0x84 keeps the later replies
            /// aligned with their asks.
            /// </summary>
            CMD_SEARCH_REPLY = 0x81,
            CMD_VERSION_REPLY,
            CMD_UPDATE_INFO_REPLY = 0x84,
            CMD_UPDATE_START_REPLY,
            CMD_UPDATE_END_REPLY,
            CMD_UPDATE_DEVELOPER_REPLY,

        };
        /// <summary>
        /// This enum and the flag and type enums that follow are cast to a single byte when a
        /// builder writes them into a frame.
        /// </summary>
        public enum UPDATE_FLAG//升级状态枚举
        {
            UPDATE_FLAG_OK = 0,
            UPDATE_FLAG_ERRO = 1,
        };
        public enum DEVELOPER_CONTROL//进入开发模式枚举
        {
            DEVELOPER_EXITS = 0,
            DEVELOPER_ENTER = 1,
        };
        public enum PROTOCOL_DETECT_COMMON//协议探知命令
        {
            CMD_PROTOCOL_ASK = 1,// 探知当前设备支持的协议版本命令帧

            CMD_PROTOCOL_REPLY = 0x81,
        };
        public enum FILE_FLAG//删除并改名判断标志
        {
            FILE_FLAG_ERRO = 0,
            FILE_FLAG_OK = 1,
        };
        public enum FILE_CHECK_TYPE//校验类型
        {
            TYPE_NONE = 0,//不校验
            TYPE_CRC32,//CRC32校验
        };
        public enum FILE_TRANSFER_TYPE//传输类型
        {
            TYPE_DOWMLOAD = 0,//下载
            TYPE_UPLOAD = 1,//上传
        };
        public enum FILE_TRANSFER_COMMON//文件传输命令
        {

            /// <summary>
            /// The asks count 1 to 3 and the replies mirror them with bit 7 set, so
            /// CMD_FILE_DATA_REPLY is 0x83. Creat_FileDataReply_Pack and Creat_FileEndReply_Pack
            /// emit reply codes.
            /// </summary>
            CMD_FILE_STAR_ASK = 1,// 传输开始询问
            CMD_FILE_END_ASK,//传输结束
            CMD_FILE_DATA_ASK,//文件在传输过程中的数据交换
            CMD_FILE_STAR_REPLY = 0x81,//传输开始询问结果
            CMD_FILE_END_REPLY,//传输结束回复
            CMD_FILE_DATA_REPLY,//文件数据回复


        };
        public enum FILE_MANAGE_COMMON//文件管理命令
        {
            CMD_FILE_LIST_ASK = 1,//文件列表询问
            CMD_FILE_DELETE_ASK,//文件删除询问
            CMD_FILE_NEW_ASK,//文件新建询问

            CMD_FILE_LIST_REPLY = 0x81,// 文件列表批复
            CMD_FILE_DELETE_REPLY,//文件删除批复
            CMD_FILE_NEW_REPLY,//文件新建批复


        };


        /// <summary>
        /// buff is the frame storage, 1500 bytes in every builder here. len is both the write
        /// cursor and, once a builder returns, the number of bytes that make up the frame; bytes
        /// past it stay zero.
        /// </summary>
        public class SEND_BUFF
        {
            public byte[] buff;
            public ushort len;//数据长度
        };
        public const string SDP_HARDWARE = "Hardware";         /* 当前设备硬件版本号 ; //字符串*/
        public const string SDP_SOFTWARE = "Software";            /* 当前设备软件版本号 ; //字符串*/
        public const string SDP_MCU = "MCU" ;                     /* 当前设备控制器码 ; //  压缩字符串*/
        public const string SDP_MAC = "MAC";                     /* 当前设备UID   ; //   字符串*/


        public const string SDP_HARDWARE_V10 = "HARDWAREVER";         /* 当前设备硬件版本号  v1.0*/
        public const string SDP_SOFTWARE_V10 = "SOFTWAREVER";            /* 当前设备软件版本号 */
        public const string SDP_MCU_V10 = "MCUVER";                     /* 当前设备控制器码  */
        public const string SDP_MAC_V10 = "MACADDR";                     /* 当前设备UID   */
        public const string SDP_PROTOCOL_V10 = "PROTOCOL";             /*当前设备运行模式*/


        /// <summary>
        /// Eight ASCII bytes, counting the trailing NUL. UDP_Encrypt reads all eight in reverse
        /// order.
        /// </summary>
        public static byte[] FactoryNum = System.Text.Encoding.ASCII.GetBytes("FACTKEY\0");//污水厂加密KEY
        /// <summary>
        /// Key_Encrypt uses only its first six bytes.
        /// </summary>
        static private byte[] CipherCode = System.Text.Encoding.Default.GetBytes("CIPHER\0");
        /************************
         * 设备搜索命令封包
         * 入参：
         *      cid 客户端产生的随机加密密钥
         *      dest_addr 目标设备UID，如果xxxxxx，广播
         *      dev_model 要搜索的设备型号，如果*，为搜索所有型号设备
         *      filter_string 用于附加的过滤条件
         *      search_version_num 协议版本：1老版协议，2：旧版更改的协议
         * 输出：
         *      返回封包后的BUFFER换
         * ***********************/
        public static SEND_BUFF Creat_DeviceSearch_Pack(byte[] cid, byte[] dest_addr, string dev_model, string filter_string, int search_version_num)
        {//搜查(D)

            // The array starts zeroed, so gaps left by fixed-size fields read as zero. A search
            // frame carries no random value or key.
            SEND_BUFF sendBuff = new SEND_BUFF();
            sendBuff.buff = new Byte[1500];
            sendBuff.len = 0;
            //写入随机加密密钥
            Array.Copy(cid, 0, sendBuff.buff, 0, 4);
            sendBuff.len += 4;
            //写入功能码

            if (search_version_num == 1)
            {
              
                // search_version_num 1 selects function code 129 and any other value selects 1.
                // Unlike the other builders, this one does not consult a protocol string.
                sendBuff.buff[sendBuff.len++] = (byte)FUNC_CODE.FUNC_UPDATE_MANAGE_V10;
            }
            else {
                sendBuff.buff[sendBuff.len++] = (byte)FUNC_CODE.FUNC_UPDATE_MANAGE;
            }
            //分类码
            sendBuff.buff[sendBuff.len++ ] = (byte)UPDATE_MANAGE_COMMON.CMD_SEARCH_ASK;
            //预留域长度
            ushort length_offset = sendBuff.len;//用于记录报文长度的位置
            // Skips offsets 6 and 7; they are filled at the end, once the final size is known.
            sendBuff.len += 2;
            //目的地址域
            Array.Copy(dest_addr, 0, sendBuff.buff, sendBuff.len, 6);
            // dest_addr must hold at least 6 bytes; it fills offsets 8 to 13.
            sendBuff.len += 6;
            //附加设备型号
            dev_model += "\0";
            // The NUL is appended before encoding so that the field ends in a zero byte.
            // Encoding.ASCII turns characters outside ASCII into '?'.
            byte[] cnv_buff = System.Text.Encoding.ASCII.GetBytes(dev_model);
            Array.Copy(cnv_buff, 0, sendBuff.buff, sendBuff.len, cnv_buff.Length);
            // The model field is a fixed 50 bytes (offsets 14–63) whatever the model length. The
            // model plus its NUL must fit in it, because the next field is written at the fixed
            // offset after it.
            sendBuff.len += 50;
            //过滤条件
            filter_string += "\0";
            cnv_buff = System.Text.Encoding.ASCII.GetBytes(filter_string);
            Array.Copy(cnv_buff, 0, sendBuff.buff, sendBuff.len, cnv_buff.Length);
            // The filter is variable length, starts at offset 64 and ends the frame.
            sendBuff.len += (ushort)cnv_buff.Length;
            //报文长度
            byte[] data_buff = BitConverter.GetBytes(sendBuff.len);
            // The total frame length, cid included, goes into the reserved bytes in host byte
            // order (low byte first on little-endian hosts). An empty filter encodes to 1 byte,
            // giving 64 + 1 = 65.
            sendBuff.buff[length_offset++] = data_buff[0];
            sendBuff.buff[length_offset] = data_buff[1];

            return sendBuff;
        }
        /// <summary>
        /// Appends one function byte at the cursor. It must be called right after the 4-byte cid so
        /// that the code lands at offset 4, where the V1.0 adapters test bit 7.
        /// </summary>
        static private void FUNC_UPDATE_MANAGE_Modify_V10(string protocol,SEND_BUFF sendBuff) {
            if (check_protocol_version(protocol)) {
                sendBuff.buff[sendBuff.len++] = (byte)FUNC_CODE.FUNC_UPDATE_MANAGE_V10;
            } else {
                sendBuff.buff[sendBuff.len++] = (byte)FUNC_CODE.FUNC_UPDATE_MANAGE;
            }
        
        }
        /// <summary>
        /// Same pattern for the protocol-detect codes 2 and 130.
        /// </summary>
        static private void FUNC_PROTOCOL_DETECT_Modify_V10(string protocol, SEND_BUFF sendBuff) {
            if (check_protocol_version(protocol))
            {
                sendBuff.buff[sendBuff.len++] = (byte)FUNC_CODE.FUNC_PROTOCOL_DETECT_V10;
            }
            else
            {
                sendBuff.buff[sendBuff.len++] = (byte)FUNC_CODE.FUNC_PROTOCOL_DETECT;
            }

        }


        /// <summary>
        /// Same pattern for the file-transfer codes 4 and 132.
        /// </summary>
        static private void FUNC_FILE_TRANSFER_Modify_V10(string protocol, SEND_BUFF sendBuff) {
            if (check_protocol_version(protocol))
            {
                sendBuff.buff[sendBuff.len++] = (byte)FUNC_CODE.FUNC_FILE_TRANSFER_V10;
            }
            else
            {
                sendBuff.buff[sendBuff.len++] = (byte)FUNC_CODE.FUNC_FILE_TRANSFER;
            }

        }
      /// <summary>
      /// V1.0协议需要的方法
      /// </summary>
      /// <param name="RamdomNum"></param>
      /// <returns></returns>
        public static byte[] UDP_Encrypt(byte[] RamdomNum){
            // Each input byte is shifted left one bit and truncated to a byte, which drops its top
            // bit, then XORed with FactoryNum in reverse order. Because FactoryNum[7] is the NUL,
            // key[0] is just the shifted byte: 0x81 gives 0x02. RamdomNum needs at least 8 bytes.
            byte[] key = new byte[8];
            for (byte i = 0; i < 8; i++)
            {
               key[i] = (byte)(( RamdomNum[i] << 1) ^ FactoryNum[7-i]);
            }
            return key;
        }

        /// <summary>
        /// 判断协议版本是否为V1.0
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool check_protocol_version(string str) {
            // A case-sensitive substring test: "V1.0" and "V1.2" give true, while "v1.0" and "V10"
            // give false. A null string throws NullReferenceException, so every builder that takes
            // a protocol argument needs a non-null value.
            if (str.Contains("V1."))
                    return true;
                else
                    return false;
        }

        /// <summary>
        /// The shortest frame: cid, function code, CMD_PROTOCOL_ASK, length, then sdp_info from
        /// offset 8. For sdp_info "MAC" the NUL-terminated text is 4 bytes and the length field is
        /// 12.
        /// </summary>
        public static SEND_BUFF Creat_UpdateProtocolAsk_Pack(byte[] cid, string sdp_info, string protocol)
        {
            SEND_BUFF sendBuff = new SEND_BUFF();
            sendBuff.buff = new Byte[1500];
            sendBuff.len = 0;

            //写入随机加密密钥
            Array.Copy(cid, 0, sendBuff.buff, 0, 4);
            sendBuff.len += 4;
            //写入功能码
            FUNC_PROTOCOL_DETECT_Modify_V10(protocol, sendBuff);
            //分类码
            sendBuff.buff[sendBuff.len++] = (byte)PROTOCOL_DETECT_COMMON.CMD_PROTOCOL_ASK;
            //预留域长度
            int length_offset = sendBuff.len;//用于记录报文长度的位置
            sendBuff.len += 2;

            sdp_info += "\0";
            byte[] cnv_buff = System.Text.Encoding.ASCII.GetBytes(sdp_info);
            Array.Copy(cnv_buff, 0, sendBuff.buff, sendBuff.len, cnv_buff.Length);
            sendBuff.len += (ushort)cnv_buff.Length;
            //报文长度
            byte[] data_buff = BitConverter.GetBytes(sendBuff.len);
            sendBuff.buff[length_offset++] = data_buff[0];
            sendBuff.buff[length_offset++] = data_buff[1];
            return sendBuff;
        }


        /// <summary>
        /// v1.0协议需要转换发送数据
        /// </summary>
        /// <returns></returns>
        public static byte[] SEND_BUFF_Modify_V10(byte[] s) {
            byte[] buffer;
            int i = 0;
           
            // Only frames whose function byte at offset 4 has bit 7 set are rewritten. Other
            // frames are returned as the same array, not a copy.
            if ((s[4] & 128) != 0)
            {
                // s.Length, not SEND_BUFF.len, sizes the result, so s should already be trimmed to
                // the frame's real length. A 65-byte frame becomes 73 bytes.
                buffer = new byte[s.Length + 8];

                // Bytes 0–5 (cid, function code and command code) stay in place and are the only
                // input to the inserted key.
                Array.Copy(s, buffer, 6);//功能码和分类码
                i = i + 6;

                //加密数据

                byte[] tmp = new byte[6];
                Array.Copy(s, tmp, 6);
                byte[] key = Calculate_ciphertext(tmp);
                Array.Copy(key, 0, buffer, i, key.Length);
                i = i + key.Length;

                //长度和数据

                Array.Copy(s, 6, buffer, i, s.Length - 6);
                // The length field and payload move to offset 14 unchanged, so the length field
                // still counts the frame without the 8 inserted bytes. That matches the size
                // RE_BUFF_Modify_V10 returns after stripping them.
                i = i + s.Length - 6;

            }
            else
            {

                buffer = s;
            }
            return buffer;
        }


        /// <summary>
        /// Reverses SEND_BUFF_Modify_V10 for a received buffer whose first length bytes are valid.
        /// It returns null for frames of 6 bytes or fewer, for bit-7 frames of 14 bytes or fewer,
        /// and for bit-7 frames whose bytes 6–13 differ from the key recomputed from bytes 0–5.
        /// Every accepted frame is returned as a new array.
        /// </summary>
        public static byte[] RE_BUFF_Modify_V10(byte[] buffer, int length)
        {


             if (length <= 6)
            {
                return null;
            }

            byte[] re;
            byte[] a;
            if ((buffer[4] & 128) != 0)
            {

                if (length <= 14)
                {
                    return null;
                }
                // Key_Encrypt reads only the first six bytes, so passing the whole buffer is the
                // same as passing bytes 0–5.
                a = Calculate_ciphertext(buffer);
                for (int j = 0; j < a.Length; j++)

                    if (a[j] != buffer[j + 6])
                    {
                        return null;
                    }

                // Drops the 8 key bytes: a 30-byte frame yields 22 bytes, namely bytes 0–5
                // followed by bytes 14–29.
                re = new byte[length - 8];
                Array.Copy(buffer, re, 6);
                Array.Copy(buffer, 14, re, 6, length - 6 - 8);

            }
            else
            {
                // Frames without bit 7 are copied as they are, trimmed to length.
                re = new byte[length];
                Array.Copy(buffer, re, length);
            }
            return re;
        }




        /// <summary>
        /// Sets key[0..5] to value[0..5] XOR CipherCode[0..5], key[6] to the sum of value[0..5] and
        /// key[7] to the sum of key[0..6]. Both sums wrap modulo 256; value bytes 1,2,3,4,5,6 make
        /// key[6] 21. value needs at least 6 bytes and key at least 8, and the return value is
        /// always 0.
        /// </summary>
        static private int Key_Encrypt(byte[] value, byte[] key)
        {
            int i = 0;

            for (; i < 6; i++)
            {
                key[i] = (byte)(value[i] ^ Protocol.CipherCode[i]);
            }

            key[6] = 0;

            for (i = 0; i < 6; i++)
            {
                key[6] += value[i];
            }

            key[7] = 0;

            for (i = 0; i < 7; i++)
            {
                key[7] += key[i];
            }

            return 0;
        }

        /// <summary>
        /// Allocates the 8-byte key that Key_Encrypt fills and ignores its constant result. Both
        /// adapters use it, one to add the V1.0 key and the other to verify it.
        /// </summary>
        public static byte[] Calculate_ciphertext(byte[] s) {
            byte[] key = new byte[8];

            Protocol.Key_Encrypt(s, key);

            return key;
        }

        /*******************************
         *设备升级开始请求封包函数
         *入参：
         *sendBuffer：保存返回的发送数据封装包
         * cid 客户端产生的随机加密密钥
         *      dest_addr 目标设备UID，如果xxxxxx，广播
         *      dev_model 要升级设备型号
         *      version 要升级的固件版本号
         *返回值：
         *sendBuffer：返回发送封装好的数据包
         *****************************/
        public static SEND_BUFF Creat_UpdateStartAsk_Pack(byte[] cid, byte[] dest_addr, string dev_model, string version, string protocol)
        {
            // The layout is cid 0–3, function 4, command 5 and length 6–7. Then come the random
            // value 8–15, its UDP_Encrypt key 16–23, dest_addr 24–29 and the 50-byte model field
            // 30–79. The NUL-terminated version starts at 80, so version "1.2.3" gives a length of
            // 86.
            SEND_BUFF sendBuff = new SEND_BUFF();
            sendBuff.buff = new Byte[1500];
            sendBuff.len = 0;

            //写入随机加密密钥
            Array.Copy(cid, 0, sendBuff.buff, 0, 4);
            sendBuff.len += 4;
            //写入功能码
            FUNC_UPDATE_MANAGE_Modify_V10(protocol, sendBuff);
            //分类码
            sendBuff.buff[sendBuff.len++] = (byte)UPDATE_MANAGE_COMMON.CMD_UPDATE_START_ASK;
            //预留域长度
            int length_offset = sendBuff.len;
            sendBuff.len += 2;
            //目的地址域
            byte[] dest_buffer;

            // A GUID string has five hyphen-separated hex groups. The last two hold 4 + 12 = 16
            // hex digits, exactly 64 bits, so the parse always fits a ulong.
            string[] guids = Guid.NewGuid().ToString().Split('-');

            ulong random_value = ulong.Parse(guids[3] + guids[4], System.Globalization.NumberStyles.AllowHexSpecifier);


            // The same 8 bytes written here, in host byte order, feed UDP_Encrypt, so the key that
            // follows is tied to this frame's random value.
            dest_buffer = BitConverter.GetBytes(random_value);
            Array.Copy(dest_buffer, 0, sendBuff.buff, sendBuff.len, 8);
            sendBuff.len += 8;


            byte[] key = UDP_Encrypt(dest_buffer);
            Array.Copy(key, 0, sendBuff.buff, sendBuff.len, 8);
            sendBuff.len += 8;


            Array.Copy(dest_addr, 0, sendBuff.buff, sendBuff.len, 6);
            sendBuff.len += 6;
            //附加设备型号
            dev_model += "\0";
            byte[] cnv_buff = System.Text.Encoding.ASCII.GetBytes(dev_model);
            Array.Copy(cnv_buff, 0, sendBuff.buff, sendBuff.len, cnv_buff.Length);
            // The same fixed 50-byte model field as in the search frame; the model plus its NUL
            // must fit in it.
            sendBuff.len += 50;
            version += "\0";
            byte[] cnv_buff1 = System.Text.Encoding.ASCII.GetBytes(version);
            Array.Copy(cnv_buff1, 0, sendBuff.buff, sendBuff.len, cnv_buff1.Length);
            sendBuff.len += (ushort)cnv_buff1.Length;

            //报文长度
            byte[] data_buff = BitConverter.GetBytes(sendBuff.len);
            sendBuff.buff[length_offset++] = data_buff[0];
            sendBuff.buff[length_offset] = data_buff[1];

            return sendBuff;
        }

        /*******************************
         *设备升级结束请求封包函数
         *入参：
         *sendBuffer：保存返回的发送数据封装包
         * cid 客户端产生的随机加密密钥
         *      dest_addr 目标设备UID，如果xxxxxx，广播
         *      dev_model 要升级设备型号
         *      version 要升级的固件版本号
         *返回值：
         *sendBuffer：返回发送封装好的数据包
         *****************************/
        public static SEND_BUFF Creat_UpdateEndAsk_Pack(byte[] cid, byte[] dest_addr, string dev_model, UPDATE_FLAG flag, string version, string protocol)
        {
            // Same prefix as the start frame. After the model field come the flag byte at offset
            // 80 and the version from 81, so version "1.0" gives a length of 85.
            SEND_BUFF sendBuff = new SEND_BUFF();
            sendBuff.buff = new Byte[1500];
            sendBuff.len = 0;

            //写入随机加密密钥
            Array.Copy(cid, 0, sendBuff.buff, 0, 4);
            sendBuff.len += 4;
            //写入功能码
            FUNC_UPDATE_MANAGE_Modify_V10(protocol, sendBuff);
            //分类码
            sendBuff.buff[sendBuff.len++] = (byte)UPDATE_MANAGE_COMMON.CMD_UPDATE_END_ASK;
            //预留域长度
            int length_offset = sendBuff.len;//用于记录报文长度的位置
            sendBuff.len += 2;
            //目的地址域
            byte[] dest_buffer;
            string[] guids = Guid.NewGuid().ToString().Split('-');

            ulong random_value = ulong.Parse(guids[3] + guids[4], System.Globalization.NumberStyles.AllowHexSpecifier);


            dest_buffer = BitConverter.GetBytes(random_value);
            Array.Copy(dest_buffer, 0, sendBuff.buff, sendBuff.len, 8);
            sendBuff.len += 8;


            byte[] key = UDP_Encrypt(dest_buffer);
            Array.Copy(key, 0, sendBuff.buff, sendBuff.len, 8);
            sendBuff.len += 8;


            Array.Copy(dest_addr, 0, sendBuff.buff, sendBuff.len, 6);
            sendBuff.len += 6;
            //附加设备型号
            dev_model += "\0";
            byte[] cnv_buff = System.Text.Encoding.ASCII.GetBytes(dev_model);
            Array.Copy(cnv_buff, 0, sendBuff.buff, sendBuff.len, cnv_buff.Length);
            sendBuff.len += 50;
            //标志位
            sendBuff.buff[sendBuff.len++ ] = (byte)flag;
            version += "\0";
            byte[] cnv_buff1 = System.Text.Encoding.ASCII.GetBytes(version);
            Array.Copy(cnv_buff1, 0, sendBuff.buff, sendBuff.len, cnv_buff1.Length);
            sendBuff.len += (ushort)cnv_buff1.Length;
            //报文长度
            byte[] data_buff = BitConverter.GetBytes(sendBuff.len);
            sendBuff.buff[length_offset++] = data_buff[0];
            sendBuff.buff[length_offset] = data_buff[1];

            return sendBuff;
        }

        /*******************************
         *设备升级过程中数据交互封包函数
         *入参：
         *sendBuffer：保存返回的发送数据封装包
         * cid 客户端产生的随机加密密钥
         *      dest_addr 目标设备UID，如果xxxxxx，广播
         *      dev_model 要升级设备型号
         *返回值：
         *sendBuffer：返回发送封装好的数据包
         *****************************/
        public static SEND_BUFF Creat_UpdateDeveloperAsk_Pack(byte[] cid, byte[] dest_addr, string dev_model, DEVELOPER_CONTROL type, string sdp_info)
        {
            // Always uses base function code 1 and takes no protocol string, so
            // SEND_BUFF_Modify_V10 returns this frame unchanged. The layout matches the end frame,
            // with the type byte at 80 and sdp_info from 81.
            SEND_BUFF sendBuff = new SEND_BUFF();
            sendBuff.buff = new Byte[1500];
            sendBuff.len = 0;

            //写入随机加密密钥
            Array.Copy(cid, 0, sendBuff.buff, 0, 4);
            sendBuff.len += 4;
            //写入功能码
            sendBuff.buff[sendBuff.len++] = (byte)Protocol.FUNC_CODE.FUNC_UPDATE_MANAGE;
            //分类码
            sendBuff.buff[sendBuff.len++] = (byte)UPDATE_MANAGE_COMMON.CMD_UPDATE_DEVELOPER_ASK;
            //预留域长度
            int length_offset = sendBuff.len;//用于记录报文长度的位置
            sendBuff.len += 2;
            //目的地址域
            byte[] dest_buffer;
            string[] guids = Guid.NewGuid().ToString().Split('-');

            ulong random_value = ulong.Parse(guids[3] + guids[4], System.Globalization.NumberStyles.AllowHexSpecifier);


            dest_buffer = BitConverter.GetBytes(random_value);
            Array.Copy(dest_buffer, 0, sendBuff.buff, sendBuff.len, 8);
            sendBuff.len += 8;


            byte[] key = UDP_Encrypt(dest_buffer);
            Array.Copy(key, 0, sendBuff.buff, sendBuff.len, 8);
            sendBuff.len += 8;


            Array.Copy(dest_addr, 0, sendBuff.buff, sendBuff.len, 6);
            sendBuff.len += 6;
            //附加设备型号
            dev_model += "\0";
            byte[] cnv_buff = System.Text.Encoding.ASCII.GetBytes(dev_model);
            Array.Copy(cnv_buff, 0, sendBuff.buff, sendBuff.len, cnv_buff.Length);
            sendBuff.len += 50;
            //开启or关闭开发模式标志
            sendBuff.buff[sendBuff.len++ ] = (byte)type;

            sdp_info += "\0";
            byte[] cnv_buff1 = System.Text.Encoding.ASCII.GetBytes(sdp_info);
            Array.Copy(cnv_buff1, 0, sendBuff.buff, sendBuff.len, cnv_buff1.Length);
            sendBuff.len += (ushort)cnv_buff1.Length;
            //报文长度
            byte[] data_buff = BitConverter.GetBytes(sendBuff.len);
            sendBuff.buff[length_offset++] = data_buff[0];
            sendBuff.buff[length_offset] = data_buff[1];

            return sendBuff;
        }

        /*******************************
         *设备文件传输请求封包函数
         *入参：
         *sendBuffer：保存返回的发送数据封装包
         *  cid 客户端产生的随机加密密钥
         *  fid 文件ID，用于对文件进行区分工作
         *  type：传输类型 ： 上传 or 下载
         *  port : 传输端口
         *  file_len: 文件总大小 （上传下载的都需要该参数）
         *file_name：文件路径
         *返回值：
         *sendBuffer：返回发送封装好的数据包
         *****************************/
        public static SEND_BUFF Creat_FileStartAsk_Pack(byte[] cid, byte[] fid, FILE_TRANSFER_TYPE type, UInt16 port, uint file_len, string file_name , string protocol)
        {

            // After the random value and key (8–23) come fid 24–25, type 26, port 27–28, file_len
            // 29–32 and the NUL-terminated file_name from 33, so "a.bin" gives a length of 39. fid
            // needs at least 2 bytes.
            SEND_BUFF sendBuff = new SEND_BUFF();
            sendBuff.buff = new Byte[1500];
            sendBuff.len = 0;

            //写入随机加密密钥
            Array.Copy(cid, 0, sendBuff.buff, 0, 4);
            sendBuff.len += 4;
            //写入功能码
            FUNC_FILE_TRANSFER_Modify_V10(protocol, sendBuff);
            //分类码
            sendBuff.buff[sendBuff.len++] = (byte)FILE_TRANSFER_COMMON.CMD_FILE_STAR_ASK;
            //预留域长度
            int length_offset = sendBuff.len;//用于记录报文长度的位置
            sendBuff.len += 2;

            //目的地址域
            byte[] dest_buffer;
            string[] guids = Guid.NewGuid().ToString().Split('-');

            ulong random_value = ulong.Parse(guids[3] + guids[4], System.Globalization.NumberStyles.AllowHexSpecifier);


            dest_buffer = BitConverter.GetBytes(random_value);
            Array.Copy(dest_buffer, 0, sendBuff.buff, sendBuff.len, 8);
            sendBuff.len += 8;


            byte[] key = UDP_Encrypt(dest_buffer);
            Array.Copy(key, 0, sendBuff.buff, sendBuff.len, 8);
            sendBuff.len += 8;


            Array.Copy(fid, 0, sendBuff.buff, sendBuff.len, 2);
            sendBuff.len += 2;
            //type
            sendBuff.buff[sendBuff.len++] = (byte)type;
            //port

            dest_buffer = BitConverter.GetBytes(port);
            // The port and the file length are written in host byte order, like the length field.
            Array.Copy(dest_buffer, 0, sendBuff.buff, sendBuff.len, 2);
            sendBuff.len += 2;
            //file len

            dest_buffer = BitConverter.GetBytes(file_len);
            Array.Copy(dest_buffer, 0, sendBuff.buff, sendBuff.len, 4);
            sendBuff.len += 4;
            //文件路径
            file_name += "\0";
            byte[] cnv_buff = System.Text.Encoding.ASCII.GetBytes(file_name);
            Array.Copy(cnv_buff, 0, sendBuff.buff, sendBuff.len, cnv_buff.Length);
            // The name plus its NUL may take at most 1467 bytes (1500 − 33). A longer name makes
            // Array.Copy throw, because the buffer is full.
            sendBuff.len += (ushort)cnv_buff.Length;
            //报文长度
            byte[] data_buff = BitConverter.GetBytes(sendBuff.len);
            sendBuff.buff[length_offset++] = data_buff[0];
            sendBuff.buff[length_offset] = data_buff[1];
            return sendBuff;
        }

        /*******************************
         *设备文件传输结束请求封包函数
         *入参：
         *sendBuffer：保存返回的发送数据封装包
         *  cid 客户端产生的随机加密密钥
         *  fid 文件ID，用于对文件进行区分工作
         *  flag :对文件重命名或者删除， 0 ： 删除 ； 1：重命名
         *  check_type ：校验方式
         *  check_code：校验码
         *返回值：
         *sendBuffer：返回发送封装好的数据包
         *****************************/
        public static SEND_BUFF Creat_FileEndAsk_Pack(byte[] cid, byte[] fid, FILE_FLAG flag, FILE_CHECK_TYPE check_type, byte[] check_code, string protocol)
        {

            // A fixed 32-byte frame: fid 24–25, flag 26, check_type 27 and check_code 28–31. Four
            // bytes of check_code are copied whatever check_type is, so it needs at least 4 bytes
            // even with TYPE_NONE.
            SEND_BUFF sendBuff = new SEND_BUFF();
            sendBuff.buff = new Byte[1500];
            sendBuff.len = 0;

            //写入随机加密密钥
            Array.Copy(cid, 0, sendBuff.buff, 0, 4);
            sendBuff.len += 4;
            //写入功能码
            FUNC_FILE_TRANSFER_Modify_V10(protocol, sendBuff);
            //分类码
            sendBuff.buff[sendBuff.len++] = (byte)FILE_TRANSFER_COMMON.CMD_FILE_END_ASK;
            //预留域长度 
            int length_offset = sendBuff.len;//用于记录报文长度的位置
            sendBuff.len += 2;
            //目的地址域
            byte[] dest_buffer;
            string[] guids = Guid.NewGuid().ToString().Split('-');

            ulong random_value = ulong.Parse(guids[3] + guids[4], System.Globalization.NumberStyles.AllowHexSpecifier);


            dest_buffer = BitConverter.GetBytes(random_value);
            Array.Copy(dest_buffer, 0, sendBuff.buff, sendBuff.len, 8);
            sendBuff.len += 8;


            byte[] key = UDP_Encrypt(dest_buffer);
            Array.Copy(key, 0, sendBuff.buff, sendBuff.len, 8);
            sendBuff.len += 8;

            Array.Copy(fid, 0, sendBuff.buff, sendBuff.len, 2);
            sendBuff.len += 2;
            //flag
            sendBuff.buff[sendBuff.len++ ] = (byte)flag;
            //校验类型
            sendBuff.buff[sendBuff.len++ ] = (byte)check_type;
            //校验码
            Array.Copy(check_code, 0, sendBuff.buff, sendBuff.len, 4);
            sendBuff.len += 4;
            //报文长度
            byte[] data_buff = BitConverter.GetBytes(sendBuff.len);
            sendBuff.buff[length_offset ++] = data_buff[0];
            sendBuff.buff[length_offset] = data_buff[1];
            return sendBuff;
        }

        /*******************************
         *设备文件传输过程中请求封包函数
         *入参：
         *sendBuffer：保存返回的发送数据封装包
         *  cid 客户端产生的随机加密密钥
         *  fid 文件ID，用于对文件进行区分工作
         *  flag :对文件重命名或者删除， 0 ： 删除 ； 1：重命名
         *  FILE_TRANSFER_TYPE 传输类型
         *  file_offset 本次传输数据包的偏移
         *  data_len 本次传输数据包的长度
         *  data ： 传输数据
         *返回值：
         *sendBuffer：返回发送封装好的数据包
         *****************************/
        public static SEND_BUFF Creat_FileDataReply_Pack(byte[] cid, byte[] fid, FILE_FLAG flag, uint file_offset, uint data_len, byte[] data, string protocol)
        {
            // Carries no random value or key: fid 8–9, flag 10, file_offset 11–14, data_len 15–18
            // and data from 19. The 19-byte header leaves room for at most 1481 data bytes, and
            // 1024 data bytes give a length of 1043.
            SEND_BUFF sendBuff = new SEND_BUFF();
            sendBuff.buff = new Byte[1500];
            sendBuff.len = 0;
            //写入随机加密密钥
            Array.Copy(cid, 0, sendBuff.buff, 0, 4);
            sendBuff.len += 4;
            //写入功能码
            FUNC_FILE_TRANSFER_Modify_V10(protocol, sendBuff);
     
            //分类码
            sendBuff.buff[sendBuff.len++] = (byte)FILE_TRANSFER_COMMON.CMD_FILE_DATA_REPLY;
            //预留域长度 
            int length_offset = sendBuff.len;//用于记录报文长度的位置
            sendBuff.len += 2;
            //文件ID
            Array.Copy(fid, 0, sendBuff.buff, sendBuff.len, 2);
            sendBuff.len += 2;
            //标志
            sendBuff.buff[sendBuff.len++] = (byte)flag;

            //offset
            byte[] dest_buffer;


            dest_buffer = BitConverter.GetBytes(file_offset);
            Array.Copy(dest_buffer, 0, sendBuff.buff, sendBuff.len, 4);
            sendBuff.len += 4;

            //数据长度
            dest_buffer = BitConverter.GetBytes(data_len);
            Array.Copy(dest_buffer, 0, sendBuff.buff, sendBuff.len, 4);
            sendBuff.len += 4;
            // data_len has already been written even when data is null or data_len is 0; only the
            // payload copy is skipped.
            if (data != null && data_len != 0)
            {
                Array.Copy(data, 0, sendBuff.buff, sendBuff.len, data_len);
                sendBuff.len += (ushort)data_len;
            }
            //报文长度
            byte[] data_buff = BitConverter.GetBytes(sendBuff.len);
            sendBuff.buff[length_offset++] = data_buff[0];
            sendBuff.buff[length_offset] = data_buff[1];
            return sendBuff;
        }

        /*******************************
         *设备文件传输过程中集中相应反馈函数
         *入参：
         *sendBuffer：保存返回的发送数据封装包
         *  cid 客户端产生的随机加密密钥
         *  fid 文件ID，用于对文件进行区分工作
         *  flag :对文件重命名或者删除， 0 ： 删除 ； 1：重命名
         *  check_type ：校验方式
         *  check_code：校验码
         *       info 返回提示信息
         *返回值：
         *sendBuffer：返回发送封装好的数据包
         *****************************/
        public static SEND_BUFF Creat_FileEndReply_Pack(byte[] cid, byte[] fid, FILE_FLAG flag, FILE_CHECK_TYPE check_type, byte[] check_code, string info, string protocol)
        {

            // Same layout as the file-end ask frame but with CMD_FILE_END_REPLY, followed by info
            // as NUL-terminated text from offset 32. An empty info gives a length of 33.
            SEND_BUFF sendBuff = new SEND_BUFF();
            sendBuff.buff = new Byte[1500];
            sendBuff.len = 0;

            //写入随机加密密钥
            Array.Copy(cid, 0, sendBuff.buff, 0, 4);
            sendBuff.len += 4;
            //写入功能码
            FUNC_FILE_TRANSFER_Modify_V10(protocol, sendBuff);
            //分类码
            sendBuff.buff[sendBuff.len++] = (byte)FILE_TRANSFER_COMMON.CMD_FILE_END_REPLY ;
            //预留域长度
            int length_offset = sendBuff.len;//用于记录报文长度的位置
            sendBuff.len += 2;
            //目的地址域
            byte[] dest_buffer;
            string[] guids = Guid.NewGuid().ToString().Split('-');

            ulong random_value = ulong.Parse(guids[3] + guids[4], System.Globalization.NumberStyles.AllowHexSpecifier);


            dest_buffer = BitConverter.GetBytes(random_value);
            Array.Copy(dest_buffer, 0, sendBuff.buff, sendBuff.len, 8);
            sendBuff.len += 8;


            byte[] key = UDP_Encrypt(dest_buffer);
            Array.Copy(key, 0, sendBuff.buff, sendBuff.len, 8);
            sendBuff.len += 8;

            Array.Copy(fid, 0, sendBuff.buff, sendBuff.len, 2);
            sendBuff.len += 2;
            //flag
            sendBuff.buff[sendBuff.len++] = (byte)flag;
            //校验类型
            sendBuff.buff[sendBuff.len++] = (byte)check_type;
            //校验码
            Array.Copy(check_code, 0, sendBuff.buff, sendBuff.len, 4);
            sendBuff.len += 4;
            info += "\0";
            byte[] cnv_buff1 = System.Text.Encoding.ASCII.GetBytes(info);
            Array.Copy(cnv_buff1, 0, sendBuff.buff, sendBuff.len, cnv_buff1.Length);
            sendBuff.len += (ushort)cnv_buff1.Length;

            //报文长度
            byte[] data_buff = BitConverter.GetBytes(sendBuff.len);
            sendBuff.buff[length_offset++] = data_buff[0];
            sendBuff.buff[length_offset] = data_buff[1];
            return sendBuff;
        }


    }
}
