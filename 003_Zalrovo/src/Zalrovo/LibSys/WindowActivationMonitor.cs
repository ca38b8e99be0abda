using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Zalrovo.LibSys
{
    /// <summary>
    /// 窗体激活监听: reports on the UI thread each change of the foreground window with the
    /// process that owns it; this process's own windows are ignored.
    /// </summary>
    public class WindowActivationMonitor : IDisposable
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        private readonly Action<Process> callback;
        private readonly Timer timer;
        private readonly int selfId = Process.GetCurrentProcess().Id;
        private IntPtr lastWindow;

        public WindowActivationMonitor(Action<Process> callback)
        {
            this.callback = callback;
            timer = new Timer { Interval = 250 };
            timer.Tick += Poll;
            timer.Start();
        }

        private void Poll(object sender, EventArgs e)
        {
            IntPtr hWnd = GetForegroundWindow();
            if (hWnd == lastWindow)
                return;
            lastWindow = hWnd;
            if (hWnd == IntPtr.Zero)
                return;
            GetWindowThreadProcessId(hWnd, out uint pid);
            if (pid == 0 || pid == selfId)
                return;
            Process process;
            try
            {
                process = Process.GetProcessById((int)pid);
            }
            catch (ArgumentException)
            {
                return; // 进程已退出
            }
            callback(process);
        }

        /// <summary>
        /// 进程图标, 取不到则为null
        /// </summary>
        public static Image GetProcessIcon(Process process)
        {
            try
            {
                using (Icon icon = Icon.ExtractAssociatedIcon(process.MainModule.FileName))
                {
                    return icon?.ToBitmap();
                }
            }
            catch
            {
                return null;
            }
        }

        public void Dispose()
        {
            timer.Stop();
            timer.Dispose();
        }
    }
}
