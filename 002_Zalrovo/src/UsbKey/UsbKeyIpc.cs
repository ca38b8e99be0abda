/*
 * Shares an unlock state between processes through a named shared-memory block and a named event.
 * Both objects carry a security descriptor built once by GetSa. EnsureMapped opens the block or
 * creates it, maps a view, and writes a fresh header when the magic is absent. Signal sets the
 * event, and Shutdown releases everything in reverse order. All handles live in static fields
 * guarded by _lock, so these calls may come from any thread.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Zalrovo.LibZalrovo;

namespace UsbKey
{
    public static partial class UsbKeyIpc
    {
        /// <summary>
        /// The Global\ prefix places both objects in the global namespace, so processes in every
        /// session, services included, open the same ones.
        /// </summary>
        private const string MapName = @"Global\UsbKey.UnlockState";
        private const string EventName = @"Global\UsbKey.UnlockEvent";
        /// <summary>
        /// A protected DACL granting generic all access to LocalSystem (SY) and built-in
        /// Administrators (BA) only; applied to both the mapping and the event.
        /// </summary>
        private const string Sddl = "D:P(A;;GA;;;SY)(A;;GA;;;BA)";

        /// <summary>
        /// Stored at offset 0; EnsureMapped compares against it to decide whether the block needs
        /// its header written.
        /// </summary>
        private const uint Magic = 0x594B_5342;
        /// <summary>
        /// The 2048-byte blob at offset 52 ends at 2100; 2104 is the next multiple of 8, which
        /// ZeroMemory's 8-byte writes rely on.
        /// </summary>
        private const int StateSize = 2104;
        private const int BlobBytes = 2048;
        private const int OffMagic = 0;
        private const int OffVersion = 4;
        private const int OffSeq = 8;
        private const int OffDecision = 16;
        private const int OffUpdated = 32;
        private const int OffUserLen = 40;
        private const int OffDomainLen = 44;
        private const int OffPasswordLen = 48;
        private const int OffBlob = 52;

        public enum Decision : uint
        {
            None = 0,
            Allow = 1,
            Deny = 2
        }

        private static readonly object _lock = new object();
        private static IntPtr _hMap = IntPtr.Zero;
        private static IntPtr _view = IntPtr.Zero;
        /// <summary>
        /// Points to an unmanaged SECURITY_ATTRIBUTES whose descriptor was allocated by the SDDL
        /// conversion; Shutdown frees both.
        /// </summary>
        private static IntPtr _sa = IntPtr.Zero;
        private static IntPtr _hEvent = IntPtr.Zero;
        private static bool _inited = false;

        /// <summary>
        /// Sequential layout matches the native struct, so StructureToPtr and OffsetOf give the
        /// native offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SECURITY_ATTRIBUTES
        {
            public uint nLength;
            public IntPtr lpSecurityDescriptor;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bInheritHandle;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenFileMappingW(uint desiredAccess, bool inherit, string name);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFileMappingW(IntPtr hFile, IntPtr sa, uint protect, uint maxHi, uint maxLo, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr MapViewOfFile(IntPtr hMap, uint desiredAccess, uint offHi, uint offLo, UIntPtr bytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool UnmapViewOfFile(IntPtr view);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateEventW(IntPtr sa, bool manualReset, bool initialState, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetEvent(IntPtr h);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr h);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(
            string sddl, uint revision, out IntPtr sd, IntPtr sdSize);

        /// <summary>
        /// Publishes a None decision with no user, domain or password.
        /// </summary>
        public static bool Clear()
        {
            return Publish(Decision.None, null, null, null);
        }

        /// <summary>运行时重启CP时发事件,否则CP永不唤醒</summary>
        public static void Signal()
        {
            // Creates the event as manual-reset, or opens it if it already exists. SetEvent leaves
            // it signalled until a waiter resets it, and the handle is kept until Shutdown so the
            // event lives on: a signal sent before the waiter starts is not lost.
            lock (_lock)
            {
                IntPtr e = _hEvent != IntPtr.Zero ? _hEvent : CreateEventW(GetSa(), true, false, EventName);
                if (e != IntPtr.Zero && e != new IntPtr(-1))
                {
                    _hEvent = e;
                    SetEvent(e);
                    Log.Write("[UsbKeyIpc] 已发出Signal事件(唤醒CP)", EventLogEntryType.Information);
                }
                else Log.Write($"[UsbKeyIpc] 创建Signal事件失败, Win32错误码: {Marshal.GetLastWin32Error()}", EventLogEntryType.Warning);
            }
        }

        public static void Shutdown()
        {
            lock (_lock)
            {
                // Teardown order is event, view, mapping handle, then the security attributes and
                // their descriptor, the reverse of creation. Clearing _inited lets the next call
                // map again.
                if (_hEvent != IntPtr.Zero) { CloseHandle(_hEvent); _hEvent = IntPtr.Zero; }
                if (_view != IntPtr.Zero) { UnmapViewOfFile(_view); _view = IntPtr.Zero; }
                if (_hMap != IntPtr.Zero) { CloseHandle(_hMap); _hMap = IntPtr.Zero; }
                if (_sa != IntPtr.Zero)
                {
                    // Reads the descriptor pointer back out of the unmanaged struct, since only
                    // _sa is kept, and frees it with LocalFree.
                    LocalFree(Marshal.ReadIntPtr(_sa, (int)Marshal.OffsetOf(typeof(SECURITY_ATTRIBUTES), "lpSecurityDescriptor")));
                    Marshal.FreeHGlobal(_sa);
                    _sa = IntPtr.Zero;
                }
                _inited = false;
            }
        }

        /// <summary>
        /// Runs under _lock and maps at most once; after success, later calls only report whether
        /// the view exists. A failure leaves _inited false, so the next call retries.
        /// </summary>
        private static bool EnsureMapped()
        {
            lock (_lock)
            {
                if (_inited) return _view != IntPtr.Zero;

                IntPtr sa = GetSa();
                if (sa == IntPtr.Zero) return false;

                // 1. 先尝试打开已存在的
                _hMap = OpenFileMappingW(0x0006, false, MapName);

                // 2. 不存在则创建
                if (_hMap == IntPtr.Zero)
                {
                    // Handle -1 backs the mapping with the paging file; 0x04 is PAGE_READWRITE,
                    // sized at StateSize.
                    _hMap = CreateFileMappingW(new IntPtr(-1), sa, 0x04, 0, StateSize, MapName);
                    if (_hMap == IntPtr.Zero)
                    {
                        Log.Write($"[UsbKeyIpc] 创建共享内存失败, Win32错误码: {Marshal.GetLastWin32Error()}", EventLogEntryType.Error);
                        return false;
                    }
                    Log.Write("[UsbKeyIpc] 共享内存不存在,已新建并初始化(本进程是创建者)", EventLogEntryType.Information);
                }
                else
                {
                    Log.Write("[UsbKeyIpc] 打开了已存在的共享内存", EventLogEntryType.Information);
                }

                // 0x0006 is FILE_MAP_READ | FILE_MAP_WRITE. On failure the mapping handle is
                // closed so a retry starts clean.
                _view = MapViewOfFile(_hMap, 0x0006, 0, 0, (UIntPtr)StateSize);
                if (_view == IntPtr.Zero)
                {
                    Log.Write($"[UsbKeyIpc] 映射视图失败, Win32错误码: {Marshal.GetLastWin32Error()}", EventLogEntryType.Error);
                    CloseHandle(_hMap);
                    _hMap = IntPtr.Zero;
                    return false;
                }

                unsafe
                {
                    byte* p = (byte*)_view.ToPointer();
                    // A newly created mapping reads as zeros, so the magic is missing and the
                    // header is written: zeros, magic, version 1, decision None. A block already
                    // stamped keeps whatever another process stored.
                    if (*(uint*)p != Magic)
                    {
                        ZeroMemory(p, StateSize);
                        *(int*)(p + OffMagic) = (int)Magic;
                        *(int*)(p + OffVersion) = 1;
                        *(int*)(p + OffDecision) = (int)Decision.None;
                    }
                }

                _inited = true;
                return true;
            }
        }

        /// <summary>
        /// Builds the attributes once and caches them in _sa; it takes no lock and is called from
        /// inside Signal and EnsureMapped.
        /// </summary>
        private static IntPtr GetSa()
        {
            if (_sa != IntPtr.Zero) return _sa;

            IntPtr sd = IntPtr.Zero;
            // Revision 1 is SDDL_REVISION_1. The descriptor in sd is kept as long as _sa points to
            // it; Shutdown frees both.
            if (!ConvertStringSecurityDescriptorToSecurityDescriptorW(Sddl, 1, out sd, IntPtr.Zero))
                return IntPtr.Zero;

            // bInheritHandle false keeps child processes from inheriting the handles.
            SECURITY_ATTRIBUTES sa = new SECURITY_ATTRIBUTES
            {
                nLength = (uint)Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES)),
                lpSecurityDescriptor = sd,
                bInheritHandle = false
            };

            _sa = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES)));
            Marshal.StructureToPtr(sa, _sa, false);
            return _sa;
        }

        /// <summary>
        /// Writes 8 bytes per step, so len must be a multiple of 8: StateSize is 263 × 8.
        /// </summary>
        private static unsafe void ZeroMemory(byte* p, int len)
        {
            for (int i = 0; i < len; i += 8) *(long*)(p + i) = 0;
        }
    }
}
