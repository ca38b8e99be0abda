using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Zalrovo.LibZalrovo
{
    /// <summary>
    /// Watches the console session in the background and raises OnUserLoggedIn once each time a
    /// user is logged on there (also when one already is at start), with whether that user is an
    /// administrator.
    /// </summary>
    public class SessionMonitor
    {
        #region Win32 API 声明

        [DllImport("kernel32.dll")]
        static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSQueryUserToken(uint sessionId, out IntPtr hToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, IntPtr tokenInformation, int tokenInformationLength, out int returnLength);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool ConvertSidToStringSidW(IntPtr sid, out IntPtr stringSid);

        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        #endregion

        private const int TokenGroups = 2;
        private const string AdministratorsSid = "S-1-5-32-544";
        private const int PollIntervalMs = 2000;

        public delegate void UserLoggedInHandler(string userName, bool isAdmin);
        public event UserLoggedInHandler OnUserLoggedIn;

        private Thread _thread;

        /// <summary>
        /// 开始后台监控控制台会话
        /// </summary>
        public void StartMonitoring()
        {
            if (_thread != null)
                return;
            _thread = new Thread(MonitorLoop) { IsBackground = true, Name = "SessionMonitor" };
            _thread.Start();
        }

        private void MonitorLoop()
        {
            string lastLogon = null;
            while (true)
            {
                try
                {
                    uint sid = WTSGetActiveConsoleSessionId();
                    string user = (sid == 0xFFFFFFFF || sid == 0) ? null : Workdata.UsbKeyUnlock.WtsQueryUserName(sid);
                    string logon = string.IsNullOrEmpty(user) ? null : sid + "\\" + user;
                    if (logon != null && logon != lastLogon)
                    {
                        Log.Write($"[SessionMonitor] 控制台用户登录: {user}, 会话ID: {sid}");
                        OnUserLoggedIn?.Invoke(user, IsAdministrator(sid));
                    }
                    lastLogon = logon;
                }
                catch (Exception ex)
                {
                    Log.WriteError("[SessionMonitor] 会话监控异常", ex);
                }
                Thread.Sleep(PollIntervalMs);
            }
        }

        /// <summary>
        /// 会话用户令牌的组中含有 Administrators (S-1-5-32-544) 即为管理员;
        /// UAC 过滤后的令牌仍带有该组(仅用于拒绝)。
        /// </summary>
        private static bool IsAdministrator(uint sessionId)
        {
            IntPtr token;
            if (!WTSQueryUserToken(sessionId, out token))
                return false;
            IntPtr groups = IntPtr.Zero;
            try
            {
                int size;
                GetTokenInformation(token, TokenGroups, IntPtr.Zero, 0, out size);
                if (size <= 0)
                    return false;
                groups = Marshal.AllocHGlobal(size);
                if (!GetTokenInformation(token, TokenGroups, groups, size, out size))
                    return false;
                // TOKEN_GROUPS: GroupCount, then SID_AND_ATTRIBUTES { PSID Sid; DWORD Attributes; } entries.
                int count = Marshal.ReadInt32(groups);
                for (int i = 0; i < count; i++)
                {
                    IntPtr sid = Marshal.ReadIntPtr(groups, IntPtr.Size + i * 2 * IntPtr.Size);
                    IntPtr str;
                    if (!ConvertSidToStringSidW(sid, out str))
                        continue;
                    string text = Marshal.PtrToStringUni(str);
                    LocalFree(str);
                    if (text == AdministratorsSid)
                        return true;
                }
                return false;
            }
            finally
            {
                if (groups != IntPtr.Zero)
                    Marshal.FreeHGlobal(groups);
                CloseHandle(token);
            }
        }
    }
}
