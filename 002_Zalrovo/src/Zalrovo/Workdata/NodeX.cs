/*
 * Fixed-size byte record with a length header and a cursor for big-endian reads and writes. Get
 * allocates a fresh buffer, moves the cursor past the header, runs DataPush and then stamps the
 * header. Set accepts only a buffer of exactly Len bytes and runs DataPop over it. Reads and
 * writes must follow one of those calls, since both create or assign the buffer. They stop at Len:
 * a write that does not fit is skipped and a read that does not fit returns 0.
 */
namespace Zalrovo.Workdata
{
    class NodeX
    {
        byte[] rDat;
        int start;
        readonly int max;
        public NodeX(int size)
        {
            // One extra byte for the header, two when the buffer would reach 128 bytes. For
            // example, 10 gives a 11-byte buffer, 127 gives 129 and 200 gives 202.
            if(size >= 127)
            {
                max = size + 2;
            }
            else
            {
                max = size + 1;
            }
        }
        public void DataPush()
        {

        }
        public void DataPop()
        {

        }
        public byte[] Get()
        {
            rDat = new byte[max];
            Reset();
            DataPush();
            SetX();
            return rDat;
        }
        public bool Set(byte[] dat)
        {
            if (dat == null || dat.Length != max)
            {
                return false;
            }
            // Keeps the caller's array itself, so later Set calls change it.
            rDat = dat;
            Reset();
            DataPop();
            return true;
        }
        /// <summary>
        /// Lengths of 128 and over use two bytes with the top bit set: 129 is 0x0081 | 0x8000 =
        /// 0x8081, stored as 80 81; 100 is stored as the single byte 0x64.
        /// </summary>
        public void SetX()
        {
            int len = rDat.Length;
            if (len >= 128)
            {
                len |= 0x8000;
                rDat[0] = (byte)(len >> 8);
                rDat[1] = (byte)len;
            }
            else
            {
                rDat[0] = (byte)len;
            }
        }

        public int Len { get { return max; } }

        /// <summary>
        /// The cursor starts after the header, at index 1 or 2, using the same 128-byte limit as
        /// SetX.
        /// </summary>
        public void Reset()
        {
            if (rDat.Length >= 128)
                start = 2;
            else
                start = 1;
        }

        
        public void Set8(int d)
        {
            // A write that would run past the last byte is dropped without notice.
            if (start + 1 > max) return;
            rDat[start++] = (byte)d;
        }

        /// <summary>
        /// 0x1234 is written as 12 then 34; Set(short) and Set(int) below write the same layouts as
        /// Set16 and Set32.
        /// </summary>
        public void Set16(int d)
        {
            if (start + 2 > max) return;
            rDat[start++] = (byte)(d >> 8);
            rDat[start++] = (byte)d;
        }

        public void Set32(int d)
        {
            if (start + 4 > max) return;
            rDat[start++] = (byte)(d >> 24);
            rDat[start++] = (byte)(d >> 16);
            rDat[start++] = (byte)(d >> 8);
            rDat[start++] = (byte)d;
        }

        public void Set(byte d)
        {
            if (start + 1 > max) return;
            rDat[start++] = d;
        }
        
        public void Set(short d)
        {
            if (start + 2 > max) return;
            rDat[start++] = (byte)(d >> 8);
            rDat[start++] = (byte)d;
        }

        public void Set(int d)
        {
            if (start + 4 > max) return;
            rDat[start++] = (byte)(d >> 24);
            rDat[start++] = (byte)(d >> 16);
            rDat[start++] = (byte)(d >> 8);
            rDat[start++] = (byte)d;
        }

        public byte GetByte()
        {
            // The 0 returned here is indistinguishable from a stored zero byte.
            if (start + 1 > max)
                return 0;
            return rDat[start++];
        }

        public short GetShort()
        {
            if (start + 2 > max)
                return 0;
            // C# evaluates operands left to right, so the first byte read is the high one: 12 34
            // reads as 0x1234.
            return (short)((rDat[start++] << 8) | rDat[start++]);
        }

        public int GetInt()
        {
            if (start + 4 > max)
                return 0;
            return (rDat[start++] << 24) | (rDat[start++] << 16) | (rDat[start++] << 8) | rDat[start++];
        }
    }
}
