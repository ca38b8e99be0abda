/*
 * Runs a two-step Windows auto-logon handshake from a service process. RequestLoginUser looks up
 * the last console account and stores it as pending. SubmitPasswordForLogin then pairs that
 * account with a password and publishes an Allow decision through UsbKeyIpc. Both steps first
 * enumerate WTS sessions and refuse while any Active or Disconnected session has a user name.
 * RecordConsoleUser saves the current console account under HKLM so the lookup prefers it over
 * Winlogon's values, and OnUserSessionStarted clears both the pending account and the IPC
 * decision.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Zalrovo.LibZalrovo;
using UsbKey;

namespace Zalrovo.Workdata
{
    /// <summary>
    /// 辅助钥匙自动登录Windows的两个独立接口(KyMonitor.exe服务实现):
    /// 
    /// 接口一 RequestLoginUser() -- "获取账号"
    ///   仅当不存在已登录用户的会话时生效:
    ///   返回上次登录的账号,并记录为本次挑战账号。
    /// 
    /// 接口二 SubmitPasswordForLogin(password) -- "输入密码"
    ///   仅在执行过接口一、且当前不存在用户会话时生效:
    ///   将账号与密码经IPC发布自动登录授权(Allow)。
    ///   任何失败场景均静默返回,只记录(节流)日志。
    ///
    /// 程序误用保护:
    ///   - 当前已有用户登录时,两个接口一律拒绝(静默)。
    /// </summary>
    public static class UsbKeyUnlock
    {
        #region 账号记录(与服务进程共享,HKLM)
        //本机上次活动的用户账号(控制台会话),主动记录
        private const string RecordKeyPath = @"SOFTWARE\KyMonitor";
        private const string RecordValueName = "LastConsoleUser";
        /// <summary>
        /// WTS_ACTIVE and WTS_DISCONNECTED are connect-state values compared with
        /// WTS_SESSION_INFOW.State. WTS_USERNAME and WTS_DOMAINNAME are info classes passed to
        /// WTSQuerySessionInformationW.
        /// </summary>
        private const int WTS_ACTIVE = 0;
        private const int WTS_DISCONNECTED = 4;
        private const int WTS_USERNAME = 5;
        private const int WTS_DOMAINNAME = 7;
        //记录日志间隔--防止日志刷屏
        private const int LOG_THROTTLE_MS = 10000;
        /// <summary>
        /// A single lock covers the pending account pair and the log timer.
        /// </summary>
        static readonly object _sync = new object();
        //本次挑战已捕获的账号(接口二发布授权时原样附带)
        static string _pendingUser = "";
        static string _pendingDomain = "";
        /// <summary>
        /// Starting at int.MinValue lets the first throttled message through. With TickCount at
        /// 1000, 1000 - int.MinValue wraps around, and the result cast to uint is 2147484648, far
        /// above 10000.
        /// </summary>
        static int _lastLogTick = int.MinValue;
        #endregion

        /// <summary>
        /// IntPtr.Zero as the server handle means the local machine, and version must be 1. The
        /// array returned here is released with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WTSEnumerateSessionsW(IntPtr hServer, uint reserved, uint version,
            out IntPtr ppSessionInfo, out uint pCount);

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WTSQuerySessionInformationW(IntPtr hServer, uint sessionId,
            int infoClass, out IntPtr ppBuffer, out uint pBytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);
        //查询控制台会话,返回0xFFFFFFFF:无控制台会话
        //KyMonitor服务在会话0运行,Environment.UserName返回LOCAL SYSTEM,因此必须查控制台会话
        //控制台会话 ≠ 活跃会话
        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        #region 当前账号 - 查询接口(可选)
        #region WTSEnumerateSessionsW会话枚举结构及常量
        /// <summary>
        /// Field order and types follow the native WTS_SESSION_INFOW so that PtrToStructure can
        /// read each element. On 64-bit the pointer field forces 8-byte alignment, which makes each
        /// element 24 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WTS_SESSION_INFOW
        {
            public uint SessionId;
            public IntPtr pWinStationName;
            public int State;
        }

        /// <summary>
        /// 判断是否存在「已登录用户」的会话。
        /// WTS会话枚举:只要有一个会话处于Active或Disconnected且能查到用户名,
        /// 即视为账号还在。
        /// 枚举失败时保守按「有账号」处理,宁错拒不错放。
        /// </summary>
        private static bool HasAnyUserSession(out string detail)
        {
            detail = "";
            try
            {
                IntPtr ppSessionInfo;
                uint count;
                if (!WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out ppSessionInfo, out count))
                {
                    detail = string.Format("会话枚举失败,Win32错误:{0}", Marshal.GetLastWin32Error());
                    return true;
                }
                try
                {
                    // Elements are read by hand from the native array: element i starts i *
                    // structSize bytes past ppSessionInfo. For example, i = 2 on 64-bit gives an
                    // offset of 48.
                    int structSize = Marshal.SizeOf(typeof(WTS_SESSION_INFOW));
                    StringBuilder enumInfo = new StringBuilder();
                    bool anyUser = false;
                    for (int i = 0; i < count; i++)
                    {
                        IntPtr item = new IntPtr(ppSessionInfo.ToInt64() + i * structSize);
                        WTS_SESSION_INFOW si = (WTS_SESSION_INFOW)Marshal.PtrToStructure(
                            item, typeof(WTS_SESSION_INFOW));
                        string stateName = si.State == WTS_ACTIVE ? "Active" :
                            si.State == WTS_DISCONNECTED ? "Disconnected" : string.Format("State{0}", si.State);

                        string userName = null;
                        // Only Active and Disconnected sessions are asked for a user name.
                        // Sessions in other states go into detail but never count, and neither
                        // does a session whose name comes back null or empty.
                        if (si.State == WTS_ACTIVE || si.State == WTS_DISCONNECTED)
                        {
                            userName = WtsQueryUserName(si.SessionId);
                            if (!string.IsNullOrEmpty(userName))
                            {
                                anyUser = true;
                            }
                        }
                        // detail gets one entry per session, separated by "; ", and the callers
                        // put it into their log messages.
                        if (enumInfo.Length > 0)
                        {
                            enumInfo.Append("; ");
                        }
                        enumInfo.Append(string.IsNullOrEmpty(userName) ?
                            string.Format("会话{0}:{1},无用户", si.SessionId, stateName) :
                            string.Format("会话{0}:{1},用户:{2}", si.SessionId, stateName, userName));
                    }
                    detail = enumInfo.ToString();
                    return anyUser;
                }
                finally
                {
                    // The finally frees the native array even if reading an element throws; the
                    // catch below still returns true in that case.
                    WTSFreeMemory(ppSessionInfo);
                }
            }
            catch (Exception ex)
            {
                detail = "会话枚举异常:" + ex.Message;
                return true;//枚举异常按保护判据,绝不放行
            }
        }

        //查询某WTS会话的用户名,失败返回空
        internal static string WtsQueryUserName(uint sessionId)
        {
            // Returns null when the query fails, otherwise the marshalled string, which may be
            // empty. The native buffer is freed after the managed copy is made.
            IntPtr ppBuffer;
            uint bytes;
            if (!WTSQuerySessionInformationW(IntPtr.Zero, sessionId, WTS_USERNAME, out ppBuffer, out bytes))
            {
                return null;
            }
            try
            {
                return Marshal.PtrToStringUni(ppBuffer);
            }
            finally
            {
                WTSFreeMemory(ppBuffer);
            }
        }

        //查询最后一次用户登录成功账号:先读本服务记录,再读Winlogon记录
        private static bool QueryLastLogonUser(out string user, out string domain)
        {
            // Both outputs start empty, so every return path, the catch included, leaves them
            // assigned.
            user = "";
            domain = "";
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(RecordKeyPath))
                {
                    string raw = rk == null ? null : rk.GetValue(RecordValueName) as string;
                    if (!string.IsNullOrEmpty(raw))
                    {
                        int sep = raw.IndexOf('\\');
                        if (sep > 0)
                        {
                            domain = raw.Substring(0, sep);
                            user = raw.Substring(sep + 1);
                        }
                        else
                        {
                            user = raw;
                        }
                        if (!string.IsNullOrEmpty(domain) &&
                            domain.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                        {
                            domain = "";
                        }
                        // Returns true as soon as the stored text is non-empty, even when nothing
                        // follows the backslash. RequestLoginUser would then store an empty
                        // pending user, and SubmitPasswordForLogin rejects that.
                        return true;
                    }
                }
            }
            catch
            {
                //读取失败按没有记录处理
            }
            // Reached when the service's own value is missing, empty or unreadable; the Winlogon
            // values are tried next.
            try
            {
                using (RegistryKey wl = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon"))
                {
                    if (wl == null)
                    {
                        return false;
                    }
                    // LastUsedUsername comes first; LastLoggedOnUser is read only when it is
                    // absent or empty.
                    string u = wl.GetValue("LastUsedUsername") as string;
                    if (string.IsNullOrEmpty(u))
                    {
                        u = wl.GetValue("LastLoggedOnUser") as string;
                    }
                    if (string.IsNullOrEmpty(u))
                    {
                        return false;
                    }
                    string d = null;
                    // The domain comes from the prefix of LastLoggedOnSAMUser when that has one.
                    // DefaultDomainName is read only when no prefix was found.
                    string sam = wl.GetValue("LastLoggedOnSAMUser") as string;
                    int bs = string.IsNullOrEmpty(sam) ? -1 : sam.IndexOf('\\');
                    if (bs > 0)
                    {
                        d = sam.Substring(0, bs);
                    }
                    if (d == null)
                    {
                        d = wl.GetValue("DefaultDomainName") as string;
                    }
                    if (!string.IsNullOrEmpty(d) &&
                        d.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    {
                        d = "";
                    }
                    // LastLoggedOnUser is usually domain-prefixed (".\alice", "PC1\alice").
                    user = u.Substring(u.LastIndexOf('\\') + 1);
                    domain = d ?? "";
                    return true;
                }
            }
            catch
            {
                // Any registry error on this path means no account is known.
                return false;
            }
        }
        //记录控制台会话账号(UsbKeyUnlockApp在用户会话激活时主动调用)
        public static void RecordConsoleUser()
        {
            try
            {
                // Session 0 is refused as well as the no-console value, so nothing is recorded
                // while only the services session exists.
                uint sid = WTSGetActiveConsoleSessionId();
                if (sid == uint.MaxValue || sid == 0)
                {
                    return;
                }
                IntPtr ppBuffer;
                uint bytes;
                if (!WTSQuerySessionInformationW(IntPtr.Zero, sid, WTS_USERNAME, out ppBuffer, out bytes))
                {
                    return;
                }
                string user = Marshal.PtrToStringUni(ppBuffer);
                // The name buffer is freed right after the copy and before the empty check, so
                // both following paths start with it already released.
                WTSFreeMemory(ppBuffer);
                if (string.IsNullOrEmpty(user))
                {
                    return;
                }
                string dom;
                if (WTSQuerySessionInformationW(IntPtr.Zero, sid, WTS_DOMAINNAME, out ppBuffer, out bytes))
                {
                    dom = Marshal.PtrToStringUni(ppBuffer) ?? "";
                    WTSFreeMemory(ppBuffer);
                }
                else
                {
                    dom = "";
                }
                // With no domain the stored text is the bare user name, which matches the
                // no-backslash case in QueryLastLogonUser.
                string value = string.IsNullOrEmpty(dom) ? user : dom + "\\" + user;
                // CreateSubKey opens the key or creates it. Any exception from the registry or the
                // WTS calls goes to the catch, is logged as a warning, and is not passed to the
                // caller.
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RecordKeyPath))
                {
                    rk.SetValue(RecordValueName, value);
                }
                Log.Write("[UsbKeyUnlock] 已记录控制台活动用户: " + value, EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                Log.Write("[UsbKeyUnlock] 记录控制台活动用户失败: " + ex.Message, EventLogEntryType.Warning);
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// 挑战请求:返回上次登录账号,并记录为本次挑战账号。
        /// 存在已登录用户的会话,或无法读取上次登录用户时,返回null(静默)。
        /// </summary>
        public static string RequestLoginUser()
        {
            string detail;
            // HasAnyUserSession also returns true when enumeration fails or throws, so the request
            // is refused in those cases too.
            if (HasAnyUserSession(out detail))
            {
                LogThrottled("接口一被拒:当前存在已登录用户,登录/解锁归应用程序处理 ("
                    + detail + ")", EventLogEntryType.Warning);
                return null;
            }

            string user;
            string domain;
            if (!QueryLastLogonUser(out user, out domain))
            {
                LogThrottled("接口一被拒:无法读取上次登录用户", EventLogEntryType.Warning);
                return null;
            }
            //记录本次挑战账号,供接口二发布授权时使用
            lock (_sync)
            {
                // Each successful call overwrites the pending pair, so the latest request decides
                // which account the next submission uses.
                _pendingUser = user;
                _pendingDomain = domain;
            }
            Log.Write("[UsbKeyUnlock] 接口一:当前无登录用户(登录界面),返回上次登录用户 "
                + (string.IsNullOrEmpty(domain) ? "" : domain + "\\") + user
                , EventLogEntryType.Information);
            // Only the user name is returned; the domain stays in _pendingDomain for
            // SubmitPasswordForLogin.
            return user;
        }

        /// <summary>
        /// 收到授权命令:将挑战账号与密码经IPC发布自动登录授权(Allow)。
        /// 存在已登录用户、未先调用接口一、密码为空或发布失败时返回false。
        /// </summary>
        public static bool SubmitPasswordForLogin(string password)
        {
            string detail;
            // Sessions are enumerated again at submission time, separately from the check made in
            // RequestLoginUser.
            if (HasAnyUserSession(out detail))
            {
                //误用保护:已有用户在线,绝不发布自动化命令
                LogThrottled("接口二被拒:当前存在已登录用户 (" + detail + ")", EventLogEntryType.Warning);
                return false;
            }
            string user;
            string domain;
            lock (_sync)
            {
                // Both rejections happen inside the lock. The pair is copied out so that Publish
                // runs without holding the lock.
                if (string.IsNullOrEmpty(_pendingUser))
                {
                    LogThrottled("接口二被拒:未先调用接口一获取账号", EventLogEntryType.Warning);
                    return false;
                }
                if (string.IsNullOrEmpty(password))
                {
                    LogThrottled("接口二被拒:密码为空", EventLogEntryType.Warning);
                    return false;
                }
                user = _pendingUser;
                domain = _pendingDomain;
            }
            
            // A successful publish does not clear the pending pair. It stays until
            // OnUserSessionStarted clears it or the next RequestLoginUser replaces it.
            if (UsbKeyIpc.Publish(UsbKeyIpc.Decision.Allow, user, domain, password))
            {
                Log.Write("[UsbKeyUnlock] 接口二:已发布自动登录授权(Allow, 账号: "
                    + (string.IsNullOrEmpty(domain) ? "" : domain + "\\") + user + ")"
                    , EventLogEntryType.Information);
                return true;
            }
            LogThrottled("接口二:发布授权失败(IPC)", EventLogEntryType.Warning);
            return false;
        }
        /// <summary>
        /// 用户登录成功后调用:清除本次挑战账号,并清除IPC中的授权。
        /// </summary>
        public static void OnUserSessionStarted()
        {
            // Once the pair is cleared, SubmitPasswordForLogin fails until RequestLoginUser runs
            // again.
            lock (_sync)
            {
                _pendingUser = "";
                _pendingDomain = "";
            }
            Log.Write("[UsbKeyUnlock] 检测到用户登录成功,本次登录窗口结束,"
                + "登录/解锁交由CP+应用程序处理"
                , EventLogEntryType.Information);
            UsbKeyIpc.Clear();
        }
        //日志节流:同一时段内只记一次
        private static void LogThrottled(string message,
            EventLogEntryType type = EventLogEntryType.Information)
        {
            // The difference is cast to uint, so the ten-second test still holds when TickCount
            // wraps from int.MaxValue to int.MinValue.
            int now = Environment.TickCount;
            lock (_sync)
            {
                // All throttled messages share one window, so a different warning within 10 s of
                // the last logged one is dropped too. Messages written directly with Log.Write do
                // not reset the window.
                if ((uint)(now - _lastLogTick) < LOG_THROTTLE_MS)
                {
                    return;
                }
                _lastLogTick = now;
            }
            // The write happens after the lock is released, so a slow log call does not hold up
            // the methods that use the pending account.
            Log.Write("[UsbKeyUnlock] " + message, type);
        }
    }
}
