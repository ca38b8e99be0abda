using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Zalrovo.LibSystem
{
    public static class MouseAccelSwitch
    {
        private const int SPI_GETMOUSE = 0x0003;
        private const int SPI_SETMOUSE = 0x0004;
        private const int SPIF_SENDCHANGE = 0x0002;
        private const string RegMouseKey = @"Control Panel\Mouse";

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(int uiAction, int uiParam, int[] pvParam, int fWinIni);

        private static readonly object _lock = new object();
        /// <summary>
        /// Holds the first nonzero setting Disable sees. Enable keeps it, so later Disable/Enable
        /// cycles restore it until ClearBackup.
        /// </summary>
        private static int[] _backup = new int[3];
        private static bool _hasBackup = false;

        public static bool HasBackup { get { lock (_lock) { return _hasBackup; } } }

        public static bool EnaSwitch
        {
            get
            {
                var arr = ReadMouse();
                // Any nonzero entry counts as acceleration on. A failed read reports off.
                return arr != null && (arr[0] != 0 || arr[1] != 0 || arr[2] != 0);
            }
            set { if (value) Enable(); else Disable(); }
        }

        public static bool Disable()
        {
            lock (_lock)
            {
                var cur = ReadMouse();
                if (cur == null) return false;

                // Only a nonzero setting is saved, and only once, so a second Disable never
                // overwrites the backup with its own zeros.
                if (!_hasBackup && (cur[0] != 0 || cur[1] != 0 || cur[2] != 0))
                {
                    _backup = (int[])cur.Clone();
                    _hasBackup = true;
                }

                return WriteMouse(new int[] { 0, 0, 0 });
            }
        }

        public static bool Enable()
        {
            lock (_lock)
            {
                int[] target;
                if (_hasBackup)
                    target = (int[])_backup.Clone();
                else
                    target = ReadMouseByRegistry();

                if (target == null) return false;
                return WriteMouse(target);
            }
        }

        public static bool Restore() => Enable();

        public static int[] GetMouseParams()
        {
            var arr = ReadMouse();
            return arr != null ? (int[])arr.Clone() : null;
        }

        public static int[] GetSavedParams() => ReadMouseByRegistry();

        public static int[] GetBackupParams()
        {
            lock (_lock) { return _hasBackup ? (int[])_backup.Clone() : null; }
        }

        public static void ClearBackup()
        {
            lock (_lock)
            {
                _hasBackup = false;
                _backup = new int[3];
            }
        }

        private static int[] ReadMouse()
        {
            int[] buf = new int[3];
            try { return SystemParametersInfo(SPI_GETMOUSE, 0, buf, 0) ? buf : null; }
            catch { return null; }
        }

        private static bool WriteMouse(int[] value)
        {
            try { return SystemParametersInfo(SPI_SETMOUSE, 0, value, SPIF_SENDCHANGE); }
            catch { return false; }
        }

        private static int[] ReadMouseByRegistry()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegMouseKey, false))
                {
                    if (key == null) return null;
                    // Same order as the SPI_GETMOUSE array, so the result can be written back
                    // directly.
                    return new int[]
                    {
                        ToInt(key.GetValue("MouseThreshold1")),
                        ToInt(key.GetValue("MouseThreshold2")),
                        ToInt(key.GetValue("MouseSpeed"))
                    };
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// A missing or non-numeric registry value becomes 0.
        /// </summary>
        private static int ToInt(object v) => v?.ToString() is string s && int.TryParse(s, out int x) ? x : 0;
    }
}
