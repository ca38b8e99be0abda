/*
 * Provides helpers for byte-array frames: big-endian 8, 16 and 32-bit reads and writes, UTF-8
 * conversion, hex dumps, CRC-16 and additive checksums, and a length-prefixed field format. That
 * format stores a payload behind a header. Lengths below 128 use a one-byte header; longer ones
 * use a two-byte header whose first byte has its top bit set, giving a 15-bit length. SetAddX,
 * GetX, WidthX, UpdataX, SetX and DelectX build, measure, resize and remove such fields, and UTF8X
 * uses them for strings. Most readers return 0, null or a one-zero-byte array instead of throwing
 * on null or short input, and most writers silently skip a write that would not fit. The Comm
 * helpers read a frame whose byte 0 carries its length in its low seven bits.
 */
using System;
using System.Linq;
using System.Text;

namespace LibZalrovo
{
    public static class Ksb
    {
        //-------------元数据或数据-------------
        public const int MaxX8 = 128;
        public const int MaxX16 = 0x8000;
        public const int ErrorX = 0;

        /// <summary>
        /// Returns the byte as 0–255, or 0 when rd is null or start is past the end, so a real zero
        /// byte and a missing one look alike.
        /// </summary>
        public static int U8(this byte[] rd, int start)
        {
            if (rd == null || rd.Length <= start)
            {
                return 0;
            }
            return rd[start] & 0xFF;
        }

        /// <summary>
        /// Reads two bytes big-endian, so {0x12, 0x34} gives 0x1234. Returns 0 unless both bytes
        /// exist.
        /// </summary>
        public static int U16(this byte[] rd, int start)
        {
            if (rd == null || (rd.Length <= start + 1))
            {
                return 0;
            }
            return (((rd[start++] << 8) & 0xFFFF) + (rd[start] & 0xFF));
        }

        /// <summary>
        /// Writes the low 16 bits of sx big-endian at start and drops higher bits. The call does
        /// nothing if the two bytes don't fit.
        /// </summary>
        public static void U16G(this byte[] rd, int start, int sx)
        {
            if (rd == null || (rd.Length <= start + 1))
            {
                return;
            }
            rd[start++] = (byte)(sx >> 8);
            rd[start] = (byte)sx;
        }

        public static void U16G(this byte[] rd, int sx)
        {
            U16G(rd, 0, sx);
        }

        /// <summary>
        /// Reads four bytes big-endian as a signed int. Each byte is promoted to int before
        /// shifting, so {FF, FF, FF, FF} gives -1 and {00, 00, 01, 00} gives 256. Returns 0 unless
        /// all four bytes exist.
        /// </summary>
        public static int S32(this byte[] rd, int start)
        {
            if (rd == null || (rd.Length <= start + 3))
            {
                return 0;
            }
            return ((rd[start++] << 24) + (rd[start++] << 16) + (rd[start++] << 8) + rd[start]);
        }

        /// <summary>
        /// Writes the low 8 bits of sx. rd is passed by ref but never replaced, so the caller's
        /// array is changed in place, and an out-of-range start is ignored.
        /// </summary>
        public static void U8(ref byte[] rd, int start, int sx)
        {
            if (rd == null || rd.Length <= start)
            {
                return;
            }
            rd[start] = (byte)sx;
            return;
        }

        /// <summary>
        /// Performs the same big-endian 16-bit write as U16G and U16S, in the ref form that Kyb
        /// calls.
        /// </summary>
        public static void U16(ref byte[] rd, int start, int sx)
        {
            if (rd == null || (rd.Length <= start + 1))
            {
                return;
            }
            rd[start++] = (byte)(sx >> 8);
            rd[start] = (byte)sx;
        }

        public static void U16S(this byte[] rd, int start, int sx)
        {
            if (rd == null || (rd.Length <= start + 1))
            {
                return;
            }
            rd[start++] = (byte)(sx >> 8);
            rd[start] = (byte)sx;
        }

        public static void U16S(this byte[] rd, int sx)
        {
            U16S(rd, 0, sx);
        }

        /// <summary>
        /// Writes sx as four big-endian bytes. Negative values keep their two's-complement bits, so
        /// -1 writes FF FF FF FF. Nothing is written unless all four bytes fit.
        /// </summary>
        public static void S32(ref byte[] rd, int start, int sx)
        {
            if (rd == null || (rd.Length <= start + 3))
            {
                return;
            }
            rd[start++] = (byte)(sx >> 24);
            rd[start++] = (byte)(sx >> 16);
            rd[start++] = (byte)(sx >> 8);
            rd[start] = (byte)sx;
        }

        public static void S32S(this byte[] rd, int start, int sx)
        {
            if (rd == null || (rd.Length <= start + 3))
            {
                return;
            }
            rd[start++] = (byte)(sx >> 24);
            rd[start++] = (byte)(sx >> 16);
            rd[start++] = (byte)(sx >> 8);
            rd[start] = (byte)sx;
        }

        /// <summary>
        /// Copies datBytes from datStart to its end into rd at start. Returns false only for a null
        /// datBytes or a datStart outside it, which includes any empty datBytes. A null rd is
        /// replaced by just the copied tail, and start is then ignored.
        /// </summary>
        public static bool Bytes(ref byte[] rd, int start, byte[] datBytes, int datStart)
        {
            if (datBytes == null || (datStart >= datBytes.Length || datStart < 0))
            {
                return false;
            }
            int count = datBytes.Length - datStart;
            if (rd == null)
            {
                rd = new byte[count];
                Array.Copy(datBytes, datStart, rd, 0, count);
                return true;
            }
            // A start past the end is pulled back to rd.Length so the data is appended, and rd
            // grows when the data runs past its end. For example, a 4-byte rd with start 10 and 3
            // data bytes gives start 4 and a 7-byte rd.
            if (start > rd.Length)
            {
                start = rd.Length;
            }
            int length = count + start;
            if (rd.Length < (start + count))
            {
                Array.Resize(ref rd, length);
            }
            Array.Copy(datBytes, datStart, rd, start, count);
            return true;
        }

        public static bool Bytes(ref byte[] rd, int start, byte[] datBytes)
        {
            return Bytes(ref rd, start, datBytes, 0);
        }

        public static bool Bytes(ref byte[] rd, byte[] datBytes)
        {
            return Bytes(ref rd, 0, datBytes, 0);
        }

        public static void Fill(this byte[] array, byte value)
        {
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = value;
            }
        }

        /// <summary>
        /// The byte value is widened to int, so an int array can only be filled with values from 0
        /// to 255.
        /// </summary>
        public static void Fill(this int[] array, byte value)
        {
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = value;
            }
        }

        //-------------数据------------
        public static byte[] UTF8(this string str)
        {
            return str == null ? null : Encoding.UTF8.GetBytes(str);
        }

        /// <summary>
        /// Decodes all of rd as UTF-8; a null array gives null rather than "".
        /// </summary>
        public static string UTF8(this byte[] rd)
        {
            if (rd == null)
            {
                return null;
            }
            try
            {
                return Encoding.UTF8.GetString(rd);
            }
            catch (DecoderFallbackException)
            {
                return null;
            }
        }

        /// <summary>
        /// Copies the tail from start and decodes it. A start at or past the end gives null rather
        /// than "".
        /// </summary>
        public static string UTF8(this byte[] rd, int start)
        {
            if (rd == null || start >= rd.Length)
            {
                return null;
            }
            byte[] rDat = new byte[rd.Length - start];
            Array.Copy(rd, start, rDat, 0, rd.Length - start);
            return UTF8(rDat);
        }

        /// <summary>
        /// Decodes exactly len bytes from start, and gives null when that range runs past rd.
        /// </summary>
        public static string UTF8(this byte[] rd, int start, int len)
        {
            if (rd == null || start + len > rd.Length)
            {
                return null;
            }
            byte[] rDat = new byte[len];
            Array.Copy(rd, start, rDat, 0, len);
            return UTF8(rDat);
        }

        /// <summary>
        /// Formats up to 16 bytes from start as uppercase hex, with "- " before bytes 4, 8 and 12.
        /// Because i stays below stop, every byte including the last is followed by a space, so
        /// {01, 02, 03, 04, 05} gives "01 02 03 04 - 05 ". A null or empty array, or a start past
        /// the end, gives null.
        /// </summary>
        public static string StrHexLineNX(this byte[] rd, int start)
        {
            if (rd == null || rd.Length == 0)
            {
                return null;
            }
            if (start >= rd.Length)
            {
                return null;
            }
            StringBuilder str = new StringBuilder();
            int stop = Math.Min(16, rd.Length - start);
            for (int i = 0; i < stop; i++)
            {
                if (i % 4 == 0 && i != 0)
                {
                    str.Append("- "); // 每4字节在行首添加 -,只是为了方便查看啊
                }
                str.Append(rd[start++].ToString("X2")); // 每字节用2个HEX数表示
                if (i != stop)
                {
                    str.Append(" "); // 字节之间用空格分开
                }
            }
            //**因为本设备每个命令长度不会超过16字节,所以这里不分割16字节一行的问题了
            return str.ToString();
        }

        /// <summary>
        /// 按Offset开始将数据按每行16字节循环后显示
        /// </summary>
        /// <param name="rd"></param>
        /// <returns></returns>
        public static string StrComm(this byte[] rd, int Offset)
        {
            if (rd == null)
            {
                return null;
            }
            int length = rd.Length;
            // Here the result is one line with no address. If Offset is at or past the end, the
            // null line plus the newline leaves just a newline.
            if ((length - Offset) <= 16) // 先将小于等于16字节的处理了
            {
                return (rd.StrHexLineNX(Offset) + Environment.NewLine);
            }
            StringBuilder str = new StringBuilder();
            // Longer data gets one line per 16 bytes, each prefixed with its absolute index as
            // four hex digits. For example, 40 bytes from Offset 0 give lines at 0000, 0010 and
            // 0020, and the last line holds 8 bytes.
            for (int i = Offset; i < length; i += 16)
            {
                str.Append((string.Format("{0:X4}  ", i))); // 起始位置值
                str.Append(rd.StrHexLineNX(i) + Environment.NewLine); //每次执行都附带换行
            }
            return str.ToString();
        }

        public static string StrComm(this byte[] rd)
        {
            return rd.StrComm(0);
        }

        /// <summary>
        /// Uses the same line format as StrHexLineNX and serves StrData.
        /// </summary>
        private static string StrHexLineData(this byte[] rd, int start)
        {
            if (rd == null || rd.Length == 0 || start >= rd.Length)
            {
                return null;
            }
            StringBuilder str = new StringBuilder();
            int stop = Math.Min(16, rd.Length - start);
            for (int i = 0; i < stop; i++)
            {
                if (i % 4 == 0 && i != 0)
                {
                    str.Append("- "); // 每4字节在行首添加 -,只是为了方便查看啊
                }
                str.Append(rd[start++].ToString("X2")); // 每字节用2个HEX数表示
                if (i != stop)
                {
                    str.Append(" "); // 字节之间用空格分开
                }
            }
            return str.ToString();
        }

        public static string StrData(this byte[] rd, int Offset)
        {
            if (rd == null)
            {
                return null;
            }
            int length = rd.Length;
            // Up to 16 bytes come back as one line with neither an address nor a trailing newline,
            // and an empty array gives null.
            if (length <= 16) // 先将小于等于16字节的处理了
            {
                return (rd.StrHexLineData(0));
            }
            StringBuilder str = new StringBuilder();
            for (int i = 0; i < length; i += 16)
            {
                str.Append((string.Format("{0:X4}  ", i + Offset))); // 起始位置值
                str.Append(rd.StrHexLineData(i) + Environment.NewLine); //每次执行都附带换行
            }
            return str.ToString();
        }

        /// <summary>
        /// Returns the header width of the field at start: 1 when the byte is below 128, 2 when its
        /// top bit is set, and ErrorX for null input or a start past the end.
        /// </summary>
        public static int WidthX(this byte[] rd, int start)
        {
            if (rd == null)
            {
                return ErrorX;
            }
            if (start >= rd.Length)
            {
                return ErrorX;
            }
            return rd[start] < MaxX8 ? 1 : 2;
        }

        /// <summary>
        /// Reads rd[0] with no length check, so rd must hold at least one byte.
        /// </summary>
        public static int WidthX(this byte[] rd)
        {
            if (rd == null)
            {
                return ErrorX;
            }
            return rd[0] < MaxX8 ? 1 : 2;
        }

        /// <summary>
        /// Returns the header width a payload of length x needs: 127 gives 1 and 128 gives 2.
        /// </summary>
        public static int WidthX(this int x)
        {
            return x < MaxX8 ? 1 : 2;
        }

        /// <summary>
        /// Turns a length into the value its header bytes read as big-endian. Below 128 that is the
        /// length itself; otherwise bit 15 is set, so 300 (0x012C) becomes 0x812C, matching the
        /// header bytes 81 2C that SetAddX writes.
        /// </summary>
        public static int GetX(this int x)
        {
            if (x < MaxX8)
            {
                return x;
            }
            return (x | MaxX16); //这种方式主要是为了返回的数据和实际数据直观对应
        }

        /// <summary>
        /// Returns the header width for a payload of rd.Length bytes; rd must not be null.
        /// </summary>
        public static int WidthNoX(this byte[] rd)
        {
            return rd.Length < MaxX8 ? 1 : 2;
        }

        /// <summary>
        /// Builds the 256-entry table for an MSB-first CRC-16. Each entry starts as its index
        /// shifted into the top of 16 bits, then goes through eight shift steps, XORing in the
        /// polynomial whenever bit 15 falls out.
        /// </summary>
        private static ushort[] GenerateCrcTable(ushort polynomial)
        {
            ushort[] table = new ushort[256];
            for (int i = 0; i < 256; i++)
            {
                ushort value = (ushort)(i << 8);
                for (int j = 0; j < 8; ++j)
                {
                    if ((value & MaxX16) != 0)
                    {
                        value = (ushort)((value << 1) ^ polynomial);
                    }
                    else
                    {
                        value <<= 1;
                    }
                }
                table[i] = value;
            }
            return table;
        }

        /// <summary>
        /// Polynomial 0x1021 with start value 0xFFFF, no reflection and no final XOR is the
        /// CRC-16/CCITT-FALSE parameter set.
        /// </summary>
        private const ushort Polynomial = 0x1021;
        private const ushort InitialValue = 0xFFFF;
        /// <summary>
        /// The table is built once by the static initialiser; Polynomial is a constant, so it is
        /// already available then.
        /// </summary>
        private static readonly ushort[] CrcTable = GenerateCrcTable(Polynomial);

        /// <summary>
        /// Processes one byte per step by indexing the table with the high byte of crc XOR the data
        /// byte. A null array, or an empty or negative range, gives 0xFFFF.
        /// </summary>
        public static ushort CRC16(this byte[] data, int start, int len)
        {
            if (data == null)
            {
                return InitialValue;
            }
            ushort crc = InitialValue;
            // The end is clamped to data.Length, so 10 bytes with start 4 and len 100 cover bytes
            // 4 to 9.
            len = Math.Min(len + start, data.Length);
            while (start < len)
            {
                crc = (ushort)((crc << 8) ^ CrcTable[((crc >> 8) ^ data[start++]) & 0xff]);
            }
            return crc;
        }

        public static ushort CRC16(this byte[] data, int start)
        {
            if (data == null)
            {
                return InitialValue;
            }
            return CRC16(data, start, data.Length - start);
        }

        /// <summary>
        /// Checks a frame that stores, big-endian in bytes 2 and 3, the CRC of everything from byte
        /// 4 on; CRC4 writes that layout. A frame under 4 bytes fails, since its CRC comes out as
        /// 0xFFFF while U16 returns 0.
        /// </summary>
        public static bool CRC16Check4(this byte[] data)
        {
            if (data == null)
            {
                return false;
            }
            ushort crc = CRC16(data, 4, data.Length - 4);
            int i = U16(data, 2);
            return crc == i;
        }

        /// <summary>
        /// Computes the CRC over the first CommLen() bytes, that is, the low seven bits of byte 0.
        /// data must hold at least one byte.
        /// </summary>
        public static ushort CRC16Comm(this byte[] data)
        {
            if (data == null)
            {
                return InitialValue;
            }
            return CRC16(data, 0, data.CommLen());
        }

        /// <summary>
        /// Stores the CRC of bytes 4 onward big-endian into bytes 2 and 3, the layout CRC16Check4
        /// checks. data must not be null, and arrays shorter than 4 bytes are left unchanged.
        /// </summary>
        public static void CRC4(this byte[] data)
        {
            if (data.Length < 4)
            {
                return;
            }
            ushort crc = CRC16(data, 4);
            U16S(data, 2, crc);
        }



        /// <summary>
        /// Sets the last byte to the low 8 bits of the sum of bytes 2 through Length-2, leaving out
        /// bytes 0 and 1. For {AA, 55, 01, 02, 03, ??} the sum is 6, so the last byte becomes 06.
        /// Only lengths 4 to 63 are handled; other arrays return false untouched.
        /// </summary>
        public static bool Sum(ref byte[] rd)
        {
            if (rd == null || (rd.Length < 4 || rd.Length > 63))
            {
                return false;
            }
            int start = rd.Length - 1;
            int sum = rd[2];
            for (int i = 3; i < start; i++)
            {
                sum += rd[i];
            }
            rd[start] = (byte)sum;
            return true;
        }

        /// <summary>
        /// Recomputes the same sum as Sum and compares it with the last byte. Any length outside 4
        /// to 63 fails.
        /// </summary>
        public static bool SumCheck(this byte[] rd)
        {
            if (rd == null || (rd.Length < 4 || rd.Length > 63))
            {
                return false;
            }
            int start = rd.Length - 1;
            int sum = rd[2];
            for (int i = 3; i < start; i++)
            {
                sum += rd[i];
            }
            return rd[start] == (byte)sum;
        }

        /// <summary>
        /// Returns a new array holding length bytes from start. An invalid range gives NullX(), a
        /// single zero byte, rather than null.
        /// </summary>
        public static byte[] Copy(this byte[] rd, int start, int length)
        {
            if (rd == null || (start < 0 || length <= 0) || start + length > rd.Length)
            {
                return NullX();
            }
            byte[] rDat = new byte[length];
            Array.Copy(rd, start, rDat, 0, length);
            return rDat;
        }

        /// <summary>
        /// Copies from start to the end. A start at or past the end makes the length zero or less,
        /// so it also gives NullX().
        /// </summary>
        public static byte[] Copy(this byte[] rd, int start)
        {
            if (rd == null)
            {
                return null;
            }
            return Copy(rd, start, rd.Length - start);
        }

        public static byte[] Copy(this byte[] rd)
        {
            if (rd == null)
            {
                return null;
            }
            byte[] rDat = new byte[rd.Length];
            Array.Copy(rd, 0, rDat, 0, rDat.Length);
            return rDat;
        }

        /// <summary>
        /// Copies the whole field at start, header included, because GetX counts the header: {02,
        /// 41, 42, 99} from 0 gives {02, 41, 42}. A bad header gives null, and a field running past
        /// the end gives Copy's one-zero-byte array.
        /// </summary>
        public static byte[] CopyX(this byte[] rd, int start)
        {
            int len = GetX(rd, start);
            if (len <= 0)
            {
                return null;
            }
            return Copy(rd, start, len);
        }

        /// <summary>
        /// Appends rd to rs. Array.Resize allocates a new array, so callers must use the return
        /// value. A null rd returns rs itself, and a null rs returns a copy of rd.
        /// </summary>
        public static byte[] CopyAdd(this byte[] rs, byte[] rd)
        {
            if (rd == null)
            {
                return rs;
            }
            if (rs == null)
            {
                return Copy(rd);
            }
            int oldLen = rs.Length;
            Array.Resize(ref rs, oldLen + rd.Length);
            Array.Copy(rd, 0, rs, oldLen, rd.Length);
            return rs;
        }

        /// <summary>
        /// Returns everything from byte 3 on, where CommP reads. An array of 3 bytes or fewer gives
        /// NullX().
        /// </summary>
        public static byte[] CopyPara(this byte[] rd)
        {
            if (rd == null)
            {
                return null;
            }
            return Copy(rd, 3);
        }

        /// <summary>
        /// Decodes the bytes from index 3 onward as UTF-8. A null array, or one of 3 bytes or
        /// fewer, gives null.
        /// </summary>
        public static string CopyRevStr(this byte[] rd)
        {
            byte[] para = rd?.Length > 3 ? Copy(rd, 3) : null;
            if (para == null)
            {
                return null;
            }
            return Encoding.UTF8.GetString(para);
        }

        //用于把固定数据作为可变数据使用,给数据加上有效长度
        private static byte[] SetAddX(byte[] dat)
        {
            // A null payload becomes an empty field, which is a single zero header byte.
            if (dat == null)
            {
                return new byte[1];
            }
            byte[] rDat;
            // Payloads below 128 bytes get one header byte holding the length, so 3 bytes become
            // {03, a, b, c}. Longer payloads get two bytes with bit 7 of the first as a flag: 300
            // bytes get 0x81 (1 + 0x80) and 0x2C (300 % 256). The two-byte form holds lengths up
            // to 0x7FFF.
            if (dat.Length < MaxX8)
            {
                rDat = new byte[dat.Length + 1];
                Array.Copy(dat, 0, rDat, 1, dat.Length);
                rDat[0] = (byte)dat.Length;
            }
            else
            {
                rDat = new byte[dat.Length + 2];
                Array.Copy(dat, 0, rDat, 2, dat.Length);
                rDat[0] = (byte)((dat.Length / 0x100) + 0x80);
                rDat[1] = (byte)(dat.Length % 0x100);
            }
            return rDat;
        }

        /// <summary>
        /// Returns an empty length-prefixed field, which is one header byte of 0.
        /// </summary>
        public static byte[] NullX()
        {
            return new byte[1];
        }

        public static byte Null()
        {
            return 0x00;
        }

        /// <summary>
        /// Returns the total size of the field at start, header included. A one-byte header 05
        /// gives 6, and a two-byte header 81 2C gives 0x012C + 2 = 302. A one-byte header always
        /// yields at least 1, so a 0 result only means null input, a start past the end, or a
        /// two-byte header cut off by the array's end.
        /// </summary>
        public static int GetX(this byte[] rd, int start)
        {
            if (rd == null || start >= rd.Length)
            {
                return 0;
            }
            int dat = rd[start] & 0x7F;
            if ((rd[start] & MaxX8) == 0)
            {
                return (dat + 1);
            }
            if (start + 1 >= rd.Length)
            {
                return ErrorX;
            }
            dat = (dat << 8) + (rd[start + 1] & 0xFF);
            return (dat + 2);
        }

        public static int GetX(this byte[] rd)
        {
            return GetX(rd, 0);
        }

        /// <summary>
        /// Treats the whole array as one field and recomputes its payload size from the current
        /// header width. It then rewrites the header, moving to a new array when the width must
        /// change. For {00} followed by 200 payload bytes, y is 1 and x is 200, so a byte is
        /// inserted at the front and the header becomes 80 C8. rDat must hold at least one byte.
        /// </summary>
        public static void UpdataX(ref byte[] rDat)
        {
            if (rDat == null)
            {
                return;
            }
            int y = WidthX(rDat);
            int x = rDat.Length - y;
            // Growing shifts the whole old array right by one; the old header byte ends up at
            // index 1 and is overwritten below.
            if (y == 1 && x >= MaxX8)
            {
                byte[] rDx = new byte[rDat.Length + 1];
                Array.Copy(rDat, 0, rDx, 1, rDat.Length);
                rDat = rDx;
            }
            else if (y == 2 && x < MaxX8)
            {
                // Shrinking drops byte 0, so the second header byte moves to index 0 and is
                // overwritten next.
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
        /// Removes the field at start and closes the gap. For {AA, 02, 41, 42, BB} and start 1, len
        /// is 3, BB moves to index 1, and the array is cut to {AA, BB}. A null rd, a bad header or
        /// a field running past the end returns false with rd unchanged.
        /// </summary>
        public static bool DelectX(ref byte[] rd, int start)
        {
            int len = GetX(rd, start);
            if (len == ErrorX || (start + len) > rd.Length)
            {
                return false;
            }
            int count = rd.Length - start - len;
            // A field that runs to the end of the array leaves count at 0 and is cut off.
            if (count < 0)
            {
                return false;
            }
            byte[] rx = new byte[count];
            Array.Copy(rd, start + len, rx, 0, count);
            Array.Copy(rx, 0, rd, start, count);
            Array.Resize(ref rd, rd.Length - len);
            return true;
        }

        /// <summary>
        /// Writes the header in place without resizing, choosing its width from the total length.
        /// Below 128 bytes the header is one byte holding Length-1; otherwise it is two bytes
        /// holding Length-2, so a 128-byte array gets header 80 7E. The caller must have reserved
        /// the matching number of header bytes, since unlike UpdataX nothing is inserted or
        /// removed.
        /// </summary>
        public static void SetX(this byte[] rDat)
        {
            if (rDat == null)
            {
                return;
            }
            if (rDat.Length < MaxX8)
            {
                rDat[0] = (byte)(rDat.Length - 1);
                return;
            }
            int a = rDat.Length - 2;
            rDat[0] = (byte)(0x80 | (a >> 8));
            rDat[1] = (byte)(a & 0xFF);
        }

        /// <summary>
        /// Encodes str and prefixes its header. Both null and "" become the single zero byte of an
        /// empty field.
        /// </summary>
        public static byte[] UTF8X(this string str)
        {
            if (str == null)
            {
                return NullX();
            }
            return SetAddX(UTF8(str));
        }

        /// <summary>
        /// Returns the payload of the field at start, decoded as UTF-8 after skipping the header's
        /// one or two bytes. A null array gives "" rather than null.
        /// </summary>
        public static string UTF8X(this byte[] rDat, int start)
        {
            if (rDat == null)
            {
                return "";
            }
            int w = WidthX(rDat, start);
            // GetX minus WidthX is the payload size: header 03 gives 4 - 1 = 3, while a truncated
            // two-byte header gives 0 - 2.
            int len = GetX(rDat, start) - w;
            // An empty field or a corrupt header leaves no payload, which decodes to "".
            if (len <= 0)
            {
                return "";
            }
            byte[] rd = rDat.Copy(start + w, len);
            if (rd == null)
            {
                return "";
            }
            return rd.UTF8() ?? "";
        }

        public static string UTF8X(this byte[] rd)
        {
            return UTF8X(rd, 0);
        }

        /// <summary>
        /// Returns true only when d matches s from start to its end byte for byte, so the lengths
        /// must agree exactly. For example, d {1, 2} matches s {9, 1, 2} from 1, but not s {9, 1,
        /// 2, 3}.
        /// </summary>
        public static bool Equa(this byte[] d, byte[] s, int start)
        {
            if (d == null || s == null || d.Length != (s.Length - start))
            {
                return false;
            }
            for (int i = 0; i < d.Length; i++)
            {
                if (d[i] != s[start++])
                {
                    return false;
                }
            }
            return true;
        }
        //--- string ------------
        //截取字符串
        public static String StrLimit(this String str, int max)
        {
            if(str == null || max <= 0)
            {
                return "";
            }
            // Any max from 1 to 3 gives "..." even for a string that would fit.
            if (max <= 3)
        {
                return "...";
            }
            // A string that fits max whole is kept as it is.
            if (str.Sum(a => (a > 127) ? 2 : 1) <= max)
            {
                return str;
            }
            // Reserves three width units for "...", counting each char above 127 as 2. "abcdefgh"
            // with max 6 keeps "abc" and gives "abc...". A two-unit char that would cross the
            // limit is dropped whole.
            max -= 3;
            //计算字符串长度，注意汉字占用两字节
            int len = 0;
            int end = 0;
            foreach (char a in str)
            {
                int l = (a > 127) ? 2 : 1;
                if (len + l > max)
                {
                    return str.Substring(0, end) + "...";
                }
                len += l;
                end++;
            }
            return str;
        }

        /// <summary>
        /// Parses hex digits without a 0x prefix, since HexNumber does not accept one, and caps
        /// results above 0xFFFF at 0xFFFF. num stays 0 on failure.
        /// </summary>
        public static bool IntOfHex(string hexStr, out int num)
        {
            num = 0;
            if (string.IsNullOrEmpty(hexStr))
            {
                return false;
            }
            if (int.TryParse(hexStr, System.Globalization.NumberStyles.HexNumber, null, out int i))
            {
                num = Math.Min(0xFFFF, i);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Performs the same hex parse without the cap, returning -1 for null, empty or unparsable
        /// text.
        /// </summary>
        public static int UIntOfHex(this string hexStr)
        {
            if (string.IsNullOrEmpty(hexStr))
            {
                return -1;
            }
            if (int.TryParse(hexStr, System.Globalization.NumberStyles.HexNumber, null, out int i))
            {
                return i;
            }
            return -1;
        }

        /// <summary>
        /// Prefixes the local time in brackets, preceded by CRLF, so each entry starts a new log
        /// line. A null str gives just the stamp.
        /// </summary>
        public static string TimeEnter(this string str)
        {
            if (str == null)
            {
                return string.Format("\r\n[{0:HH:mm:ss}]", DateTime.Now);
            }
            return string.Format("\r\n[{0:HH:mm:ss}]{1}", DateTime.Now, str);
        }

        /// <summary>
        /// Adds the same time stamp without the leading line break.
        /// </summary>
        public static string Time(this string str)
        {
            if (str == null)
            {
                return string.Format("[{0:HH:mm:ss}]", DateTime.Now);
            }
            return string.Format("[{0:HH:mm:ss}]{1}", DateTime.Now, str);
        }

        /// <summary>
        /// Splits a count of seconds into hours, minutes and seconds. Hours are not wrapped at 24,
        /// so 3725 gives 01:02:05 and 90000 gives 25:00:00.
        /// </summary>
        public static string TimeHMS(this int num)
        {
            return (string.Format("{0:00}", num / 3600) + ":" +
                    string.Format("{0:00}", num % 3600 / 60) + ":" +
                    string.Format("{0:00}", num % 60));
        }

        /// <summary>
        /// Each of these three returns one two-digit part of the TimeHMS split.
        /// </summary>
        public static string TimeHH(this int tim)
        {
            return string.Format("{0:00}", tim / 3600);
        }

        public static string TimeMM(this int tim)
        {
            return string.Format("{0:00}", tim % 3600 / 60);
        }

        public static string TimeSS(this int tim)
        {
            return string.Format("{0:00}", tim % 60);
        }

        //分级条目
        public static int CommLen(this byte[] rd)
        {
            // Reads the frame length from the low seven bits of byte 0, ignoring bit 7; CRC16Comm
            // uses it. None of the Comm readers check length, so the frame must reach the byte
            // being read.
            return rd[0] & 0x7F;
        }

        public static int CommM(this byte[] rd)
        {
            return rd[1];
        }
        public static int CommS(this byte[] rd)
        {
            return rd[2];
        }

        public static int CommP(this byte[] rd)
        {
            return rd[3];
        }
    }
}
