/*
 * Static helpers for packed dates and times, current date and time text, a busy-wait delay,
 * control lookup, version text, text truncation and title stamping. Dates pack into 16 bits and
 * times into an int; the string overloads parse their parts and fall back to 65535 or -1 on error.
 * StrTimeBuild appends a counter kept in BuildCountFile, which GetAndIncrementBuildCount,
 * GetCurrentBuildCount and ResetBuildCount share.
 */
using Zalrovo.KyFile;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace LibZalrovo
{
    static class Ksc
    {
        /// <summary>
        /// Relative name, so the file is resolved against the process's current working directory.
        /// </summary>
        static readonly string BuildCountFile = "buildcount.config";

        /// <summary>
        /// Returns length random bytes where no byte equals the one before it. The first byte is
        /// never 0, because previous starts at 0.
        /// </summary>
        public static byte[] Random(int length)
        {
            byte[] bytes = new byte[length];
            byte previous = 0;
            byte next;

            System.Random random = new System.Random();
            int i = 0;
            while (i < length)
            {
                do
                {
                    // Random.Next returns a non-negative int; the cast keeps its low 8 bits, and
                    // the loop redraws while the value repeats the previous byte.
                    next = (byte)random.Next();
                } while (previous == next);
                previous = next;
                bytes[i] = previous;
                i++;
            }
            return bytes;
        }

        /// <summary>
        /// Reads year offset from bits 9-15, day from bits 4-8 and month from bits 0-3. Example:
        /// (24 &lt;&lt; 9) | (15 &lt;&lt; 4) | 3 = 12531 gives year 2024, month 03, day 15.
        /// </summary>
        public static string DateString(int bDate)
        {
            string str;
            str = (((bDate >> 9) & 127) + 2000).ToString();
            // The custom format wraps the two-digit month in the literal characters around "00".
            str += ((bDate) & 15).ToString("年00月");
            str += ((bDate >> 4) & 31).ToString("00日");
            return str;
        }

        public static string DateString(byte[] bDat, int sAddr)
        {
            // Decodes the 16-bit value that Ksb.U16 reads from bDat at sAddr.
            return DateString(Ksb.U16(bDat, sAddr));
        }


        #region 日期字符串转换方法细分
        /// <summary>
        /// Layout: bits 8-14 year minus 2000, bits 4-7 low four bits of the day, bit 15 the day's
        /// fifth bit, bits 0-3 month.
        /// </summary>
        public static void DateForm(ushort bDate, out string YYYY, out string MM, out string DD)
        {

            YYYY = (((bDate >> 8) & 127) + 2000).ToString();
            int DTmp = (bDate >> 4) & 15;
            // Bit 15 (32768) adds 16 to the day, restoring days 16-31.
            if ((bDate & 32768) > 0)//获取 BIT16 => DD+16
            {
                DTmp += 16;
            }
            DD = DTmp.ToString("00");
            MM = ((bDate) & 15).ToString("00");
        }
        public static void DateForm(ushort bDate, out int YYYY, out int MM, out int DD)
        {

            YYYY = (((bDate >> 8) & 127) + 2000);
            int DTmp = (bDate >> 4) & 15;
            if ((bDate & 32768) > 0)//获取 BIT16 => DD+16
            {
                DTmp += 16;
            }
            DD = DTmp;
            MM = ((bDate) & 15);
        }
        

        /// <summary>
        /// Inverse of DateForm. Example 2024-03-20: 24 &lt;&lt; 8 = 6144, day 20 sets bit 15 giving
        /// 38912, (20 &lt;&lt; 4) &amp; 240 = 64, plus month 3 gives 38979.
        /// </summary>
        public static ushort DateGet(int YYYY, int MM, int DD)
        {
            YYYY -= 2000;
            YYYY <<= 8;
            if (DD >= 16)//bit16 = DD+16
            {
                YYYY |= 32768;
            }
            // Mask 240 keeps only the day's low four bits; its fifth bit is stored in bit 15
            // above.
            YYYY += ((DD << 4) & 240);
            YYYY += (MM);
            return (ushort)(YYYY);
        }
        public static ushort DateGet(string YYYY, string MM, string DD)
        {
            try
            {
                int Y = int.Parse(YYYY, System.Globalization.NumberStyles.Number);
                int M = int.Parse(MM, System.Globalization.NumberStyles.Number);
                int D = int.Parse(DD, System.Globalization.NumberStyles.Number);
                return DateGet(Y,M,D);

            }
            catch { }
            // 65535 signals that a part failed to parse.
            return 65535;
        }
        #endregion
        #region 时间写入方法
        /// <summary>
        /// Hours sit in bits 16-21, minutes in bits 8-13, seconds in bits 0-5, each masked to 6
        /// bits and printed as two digits.
        /// </summary>
        public static string FormTime(int bTimer)
        {
            return ((bTimer >> 16) & 63).ToString("00")+":"+ ((bTimer >> 8) & 63).ToString("00")+":"+ ((bTimer) & 63).ToString("00");
        }
        public static void FormTime(int bTimer, out string hhmmss)
        {
            hhmmss = FormTime(bTimer);
        }
        public static void FormTime(int bTimer, out int hh, out int mm, out int ss)
        {
            hh = (bTimer >> 16) & 63;
            mm = (bTimer >> 8) & 63;
            ss = (bTimer) & 63;
        }
        /// <summary>
        /// Example 13:05:09 packs to 851968 + 1280 + 9 = 853257.
        /// </summary>
        public static int GetTime(int hh, int mm, int ss)
        {
            return (hh<<16)+(mm<<8)+ss;
        }

        public static int GetTime(string hh, string mm, string ss)
        {
            try
            {
                int Hh = int.Parse(hh, System.Globalization.NumberStyles.Number);
                int Mm = int.Parse(mm, System.Globalization.NumberStyles.Number);
                int Ss = int.Parse(ss, System.Globalization.NumberStyles.Number);
                return Ksc.GetTime(Hh, Mm, Ss);

            }
            catch { }
            // -1 signals that a part failed to parse.
            return -1;
        }
        public static int GetTime(string hhssdd)
        {
            try
            {
                // Expects "hh:mm:ss" with fields at indexes 0, 3 and 6; the separator characters
                // are not checked, and a shorter string throws and yields -1.
                string hh = hhssdd.Substring(0, 2);
                string mm = hhssdd.Substring(3, 2);
                string ss = hhssdd.Substring(6, 2);

                int Hh = int.Parse(hh, System.Globalization.NumberStyles.Number);
                int Mm = int.Parse(mm, System.Globalization.NumberStyles.Number);
                int Ss = int.Parse(ss, System.Globalization.NumberStyles.Number);
                return Ksc.GetTime(Hh, Mm, Ss);

            }
            catch { }
            return -1;
        }
        #endregion
        #region 延! 世界第一的毫秒延时函数!
        /// <summary>
        /// Spins on the calling thread, without yielding, until the tick count has moved
        /// milliSecond milliseconds from the start.
        /// </summary>
        public static void Delay(int milliSecond)
        {
            var tickCount = Environment.TickCount;
            do
            {
            } while (Math.Abs(Environment.TickCount - tickCount) < milliSecond);
        }
        #endregion
        #region 获取日期
        public static string DateGet(string filter)
        {
            return DateTime.Now.ToString(filter);
        }
        public static string GetDefaul()
        {
            return DateTime.Now.ToString("yyyyMMdd");
        }
        public static void DateGet(out string YYYY, out string MM, out string DD)
        {
            DateTime dateTime = DateTime.Now;
            YYYY = dateTime.ToString("yyyy");
            MM = dateTime.ToString("MM");
            DD = dateTime.ToString("dd");
        }
        public static void DateGet(out int YYYY, out int MM, out int DD)
        {
            DateTime dateTime = DateTime.Now;
            YYYY = dateTime.Year;
            MM = dateTime.Month;
            DD = dateTime.Day;
        }
        /// <summary>
        /// Same packing as DateGet(int, int, int), applied to today's date.
        /// </summary>
        public static ushort DateGet()
        {
            int YYYY;
            int MM;
            int DD;

            DateTime dateTime = DateTime.Now;
            YYYY = dateTime.Year;
            MM = dateTime.Month;
            DD = dateTime.Day;
            YYYY -= 2000;
            YYYY <<= 8;

            if (DD >= 16)//bit16 = DD+16
            {
                YYYY |= 32768;
            }
            YYYY += ((DD << 4) & 240);
            YYYY += (MM);
            return (ushort)(YYYY);
        }
        #endregion
        #region 获取时间
        public static string StrTime(string filter)
        {
            return DateTime.Now.ToString(filter);
        }
        public static string StrTime()
        {
            // "hh" is the 12-hour clock, unlike IntTime and GintTime, which use the 24-hour Hour.
            return DateTime.Now.ToString("hh:mm:ss");
        }
        public static void StrTime(out string hh, out string mm, out string ss)
        {
            DateTime dateTime = DateTime.Now;
            hh = dateTime.ToString("hh");
            mm = dateTime.ToString("mm");
            ss = dateTime.ToString("ss");
        }
        public static void IntTime(out int hh, out int mm, out int ss)
        {
            DateTime dateTime = DateTime.Now;
            hh = dateTime.Hour;
            mm = dateTime.Minute;
            ss = dateTime.Second;
        }
        public static int GintTime()
        {
            DateTime dateTime = DateTime.Now;
            int hh = dateTime.Hour;
            int mm = dateTime.Minute;
            int ss = dateTime.Second;
            // Packs the current 24-hour time with the GetTime layout.
            return GetTime(hh, mm,ss);
        }


        #endregion
        #region 检查控件是否在窗体上
        public static bool CheckControl(Control ctr, Form smf)
        {
            // Searches only the form's direct children and matches by Name, not by reference.
            foreach (Control ctr2 in smf.Controls)
            {
                if (ctr2.Name == ctr.Name)
                    return true;
            }
            return false;
        }
        #endregion
        #region 版本号
        public static string VerString()
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (version == null)
                return "";
            // The result starts with " - " so it can be appended straight to a title.
            return string.Format(" - 版本 {0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);
        }
        #endregion
        #region 按控件长度截断字符串
        public static string GetTruncatedText(string text, int maxWidth, Font font)
        {
            if (text == null)
                return null;

            var fullWidth = TextRenderer.MeasureText(text, font).Width;
            if (fullWidth <= maxWidth)
                return text;

            string ellipsis = "...";
            int ellipsisWidth = TextRenderer.MeasureText(ellipsis, font).Width;

            // Drops one character at a time from the end and re-measures prefix plus "...",
            // returning the first that fits; "..." alone is the result when none fits.
            for (int i = text.Length - 1; i >= 0; i--)
            {
                string temp = text.Substring(0, i) + ellipsis;
                int width = TextRenderer.MeasureText(temp, font).Width;

                if (width <= maxWidth)
                    return temp;
            }

            return ellipsis; // fallback
        }
        #endregion
        /// <summary>
        /// 修改窗体标题时，在末尾追加 自增编译次数 和 编译日期
        /// 格式：[原标题] Vn_yyMMdd
        /// 其中 V 为次数（从 1 开始），
        /// 日期部分使用程序集的构建时间（优先取入口程序集，否则取当前执行程序集）
        /// </summary>
        /// <param name="form"></param>
        public static void StrTimeBuild(this Form form)
        {
            // 构建时间（以程序 dll/exe 的 LastWriteTime 为准）
            DateTime buildTime = GetBuildDate();

            // 编译次数：每调用一次自增
            int buildCount = GetAndIncrementBuildCount();

            // 更新标题
            form.Text = $"{form.Text} V{buildCount}_{buildTime:yyMMdd}";
        }

        private static DateTime GetBuildDate()
        {
            try
            {
                // Falls back to the executing assembly when there is no entry assembly.
                var asm = System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly();
                string path = asm.Location;
                return File.GetLastWriteTime(path);
            }
            catch
            {
                // Any failure reading the file time yields the current time instead.
                return DateTime.Now;
            }
        }

        /// <summary>
        /// 读取并自增文件中的 count（ 触发时自增 ）
        /// </summary>
        private static int GetAndIncrementBuildCount()
        {
            try
            {
                int count = 1;
                // A missing file or unparsable content leaves count at 1, which is then written
                // back, restarting the sequence.
                if (File.Exists(BuildCountFile))
                {
                    string text = File.ReadAllText(BuildCountFile);
                    if (int.TryParse(text, out int parsed))
                        count = parsed + 1; // 自增（触发时自增）
                }
                // 写回新的次数
                File.WriteAllText(BuildCountFile, count.ToString());
                return count;
            }
            catch
            {
                // 出错情况下退回一个安全返回
                return 1;
            }
        }
        private static int GetCurrentBuildCount()
        {
            try
            {
                // Reads the stored count without changing it; a missing or unparsable file gives
                // 0.
                if (File.Exists(BuildCountFile) && int.TryParse(File.ReadAllText(BuildCountFile), out int c))
                    return c;
                return 0;
            }
            catch
            {
                return 0;
            }
        }
        public static void ResetBuildCount()
        {
            // 删除计数文件 —— 之后再调用 StrTimeBuild() 会从 1 重新开始
            try
            {
                // Errors while deleting are swallowed.
                if (File.Exists(BuildCountFile)) File.Delete(BuildCountFile);
            }
            catch { }
        }
    }
}
