/*
 * Holds helpers shared by the data and upgrade classes: the program folder that Data and temp
 * paths are built on, hex formatting of device address bytes, the package record layout, and
 * emptying a folder.
 */
using System;
using System.IO;
using System.Text;

namespace VS802_Update
{
    /// <summary>
    /// The part of MainWindow that the non-window classes use, kept apart from the window so it
    /// builds without WPF.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Callers append subfolder names such as "Data\\" or "temp\\" directly to this value.
        /// </summary>
        public static string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Two uppercase digits per byte for len bytes from offset: offset 1 and len 5 over
        /// {0x0A,0x00,0x00,0x01,0x02,0x03} give "0000010203". Null gives an empty string, and
        /// offset plus len past the array throws.
        /// </summary>
        public static string ToHexString(byte[] bytes, int offset, int len)
        {
            string hexString = string.Empty;
            if (bytes != null)
            {
                StringBuilder strB = new StringBuilder();

                for (int i = 0; i < len; i++)
                {
                    strB.Append(bytes[i + offset].ToString("X2"));
                }
                hexString = strB.ToString();
            }
            return hexString;
        }

        public struct T_FILE_CONFIG
        {
            public UInt32 file_length;
            public UInt32 ld_addr;
            public UInt32 start_page;
            public UInt32 backup_page;
            public String file_name;
        }

        /// <summary>
        /// Deletes each file, clearing read-only first since File.Delete fails on a read-only file,
        /// deletes empty subfolders and recurses into the others; dir itself stays.
        /// </summary>
        public static void DeleteFolder(string dir)
        {

            foreach (string d in Directory.GetFileSystemEntries(dir))
            {
                if (File.Exists(d))
                {

                    FileInfo fi = new FileInfo(d);
                    if (fi.Attributes.ToString().IndexOf("ReadOnly") != -1)
                        fi.Attributes = FileAttributes.Normal;


                    File.Delete(d);


                }
                else
                {
                    DirectoryInfo d1 = new DirectoryInfo(d);
                    if (d1.GetFiles().Length == 0 && d1.GetDirectories().Length == 0)
                    {

                        Directory.Delete(d);


                    }
                    else
                    {

                        DeleteFolder(d1.FullName);
                    }
                }
            }
        }
    }
}
