/*
 * Holds one timer task in static state: a task type, a start time and an end time in seconds, and
 * a shared byte buffer, rDat. Set parses an incoming frame by its length into these fields and
 * marks the task as started. Get builds an outgoing frame whose size depends on the type and on
 * how large the time is. Display, StrMode and the Str helpers turn the values into text and parse
 * hour, minute and second strings back into seconds. Init or a successful Set must run before
 * SetSta or RetSta, which write into rDat.
 */
using LibZalrovo;
using System;
using Zalrovo.Workdata;

namespace Zalrovo.LibZalrovo
{
    public static class TimerNode
    {
        /// <summary>
        /// Replaced by Init, Set, Get and RetNull, so SetSta and RetSta always write into whichever
        /// buffer was assigned most recently.
        /// </summary>
        private static byte[] rDat;
        public static int type;
        public static int sta;
        public static int timeStart;
        public static int timeEnd;
        public static int timeSave;

        /// <summary>
        /// iType is the byte offset where Get writes the task type.
        /// </summary>
        public const byte iType = 0x1;
        public const byte iPara = 0x02;
        public const byte iPara2 = 0x06;

        public const byte nPara2 = 0x04;
        public const byte nPara4 = 0x06;
        public const byte nPara8 = 10;

        private const int MUSIC = Comm.PmtDelayMusic;
        private const int NIL = Comm.PmNone;
        private const int LOCKDELAY = Comm.PmtDelayLockScreen;
        private const int SHUTDOWN = Comm.PmtDelayPCClose;
        private const int TIMESHUTDOWN = Comm.PmtTimePCClose;
        private const int USEPERIOD = Comm.PmtTimePCUse;

        /// <summary>
        /// 清空授时数据处理单元 -> 创建 11 字节结构并初始化
        /// </summary>
        public static void Init()
        {
            // Byte 0 is left at zero here; only the report byte at 1 and the status byte at 3 are
            // filled.
            rDat = new byte[11];
            rDat[1] = Comm.MaStaticReport;
            rDat[2] = 0x00;
            rDat[3] = Comm.PtsStop;         // 状态标志位起始
            type = NIL;
            timeStart = 0x00;
            timeEnd = 0x00;
        }

        private static byte[] RetNull()
        {
            // The one-byte frame is both returned and kept in rDat, and it stands for the empty
            // frame.
            rDat = new byte[1];
            return rDat;
        }

        private static bool HasValidData()
        {
            // Data counts as valid once a buffer exists and a type other than NIL is set; the
            // times are not checked here.
            return rDat != null && type != NIL;
        }

        private static bool IsNull()
        {
            return !HasValidData();
        }

        /// <summary>
        /// 获取通讯字节流 将时间参数填入通讯帧并返回拷贝
        /// </summary>
        public static byte[] Get()
        {
            // 无作业返回空帧
            if (type == NIL)
                return RetNull();

            // A usage period needs a non-zero end after the start; for example, start 7200 with
            // end 3600 gives the empty frame.
            if (type == USEPERIOD)
            {
                // 如果未设置 TimeZero 端 直接返回空帧
                if ((timeEnd == 0x00) || (timeStart >= timeEnd))
                    return RetNull();
                // Layout of the 10-byte frame: type at offset 1, start at 2, end at 6.
                rDat = new byte[10];
                Ksb.S32(ref rDat, 2, timeStart);
                Ksb.S32(ref rDat, 6, timeEnd);
            }
            else
            {
                // LockScreen/Delay如果时间设置有效参数
                if (timeStart == 0x00) return RetNull();

                // 大于65535的数据 采用 4 字节数据
                if (timeStart < 65536)
                {
                    // For example, timeStart 90 fits in 16 bits, giving a 4-byte frame with the
                    // value at offset 2.
                    rDat = new byte[4];
                    Ksb.U16(ref rDat, 2, timeStart);
                }
                else
                {
                    // For example, timeStart 70000 is 65536 or more, so a 6-byte frame carries it
                    // as S32 at offset 2.
                    rDat = new byte[6]; Ksb.S32(ref rDat, 2, timeStart);
                }
            }

            // Every non-empty frame gets the type at offset 1, and offset 0 stays zero.
            Ksb.U8(ref rDat, iType, type);
            return rDat;
        }

        /// <summary>
        /// 设定系统授时数据 -> 传入 Ksb 结构 列表结构
        /// </summary>
        public static bool Set(byte[] sDat)
        {
            // A null input or one shorter than 4 bytes resets all state through Init.
            if (sDat == null || sDat.Length < 4)
            {
                Init();
                return false;
            }

            int slen = Ksb.CommLen(sDat);
            rDat = Ksb.Copy(sDat);
            // Resizing to 11 bytes gives the status byte at index 3 a slot before SetSta writes to
            // it.
            if (slen != 11)
            {
                Array.Resize(ref rDat, 11);
                rDat[0] = 11;
            }

            SetSta(sta: Comm.PtsStart);
            type = Ksb.U8(sDat, (int)KsBuff.iType);
            // The length from Ksb.CommLen picks the layout: 15 carries start and end as S32, 9
            // carries a U16 start, and 11 carries an S32 start.
            if (slen == 15)
            {
                timeStart = Ksb.S32(sDat, (int)KsBuff.iPara);
                timeEnd = Ksb.S32(sDat, 11);
            }
            else if (slen == 9)
            {
                timeStart = Ksb.U16(sDat, (int)KsBuff.iPara);
                timeEnd = 0;
            }
            else if (slen == 11)
            {
                timeStart = Ksb.S32(sDat, (int)KsBuff.iPara);
                timeEnd = 0;
            }
            else
            {
                // rDat and type were already overwritten above, so Init resets them and an
                // unsupported length leaves no partial state.
                Init();
                return false;
            }

            return true;
        }

        public static void Type(int sTy)
        {
            type = sTy;
        }

        public static int Type()
        {
            return type;
        }

        /// <summary>
        /// 转义处理
        /// </summary>
        /// <returns></returns>
        public static string Display()
        {
            if (type == NIL) return "";
            if (type == USEPERIOD)
            {
                if (type == 0x00) return "";
                if (timeStart >= timeEnd) return "";
                // For example, USEPERIOD with start 3600 and end 7200 gives
                // 使用时段-01:00:00~02:00:00.
                return StrMode(type) + "-" + StrNumber(timeStart) + "~" + StrNumber(timeEnd);
            }
            if (timeStart == 0x00) return "";
            // For example, LOCKDELAY with timeStart 90 gives 延时锁屏-00:01:30.
            return StrMode(type) + "-" + StrNumber(timeStart);
        }

        public static void SetSta(int sta)
        {
            // Throws if rDat is null, so Init or Set must come first.
            rDat[3] = (byte)sta;
        }

        public static byte[] RetSta(int delay)
        {
            // Writes delay into the live buffer and returns that same array rather than a copy.
            Ksb.S32(ref rDat, (int)KsBuff.iPara, delay);
            return rDat;
        }

        /// <summary>
        /// 秒数转换为 时:分:秒 字符串
        /// </summary>
        private static string StrNumber(this int num)
        {
            // Hours are not wrapped at 24: 90000 seconds gives 25:00:00.
            return string.Format("{0:00}", num / 3600)
                + ":" + string.Format("{0:00}", (num % 3600) / 60)
                + ":" + string.Format("{0:00}", num % 60);
        }

        /// <summary>
        /// For example, 3725 seconds gives 01, 02 and 05 from StrHour, StrMinute and StrSecond.
        /// </summary>
        public static string StrHour(this int tim)
        {
            return string.Format("{0:00}", tim / 3600);
        }
        public static string StrMinute(this int tim)
        {
            return string.Format("{0:00}", (tim % 3600) / 60);
        }
        public static string StrSecond(this int tim)
        {
            return string.Format("{0:00}", tim % 60);
        }

        // 小于 24 的小时数换算为秒
        public static int StrHour(this string str)
        {
            int ret;
            // For example, "2" gives 7200, while "30" is 24 or more and is returned as 30 without
            // scaling; text that does not parse gives 0.
            if (int.TryParse(str, out ret) && (ret < 24))
            {
                ret *= 3600;
            }
            return ret;
        }

        // 小于 60 的分钟数换算为秒
        public static int StrMinute(this string str)
        {
            int ret;
            // For example, "5" gives 300, and "75" is returned as 75.
            if (int.TryParse(str, out ret) && (ret < 60))
            {
                ret *= 60;
            }
            return ret;
        }

        // 秒数原样返回
        public static int StrSecond(this string str)
        {
            int ret;
            // Either branch returns ret, which holds the parsed value or 0 when parsing fails.
            if (int.TryParse(str, out ret))
            {
                return ret;
            }
            return ret;
        }

        public static string StrMode(this int mTy)
        {
            switch (mTy)
            {
                case MUSIC:
                    return "音乐提醒";
                // SHUTDOWN and TIMESHUTDOWN show the same text. NIL and unknown types fall through to
                // the error text.
                case SHUTDOWN:
                    return "定时关机";
                case LOCKDELAY:
                    return "延时锁屏";
                case TIMESHUTDOWN:
                    return "定时关机";
                case USEPERIOD:
                    return "使用时段";
                default:
                    return "参数错误!";
            }
        }
    }
}
