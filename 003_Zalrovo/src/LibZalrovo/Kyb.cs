/*
 * Holds a byte buffer rDat and exposes Ksb's readers and writers on it, plus in-place editing of
 * Ksb's length-prefixed fields. BytesX and UTF8X find a field at an offset with GetX and splice in
 * a replacement by building a new array. They leave rDat untouched when the header is bad, the
 * field overruns the buffer or the new bytes already match. isEditEna is raised by the Bytes and
 * BytesX writers, and by UTF8X through them, and is cleared only by EditDis. The scalar setters,
 * Sum and SetX leave it alone.
 */
using System;

namespace LibZalrovo
{
    public class Kyb
    {
        public const int MaxX8 = 0x80;
        public const int MaxX16 = 0x8000;
        public const int ErrorX = 0;
        //-------------------------------
        public bool isEditEna = false;

        public void EditDis()
        {
            isEditEna = false;
        }

        public void EditEna()
        {
            isEditEna = true;
        }

        /// <summary>
        /// This buffer may be null, and several writers replace it with a new array, so a reference
        /// to it held elsewhere can go stale.
        /// </summary>
        public byte[] rDat;

        //--------------基本数据
        public int U8(int start)
        {
            return Ksb.U8(rDat, start);
        }

        /// <summary>
        /// Writes only within the current length; unlike Bytes, the scalar setters never grow rDat.
        /// </summary>
        public void U8(int start, int sx)
        {
            Ksb.U8(ref rDat, start, sx);
        }

        public int U16(int start)
        {
            return Ksb.U16(rDat, start);
        }

        public void U16(int start, int sx)
        {
            Ksb.U16(ref rDat, start, sx);
        }

        public int S32(int start)
        {
            return Ksb.S32(rDat, start);
        }

        public void S32(int start, int sx)
        {
            Ksb.S32(ref rDat, start, sx);
        }

        public void Sum()
        {
            Ksb.Sum(ref rDat);
        }

        public bool SumCheck()
        {
            return Ksb.SumCheck(rDat);
        }

        /// <summary>
        /// Returns NullX(), one zero byte, for a bad range rather than null.
        /// </summary>
        public byte[] Bytes(int start, int length)
        {
            return Ksb.Copy(rDat, start, length);
        }

        /// <summary>
        /// Appends dat to the end of rDat, or starts rDat as a copy of dat when rDat is null.
        /// </summary>
        public bool Bytes(byte[] dat)
        {
            if (dat == null)
            {
                return false;
            }
            if (rDat == null)
            {
                rDat = Ksb.Copy(dat);
            }
            else
            {
                rDat = Ksb.CopyAdd(rDat, dat);
            }
            EditEna();
            return true;
        }

        /// <summary>
        /// Overwrites from start and grows rDat as needed; a start beyond the end leaves zero bytes
        /// in the gap. For example, 2 bytes with start 5 and 2 data bytes give 7 bytes with indexes
        /// 2 to 4 zero. Unlike the overload above, a null rDat makes this fail.
        /// </summary>
        public bool Bytes(int start, byte[] dat)
        {
            if (start < 0)
            {
                return false;
            }
            if (rDat == null || dat == null)
            {
                return false;
            }
            if ((start + dat.Length) > rDat.Length) //扩大长度
            {
                Array.Resize(ref rDat, (start + dat.Length));
            }
            Array.Copy(dat, 0, rDat, start, dat.Length);
            EditEna();
            return true;
        }

        /// <summary>
        /// Compares length bytes of rDat from sStart with drc from dStart. Either range running
        /// past its array gives false.
        /// </summary>
        public bool Comp(int sStart, byte[] drc, int dStart, int length)
        {
            if (rDat == null || (rDat.Length < sStart + length))
            {
                return false;
            }
            if (drc == null || (drc.Length < dStart + length))
            {
                return false;
            }
            for (int i = 0; i < length; i++)
            {
                if (rDat[sStart++] != drc[dStart++])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// compRD must not be null, since its length is read before the comparison.
        /// </summary>
        public bool Comp(int start, byte[] compRD)
        {
            return Comp(start, compRD, 0, compRD.Length);
        }

        //--------------可变长度数据
        public int WidthX()
        {
            // Returns the header width at byte 0; rDat must be non-null and non-empty.
            return rDat.WidthX();
        }

        public int GetX(int start)
        {
            return rDat.GetX(start);
        }

        public int GetX()
        {
            return rDat.GetX(0);
        }

        /// <summary>
        /// Follows the same steps as Ksb.UpdataX on rDat: the whole buffer is one field whose
        /// header is resized if needed and then rewritten.
        /// </summary>
        public void SetX()
        {
            if (rDat == null)
            {
                return;
            }
            int y = WidthX();
            int x = rDat.Length - y;
            if (y == 1 && x >= MaxX8)
            {
                byte[] rDx = new byte[rDat.Length + 1];
                Array.Copy(rDat, 0, rDx, 1, rDat.Length);
                rDat = rDx;
            }
            else if (y == 2 && x < MaxX8)
            {
                byte[] rDx = new byte[rDat.Length - 1];
                Array.Copy(rDat, 1, rDx, 0, rDx.Length);
                rDat = rDx;
            }
            if (x < MaxX8)
            {
                rDat[0] = (byte)(x);
            }
            else
            {
                rDat[0] = (byte)(0x80 | (x >> 8));
                rDat[1] = (byte)(x & 0xFF);
            }
        }

        /// <summary>
        /// Returns a copy of the whole field at start, header included.
        /// </summary>
        public byte[] BytesX(int start)
        {
            if (rDat == null)
            {
                return null;
            }
            int len = GetX(start);
            // A header that claims more than rDat holds gives null.
            if ((len == ErrorX) || (start + len > rDat.Length))
            {
                return null;
            }
            byte[] dat = new byte[len];
            Array.Copy(rDat, start, dat, 0, len);
            return dat;
        }

        /// <summary>
        /// Replaces the field at start with dat, which must already carry its own header, for
        /// example from Ksb.UTF8X. A null dat becomes an empty field.
        /// </summary>
        public void BytesX(int start, byte[] dat)
        {
            if (dat == null)
            {
                dat = Ksb.NullX();
            }
            if (rDat == null)
            {
                rDat = Ksb.Copy(dat);
                EditEna();
                return;
            }
            // A start exactly at the end appends dat as a new field.
            if (start == rDat.Length)
            {
                rDat = Ksb.CopyAdd(rDat, dat);
                EditEna();
                return;
            }
            int curLen = GetX(start);
            if (curLen == ErrorX)
            {
                return;
            }
            if ((start + curLen) > rDat.Length)
            {
                return;
            }
            // Comp checks dat.Length bytes from start, header included. A match means the same
            // header and payload, so rDat and isEditEna stay unchanged.
            if (Comp(start, dat)) //两值一样，没必要更新
            {
                return;
            }
            try
            {
                byte[] rx;
                // The new buffer is the bytes before start, then dat, then whatever followed the
                // old field. For {AA, 02, 41, 42, BB}, start 1 and dat {01, 43}, c is 4, the tail
                // is {BB}, and the result is {AA, 01, 43, BB}.
                int c = curLen + start;
                int len = rDat.Length - c;
                if (len > 0)
                {
                    rx = new byte[len];
                    Array.Copy(rDat, c, rx, 0, len);
                    curLen = start + dat.Length + len;
                    byte[] rd = new byte[curLen];
                    Array.Copy(rDat, 0, rd, 0, start);
                    Array.Copy(dat, 0, rd, start, dat.Length);
                    Array.Copy(rx, 0, rd, (start + dat.Length), len);
                    rDat = rd;
                }
                else
                {
                    // The old field ended the buffer, so nothing follows dat.
                    curLen = start + dat.Length;
                    byte[] rd = new byte[curLen];
                    Array.Copy(rDat, 0, rd, 0, start);
                    Array.Copy(dat, 0, rd, start, dat.Length);
                    rDat = rd;
                }
                EditEna();
            }
            catch (Exception)
            {
            }
        }

        public string UTF8X(int start)
        {
            try
            {
                int len = GetX(start);
                // len is the whole field size, so 1 or less means an empty field or a bad header.
                if (len == 0 || (len <= 1))
                {
                    return "";
                }
                // This local shadows the field; this.rDat names the buffer being read.
                byte[] rDat = null;
                // The header's own width decides: a one-byte header holds payloads up to 127 bytes.
                if (Ksb.WidthX(this.rDat, start) == 1)
                {
                    len--;
                    rDat = new byte[len];
                    if (this.rDat == null || (start + 1) >= this.rDat.Length)
                    {
                        return "";
                    }
                    // A payload running past the end of the buffer makes Array.Copy throw, and the
                    // catch turns that into "".
                    Array.Copy(this.rDat, (start + 1), rDat, 0, len);
                }
                else if (len < MaxX16)
                {
                    len -= 2;
                    rDat = new byte[len];
                    if (this.rDat == null || (start + 1) >= this.rDat.Length)
                    {
                        return "";
                    }
                    Array.Copy(this.rDat, (start + 2), rDat, 0, len);
                }
                return Ksb.UTF8(rDat);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Writes str as a field at start. At the end it is appended through Bytes; otherwise it
        /// replaces the existing field through BytesX. A null rDat or a start beyond the end
        /// changes nothing, and exceptions are swallowed.
        /// </summary>
        public void UTF8X(int start, string str)
        {
            try
            {
                if (rDat == null)
                {
                    return;
                }
                if (start > rDat.Length)
                {
                    return;
                }
                if (start == rDat.Length)
                {
                    Bytes(Ksb.UTF8X(str));
                    return;
                }
                BytesX(start, Ksb.UTF8X(str));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Computes the CRC over the first CommLen() bytes of rDat, as in Ksb.CRC16Comm; subclasses
        /// may override it.
        /// </summary>
        public virtual ushort CRC16()
        {
            return rDat.CRC16Comm();
        }

        /// <summary>
        /// Computes the CRC from start to the end of rDat.
        /// </summary>
        public virtual ushort CRC16(int start)
        {
            return rDat.CRC16(start);
        }
    }
}
