/*
 * Runs as a Windows service that links a USB-connected device to a shutdown countdown, a menu
 * handler and a USB-key login flow. The constructor wires the parts together: a Shutdown timer, a
 * MaService whose OnShutdown events drive that timer, a SessionMonitor for the first logon, and
 * the Kyu USB link whose data and state callbacks land in RevData and RevState. Incoming USB
 * frames are unwrapped and routed by their block byte to the encryption handler, the management
 * handler or MaService. When the device reports encrypt mode, the service sends it the login user
 * name and passes the password that comes back to UsbKeyUnlock. Timer changes are sent back to the
 * device as status frames and shown to the user through ProgramRun.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using Zalrovo.Workdata;
using LibZalrovo;
using Zalrovo.LibZalrovo;

namespace Zalrovo
{
    /// <summary>
    /// 服务状态描述
    /// </summary>
    public class Service : ServiceBase
    {
        /// <summary>
        /// Receives menu frames from RevData and raises OnShutdown into PressShutdown; the logon
        /// callback reaches it through ?. because OnStop sets it to null.
        /// </summary>
        MaService _maService;
        /// <summary>
        /// Loop condition of DemoActiveSending; OnStop sets it to false.
        /// </summary>
        private bool _isRunning;

        // 添加 Stopwatch 静态字段
        private static long _lastPrintStamp;

        //定时关机专用
        private Shutdown _shutdownMonitor;

        /// <summary>
        /// Holds the isControl value from the previous RevState call; any RevState call made while
        /// it is true starts the screen locker before the field is overwritten.
        /// </summary>
        private bool _isScreen;

        /// <summary>
        /// volatile because the thread-pool loop in StartQueryRetry reads it while the USB
        /// callbacks set it; once it is true, that loop stops resending.
        /// </summary>
        private volatile bool _stateDataReceived;      // 是否收到过设定数据
        private const int QueryRetryIntervalMs = 3000; // 重试间隔3秒
        /// <summary>
        /// With 3000 ms between attempts, the resends cover about 20 × 3 s = 60 s after the first
        /// query.
        /// </summary>
        private const int QueryRetryMaxTimes = 20;     // 最多重试20次通信外壳

        private System.ComponentModel.IContainer components;

        public Service()
        {
            InitializeComponent();
            // Assigned after InitializeComponent, so this name replaces the one set there.
            ServiceName = "KyMonitor";
            // 启用WTS会话变更事件支持 - 关键步骤
            CanHandleSessionChangeEvent = true;

            // _shutdownMonitor and _maService are created before USBInit registers the callbacks
            // that use them.
            ShutdownStart();
            MaServiceStart();
            SessionBoot();

            USBInit();

        }

        protected override void OnStop()
        {
            // Ends the DemoActiveSending loop if it is running.
            _isRunning = false;
            // The USB link is cleaned up before _maService is dropped, then the shutdown monitor
            // is disposed and the USB-key IPC is shut down.
            USBStop();
            _maService = null;
            ShutdownStop();
            UsbKey.UsbKeyIpc.Shutdown();
            Log.Write("KyMonitor service stopped.", EventLogEntryType.Information);
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            base.OnSessionChange(changeDescription);
            Log.Write(string.Format("[Service] 会话事件: {0}, 会话ID: {1}", 
                changeDescription.Reason, changeDescription.SessionId), EventLogEntryType.Information);
            
            // Every handled reason records the console user; only a logon also tells UsbKeyUnlock
            // that a user session started, and all other reasons are ignored.
            switch (changeDescription.Reason)
            {
                // 用户登录
                case SessionChangeReason.SessionLogon:
                    UsbKeyUnlock.RecordConsoleUser();
                    UsbKeyUnlock.OnUserSessionStarted();
                    break;

                // 会话连接（解锁后也会触发）
                case SessionChangeReason.ConsoleConnect:
                    UsbKeyUnlock.RecordConsoleUser();
                    break;

                // 解锁
                case SessionChangeReason.SessionUnlock:
                    UsbKeyUnlock.RecordConsoleUser();
                    break;
            }
        }

        // 处理系统关机事件
        protected override void OnShutdown()
        {
            // At system shutdown, only the console user is recorded and a log entry is written.
            UsbKeyUnlock.RecordConsoleUser();
            Log.Write("KyMonitor service shutdown.", EventLogEntryType.Information);
        }

        /// <summary>
        /// 调试输出当前时间戳（首次调用时不打印间隔）
        /// </summary>
        public static void PrintCurr(int flag)
        {
            long curr = Stopwatch.GetTimestamp();
            // Exchange stores the current stamp and returns the previous one in a single step, so
            // only the very first call sees 0.
            long prev = System.Threading.Interlocked.Exchange(ref _lastPrintStamp, curr);

            if (prev == 0)
            {
                // 首次调用
                Log.DebugLine($"[PrintCurr] flag: {flag}, 时间: {DateTime.Now:HH:mm:ss.fff}, 间隔: 首次调用");
            }
        
            else
            {
                long elapsedTicks = curr - prev;
                // Converts ticks to ms, for example 5,000,000 ticks at a frequency of 10,000,000
                // Hz gives 5,000,000 × 1000 / 10,000,000 = 500 ms; multiplying before dividing
                // keeps the sub-second part.
                long elapsedMs = (elapsedTicks * 1000) / Stopwatch.Frequency;
                Log.DebugLine($"[PrintCurr] flag: {flag}, 时间: {DateTime.Now:HH:mm:ss.fff}, 间隔: {elapsedMs}ms");
            }
        }

        #region 会话监控启动

        /// <summary>
        /// 启动会话监控 - 类似C++的CRegisterUserHotKey构造函数
        /// 用于监控应用程序首次运行时的登录状态
        /// </summary>
        private void SessionBoot()
        {
            SessionMonitor monitor = new SessionMonitor();
            // 订阅用户登录事件 - C++中的OnLogin()
            monitor.OnUserLoggedIn += (userName, isAdmin) =>
            {
                // Administrators skip the check; for other users the handler waits 3 s, then runs
                // MaService's time processing only when Kyf.Read returns true.
                if (!isAdmin) //不是管理员都查询账户状态
                {
                    System.Threading.Thread.Sleep(3000);//防止变量被释放,也方便等usb启动
                    //检查会计加密数据是否有效,无效则直接停用
                    if (LibZalrovo.Kyf.Read())
                    {
                        _maService?.ProcessTimeData();
                    }
                }
            };
            monitor.StartMonitoring();

        }

        #endregion

        #region 关机启动
        private void ShutdownStart()
        {
            // TimerChanged reports the countdown as a signed number, which OnShutdownTimerChanged
            // decodes.
            _shutdownMonitor = new Shutdown();
            _shutdownMonitor.TimerChanged += OnShutdownTimerChanged;
            _shutdownMonitor.ErrorOccurred += OnShutdownError;
        }

        private void ShutdownStop() { _shutdownMonitor?.Dispose(); }


        private void UsbSendTimerSta(int comm,int num)
        {
            // Stores the status code in TimerNode first, then sends the frame that RetSta builds
            // for the given count.
            TimerNode.SetSta(comm);
            Kyu.Send(TimerNode.RetSta(num));
        }

        private void OnShutdownTimerChanged(int tNum)
        {
            // The sign carries the state: positive means counting, negative means paused with the
            // count as its magnitude, and zero means stopped; for example, -15 sends 0xF2 with 15
            // and shows the pause prompt for 15.
            if (tNum > 0)
            {
                //count state
                UsbSendTimerSta(0xF1, tNum);

                //show options
                ProgramRun.StartNum(tNum, "提示!");
            }
            else if (tNum < 0)
            {
                //pause state
                tNum = Math.Abs(tNum);
                UsbSendTimerSta(0xF2, tNum);

                //show options
                ProgramRun.StartNum(tNum, "计时暂停!");
            }
            else
            {
                //conset state
                UsbSendTimerSta(Comm.PtsStop, tNum);

                //show message
                ProgramRun.StartMessage("本机自动关机功能关闭!");
            }
        }

        private void OnShutdownError(string errorMessage)
        {
            // Timer errors are only logged, at Information level.
            Log.Write($"关机监控错误: {errorMessage}", EventLogEntryType.Information);
        }

        private void RetTimeStart(int tNum)
        {
            // Unlike UsbSendTimerSta, this sends without first changing the TimerNode status code.
            Kyu.Send(TimerNode.RetSta(tNum));
            ProgramRun.StartNum(tNum, "提示!");
        }

        #endregion
        
        //程序启动
        private void MaServiceStart()
        {
            _maService = new MaService();
            _maService.OnShutdown += PressShutdown;
        }

        //菜单外壳收到的指令
        #region 菜单收到的指令
                
        //按钮非加密状态按钮处理
        private void PressShutdown(byte comm,int value)
        {
            switch (comm)
            {
                //新指令
                case Comm.PtsStart:
                    // Values below Kyf.MinShutdownTime are raised to that minimum, and the clamped
                    // value is both started and sent back to the device.
                    value = Math.Max(value, Kyf.MinShutdownTime);
                    _shutdownMonitor.Start(value);
                    RetTimeStart(value);
                    break;
                // Both codes go to the same PlayPause toggle, so which one arrived does not change
                // the result; unlisted codes are ignored.
                case 0xF1: //暂停
                case 0xF2: //开始
                    _shutdownMonitor.PlayPause();
                    break;
                case Comm.PtsStop: //停止
                    _shutdownMonitor.Stop();
                    break;
            }
        }

        #endregion


        /// <summary>
        /// USB
        /// </summary>
        #region USB

        private void USBInit()
        {
            // 设置回调
            Kyu.RevData = RevData;   //注册usb数据回调
            Kyu.RevState = RevState; //注册usb状态回调
            // Passes Kyu the SynchronizationContext that is current on the constructor's thread.
            Kyu.Init(System.Threading.SynchronizationContext.Current, UsbInterface.faceSub);

        }

        private void USBStop()
        {
            Kyu.Cleanup();
        }

        #endregion

        #region 相关处理
        private void RevState(bool isControl)
        {
            try
            {
                if (_isScreen)
                {
                    //检查防止不正常插入
                    ProgramRun.StartScreenLocker();
                    Log.W("USB断开连接,已启动屏幕锁定程序");
                }
                _isScreen = isControl;

                // On connect, the flag is cleared, the work-state query is sent after 100 ms and
                // retries begin; on disconnect, the flag is set to true so a running retry loop
                // exits at its next check.
                if (isControl)
                {
                    _stateDataReceived = false;
                    System.Threading.Thread.Sleep(100);
                    Kyu.Send(Comm.MaEncrypt, Comm.SeWorkState);  //发送查询指令
                    Log.W("USB已连接,查询指令发送...");
                    StartQueryRetry();
                }
                else
                {
                    _stateDataReceived = true;
                }
            }
            catch (Exception ex)
            {
                Log.Write($"状态显示错误: {ex.Message}", EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// 外壳无应答时重试查询,通信外壳一连接就发查询但中途可能还没进入Configure.exe设置模式
        /// </summary>
        private void StartQueryRetry()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                // The loop sleeps before each resend, so the first resend comes 3 s after the
                // initial query, and a reply at any point ends it at the next check.
                for (int i = 1; i <= QueryRetryMaxTimes; i++)
                {
                    System.Threading.Thread.Sleep(QueryRetryIntervalMs);
                    if (_stateDataReceived) return;
                    Kyu.Send(Comm.MaEncrypt, Comm.SeWorkState);
                }
                if (!_stateDataReceived)
                    Log.Write($"查询指令重发{QueryRetryMaxTimes}次仍无设定数据应答,停止重试(等下次USB连接事件)", EventLogEntryType.Warning);
            });
        }

        private void RevData(byte[] e)
        {
            try
            {
                // 防止数组索引越界
                if (e == null || e.Length < 4)
                    return;

                // Bytes after index 3 are taken using e[3] as a length argument; the code below
                // reads the result as index 1 = block code, index 2 = item and index 3 onward =
                // data.
                byte[] rDat = Ksb.Copy(e, 3, e[3]);

                // 验证数据长度
                if (rDat == null || rDat.Length < 3)
                    return;

                //USB显示收到的信息
                DebugCommPrint.DisplayRev(rDat);

                // Any block that is not the encryption or management block goes to MaService.
                switch (rDat[1])
                {
                    case Comm.MaEncrypt: //加密块
                        RevEncrypt(rDat);
                        break;
                    case Comm.MaSysCon: //管理块
                        RevSysCon(rDat);
                        break;
                    default: //菜单
                        _maService.RevUSB(rDat);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions go only to debug output, so a frame that fails is dropped.
                Log.DebugLine($"处理USB数据错误: {ex.Message}");
            }
        }

        /// <summary>
        ///  显示加密模式选项
        /// </summary>
        private void RevEncrypt(byte[] rDat)
        {
            // Each listed item is treated as a state report: it marks the query as answered,
            // stores the state and, in encrypt mode, sends the login user name.
            switch (rDat[2])
            {
                case Comm.SeEmpowerPC:
                case Comm.SeDelEncrypt:
                case Comm.SeKeySave:
                case Comm.SeEncrypt:
                case Comm.SeWorkState: //不加密模式

                    _stateDataReceived = true;
                    //显示模式选项内容
                    KyState.Set(rDat);

                    Log.W("",rDat);

                    //是否是加密模式
                    if (KyState.IsEncrypt.Get())
                    {
                        string strName = UsbKeyUnlock.RequestLoginUser();
                        Log.W("发送名称查询:"+strName);
                        if (strName != null)
                        {
                            byte[] strDat = Ksb.UTF8X(strName);
                            // Names longer than 61 UTF-8 bytes are not sent, so no password
                            // request goes out for them.
                            if (strDat.Length <= 61)
                            {
                                //发送主机名称获取密码
                                Kyu.Send(Comm.MaSysCon, 0xD4, strDat);
                            }
                        }
                    }

                    break;
                // These two items are recognised but cause no action.
                case 0xC3: //锁定
                case 0xFA: //密码强制停止

                    break;
            }

        }

        /// <summary>
        /// 收到管理块指令
        /// </summary>
        ///<param name="rDat">
        /// 第1字节是通讯代码0xF8
        ///</param>
        ///<param name="rDat">
        /// 第2字节是数据项
        ///</param>
        ///<param name="rDat">
        /// 第3字节是数据内容
        ///</param>
        /// 其他可以省略,已经传入usb数据简化版
        private void RevSysCon(byte[] rDat)
        {
            switch (rDat[2])
            {
                case 0xD4:   //设置密码
                    // The password bytes start at index 3; NUL padding and CR/LF are trimmed
                    // before it is submitted, and only its length is logged.
                    string strRDat = Ksb.UTF8X(rDat,3);  //密码转换成 UTF8。
                    strRDat = strRDat.Trim('\0', '\r', '\n');
                    Log.W("接收的密码[" + strRDat.Length + "字节]");
                    UsbKeyUnlock.SubmitPasswordForLogin(strRDat);
                    break;
            }
        }

        #endregion

        #region 测试

        //主动发送测试方法
        private void SendTest()
        {
            try
            {
                // 创建后台线程进行发送
                System.Threading.Thread senderThread = new System.Threading.Thread(DemoActiveSending);
                // A background thread does not keep the process alive.
                senderThread.IsBackground = true;
                senderThread.Name = "DemoSender";
                senderThread.Start();

                Log.Write("测试发送线程已启动", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                Log.Write($"启动测试发送线程错误: {ex.Message}", EventLogEntryType.Information);
            }
        }

        // 演示主动发送功能
        private void DemoActiveSending()
        {
            Log.Write("演示主动发送线程已启动", EventLogEntryType.Information);
            // Spins with an empty body for as long as _isRunning is true.
            while (_isRunning)
            {
                // 采用查询发送,而不是自动发送 
            }
            Log.Write("演示主动发送线程已停止", EventLogEntryType.Information);
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            // Owned components are released only on an explicit Dispose, not during finalization.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "KyShoutdownMonitor";
        }
    }
}
