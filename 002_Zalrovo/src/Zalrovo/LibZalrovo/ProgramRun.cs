/*
 * Launches executables from the application's base directory inside the interactive user's console
 * session. StartName and StartApp build a path for StartPath, which starts the program with no
 * arguments. StartPara also builds a quoted command line through WrapPathOrParam. Both launchers
 * follow one order: check that the file exists, read the active console session id, query that
 * session's user token, enable two privileges on it, call CreateProcessAsUser on the interactive
 * desktop, then pass the new process id to WaitExitLog. Errors are logged through Log.DebugLine
 * and end the call early, and the token and process handles are closed in finally.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Zalrovo.LibZalrovo
{
    public static class ProgramRun
    {
        #region Win32 API 声明

        /// <summary>
        /// SetLastError = true on these imports is what lets Marshal.GetLastWin32Error report the
        /// failing call's own error code in the logs below.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, out LUID lpLuid);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool AdjustTokenPrivileges(IntPtr hToken, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);

        /// <summary>
        /// Returns the session attached to the physical console, not a remote desktop session, so
        /// only a locally logged-on user receives the launched program.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSQueryUserToken(uint sessionId, out IntPtr hToken);

        /// <summary>
        /// CharSet.Auto here and on STARTUPINFO must agree, so the string fields are marshaled with
        /// the same character width as the entry point that gets chosen.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool CreateProcessAsUser(
            IntPtr hToken,
            string lpApplicationName,
            string lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll")]
        static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool DuplicateTokenEx(
            IntPtr hExistingToken,
            TokenAccessLevels dwDesiredAccess,
            IntPtr lpTokenAttributes,
            SECURITY_IMPERSONATION_LEVEL impersonationLevel,
            TOKEN_TYPE tokenType,
            out IntPtr phNewToken);

        #endregion

        #region 结构体定义

        [StructLayout(LayoutKind.Sequential)]
        private struct LUID
        {
            public uint LowPart;    //DWORD  
            public int HighPart;    //LONG  
        }

        /// <summary>
        /// The ByValArray with SizeConst 1 marshals exactly one inline LUID_AND_ATTRIBUTES entry,
        /// so each AdjustTokenPrivileges call can change only one privilege and the constructor
        /// size should stay 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TOKEN_PRIVILEGES
        {
            public uint PrivilegeCount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public LUID_AND_ATTRIBUTES[] Privileges;

            public TOKEN_PRIVILEGES(int size)
            {
                PrivilegeCount = 0;
                Privileges = new LUID_AND_ATTRIBUTES[size];
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LUID_AND_ATTRIBUTES
        {
            public LUID Luid;
            public uint Attributes;
        }

        /// <summary>
        /// The field order and types must match the native STARTUPINFO layout, because cb is filled
        /// from Marshal.SizeOf and the native side reads the fields by offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        private enum TOKEN_TYPE
        {
            TokenPrimary = 1
        }

        private enum SECURITY_IMPERSONATION_LEVEL
        {
            SecurityImpersonation = 0
        }

        #endregion

        #region 常量定义

        private const uint SE_PRIVILEGE_ENABLED = 0x00000002;
        private const uint CREATE_NEW_CONSOLE = 0x00000010;
        private const uint CREATE_NEW_PROCESS_GROUP = 0x00000200;
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const uint DETACHED_PROCESS = 0x00000008;
        private const int STARTF_USESHOWWINDOW = 0x00000001;
        private const short SW_NORMAL = 1;

        #endregion

        /// <summary>
        /// 启动锁屏程序
        /// </summary>
        public static void StartScreenLocker()
        {
            // Goes through StartName and StartPath, so ScreenLock.exe is started from the base
            // directory with no command-line arguments.
            StartName("ScreenLock.exe");
        }

        /// <summary>
        /// 启动消息弹窗程序
        /// </summary>
        /// <param name="message"></param>
        public static void StartMessage(string message)
        {
            // The fixed "0" fills the number slot, so the message arrives as the second argument;
            // for example, StartMessage("hi there") produces the path, then 0, then "hi there" in
            // quotes.
            StartPara("StrMessage.exe", "0", message);
        }

        /// <summary>
        /// 启动数字消息弹窗程序
        /// </summary>
        /// <param name="num"></param>
        /// <param name="title"></param>
        public static void StartNum(int num, string title)
        {
            // For example, StartNum(5, "Break") yields the quoted-if-needed path, then 5, then
            // Break; a blank title is dropped by StartPara.
            StartPara("StrMessage.exe", num.ToString(), title);
        }

        #region 以当前用户会话启动程序

        /// <summary>
        /// 开启进程
        /// </summary>
        /// <param name="fPath">指定路径程序</param>
        private static void StartPath(string fPath)
        {
            // Both are declared outside the try so that finally can close whatever was opened,
            // including after an early return partway through.
            IntPtr userToken = IntPtr.Zero;
            PROCESS_INFORMATION pi = new PROCESS_INFORMATION();

            try
            {
                // A missing file ends the call before any session or token work is done.
                if (!File.Exists(fPath))
                {
                    Log.DebugLine("文件不存在: " + fPath);
                    return;
                }

                // 获取当前活跃会话ID（控制台会话）
                uint sessionId = WTSGetActiveConsoleSessionId();
                // 0xFFFFFFFF means no session is attached to the console, and session 0 is the
                // non-interactive services session, so both are rejected.
                if (sessionId == 0xFFFFFFFF || sessionId == 0)
                {
                    Log.DebugLine("未检测到活跃用户会话");
                    return;
                }

                Log.DebugLine($"当前活跃用户会话ID: {sessionId}");

                // 获取当前用户的令牌
                if (!WTSQueryUserToken(sessionId, out userToken))
                {
                    // The error code is read right after the failing call, before logging, so no
                    // later API call can overwrite it.
                    int error = Marshal.GetLastWin32Error();
                    Log.DebugLine($"获取用户令牌失败，错误码: {error}");
                    return;
                }

                Log.DebugLine("成功获取用户会话令牌");

                // 设置令牌权限
                if (!SetTokenPrivileges(userToken))
                {
                    // A privilege failure aborts before any process is created; the token handle
                    // is still closed in finally.
                    Log.DebugLine("添加令牌权限失败");
                    return;
                }

                // 配置程序启动信息
                STARTUPINFO si = new STARTUPINFO();
                // cb must hold the structure's marshaled size, or CreateProcessAsUser rejects the
                // STARTUPINFO.
                si.cb = Marshal.SizeOf(si);
                // WinSta0\Default is the interactive window station and its default desktop, so
                // the program's window appears on the user's visible desktop.
                si.lpDesktop = "WinSta0\\Default";
                // STARTF_USESHOWWINDOW is what makes the wShowWindow value below take effect.
                si.dwFlags = STARTF_USESHOWWINDOW;
                si.wShowWindow = SW_NORMAL;

                // Passing fPath as the application name with a null command line gives the child
                // no arguments. The null environment makes it take this process's environment
                // block, the null directory gives it this process's current directory, and
                // CREATE_NEW_CONSOLE gives a console program its own window.
                bool success = CreateProcessAsUser(
                    userToken,
                    fPath,
                    null,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    false,
                    CREATE_NEW_CONSOLE,
                    IntPtr.Zero,
                    null,
                    ref si,
                    out pi);

                if (!success)
                {
                    int error = Marshal.GetLastWin32Error();
                    Log.DebugLine($"启动进程失败，错误码: {error}");
                    return;
                }

                Log.DebugLine($"程序已在用户会话 {sessionId} 中启动，进程ID: {pi.dwProcessId}");
                // WaitExitLog returns at once and waits on a background task, so this method does
                // not block until the child exits.
                WaitExitLog(pi.dwProcessId);
            }
            catch (Exception ex)
            {
                Log.DebugLine("操作异常: " + ex.Message);
            }
            finally
            {
                // The token is only non-zero once WTSQueryUserToken succeeded, and the pi handles
                // only once CreateProcessAsUser succeeded, so each close runs only for a handle
                // that was actually opened.
                if (userToken != IntPtr.Zero)
                {
                    CloseHandle(userToken);
                }

                if (pi.hProcess != IntPtr.Zero)
                {
                    CloseHandle(pi.hProcess);
                    // Zeroing after closing keeps the struct from holding a handle value that is
                    // no longer valid.
                    pi.hProcess = IntPtr.Zero;
                }

                if (pi.hThread != IntPtr.Zero)
                {
                    CloseHandle(pi.hThread);
                    pi.hThread = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// 启动指定根目录下之程序
        /// </summary>
        /// <param name="fName">根目录下の文件名</param>
        public static void StartName(string fName)
        {
            // StartPath checks existence, so a name that is not present in the base directory is
            // only logged.
            StartPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fName));
        }

        /// <summary>
        /// 启动指定根目录下之程序
        /// </summary>
        /// <param name="fDir">启动文件子目录名</param>
        /// <param name="fName">启动文件名</param>
        public static void StartApp(string fDir, string fName)
        {
            // For example, fDir "tools" and fName "a.exe" resolve to base directory\tools\a.exe.
            StartPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fDir, fName));
        }

        /// <summary>
        /// 启动程序(创建与当前用户名相同权限的进程)
        /// </summary>
        /// <param name="fName">目标程序名</param>
        /// <param name="number">数字参数</param>
        /// <param name="text">文本消息</param>
        public static void StartPara(string fName, string number, string text)
        {
            IntPtr userToken = IntPtr.Zero;
            PROCESS_INFORMATION pi = new PROCESS_INFORMATION();

            try
            {
                // 构建完整文件路径
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // The program is always looked up in the base directory, the same as StartName.
                string fullPath = Path.Combine(baseDirectory, fName);

                if (!File.Exists(fullPath))
                {
                    Log.DebugLine($"文件不存在: {fullPath}");
                    return;
                }

                // 构建命令行
                var arguments = new System.Collections.Generic.List<string>();
                // With a null application name, CreateProcessAsUser takes the executable from the
                // first token of the command line, so the path must be quoted when it contains
                // spaces.
                arguments.Add(WrapPathOrParam(fullPath));

                // A blank number is dropped rather than kept as an empty slot, so text then becomes
                // the first argument the program sees.
                if (!string.IsNullOrWhiteSpace(number))
                {
                    arguments.Add(WrapPathOrParam(number));
                }

                // Blank text is dropped as well; for example, number "3" with empty text gives
                // only the path and 3.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    arguments.Add(WrapPathOrParam(text));
                }

                // Arguments are joined with single spaces, and each one was already quoted by
                // WrapPathOrParam where needed.
                string commandLine = string.Join(" ", arguments);

                // 获取当前活跃会话ID（控制台会话）
                uint activeSessionId = WTSGetActiveConsoleSessionId();
                // Same session check as StartPath: no console session, or only session 0, means
                // nobody is there to see the program.
                if (activeSessionId == 0xFFFFFFFF || activeSessionId == 0)
                {
                    Log.DebugLine("未检测到活跃用户会话");
                    return;
                }

                Log.DebugLine($"当前活跃用户会话ID: {activeSessionId}");

                // 获取活跃用户会话的令牌
                if (!WTSQueryUserToken(activeSessionId, out userToken))
                {
                    int error = Marshal.GetLastWin32Error();
                    Log.DebugLine($"获取用户令牌失败，错误码: {error}");
                    return;
                }

                Log.DebugLine("成功获取用户会话令牌");

                // 设置令牌权限
                if (!SetTokenPrivileges(userToken))
                {
                    Log.DebugLine("添加令牌权限失败");
                    return;
                }

                // 配置启动信息
                STARTUPINFO si = new STARTUPINFO();
                // The STARTUPINFO setup is identical to StartPath's, and the process is then
                // created from commandLine rather than from an application name.
                si.cb = Marshal.SizeOf(si);
                si.lpDesktop = "WinSta0\\Default";
                si.dwFlags = STARTF_USESHOWWINDOW;
                si.wShowWindow = SW_NORMAL;

                // 在用户会话中启动程序
                bool success = CreateProcessAsUser(
                    userToken,
                    null,
                    commandLine,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    false,
                    CREATE_NEW_CONSOLE,
                    IntPtr.Zero,
                    null,
                    ref si,
                    out pi);

                // On failure pi stays zeroed, so finally closes only the token.
                if (!success)
                {
                    int error = Marshal.GetLastWin32Error();
                    Log.DebugLine($"启动进程失败，错误码: {error}");
                    return;
                }

                Log.DebugLine($"程序已在用户会话 {activeSessionId} 中启动，进程ID: {pi.dwProcessId}");
                // The exit code of the program is logged later, from the background task.
                WaitExitLog(pi.dwProcessId);
            }
            catch (Exception ex)
            {
                Log.DebugLine("操作异常: " + ex.Message);
            }
            finally
            {
                if (userToken != IntPtr.Zero)
                {
                    CloseHandle(userToken);
                }

                if (pi.hProcess != IntPtr.Zero)
                {
                    CloseHandle(pi.hProcess);
                    pi.hProcess = IntPtr.Zero; 
                }

                if (pi.hThread != IntPtr.Zero)
                {
                    CloseHandle(pi.hThread);
                    pi.hThread = IntPtr.Zero; 
                }
            }
        }
        #endregion

        /// <summary>
        /// 保持进度 并输出程序退出日志
        /// </summary>
        /// <param name="pid"></param>
        private static void WaitExitLog(int pid)
        {
            // The task is not awaited or returned, and every exception inside it is caught and
            // logged, so it never faults unobserved.
            Task.Run(() =>
            {
                try
                {
                    // If the child has already exited before this lookup runs, GetProcessById
                    // throws, and the catch below logs that instead of an exit code.
                    using (var proc = System.Diagnostics.Process.GetProcessById(pid))
                    {
                        // 先确保拿到句柄，再读取 ExitCode，避免访问已销毁对象
                        IntPtr h = proc.Handle; // 触发并确保句柄已创建
                        // Blocks a thread-pool thread for as long as the child runs.
                        proc.WaitForExit();
                        // If ExitCode cannot be read, the log shows 0, the same as a real exit
                        // code of 0.
                        int exitCode = 0;
                        try { exitCode = proc.ExitCode; } catch { /* 某些情况下仍可能不可用 */ }
                        Log.DebugLine($"程序退出，退出码: {exitCode}");
                    }
                }
                catch (Exception ex)
                {
                    Log.DebugLine("等待程序退出异常: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// 在必要时为路径或参数添加引号；如果包含空格或双引号则用引号包裹。
        /// </summary>
        /// <param name="input">原始路径或参数</param>
        /// <returns>处理后的字符串</returns>
        private static string WrapPathOrParam(string input)
        {
            // Both callers skip blank number and text values and the path is never empty, so this
            // branch only matters for other inputs.
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            // 转义双引号: backslashes before a quote are doubled, so they stay backslashes
            string escaped = Regex.Replace(input, @"(\\+)(?="")", "$1$1").Replace("\"", "\"\"");

            // Quotes are doubled first, then the whole value is wrapped when it has a space or a
            // quote, with its trailing backslashes doubled before the closing quote. Examples: a"b
            // becomes "a""b", say hi becomes "say hi", say hi\ becomes "say hi\\", and abc stays abc.
            if (escaped.Contains(" ") || escaped.Contains("\""))
                return $"\"{Regex.Replace(escaped, @"(\\+)$", "$1$1")}\"";

            // A value with no space and no quote, such as 5 or abc, is passed through unquoted.
            return escaped;
        }

        /// <summary>
        /// 添加令牌权限（SeAssignPrimaryTokenPrivilege / SeIncreaseQuotaPrivilege）
        /// </summary>
        /// <param name="hToken">进程令牌句柄</param>
        /// <returns></returns>
        private static bool SetTokenPrivileges(IntPtr hToken)
        {
            // 需要对当前进程的令牌添加 SeAssignPrimaryTokenPrivilege 和 SeIncreaseQuotaPrivilege 权限
            if (!AdjustTokenPrivilege(hToken, "SeAssignPrimaryTokenPrivilege", enable: true))
                return false;
            // Runs only when the first privilege was enabled, so a failure on
            // SeAssignPrimaryTokenPrivilege stops before SeIncreaseQuotaPrivilege is tried.
            if (!AdjustTokenPrivilege(hToken, "SeIncreaseQuotaPrivilege", enable: true))
                return false;
            return true;
        }

        /// <summary>
        /// 添加指定名称的权限（启用或移除权限）。
        /// </summary>
        /// <param name="hToken">令牌句柄</param>
        /// <param name="privilegeName">权限名称</param>
        /// <param name="enable">指明是添加还是移除权限；true为添加，false为移除</param>
        /// <returns></returns>
        internal static bool AdjustTokenPrivilege(IntPtr hToken, string privilegeName, bool enable)
        {
            // 查找权限的LUID
            LUID luid;
            // A null system name looks the privilege up on the local machine.
            if (!LookupPrivilegeValue(null, privilegeName, out luid))
            {
                Log.DebugLine($"LookupPrivilegeValue失败，权限名: {privilegeName}，错误码: {Marshal.GetLastWin32Error()}");
                return false;
            }

            // 构造TOKEN_PRIVILEGES
            TOKEN_PRIVILEGES tp = new TOKEN_PRIVILEGES(1);
            // The count must be 1 to match the single entry that TOKEN_PRIVILEGES marshals.
            tp.PrivilegeCount = 1;
            tp.Privileges[0].Luid = luid;
            // An attribute of 0 leaves the privilege in the token but disabled.
            tp.Privileges[0].Attributes = enable ? SE_PRIVILEGE_ENABLED : 0;

            // 调整进程的权限
            bool ok = AdjustTokenPrivileges(hToken, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            // The call passes false for disableAllPrivileges, so only the listed privilege
            // changes. The zero buffer length with null pointers skips returning the previous
            // state.
            if (!ok)
            {
                Log.DebugLine($"AdjustTokenPrivileges失败，权限名: {privilegeName}，错误码: {Marshal.GetLastWin32Error()}");
            }
            return ok;
        }
    }
}
