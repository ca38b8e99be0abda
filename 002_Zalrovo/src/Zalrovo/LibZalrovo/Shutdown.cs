using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Zalrovo.LibZalrovo
{
    /// <summary>
    /// 定时关机倒计时: one countdown that can be paused, resumed and stopped. TimerChanged reports
    /// −remaining on pause, +remaining on resume and at the 60 s and 10 s marks, 0 on Stop; at 0
    /// Windows is asked to shut the PC down.
    /// </summary>
    public class Shutdown : IDisposable
    {
        #region Win32 API 声明

        [DllImport("kernel32.dll")]
        static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "InitiateSystemShutdownExW")]
        static extern bool InitiateSystemShutdownEx(string machineName, string message, uint timeout, bool forceAppsClosed, bool rebootAfterShutdown, uint reason);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        private const uint TOKEN_QUERY = 0x0008;
        // SHTDN_REASON_MAJOR_OTHER | SHTDN_REASON_MINOR_OTHER | SHTDN_REASON_FLAG_PLANNED
        private const uint ShutdownReason = 0x80000000;

        #endregion

        public event Action<int> TimerChanged;
        public event Action<string> ErrorOccurred;

        private readonly object _lock = new object();
        private readonly Timer _timer;
        private int _remaining;
        private bool _running;
        private bool _paused;

        public Shutdown()
        {
            _timer = new Timer(Tick, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// 开始(或重新开始)倒计时
        /// </summary>
        public void Start(int seconds)
        {
            lock (_lock)
            {
                _remaining = seconds;
                _running = true;
                _paused = false;
                _timer.Change(1000, 1000);
            }
        }

        /// <summary>
        /// 暂停运行中的倒计时, 或继续已暂停的倒计时
        /// </summary>
        public void PlayPause()
        {
            int report;
            lock (_lock)
            {
                if (!_running)
                    return;
                _paused = !_paused;
                _timer.Change(_paused ? Timeout.Infinite : 1000, _paused ? Timeout.Infinite : 1000);
                report = _paused ? -_remaining : _remaining;
            }
            TimerChanged?.Invoke(report);
        }

        /// <summary>
        /// 取消倒计时
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                _running = false;
                _paused = false;
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            TimerChanged?.Invoke(0);
        }

        private void Tick(object state)
        {
            int report = 0;
            bool shutdown = false;
            lock (_lock)
            {
                if (!_running || _paused)
                    return;
                _remaining--;
                if (_remaining <= 0)
                {
                    _running = false;
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
                    shutdown = true;
                }
                else if (_remaining == 60 || _remaining == 10)
                {
                    report = _remaining;
                }
            }
            if (report > 0)
                TimerChanged?.Invoke(report);
            if (shutdown)
                ShutdownPC();
        }

        /// <summary>
        /// 以服务(LocalSystem)身份请求关机
        /// </summary>
        private void ShutdownPC()
        {
            IntPtr token;
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
            {
                ErrorOccurred?.Invoke($"OpenProcessToken失败，错误码: {Marshal.GetLastWin32Error()}");
                return;
            }
            try
            {
                if (!ProgramRun.AdjustTokenPrivilege(token, "SeShutdownPrivilege", enable: true))
                {
                    ErrorOccurred?.Invoke($"关机权限获取失败，错误码: {Marshal.GetLastWin32Error()}");
                    return;
                }
                if (!InitiateSystemShutdownEx(null, "定时关机", 0, true, false, ShutdownReason))
                {
                    ErrorOccurred?.Invoke($"关机请求失败，错误码: {Marshal.GetLastWin32Error()}");
                }
            }
            finally
            {
                CloseHandle(token);
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
