/*
 * Drives one USB HID device through static state. Init records the target VID/PID and interface
 * usage, then a background loop tries to open the device about every 1.5 s while it is
 * disconnected. Outgoing data longer than 64 bytes is cut into 64-byte packets held in SendWait.
 * One packet is written at a time, each successful write schedules the next after SendDelayMs, and
 * _isSending marks an active chain under _sendLock. Incoming reports pass through KyFifo.Push, and
 * completed frames, connection changes and a 3 s reply timeout reach the RevData/RevState
 * callbacks through the captured SynchronizationContext.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using LibZalrovo;
using Zalrovo.Solvodex;
using Zalrovo.KyFile;
using Zalrovo.Workdata;

namespace Zalrovo.LibZalrovo
{
    /// <summary>
    /// USB HID设备通信核心类 - 协议层
    /// 负责USB设备连接、数据收发、协议封装
    /// </summary>
    public static class Kyu
    {
        #region 内部类型
        /// <summary>
        /// Identifies the device to open. A null serial is passed to OpenDevice as an empty string.
        /// </summary>
        public struct HidDevice
        {
            public ushort vID;
            public ushort pID;
            public string serial;
        }
        #endregion
        #region 内部变量

        /// <summary>
        /// Read under _connectionLock by the send methods and the connection loop.
        /// </summary>
        public static bool isConnected = false;
        /// <summary>
        /// strColor and strText hold the status colour and message set by the posted
        /// connection-state callback.
        /// </summary>
        public static  Color strColor = Color.Black;
        public static string strText = String.Empty;

        // 线程安全同步对象
        private static readonly object _connectionLock = new object();
        private static SynchronizationContext _syncContext; // 捕获的UI上下文
        // 自动连接控制
        static CancellationTokenSource _connectionCts = new CancellationTokenSource();
        static Task _connectionTask;

        /// <summary>
        /// Starts true and is switched inside the posted state callback: false after a disconnect
        /// is reported, true after a connect. While it is false, repeated disconnect reports are
        /// dropped.
        /// </summary>
        private static bool EnaInvoke = true;
        /// <summary>
        /// Holds packets waiting to be sent, each at most MaxPacketSize bytes. It is guarded by
        /// _sendLock together with _isSending.
        /// </summary>
        private static readonly Queue<byte[]> SendWait = new Queue<byte[]>();
        static readonly object _sendLock = new object();
        /// <summary>
        /// True while a send chain is running. Small sends queue behind the chain instead of
        /// writing directly, and the chain clears this flag when it finds the queue empty.
        /// </summary>
        private static bool _isSending = false;
        private const int MaxPacketSize = 64; // 最大分包长度
        // 发包间延时（可设置，单位毫秒）
        private static int _sendDelayMs = 10;
        public static int SendDelayMs
        {
            get => _sendDelayMs;
            // A zero or negative value becomes 20 ms, not the 10 ms initial value.
            set => _sendDelayMs = value > 0 ? value : 20; // 防止设置为0或负数
        }


        /// <summary>
        /// Created once. The static constructor hooks its receive and removal events, and only
        /// Cleanup unhooks and disposes it.
        /// </summary>
        static readonly KyUsb_HID usbHid = new KyUsb_HID();
        static HidDevice targetDevice = new HidDevice();
        static System.Timers.Timer uTimer = new System.Timers.Timer();

        // 断开时的返回事件
        static readonly byte[] rCommNoReturn = new byte[] { 3, 0xf7, 0x00 };

        static Kyu()
        {
            usbHid.DataReceived += HidDataReceived;
            usbHid.DeviceRemoved += HidDeviceRemoved;
        }
        #endregion

        #region 公开接口
        // 定义回调接口类型
        public delegate void DelegateState(bool isControl);
        public delegate void DelegateRev(byte[] buff);

        private static DelegateState _revState;
        private static DelegateRev _revData;

        /// <summary>
        /// Reports the cached isConnected value synchronously on the caller's thread, without
        /// contacting the device.
        /// </summary>
        public static void GetState()
        {
            _revState?.Invoke(isConnected);
        }

        /// <summary>
        /// Stores a single delegate, so assigning replaces any previous handler. It runs on the
        /// captured UI context when one was passed to Init.
        /// </summary>
        public static DelegateState RevState
        {
            get => _revState;
            set => _revState = value; // 直接赋值，无需订阅
        }

        public static DelegateRev RevData
        {
            get => _revData;
            set => _revData = value; // 直接赋值，无需订阅
        }
        #endregion

        #region 内部方法
        /// <summary>
        /// 发送UI更新事件到主线程
        /// </summary>
        private static void PostToUIThread(SendOrPostCallback callback, object state)
        {
            // 优先使用捕获的SyncContext，确保在初始化时的主线程
            if (_syncContext != null)
            {
                // Post queues the callback asynchronously, so handlers run later on the context's
                // thread instead of inside the HID or timer thread.
                _syncContext.Post(callback, state);
            }
            else
            {
                // 降级：直接在当前线程执行（不推荐，会导致跨线程问题）
                callback(state);
            }
        }

        /// <summary>
        /// 状态改变 - 通过UI上下文触发
        /// </summary>
        private static void RaiseEventConnectedState(bool _isConnect)
        {
            // Returns early only when the state is unchanged and EnaInvoke is false. This drops
            // repeated disconnects after the first one has been posted, while repeated connects
            // still post a notification each time.
            if (_isConnect == isConnected && !EnaInvoke) return;
            isConnected = _isConnect;

            // The new state travels as the post state, so the lambda sees the value from call time
            // even if isConnected changes before it runs.
            PostToUIThread(state =>
            {
                bool connect = (bool)state;
                if (connect) { strColor = Color.Green; strText = ML.GetText("Kyu_Connected", "USB已连接!"); EnaInvoke = true; }
                else { strColor = Color.Black; strText = ML.GetText("Kyu_Disconnected", "USB已断开!"); EnaInvoke = false; }

                // 触发回调属性
                _revState?.Invoke(connect);
            }, _isConnect);
        }

        /// <summary>
        /// 接收的数据 - 通过UI上下文触发
        /// </summary>
        private static void RaiseEventRevComm(byte[] data)
        {
            PostToUIThread(state =>
            {
                // 触发回调属性
                _revData?.Invoke((byte[])state);
            }, data);
        }

        /// <summary>
        /// 自动发送下一个数据包
        /// </summary>
        private static async void AutoSendNextPacket()
        {
            // Because the method is async void, its caller continues immediately, and the rest of
            // the method runs after the delay on a thread-pool thread.
            await Task.Delay(_sendDelayMs); // 可调整的发包间隔

            lock (_sendLock)
            {
                // ClearSendQueue clears _isSending. A delay already in progress then finds it
                // false and ends the chain instead of sending.
                if (_isSending && SendWait.Count > 0)
                {
                    byte[] nextPacket = SendWait.Dequeue();
                    // Each successful send calls back into this method, so packets leave one per
                    // delay until the queue empties or a write fails.
                    SendDirectWithAutoNext(nextPacket);
                }
                else
                {
                    _isSending = false;
                }
            }
        }

        /// <summary>
        /// 启动队列发送
        /// </summary>
        private static void StartQueueSend()
        {
            lock (_sendLock)
            {
                // Callers such as Send already hold _sendLock; lock re-entry on the same thread
                // lets this nested lock succeed.
                if (SendWait.Count > 0)
                {
                    _isSending = true;

                    byte[] firstPacket = SendWait.Dequeue();
                    SendDirectWithAutoNext(firstPacket);
                }
            }
        }

        /// <summary>
        /// 将大数据分包并加入队列
        /// </summary>
        private static void SplitAndEnqueue(byte[] data)
        {
            if (data == null || data.Length == 0) return;
            // Example: 150 bytes produce packets of 64, 64 and 22 bytes.
            for (int i = 0; i < data.Length; i += MaxPacketSize)
            {
                int currentLength = Math.Min(MaxPacketSize, data.Length - i);
                byte[] packet = new byte[currentLength];
                Array.Copy(data, i, packet, 0, currentLength);
                SendWait.Enqueue(packet);
            }
        }

        /// <summary>
        /// 清空发送队列
        /// </summary>
        public static void ClearSendQueue()
        {
            lock (_sendLock)
            {
                SendWait.Clear();
                _isSending = false;
            }
        }

        /// <summary>
        /// 检查队列是否为空
        /// </summary>
        public static bool IsSendQueueEmpty
        {
            get
            {
                lock (_sendLock)
                {
                    // Reports empty only when nothing is queued and no chain is in progress.
                    return SendWait.Count == 0 && !_isSending;
                }
            }
        }

        public static bool SendDirect(byte[] byData)
        {
            // Every direct write waits the configured delay first, including a single small send.
            if (SendDelayMs > 0) Thread.Sleep(_sendDelayMs);

            bool connected;
            lock (_connectionLock) { connected = isConnected; }

            if (byData == null || !connected || usbHid == null) return false;
            // Any result other than ResUsbError.None is treated as a lost connection.
            if (usbHid.Write(new Report(0, byData)) != ResUsbError.None)
            {
                // 发送失败，标记为断开
                RaiseEventConnectedState(false);
                return false;
            }
            return true;
        }

        private static bool SendDirectWithAutoNext(byte[] byData)
        {
            bool result = SendDirect(byData);
            // Only a successful write continues the chain. A failure ends it and leaves any
            // remaining packets in the queue.
            if (result) AutoSendNextPacket();
            else
            {
                lock (_sendLock) { _isSending = false; }
            }
            return result;
        }
        #endregion
        #region 公开方法
        /// <summary>
        /// Sets the target and starts the auto-connect loop. The serial is not set here because
        /// AutoConnect clears it.
        /// </summary>
        public static void Init(ushort VID, ushort PID, ushort usagePage, ushort usage)
        {
            targetDevice.vID = VID;
            targetDevice.pID = PID;
            usbHid.SetTargetInterface(usagePage, usage);
            AutoConnect();
        }

        // 保留原有接口，内部映射到新实现
        private static void GetInterfaceParams(UsbInterface interfaceNum, out ushort usagePage, out ushort usage)
        {
            // Both interfaces use usage page 0xFF00. faceMain selects usage 1, and every other
            // value selects usage 2.
            switch (interfaceNum)
            {
                case UsbInterface.faceMain:
                    usagePage = 0xFF00;
                    usage = 0x0001;
                    break;
                case UsbInterface.faceSub:
                default:
                    usagePage = 0xFF00;
                    usage = 0x0002;
                    break;
            }
        }
        public static void Init(ushort VID, ushort PID, UsbInterface interfaceNum)
        {

            GetInterfaceParams(interfaceNum, out ushort usagePage, out ushort usage);
            Init(VID, PID, usagePage, usage);
        }
        public static void Init(SynchronizationContext context, UsbInterface face)
        {
            // Should be the UI thread's context. Without one, callbacks run on whichever thread
            // raised them.
            _syncContext = context; // 捕获主线程同步上下文
            Init((ushort)Ks.VID, (ushort)Ks.PID, face);
        }
        public static void HidDataReceived(byte[] e)
        {
            try
            {
                if (e == null || e.Length == 0) return;

                // KyFifo.Push takes raw reports, and only a non-null result is forwarded to
                // RevData. Exceptions here are swallowed so the receive handler never throws back
                // into the HID layer.
                byte[] byData = Zalrovo.Workdata.KyFifo.Push(e);
                if (byData != null)
                {
                    // 触发事件
                    RaiseEventRevComm(byData);
                }
            }
            catch (Exception) { }
        }

        private static void HidDeviceRemoved(object sender, EventArgs e)
        {
            // The disconnect is reported before the device is closed, so the connection loop sees
            // isConnected as false and starts retrying.
            RaiseEventConnectedState(false);
            usbHid?.CloseDevice();
        }

        /// <summary> 开始连接usb hid设备 </summary>
        public static bool Connect(HidDevice hidDevice)
        {
            if (usbHid == null) return false;

            string serialnum = (hidDevice.serial ?? "");
            // Success and failure both go through RaiseEventConnectedState. After the first
            // failure is posted, later failed retries are dropped by its EnaInvoke check.
            if (usbHid.OpenDevice(hidDevice.vID, hidDevice.pID, serialnum) == ResUsbError.None)
            {
                RaiseEventConnectedState(true);
                return true;
            }
            else
            {
                RaiseEventConnectedState(false);
                return false;
            }
        }

        /// <summary>启动自动连接到指定的USB HID设备（防重复启动 + 可取消）</summary>
        public static void AutoConnect()
        {
            // The serial is cleared on each call, so Connect passes an empty serial to OpenDevice.
            targetDevice.serial = "";

            // Stopping first means only one loop runs; a new token source replaces the disposed
            // one.
            StopAutoConnect();

            _connectionCts = new CancellationTokenSource();
            _connectionTask = Task.Run(() => ConnectionLoop(_connectionCts.Token), _connectionCts.Token);
        }

        /// <summary>停止自动连接任务</summary>
        public static void StopAutoConnect()
        {
            try
            {
                if (_connectionCts != null)
                {
                    _connectionCts.Cancel();
                    _connectionCts.Dispose();
                    _connectionCts = null;
                }
                // 等待任务结束（可选，但建议）
                if (_connectionTask != null)
                {
                    // Waits up to 2 s for the loop, which checks the token every 50 ms, then
                    // forgets the task.
                    try { _connectionTask.Wait(TimeSpan.FromSeconds(2)); }
                    catch (AggregateException) { /* 忽略取消或错误（任务已结束，可能导致异常） */ }
                    _connectionTask = null;
                }
            }
            catch (Exception) { }
        }

        /// <summary>断开usb hid连接</summary>
        public static void DisConnect()
        {
            // The connection loop is stopped first, so it cannot reopen the device; Init starts it
            // again.
            StopAutoConnect();
            lock (_connectionLock)
            {
                // The flag is cleared directly, so no RevState notification is raised for this
                // disconnect.
                isConnected = false;
            }
            Thread.Sleep(200); // 确保循环退出
            usbHid?.CloseDevice();
        }

        public static void Cleanup()
        {
            try
            {
                // DisConnect stops the loop again, and that second stop finds both fields null and
                // does nothing.
                StopAutoConnect();
                DisConnect();
                if (usbHid != null)
                {
                    // Events are unhooked before Dispose so no late report or removal reaches the
                    // static handlers.
                    usbHid.DataReceived -= HidDataReceived;
                    usbHid.DeviceRemoved -= HidDeviceRemoved;
                    usbHid.Dispose();
                }
                uTimer?.Dispose();
            }
            catch (Exception) { }
        }

        /// <summary>USB连接循环</summary>
        static void ConnectionLoop(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    bool needConnect;
                    lock (_connectionLock)
                    {
                        needConnect = !isConnected;
                    }

                    if (needConnect)
                    {
                        // The return value is not needed, because a success shows up as
                        // isConnected on the next pass.
                        Connect(targetDevice);
                    }

                    // 可中断的等待
                    for (int i = 0; i < 30 && !cancellationToken.IsCancellationRequested; i++)
                    {
                        // Thirty waits of 50 ms give about 1.5 s between attempts while still
                        // reacting quickly to cancellation.
                        Thread.Sleep(50);
                    }
                }
                catch (Exception) { Thread.Sleep(1000); }
            }
        }

        /// <summary>发送指令数据</summary>
        public static bool Send(byte[] byData)
        {
            if (byData == null) return false;
            bool connected;
            lock (_connectionLock) { connected = isConnected; }

            if (!connected || usbHid == null) return false;

            // 大数据在此提前分包，Kyu.SendDirect 每次只发无需分包数据
            if (byData.Length > MaxPacketSize)
            {
                lock (_sendLock)
                {
                    SplitAndEnqueue(byData);
                    // Queued packets start sending only if no chain is running; otherwise the
                    // running chain picks them up.
                    if (!_isSending) StartQueueSend();
                    return true;
                }
            }
            else
            {
                // 小数据直接发送（SendDelayMs 延时逻辑在 SendDirect 内部）; while a large frame is being
                // sent, it waits behind its packets
                lock (_sendLock)
                {
                    if (_isSending)
                    {
                        SendWait.Enqueue(byData);
                        return true;
                    }
                    // SendDirect runs inside the lock, so its delay also holds off other senders
                    // for that time.
                    return SendDirect(byData);
                }
            }
        }

        // 发送超大数据的内部方法（type 和 data 长度）
        public static bool Send(int type, byte[] byData)
        {
            if ((byData == null) || (byData.Length == 0)) return false;

            bool connected;
            lock (_connectionLock) { connected = isConnected; }
            if (!connected || usbHid == null) return false;

            Comm.Display(string.Format("== 数据发送: => 类型={0},长度={1}", type, byData.Length + 4));

            // 计算校验和
            int crc16 = Ksb.CRC16(byData, 0);
            // 计算第一包数据长度
            int firstPacketDataLen = Math.Min(MaxPacketSize - KyFifo.iDataStart, byData.Length);
            // The first packet reserves KyFifo.iDataStart header bytes and fills the rest of its
            // 64 bytes with payload. Later packets carry up to 64 payload bytes and no header.
            byte[] firstPacket;
            // 第一包包含头部信息
            firstPacket = new byte[firstPacketDataLen + KyFifo.iDataStart];
            Array.Copy(byData, 0, firstPacket, KyFifo.iDataStart, firstPacketDataLen);
            // The length written counts the header bytes as well as the payload.
            KyFifo.DataLengthType(firstPacket,type, (byData.Length + KyFifo.iDataStart));
            // The CRC was computed from byData alone, before any header was built.
            Ksb.U16S(firstPacket, 2, crc16);
            // Each packet is enqueued under its own lock hold. A chain that is already running may
            // send the first packets before the rest are queued; the check at the end restarts
            // sending if that chain has finished.
            lock (_sendLock)
            {
                SendWait.Enqueue(firstPacket);
            }
            // 剩余数据分包
            for (int i = firstPacketDataLen; i < byData.Length; i += MaxPacketSize)
            {
                int currentLength = Math.Min(MaxPacketSize, byData.Length - i);
                byte[] packet = new byte[currentLength];
                Array.Copy(byData, i, packet, 0, currentLength);
                lock (_sendLock)
                {
                    SendWait.Enqueue(packet);
                }
            }

            lock (_sendLock)
            {
                if (!_isSending) StartQueueSend();
                return true;
            }
        }

        /// <summary>发送命令字符串 (USB HID 逻辑层)</summary>
        public static void SendComm(byte[] byData)
        {
            // Comm.Send receives the command before the two leading bytes are added.
            Comm.Send(byData);
            byte[] buff = new byte[byData.Length + 2]; // 加入CRC16校验
            // The payload starts at offset 2, leaving the first two bytes free; Ksb.U16G then
            // receives the whole buffer and its length.
            Array.Copy(byData, 0, buff, 2, byData.Length);
            Ksb.U16G(buff, buff.Length);
            Send(buff);
        }

        // 发送mc,sc两个索引指令
        public static void Send(byte mc, byte sc)
        {
            // The first byte equals the array length: 3 here, and 4 in the three-argument
            // overload.
            SendComm(new byte[] { 3, mc, sc });
        }

        public static void Send(int mc, int sc, int para)
        {
            // Values are truncated to bytes, so 300 becomes 44.
            SendComm(new byte[] { 4, (byte)mc, (byte)sc, (byte)para });
        }

        // 发送指令 mc:主指令 sc:附加指令
        public static void Send(int mc, int sc)
        {
            Send((byte)mc, (byte)sc);
        }
        #endregion

        #region 操作机mac校正函数
        public static void MacAddrReturn(byte[] prev)
        {
            // Only 9-byte inputs are answered; any other length is ignored.
            if ((prev == null) || (prev.Length != 9)) return;
            byte[] b_send = new byte[9];
            for (int i = 0; i < 3; i++) b_send[i] = prev[i];
            // The first three bytes are echoed unchanged, and bytes 3 to 8 are inverted: 0x12
            // becomes 0xED, the same as a bitwise NOT.
            for (int i = 3; i < 9; i++) b_send[i] = (byte)(0xff - prev[i]);
            SendComm(b_send);
        }
        #endregion

        #region 超时返回
        public static void UTimerInit()
        {
            // Replaces the timer created at start-up; call once before UTimerReset, since only this
            // instance raises the timeout.
            uTimer = new System.Timers.Timer();
            uTimer.Elapsed += new System.Timers.ElapsedEventHandler(TimeReportOut);
            uTimer.Stop();
        }

        public static void UTimerReset()
        {
            if (uTimer != null)
            {
                uTimer.Stop();
                // Calling Stop before Start restarts the 3 s countdown, so each reset pushes the
                // timeout further out.
                uTimer.Interval = 3000;
                uTimer.Start();
            }
        }

        public static void UTimerStop()
        {
            uTimer?.Stop();
        }

        // 启动超时时，直接返回超时事件
        private static void TimeReportOut(object source, ElapsedEventArgs e)
        {
            // Delivers the fixed rCommNoReturn frame to RevData as if it had been received, then
            // stops the timer, which would otherwise fire again every 3 s.
            RaiseEventRevComm(rCommNoReturn);
            UTimerStop();
        }
        #endregion
    }
}
