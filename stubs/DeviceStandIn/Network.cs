// Part of the device stand-in: the devices of one LAN segment. Each device listens on its own
// address; a packet sent to the segment address reaches every device, as a broadcast would, and
// each answers from its own address.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DeviceStandIn
{
    public class Network : IDisposable
    {
        private readonly UdpClient segment;
        private readonly List<Device> devices;

        public Network(string segment_ip, int port, List<Device> devices)
        {
            this.devices = devices;
            foreach (Device device in devices)
            {
                device.Open(port);
            }
            segment = new UdpClient(new IPEndPoint(IPAddress.Parse(segment_ip), port));
            new Thread(SegmentLoop) { IsBackground = true }.Start();
        }

        private void SegmentLoop()
        {
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (true)
                {
                    byte[] raw = segment.Receive(ref from);
                    foreach (Device device in devices)
                    {
                        device.Handle(raw, from);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
        }

        public void Dispose()
        {
            segment.Close();
            foreach (Device device in devices)
            {
                device.Close();
            }
        }
    }
}
