using System;
using System.Collections.Generic;

namespace VS802_Update.Cls
{
    /// <summary>
    /// What the updater prints to standard output for the management program in PC-driven mode,
    /// one line each: "UpdateError", "UpdateCancel", and "UpdateResult:type,number,1|0" per
    /// device.
    /// </summary>
    public static class Common
    {
        public static void PrintUpdateError()
        {
            Console.WriteLine("UpdateError");
        }

        public static void PrintUpdateErrorByCancel()
        {
            Console.WriteLine("UpdateCancel");
        }

        public static void PrintVS802UpdateResult(List<DEVICE_INFO> dev_info_list)
        {
            foreach (DEVICE_INFO device in dev_info_list)
            {
                Console.WriteLine(string.Format("UpdateResult:{0},{1},{2}", device.dest_addr[0].ToString("X2"),
                    MainWindow.ToHexString(device.dest_addr, 1, 5), device.result ? 1 : 0));
            }
        }
    }
}
