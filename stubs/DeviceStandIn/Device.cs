// Stand-in for the intercom devices, which are not rebuilt here: each Device answers the
// updater's packets on its own address as the updater's code expects a device to (search,
// protocol ask, upgrade start, file pull, upgrade end), and keeps the files it receives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    public class ReceivedFile
    {
        public string Name;
        public byte[] Data;
        public DateTime Started;
        public DateTime Completed;
    }

    public class Session
    {
        public DateTime Started;
        public DateTime Ended;
    }

    /// <summary>
    /// One device: its address (type byte and five number bytes), model, verification code,
    /// software version and protocol ("V0.0", or "V1.x" for the form with the 8-byte key). It may
    /// refuse the start or stay silent. Received files are also written under Folder, a device
    /// name such as 1:cfg/a.ini as 1/cfg/a.ini.
    /// </summary>
    public class Device
    {
        public string Ip;
        public byte[] Addr;
        public string Model = "";
        public string SecCode = "";
        public string SoftwareVersion = "";
        public string Protocol = "V0.0";
        public bool RefuseStart;
        public bool Silent;
        public int PackSize = 512;
        public string Folder;

        public readonly List<ReceivedFile> Files = new List<ReceivedFile>();
        public readonly List<Session> Sessions = new List<Session>();

        private const int RESEND_MS = 300;
        private const int TRY_MAX = 10;

        private class Transfer
        {
            public byte[] Fid;
            public ReceivedFile File;
            public uint Length;
            public MemoryStream Data = new MemoryStream();
            public IPEndPoint To;
            public DateTime AskedAt;
            public int Tries;
        }

        private UdpClient socket;
        private volatile bool closed;
        private readonly object device_lock = new object();
        private readonly List<Transfer> transfers = new List<Transfer>();
        private Session session;

        private bool V1
        {
            get { return Protocol.Contains("V1."); }
        }

        internal void Open(int port)
        {
            socket = new UdpClient(new IPEndPoint(IPAddress.Parse(Ip), port));
            new Thread(ReceiveLoop) { IsBackground = true }.Start();
            new Thread(ResendLoop) { IsBackground = true }.Start();
        }

        internal void Close()
        {
            closed = true;
            socket.Close();
        }

        private void ReceiveLoop()
        {
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (true)
                {
                    byte[] raw = socket.Receive(ref from);
                    Handle(raw, from);
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>
        /// Asks again for a block or the end when the updater has not answered, and gives up on a
        /// file after TRY_MAX asks.
        /// </summary>
        private void ResendLoop()
        {
            while (!closed)
            {
                Thread.Sleep(100);
                lock (device_lock)
                {
                    foreach (Transfer t in transfers.ToList())
                    {
                        if ((DateTime.Now - t.AskedAt).TotalMilliseconds < RESEND_MS)
                            continue;
                        if (++t.Tries > TRY_MAX)
                            transfers.Remove(t);
                        else
                            Ask(t);
                    }
                }
            }
        }

        /// <summary>
        /// A packet of the updater; a device answers only the protocol form it speaks.
        /// </summary>
        internal void Handle(byte[] raw, IPEndPoint from)
        {
            byte[] p = Framing.Unwrap(raw);
            if (Silent || p == null || ((p[4] & 0x80) != 0) != V1)
                return;
            int func = p[4] & 0x7F;
            byte cmd = p[5];
            lock (device_lock)
            {
                if (func == 1 && cmd == 0x01)
                    Search(p, from);
                else if (func == 2 && cmd == 0x01)
                    Reply(p, 0x81, Encoding.ASCII.GetBytes(V1
                        ? "TRANSPORT=UDP\nPACKSIZE=" + PackSize + "\nTIMEOUT=3000\nRESENDTIME=500\nCONCURRENCY=2\n\0"
                        : "Mode=UDP\nPack_Size=" + PackSize + "\nTime_Out=3000\nResend_Delay=500\nConcurrency=2\n\0"), from);
                else if (func == 1 && cmd == 0x05)
                    Start(p, from);
                else if (func == 1 && cmd == 0x06)
                    End(p, from);
                else if (func == 4 && cmd == 0x01)
                    FileStart(p, from);
                else if (func == 4 && cmd == 0x83)
                    FileData(p);
                else if (func == 4 && cmd == 0x82)
                    transfers.RemoveAll(t => t.Fid[0] == p[24] && t.Fid[1] == p[25]);
            }
        }

        /// <summary>
        /// Matches the address (0xFF matches any byte), the model (empty, * or ALL match any) and
        /// the code (ALL matches any). The reply carries the address, the model and key=value
        /// lines.
        /// </summary>
        private void Search(byte[] p, IPEndPoint from)
        {
            string model = Framing.Text(p, 14, 50);
            string code = Framing.Text(p, 64, p.Length - 64);
            for (int i = 0; i < 6; i++)
            {
                if (p[8 + i] != 0xFF && p[8 + i] != Addr[i])
                    return;
            }
            if (model != "" && model != "*" && model != "ALL" && model != Model)
                return;
            if (code != "ALL" && code != SecCode)
                return;
            string mac = "02:" + string.Join(":", Addr.Skip(1).Select(b => b.ToString("X2")));
            string text = V1
                ? "HARDWAREVER=H1.0\nSOFTWAREVER=" + SoftwareVersion + "\nMCUVER=M1.0\nMACADDR=" + mac + "\nPROTOCOL=" + Protocol + "\n\0"
                : "Hardware=H1.0\nSoftware=" + SoftwareVersion + "\nMCU=M1.0\nMAC=" + mac + "\n\0";
            byte[] body = new byte[56];
            Array.Copy(Addr, body, 6);
            byte[] model_bytes = Encoding.ASCII.GetBytes(Model);
            Array.Copy(model_bytes, 0, body, 6, Math.Min(49, model_bytes.Length));
            Reply(p, 0x81, body.Concat(Encoding.ASCII.GetBytes(text)).ToArray(), from);
        }

        /// <summary>
        /// The start reply mirrors the start ask up to its model; byte 80 is 1 to accept, 0 to
        /// refuse.
        /// </summary>
        private void Start(byte[] p, IPEndPoint from)
        {
            session = new Session { Started = DateTime.Now };
            Sessions.Add(session);
            byte[] body = new byte[73];
            Array.Copy(p, 8, body, 0, 72);
            body[72] = (byte)(RefuseStart ? 0 : 1);
            Reply(p, 0x85, body, from);
        }

        /// <summary>
        /// The end ask's byte 80 is the updater's flag (0 OK); the reply's byte 80 is 1 when that
        /// flag is OK and every file begun arrived whole, else 0.
        /// </summary>
        private void End(byte[] p, IPEndPoint from)
        {
            if (session != null && session.Ended == default(DateTime))
                session.Ended = DateTime.Now;
            bool ok = p[80] == 0 && transfers.All(t => t.Data.Length == t.Length);
            byte[] body = new byte[73];
            Array.Copy(p, 8, body, 0, 72);
            body[72] = (byte)(ok ? 1 : 0);
            Reply(p, 0x86, body, from);
        }

        /// <summary>
        /// fid at 24, answer port at 27, length at 29, name from 33. A repeated start ask of a file
        /// already coming is ignored.
        /// </summary>
        private void FileStart(byte[] p, IPEndPoint from)
        {
            if (transfers.Any(t => t.Fid[0] == p[24] && t.Fid[1] == p[25]))
                return;
            Transfer transfer = new Transfer();
            transfer.Fid = new byte[] { p[24], p[25] };
            transfer.Length = BitConverter.ToUInt32(p, 29);
            transfer.To = new IPEndPoint(from.Address, BitConverter.ToUInt16(p, 27));
            transfer.File = new ReceivedFile { Name = Framing.Text(p, 33, p.Length - 33), Started = DateTime.Now };
            transfers.Add(transfer);
            if (transfer.Length == 0)
                Complete(transfer.File, new byte[0]);
            Ask(transfer);
        }

        /// <summary>
        /// fid at 8, offset at 11, length at 15, data from 19; a block not at the next offset is
        /// dropped and asked for again.
        /// </summary>
        private void FileData(byte[] p)
        {
            Transfer transfer = transfers.FirstOrDefault(t => t.Fid[0] == p[8] && t.Fid[1] == p[9]);
            if (transfer == null || BitConverter.ToUInt32(p, 11) != transfer.Data.Length)
                return;
            transfer.Data.Write(p, 19, (int)BitConverter.ToUInt32(p, 15));
            transfer.Tries = 0;
            if (transfer.Data.Length == transfer.Length)
                Complete(transfer.File, transfer.Data.ToArray());
            Ask(transfer);
        }

        private void Complete(ReceivedFile file, byte[] data)
        {
            file.Data = data;
            file.Completed = DateTime.Now;
            Files.Add(file);
            if (Folder == null)
                return;
            string path = Path.Combine(Folder, file.Name.Replace(':', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        /// <summary>
        /// Asks for the next block, or with the whole file in hand sends the end ask (fid at 24,
        /// flag 1 at 26).
        /// </summary>
        private void Ask(Transfer transfer)
        {
            byte[] body;
            byte cmd;
            uint offset = (uint)transfer.Data.Length;
            if (offset < transfer.Length)
            {
                cmd = 0x03;
                body = new byte[11];
                Array.Copy(transfer.Fid, body, 2);
                body[2] = 1;
                BitConverter.GetBytes(offset).CopyTo(body, 3);
                BitConverter.GetBytes((uint)Math.Min(PackSize, transfer.Length - offset)).CopyTo(body, 7);
            }
            else
            {
                cmd = 0x02;
                body = new byte[24];
                Array.Copy(transfer.Fid, 0, body, 16, 2);
                body[18] = 1;
            }
            transfer.AskedAt = DateTime.Now;
            Send(Framing.Pack(new byte[4], (byte)(V1 ? 0x84 : 0x04), cmd, body), transfer.To);
        }

        private void Reply(byte[] ask, byte cmd, byte[] body, IPEndPoint to)
        {
            Send(Framing.Pack(ask.Take(4).ToArray(), ask[4], cmd, body), to);
        }

        private void Send(byte[] p, IPEndPoint to)
        {
            byte[] wire = Framing.Wrap(p);
            try
            {
                socket.Send(wire, wire.Length, to);
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
