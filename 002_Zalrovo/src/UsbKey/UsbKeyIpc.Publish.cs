using System;
using System.Diagnostics;
using System.Threading;
using Zalrovo.LibZalrovo;

namespace UsbKey
{
    public static partial class UsbKeyIpc
    {
        /// <summary>
        /// 发布解锁状态: decision, a higher sequence number, the update time (FILETIME, UTC), the
        /// user, domain and password lengths in UTF-16 characters, and the three strings one after
        /// another in the blob; then wakes the logon UI. False when the block can't be mapped or
        /// the strings don't fit BlobBytes.
        /// </summary>
        public static bool Publish(Decision decision, string user, string domain, string password)
        {
            user = user ?? "";
            domain = domain ?? "";
            password = password ?? "";
            if ((user.Length + domain.Length + password.Length) * 2 > BlobBytes)
                return false;
            if (!EnsureMapped())
                return false;

            lock (_lock)
            {
                if (_view == IntPtr.Zero)
                    return false;
                unsafe
                {
                    byte* p = (byte*)_view.ToPointer();
                    // The old strings are wiped first, so a shorter value leaves nothing behind.
                    ZeroMemory(p + OffBlob, BlobBytes);
                    char* blob = (char*)(p + OffBlob);
                    foreach (string s in new[] { user, domain, password })
                    {
                        for (int i = 0; i < s.Length; i++) *blob++ = s[i];
                    }
                    *(int*)(p + OffDecision) = (int)decision;
                    *(long*)(p + OffUpdated) = DateTime.UtcNow.ToFileTimeUtc();
                    *(int*)(p + OffUserLen) = user.Length;
                    *(int*)(p + OffDomainLen) = domain.Length;
                    *(int*)(p + OffPasswordLen) = password.Length;
                    // The sequence number is raised last, so a reader that sees it sees the whole state.
                    Thread.MemoryBarrier();
                    *(long*)(p + OffSeq) = *(long*)(p + OffSeq) + 1;
                }
            }
            Log.Write($"[UsbKeyIpc] 已发布解锁状态: {decision}", EventLogEntryType.Information);
            Signal();
            return true;
        }
    }
}
