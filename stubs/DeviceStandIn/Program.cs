// Part of the device stand-in: runs the devices until it is stopped.
// DeviceStandIn.exe segment_ip port folder device...
// where a device is ip,address,model,code,version,protocol[,refuse|silent] and address is the
// 12 hex digits of the type byte and the device number, for example
// DeviceStandIn.exe 127.0.0.250 12000 received 127.0.0.2,610102030405,VS-IS,1234,IS_V1_2,V1.0
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace DeviceStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            List<Device> devices = new List<Device>();
            foreach (string spec in args.Skip(3))
            {
                string[] f = spec.Split(',');
                devices.Add(new Device
                {
                    Ip = f[0],
                    Addr = Enumerable.Range(0, 6).Select(i => Convert.ToByte(f[1].Substring(i * 2, 2), 16)).ToArray(),
                    Model = f[2],
                    SecCode = f[3],
                    SoftwareVersion = f[4],
                    Protocol = f[5],
                    RefuseStart = f.Length > 6 && f[6] == "refuse",
                    Silent = f.Length > 6 && f[6] == "silent",
                    Folder = Path.Combine(args[2], f[0]),
                });
            }
            new Network(args[0], int.Parse(args[1]), devices);
            Console.WriteLine(devices.Count + " devices on " + args[0] + ":" + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
