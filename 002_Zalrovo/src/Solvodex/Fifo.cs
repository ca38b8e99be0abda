/*
 * Reassembles incoming reports into payloads, using the byte at index 1 as a length or a marker.
 * Reports marked 0xFF and 0xFE are returned at once. Reports marked 0xFB carry 63-byte fragments,
 * which are collected in a 512-byte static buffer shared by every call. The next report with a
 * plain length completes and returns the joined payload.
 */
using System;

namespace Solvodex
{
    internal static class Fifo
    {
        public const int MaxPack = 63;
        public const int MaxBuff = 512;

        private static byte[] sBuff = new byte[MaxBuff];
        private static int  pPush = 0;

        public static byte[] Push(this byte[] dat)
        {
            int len = dat[1];

            if (len == 0xFF)
            {
                return dat.Copy(1, 64);
            }

            if (len == 0xFE)
            {
                if (dat.Length < 3 || 1 + dat[2] > dat.Length)
                {
                    return null;
                }

                return dat.Copy(1, dat[2]);
            }
            
            if (len == 0xFB)
            {
                // Eight fragments fill 504 bytes, so a ninth is dropped while the collected ones
                // are kept.
                if (MaxPack + pPush > MaxBuff || 2 + MaxPack > dat.Length)
                {
                    return null;
                }

                Array.Copy(dat, 2, sBuff, pPush, MaxPack);

                pPush += MaxPack;

                return null;
            }

            // For example, two fragments and then a final report of length 10 give 63 + 63 + 10 =
            // 136 bytes. On overflow the partial payload is discarded.
            if (pPush > 0)
            {
                if (len + pPush > MaxBuff || 2 + len > dat.Length)
                {
                    pPush = 0;
                    return null;
                }

                Array.Copy(dat, 2, sBuff, pPush, len);
                len += pPush;
                pPush = 0;
                return sBuff.Copy(0, len);
            }

            if (2 + len > dat.Length)
            {
                return null;
            }

            return dat.Copy(2, len);
        }
    }
}
