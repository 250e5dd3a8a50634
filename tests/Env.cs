using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VS802_Update.Tests
{
    /// <summary>
    /// The program folder and settings the tests run the updater with: the test output folder,
    /// a Config.xml whose search_ip is the device stand-in's segment on loopback, and the one
    /// UpdateManage (with the one Udp_Connect) of the process on 127.0.0.1.
    /// </summary>
    internal static class Env
    {
        public const string SEGMENT_IP = "127.0.0.250";
        public const int DEVICE_PORT = 12000;
        public static readonly string Base = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\') + "/";
        public static readonly UpdateManage Manager;

        static Env()
        {
            MainWindow.baseDirectory = Base;
            // Under Mono FileInfo.FullName gives the temp folders with '/', so DeviceTask gets
            // them spelt that way to name the files as it does on Windows.
            DeviceTask.file_path1 = Base + "temp/loader/";
            DeviceTask.file_path2 = Base + "temp/files/";
            ManagerCenter.Config.RootPath = Base;
            File.WriteAllText(Base + "Config.xml", "<Config><search_ip>" + SEGMENT_IP + "</search_ip><device_port>" + DEVICE_PORT
                + "</device_port><local_port>12001</local_port></Config>");
            Manager = new UpdateManage("127.0.0.1");
        }

        /// <summary>
        /// Sets the program folder and settings up, once.
        /// </summary>
        public static void Init()
        {
        }

        /// <summary>
        /// The files under a folder by their path relative to it, with '/'.
        /// </summary>
        public static Dictionary<string, byte[]> Files(string dir)
        {
            if (!Directory.Exists(dir))
                return new Dictionary<string, byte[]>();
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .ToDictionary(f => f.Substring(dir.Length).TrimStart('/'), File.ReadAllBytes);
        }

        public static byte[] Hex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        public static byte[] Bytes(int length, int seed)
        {
            byte[] data = new byte[length];
            new Random(seed).NextBytes(data);
            return data;
        }

        /// <summary>
        /// An upgrade package as FileAnalyzeVS802 reads it: count, 80-byte records, data.
        /// </summary>
        public static string Package(params KeyValuePair<string, byte[]>[] files)
        {
            MemoryStream package = new MemoryStream();
            package.Write(BitConverter.GetBytes((uint)files.Length), 0, 4);
            foreach (KeyValuePair<string, byte[]> file in files)
            {
                byte[] record = new byte[FileAnalyzeVS802.RECORD_SIZE];
                BitConverter.GetBytes((uint)file.Value.Length).CopyTo(record, 0);
                System.Text.Encoding.ASCII.GetBytes(file.Key).CopyTo(record, 16);
                package.Write(record, 0, record.Length);
            }
            foreach (KeyValuePair<string, byte[]> file in files)
            {
                package.Write(file.Value, 0, file.Value.Length);
            }
            string path = Base + "package_" + Guid.NewGuid().ToString("N") + ".bin";
            File.WriteAllBytes(path, package.ToArray());
            return path;
        }

        public static KeyValuePair<string, byte[]> Entry(string name, byte[] data)
        {
            return new KeyValuePair<string, byte[]>(name, data);
        }

        public static void WaitFor(ManualResetEvent done, int seconds)
        {
            Xunit.Assert.True(done.WaitOne(seconds * 1000), "not finished within " + seconds + " s");
        }
    }
}
