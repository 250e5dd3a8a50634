// Stand-in for the ManagerCenter library of the management program, which is not available here.
// It holds only what the updater calls: the start parameters (Config), the XML settings file
// (Common), the message box (CYMessageBox) and the log files (IO.LogWrite).
using System;
using System.IO;
using System.Xml.Linq;

namespace ManagerCenter
{
    /// <summary>
    /// The parameters the updater runs with. The start fills them in PC-driven mode.
    /// </summary>
    public static class Config
    {
        public static string RootPath = AppDomain.CurrentDomain.BaseDirectory;
        public static bool PCUpdateFlag;
        public static string localIp = "";
        public static int UpadateUpgrade_type;
        public static int UpadateLanguage_type;
        public static string UpadateFilePath = "";
        public static string UpadateVersion_file = "";
        /// <summary>
        /// The updater's list of VS802_Update.Cls.Equipment. This library cannot name that type
        /// without referring back to the updater, so the list is held as dynamic.
        /// </summary>
        public static dynamic Updatelist;
    }

    /// <summary>
    /// Settings kept as one element per key in Config.xml under Config.RootPath.
    /// </summary>
    public static class Common
    {
        private static readonly object config_lock = new object();

        private static string ConfigFile
        {
            get { return Path.Combine(Config.RootPath, "Config.xml"); }
        }

        /// <summary>
        /// Returns the value saved under key, or an empty string when there is none.
        /// </summary>
        public static string ReadXmlConfig(string key)
        {
            lock (config_lock)
            {
                if (!File.Exists(ConfigFile))
                    return "";
                XElement element = XDocument.Load(ConfigFile).Root.Element(key);
                return element == null ? "" : element.Value;
            }
        }

        public static void SaveXmlConfig(string key, string value)
        {
            lock (config_lock)
            {
                XDocument doc = File.Exists(ConfigFile) ? XDocument.Load(ConfigFile) : new XDocument(new XElement("Config"));
                doc.Root.SetElementValue(key, value);
                doc.Save(ConfigFile);
            }
        }
    }

    public static class CYMessageBox
    {
        public static void Show(string text)
        {
            System.Windows.MessageBox.Show(text);
        }
    }
}

namespace ManagerCenter.IO
{
    /// <summary>
    /// Appends time-stamped lines to log\common.log, log\upgrade.log and log\unusual.log under
    /// Config.RootPath, while enableflag is set.
    /// </summary>
    public static class LogWrite
    {
        public static bool enableflag;
        private static readonly object log_lock = new object();

        public static void Add_log_common(string text)
        {
            Add("common", text);
        }

        public static void Add_log_upgrade(string text)
        {
            Add("upgrade", text);
        }

        public static void Add_log_unusual(string text)
        {
            Add("unusual", text);
        }

        private static void Add(string kind, string text)
        {
            if (!enableflag)
                return;
            lock (log_lock)
            {
                string dir = Path.Combine(Config.RootPath, "log");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, kind + ".log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + text + Environment.NewLine);
            }
        }
    }
}
