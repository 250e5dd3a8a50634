/*
 * Drives a WPF window that finds networked devices and sends upgrade files to them through one
 * shared UpdateManage, passing found devices to EquipmenAgency.Add and upgrade results to
 * Update_historyAgency.Add. The constructor reads the XML settings and picks a local IPv4 address
 * before creating UpdateManage, so every search or upgrade handler relies on that object existing.
 * A search turns the entered ranges into six-byte address patterns and hands them to
 * search_device, then receives progress and completion through callbacks that move back onto the
 * window's thread with the Dispatcher. An upgrade validates the chosen file, fills the static
 * dev_info_list and calls update_device, whose completion callback records history and closes the
 * progress dialog. When ManagerCenter.Config.PCUpdateFlag is set the window runs without user
 * input: it searches on load, starts the upgrade when the search ends, and ends the process after
 * reporting.
 */
using Loya.Dameer;
using Microsoft.Win32;
using ResxEdit;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using VS802_Update.Cls;
using DEV_TYPE = VS802_Update.Cls.Dev.DEV_TYPE;
using WMControl;
using WMControlDemo.Cls;

namespace VS802_Update
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Read only by LanguageStyle.Read and Save: when false, an ini read or write failure
        /// returns result.Error silently; when true the exception text is shown in a message box.
        /// </summary>
        public static bool Debug_Enable = false;//调试标志
        /// <summary>
        /// Checked after the Select_device dialog returns in Button_Click_1; update_device_text is
        /// rebuilt from dev_info_list only when this is true.
        /// </summary>
        public static bool select_device_ok = false;
        /// <summary>
        /// Consulted by Search_Finish_Delegate in unattended mode: when true, a completed search
        /// reports a cancellation and ends the process instead of starting the upgrade.
        /// </summary>
        public static bool abort = false;
        /// <summary>
        /// Created once in the constructor from Local_ip; searching, stopping a search, upgrading
        /// and the concurrency limit all go through this instance, so no handler can work until it
        /// exists. If its construction throws, the process exits before the window is used.
        /// </summary>
        public static UpdateManage update_manager = null;
        /// <summary>
        /// Devices for the next upgrade. The broadcast path clears and refills it from the
        /// equipment store; otherwise it keeps whatever an earlier selection left in it.
        /// Update_Button_Click stamps each entry with the file version before passing the list to
        /// update_device.
        /// </summary>
        public static List<DEVICE_INFO> dev_info_list = new List<DEVICE_INFO>();
        /// <summary>
        /// A value of 1 selects the zh-CN culture and any other value en-US. It comes from config,
        /// is replaced by the first-run detection in LanguageInit or by ManagerCenter.Config in
        /// unattended mode, and is saved again whenever the settings dialog changes it.
        /// </summary>
        public static int language_flag = 0;
        /// <summary>
        /// Copied from FileAnalyzeVS802 only after a file whose upgrade type is not 2 passes
        /// analysis; a type 2 upgrade leaves the earlier value in place.
        /// </summary>
        public static bool full_update_flag = false;
        /// <summary>
        /// Loaded with int.TryParse and then capped at 20, so a config value of 35 becomes 20 and
        /// an unparsable value becomes 0.
        /// </summary>
        public static int transfer_limit_devices = 10;//设备升级规则---组内每次发送的最大设备数
        /// <summary>
        /// Concurrency limit given to update_manager.set_device_max at startup and again after the
        /// settings dialog. It is read with int.Parse, so a missing or non-numeric value throws and
        /// every config read after it in the constructor's try block is skipped.
        /// </summary>
        public static int transfer_max_devices = 10;
        /// <summary>
        /// When true, Update_Finish_Delegate suppresses the result message box and queues another
        /// upgrade run, giving an automatic repeat test.
        /// </summary>
        public static bool auto_update_test_flag = false;
        /// <summary>
        /// Upper bound on the automatic repeats: with 3, a clicked upgrade is followed by at most
        /// three more runs, because auto_update_test_num counts them and a real click resets it to
        /// 0.
        /// </summary>
        public static int auto_update_test_maxnum = 0;
        /// <summary>
        /// Wait in seconds before each automatic repeat, multiplied by 1000 for Thread.Sleep; the
        /// sleep runs on the dispatcher thread, so the window does not respond during it. An
        /// unparsable config value makes it 0.
        /// </summary>
        public static int auto_update_test_delaytime = 30;

        /// <summary>
        /// IPv4 address handed to UpdateManage; the constructor ends the process if it is still
        /// empty after lookup.
        /// </summary>
        public static string Local_ip = "";


        /// <summary>
        /// Shell flags combined with a bitwise OR for SHGetFileInfo; SHGFI_LARGEICON is zero, so
        /// passing SHGFI_ICON alone already asks for the large icon.
        /// </summary>
        public const uint SHGFI_ICON = 0x000000100;     // get icon
        public const uint SHGFI_LARGEICON = 0x000000000;     // get large icon
        public const uint SHGFI_SMALLICON = 0x000000001;     // get small icon
        /// <summary>
        /// Managed copy of the shell's file-information record: sequential layout keeps the field
        /// order, and the fixed 260- and 80-character buffers match the sizes SHGetFileInfo writes
        /// into. The Auto character set marshals the strings as wide characters on current Windows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SHFILEINFO
        {
            /// <summary>
            /// Icon handle filled in by SHGetFileInfo when SHGFI_ICON is set; it has to be released
            /// with DestroyIcon.
            /// </summary>
            public IntPtr hIcon;
            public IntPtr iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        };
        /// <summary>
        /// Returns a handle to the icon at position nIndex inside an executable, library or icon
        /// file, or zero when there is no such icon.
        /// </summary>
        [DllImport("shell32.dll")] //抽出图标
        public static extern int ExtractIcon(IntPtr hInst, string lpFileName,
            int nIndex);
        /// <summary>
        /// Fills psfi for the given path; cbSizeFileInfo must be the marshalled size of SHFILEINFO,
        /// and Flags choose which fields are filled.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern IntPtr SHGetFileInfo(string pszPath,
             uint dwFileAttribute, ref SHFILEINFO psfi, uint cbSizeFileInfo,
             uint Flags);
        /// <summary>
        /// Releases an icon handle obtained from the extraction calls above.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern int DestroyIcon(IntPtr hIcon);
        /// <summary>
        /// Extracts up to nIcons icons starting at nIconIndex into the large and small handle
        /// arrays and returns how many were extracted; a negative index names a resource identifier
        /// rather than a position. GetIconByFileType asks for one of each.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern uint ExtractIconEx(string lpszFile,
           int nIconIndex, int[] phiconLarge, int[] phiconSmall, uint nIcons);


        /// <summary>
        /// Search dialog, created anew for each search; Search_Progress_Delegate sets its bar and
        /// Search_Finish_Delegate closes it.
        /// </summary>
        public Myprogressbar myprogress = null;
        /// <summary>
        /// Upgrade dialog shown modally by Update_Button_Click; Update_Progress_Delegate moves its
        /// bar and Update_Finish_Delegate closes it, since its clo and quit controls are disabled
        /// or hidden.
        /// </summary>
        public static Myprogressbar update_progress = null;

        /// <summary>
        /// Last handled index of main_tab; WMTabControl_SelectionChanged compares against it so
        /// SelectionChanged events that bubble up from nested selectors without a tab change do not
        /// reset the upgrade form or reload history.
        /// </summary>
        public int WMTabControl_sel_item = 0;

        /// <summary>
        /// Parameters of the next upgrade; Select_update_file sets Version_file here and
        /// Update_Button_Click fills the rest just before use.
        /// </summary>
        private UpdatePara updatepara = new UpdatePara();
        /// <summary>
        /// Automatic repeats done so far, compared with auto_update_test_maxnum.
        /// </summary>
        private int auto_update_test_num = 0;

        /// <summary>
        /// Reads settings, localizes the window and creates the shared UpdateManage; a missing
        /// local address or a failed UpdateManage construction ends the process here, while bad
        /// config values only show the exception text and leave defaults.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            ManagerCenter.Config.RootPath = System.AppDomain.CurrentDomain.BaseDirectory;

            // Logging turns on only when the logenable value parses as true; a missing or
            // malformed value leaves it off.
            string strtemp = ManagerCenter.Common.ReadXmlConfig("logenable");
            bool temp_flag = false;
            if (bool.TryParse(strtemp, out temp_flag))
            {
                if (temp_flag)
                {
                    //写日志
                    ManagerCenter.IO.LogWrite.enableflag = true;
                    ManagerCenter.IO.LogWrite.Add_log_common("系统启动 > ");
                }
            }
            // One try block covers all parsed settings: the first value that int.Parse, uint.Parse
            // or bool.Parse rejects shows the exception and skips every read after it, leaving
            // those fields at their defaults.
            try
            {
                // Preferred index for the device type combo box and the equipment tabs;
                // Chane_language falls back to 0 when it is out of range.
                type_select_index = int.Parse(ManagerCenter.Common.ReadXmlConfig("dev_type_index"));
                strtemp = ManagerCenter.Common.ReadXmlConfig("checkversionenable");
                // bool.TryParse stores false on failure, so an absent or malformed value turns the
                // version check off even though the field starts as true.
                bool.TryParse(strtemp, out checkversionenable);
                yanzhengma.Text = ManagerCenter.Common.ReadXmlConfig("sec_code");
                xinghao.Text = ManagerCenter.Common.ReadXmlConfig("dev_model");
                text1.Text = ManagerCenter.Common.ReadXmlConfig("buildno1");
                text2.Text = ManagerCenter.Common.ReadXmlConfig("buildno2");
                text3.Text = ManagerCenter.Common.ReadXmlConfig("unitno1");
                text4.Text = ManagerCenter.Common.ReadXmlConfig("unitno2");

                // A failed TryParse stores 0 here.
                int.TryParse(ManagerCenter.Common.ReadXmlConfig("transfer_limit_devices"), out transfer_limit_devices);
                {
                    // buildno1 and buildno2 also seed the area control, because
                    // getSearchListMethod saves the area range under the same keys; the control
                    // keeps its own value when the text does not parse.
                    int mtstart = 0;
                    if (int.TryParse(ManagerCenter.Common.ReadXmlConfig("buildno1"),
                        out mtstart))
                    {
                        mtAreaControl.AreaStart = mtstart;
                    }
                }
                {
                    int mtend = 0;
                    if (int.TryParse(ManagerCenter.Common.ReadXmlConfig("buildno2"),
                        out mtend))
                    {
                        mtAreaControl.AreaEnd = mtend;
                    }
                }
                if (transfer_limit_devices > 20)
                    transfer_limit_devices = 20;
                transfer_max_devices = int.Parse(ManagerCenter.Common.ReadXmlConfig("transfer_max_devices"));
                language_flag = int.Parse(ManagerCenter.Common.ReadXmlConfig("language_flag"));
          
                // Unattended mode overrides the saved form: both codes become "ALL", the type
                // index becomes 1 and the language comes from ManagerCenter.Config.
                if (ManagerCenter.Config.PCUpdateFlag)
                {
                    yanzhengma.Text = "ALL";
                    xinghao.Text = "ALL";
                    type_select_index = 1;
                    language_flag = ManagerCenter.Config.UpadateLanguage_type;
                }
                // Capped at 5; uint.Parse rejects negative or non-numeric text and so ends the
                // block early.
                DeviceTask.TASK_MAX = uint.Parse(ManagerCenter.Common.ReadXmlConfig("task_mask"));
                if (DeviceTask.TASK_MAX > 5)
                    DeviceTask.TASK_MAX = 5;
                // Decides whether vmtableitem3 is enabled once the window loads.
                developerEnableFlag = bool.Parse(ManagerCenter.Common.ReadXmlConfig("developer_enable_flag"));
                // TryParse writes straight into the static fields, so a missing key overwrites the
                // field defaults: auto_update_test_delaytime drops from 30 to 0.
                bool.TryParse(ManagerCenter.Common.ReadXmlConfig("auto_update_test_flag"),
                    out MainWindow.auto_update_test_flag);
                int.TryParse(ManagerCenter.Common.ReadXmlConfig("auto_update_test_maxnum"),
                    out MainWindow.auto_update_test_maxnum);
                int.TryParse(ManagerCenter.Common.ReadXmlConfig("auto_update_test_delaytime"),
                    out MainWindow.auto_update_test_delaytime);
            }
            catch (Exception ex)
            {
                ManagerCenter.CYMessageBox.Show(ex.ToString());
            }
            // DevSupport is a semicolon-separated list of two-digit uppercase hex codes; each
            // trimmed token is matched against every DEV_TYPE value formatted with X2. For example
            // " 0A " matches the value 10, while "0a" or an unknown code adds nothing. List order
            // follows the config, and a repeated code is added twice.
            string supportList = ManagerCenter.Common.ReadXmlConfig("DevSupport");
            String[] strType = supportList.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            var allDevTypes = Enum.GetValues(typeof(DEV_TYPE));
            foreach (var strt in strType)
            {
                foreach (var alltype in allDevTypes)
                {
                    int val = (int)alltype;
                    if (strt.Trim().Equals(val.ToString("X2")))
                    {
                        devTypelist.Add((DEV_TYPE)val);
                        break;
                    }
                }
            }
            // Lang.Init runs before LanguageInit, and languageflag is assigned only afterwards
            // because LanguageInit may change language_flag on first run.
            ResxEdit.Lang.Init();
            LanguageInit();
            ResxEdit.Lang.languageflag = language_flag;
            new WindowBehaviorHelper(this).RepairBehavior();
            try
            {
                // Interactive runs look for an address in the 10.x.x.x range; unattended runs take
                // the address given in ManagerCenter.Config.
                if (!ManagerCenter.Config.PCUpdateFlag)
                {
                    Local_ip = get_10_ip();
                }
                else
                {
                    Local_ip = ManagerCenter.Config.localIp;
                }
                if (Local_ip == "")
                {
                    ManagerCenter.CYMessageBox.Show(ResourceCulture.GetString("please_set_ip"));
                    Environment.Exit(Environment.ExitCode);
                }
                // Environment.Exit does not return, so set_device_max below runs only after
                // UpdateManage was created.
                try
                {
                    update_manager = new UpdateManage(Local_ip);
                }
                catch
                {
                    string info = ResourceCulture.GetString("port_monitor_failed");
                    ManagerCenter.CYMessageBox.Show(info);
                    Environment.Exit(Environment.ExitCode);
                }
                update_manager.set_device_max(transfer_max_devices);
            }
            catch (Exception ex)
            {

                ManagerCenter.CYMessageBox.Show(ex.ToString());
            }

        }

        /// <summary>
        /// Returns an icon for a file extension such as ".txt", or a fixed shell32 icon otherwise.
        /// For an extension it reads the class name from the extension key's default value and then
        /// that class's DefaultIcon value, expected as "path,index". A string that does not split
        /// into exactly two parts, or an extraction that throws, falls back to shell32.dll index 2.
        /// A null or empty type returns null.
        /// </summary>
        public System.Drawing.Icon GetIconByFileType(string fileType, bool isLarge)
        {
            if (fileType == null || fileType.Equals(string.Empty))
                return null;

            string systemDirectory = Environment.SystemDirectory + @"\";
            string fileNameStr = null;

            // Only text starting with a dot is looked up in the registry; anything else gets
            // shell32.dll index 3.
            if (fileType[0] == '.')
            {
                RegistryKey rkTest = Registry.ClassesRoot.OpenSubKey(fileType);
                if (rkTest != null)
                {
                    string keyName = rkTest.GetValue("") as string;
                    rkTest.Close();

                    // The class name read above plus \DefaultIcon names the key that holds the
                    // icon location.
                    rkTest = Registry.ClassesRoot.OpenSubKey(keyName + @"\DefaultIcon");
                    if (rkTest != null)
                    {
                        fileNameStr = rkTest.GetValue("") as string;
                        rkTest.Close();
                    }
                }

                // When neither the extension nor its class has an entry, shell32.dll index 0 is
                // used.
                if (fileNameStr == null)
                {
                    fileNameStr = systemDirectory + @"shell32.dll,0";
                }
            }
            else
            {
                fileNameStr = systemDirectory + @"shell32.dll,3";
            }

            // A path that itself contains a comma, or a value without an index such as "x.ico",
            // gives a part count other than 2 and so uses index 2.
            string[] fileName = fileNameStr.Split(',');
            if (fileName.Length != 2)
            {
                fileName = new string[] { systemDirectory + @"shell32.dll", "2" };
            }

            System.Drawing.Icon icon = null;
            try
            {
                int[] largeIconBuf = new int[1];
                int[] smallIconBuf = new int[1];

                // The index text is parsed with int.Parse; a non-numeric index throws and lands in
                // the catch below.
                ExtractIconEx(fileName[0], int.Parse(fileName[1]), largeIconBuf, smallIconBuf, 1);

                IntPtr handle = new IntPtr(isLarge ? largeIconBuf[0] : smallIconBuf[0]);
                // Icon.FromHandle wraps the handle without taking ownership, so the native icon
                // stays allocated until DestroyIcon is called on it.
                icon = System.Drawing.Icon.FromHandle(handle);
            }
            catch
            {
                // Retries with shell32.dll index 2; an exception here is not caught and reaches
                // the caller.
                fileName = new string[] { systemDirectory + @"shell32.dll", "2" };
                int[] largeIconBuf = new int[1];
                int[] smallIconBuf = new int[1];

                ExtractIconEx(fileName[0], int.Parse(fileName[1]), largeIconBuf, smallIconBuf, 1);

                IntPtr handle = new IntPtr(isLarge ? largeIconBuf[0] : smallIconBuf[0]);
                icon = System.Drawing.Icon.FromHandle(handle);
            }
            return icon;
        }

        private FileStruct[] GetList(string datastring)
        {
            List<FileStruct> list = new List<FileStruct>();
            string[] filelist = datastring.Split('\n');
            foreach (string f in filelist)
            {
                // Any line containing "total" anywhere is skipped before an entry is built.
                if (f.Contains("total"))
                    continue;
                FileStruct fileInfo = new FileStruct();
                fileInfo.Name = "..";
                // Entries named "." or ".." are left out of the result.
                if (fileInfo.Name != "." && fileInfo.Name != "..")
                {
                    list.Add(fileInfo);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits with no separator, so {0x12, 0xAB} gives
        /// "12AB"; null gives an empty string.
        /// </summary>
        public static string ToHexString(byte[] bytes)
        {
            string hexString = string.Empty;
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
        /// Rewrites the first two bytes of the caller's array in place before formatting it like
        /// ToHexString. The two BCD bytes are read as one number with temp = first * 10 + second,
        /// then split back into hundreds and remainder: {0x01, 0x23, ...} gives 1 * 10 + 23 = 33,
        /// stored as 0x00 and 0x33, so the text starts "0033". Arrays shorter than two bytes throw.
        /// </summary>
        public string ToHexString407(byte[] bytes)
        {
            string hexString = string.Empty;
            int temp = BCDToInt(bytes[0]) * 10 + BCDToInt(bytes[1]);
            bytes[0] = Convert.ToByte(IntToBCD((short)(temp / 100)));
            bytes[1] = Convert.ToByte(IntToBCD((short)(temp % 100)));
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
        /// Compares only the first len bytes; len 0 returns true, and a len beyond either array
        /// throws IndexOutOfRangeException.
        /// </summary>
        bool Equals(byte[] b1, byte[] b2, int len)
        {
            for (int i = 0; i < len;i++ )
                if (b1[i] != b2[i])
                    return false;
            return true;
        }

        /// <summary>
        /// Name, time, type and size of one listing entry, as built by GetList.
        /// </summary>
        public class FileStruct
        {
            private string name;
            private string time;
            private string type;
            private uint filesize;
            public string Name
            {
                get
                {
                    return name;
                }
                set
                {
                    name = value;
                }
            }
            public string Time
            {
                get
                {
                    return time;
                }
                set
                {
                    time = value;
                }
            }
            public string Type
            {
                get
                {
                    return type;
                }
                set
                {
                    type = value;
                }
            }
            public uint FileSize
            {
                get
                {
                    return filesize;
                }
                set
                {
                    filesize = value;
                }
            }
        }
        /// <summary>
        /// Row shown in file_list_view: the picture as raw bytes plus display strings.
        /// </summary>
        private class File_Info
        {
            private byte[] _Pic;
            private string _Name;
            private string _Time;
            private string _Type;
            private string _Size;

            public byte[] Pic { get { return _Pic; } set { _Pic = value; } }
            public string Name { get { return _Name; } set { _Name = value; } }
            public string Time { get { return _Time; } set { _Time = value; } }
            public string Type { get { return _Type; } set { _Type = value; } }
            public string Size { get { return _Size; } set { _Size = value; } }

            /// <summary>
            /// Reads the whole picture file at once, so a missing file throws from the constructor.
            /// </summary>
            public File_Info(string pic, string name, string time, string type, string size)
            {
                _Pic = File.ReadAllBytes(pic);
                _Name = name;
                _Time = time;
                _Type = type;
                _Size = size;
            }
        }

        /// <summary>
        /// Checks the search inputs before anything is saved or sent. The verification code must be
        /// non-empty; then whichever grid is visible decides the rest: the normal grid needs all
        /// four range boxes filled, and the area grid needs both ends set with the start not above
        /// the end. If neither grid is visible the check fails. Area failures return false without
        /// a message. Only emptiness of the range text is checked, since the key filters keep those
        /// boxes to digits.
        /// </summary>
        private bool yanzhengRange()
        {
            if (yanzhengma.Text.Length == 0)
            {
                ManagerCenter.CYMessageBox.Show(ResourceCulture.GetString("please_input_verification_code"));
                return false;
            }
            if (NormalGrid.Visibility == Visibility.Visible)
            {
                if (text1.Text.Length == 0 || text2.Text.Length == 0)
                {
                    ManagerCenter.CYMessageBox.Show(ResourceCulture.GetString("please_input_building_range"));
                    return false;
                }

                if (text3.Text.Length == 0 || text4.Text.Length == 0)
                {
                    ManagerCenter.CYMessageBox.Show(ResourceCulture.GetString("please_input_unit_range"));
                    return false;
                }
            }
            else if (MtAreaGrid.Visibility == Visibility.Visible)
            {
                if (!mtAreaControl.AreaStart.HasValue ||
        !mtAreaControl.AreaEnd.HasValue)
                {
                    return false;
                }
                if (mtAreaControl.AreaStart.Value > mtAreaControl.AreaEnd.Value)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// DragMove moves the window with the mouse and requires the left button to be down, which
        /// this event guarantees.
        /// </summary>
        private void window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        /// <summary>
        /// Ends the whole process immediately rather than closing the window, so no window closing
        /// handlers run.
        /// </summary>
        private void WMButton_Click_4(object sender, RoutedEventArgs e)
        {
            Environment.Exit(Environment.ExitCode);
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Toggles between maximized and normal size.
        /// </summary>
        private void WMButton_Click_5(object sender, RoutedEventArgs e)
        {
            if (this.WindowState != WindowState.Maximized)
            {
                this.WindowState = WindowState.Maximized;
            }
            else
            {
                this.WindowState = WindowState.Normal;
            }
        }

        private void WMButton_Click_2(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Applies the culture chosen by language_flag and rewrites every caption, then rebuilds
        /// each combo box from scratch, so existing selections are replaced by the defaults set
        /// here. It runs at load and after the settings dialog.
        /// </summary>
        private void Chane_language()
        {
            item1.Width = 75;
            item2.Width = 75;
            if (language_flag == 1)
            {
                ResourceCulture.SetCurrentCulture("zh-CN");
            }
            else
            {
                ResourceCulture.SetCurrentCulture("en-US");
            }
            // The version label comes from appSettings in the application's config file, not from
            // the resources.
            version_label.Content = System.Configuration.ConfigurationManager.AppSettings["version"];
            vmtableitem1.Header = ResourceCulture.GetString("vmtableitem1");
            vmtableitem2.Header = ResourceCulture.GetString("vmtableitem2");
            vmtableitem3.Header = ResourceCulture.GetString("vmtableitem3");
            vmtableitem4.Header = ResourceCulture.GetString("vmtableitem4");

            item1.Header = ResourceCulture.GetString("item1");
            item2.Header = ResourceCulture.GetString("item2");
            upgrade_type_label.Content = ResourceCulture.GetString("upgrade_type");
            optional_file_label.Content = ResourceCulture.GetString("optional_file");

            equip_type_label1.Content = ResourceCulture.GetString("equip_type_label");
            equip_type_combobox.Items.Clear();
            // One entry per supported type from devTypelist; the DEV_TYPE sits in Tag, which
            // equip_type_combobox_SelectionChanged casts back.
            foreach (DEV_TYPE dev in devTypelist)
            {
                var item = new ComboBoxItem();
                item.Content = ResxEdit.Lang.ReadResxBystrCommentOfCN(VS802_Update.Cls.Dev.GetDev_TypeStr(dev));
                item.Tag = dev;
                equip_type_combobox.Items.Add(item);
            }
            // Setting SelectedIndex raises SelectionChanged, which updates currentDevType and the
            // visible range grid; an index of 4 with three items falls back to 0.
            equip_type_combobox.SelectedIndex = equip_type_combobox.Items.Count > type_select_index ? type_select_index : 0;
            equipment_list.SelectedIndex = type_select_index < equipment_list.Items.Count ? type_select_index : 0;
            verification_code_label.Content = ResourceCulture.GetString("verification_code_label");
            equip_verion_label.Content = ResourceCulture.GetString("equip_verion_label");
            software_version_label.Content = ResourceCulture.GetString("software_version_label");
            community_structure_label.Content = ResourceCulture.GetString("community_structure_label");
            building_range_label.Content = ResourceCulture.GetString("building_range_label");
            unit_range_label.Content = ResourceCulture.GetString("unit_range_label");
            bitian1.Content = ResourceCulture.GetString("bitian");
            bitian2.Content = ResourceCulture.GetString("bitian");
            bitian3.Content = ResourceCulture.GetString("bitian");
            software_combobox.Items.Clear();
            // Index 0 is the equal entry and index 1 the not-equal entry; 0 is selected by
            // default.
            var item0 = new ComboBoxItem();
            item0.Content = ResourceCulture.GetString("equal");
            software_combobox.Items.Add(item0);
            var item1b = new ComboBoxItem();
            item1b.Content = ResourceCulture.GetString("not_equal");
            software_combobox.Items.Add(item1b);
            software_combobox.SelectedIndex = 0;
            // Entry order matters: the selected index becomes the layout argument of
            // creat_search_addr_list and drives the visibility in fanghaogeshi_SelectionChanged.
            // Index 1, building plus unit ranges, is the default.
            community_structure_combobox.Items.Clear();
            var item2b = new ComboBoxItem();
            item2b.Content = ResourceCulture.GetString("community_structure_combobox_item0");
            community_structure_combobox.Items.Add(item2b);
            var item3 = new ComboBoxItem();
            item3.Content = ResourceCulture.GetString("community_structure_combobox_item1");
            community_structure_combobox.Items.Add(item3);
            var item5 = new ComboBoxItem();
            item5.Content = ResourceCulture.GetString("community_structure_combobox_item2");
            community_structure_combobox.Items.Add(item5);
            var item6 = new ComboBoxItem();
            item6.Content = ResourceCulture.GetString("community_structure_combobox_item3");
            community_structure_combobox.Items.Add(item6);
            community_structure_combobox.SelectedIndex = 1;
            btnSearch.Content = ResourceCulture.GetString("search_button");
            equipment_list_item2.Header = ResourceCulture.GetString("equipment_list_item2");
            equipment_list_item3.Header = ResourceCulture.GetString("equipment_list_item3");
            equipment_list_item4.Header = ResourceCulture.GetString("equipment_list_item4");
            equipment_list_item5.Header = ResourceCulture.GetString("equipment_list_item5");
            equipment_list_item6.Header = ResourceCulture.GetString("equipment_list_item6");
            equipment_list_item7.Header = ResourceCulture.GetString("equipment_list_item7");
            equipment_list_item8.Header = ResourceCulture.GetString("equipment_list_item8");

            // Every equipment grid uses the same seven column captions, in the same order.
            GU_datagrid.Columns[0].Header = ResourceCulture.GetString("equip_list_datagrid_header1");
            GU_datagrid.Columns[1].Header = ResourceCulture.GetString("equip_list_datagrid_header2");
            GU_datagrid.Columns[2].Header = ResourceCulture.GetString("equip_list_datagrid_header3");
            GU_datagrid.Columns[3].Header = ResourceCulture.GetString("equip_list_datagrid_header4");
            GU_datagrid.Columns[4].Header = ResourceCulture.GetString("equip_list_datagrid_header5");
            GU_datagrid.Columns[5].Header = ResourceCulture.GetString("equip_list_datagrid_header6");
            GU_datagrid.Columns[6].Header = ResourceCulture.GetString("equip_list_datagrid_header7");

            IS_datagrid.Columns[0].Header = ResourceCulture.GetString("equip_list_datagrid_header1");
            IS_datagrid.Columns[1].Header = ResourceCulture.GetString("equip_list_datagrid_header2");
            IS_datagrid.Columns[2].Header = ResourceCulture.GetString("equip_list_datagrid_header3");
            IS_datagrid.Columns[3].Header = ResourceCulture.GetString("equip_list_datagrid_header4");
            IS_datagrid.Columns[4].Header = ResourceCulture.GetString("equip_list_datagrid_header5");
            IS_datagrid.Columns[5].Header = ResourceCulture.GetString("equip_list_datagrid_header6");
            IS_datagrid.Columns[6].Header = ResourceCulture.GetString("equip_list_datagrid_header7");

            OS_datagrid.Columns[0].Header = ResourceCulture.GetString("equip_list_datagrid_header1");
            OS_datagrid.Columns[1].Header = ResourceCulture.GetString("equip_list_datagrid_header2");
            OS_datagrid.Columns[2].Header = ResourceCulture.GetString("equip_list_datagrid_header3");
            OS_datagrid.Columns[3].Header = ResourceCulture.GetString("equip_list_datagrid_header4");
            OS_datagrid.Columns[4].Header = ResourceCulture.GetString("equip_list_datagrid_header5");
            OS_datagrid.Columns[5].Header = ResourceCulture.GetString("equip_list_datagrid_header6");
            OS_datagrid.Columns[6].Header = ResourceCulture.GetString("equip_list_datagrid_header7");

            Wall_OS_datagrid.Columns[0].Header = ResourceCulture.GetString("equip_list_datagrid_header1");
            Wall_OS_datagrid.Columns[1].Header = ResourceCulture.GetString("equip_list_datagrid_header2");
            Wall_OS_datagrid.Columns[2].Header = ResourceCulture.GetString("equip_list_datagrid_header3");
            Wall_OS_datagrid.Columns[3].Header = ResourceCulture.GetString("equip_list_datagrid_header4");
            Wall_OS_datagrid.Columns[4].Header = ResourceCulture.GetString("equip_list_datagrid_header5");
            Wall_OS_datagrid.Columns[5].Header = ResourceCulture.GetString("equip_list_datagrid_header6");
            Wall_OS_datagrid.Columns[6].Header = ResourceCulture.GetString("equip_list_datagrid_header7");

            MINI_OS_datagrid.Columns[0].Header = ResourceCulture.GetString("equip_list_datagrid_header1");
            MINI_OS_datagrid.Columns[1].Header = ResourceCulture.GetString("equip_list_datagrid_header2");
            MINI_OS_datagrid.Columns[2].Header = ResourceCulture.GetString("equip_list_datagrid_header3");
            MINI_OS_datagrid.Columns[3].Header = ResourceCulture.GetString("equip_list_datagrid_header4");
            MINI_OS_datagrid.Columns[4].Header = ResourceCulture.GetString("equip_list_datagrid_header5");
            MINI_OS_datagrid.Columns[5].Header = ResourceCulture.GetString("equip_list_datagrid_header6");
            MINI_OS_datagrid.Columns[6].Header = ResourceCulture.GetString("equip_list_datagrid_header7");

            Lift_ctl_datagrid.Columns[0].Header = ResourceCulture.GetString("equip_list_datagrid_header1");
            Lift_ctl_datagrid.Columns[1].Header = ResourceCulture.GetString("equip_list_datagrid_header2");
            Lift_ctl_datagrid.Columns[2].Header = ResourceCulture.GetString("equip_list_datagrid_header3");
            Lift_ctl_datagrid.Columns[3].Header = ResourceCulture.GetString("equip_list_datagrid_header4");
            Lift_ctl_datagrid.Columns[4].Header = ResourceCulture.GetString("equip_list_datagrid_header5");
            Lift_ctl_datagrid.Columns[5].Header = ResourceCulture.GetString("equip_list_datagrid_header6");
            Lift_ctl_datagrid.Columns[6].Header = ResourceCulture.GetString("equip_list_datagrid_header7");

            pow_datagrid.Columns[0].Header = ResourceCulture.GetString("equip_list_datagrid_header1");
            pow_datagrid.Columns[1].Header = ResourceCulture.GetString("equip_list_datagrid_header2");
            pow_datagrid.Columns[2].Header = ResourceCulture.GetString("equip_list_datagrid_header3");
            pow_datagrid.Columns[3].Header = ResourceCulture.GetString("equip_list_datagrid_header4");
            pow_datagrid.Columns[4].Header = ResourceCulture.GetString("equip_list_datagrid_header5");
            pow_datagrid.Columns[5].Header = ResourceCulture.GetString("equip_list_datagrid_header6");
            pow_datagrid.Columns[6].Header = ResourceCulture.GetString("equip_list_datagrid_header7");

            Unit_pow_datagrid.Columns[0].Header = ResourceCulture.GetString("equip_list_datagrid_header1");
            Unit_pow_datagrid.Columns[1].Header = ResourceCulture.GetString("equip_list_datagrid_header2");
            Unit_pow_datagrid.Columns[2].Header = ResourceCulture.GetString("equip_list_datagrid_header3");
            Unit_pow_datagrid.Columns[3].Header = ResourceCulture.GetString("equip_list_datagrid_header4");
            Unit_pow_datagrid.Columns[4].Header = ResourceCulture.GetString("equip_list_datagrid_header5");
            Unit_pow_datagrid.Columns[5].Header = ResourceCulture.GetString("equip_list_datagrid_header6");
            Unit_pow_datagrid.Columns[6].Header = ResourceCulture.GetString("equip_list_datagrid_header7");

            equip_type_label2.Content = ResourceCulture.GetString("equip_type_label");
            broadcast_checkbox.Content = ResourceCulture.GetString("broadcast_checkbox");
            sel_dev_button.Content = ResourceCulture.GetString("sel_dev_button");
            import_file_label.Content = ResourceCulture.GetString("import_file_label");
            browse_button.Content = ResourceCulture.GetString("browse_button");
            upgrade_button.Content = ResourceCulture.GetString("upgrade_button");

            equip_type_label3.Content = ResourceCulture.GetString("equip_type_label_no_colon");
            equip_number_label.Content = ResourceCulture.GetString("equip_list_datagrid_header1");
            upgrade_time_label.Content = ResourceCulture.GetString("upgrade_time_label");
            upgrade_result_label.Content = ResourceCulture.GetString("upgrade_result_label");
            to_label.Content = ResourceCulture.GetString("to_label");
            clear_all_label.Content = ResourceCulture.GetString("clear_all_label");
            search_button2.Content = ResourceCulture.GetString("search_button");
            history_datagrid.Columns[0].Header = ResourceCulture.GetString("history_datagrid_header1");
            history_datagrid.Columns[1].Header = ResourceCulture.GetString("history_datagrid_header2");
            history_datagrid.Columns[2].Header = ResourceCulture.GetString("history_datagrid_header3");
            history_datagrid.Columns[3].Header = ResourceCulture.GetString("history_datagrid_header4");
            history_datagrid.Columns[4].Header = ResourceCulture.GetString("history_datagrid_header5");
            search_type.Items.Clear();
            // Search types are the supported types followed by DEV_ALL, and the last entry is
            // selected, so a history search starts unfiltered by type.
            foreach (DEV_TYPE dev in devTypelist)
            {
                search_type.Items.Add(new ComboBoxItem()
                {
                    Content = ResxEdit.Lang.ReadResxBystrCommentOfCN(VS802_Update.Cls.Dev.GetDev_TypeStr(dev)),
                    Tag = dev
                });
            }
            search_type.Items.Add(new ComboBoxItem()
            {
                Content = ResxEdit.Lang.ReadResxBystrCommentOfCN(VS802_Update.Cls.Dev.GetDev_TypeStr(DEV_TYPE.DEV_ALL)),
                Tag = DEV_TYPE.DEV_ALL
            });
            search_type.SelectedIndex = search_type.Items.Count - 1;
            // The selected index, 0, 1 or 2, is passed unchanged to
            // Update_historyAgency.GetListBy; index 2 is the default.
            upgrade_result_combobox.Items.Clear();
            var item11 = new ComboBoxItem();
            item11.Content = ResourceCulture.GetString("upgrade_fail");
            upgrade_result_combobox.Items.Add(item11);
            var item12 = new ComboBoxItem();
            item12.Content = ResourceCulture.GetString("upgrade_success");
            upgrade_result_combobox.Items.Add(item12);
            var item13 = new ComboBoxItem();
            item13.Content = ResourceCulture.GetString("equip_type_combobox_item9");
            upgrade_result_combobox.Items.Add(item13);
            upgrade_result_combobox.SelectedIndex = 2;
            // Index 2 switches Update_Button_Click to FileAnalyzeAndroid and Select_update_file to
            // the .apk/.tar filter; indexes 0 and 1 use FileAnalyzeVS802 and .bin files.
            upgrade_type_combobox.Items.Clear();
            var item21 = new ComboBoxItem();
            item21.Content = ResourceCulture.GetString("normal_upgrade");
            upgrade_type_combobox.Items.Add(item21);
            var item22 = new ComboBoxItem();
            item22.Content = ResourceCulture.GetString("the_whole_package_upgrade");
            upgrade_type_combobox.Items.Add(item22);
            var item23 = new ComboBoxItem();
            item23.Content = ResourceCulture.GetString("18031501");
            upgrade_type_combobox.Items.Add(item23);
            upgrade_type_combobox.SelectedIndex = 0;
        }
        /// <summary>
        /// Finishes start-up once the window is shown; any exception in the body is logged and
        /// reported through PrintUpdateError, which ends the process in unattended mode.
        /// </summary>
        private void window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                try
                {
                    // Captions and combo boxes are filled first, so the later steps and an
                    // unattended search find populated selections.
                    Chane_language();
                    upgrade_type_combobox.IsEnabled = true;
                    List<File_Info> fileslist = new List<File_Info>();
                    // The two sample rows read 0.png and 1.png from the program folder; if either
                    // file is missing the File_Info constructor throws and the rest of this block,
                    // including the unattended search, is skipped.
                    fileslist.Add(new File_Info(AppDomain.CurrentDomain.BaseDirectory + "0.png", "     hello.txt", "2016-11-11 12:00:00", "文件", "100K"));
                    fileslist.Add(new File_Info(AppDomain.CurrentDomain.BaseDirectory + "1.png", "     folder", "2016-11-11 12:00:00", "文件夹", "100K"));
                    file_list_view.ItemsSource = fileslist;
                    vmtableitem3.IsEnabled = developerEnableFlag;
                    //数据库服务启动
                    ServiceController[] scs = ServiceController.GetServices();
                    for (int ii = 0; ii < scs.Length; ii++)
                    {
                        if (scs[ii].ServiceName.Equals("VS802_MySQL"))
                        {
                            if ((scs[ii].Status).ToString().Equals("Stopped"))
                            {
                                scs[ii].Start();
                            }
                        }
                    }
                    // Unattended mode hides the window from the taskbar, minimizes it and starts
                    // the search directly with a null sender.
                    if (ManagerCenter.Config.PCUpdateFlag)
                    {
                        this.ShowInTaskbar = false;
                        WindowState = WindowState.Minimized;
                        ManagerCenter.IO.LogWrite.Add_log_upgrade("btnSearch_Click(null, null)");
                        btnSearch_Click(null, null);
                    }
                }
                catch (Exception ex)
                {
                    string message = "private void window_Loaded(object sender, RoutedEventArgs e) 异常:" +
                        ex.Message + ex.ToString();
                    ManagerCenter.IO.LogWrite.Add_log_upgrade(message);
                    Console.WriteLine(message);
                    PrintUpdateError();
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Validates input, saves the form values and builds the address list, then asks
        /// update_manager to search and blocks on the modal progress dialog. Results arrive through
        /// Search_Progress_Delegate and Search_Finish_Delegate.
        /// </summary>
        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            if (equip_type_combobox.SelectedItem == null)
            {
                return;
            }
            if (!yanzhengRange())
            {
                return;
            }
            EquipmenAgency agencyloc = new EquipmenAgency();
            // Del is called on a fresh EquipmenAgency before searching; Search_Finish_Delegate
            // then adds each found device through Add.
            agencyloc.Del();
            myprogress = new Myprogressbar();
            myprogress.progress1.Minimum = 0;
            myprogress.progress1.Value = 0;
            myprogress.progress1.Maximum = 100;
            myprogress.label.Content = ResourceCulture.GetString("searching_equipment");
            myprogress.quit.Content = ResourceCulture.GetString("cancel");
            // The type index and both codes are saved before the search; the ranges are saved by
            // getSearchListMethod.
            ManagerCenter.Common.SaveXmlConfig("dev_type_index", equip_type_combobox.SelectedIndex.ToString());
            ManagerCenter.Common.SaveXmlConfig("sec_code", yanzhengma.Text);
            ManagerCenter.Common.SaveXmlConfig("dev_model", xinghao.Text);
            List<UpdateManage.DEVICE_ADDR> search_addr_list = getSearchListMethod();
            // A null list (unknown layout index) or an empty one (for example start above end)
            // stops here with only a console line and no dialog.
            if (search_addr_list == null || search_addr_list.Count == 0)
            {
                Console.WriteLine("creat_search_addr_list erro or empty");
                return;
            }
            // search_device gets the two code strings, the address patterns and both callbacks;
            // false means the search did not start, and no dialog is shown.
            if (!update_manager.search_device(yanzhengma.Text, xinghao.Text, search_addr_list, new UpdateManage.Device_Search_Progress_Delegate(Search_Progress_Delegate),
                new UpdateManage.Device_Search_Finish_Delegate(Search_Finish_Delegate)))
            {
                Console.WriteLine("search_device erro");
            }
            else
            {
                // ShowDialog blocks until the dialog closes; a false result calls search_stop.
                if (myprogress.ShowDialog() == false)
                {
                    update_manager.search_stop();
                }
            }
        }

        /// <summary>
        /// Builds the address patterns for a search from the visible grid, or from
        /// ManagerCenter.Config.Updatelist in unattended mode, and saves the range values back to
        /// config. Values a mode does not use stay 0 and are saved as "0", so an area search or an
        /// unattended run overwrites unitno1 and unitno2 with 0.
        /// </summary>
        private List<UpdateManage.DEVICE_ADDR> getSearchListMethod()
        {
            int building_min = 0, building_max = 0, unit_min = 0, unit_max = 0;
            List<UpdateManage.DEVICE_ADDR> search_addr_list;
            if (!ManagerCenter.Config.PCUpdateFlag)
            {
                if (NormalGrid.Visibility == Visibility.Visible)
                {
                    // Convert.ToInt32 throws on empty text; yanzhengRange has already required the
                    // four boxes to be filled.
                    building_min = System.Convert.ToInt32(text1.Text);
                    building_max = System.Convert.ToInt32(text2.Text);
                    unit_min = System.Convert.ToInt32(text3.Text);
                    unit_max = System.Convert.ToInt32(text4.Text);
                    search_addr_list = creat_search_addr_list(currentDevType, community_structure_combobox.SelectedIndex,
                        building_min, building_max, unit_min, unit_max);
                }
                else if (MtAreaGrid.Visibility == Visibility.Visible)
                {
                    // yanzhengRange has already checked that both ends have values and that the
                    // start is not above the end.
                    building_min = mtAreaControl.AreaStart.Value;
                    building_max = mtAreaControl.AreaEnd.Value;
                    search_addr_list = creat_Mt_search_addr_list(currentDevType, building_min, building_max);
                }
                else
                {
                    // When neither grid is visible the list is empty, which btnSearch_Click treats
                    // as nothing to search.
                    search_addr_list = new List<UpdateManage.DEVICE_ADDR>();
                }
            }
            else
            {
                search_addr_list = creat_search_addr_list(ManagerCenter.Config.Updatelist);
            }

            ManagerCenter.Common.SaveXmlConfig("buildno1", building_min.ToString());
            ManagerCenter.Common.SaveXmlConfig("buildno2", building_max.ToString());
            ManagerCenter.Common.SaveXmlConfig("unitno1", unit_min.ToString());
            ManagerCenter.Common.SaveXmlConfig("unitno2", unit_max.ToString());
            return search_addr_list;
        }

        /// <summary>
        /// Type used when building search addresses and for the first equipment tab; only
        /// setCurrentDevTypeMethod changes it.
        /// </summary>
        private DEV_TYPE currentDevType = DEV_TYPE.DEV_INDOOESTATION;
        /// <summary>
        /// Enables vmtableitem3 in window_Loaded; taken from the developer_enable_flag config
        /// value.
        /// </summary>
        private bool developerEnableFlag = false;
        /// <summary>
        /// Which date box opened the calendar: 1 or 2.
        /// </summary>
        public int sel_calendar_textbox = 0;
        /// <summary>
        /// Gates checkversion in Update_Button_Click.
        /// </summary>
        private bool checkversionenable = true;
        /// <summary>
        /// Makes dev_type the current type, puts it in as the only entry of upgrade_combobox and
        /// renames the first equipment tab; DEV_ALL is ignored, so the search-all entry never
        /// becomes current.
        /// </summary>
        private void setCurrentDevTypeMethod(DEV_TYPE dev_type)
        {
            if (dev_type == DEV_TYPE.DEV_ALL)
                return;
            currentDevType = dev_type;
            upgrade_combobox.Items.Clear();
            upgrade_combobox.Items.Add(new ComboBoxItem()
            {
                Content = ResxEdit.Lang.ReadResxBystrCommentOfCN(VS802_Update.Cls.Dev.GetDev_TypeStr(currentDevType)),
                Tag = currentDevType
            });
            // With a single entry, any type_select_index of 1 or more falls back to 0.
            upgrade_combobox.SelectedIndex = upgrade_combobox.Items.Count > type_select_index ? type_select_index : 0;
            equipment_list.SelectedIndex = 0;
            (equipment_list.Items.GetItemAt(0) as TabItem).Header = ResxEdit.Lang.ReadResxBystrCommentOfCN(VS802_Update.Cls.Dev.GetDev_TypeStr(currentDevType));
        }

        #region 数据结构
        /// <summary>
        /// Parses hex text into bytes two characters at a time after removing spaces: "12 AB"
        /// becomes {0x12, 0xAB}. Characters that are not hex digits throw FormatException.
        /// </summary>
        public static byte[] strToToHexByte(string hexString)
        {
            hexString = hexString.Replace(" ", "");
            if ((hexString.Length % 2) != 0)
                hexString += " ";
            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++)
                returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            return returnBytes;

        }
        #endregion
        #region 设备搜索完成
        /// <summary>
        /// Called by UpdateManage when a search ends. Each found device is stored first; the UI
        /// work then goes through Dispatcher.Invoke so it runs on the window's thread. A finished
        /// search shows the list tab and a count, or in unattended mode goes straight into the
        /// upgrade; a cancelled search reports cancellation and, when unattended, ends the process.
        /// </summary>
        private void Search_Finish_Delegate(List<DEVICE_BASE_INFO> dev_info_list)
        {
            ManagerCenter.IO.LogWrite.Add_log_upgrade("private void Search_Finish_Delegate(List<UpdateManage.DEVICE_BASE_INFO> dev_info_list)");
            UpdateManage.device_search_list_printf(dev_info_list);
            for (int i = 0; i < dev_info_list.Count; i++)
            {
                DEVICE_BASE_INFO device = dev_info_list[i];
                new EquipmenAgency().Add(device);
            }
            this.Dispatcher.Invoke(
               delegate()
               {
                   myprogress.Close();
                   // search_flag separates a search that ran to completion from one that was
                   // cancelled.
                   if (UpdateManage.information.search_flag)
                   {
                       search_and_list_tabcontrol.SelectedIndex = 1;
                       Refrech_deviceview_Method();
                       // The count is padded to five characters, so 42 is shown as "   42".
                       string search_success_reslut = string.Format("{0}\r\n\r\n{1}:{2}",
                           ResourceCulture.GetString("searching_finished"),
                           ResourceCulture.GetString("Common_label_number"),
                           dev_info_list.Count.ToString().PadLeft(5, ' '));
                       if (!ManagerCenter.Config.PCUpdateFlag)
                       {
                           ManagerCenter.CYMessageBox.Show(search_success_reslut);
                       }
                       else
                       {
                           if (abort)
                           {
                               VS802_Update.Cls.Common.PrintUpdateErrorByCancel();
                               Environment.Exit(0);
                               Process.GetCurrentProcess().Kill();
                           }
                           Console.Write("UpdateSearchFinish");
                           // A null sender keeps auto_update_test_num, as the automatic repeats
                           // do.
                           Update_Button_Click(null, null);
                       }
                   }
                   else
                   {
                       ManagerCenter.CYMessageBox.Show(ResourceCulture.GetString("cancel_success"));
                       Console.Write("UpdateSearchCancel");
                       if (ManagerCenter.Config.PCUpdateFlag)
                       {
                           VS802_Update.Cls.Common.PrintUpdateErrorByCancel();
                           Environment.Exit(0);
                           Process.GetCurrentProcess().Kill();
                       }
                   }
               }
           );
            ManagerCenter.IO.LogWrite.Add_log_upgrade("private void Search_Finish_Delegate(List<UpdateManage.DEVICE_BASE_INFO> dev_info_list) 完成");
        }
        #endregion
        #region 搜索进度
        /// <summary>
        /// Moves the search bar to the reported value on the window's thread; the bar's range is 0
        /// to 100. Nothing happens before the first search creates the dialog.
        /// </summary>
        private void Search_Progress_Delegate(int progress)
        {
            this.Dispatcher.Invoke(
               delegate()
               {
                   if (myprogress != null)
                   {
                       myprogress.progress1.Value = progress;
                   }
               }
           );

        }
        #endregion
        /// <summary>
        /// Reads packed decimal digits, one per four bits: 0x25 gives 2 * 10 + 5 = 25. A byte has
        /// only two digit positions, so the thousands and hundreds terms are always zero.
        /// </summary>
        public short BCDToInt(byte bcd)
        {

            return (short)(((bcd >> 12) & 0x0f) * 1000 + ((bcd >> 8) & 0x0f) * 100 + ((bcd >> 4) & 0x0f) * 10 + (bcd & 0x0f));

        }

        /// <summary>
        /// Packs the four lowest decimal digits into four-bit groups: 25 gives 0x25 and 1234 gives
        /// 0x1234. Callers pass the result to Convert.ToByte, which throws OverflowException for
        /// any value from 100 upward because the packed form exceeds 0xFF.
        /// </summary>
        public short IntToBCD(short value)
        {
            return (short)(((value / 1000 << 12) & 0xf000) + (((value % 1000) / 100 << 8) & 0x0f00) +
                (((value % 100) / 10 << 4) & 0x00f0) + ((value % 10) & 0x000f));

        }



        /// <summary>
        /// Lets through digits from either keyboard row or the keypad, Backspace and the left and
        /// right arrows, and only without modifier keys; everything else, including Tab, Delete and
        /// Shift with a digit, is swallowed.
        /// </summary>
        private void text1_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (((e.Key >= Key.D0) && (e.Key <= Key.D9)) ||
                ((e.Key >= Key.NumPad0) && (e.Key <= Key.NumPad9)) ||
                e.Key == Key.Back || e.Key == Key.Left || e.Key == Key.Right)
            {
                if (e.KeyboardDevice.Modifiers != ModifierKeys.None)
                {
                    e.Handled = true;
                }
            }
            else
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Same key filter as text1_PreviewKeyDown.
        /// </summary>
        private void text2_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (((e.Key >= Key.D0) && (e.Key <= Key.D9)) ||
                ((e.Key >= Key.NumPad0) && (e.Key <= Key.NumPad9)) ||
                e.Key == Key.Back || e.Key == Key.Left || e.Key == Key.Right)
            {
                if (e.KeyboardDevice.Modifiers != ModifierKeys.None)
                {
                    e.Handled = true;
                }
            }
            else
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Same key filter as text1_PreviewKeyDown.
        /// </summary>
        private void text3_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (((e.Key >= Key.D0) && (e.Key <= Key.D9)) ||
                ((e.Key >= Key.NumPad0) && (e.Key <= Key.NumPad9)) ||
                e.Key == Key.Back || e.Key == Key.Left || e.Key == Key.Right)
            {
                if (e.KeyboardDevice.Modifiers != ModifierKeys.None)
                {
                    e.Handled = true;
                }
            }
            else
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Same key filter as text1_PreviewKeyDown.
        /// </summary>
        private void text4_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (((e.Key >= Key.D0) && (e.Key <= Key.D9)) ||
                ((e.Key >= Key.NumPad0) && (e.Key <= Key.NumPad9)) ||
                e.Key == Key.Back || e.Key == Key.Left || e.Key == Key.Right)
            {
                if (e.KeyboardDevice.Modifiers != ModifierKeys.None)
                {
                    e.Handled = true;
                }
            }
            else
            {
                e.Handled = true;
            }
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.Source is System.Windows.Controls.TabControl)//增加此判断，确保只响应TabControl的SelectionChanged事件  
            {
                // Reloads from the store on every tab switch, so the grid shows what the last
                // search added.
                Refrech_deviceview_Method();
            }
        }

        /// <summary>
        /// Loads what GetListByEquip_type returns for one type code into the grid of the selected
        /// tab. Tab 0 follows currentDevType formatted as two hex digits; tabs 1 to 7 each use a
        /// fixed type code. Other indexes leave every grid unchanged.
        /// </summary>
        private void Refrech_deviceview_Method()
        {
            if (equipment_list.SelectedIndex == 0)
            {
                List<Equipment> list = new EquipmenAgency().GetListByEquip_type(((int)currentDevType).ToString("X2"));
                GU_datagrid.ItemsSource = list;
            }
            else if (equipment_list.SelectedIndex == 3)
            {
                List<Equipment> list = new EquipmenAgency().GetListByEquip_type("13");
                Wall_OS_datagrid.ItemsSource = list;
            }
            else if (equipment_list.SelectedIndex == 6)
            {
                List<Equipment> list = new EquipmenAgency().GetListByEquip_type("16");
                pow_datagrid.ItemsSource = list;
            }
            else if (equipment_list.SelectedIndex == 2)
            {
                List<Equipment> list = new EquipmenAgency().GetListByEquip_type("32");
                OS_datagrid.ItemsSource = list;
            }
            else if (equipment_list.SelectedIndex == 5)
            {
                List<Equipment> list = new EquipmenAgency().GetListByEquip_type("35");
                Lift_ctl_datagrid.ItemsSource = list;
            }
            else if (equipment_list.SelectedIndex == 7)
            {
                List<Equipment> list = new EquipmenAgency().GetListByEquip_type("36");
                Unit_pow_datagrid.ItemsSource = list;
            }
            else if (equipment_list.SelectedIndex == 1)
            {
                List<Equipment> list = new EquipmenAgency().GetListByEquip_type("61");
                IS_datagrid.ItemsSource = list;
            }
            else if (equipment_list.SelectedIndex == 4)
            {
                List<Equipment> list = new EquipmenAgency().GetListByEquip_type("62");
                MINI_OS_datagrid.ItemsSource = list;
            }
        }

        /// <summary>
        /// Writes a success or failure line for a finished file transfer to the console.
        /// </summary>
        public void FileTask_Finish_CallBack(FileTask.FILE_TASK_DESC task_desc, Protocol.FILE_FLAG result)
        {
            if (result == Protocol.FILE_FLAG.FILE_FLAG_OK)
            {
                Console.WriteLine(task_desc.file_name + " transfer success!");
            }
            else
            {
                Console.WriteLine(task_desc.file_name + " transfer fail!");
            }
        }

        /// <summary>
        /// Writes the transfer's file name and progress value to the console.
        /// </summary>
        public void FileTask_Progress_CallBack(FileTask.FILE_TASK_DESC task_desc, int progress)
        {
            Console.WriteLine(task_desc.file_name + " Progress:" + progress);
        }

        /// <summary>
        /// Reports a failed upgrade through Common.PrintUpdateError; in unattended mode the process
        /// then exits with code 0.
        /// </summary>
        private void PrintUpdateError()
        {
            VS802_Update.Cls.Common.PrintUpdateError();
            if (ManagerCenter.Config.PCUpdateFlag)
            {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Gathers the upgrade parameters, from the form or from ManagerCenter.Config in unattended
        /// mode, checks the target list and file, builds dev_info_list, and starts update_device
        /// under a modal progress dialog. Every failure path calls PrintUpdateError and returns,
        /// and any exception is logged and reported the same way.
        /// </summary>
        private void Update_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                #region
                if (!ManagerCenter.Config.PCUpdateFlag)
                {
                    updatepara.UpadateUpgrade_type = upgrade_type_combobox.SelectedIndex;
                    updatepara.Devleixing = GetLeixingMethod();
                    updatepara.UpadateFilePath = import_file_name.Text.Trim();
                    // Removes "_Update" from the chosen file name, so "X_Y_V1_Update.bin" becomes
                    // "X_Y_V1.bin"; this is the version later compared and stamped on the devices.
                    updatepara.Version_file = updatepara.Version_file.Replace("_Update", "");
                    updatepara.BroadcastFlag = broadcast_checkbox.IsChecked == true;
                    updatepara.BootloaderFlag = bootloader_checkbox.IsChecked == true;
                    updatepara.RecoveryFlag = recovery_checkbox.IsChecked == true;
                }
                else
                {
                    // Unattended upgrades always broadcast to the stored devices of the first
                    // listed entry's type, without bootloader or recovery options.
                    updatepara.UpadateUpgrade_type = ManagerCenter.Config.UpadateUpgrade_type;
                    updatepara.Devleixing = ManagerCenter.Config.Updatelist[0].equip_type;
                    updatepara.UpadateFilePath = ManagerCenter.Config.UpadateFilePath;
                    updatepara.Version_file = ManagerCenter.Config.UpadateVersion_file.Replace("_Update", "");
                    updatepara.BroadcastFlag = true;//广播升级
                    updatepara.BootloaderFlag = false;//Bootloader
                    updatepara.RecoveryFlag = false;//recovery
                }
                #endregion
                // A real click has a sender and restarts the repeat count; the automatic repeats
                // and the unattended start pass null.
                if (sender != null)
                    auto_update_test_num = 0;
                // Only whether the device text is empty matters here; the devices themselves come
                // from dev_info_list.
                var ts = new TextRange(update_device_text.Document.ContentStart, update_device_text.Document.ContentEnd);
                if (ts.Text.Trim().Length == 0 && !updatepara.BroadcastFlag)
                {
                    ManagerCenter.CYMessageBox.Show(ResourceCulture.GetString("please_select_upgrade_equipment"));
                    Console.WriteLine("please_select_upgrade_equipment");
                    PrintUpdateError();
                    return;
                }
                if (updatepara.UpadateFilePath.Length == 0)
                {
                    ManagerCenter.CYMessageBox.Show(ResourceCulture.GetString("please_select_upgrade_file"));
                    Console.WriteLine("please_select_upgrade_file");
                    PrintUpdateError();
                    return;
                }
                // Types other than 2 go through FileAnalyzeVS802, which also takes the bootloader
                // and recovery choices; type 2 goes through FileAnalyzeAndroid with the file path
                // and name.
                if (updatepara.UpadateUpgrade_type!=2)
                {
                    FileAnalyzeVS802 fileanalyze = new FileAnalyzeVS802();
                    string error = string.Empty;
                    if (!fileanalyze.Analyze_all_files(updatepara.UpadateFilePath,
                        updatepara.BootloaderFlag,
                        updatepara.RecoveryFlag,
                        updatepara.UpadateUpgrade_type, ref error))
                    {
                        string compare_str1 = "解析错误！";
                        string compare_str2 = "解析文件失败！";
                        // These two messages are translated through the resx lookup; any other
                        // analysis error is shown as returned.
                        if (string.Equals(error, compare_str1) || string.Equals(error, compare_str2))
                        {
                            ManagerCenter.CYMessageBox.Show(ResxEdit.Lang.ReadResxBystrCommentOfCN(error));
                        }
                        else
                        {
                            ManagerCenter.CYMessageBox.Show(error);

                        }
                        Console.WriteLine(error);
                        PrintUpdateError();
                        return;
                    }
                    full_update_flag = fileanalyze.full_update_flag;
                }
                else if (updatepara.UpadateUpgrade_type == 2)
                {
                    FileAnalyzeAndroid fileanalyzeandroid = new FileAnalyzeAndroid();
                    fileanalyzeandroid.import_file_name = updatepara.UpadateFilePath;
                    fileanalyzeandroid.import_safefile_name = updatepara.Version_file;
                    if (!fileanalyzeandroid.Aanalyze())
                    {
                        Console.WriteLine("fileanalyzeandroid.Aanalyze() == false");
                        PrintUpdateError();
                        return;
                    }
                }
                // Broadcast replaces the selection with the devices GetListByEquip_type returns
                // for the chosen type code, each converted by Get_device_info.
                if (updatepara.BroadcastFlag)
                {
                    // Clearing first drops any devices left from an earlier selection.
                    dev_info_list.Clear();
                    List<Equipment> list = new EquipmenAgency().GetListByEquip_type(updatepara.Devleixing);
                    foreach (Equipment equip in list)
                    {
                        dev_info_list.Add(Get_device_info(equip));
                    }
                }
                // Also catches a broadcast over a type with no stored devices.
                if (dev_info_list.Count == 0)
                {
                    ManagerCenter.CYMessageBox.Show(ResourceCulture.GetString("please_select_upgrade_equipment"));
                    Console.WriteLine("please_select_upgrade_equipment");
                    PrintUpdateError();
                    return;
                }
                //比对文件
                if (checkversionenable)
                {
                    // A model mismatch between the file name and any device stops the upgrade;
                    // checkversion has already shown the message.
                    if (!checkversion(updatepara.UpadateUpgrade_type, updatepara.Version_file))
                    {
                        Console.WriteLine("checkversion(updatepara.UpadateUpgrade_type, updatepara.Version_file)==false");
                        PrintUpdateError();
                        return;
                    }
                }
                // Every device is stamped with the file version before the list is handed over.
                for (int i = 0; i < dev_info_list.Count; i++)
                {
                    dev_info_list[i].version = updatepara.Version_file;
                }
                // The finish callback receives the list with the success and failure counts; the
                // progress dialog opened below is what it closes.
                update_manager.update_device(dev_info_list, new UpdateManage.Update_Finish_Delegate(Update_Finish_Delegate),
                    new UpdateManage.Update_Progress_Delegate(Update_Progress_Delegate));
                int index = 0;
                // Each device's details go to the upgrade log with a running number starting at 1.
                foreach (DEVICE_INFO info in MainWindow.dev_info_list)
                {
                    index++;
                    ManagerCenter.IO.LogWrite.Add_log_upgrade(string.Format("打印第{0}个设备升级信息：{1}", index, info.ToString()));

                }
                // The user cannot close or cancel this dialog, because clo is disabled and quit
                // hidden, so only Update_Finish_Delegate ends it.
                update_progress = new Myprogressbar();
                update_progress.progress1.Minimum = 0;
                update_progress.progress1.Value = 0;
                update_progress.progress1.Maximum = 100;
                update_progress.label.Content = ResourceCulture.GetString("upgrading_equipment");
                update_progress.clo.IsEnabled = false;
                update_progress.Title = "";
                update_progress.label.Margin = new System.Windows.Thickness(20, 30, 0, 0);
                update_progress.progress1.Margin = new System.Windows.Thickness(20, 80, 0, 0);
                update_progress.quit.Visibility = System.Windows.Visibility.Hidden;
                update_progress.ShowDialog();
            }
            catch (Exception ex)
            {
                ManagerCenter.IO.LogWrite.Add_log_upgrade("Update_Button_Click(null, null) 异常:" + ex.ToString());
                Console.WriteLine("Update_Button_Click(null, null) 异常:" + ex.ToString());
                PrintUpdateError();
            }
        }

        /// <summary>
        /// A device to upgrade made from a stored device, for the broadcast list and for
        /// Select_device.
        /// </summary>
        public static DEVICE_INFO Get_device_info(Equipment equip)
        {
            // The six-byte address is the type byte followed by the first five bytes of the
            // equipment number, both parsed as hex: type "61" and number "0102030405" give {0x61,
            // 0x01, 0x02, 0x03, 0x04, 0x05}. A number shorter than ten hex digits makes Array.Copy
            // throw.
            DEVICE_INFO tdevice_info = new DEVICE_INFO();
            tdevice_info.dest_addr = new byte[6];
            byte[] equip_type = strToToHexByte(equip.equip_type);
            byte[] equip_number = strToToHexByte(equip.equip_number);
            tdevice_info.dest_addr[0] = equip_type[0];
            Array.Copy(equip_number, 0, tdevice_info.dest_addr, 1, 5);
            tdevice_info.dest_ip = equip.IP;
            tdevice_info.sec_code = equip.sec_code;
            tdevice_info.dev_model = equip.equip_xinghao;
            tdevice_info.protocol = equip.protocol;
            tdevice_info.software_version = equip.software_version;
            return tdevice_info;
        }

        /// <summary>
        /// For upgrade types other than 2, cuts the text after the last two underscores from the
        /// file name and from each device's software_version and requires the remains to match.
        /// "AB_CD_V2_B7.bin" becomes "AB_CD", which matches a device reporting "AB_CD_V1_B3". The
        /// first mismatch shows a message and returns false; type 2 always passes.
        /// </summary>
        private bool checkversion(int upgrade_type, string fileshortname)
        {
            if (upgrade_type!=2)//非安卓文件
            {
                string file_model = fileshortname;
                int index;
                try
                {
                    // With fewer than two underscores Substring gets -1 and throws, and the whole
                    // file name is then used as the model.
                    index = file_model.LastIndexOf("_", file_model.Length - 1);
                    file_model = file_model.Substring(0, index);
                    index = file_model.LastIndexOf("_", file_model.Length - 1);
                    file_model = file_model.Substring(0, index);
                }
                catch (Exception)
                {
                    file_model = fileshortname;
                }
                for (int i = 0; i < dev_info_list.Count; i++)
                {
                    try
                    {
                        string device_model = dev_info_list[i].software_version;
                        index = device_model.LastIndexOf("_", device_model.Length - 1);
                        device_model = device_model.Substring(0, index);
                        index = device_model.LastIndexOf("_", device_model.Length - 1);
                        device_model = device_model.Substring(0, index);
                        if (string.Equals(file_model, device_model))
                        {
                            continue;
                        }
                        else
                        {
                            ManagerCenter.CYMessageBox.Show(ResxEdit.Lang.ReadResxBystrCommentOfCN("待升级的设备型号与待升级的文件不匹配，请重新选择设备或重新选择文件！"));
                            return false;
                        }
                    }
                    catch (ArgumentOutOfRangeException ex2)
                    {
                        ManagerCenter.IO.LogWrite.Add_log_unusual("版本比对出错 " + ex2.ToString());
                    }

                }
            }
           
            return true;
        }
        /// <summary>
        /// Returns the selected upgrade type as two uppercase hex digits, such as "0A" for 10, or
        /// an empty string when nothing is selected.
        /// </summary>
        private string GetLeixingMethod()
        {
            if (upgrade_combobox.SelectedItem == null)
                return string.Empty;
            ComboBoxItem equip_type_item = (ComboBoxItem)upgrade_combobox.SelectedItem;
            var dev_type = (DEV_TYPE)equip_type_item.Tag;
            return ((int)dev_type).ToString("X2");
        }
        /// <summary>
        /// Called by UpdateManage when an upgrade ends. Each device is written to the history
        /// store, the progress dialog is closed on the window's thread, and the result is shown or,
        /// in unattended mode, printed before the process exits. With the repeat test on, another
        /// run is queued.
        /// </summary>
        public void Update_Finish_Delegate(List<DEVICE_INFO> dev_info_list, int success_count, int fail_count)
        {
            for (int i = 0; i < dev_info_list.Count; i++)
            {
                DEVICE_INFO device = dev_info_list[i];
                new Update_historyAgency().Add(device);
            }
            // The dialog is closed on the window's thread; the history writes above run on
            // whichever thread made the callback.
            Dispatcher.Invoke(
                   delegate()
                   {
                       update_progress.Close();
                   }
               );
            // Both labels are padded to the longer one's length so the counts start in the same
            // column; with labels of 10 and 8 characters the shorter one gets two trailing spaces.
            int lensuccess = ResourceCulture.GetString("Common_Successful_devices").Length;
            int lenfail = ResourceCulture.GetString("Common_Failure_devices").Length;
            int maxlen = lensuccess > lenfail ? lensuccess : lenfail;
            string info =
                string.Format("{0}\r\n{1}: {2}\r\n{3}: {4}",
                ResourceCulture.GetString("Common_Upgrading_finished") + "!", ResourceCulture.GetString("Common_Successful_devices").PadRight(maxlen),
                 success_count, ResourceCulture.GetString("Common_Failure_devices").PadRight(maxlen), fail_count);
            // The message box is skipped during the repeat test so the runs continue without a
            // click.
            if (!ManagerCenter.Config.PCUpdateFlag)
            {
                if (  auto_update_test_flag==false)
                ManagerCenter.CYMessageBox.Show(info);
            }
            else
            {
                // Environment.Exit runs on the window's thread, so nothing after this point runs
                // in unattended mode.
                VS802_Update.Cls.Common.PrintVS802UpdateResult(dev_info_list);
                Dispatcher.Invoke(
                   delegate()
                   {
                       Environment.Exit(0);
                   });
            }
            int index = 0;
            foreach (DEVICE_INFO info1 in dev_info_list)
            {
                index++;
                ManagerCenter.IO.LogWrite.Add_log_upgrade(string.Format("打印第{0}个设备升级结果：{1}", index, info1.ToString()));
            }
            ManagerCenter.IO.LogWrite.Add_log_upgrade(string.Format("升级统计结果：success_count={0};fail_count={1};get_send_buff_count={2};get_instant_send_list_count={3}",
                success_count, fail_count, update_manager.udp_connect.get_send_buff_count, 
                update_manager.udp_connect.get_instant_send_list_count));
            if (auto_update_test_flag)
            {
                if (auto_update_test_num < auto_update_test_maxnum)
                {
                    auto_update_test_num++;
                    // BeginInvoke queues the rerun instead of calling it, so this callback returns
                    // first; the sleep then blocks the window's thread for the configured seconds.
                    Dispatcher.BeginInvoke(new Action(
                        delegate()
                        {
                            Thread.Sleep(auto_update_test_delaytime * 1000);
                            //开始升级
                            Update_Button_Click(null, null);
                        }));
                }
            }
        }

        /// <summary>
        /// Moves the upgrade bar on the window's thread.
        /// </summary>
        public void Update_Progress_Delegate(int progress)
        {
            Dispatcher.Invoke(
                   delegate()
                   {
                       update_progress.progress1.Value = progress;
                   }
               );
        }

        private string get_10_ip()
        {
            string ip = "";
            string[] IPlist = GetIP();
            for (int i = 0; i < IPlist.Length; i++)
            {
                Console.WriteLine(IPlist[i]);
                string[] split_ip1 = IPlist[i].Split('.');
                if (split_ip1[0].Equals("10"))
                {
                    ip = IPlist[i];
                }
            }
            return ip;
        }
        ///  <summary>
        /// 获取本机IP地址信息
        ///  </summary>
        ///  <returns></returns>
        private string[] GetIP()
        {
            // Counts the IPv4 addresses of the host name first, then fills an array of exactly
            // that size in the same order. A lookup failure shows a message and returns an empty
            // array.
            try
            {
                // Resolves the machine's own host name, so the addresses DNS returns for the local
                // host are the candidates.
                IPHostEntry _IPHostEntry = Dns.GetHostEntry(Dns.GetHostName());
                int count = 0;
                for (int i = 0; i < _IPHostEntry.AddressList.Length; i++)
                {
                    if (_IPHostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                    {
                        count++;
                    }
                }
                string[] AddressIPs = new string[count];
                count = 0;
                for (int i = 0; i < _IPHostEntry.AddressList.Length; i++)
                {
                    if (_IPHostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                    {
                        AddressIPs[count] = _IPHostEntry.AddressList[i].ToString();
                        count++;
                    }
                }
                return AddressIPs;
            }
            catch (Exception ex)
            {
                ManagerCenter.CYMessageBox.Show("Get local IP error:" + ex.Message);
                return new string[0];
            }
        }

        /// <summary>
        /// Opens a file dialog matching the upgrade type and stores the full path in
        /// import_file_name and the bare file name in updatepara.Version_file. Types 0 and 1 accept
        /// .bin, and type 2 accepts .apk or .tar; a file with any other extension clears both
        /// values.
        /// </summary>
        private void Select_update_file(object sender, RoutedEventArgs e)
        {
            if (upgrade_type_combobox.SelectedIndex == 0||upgrade_type_combobox.SelectedIndex==1)
            {
                OpenFileDialog openDialog = new OpenFileDialog();
                openDialog.Filter = @"bin file|*.bin";

                if (openDialog.ShowDialog() == true)
                {
                    String fileName=openDialog.SafeFileName;
                    // Takes the text after the last dot and lowercases it, so "Fw.BIN" gives
                    // "bin".
                    String str_extension = fileName.Substring(fileName.LastIndexOf('.') + 1).ToLower();
                    if (str_extension != "bin")
                    {
                        import_file_name.Text = String.Empty;
                        updatepara.Version_file = String.Empty;
                    }
                    else
                    {
                        // FileName is the full path used for analysis; SafeFileName is the name
                        // alone, used as the version.
                        import_file_name.Text = openDialog.FileName;
                        updatepara.Version_file = openDialog.SafeFileName;
                    }
                }

            }
            else if (upgrade_type_combobox.SelectedIndex == 2)
            {
                OpenFileDialog openDialog = new OpenFileDialog();
                openDialog.Filter = @"apk file|*.apk|(*.tar)|*.tar";

                if (openDialog.ShowDialog() == true)
                {
                    String fileName = openDialog.SafeFileName;
                    String str_extension = fileName.Substring(fileName.LastIndexOf('.') + 1).ToLower();
                    if (str_extension.ToLower() != "apk" && str_extension.ToLower() != "tar")
                    {
                        import_file_name.Text = String.Empty;
                        updatepara.Version_file = String.Empty;
                        return;
                    }
                    import_file_name.Text = openDialog.FileName;
                    updatepara.Version_file = openDialog.SafeFileName;
                }
            }
        }
        /// <summary>
        /// Opens Select_device for the type in upgrade_combobox and, when select_device_ok is set
        /// afterwards, lists the chosen devices' addresses in update_device_text separated by
        /// commas, with none after the last.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            if (upgrade_combobox.SelectedItem == null)
                return;
            ComboBoxItem equip_type_item = (ComboBoxItem)upgrade_combobox.SelectedItem;
            var dev_type = (DEV_TYPE)equip_type_item.Tag;
            Select_device newWin = new Select_device(dev_type);
            newWin.ShowDialog();
            if (select_device_ok)
            {
                // The text is rebuilt from dev_info_list each time, replacing earlier content.
                update_device_text.Document.Blocks.Clear();
                for (Int32 i = 0; i < dev_info_list.Count; i++)
                {
                    update_device_text.AppendText(ToHexString(dev_info_list[i].dest_addr, 1, 5));
                    if (i < dev_info_list.Count - 1)
                    {
                        update_device_text.AppendText(",");
                    }
                }
            }
        }

        /// <summary>
        /// Broadcast and hand-picked devices exclude each other: checking the box disables the pick
        /// button and clears the listed devices, and unchecking enables the button again.
        /// </summary>
        private void broadcast_checkbox_Click(object sender, RoutedEventArgs e)
        {
            if (broadcast_checkbox.IsChecked == true)
            {
                sel_dev_button.IsEnabled = false;
                update_device_text.Document.Blocks.Clear();
            }
            else
            {
                sel_dev_button.IsEnabled = true;
            }
        }
        /// <summary>
        /// Saved type index from config, applied in Chane_language and setCurrentDevTypeMethod.
        /// </summary>
        int type_select_index = 0;
        /// <summary>
        /// Supported device types in config order, parsed from DevSupport in the constructor; both
        /// type combo boxes are built from it.
        /// </summary>
        private System.Collections.Generic.List<DEV_TYPE> devTypelist = new List<DEV_TYPE>();
        /// <summary>
        /// Shows the range inputs the selected layout uses: index 0 hides all of them, 1 shows
        /// building and unit ranges, and 2 or 3 show only the building range. These match the
        /// layout branches of creat_search_addr_list.
        /// </summary>
        private void fanghaogeshi_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (community_structure_combobox.SelectedIndex == 0)
            {
                building_range_label.Visibility = System.Windows.Visibility.Hidden;
                danyuandao.Visibility = System.Windows.Visibility.Hidden;
                danyuandao0.Visibility = System.Windows.Visibility.Hidden;
                unit_range_label.Visibility = System.Windows.Visibility.Hidden;
                bitian1.Visibility = System.Windows.Visibility.Hidden;
                bitian2.Visibility = System.Windows.Visibility.Hidden;
                text1.Visibility = System.Windows.Visibility.Hidden;
                text2.Visibility = System.Windows.Visibility.Hidden;
                text3.Visibility = System.Windows.Visibility.Hidden;
                text4.Visibility = System.Windows.Visibility.Hidden;
            }
            else if (community_structure_combobox.SelectedIndex == 1)
            {
                building_range_label.Visibility = System.Windows.Visibility.Visible;
                danyuandao.Visibility = System.Windows.Visibility.Visible;
                danyuandao0.Visibility = System.Windows.Visibility.Visible;
                unit_range_label.Visibility = System.Windows.Visibility.Visible;
                bitian1.Visibility = System.Windows.Visibility.Visible;
                bitian2.Visibility = System.Windows.Visibility.Visible;
                text1.Visibility = System.Windows.Visibility.Visible;
                text2.Visibility = System.Windows.Visibility.Visible;
                text3.Visibility = System.Windows.Visibility.Visible;
                text4.Visibility = System.Windows.Visibility.Visible;
            }
            else if ((community_structure_combobox.SelectedIndex == 2) || (community_structure_combobox.SelectedIndex == 3))
            {
                building_range_label.Visibility = System.Windows.Visibility.Visible;
                danyuandao0.Visibility = System.Windows.Visibility.Visible;
                danyuandao.Visibility = System.Windows.Visibility.Hidden;
                unit_range_label.Visibility = System.Windows.Visibility.Hidden;
                bitian1.Visibility = System.Windows.Visibility.Hidden;
                bitian2.Visibility = System.Windows.Visibility.Visible;
                text1.Visibility = System.Windows.Visibility.Visible;
                text2.Visibility = System.Windows.Visibility.Visible;
                text3.Visibility = System.Windows.Visibility.Hidden;
                text4.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Opens the settings dialog with the current concurrency and language, stores whatever it
        /// returns in config, applies the new concurrency to update_manager and relabels the
        /// window.
        /// </summary>
        private void WMButton_Click(object sender, RoutedEventArgs e)
        {
            Concurrency_count_set con_win = new Concurrency_count_set();
            con_win.transfer_max_devices = MainWindow.transfer_max_devices;
            con_win.language_flag = MainWindow.language_flag;
            con_win.ShowDialog();
            MainWindow.transfer_max_devices = con_win.transfer_max_devices;
            MainWindow.language_flag = con_win.language_flag;
            ManagerCenter.Common.SaveXmlConfig("transfer_max_devices", MainWindow.transfer_max_devices.ToString());
            ManagerCenter.Common.SaveXmlConfig("language_flag", MainWindow.language_flag.ToString());

            ResxEdit.Lang.languageflag = MainWindow.language_flag;
            //更新并发升级数量和多语言
            update_manager.set_device_max(MainWindow.transfer_max_devices);
            Chane_language();
        }

        /// <summary>
        /// Copies the whole file into memory and closes it before decoding, so the image does not
        /// keep the file open.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapImage Load_pic(string pic_path)
        {
            BinaryReader load_data_file = new BinaryReader(System.IO.File.Open(pic_path, FileMode.Open));
            System.IO.FileInfo fileinfo = new FileInfo(pic_path);
            Int32 length = (int)fileinfo.Length;
            byte[] pic_data = load_data_file.ReadBytes(length);
            load_data_file.Close();
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.StreamSource = new MemoryStream(pic_data);
            image.EndInit();
            return image;
        }


        /// <summary>
        /// Runs before the history tab loads its list.
        /// </summary>
        private void Del_exceed_5000_records()
        {
            new Update_historyAgency().Del_exceed_5000_records();
        }

        /// <summary>
        /// Acts only on a real change of main_tab. Opening tab 1 resets the upgrade form; opening
        /// tab 3 sets the date range to the last three days, calls Del_exceed_5000_records and
        /// loads every record into a table sorted by time, newest first.
        /// </summary>
        private void WMTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (WMTabControl_sel_item != main_tab.SelectedIndex)
            {
                WMTabControl_sel_item = main_tab.SelectedIndex;
                if (main_tab.SelectedIndex == 1)
                {
                    upgrade_combobox.SelectedIndex = 0;
                    broadcast_checkbox.IsChecked = false;
                    update_device_text.Document.Blocks.Clear();
                    import_file_name.Text = "";
                    recovery_checkbox.IsChecked = false;
                    bootloader_checkbox.IsChecked = false;
                    sel_dev_button.IsEnabled = true;
                }
                else if (main_tab.SelectedIndex == 3)//选择历史记录的时候刷新
                {
                    datepicker_upgrade_endtime.DisplayDate = DateTime.Now;
                    datepicker_upgrade_endtime.Text = datepicker_upgrade_endtime.DisplayDate.ToString();
                    datepicker_upgrade_starttime.DisplayDate = DateTime.Now.AddDays(-3);
                    datepicker_upgrade_starttime.Text = datepicker_upgrade_starttime.DisplayDate.ToString();
                    Del_exceed_5000_records();
                    List<Update_history> list = new Update_historyAgency().GetList();
                    DataTable temp = new DataTable();
                    temp.Columns.Add("equip_type", typeof(string));
                    temp.Columns.Add("equip_number", typeof(string));
                    temp.Columns.Add("time", typeof(string));
                    temp.Columns.Add("success", typeof(string));
                    temp.Columns.Add("photo", typeof(byte[]));
                    // An empty or null history returns here and leaves the grid with its earlier
                    // contents.
                    if (list == null)
                        return;
                    if (list.Count == 0)
                        return;
                    foreach (Update_history his in list)
                    {
                        var row = temp.NewRow();
                        // The device level decides how the number is split for display: for a
                        // level-5 type, "0102030405" shows as "0102-0304-05". A type matching no
                        // level leaves both cells empty.
                        if (VS802_Update.Cls.Dev.IsDevLever1(his.equip_type))
                        {
                            row["equip_type"] = ResxEdit.Lang.ReadResxBystrCommentOfCN(VS802_Update.Cls.Dev.GetDev_TypeStr(his.equip_type));
                            row["equip_number"] = his.equip_number.Substring(0, 4);
                        }
                        else if (VS802_Update.Cls.Dev.IsDevLever3(his.equip_type))
                        {
                            row["equip_type"] = ResxEdit.Lang.ReadResxBystrCommentOfCN(VS802_Update.Cls.Dev.GetDev_TypeStr(his.equip_type));
                            row["equip_number"] = his.equip_number.Substring(0, 4) + "-" + his.equip_number.Substring(4, 4);
                        }
                        else if (VS802_Update.Cls.Dev.IsDevLever5(his.equip_type))
                        {
                            row["equip_type"] = ResxEdit.Lang.ReadResxBystrCommentOfCN(VS802_Update.Cls.Dev.GetDev_TypeStr(his.equip_type));
                            row["equip_number"] = his.equip_number.Substring(0, 4) + "-" + his.equip_number.Substring(4, 4) +"-" + his.equip_number.Substring(8, 2);
                        }
                        else if (VS802_Update.Cls.Dev.IsDevLever22(his.equip_type))
                        {
                            row["equip_type"] = ResxEdit.Lang.ReadResxBystrCommentOfCN(VS802_Update.Cls.Dev.GetDev_TypeStr(his.equip_type));
                            row["equip_number"] = his.equip_number.Substring(0, 4) + "-" + his.equip_number.Substring(4, 4);
                        }
                        else if (VS802_Update.Cls.Dev.IsDevLever221(his.equip_type))
                        {
                            row["equip_type"] = ResxEdit.Lang.ReadResxBystrCommentOfCN(VS802_Update.Cls.Dev.GetDev_TypeStr(his.equip_type));
                            row["equip_number"] = his.equip_number.Substring(0, 4) + "-" + his.equip_number.Substring(4, 4) + "-" + his.equip_number.Substring(8, 2);
                        }
                        else if (VS802_Update.Cls.Dev.IsDevLever23(his.equip_type))
                        {
                            row["equip_type"] = ResxEdit.Lang.ReadResxBystrCommentOfCN(VS802_Update.Cls.Dev.GetDev_TypeStr(his.equip_type));
                            row["equip_number"] = his.equip_number.Substring(0, 4) + "-" + his.equip_number.Substring(4, 6);
                        }
                        row["time"] = his.time;
                        // A stored success value of "0" means failure; any other value counts as
                        // success and gets the right.png icon.
                        if (his.success.Equals("0"))
                        {
                            row["success"] = ResourceCulture.GetString("upgrade_fail");
                            row["photo"] = File.ReadAllBytes(baseDirectory + "Skin/wrong.png");
                        }
                        else
                        {
                            row["success"] = ResourceCulture.GetString("upgrade_success");
                            row["photo"] = File.ReadAllBytes(baseDirectory + "Skin/right.png");
                        }
                        temp.Rows.Add(row);
                    }
                    // time is a text column, so the descending sort compares text.
                    var dv = temp.DefaultView;
                    dv.Sort = "time desc";
                    var sortedTable = dv.ToTable();
                    history_datagrid.ItemsSource = sortedTable.DefaultView;
                    // After the descending sort the last row holds the earliest time;
                    // Convert.ToDateTime parses it with the current culture and throws if it
                    // cannot.
                    string endtime = sortedTable.Rows[sortedTable.Rows.Count - 1]["time"].ToString();
                    search_type.SelectedIndex = search_type.Items.Count - 1;
                    upgrade_result_combobox.SelectedIndex = 2;
                    search_number.Text = "";
                    dameer1.Value = Convert.ToDateTime(endtime);
                }
            }
        }

        /// <summary>
        /// Opens the shared calendar beside one date box and records 2 as its owner; the other
        /// handler records 1.
        /// </summary>
        private void TextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            calendar.Margin = new Thickness(537, 88, 0, 0);
            calendar.Visibility = Visibility.Visible;
            sel_calendar_textbox = 2;
        }

        private void TextBox_PreviewMouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            calendar.Margin = new Thickness(382, 88, 0, 0);
            calendar.Visibility = Visibility.Visible;
            sel_calendar_textbox = 1;
        }

        /// <summary>
        /// The calendar hides when the pointer leaves it and, in the next handler, on a click
        /// inside it.
        /// </summary>
        private void calendar_MouseLeave(object sender, MouseEventArgs e)
        {
            calendar.Visibility = Visibility.Hidden;
        }

        private void calendar_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            calendar.Visibility = Visibility.Hidden;
        }

        private void calendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            string datetimeselect = (calendar.SelectedDate.Value + "").Replace(" ", "").Replace("/", "-").Replace("0:00:00", "");//2015-11-01
        }


        /// <summary>
        /// Exports the rows of the table behind history_datagrid to an .xls workbook through NPOI.
        /// The last column, the icon bytes, is left out, so of five columns four are written; row 0
        /// holds the grid's captions and the data starts at row 1. A write failure shows a message.
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "*.xls|*.xls";
            if (sfd.ShowDialog() == true)
            {
                DataView historyView = history_datagrid.ItemsSource as DataView;
                if (historyView == null)
                    return;
                DataTable excelTable = historyView.Table;
                NPOI.HSSF.UserModel.HSSFWorkbook workBook = new NPOI.HSSF.UserModel.HSSFWorkbook();
                MemoryStream myStream = new MemoryStream();
                NPOI.HSSF.UserModel.HSSFSheet sheetHead = (NPOI.HSSF.UserModel.HSSFSheet)workBook.CreateSheet();
                NPOI.HSSF.UserModel.HSSFRow headRow = (NPOI.HSSF.UserModel.HSSFRow)sheetHead.CreateRow(0);
                // Captions are taken from the grid columns by position, so the grid's column order
                // must match the table's.
                for (int j = 0; j < excelTable.Columns.Count - 1; j++)
                {
                    headRow.CreateCell(j).SetCellValue(history_datagrid.Columns[j].Header.ToString());
                }
                for (int i = 1; i <= excelTable.Rows.Count; i++)
                {
                    NPOI.HSSF.UserModel.HSSFRow dataRow = (NPOI.HSSF.UserModel.HSSFRow)sheetHead.CreateRow(i);
                    for (int j = 0; j < excelTable.Columns.Count - 1; j++)
                    {
                        dataRow.CreateCell(j).SetCellValue(excelTable.Rows[i - 1][j].ToString());
                    }
                }
                // The workbook is built in memory first, so the target file is opened only for the
                // final write, and a locked file is reported by the catch below.
                workBook.Write(myStream);
                try
                {
                    using (FileStream fs = new FileStream(sfd.FileName, FileMode.Create, FileAccess.Write))
                    {
                        byte[] data = myStream.ToArray();
                        fs.Write(data, 0, data.Length);
                        fs.Flush();
                    }
                    ManagerCenter.CYMessageBox.Show(ResourceCulture.GetString("export_success"));
                }
                catch (Exception ex)
                {
                    ManagerCenter.CYMessageBox.Show("导出文件时出错,文件可能正被打开！\n" + ex.Message);
                }
            }
        }

        private void TabControl_SelectionChanged_1(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Whether the first-run language choice has been made.
        /// </summary>
        private class LanguageData
        {
            public bool IsInited;
        }

        /// <summary>
        /// Reads and writes the LanguageData flag under the key LANGUAGE_IS_INITED in an ini file.
        /// </summary>
        static class LanguageStyle
        {
            /// <summary>
            /// When the file is missing, its folder is created and OK is returned with IsInited
            /// false, so LanguageInit detects the language and Save creates the file. A read
            /// failure returns Error and shows the exception only when Debug_Enable is set.
            /// </summary>
            public static result Read(LanguageData languageData, string path)
            {
                languageData.IsInited = false;

                //ini文件是否存在
                if (!File.Exists(path))
                {
                    string directory = System.IO.Path.GetDirectoryName(path);
                    Directory.CreateDirectory(directory);
                    //ini文件不存在，返回成功（以初始值 在退出保存ini进行创建）
                    return result.OK;
                }

                bool data;
                try
                {
                    IniFileDeal.IniFile ini = new IniFileDeal.IniFile(path, IniFileDeal.IniFile.Mode.read);
                    data = ini.IniReadBoolValue("LanguageData", "LANGUAGE_IS_INITED");
                    languageData.IsInited = data;
                }
                catch (Exception ex)
                {
                    if (MainWindow.Debug_Enable)
                    {
                        //读取ini文件配置失败
                        ManagerCenter.CYMessageBox.Show(ex.ToString());
                    }
                    return result.Error;
                }
                return result.OK;
            }

            /// <summary>
            /// Opens the file in writeAndClear mode, so earlier contents are replaced by this one
            /// key; failures return Error.
            /// </summary>
            public static result Save(LanguageData languageData, string path)
            {
                //构造ini解析对象 并写入数据 并清空文件
                try
                {
                    IniFileDeal.IniFile ini =
                        new IniFileDeal.IniFile(path, IniFileDeal.IniFile.Mode.writeAndClear);
                   ini.IniWriteValue("LanguageData", "LANGUAGE_IS_INITED", languageData.IsInited);
                }
                catch (Exception ex)
                {
                    if (MainWindow.Debug_Enable)
                    {
                        //写入ini文件配置失败
                        ManagerCenter.CYMessageBox.Show(ex.ToString());
                    }
                    return result.Error;
                }
                return result.OK;
            }
        }

        enum result
        {
            OK,
            Error,
        }
        /// <summary>
        /// Ini file holding the first-run flag, in the Language folder under baseDirectory.
        /// </summary>
        public string languagePath = baseDirectory + @"Language\" + @"LanguageConfig.ini";
        /// <summary>
        /// On first run picks 1 when the installed UI culture is exactly zh-CN and 0 otherwise,
        /// then saves both the ini flag and the language_flag config value so the choice is not
        /// made again. When the ini cannot be read the configured value stays. The culture is
        /// applied either way.
        /// </summary>
        private void LanguageInit()
        {

            var lang = new LanguageData();
            if (LanguageStyle.Read(lang, languagePath) == result.OK)
            {
                if (!lang.IsInited)
                {
                    int val = 0;
                    // InstalledUICulture is the language the operating system was installed with,
                    // not the current user's setting.
                    string lang_name = System.Globalization.CultureInfo.InstalledUICulture.Name;
                    switch (lang_name)
                    {
                        case "zh-CN":
                            val = 1;
                            break;
                        default:
                            val = 0;
                            break;
                    }
                    lang.IsInited = true;
                    MainWindow.language_flag = val;
                    LanguageStyle.Save(lang,
                        languagePath);
                    ManagerCenter.Common.SaveXmlConfig("language_flag", MainWindow.language_flag.ToString());

                }
            }
            if (MainWindow.language_flag == 1)
            {
                ResourceCulture.SetCurrentCulture("zh-CN");
            }
            else
            {
                ResourceCulture.SetCurrentCulture("en-US");
            }
        }



        /// <summary>
        /// Blocks input containing any character other than a digit, a dot or a hyphen: "0102-03"
        /// passes, while "12a" is rejected.
        /// </summary>
        private void search_number_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var regex = new Regex(@"[^0-9.-]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Queries history by type, number text, date range and result index and shows the rows
        /// sorted newest first. The grid is cleared first, so no matches leaves it empty. Both date
        /// pickers must hold a date, because SelectedDate.Value throws otherwise; DEV_ALL sends a
        /// null type.
        /// </summary>
        private void search_button2_Click(object sender, RoutedEventArgs e)
        {
            history_datagrid.ItemsSource = new DataTable().DefaultView;
            DEV_TYPE selectedType = (DEV_TYPE)((ComboBoxItem)search_type.SelectedItem).Tag;
            string equiptype = null;
            if (!(selectedType == DEV_TYPE.DEV_ALL))
            {
                equiptype = ((int)selectedType).ToString("X2");
            }
            List<Update_history> list = new Update_historyAgency().GetListBy(equiptype, search_number.Text,
                datepicker_upgrade_starttime.SelectedDate.Value, datepicker_upgrade_endtime.SelectedDate.Value,
                upgrade_result_combobox.SelectedIndex);
            DataTable temp = new DataTable();
            temp.Columns.Add("equip_type", typeof(string));
            temp.Columns.Add("equip_number", typeof(string));
            temp.Columns.Add("time", typeof(string));
            temp.Columns.Add("success", typeof(string));
            temp.Columns.Add("photo", typeof(byte[]));
            if (list == null)
                return;
            if (list.Count == 0)
                return;
            foreach (Update_history his in list)
            {
                var row = temp.NewRow();
                // Only these fixed type codes get a caption and a split number; other codes leave
                // both cells empty, and a number shorter than the slice throws.
                if (his.equip_type.Equals("12"))
                {
                    row["equip_type"] = ResourceCulture.GetString("equip_type_combobox_item1");
                    row["equip_number"] = his.equip_number.Substring(0, 4);
                }
                else if (his.equip_type.Equals("13"))
                {
                    row["equip_type"] = ResourceCulture.GetString("equip_type_combobox_item4");
                    row["equip_number"] = his.equip_number.Substring(0, 4);
                }
                else if (his.equip_type.Equals("16"))
                {
                    row["equip_type"] = ResourceCulture.GetString("equip_type_combobox_item7");
                    row["equip_number"] = his.equip_number.Substring(0, 4);
                }
                else if (his.equip_type.Equals("32"))
                {
                    row["equip_type"] = ResourceCulture.GetString("equip_type_combobox_item3");
                    row["equip_number"] = his.equip_number.Substring(0, 4) + "-" + his.equip_number.Substring(4, 4);
                }
                else if (his.equip_type.Equals("35"))
                {
                    row["equip_type"] = ResourceCulture.GetString("equip_type_combobox_item6");
                    row["equip_number"] = his.equip_number.Substring(0, 4) + "-" + his.equip_number.Substring(4, 4);
                }
                else if (his.equip_type.Equals("36"))
                {
                    row["equip_type"] = ResourceCulture.GetString("equip_type_combobox_item8");
                    row["equip_number"] = his.equip_number.Substring(0, 4) + "-" + his.equip_number.Substring(4, 4);
                }
                else if (his.equip_type.Equals("61"))
                {
                    row["equip_type"] = ResourceCulture.GetString("equip_type_combobox_item2");
                    row["equip_number"] = his.equip_number.Substring(0, 4) + "-" + his.equip_number.Substring(4, 4) + "-" + his.equip_number.Substring(8, 2);
                }
                else if (his.equip_type.Equals("62"))
                {
                    row["equip_type"] = ResourceCulture.GetString("equip_type_combobox_item5");
                    row["equip_number"] = his.equip_number.Substring(0, 4) + "-" + his.equip_number.Substring(4, 4) + "-" + his.equip_number.Substring(8, 2);
                }
                row["time"] = his.time;
                if (his.success.Equals("0"))
                {
                    row["success"] = ResourceCulture.GetString("upgrade_fail");
                    row["photo"] = File.ReadAllBytes(baseDirectory + "Skin/wrong.png");
                }
                else
                {
                    row["success"] = ResourceCulture.GetString("upgrade_success");
                    row["photo"] = File.ReadAllBytes(baseDirectory + "Skin/right.png");
                }
                temp.Rows.Add(row);
            }
            var dv = temp.DefaultView;
            dv.Sort = "time desc";
            var sortedTable = dv.ToTable();
            history_datagrid.ItemsSource = sortedTable.DefaultView;
        }
        /// <summary>
        /// Type 0 lets the bootloader and recovery boxes be used; type 1 clears and disables them;
        /// type 2 leaves them as they were.
        /// </summary>
        private void upgrade_type_combobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (upgrade_type_combobox.SelectedIndex == 0)
            {
                bootloader_checkbox.IsEnabled = true;
                recovery_checkbox.IsEnabled = true;
            }
            else if (upgrade_type_combobox.SelectedIndex == 1)
            {
                bootloader_checkbox.IsEnabled = false;
                recovery_checkbox.IsEnabled = false;
                bootloader_checkbox.IsChecked = false;
                recovery_checkbox.IsChecked = false;
            }
        }
        /// <summary>
        /// 查询文件列表
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            // Only an empty device number is handled, by showing a message.
            if (device_numver_textbox.Text.Length == 0)
            {
                ManagerCenter.CYMessageBox.Show("请输入设备编号！");
                return;
            }
        }

        /// <summary>
        /// Makes the chosen type current and picks the range input: the four types listed use the
        /// numeric area range, all others the building and unit grid. Exceptions, such as a Tag
        /// that is not a DEV_TYPE, are only logged.
        /// </summary>
        private void equip_type_combobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBoxItem equip_type_item = (ComboBoxItem)equip_type_combobox.SelectedItem;
                if (equip_type_item == null)
                    return;
                var dev_type = (DEV_TYPE)equip_type_item.Tag;
                setCurrentDevTypeMethod(dev_type);
                switch (dev_type)
                {
                    case DEV_TYPE.DEV_MTGUARD:
                    case DEV_TYPE.DEV_MTAREAOS:
                    case DEV_TYPE.DEV_MTROOMOS:
                    case DEV_TYPE.DEV_MTCARD:
                        NormalGrid.Visibility = Visibility.Hidden;
                        MtAreaGrid.Visibility = Visibility.Visible;
                        break;
                    default:
                        NormalGrid.Visibility = Visibility.Visible;
                        MtAreaGrid.Visibility = Visibility.Hidden;
                        break;
                }

            }
            catch (Exception ex)
            {
                ManagerCenter.IO.LogWrite.Add_log_unusual("MainWindow.equip_type_combobox_SelectionChanged异常"
                    + ex.Message + ex.ToString());
            }
        }

        /// <summary>
        /// Builds six-byte search patterns: byte 0 is the type and 0xFF fills unspecified
        /// positions. The four listed types always get one full wildcard. Others follow the layout
        /// index: 0 gives one wildcard, 1 one address per building and unit pair, and 2 and 3 one
        /// per number split two ways. An unknown layout returns null and an inverted range an empty
        /// list.
        /// </summary>
        public List<UpdateManage.DEVICE_ADDR> creat_search_addr_list(DEV_TYPE dev_type, int type, int build_min, int build_max, int unit_min, int unit_max)
        {
            List<UpdateManage.DEVICE_ADDR> search_addr_list = new List<UpdateManage.DEVICE_ADDR>();
            if ((dev_type == DEV_TYPE.DEV_GUARD) ||
                (dev_type == DEV_TYPE.DEV_PERIMETERGATE) ||
                (dev_type == DEV_TYPE.DEV_POWER) ||
                (dev_type == DEV_TYPE.DEV_CARD))
            {
                UpdateManage.DEVICE_ADDR temp_device_addr = new UpdateManage.DEVICE_ADDR();
                temp_device_addr.addr = new byte[6];
                temp_device_addr.addr[0] = (byte)(dev_type);
                temp_device_addr.addr[1] = 0xff;
                temp_device_addr.addr[2] = 0xff;
                temp_device_addr.addr[3] = 0xff;
                temp_device_addr.addr[4] = 0xff;
                temp_device_addr.addr[5] = 0xff;
                search_addr_list.Add(temp_device_addr);
            }
            else
            {
                switch (type)
                {
                    case 0:
                        {
                            UpdateManage.DEVICE_ADDR temp_device_addr = new UpdateManage.DEVICE_ADDR();
                            temp_device_addr.addr = new byte[6];
                            temp_device_addr.addr[0] = (byte)(dev_type);
                            temp_device_addr.addr[1] = 0xff;
                            temp_device_addr.addr[2] = 0xff;
                            temp_device_addr.addr[3] = 0xff;
                            temp_device_addr.addr[4] = 0xff;
                            temp_device_addr.addr[5] = 0xff;
                            search_addr_list.Add(temp_device_addr);
                            break;
                        }
                    case 1:
                        {
                            // Buildings 1 to 2 with units 1 to 3 give six addresses; building 2,
                            // unit 3 becomes {type, 0x02, 0x03, 0xFF, 0xFF, 0xFF}. Values above 99
                            // overflow Convert.ToByte.
                            for (int i = build_min; i <= build_max; i++)
                            {
                                for (int j = unit_min; j <= unit_max; j++)
                                {
                                    UpdateManage.DEVICE_ADDR temp_device_addr = new UpdateManage.DEVICE_ADDR();
                                    temp_device_addr.addr = new byte[6];
                                    temp_device_addr.addr[0] = (byte)(dev_type);
                                    temp_device_addr.addr[1] = (Convert.ToByte(IntToBCD((short)(i))));
                                    temp_device_addr.addr[2] = (Convert.ToByte(IntToBCD((short)(j))));
                                    temp_device_addr.addr[3] = 0xFF;
                                    temp_device_addr.addr[4] = 0xFF;
                                    temp_device_addr.addr[5] = 0xFF;
                                    search_addr_list.Add(temp_device_addr);
                                }
                            }
                            break;
                        }

                    case 2:
                        {
                            // The number splits into hundreds and remainder: 1203 gives 0x12 and
                            // 0x03, covering numbers up to 9999.
                            for (int i = build_min; i <= build_max; i++)
                            {
                                UpdateManage.DEVICE_ADDR temp_device_addr = new UpdateManage.DEVICE_ADDR();
                                temp_device_addr.addr = new byte[6];
                                temp_device_addr.addr[0] = (byte)(dev_type);
                                temp_device_addr.addr[1] = (Convert.ToByte(IntToBCD((short)(i / 100))));
                                temp_device_addr.addr[2] = (Convert.ToByte(IntToBCD((short)(i % 100))));
                                temp_device_addr.addr[3] = 0xFF;
                                temp_device_addr.addr[4] = 0xFF;
                                temp_device_addr.addr[5] = 0xFF;
                                search_addr_list.Add(temp_device_addr);
                            }
                            break;
                        }
                    case 3:
                        {
                            // The number splits into tens and last digit: 123 gives 0x12 and 0x03,
                            // covering numbers up to 999.
                            for (int i = build_min; i <= build_max; i++)
                            {
                                UpdateManage.DEVICE_ADDR temp_device_addr = new UpdateManage.DEVICE_ADDR();
                                temp_device_addr.addr = new byte[6];
                                temp_device_addr.addr[0] = (byte)(dev_type);
                                temp_device_addr.addr[1] = (Convert.ToByte(IntToBCD((short)(i / 10))));
                                temp_device_addr.addr[2] = (Convert.ToByte(IntToBCD((short)(i % 10))));
                                temp_device_addr.addr[3] = 0xFF;
                                temp_device_addr.addr[4] = 0xFF;
                                temp_device_addr.addr[5] = 0xFF;
                                search_addr_list.Add(temp_device_addr);
                            }
                            break;
                        }
                    default:
                        // A null result makes btnSearch_Click stop without searching.
                        return null;
                }
            }
            return search_addr_list;
        }



        /// <summary>
        /// Builds one pattern per area number from area_min to area_max, with the number big-endian
        /// in bytes 1 and 2 and 0xFF after it: 300 gives 0x01 and 0x2C. Masking keeps each byte in
        /// 0 to 255, so only the low 16 bits of a number are used.
        /// </summary>
        public List<UpdateManage.DEVICE_ADDR> creat_Mt_search_addr_list(DEV_TYPE dev_type, int area_min,
            int area_max)
        {
            List<UpdateManage.DEVICE_ADDR> search_addr_list = new List<UpdateManage.DEVICE_ADDR>();

            for (int i = area_min; i <= area_max; i++)
            {
                UpdateManage.DEVICE_ADDR temp_device_addr = new UpdateManage.DEVICE_ADDR();
                temp_device_addr.addr = new byte[6];
                temp_device_addr.addr[0] = (byte)(dev_type);

                temp_device_addr.addr[1] = (Convert.ToByte((i >> 8) & 0xff));
                temp_device_addr.addr[2] = (Convert.ToByte((i >> 0) & 0xff));
                temp_device_addr.addr[3] = 0xFF;
                temp_device_addr.addr[4] = 0xFF;
                temp_device_addr.addr[5] = 0xFF;
                search_addr_list.Add(temp_device_addr);
            }
            return search_addr_list;
        }

        /// <summary>
        /// Builds exact addresses for the devices listed in ManagerCenter.Config.Updatelist. The
        /// type comes from the first entry's hex code and is used for all of them, and an empty
        /// list throws. The four listed types use the first four number digits as two BCD bytes,
        /// leaving bytes 3 to 5 zero.
        /// </summary>
        public List<UpdateManage.DEVICE_ADDR> creat_search_addr_list(List<Equipment> equips)
        {
            int dev_type = Int32.Parse(equips[0].equip_type, System.Globalization.NumberStyles.HexNumber);

            List<UpdateManage.DEVICE_ADDR> search_addr_list = new List<UpdateManage.DEVICE_ADDR>();
            if ((dev_type == (int)DEV_TYPE.DEV_GUARD) ||
                (dev_type == (int)DEV_TYPE.DEV_PERIMETERGATE) ||
                (dev_type == (int)DEV_TYPE.DEV_POWER) ||
                (dev_type == (int)DEV_TYPE.DEV_CARD))
            {
                foreach (Equipment equip in equips)
                {
                    UpdateManage.DEVICE_ADDR temp_device_addr = new UpdateManage.DEVICE_ADDR();
                    // The first four digits are read as a decimal number: "0102" gives 102, stored
                    // as 0x01 and 0x02.
                    int d = System.Convert.ToInt32(equip.equip_number.Substring(0, 4));
                    temp_device_addr.addr = new byte[6];
                    temp_device_addr.addr[0] = (byte)(dev_type);
                    temp_device_addr.addr[1] = (Convert.ToByte(IntToBCD((short)(d / 100))));
                    temp_device_addr.addr[2] = (Convert.ToByte(IntToBCD((short)(d % 100))));
                    search_addr_list.Add(temp_device_addr);
                }
            }
            else
            {
                foreach (Equipment equip in equips)
                {
                    // The number splits as building, unit, room and device in widths 2, 2, 4 and
                    // 2: "0102030405" gives 0x01, 0x02, 0x03, 0x04 and a raw device byte 5, not
                    // BCD.
                    int building = System.Convert.ToInt32(equip.equip_number.Substring(0, 2));
                    int unit = System.Convert.ToInt32(equip.equip_number.Substring(2, 2));
                    int room_show = System.Convert.ToInt32(equip.equip_number.Substring(4, 4));
                    int dev = System.Convert.ToInt32(equip.equip_number.Substring(8, 2));
                    UpdateManage.DEVICE_ADDR temp_device_addr = new UpdateManage.DEVICE_ADDR();
                    temp_device_addr.addr = new byte[6];
                    temp_device_addr.addr[0] = (byte)(dev_type);
                    temp_device_addr.addr[1] = (Convert.ToByte(IntToBCD((short)(building))));
                    temp_device_addr.addr[2] = (Convert.ToByte(IntToBCD((short)(unit))));
                    temp_device_addr.addr[3] = (Convert.ToByte(IntToBCD((short)(room_show / 100))));
                    temp_device_addr.addr[4] = (Convert.ToByte(IntToBCD((short)(room_show % 100))));
                    temp_device_addr.addr[5] = (byte)dev;
                    search_addr_list.Add(temp_device_addr);
                }
            }
            return search_addr_list;
        }


    }
}
