/*
 * Wraps one bound UdpClient and moves datagrams over three paths. A background thread blocks on
 * Receive and hands each non-empty datagram, with its source address, to udp_recv_delegate, but
 * only between start_recv and stop_recv. Packs made by the four-argument creat_udp_pack go into a
 * queue that a second background thread sends once each. Packs made by the full creat_udp_pack
 * stay in send_buff and are sent on a schedule driven by one timer, which is armed for the nearest
 * due pack; a stopwatch credits time already passed whenever the schedule is recomputed early.
 * send_locker guards send_buff and the timer, server_locker guards the socket and the immediate
 * queue, and close ends all three paths.
 */
using System.Net;
using System.Net.Sockets;
using System;
using System.Threading;
using System.Timers;
using System.Diagnostics;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using VS802_Update;
public class Udp_Connect
{
    #region 通讯包类

    /// <summary>
    /// One outgoing datagram with its schedule state; times are in milliseconds and counts are
    /// timer rounds as used by timer_Elapsed.
    /// </summary>
    public class Udp_Pack
    {
        public int pack_id;
        public string destip;
        public int port;
        /// <summary>
        /// Total number of timer rounds for this pack, counting the last round, which only runs the
        /// callback and sends nothing.
        /// </summary>
        public int sendtime;
        /// <summary>
        /// Rounds already completed; this is the value passed to the callback.
        /// </summary>
        public int sendcount;
        /// <summary>
        /// Interval that timemap is reset to after each round that does not finish the pack.
        /// </summary>
        public int timemap_val;
        /// <summary>
        /// Milliseconds from the last reset until this pack is due; at creation it holds the
        /// initial delay.
        /// </summary>
        public int timemap;
        /// <summary>
        /// Milliseconds already credited toward timemap, either by timer rounds or by early
        /// reschedules that read the stopwatch.
        /// </summary>
        public int timecount;
        /// <summary>
        /// Label matched by search_by_magic and the string remove_pack overloads; immediate packs
        /// leave it null.
        /// </summary>
        public string magic;
        public byte[] buff;
        /// <summary>
        /// Number of bytes of buff that are sent, taken from the buffer returned by
        /// Protocol.SEND_BUFF_Modify_V10.
        /// </summary>
        public int length;
        public Udp_Pack_Delegate udp_pack_delegate;

        /// <summary>
        /// timer_Elapsed calls this for each due round, after send_locker has been released.
        /// </summary>
        public void udp_pack_deal()
        {
            if (udp_pack_delegate != null)
            {
                udp_pack_delegate(sendcount);
            }
        }
    }

    public delegate void Udp_Pack_Delegate(int sendcount);
    /// <summary>
    /// Receives the sender's address as text, the datagram and its length.
    /// </summary>
    public delegate void Udp_Recv_Delegate(string destip, byte[] buff, int len);

    #endregion

    #region 属性

    public int get_send_buff_count
    {
        get
        {
            return send_buff.Count;
        }
    }

    public int get_instant_send_list_count
    {
        get
        {
            return instant_send_list.Count;
        }
    }

    #endregion

    #region 成员变量

    private string localip;
    private int Port;
    private UdpClient server = null;
    private List<Udp_Pack> send_buff;
    private List<Udp_Pack> instant_send_list;
    /// <summary>
    /// Shared id counter for both kinds of pack; Interlocked.Increment(...) - 1 makes the first id
    /// 0.
    /// </summary>
    private int pack_cumulative;
    /// <summary>
    /// Invoked on the receive thread for every non-empty datagram with no null check, so it has to
    /// be assigned before start_recv.
    /// </summary>
    public Udp_Recv_Delegate udp_recv_delegate;

    private Thread recv_thread;
    private Thread instant_send_Thread;

    /// <summary>
    /// Gate for the receive thread; it starts false, so the thread waits on recvEvent until
    /// start_recv.
    /// </summary>
    private bool recv_flag;

    /// <summary>
    /// Guards send_buff, the timer, the stopwatch and next_timerval.
    /// </summary>
    private object send_locker = null;
    /// <summary>
    /// Guards server and instant_send_list; both send paths hold it around Send, so close cannot
    /// null the socket during a send.
    /// </summary>
    private object server_locker = null;

    private System.Timers.Timer timer;
    /// <summary>
    /// Interval the timer was last armed with; timer_Elapsed credits exactly this amount to every
    /// pack.
    /// </summary>
    private int next_timerval;
    /// <summary>
    /// Measures time since the timer was last armed, so an early reschedule can credit the part of
    /// the interval that has already passed.
    /// </summary>
    private Stopwatch stopwatch;

    private AutoResetEvent recvEvent;
    private AutoResetEvent sendEvent;

    /// <summary>
    /// Cleared by close to end the loops of both threads.
    /// </summary>
    private bool open_flag;

    #endregion

    #region 打开UDP监听服务

    public Udp_Connect(string ip, int port)
    {
        localip = ip;
        Port = port;
        // IPAddress.Parse runs outside the try, so a malformed ip throws before the bind and
        // without the message.
        IPEndPoint iep = new IPEndPoint(IPAddress.Parse(localip), port);
        try
        {
            server = new UdpClient(iep);
        }
        catch (Exception ex)
        {
            Console.Write("端口监听失败，可能已经被别的应用程序所占用!");
            throw ex;
        }
        open_flag = true;
        send_buff = new List<Udp_Pack>();
        instant_send_list = new List<Udp_Pack>();
        pack_cumulative = 0;
        send_locker = new object();
        server_locker = new object();
        recvEvent = new AutoResetEvent(false);
        sendEvent = new AutoResetEvent(false);
        recv_flag = false;
        // Both threads start before the timer exists; they use only the flags, events, lists and
        // socket, which are already set.
        recv_thread = new Thread(new ThreadStart(udp_recv_deal));
        recv_thread.IsBackground = true;
        recv_thread.Priority = ThreadPriority.AboveNormal;
        recv_thread.Start();
        instant_send_Thread = new Thread(new ThreadStart(udp_send));
        instant_send_Thread.IsBackground = true;
        instant_send_Thread.Priority = ThreadPriority.AboveNormal;
        instant_send_Thread.Start();
        timer = new System.Timers.Timer();
        timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
        // The timer stays stopped until the first scheduled pack is created.
        timer.Stop();
        stopwatch = new Stopwatch();
    }
    #endregion

    #region 关闭UDP监听服务
    public void close()
    {
        open_flag = false;
        // Closing the timer ends scheduled sending, so packs still in send_buff are never sent.
        timer.Close();
        stopwatch.Stop();
        sendEvent.Set();
        recv_thread.Abort();
        // Taking server_locker waits for any send in progress; afterwards both send paths see
        // server as null and skip the Send.
        lock (server_locker)
        {
            server.Close();
            server = null;
        }

    }
    #endregion

    #region UDP通信发送处理
    //清空发送缓冲区
    public void clean_sendbuff()
    {
        // This also runs from inside remove_pack while send_locker is held, which works because
        // lock is re-entrant for the same thread.
        lock (send_locker)
        {
            timer.Stop();
            stopwatch.Stop();
            send_buff.Clear();
            Console.Write("clean_sendbuff....\n");
        }
    }
    //按pack_id查找包
    private int search_by_pack_id(int pack_id)
    {
        // Linear scan that returns the index of the first match, or -1.
        for (int n = 0; n < send_buff.Count; n++)
        {
            if (send_buff[n].pack_id == pack_id)
            {
                return n;
            }
        }
        return -1;
    }
    //按magic查找包
    private int search_by_magic(string dest_ip, string magic)
    {
        for (int n = 0; n < send_buff.Count; n++)
        {
            if ((send_buff[n].destip == dest_ip) && (send_buff[n].magic == magic))
            {
                return n;
            }
        }
        return -1;
    }
    //按pack_id删除包
    public bool remove_pack(int pack_id)
    {
        int index;
        lock (send_locker)
        {
            index = search_by_pack_id(pack_id);
            if (index != -1)
            {
                // Removal does not rearm the timer; while other packs remain, it fires at its
                // current interval and the removed pack is simply gone from the list.
                send_buff.RemoveAt(index);
                if (send_buff.Count == 0)///只有释放了最后一个包，才会结束发送定时调度；
                {
                    clean_sendbuff();
                }
                return true;
            }
            return false;
        }
    }
    //按magic删除包
    public bool remove_pack(string magic)
    {
        lock (send_locker)
        {
            bool is_deal = false;
            // Matches on magic alone, whatever the destination.
            for (int n = 0; n < send_buff.Count; n++)
            {
                if (send_buff[n].magic == magic)
                {
                    send_buff.RemoveAt(n);
                    // Setting n to -1 restarts the scan at 0 after the increment, so every
                    // matching pack is removed, not only the first.
                    n = -1;
                    is_deal = true;
                }
            }
            if (send_buff.Count == 0)///只有释放了最后一个包，才会结束发送定时调度；
            {
                clean_sendbuff();
            }
            return is_deal;
        }
    }
    //按destip和magic删除包
    public bool remove_pack(string dest_ip, string magic)
    {
        lock (send_locker)
        {
            bool is_deal = false;
            for (int n = 0; n < send_buff.Count; n++)
            {
                if ((send_buff[n].magic == magic) && (send_buff[n].destip == dest_ip))
                {
                    send_buff.RemoveAt(n);
                    // Restarts the scan as in the magic-only overload, so all packs matching both
                    // destip and magic go.
                    n = -1;
                    is_deal = true;
                }
            }
            if (send_buff.Count == 0)///只有释放了最后一个包，才会结束发送定时调度；
            {
                clean_sendbuff();
            }
            return is_deal;
        }
    }
    //设置接收指定定时调度
    public bool set_pack_timemap(int pack_id, int timemap)
    {
        int index;
        // A zero or negative period is refused with false and leaves the schedule untouched.
        if (timemap <= 0)
        {
            return false;
        }
        lock (send_locker)
        {
            // The timer is stopped only for a pack that is found, so one that is not there delays no
            // pending send.
            index = search_by_pack_id(pack_id);
            if (index != -1)
            {
                timer.Stop();
                stopwatch.Stop();
                Console.WriteLine("set_pack_timemap poor:" + stopwatch.ElapsedMilliseconds + '\n');
                for (int n = 0; n < send_buff.Count; n++)
                {
                    if (n != index)
                    {
                        // Each other pack is credited with the time passed since arming, so its
                        // remaining wait stays right. Example: armed for 100, stopped after 40, a
                        // pack with timemap 100 and timecount 0 gets 40 and next needs 60.
                        send_buff[n].timecount += (int)stopwatch.ElapsedMilliseconds;
                    }
                    else
                    {
                        // Both timemap and timemap_val change, so the new period applies from now
                        // and after every later round.
                        send_buff[n].timemap_val = timemap;
                        send_buff[n].timemap = timemap;
                        send_buff[n].timecount = 0;
                    }
                }
                // send_buff is non-empty here, so get_nextpack returns at least 1, a valid timer
                // interval.
                next_timerval = get_nextpack();
                timer.Interval = next_timerval;
                Console.WriteLine("set_pack_timemap: next_time_val = " + next_timerval + '\n');
                stopwatch.Reset();
                timer.Start();
                stopwatch.Start();
                return true;
            }
            return false;
        }
    }
    //按destip和magic设置定时调度
    public bool set_pack_timemap(string dest_ip, string magic, int timemap)
    {
        int index;
        if (timemap <= 0)
        {
            return false;
        }
        lock (send_locker)
        {
            // The timer is stopped only for a pack that is found, so one that is not there delays no
            // pending send.
            index = search_by_magic(dest_ip, magic);
            if (index != -1)
            {
                timer.Stop();
                stopwatch.Stop();
                Console.Write("set_pack_timemap poor:" + stopwatch.ElapsedMilliseconds + '\n');
                for (int n = 0; n < send_buff.Count; n++)
                {
                    if (n != index)
                    {
                        // The same crediting as in the pack_id overload.
                        send_buff[n].timecount += (int)stopwatch.ElapsedMilliseconds;
                    }
                    else
                    {
                        send_buff[n].timemap_val = timemap;
                        send_buff[n].timemap = timemap;
                        send_buff[n].timecount = 0;
                    }
                }
                next_timerval = get_nextpack();
                timer.Interval = next_timerval;
                Console.WriteLine("set_pack_timemap: next_time_val = " + next_timerval + '\n');
                timer.Start();
                stopwatch.Reset();
                stopwatch.Start();
                return true;
            }
            return false;
        }
    }
    //设置包回调
    public bool set_pack_delegate(int pack_id, Udp_Pack_Delegate fun)
    {
        int index;
        lock (send_locker)
        {
            index = search_by_pack_id(pack_id);
            if (index != -1)
            {
                // Replaces any callbacks already on the pack.
                send_buff[index].udp_pack_delegate = fun;
                return true;
            }
        }
        return false;
    }
    //添加包回调
    public bool add_pack_delegate(int pack_id, Udp_Pack_Delegate fun)
    {
        int index;
        lock (send_locker)
        {
            index = search_by_pack_id(pack_id);
            if (index != -1)
            {
                // Combines with the existing callbacks, so each one runs per round.
                send_buff[index].udp_pack_delegate += fun;
                return true;
            }
        }
        return false;
    }
    //移除包回调
    public bool remove_pack_delegate(int pack_id, Udp_Pack_Delegate fun)
    {
        int index;
        lock (send_locker)
        {
            index = search_by_pack_id(pack_id);
            if (index != -1)
            {
                // Removes one matching callback and keeps the others.
                send_buff[index].udp_pack_delegate -= fun;
                return true;
            }
        }
        return false;
    }
    //创建定时发送包
    public int creat_udp_pack(string destip, int port, byte[] buff, int len, int sendtime, int timemap, int timemap_val, Udp_Pack_Delegate fun, string magic)
    {
        long elapsed;
        Udp_Pack pack;
        // A negative delay or a non-positive repeat interval is refused with -1.
        if (timemap < 0 || timemap_val <= 0)
        {
            return -1;
        }
        lock (send_locker)
        {
            timer.Stop();
            stopwatch.Stop();
            if (timemap == 0)
            {
                // A zero delay becomes 1 ms, because a System.Timers.Timer interval has to be
                // positive.
                timemap = 1;
            }
            pack = new Udp_Pack();
            pack.destip = destip;
            pack.port = port;
            pack.sendtime = sendtime;
            pack.sendcount = 0;
            pack.timemap = timemap;
            pack.timemap_val = timemap_val;
            pack.timecount = 0;
            pack.udp_pack_delegate = fun;
            pack.magic = magic;
            pack.length = len;
            pack.buff = new byte[len];
            // Copies the first len bytes, so the caller can reuse its array after the call.
            Array.Copy(buff, 0, pack.buff, 0, len);
            pack.pack_id = Interlocked.Increment(ref pack_cumulative) - 1;
            // The stored and sent bytes are the array returned by Protocol.SEND_BUFF_Modify_V10,
            // and length follows that array.
            pack.buff = Protocol.SEND_BUFF_Modify_V10(pack.buff);
            pack.length = pack.buff.Length;
            if (send_buff.Count > 0)
            {
                // Example: pack A was armed with timemap 100 and 40 ms have passed; A.timecount
                // becomes 40, leaving 60, and a new pack B with timemap 30 makes get_nextpack
                // return 30.
                elapsed = stopwatch.ElapsedMilliseconds;
                for (int n = 0; n < send_buff.Count; n++)
                {
                    send_buff[n].timecount += (int)elapsed;
                }
                send_buff.Add(pack);
                next_timerval = get_nextpack();
                timer.Interval = next_timerval;
                stopwatch.Reset();
            }
            else
            {
                // With no other pack, the new pack's delay is the whole interval.
                next_timerval = pack.timemap;
                send_buff.Add(pack);
                timer.Interval = next_timerval;
                stopwatch.Reset();
            }
            timer.Start();
            stopwatch.Start();
            return pack.pack_id;
        }
    }
    #endregion

    #region UDP通信接收处理
    public void start_recv()
    {
        if (!recv_flag)
        {
            recv_flag = true;
            // Releases the receive thread if it is waiting on recvEvent.
            recvEvent.Set();
        }
    }

    public void stop_recv()
    {
        if (recv_flag)
        {
            // The receive thread checks the flag only before each Receive, so a call already
            // blocking still delivers the next datagram before the thread stops.
            recv_flag = false;
        }
    }

    private void udp_recv_deal()
    {
        int len = 0;
        string destip = "";
        byte[] data;
        // Each Receive overwrites remote with the sender's endpoint.
        IPEndPoint remote = new IPEndPoint(IPAddress.Any, Port);
        while (open_flag)
        {
            if (!recv_flag)
            {
                Console.Write("stop recv...\n");
                recvEvent.WaitOne();
            }
            try
            {
                if (server != null)
                {
                    data = server.Receive(ref remote);
                    len = data.Length;
                    destip = remote.Address.ToString();
                    if (data != null && len > 0)
                    {
                        udp_recv_delegate(destip, data, len);
                    }
                    else
                    {
                        Thread.Sleep(1);
                    }
                }
            }
            catch (SocketException)
            {
                Console.Write("udp receive erro！");
            }
        }
    }
    #endregion

    #region UDP即时发送处理
    //创建即时发送包
    public int creat_udp_pack(string destip, int port, byte[] buff, int len)
    {
        Udp_Pack pack = new Udp_Pack();
        pack.destip = destip;
        pack.port = port;
        // An immediate pack is sent once by udp_send and never enters send_buff or the timer.
        pack.sendtime = 1;
        pack.sendcount = 0;
        pack.timemap = 0;
        pack.timemap_val = 0;
        pack.timecount = 0;
        pack.udp_pack_delegate = null;
        pack.magic = null;
        pack.length = len;
        pack.buff = new byte[len];
        Array.Copy(buff, 0, pack.buff, 0, len);
        // It shares the counter with scheduled packs, so ids are unique across both kinds.
        pack.pack_id = Interlocked.Increment(ref pack_cumulative) - 1;
        pack.buff = Protocol.SEND_BUFF_Modify_V10(pack.buff);
        pack.length = pack.buff.Length;
        // The pack is added under server_locker, which udp_send holds while draining, so the list
        // does not change during a pass.
        lock (server_locker)
        {
            instant_send_list.Add(pack);
            sendEvent.Set();
        }
        return pack.pack_id;
    }

    private void udp_send()
    {
        IPAddress address;
        IPEndPoint iep;
        while (open_flag)
        {
            // The thread polls every 10 ms while the list is empty; while packs remain it loops
            // again without sleeping.
            if (instant_send_list.Count > 0)
            {
                lock (server_locker)
                {
                    // Each iteration sends and removes index 0, so packs leave in queue order;
                    // because n rises as the list shrinks, a pass can stop early, and the next
                    // pass sends the rest.
                    for (int n = 0; n < instant_send_list.Count; n++)
                    {
                        // A pack that cannot be sent is dropped, and the packs after it still go.
                        try
                        {
                            address = IPAddress.Parse(instant_send_list[0].destip);
                            iep = new IPEndPoint(address, instant_send_list[0].port);
                            if (server != null)
                            {
                                server.Send(instant_send_list[0].buff, instant_send_list[0].length, iep);
                            }
                        }
                        catch (Exception)
                        {
                            Console.Write("udp send erro！");
                        }
                        instant_send_list.RemoveAt(0);
                    }
                }
            }
            else
            {
                Thread.Sleep(10);
            }
        }
    }
    #endregion

    #region 定时调度
    //计算下一次调度时间
    private int get_nextpack()
    {
        // Returns -1 only for an empty list; every caller uses the result as an interval only when
        // send_buff is non-empty.
        if (send_buff.Count == 0)
        {
            return -1;
        }
        // Finds the smallest remaining wait. Example: A with timemap 100 and timecount 40 has 60
        // left, and B with 30 and 0 has 30 left, so the result is 30.
        int min = send_buff[0].timemap - send_buff[0].timecount;
        for (int n = 0; n < send_buff.Count; n++)
        {
            if (send_buff[n].timemap - send_buff[n].timecount < min)
            {
                min = send_buff[n].timemap - send_buff[n].timecount;
            }
        }
        // An overdue pack gives a value of zero or less, which is raised to 1 so the timer fires
        // almost at once.
        if (min <= 0)
        {
            min = 1;
        }
        return min;
    }

    private void timer_Elapsed(object sender, ElapsedEventArgs e)
    {
        IPAddress address;
        IPEndPoint iep;
        // Due packs are collected here so that sends and callbacks run after send_locker is
        // released.
        List<Udp_Pack> deal_list = new List<Udp_Pack>();
        lock (send_locker)
        {
            timer.Stop();
            stopwatch.Stop();
            for (int n = 0; n < send_buff.Count; n++)
            {
                // Each pack is credited with the interval the timer was armed with, not with the
                // measured time.
                send_buff[n].timecount += next_timerval;
                if (send_buff[n].timecount >= send_buff[n].timemap)
                {
                    deal_list.Add(send_buff[n]);
                    send_buff[n].sendcount++;
                    // The round that reaches sendtime removes the pack, and n-- keeps the next
                    // pack from being skipped.
                    if (send_buff[n].sendcount >= send_buff[n].sendtime)
                    {
                        send_buff.Remove(send_buff[n]);
                        n--;
                    }
                    else
                    {
                        // A pack with rounds left restarts its wait at the repeat interval.
                        send_buff[n].timemap = send_buff[n].timemap_val;
                        send_buff[n].timecount = 0;
                    }
                }
            }
            // The timer is rearmed for the nearest remaining pack, or left stopped when none
            // remain.
            if (send_buff.Count > 0)
            {
                next_timerval = get_nextpack();
                timer.Interval = next_timerval;
                stopwatch.Reset();
                timer.Start();
                stopwatch.Start();
            }
            else
            {
                timer.Stop();
                stopwatch.Stop();
                Console.WriteLine("udp缓冲区为null！");
            }
        }
        for (int n = 0; n < deal_list.Count; n++)
        {
            // Only rounds before the last one send. Example: with sendtime 3, rounds 1 and 2 send,
            // and round 3 runs the callback with 3 and sends nothing.
            if (deal_list[n].sendcount < deal_list[n].sendtime)
            {
                lock (server_locker)
                {
                    // A pack that cannot be sent is reported like a sent one, and the other due
                    // packs still go out.
                    try
                    {
                        address = IPAddress.Parse(deal_list[n].destip);
                        iep = new IPEndPoint(address, deal_list[n].port);
                        if (server != null)
                        {
                            server.Send(deal_list[n].buff, deal_list[n].length, iep);
                        }
                    }
                    catch (Exception)
                    {
                        Console.Write("udp send erro！");
                    }
                }
                // The callback runs outside both locks, after the send attempt.
                deal_list[n].udp_pack_deal();
            }
            else
            {
                deal_list[n].udp_pack_deal();
            }
        }
    }
    #endregion

    public int creat_udp_pack()
    {
        return 0;
    }
}
