/*
 * Static extension helpers for big-endian integers in byte arrays, length-prefixed frames and
 * strings, checksums, hex dumps and small text formatting. Two framings appear: a frame whose byte
 * 0 holds a length, with bytes 1 and 2 read by CommM and CommS and payload from index 3, which
 * Sum, SumCheck, CRC16Comm and StrComm work on; and a variable-length record whose prefix GetX
 * decodes and UTF8X(string) writes. Most readers return ErrorX, null or an empty string on bad
 * input, while writers taking ref arrays skip out-of-range writes or grow the array. The only
 * shared state is the CRC lookup table, built once when the class initializes.
 */
using System;

namespace Solvodex {

public static class Ksb {
  #region 二进制存取
  /// <summary>
  /// Sentinel returned when the requested range does not fit; it lies above any U8 or U16 result,
  /// but S32 also produces it from data bytes 00 FF FF FF.
  /// </summary>
  public const int ErrorX = 0xFFFFFF;      // ByteX() 方法返回值错误时。
  public static int   U8 (this byte[] rd, int start) {            //--- 读取二进制与参数
    return (rd is null || rd.Length <= start) ? ErrorX : (rd[start] & 0xFF);
  }
  /// <summary>
  /// Reads are big-endian: bytes 12 34 give 0x1234.
  /// </summary>
  public static int   U16(this byte[] rd, int start) { 
    return (rd is null || rd.Length <= start+1) ? ErrorX 
        : (((rd[start++] << 8) & 0xFFFF) + (rd[start] & 0xFF));
  }
  /// <summary>
  /// The first byte lands in the sign bit, so 80 00 00 00 reads as int.MinValue.
  /// </summary>
  public static int   S32(this byte[] rd, int start) { 
    return (rd is null || rd.Length <= start+3) ? ErrorX 
        : ((rd[start++] << 24) + (rd[start++] << 16) + (rd[start++] << 8) + (rd[start]));
  }
  /// <summary>
  /// Returns null rather than a partial copy when the range runs past the end or length is zero or
  /// negative; the two-argument form copies from start to the end, so start equal to Length gives
  /// null.
  /// </summary>
  public static byte[]Bytes(this byte[] rd, int start, int length) {
    if (rd is null || start < 0 || length <= 0 || start + length > rd.Length)
        return null;
    var dst = new byte[length];
    Array.Copy(rd, start, dst, 0, length);
    return dst;
  }
  public static byte[]Bytes(this byte[] rd, int start) {
    if (rd is null) return null;
    return Bytes(rd, start, rd.Length - start);
  }
  /// <summary>
  /// The writers store the low bits of sx big-endian and silently skip the write when the field
  /// would run past the end; they never resize rd.
  /// </summary>
  public static void  U8 (ref byte[] rd, int start, int sx) { 
    if (rd == null  ||  rd.Length <= start) return;
    rd[start] = (byte)sx;
  }
  public static void  U16(ref byte[] rd, int start, int sx) { 
    if (rd == null  ||  rd.Length <= start + 1) return;
    rd[start++] = (byte)(sx >> 8);
    rd[start] = (byte)sx;
  }
  public static void  S32(ref byte[] rd, int start, int sx) { 
    if (rd == null || rd.Length <= start + 3) return;
    rd[start++] = (byte)(sx >> 24);
    rd[start++] = (byte)(sx >> 16);
    rd[start++] = (byte)(sx >> 8);
    rd[start] = (byte)sx;
  }
    /// <summary>
    /// Copies datBytes from datStart to its end into rd at start, creating rd when null and growing
    /// it when the data would overrun, never shrinking it. A start past the end is clamped so the
    /// data is appended: a 4-byte rd, start 6 and 3 data bytes give start 4 and a 7-byte array.
    /// </summary>
    public static bool Bytes(ref byte[] rd, int start, byte[] datBytes, int datStart) {
       if (datBytes == null || datStart >= datBytes.Length || datStart < 0)
            return false;
        int datLength = datBytes.Length - datStart;
        if (rd is null) {
            rd = new byte[datLength];
            Array.Copy(datBytes, datStart, rd, 0, datLength);
            return true;
        }
        if (start > rd.Length)
            start = rd.Length;
        int sLen = datLength + start;
        if (rd.Length < start + datLength)
            Array.Resize(ref rd, sLen);
        Array.Copy(datBytes, datStart, rd, start, datLength);
        return true;
    }
    public static bool Bytes(ref byte[] rd, int start, byte[] datBytes) { return Bytes(ref rd, start, datBytes, 0); }
    public static bool Bytes(ref byte[] rd,            byte[] datBytes) { return Bytes(ref rd, 0,     datBytes, 0); }
    public static string UTF8(this byte[] rd) {
        if (rd is null || rd.Length == 0) return null;
        return System.Text.Encoding.UTF8.GetString(rd);
    }
    /// <summary>
    /// One dump line of at most 16 bytes, bounded by the frame length rd[0]+1 rather than the array
    /// length; bytes come in groups of four separated by "- ", each hex pair followed by a space.
    /// </summary>
    public static string StrHexLineNX(this byte[] rd, int start) {   // 打印二进制数据, NX - 数据占1-2字节
        if (rd is null || rd.Length == 0) return null;
        int len = rd[0] + 1;
        if (len > rd.Length || start >= len) return null;
        var Num = Math.Min(16, len - start);
        var Sb = new System.Text.StringBuilder();
        for (int i = 0; i < Num; i++) {
            if (i % 4 == 0 && i != 0)  // 每4个字节组输出一个"-"
                Sb.Append("- ");
            Sb.Append(rd[start++].ToString("X2"));
            if (i != Num) Sb.Append(" ");
        }
        return Sb.ToString();
    }
    /// <summary>
    /// Up to 16 bytes past Offset print as one bare line; longer frames print one line per 16
    /// bytes, each led by its index in four hex digits and ended by a newline.
    /// </summary>
    public static string StrComm(this byte[] rd, int Offset) { // 接收数据交换打印，最大SIZE可打印255字节协议
        if (rd is null) return null;
        int len = rd[0] + 1;
        if (len - Offset <= 16)
            return StrHexLineNX(rd, Offset);
        var Sb = new System.Text.StringBuilder();
        for (int i = Offset; i < len; i += 16) {
            Sb.Append($"{i:X4}  ");
            Sb.Append(StrHexLineNX(rd, i) + Environment.NewLine);
        }
        return Sb.ToString();
    }
    public static string StrComm(this byte[] rd) => StrComm(rd, 0);
    private static string StrHexLineData(this byte[] rd, int start) { // 打印二进制数据行
        if (rd is null || rd.Length == 0 || start >= rd.Length) return null;
        int end = Math.Min(16, rd.Length - start);
        var Sb = new System.Text.StringBuilder();
        for (int i = 0; i < end; i++) {
            if (i % 4 == 0 && i != 0)  // 每4个字节组输出一个"-"
                Sb.Append("- ");
            Sb.Append(rd[start++].ToString("X2"));
            if (i != end) Sb.Append(" ");
        }
        return Sb.ToString();
    }
    /// <summary>
    /// Unlike StrComm this uses the whole array length, and Offset only shifts the printed
    /// addresses: with Offset 0x100 the second line is labelled 0110. The single-line case ignores
    /// Offset.
    /// </summary>
    public static string StrData(this byte[] rd, int Offset) { // 二进制数据打印，显示数据是多少就是多少
        if (rd is null) return null;
        int len = rd.Length;
        if (len <= 16)
            return StrHexLineData(rd, 0);
        var Sb = new System.Text.StringBuilder();
        for (int i = 0; i < len; i += 16) {
            Sb.Append($"{i + Offset:X4}  ");
            Sb.Append(StrHexLineData(rd, i) + Environment.NewLine);
        }
        return Sb.ToString();
    }
    #endregion

    #region 可变长度二进制
    /// <summary>
    /// A first byte of 128 or more holds the length in its low 7 bits; otherwise the first two
    /// bytes hold it big-endian. The length counts the prefix, so 84 61 62 63 gives 4 and 01 2C
    /// gives 300.
    /// </summary>
    public static int GetX(this byte[] rd, int start)  {
        if (rd is null || start >= rd.Length) return ErrorX;
        int X = rd[start] & 0xFF;
        return X >= 128 ? X & 0x7F : U16(rd, start);
    }
    public static int GetX(this byte[] rd)             => GetX(rd, 0);
    /// <summary>
    /// Writes the count of bytes after the header: Length-1 in one byte for arrays up to 128 bytes,
    /// else Length-2 as two big-endian bytes. The one-byte form sets no 0x80 flag.
    /// </summary>
    public static void SetX(ref byte[] rd) {
        if (rd is null || rd.Length == 0) return;
        if (rd.Length <= 128)
            rd[0] = (byte)(rd.Length - 1);
        else {
            int len = rd.Length - 2;
            rd[0] =  (byte)(len >> 8);
            rd[1] =  (byte) len;
        }
    }
    /// <summary>
    /// Returns the whole record including its prefix; a null rd gives ErrorX from GetX, so the
    /// length test returns null before rd.Length is read.
    /// </summary>
    public static byte[] ByteX(this byte[] rd, int start) {
        int len = GetX(rd, start);
        if (len >= ErrorX || start + len > rd.Length) return null;
        var Rtnx = new byte[len];
        Array.Copy(rd, start, Rtnx, 0, len);
        return Rtnx;
    }
    public static string UTF8X(this byte[] rd, int start) {
        if (rd is null) return "";
        int len = GetX(rd, start);
        // A length of 1 or less means no text. Lengths under 128 come from a one-byte prefix, the
        // rest from a two-byte prefix, and the prefix is stripped before decoding: 84 61 62 63
        // yields "abc".
        if (len == ErrorX || len <= 1 || start + len > rd.Length) return "";
        byte[] rd1;
        if (len < 128) {
            --len;
            rd1 = new byte[len];
            Array.Copy(rd, start + 1, rd1, 0, len);
        } else {
            len -= 2;
            rd1 = new byte[len];
            Array.Copy(rd, start + 2, rd1, 0, len);
        }
        return UTF8(rd1) ?? "";
    }
    public static string UTF8X(this byte[] rd)    => UTF8X(rd, 0);
    // CRC多项式 = 0x1021，初始值 = 0xFFFF
    private static readonly ushort[] CrcTable = GenerateCrcTable(0x1021);
    const ushort Polynomial = 0x1021;
    const ushort InitialValue = 0xFFFF;
    /// <summary>
    /// Each entry is byte i placed in the high half of the register and run through eight MSB-first
    /// shift-and-XOR steps.
    /// </summary>
    private static ushort[] GenerateCrcTable(ushort polynomial) {
        var table = new ushort[256];
        for (int i = 0; i < 256; i++) {
            ushort value = (ushort)(i << 8);
            for (int j = 0; j < 8; j++) {
                if ((value & 0x8000) != 0)
                    value = (ushort)((value << 1) ^ polynomial);
                else
                    value <<= 1;
            }
            table[i] = value;
        }
        return table;
    }
    /// <summary>
    /// One table lookup per byte from the 0xFFFF start, with no final XOR; the end index is clamped
    /// to the array, so an empty or out-of-range span returns 0xFFFF.
    /// </summary>
    public static ushort CRC16(this byte[] data, int start, int len) {
        if (data == null) return InitialValue;
        var crc = InitialValue;
        len = Math.Min(len + start, data.Length);
        while (start  < len) {
            crc = (ushort)((crc << 8) ^ CrcTable[((crc >> 8) ^ data[start++]) & 0xFF]);
        }
        return crc;
    }
    public static ushort CRC16(this byte[] data, int start)   { 
        if (data is null) return InitialValue;
        return CRC16(data, start, data.Length - start);
    }
    /// <summary>
    /// Covers the first rd[0] bytes, starting with the length byte itself; data needs at least one
    /// byte since CommLen reads index 0.
    /// </summary>
    public static ushort CRC16Comm(this byte[] data)          { 
        if (data is null) return InitialValue;
        return CRC16(data, 0, CommLen(data));
    }
    /// <summary>
    /// Treats rd[0] as the index of the checksum byte, 2 to 63 and inside the array, and stores
    /// there the low 8 bits of the sum of bytes 1 up to it: 03 10 20 xx gets 0x30 at index 3.
    /// </summary>
    public static bool Sum(ref byte[] rd) {
        if (rd is null || rd.Length == 0) return false;
        var len = rd[0];
        if (len < 2 || len > 63 || len >= rd.Length) return false;
        var Sum = (int)rd[1];
        for (int i = 2; i < len; i++) {
            Sum += rd[i];
        }
        rd[len] = (byte)Sum;
        return true;
    }
    /// <summary>
    /// Same sum as Sum, but it needs at least two summed bytes and compares instead of writing.
    /// </summary>
    public static bool SumCheck(this byte[] rd) {
        if (rd is null || rd.Length == 0) return false;
        var len = rd[0];
        if (len < 3 || len > 63 || len >= rd.Length) return false;
        var Sum = (int)rd[1];
        for (int i = 2; i < len; i++) {
            Sum += rd[i];
        }
        return rd[len] == (byte)Sum;
    }
    #endregion

    #region 自定义协议扩展
    /// <summary>
    /// Math.Min caps only large positive results at 0xFFFF; hex parsing reads eight digits with the
    /// top bit set, such as FFFFFFFF, as a negative int that passes through unchanged.
    /// </summary>
    public static bool IntOfHex(string hexStr, out int num) {
        num = 0;
        if (string.IsNullOrEmpty(hexStr)) return false;
        if (!int.TryParse(hexStr, 
                System.Globalization.NumberStyles.HexNumber,
                null, out int val)) {
            return false;
        }
        num = Math.Min(0xFFFF, val);
        return true;
    }
    /// <summary>
    /// -1 marks empty or unparsable text, which is also the value FFFFFFFF parses to.
    /// </summary>
    public static int UIntOfHex(this string hexStr) {
        if (string.IsNullOrEmpty(hexStr)) return -1;
        if (int.TryParse(hexStr, System.Globalization.NumberStyles.HexNumber,
                null, out var val))
            return val;
        return -1;
    }
    public static byte[] UTF8(this string str) {
        if (str is null) return null;
        return System.Text.Encoding.UTF8.GetBytes(str);
    }
    public static byte[] UTF8X(this string str) {
       try {
            byte[] rtv = null;
            // A null string encodes as the single byte 0x81, a one-byte prefix whose length 1
            // covers only itself, which UTF8X(byte[]) reads back as empty text.
            if (str is null) return new byte[] { 129 };
            byte[] rd = str.UTF8();
            if (rd is null) return new byte[] { 129 };
            // The length counts the prefix itself, as GetX reads it. Strings under 127 bytes get a
            // single prefix byte, 0x80 | length; strings from 127 bytes up to 0x7FFD bytes get a
            // two-byte big-endian length. Longer input leaves the result null.
            if (rd.Length < 127) {
                rtv = new byte[rd.Length + 1];
                Array.Copy(rd, 0, rtv, 1, rd.Length);
                rtv[0] = (byte)(0x80 | rtv.Length);
            } else if (rd.Length < 0x7FFE) {
                rtv = new byte[rd.Length + 2];
                Array.Copy(rd, 0, rtv, 2, rd.Length);
                rtv[0] = (byte)(rtv.Length >> 8);
                rtv[1] = (byte) rtv.Length;
            }
            return rtv;
        } catch (Exception) {
            return null;
        }
    }
    //---------------------------------------------------------------------
    public static string TimeEnter(this string str) {
        // "\r\n[15:25:45]" 前置回车换行正文在新行输出
        if (str is null)
            return $"\r\n[{DateTime.Now:HH:mm:ss}]";
        // Both forms stamp the current local time as HH:mm:ss; TimeEnter starts a new line first.
        return $"\r\n[{DateTime.Now:HH:mm:ss}]{str}";      
    }
    public static string Time(this string str) {
        // "[15:25:45]" 上一行末尾输出
        if (str is null)
            return $"[{DateTime.Now:HH:mm:ss}]";
        return $"[{DateTime.Now:HH:mm:ss}]{str}";
    }
    //---------------------------------------------------------------------
    public static int    CommLen  (this byte[] rd)   { return rd[0]; }
    /// <summary>
    /// Frame accessors: byte 0 is the length, bytes 1 and 2 are read by CommM and CommS, and the
    /// payload starts at index 3. These index directly and throw on null or short arrays.
    /// </summary>
    public static int    CommM    (this byte[] rd)   { return rd[1]; }
    public static int    CommS    (this byte[] rd)   { return rd[2]; }
    /// <summary>
    /// RevData and ByteComm return the same copy from index 3 to the array end, not bounded by
    /// rd[0]; a frame of three bytes or fewer gives null.
    /// </summary>
    public static byte[] RevData  (this byte[] rd)   { return Bytes(rd, 3); }
    public static byte[] ByteComm (this byte[] rd)   { return Bytes(rd, 3); }
    public static string RevUTF8  (this byte[] rd)   { 
        var data = Bytes(rd, 3);
        if (data is null) return null;
        return System.Text.Encoding.UTF8.GetString(data);
    }
    /// <summary>
    /// Returns null on null input or a range past the end.
    /// </summary>
    public static byte[] Copy     (this byte[] rd, int start, int len)  {
        if (rd is null || start+len > rd.Length) return null;
        var rd1 = new byte[len];
        Array.Copy(rd, start, rd1, 0, len);
        return rd1;
    }
    public static byte[] Copy     (this byte[] rd, int start)           => Copy(rd, start, rd.Length - start);
    public static byte[] Copy     (this byte[] rd)                      {
        if (rd is null) return null;
        return Copy(rd, 0, rd.Length);
    }
    /// <summary>
    /// Copies the record at index 0, prefix included, using the length GetX decodes.
    /// </summary>
    public static byte[] CopyX    (this byte[] rd) {
        if (rd is null) return null;
        int len = GetX(rd);
        if (len > rd.Length) return null;
        var rd1 = new byte[len];
        Array.Copy(rd, rd1, len);
        return rd1;
    }
    /// <summary>
    /// Reads the record length at index 0 whatever start is, then copies from start to the record
    /// end: a prefix giving 10 with start 2 yields bytes 2 to 9.
    /// </summary>
    public static byte[] CopyX    (this byte[] rd, int start) {
        if (rd is null) return null;
        int len = GetX(rd);
        if (len > rd.Length) return null;
        len -= start;
        var rd1 = new byte[len];
        Array.Copy(rd, start, rd1, 0, len);
        return rd1;
    }
    /// <summary>
    /// Hours do not wrap at 24: 3725 gives 01:02:05 and 90000 gives 25:00:00.
    /// </summary>
    public static string SecondsToHMS(this int totalSeconds) {
        int hours   =  totalSeconds / 3600;
        int minutes = (totalSeconds % 3600) / 60;
        int seconds =  totalSeconds %   60;
        return $"{hours:D2}:{minutes:D2}:{seconds:D2}";
    }
    #endregion
}

}
