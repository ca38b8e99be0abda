/*
 * Static extension helpers over byte arrays: big-endian reads and writes of 8-, 16- and 32-bit
 * values, a length prefix of one or two bytes for variable-length items, CRC-16 (polynomial
 * 0x1021, start 0xFFFF) and an 8-bit additive sum, copy helpers, hex dumps, and string and time
 * formatting. Readers return ErrorX and writers do nothing when the offset does not fit. Command
 * frames carry a length in the low 7 bits of byte 0 and fields in bytes 1 to 3. CRC4 stores the
 * CRC of bytes 4 onward into bytes 2 and 3, and CRC16Check4 recomputes it and compares.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LibZalrovo
{
    /// <summary>
    /// 字节数组的解析、变长编码、校验及格式化工具
    /// </summary>
    public static class Ksb
    {
        /// <summary>
        /// Payload lengths below 128 fit in a one-byte prefix whose high bit is clear; from 128 up,
        /// the prefix takes two bytes and sets that bit.
        /// </summary>
        public const int MaxX8 = 128;
        /// <summary>
        /// 0x8000 is the flag bit of a two-byte prefix read as one 16-bit value; GetX(int) ORs it
        /// in.
        /// </summary>
        public const int MaxX16 = 32768;
        /// <summary>
        /// Readers return this on null or out-of-range input, so a result of 0 may also mean the
        /// read failed.
        /// </summary>
        public const int ErrorX = 0;
        /// <summary>
        /// Together with InitialValue 0xFFFF, this gives the MSB-first CCITT CRC-16 that
        /// GenerateCrcTable and CRC16 compute.
        /// </summary>
        private const ushort Polynomial = 0x1021;
        private const ushort InitialValue = 0xFFFF;

        #region --- 解析 ---

        /// <summary>
        /// 返回byte
        /// </summary>    
        public static int U8(this byte[] rd, int start) {
            if (rd == null || rd.Length <= start)
                return ErrorX;
            return rd[start] & 0xFF;
        }
        /// <summary>
        /// 返回数值
        /// </summary> 
        public static int U16(this byte[] rd, int start) {
            if (rd == null || rd.Length <= (start + 1))
                return ErrorX;
            // Big-endian: the byte at start is the high byte. Bytes 0x12 0x34 give 0x1234 = 4660.
            return (((rd[start++] << 8) & 0xFFFF) + (rd[start] & 0xFF));
        }

        /// <summary>
        /// Writes the low 16 bits of sx big-endian at start and ignores higher bits; nothing is
        /// written if two bytes do not fit.
        /// </summary>
        public static void U16G(this byte[] rd, int start, int sx) {
            if (rd == null || rd.Length <= (start + 1))
                return;
            rd[start++] = (byte)(sx >> 8);
            rd[start] = (byte)sx;
        }

        public static void U16G(this byte[] rd, int sx) => U16G(rd, 0, sx);
        /// <summary>
        /// 返回数值
        /// </summary> 
        public static int S32(this byte[] rd, int start) {
            if (rd == null || rd.Length <= (start + 3))
                return ErrorX;
            // Signed big-endian read. Because byte 0 is shifted into the sign bit, FF FF FF FE
            // gives -65536 + 65280 + 254 = -2.
            return (((rd[start++] << 24) + (rd[start++] << 16) + (rd[start++] << 8) + rd[start]));
        }
        public static void U8(ref byte[] rd, int start, int sx) {
            if (rd == null || rd.Length <= start)
                return;
            rd[start] = (byte)sx;
        }
        /// <summary>
        /// Writes the low 16 bits big-endian. The array is passed by ref but never replaced.
        /// </summary>
        public static void U16(ref byte[] rd, int start, int sx) {
            if (rd == null || rd.Length <= (start + 1))
                return;
            rd[start++] = (byte)(sx >> 8);
            rd[start] = (byte)sx;
        }

        /// <summary>
        /// Writes the same bytes as U16G and the ref U16, as an extension method.
        /// </summary>
        public static void U16S(this byte[] rd, int start, int sx) {
            if (rd == null || rd.Length <= (start + 1))
                return;
            rd[start++] = (byte)(sx >> 8);
            rd[start] = (byte)sx;
        }
        public static void U16S(this byte[] rd, int sx) => U16S(rd, 0, sx);
        /// <summary>
        /// Writes all four bytes, high first, so -2 becomes FF FF FF FE, which S32(rd, start) reads
        /// back as -2.
        /// </summary>
        public static void S32(ref byte[] rd, int start, int sx) {
            if (rd == null || rd.Length <= (start + 3))
                return;
            rd[start++] = (byte)(sx >> 24);
            rd[start++] = (byte)(sx >> 16);
            rd[start++] = (byte)(sx >> 8);
            rd[start] = (byte)sx;
        }
        public static void S32S(this byte[] rd, int start, int sx) {
            if (rd == null || rd.Length <= (start + 3))
                return;
            rd[start++] = (byte)(sx >> 24);
            rd[start++] = (byte)(sx >> 16);
            rd[start++] = (byte)(sx >> 8);
            rd[start] = (byte)sx;
        }
        /// <summary>
        /// Copies datBytes from datStart to its end into rd at start. rd grows when too short, and
        /// bytes past the copied range are kept. A null rd becomes a new array holding only the
        /// copied data.
        /// </summary>
        public static bool Bytes(ref byte[] rd, int start, byte[] datBytes, int datStart) {
            if (datBytes == null || datStart >= datBytes.Length || datStart < 0)
                return false;

            int datSize = datBytes.Length - datStart;
            if (rd == null) {
                rd = new byte[datSize];
                Array.Copy(datBytes, datStart, rd, 0, datSize);
                return true;
            }

            // A start beyond the end is clamped to the end, turning the write into an append. With
            // rd of 4 bytes, start 6 and 3 data bytes, start becomes 4 and rd grows to 7.
            if (start > rd.Length) {
                start = rd.Length;
            }
            int newSize = datSize + start;

            // 扩展rd数组的大小
            if (rd.Length < start + datSize) {
                // Array.Resize puts a new array in rd; the ref parameter is what lets the caller
                // see it.
                Array.Resize(ref rd, newSize);
            }
            Array.Copy(datBytes, datStart, rd, start, datSize);

            return true;
        }
        public static bool Bytes(ref byte[] rd, int start, byte[] datBytes)
            => Bytes(ref rd, start, datBytes, 0);
        public static bool Bytes(ref byte[] rd, byte[] datBytes)
            => Bytes(ref rd, 0, datBytes, 0);

        public static void Fill(this byte[] array, byte value) {
            for (int i = 0; i < array.Length; i++) {
                array[i] = value;
            }
        }

        /// <summary>
        /// Each byte value widens to int, so every element ends up between 0 and 255.
        /// </summary>
        public static void Fill(this int[] array, byte value) {
            for (int i = 0; i < array.Length; i++) {
                array[i] = value;
            }
        }

        /// <summary> 
        /// 将字符串编码为utf-8格式的byte数组 
        /// </summary> 
        public static byte[] UTF8(this string str) {
            if (str == null)
                return null;
            return Encoding.UTF8.GetBytes(str);
        }
        /// <summary>
        /// 将utf-8格式的byte数组 转换成字符串
        /// </summary> 
        public static string UTF8(this byte[] rd) {
            if (rd == null)
                return null;
            try { return Encoding.UTF8.GetString(rd); }
            catch (DecoderFallbackException) { return null; }
        }

        /// <summary>
        /// Decodes from start to the end of the array; a start at or past the end gives null.
        /// </summary>
        public static string UTF8(this byte[] rd, int start) {
            if (rd == null || start >= rd.Length)
                return null;
            byte[] utfLen = new byte[rd.Length - start];
            Array.Copy(rd, start, utfLen, 0, rd.Length - start);
            return UTF8(utfLen);
        }

        /// <summary>
        /// Decodes exactly len bytes; if start + len runs past the end, the result is null rather
        /// than a shorter string.
        /// </summary>
        public static string UTF8(this byte[] rd, int start, int len) {
            if (rd == null || start + len > rd.Length)
                return null;
            byte[] utfLen = new byte[len];
            Array.Copy(rd, start, utfLen, 0, len);
            return UTF8(utfLen);
        }

        /// <summary> 
        /// 将byte[]转换成字符串与普通字符不一样
        /// </summary> 
        public static string StrHexLineNX(this byte[] rd, int start) {
            if ((rd == null) || (rd.Length == 0))
                return null;
            if (start >= rd.Length)
                return null;
            StringBuilder tmpStr = new StringBuilder();
            // 分行显示 
            int len = Math.Min(16, rd.Length - start);

            for (int i = 0; i < len; i++) {
                if (i % 4 == 0 && i != 0) {
                    tmpStr.Append("- ");
                }
                tmpStr.Append(rd[start++].ToString("X2"));

                if (i != len) {
                    tmpStr.Append(" ");
                }
            }
            return tmpStr.ToString();

        }

        public static string StrComm(this byte[] rd, int Offset) {
            if (rd == null)
                return null;
            int len = rd.Length;
            if (len - Offset <= 16)
                return rd.StrHexLineNX(Offset) + Environment.NewLine;
            StringBuilder tmpStr = new StringBuilder();
            // 分行显示 
            for (int start = Offset; start < len; start += 16) {
                tmpStr.Append(string.Format("{0:X4}  ", start));
                tmpStr.Append(rd.StrHexLineNX(start) + Environment.NewLine);
            }
            return tmpStr.ToString();
        }
        public static string StrComm(this byte[] rd)
            => StrComm(rd, 0);

        /// <summary> 
        ///   将byte[]从某处开始转换成字符串 
        /// </summary> 
        static string StrHexLineData(this byte[] rd, int start) {
            if ((rd == null) || (rd.Length == 0) || (start >= rd.Length))
                return null;
            StringBuilder tmpStr = new StringBuilder();
            // 分行显示 
            int len = Math.Min(16, rd.Length - start);

            for (int i = 0; i < len; i++) {
                if (i % 4 == 0 && i != 0) {
                    tmpStr.Append("- ");
                }
                tmpStr.Append(rd[start++].ToString("X2"));

                if (i != len) {
                    tmpStr.Append(" ");
                }
            }
            return tmpStr.ToString();

        }
        /// <summary> 
        /// 将byte[]转换成字符串
        /// </summary> 
        public static string StrData(this byte[] rd, int Offset) {
            if (rd == null)
                return null;

            // 一行直接显示 
            int len = rd.Length;
            if (len <= 16)
                return StrHexLineData(rd, 0);

            // 分行显示 
            StringBuilder tmpStr = new StringBuilder();
            for (int start = 0; start < len; start += 16) {
                tmpStr.Append(string.Format("{0:X4}  ", start + Offset));
                tmpStr.Append(StrHexLineData(rd, start) + Environment.NewLine);
            }
            return tmpStr.ToString();
        }

        #endregion

        #region --- 变长编码解析 ---

        /// <summary>
        /// 获取变长编码的宽度，这种数据有三类，第一类0~127,超过128则增加一个256位，形成0x80~0x7FFF，最大32767也就是04FD+宽度64K的数据
        /// </summary> 
        public static int WidthX(this byte[] rd, int start) {
            if (rd == null)
                return ErrorX;
            if (start >= rd.Length)
                return ErrorX;
            if (rd[start] < MaxX8)
                return 1;
            return 2;
        }


        /// <summary>
        /// Same as WidthX(rd, start) at index 0.
        /// </summary>
        public static int WidthX(this byte[] rd) {
            if (rd == null)
                return ErrorX;
            // 如果前128个，则只有一个字节
            if (rd[0] < MaxX8)
                return 1;
            return 2;
        }


        /// <summary>
        /// Width a prefix needs for a payload length x.
        /// </summary>
        public static int WidthX(this int x) {
            if (x < MaxX8)
                return 1;
            return 2;
        }

        /// <summary>
        /// Lengths below 128 are returned unchanged. Larger ones get bit 15 set, giving the prefix
        /// as a 16-bit value: 300 = 0x12C becomes 0x812C.
        /// </summary>
        public static int GetX(this int x) {
            if (x < MaxX8) {
                return x;
            }
            return x | MaxX16;
        }

        /// <summary>
        /// Width of the prefix that rd's length as a payload would need.
        /// </summary>
        public static int WidthNoX(this byte[] rd) {
            if (rd.Length < MaxX8)
                return 1;
            return 2;
        }

        /// <summary>
        /// A single zero byte, the encoding of an empty payload.
        /// </summary>
        public static byte[] NullX() {
            return new byte[1];
        }
        public static byte Null() => 0;
        /// <summary>
        /// 获取变长编码的长度，这种数据有三类，第一类0~127,超过128则增加一个256位，形成0x80~0x7FFF，最大32767是04FD+宽度64K的数据
        /// </summary> 
        public static int GetX(this byte[] rd, int start) {
            if (rd == null || start >= rd.Length)
                return ErrorX;
            int len = rd[start] & 127;
            if ((rd[start] & MaxX8) == 0) {
                return len + 1;
            }
            // A two-byte prefix whose second byte is missing gives ErrorX.
            if (start + 1 >= rd.Length)
                return ErrorX;
            len = (len << 8) + (rd[start + 1] & 0xFF);
            return len + 2;
        }

        /// <summary>
        /// 获取变长编码的长度，这种数据有三类，第一类0~127,超过128则增加一个256位，形成0x80~0x7FFF，最大32767是04FD+宽度64K的数据
        /// </summary> 
        public static int GetX(this byte[] rd) => GetX(rd, 0);

        /// <summary>
        /// 更新变长编码的数据，增加或减少头部标志
        /// </summary> 
        public static void UpdataX(ref byte[] rDat) {
            if (rDat == null)
                return;

            int srcX = WidthX(rDat);
            // The payload length is taken from the old prefix width, before any resizing, and
            // stays the value written back.
            int datLen = rDat.Length - srcX;

            if (srcX == 1 && datLen >= MaxX8) {
                byte[] tem = new byte[rDat.Length + 1];
                Array.Copy(rDat, 0, tem, 1, rDat.Length);
                rDat = tem;
            }
            else if (srcX == 2 && datLen < MaxX8) {
                byte[] tem = new byte[rDat.Length - 1];
                Array.Copy(rDat, 1, tem, 0, tem.Length);
                rDat = tem;
            }

            if (datLen < MaxX8) {
                rDat[0] = (byte)datLen;
            }
            else {
                rDat[0] = (byte)(MaxX8 | (datLen >> 8));
                rDat[1] = (byte)(datLen & 0xff);
            }

        }
        /// <summary>
        /// 增加长度
        /// </summary> 
        static byte[] SetAddX(byte[] dat) {
            if (dat == null)
                return new byte[1];
            byte[] tem;
            if (dat.Length < MaxX8) {
                tem = new byte[dat.Length + 1];
                Array.Copy(dat, 0, tem, 1, dat.Length);
                tem[0] = (byte)dat.Length;

            }
            else {
                tem = new byte[dat.Length + 2];
                Array.Copy(dat, 0, tem, 2, dat.Length);
                tem[0] = (byte)((dat.Length / 256) + 128);
                tem[1] = (byte)(dat.Length % 256);
            }
            return tem;
        }
        /// <summary>
        /// 删除变长编码的数据
        /// </summary> 
        public static bool DelectX(ref byte[] rd, int start) {
            int len = rd.GetX(start);
            if (len == 0 || start + len > rd.Length)
                return false;
            int rLen = rd.Length - start - len;
            if (rLen < 0)
                return false;
            byte[] dst = new byte[rLen];
            Array.Copy(rd, start + len, dst, 0, rLen);
            Array.Copy(dst, 0, rd, start, rLen);
            Array.Resize(ref rd, rd.Length - len);
            return true;
        }

        /// <summary>
        /// 将变长编码的数据前部变成长度，因为变长编码的类似字符串，字符串一般没有长度，除非使用变长编码。
        /// </summary> 
        public static void SetX(this byte[] rDat) {
            if (rDat == null)
                return;
            if (rDat.Length < MaxX8) {
                rDat[0] = (byte)(rDat.Length - 1);
                return;
            }
            int len = rDat.Length - 2;
            rDat[0] = (byte)(len / 256 + MaxX8);
            rDat[1] = (byte)(len % 256);
        }

        /// <summary> 
        /// 将字符串编码为utf-8格式的byte数组,前部包含长度 
        /// </summary> 
        public static byte[] UTF8X(this string str) {
            if (str == null)
                return NullX();
            return SetAddX(str.UTF8());
        }

        public static string UTF8X(this byte[] rDat, int start) {
            if (rDat == null)
                return "";
            // The payload length is the encoded size minus the prefix width. An empty payload or
            // a malformed prefix gives 0 or a negative number, which decodes to "".
            int widthX = rDat.WidthX(start);
            // 获取字符串的数据长度，指除变长编码的宽度
            int utfLen = rDat.GetX(start) - widthX;
            if (utfLen <= 0)
                return "";

            // Copies only the payload bytes that follow the prefix.
            byte[] dat = Ksb.Copy(rDat, start + widthX, utfLen);
            if (dat == null)
                return "";
            return dat.UTF8() ?? "";
        }


        public static string UTF8X(this byte[] rd) => UTF8X(rd, 0);


        #endregion

        #region --- 校验 ---

        /// <summary>
        /// Built once, when the class is first used. Entry i is the register value after byte i has
        /// been shifted through all eight bits.
        /// </summary>
        static readonly ushort[] CrcTable = GenerateCrcTable(Polynomial);

        /// <summary>
        /// 生成CRC表
        /// </summary>
        /// <param name="polynomial">CRC多项式</param>
        private static ushort[] GenerateCrcTable(ushort polynomial) {
            ushort[] table = new ushort[256];
            for (int i = 0; i < 256; i++) {
                // Byte i starts in the high half of the register, MSB-first. For i = 1 the bit
                // reaches 0x8000 after seven shifts, and the eighth shift XORs in the polynomial,
                // giving table[1] = 0x1021.
                ushort crc = (ushort)(i << 8);
                for (int j = 0; j < 8; j++) {
                    if ((crc & 0x8000) != 0) {
                        crc = (ushort)((crc << 1) ^ polynomial);
                    }
                    else {
                        crc <<= 1;
                    }
                }
                table[i] = crc;
            }
            return table;
        }

        /// <summary>
        /// CRC16 校验计算 CCITT  
        /// </summary>
        /// <param name="data">待校验的数据</param>
        /// <param name="start">起始位置</param>
        /// <param name="len">长度</param>
        /// <returns>CRC16校验值</returns>
        public static ushort CRC16(this byte[] data, int start, int len) {
            ushort crc = InitialValue;
            if (data == null)
                return crc;

            len += start;
            if (len > data.Length)
                len = data.Length;

            while (start < len) {
                // The high byte of the register XOR the next data byte selects the table entry,
                // which is XORed into the register shifted left by 8.
                crc = (ushort)((crc << 8) ^ CrcTable[((crc >> 8) ^ data[start++]) & 0xFF]);
            }
            return crc;
        }
        public static ushort CRC16(this byte[] data, int start)
            => data == null ? InitialValue : CRC16(data, start, data.Length - start);


        /// <summary>
        /// CRC校验（CCITT CRC16)  
        /// </summary>
        public static bool CRC16Check4(this byte[] data) {
            if (data == null)
                return false;
            ushort destCrc = CRC16(data, 4, data.Length - 4);
            int srcCrc = data.U16(2);
            return destCrc == srcCrc;
        }


        /// <summary>
        /// Covers bytes 0 to CommLen() - 1, the frame length held in the low 7 bits of byte 0.
        /// </summary>
        public static ushort CRC16Comm(this byte[] data) {
            if (data == null)
                return 0xFFFF;
            return data.CRC16(0, data.CommLen());
        }

        /// <summary>
        /// Stores the CRC of bytes 4 onward into bytes 2 and 3; a 4-byte array gets 0xFFFF.
        /// </summary>
        public static void CRC4(this byte[] data) {
            if (data.Length < 4)
                return;
            ushort crc = data.CRC16(4);
            data.U16S(2, crc);
        }


        /// <summary>
        /// 累加和校验，写入最后一个字节
        /// </summary>
        public static bool Sum(ref byte[] rd) {
            if (rd == null || rd.Length < 4 || rd.Length > 63)
                return false;
            int len = rd.Length - 1;
            int sum = rd[2];
            for (int i = 3; i < len; i++) {
                sum += rd[i];
            }
            rd[len] = (byte)sum;
            return true;
        }
        /// <summary>
        /// 累加和校验，检查最后一个字节
        /// </summary>
        public static bool SumCheck(this byte[] rd) {
            if (rd == null || rd.Length < 4 || rd.Length > 63)
                return false;

            int len = rd.Length - 1;
            int sum = rd[2];
            for (int i = 3; i < len; i++) {
                sum += rd[i];
            }
            return (rd[len] == (byte)sum);
        }

        /// <summary>
        /// 返回一个数组copy
        /// </summary>
        public static byte[] Copy(this byte[] rd, int start, int length) {
            if (rd == null || start < 0 || length <= 0
                || start + length > rd.Length)
                return NullX();
            byte[] dst = new byte[length];
            Array.Copy(rd, start, dst, 0, length);
            return dst;
        }
        /// <summary>
        /// 返回一个数组copy
        /// </summary> 
        public static byte[] Copy(this byte[] rd, int start) {
            if (rd == null)
                return null;
            return Copy(rd, start, rd.Length - start);
        }

        /// <summary>
        /// 返回一个数组copy
        /// </summary>
        public static byte[] Copy(this byte[] rd) {
            if (rd == null)
                return null;
            byte[] dst = new byte[rd.Length];
            Array.Copy(rd, 0, dst, 0, dst.Length);
            return dst;
        }
        /// <summary>
        /// Copies the whole encoded item at start, prefix included, or gives null when no prefix
        /// can be read.
        /// </summary>
        public static byte[] CopyX(this byte[] rd, int start) {
            int len = GetX(rd, start);
            if (len <= 0)
                return null;
            return Copy(rd, start, len);
        }
        /// <summary>
        /// Appends rd to rs. Array.Resize makes a new array, so the caller must use the return
        /// value. A null rd returns rs itself, and a null rs returns a copy of rd.
        /// </summary>
        public static byte[] CopyAdd(this byte[] rs, byte[] rd) {
            if (rd == null)
                return rs;
            if (rs == null)
                return rd.Copy();
            int rsLen = rs.Length;
            Array.Resize(ref rs, rsLen + rd.Length);
            Array.Copy(rd, 0, rs, rsLen, rd.Length);
            return rs;
        }

        /// <summary>
        /// Bytes from index 3 on; an array of 3 or fewer bytes gives a single zero byte through
        /// Copy.
        /// </summary>
        public static byte[] CopyPara(this byte[] rd) {
            if (rd == null)
                return null;
            return rd.Copy(3);
        }

        /// <summary>
        /// 返回一个字符串copy
        /// </summary>
        public static string CopyRevStr(this byte[] rd) {
            byte[] copy = rd?.Length > 3 ? rd.Copy(3) : null;
            if (copy == null)
                return null;
            return Encoding.UTF8.GetString(copy);
        }

        /// <summary>
        /// 判断d和s，从start开始遍历，数组内容相同，返回true
        /// </summary>
        public static bool Equa(this byte[] d, byte[] s, int start) {
            if (d == null || s == null)
                return false;
            if (d.Length != s.Length - start)
                return false;

            for (int i = 0; i < d.Length; i++) {
                if (d[i] != s[start++])
                    return false;
            }
            return true;
        }

        #endregion

        #region --- 工具类 ---

        // 返回字符串
        public static string StrLimit(this string str, int max) {
            if (str == null || max <= 0)
                return "";
            if (max <= 3) // 不返回...，因为用户设置长度太短，没有文本只有省略号不会占用太多的显示空间
                return "...";
            if (str.Sum(c => c > 127 ? 2 : 1) <= max)
                return str;
            max -= 3;  // 返回的长度在包含三个...
            int lenC = 0; //当前计数器
            int index = 0; // index 比计数器（lenC）小一
            string s = str;
            foreach (char c in s) {
                int X = c > 127 ? 2 : 1;
                if (lenC + X > max) {
                    return str.Substring(0, index) + "...";
                }
                lenC +=X;
                index++;
            }
            return str;
        }

        /// <summary>
        /// 16进制 转十进制 IPv6有数值,且用getAdd函数处理时
        /// </summary>
        public static bool IntOfHex(string hexStr, out int num) {
            num = 0;
            if (string.IsNullOrEmpty(hexStr))
                return false;
            if(!int.TryParse(hexStr,
                System.Globalization.NumberStyles.HexNumber,null, out int tem))
                return false;
            num = Math.Min(65535, tem);
            return true;
        }

        /// <summary>
        /// 16进制 转UINT,-1为失败
        /// </summary>
        public static int UIntOfHex(this string hexStr) {
            if (string.IsNullOrEmpty(hexStr))
                return -1;
            if (int.TryParse(hexStr,
                System.Globalization.NumberStyles.HexNumber, null, out int num)) {
                return num;
            }
            return -1;
        }

        /// <summary>
        /// [15:30:50] 带有返回行
        /// </summary>
        public static string TimeEnter(this string str) {
            if (str == null)
                return string.Format("\r\n[{0:HH:mm:ss}]", DateTime.Now);
            return string.Format("\r\n[{0:HH:mm:ss}]{1}", DateTime.Now, str);
        }

        /// <summary>
        /// [15:30:50] 
        /// </summary>
        public static string Time(this string str) {
            if (str == null)
                return string.Format("[{0:HH:mm:ss}]", DateTime.Now);
            return string.Format("[{0:HH:mm:ss}]{1}", DateTime.Now, str);
        }

        /// <summary>
        /// Seconds to hh:mm:ss without wrapping hours: 3725 gives "01:02:05" and 90000 gives
        /// "25:00:00".
        /// </summary>
        public static string TimeHMS(this int num) {
            string str = string.Format("{0:00}", num / 3600) + ":";
            str += string.Format("{0:00}", (num % 3600) / 60) + ":";
            str += string.Format("{0:00}", num % 60);
            return str;
        }
        public static string TimeHH(this int tim) {
            return string.Format("{0:00}", tim / 3600);
        }
        public static string TimeMM(this int tim) {
            return string.Format("{0:00}", (tim % 3600) / 60);
        }
        public static string TimeSS(this int tim) {
            return string.Format("{0:00}", tim % 60);
        }

        /// <summary>
        /// Frame length from the low 7 bits of byte 0; the high bit is dropped.
        /// </summary>
        public static int CommLen(this byte[] rd) => rd[0] & 0x7f;

        /// <summary>
        /// Byte 1 of a command frame; CommS and CommP read bytes 2 and 3 the same way.
        /// </summary>
        public static int CommM(this byte[] rd) => rd[1];

        public static int CommS(this byte[] rd) => rd[2];
        public static int CommP(this byte[] rd) => rd[3];

        #endregion
    }
}
