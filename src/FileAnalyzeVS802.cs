using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace VS802_Update
{
    /// <summary>
    /// Unpacks an upgrade package (.bin) into temp\loader (sent first, one file at a time) and
    /// temp\files. The package is a little-endian UInt32 count, then one 80-byte
    /// MainWindow.T_FILE_CONFIG record per file (file_length, ld_addr, start_page, backup_page as
    /// UInt32, file_name as 64 ASCII bytes padded with NUL, '/' or '\' between folders), then the
    /// files' bytes in the order of the records. An entry whose name starts with "bootloader" or
    /// "recovery" goes to temp\loader when its box is ticked, or always for the whole package
    /// (type 1), and is left out otherwise; every other entry goes to temp\files under its name.
    /// </summary>
    public class FileAnalyzeVS802 : FileAnalyze
    {
        public const int FILE_NAME_SIZE = 64;
        public const int RECORD_SIZE = 16 + FILE_NAME_SIZE;

        public bool full_update_flag = false;

        public override bool Aanalyze()
        {
            string error = string.Empty;
            return Analyze_all_files(import_file_name, false, false, 0, ref error);
        }

        public bool Analyze_all_files(string file_path, bool bootloader_flag, bool recovery_flag, int upgrade_type, ref string error)
        {
            byte[] package;
            try
            {
                package = File.ReadAllBytes(file_path);
            }
            catch (Exception)
            {
                error = "解析文件失败！";
                return false;
            }
            full_update_flag = upgrade_type == 1;

            List<MainWindow.T_FILE_CONFIG> configs = new List<MainWindow.T_FILE_CONFIG>();
            long offset = package.Length < 4 ? long.MaxValue : 4 + BitConverter.ToUInt32(package, 0) * (long)RECORD_SIZE;
            long data_len = 0;
            for (int i = 4; offset <= package.Length && i < offset; i += RECORD_SIZE)
            {
                MainWindow.T_FILE_CONFIG config = new MainWindow.T_FILE_CONFIG();
                config.file_length = BitConverter.ToUInt32(package, i);
                config.ld_addr = BitConverter.ToUInt32(package, i + 4);
                config.start_page = BitConverter.ToUInt32(package, i + 8);
                config.backup_page = BitConverter.ToUInt32(package, i + 12);
                config.file_name = Encoding.ASCII.GetString(package, i + 16, FILE_NAME_SIZE).Split('\0')[0].Replace('/', '\\');
                configs.Add(config);
                data_len += config.file_length;
            }
            if (offset > package.Length || offset + data_len != package.Length)
            {
                error = "解析错误！";
                return false;
            }

            string loader_path = MainWindow.baseDirectory + "temp\\loader";
            string files_path = MainWindow.baseDirectory + "temp\\files";
            Directory.CreateDirectory(loader_path);
            Directory.CreateDirectory(files_path);
            MainWindow.DeleteFolder(loader_path);
            MainWindow.DeleteFolder(files_path);
            foreach (MainWindow.T_FILE_CONFIG config in configs)
            {
                string name = config.file_name.ToLower();
                bool bootloader = name.StartsWith("bootloader");
                bool recovery = name.StartsWith("recovery");
                string dest;
                if (bootloader || recovery)
                {
                    if (!full_update_flag && !(bootloader ? bootloader_flag : recovery_flag))
                    {
                        offset += config.file_length;
                        continue;
                    }
                    dest = loader_path + "\\" + config.file_name;
                }
                else
                {
                    dest = files_path + "\\" + config.file_name;
                }
                Directory.CreateDirectory(dest.Substring(0, dest.LastIndexOf('\\')));
                using (FileStream file = File.Create(dest))
                {
                    file.Write(package, (int)offset, (int)config.file_length);
                }
                offset += config.file_length;
            }
            return true;
        }
    }
}
