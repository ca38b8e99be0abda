/*
 * Holds one four-byte function setting in static state and turns it into display text. Set unpacks
 * a byte buffer through the shared NodeX into a one-byte field and a 16-bit code, and Get packs
 * the same two fields back in the same order. KeySet and KeyGet change and read the code directly.
 * Text reads the code's top four bits as a mode and the whole code as a named shortcut, a numbered
 * key or a clipboard slot. It looks names up in paired English/Chinese tables and passes both
 * texts to ML.GetText.
 */
using System.Collections.Generic;
using LibZalrovo;
using Zalrovo.Workdata;

namespace Zalrovo.Part
{
    internal static class DataFunction
    {
        /// <summary>
        /// Shared four-byte buffer used by Set, Get and Text; the class is static, so every caller
        /// works on this one instance.
        /// </summary>
        private static readonly NodeX nodeX = new NodeX(4);

        // Data;
        private static byte noUse;
        /// <summary>
        /// The 16-bit function code. Its top nibble selects the mode (0x0000, 0x8000, 0x9000 or
        /// 0xA000), and the whole value is matched against the key tables.
        /// </summary>
        private static ushort para;

        private const int NodeMax = 4;

        // Init, Set, Get;
        public static void Init()
        {
            noUse = 0;
            para = 0;
        }
        /// <summary>
        /// A missing or wrong-length buffer clears both fields instead of throwing. The code then
        /// becomes 0, which Text shows as the system mode with no matching key, so it returns
        /// "...".
        /// </summary>
        public static void Set(byte[] bDat)
        {
            if (bDat == null || bDat.Length != 4)
            {
                Init();
                return;
            }

            nodeX.Set(bDat);
            // Rest is called between loading and reading, just as Get calls it before writing. The
            // field order (one byte, then 16 bits) must stay the same here and in Get.
            nodeX.Rest();

            // Process;
            noUse = nodeX.U8G();
            para = nodeX.U16G();
        }
        public static byte[] Get()
        {
            // Process;
            nodeX.Rest();
            nodeX.U8S(noUse);
            nodeX.U16S(para);

            return nodeX.Get();
        }

        // 键位设置/读取;
        public static void KeySet(int comm) { para = (ushort)comm; }
        public static ushort KeyGet() { return para; }

        // The "Unicode".
        public const ushort VK_MEDIA_NEXT_TRACK = 0x_0300;  // 0x0300	Next Track key
        public const ushort VK_MEDIA_PREV_TRACK = 0x_0301;  // 0x0301	Previous Track key
        public const ushort VK_MEDIA_STOP = 0x_0302;        // 0x0302	Stop Media key
        public const ushort VK_MEDIA_NONE = 0x_03FF;        // 0x03FF	None standardization key - Key be System;
        public const ushort VK_MEDIA_PLAY_PAUSE = 0x_0304;  // 0x0304	Play/Pause Media key
        public const ushort VK_VOLUME_MUTE = 0x_0305;       // 0x0305	Mute the volume
        public const ushort VK_VOLUME_UP = 0x_0306;         // 0x0306	Increase the volume level
        public const ushort VK_VOLUME_DOWN = 0x_0307;       // 0x0307	Decrease the volume level
        public const ushort VK_LAUNCH_PLAYER = 0x_0308;     // 0x0308	Start Player Application key
        public const ushort VK_LAUNCH_MAIL = 0x_0309;       // 0x0309	Start Mail Application key
        public const ushort VK_LAUNCH_COUNTER = 0x_030A;    // 0x030A	Start Calculator Application key
        public const ushort VK_LAUNCH_COMPUTE = 0x_030B;    // 0x030B	Start My Computer Application key
        public const ushort VK_BROWSER_SEARCH = 0x_030C;    // 0x030C	Start Browser Search key
        public const ushort VK_BROWSER_HOME = 0x_030D;      // 0x030D	Start Browser Home key
        public const ushort VK_BROWSER_BACK = 0x_030E;      // 0x030E	Start Browser Back key
        public const ushort VK_BROWSER_FORWARD = 0x_030F;   // 0x030F	Start Browser Forward key
        public const ushort VK_BROWSER_STOP = 0x_0310;      // 0x0310	Start Browser Stop key
        public const ushort VK_BROWSER_REFRESH = 0x_0311;   // 0x0311	Start Browser Refresh key

        // 特殊按键; Surface.
        public const ushort VK_POWER = 0x_0200;        // 0x0200	电源开关键
        public const ushort VK_SLEEP = 0x_0201;        // 0x0201	睡眠键
        public const ushort VK_WAKE = 0x_0202;         // 0x0202	唤醒键

        // 动作;
        // 屏蔽(0)/锁定(1);
        public const int iClipLock = 0b_0_001_0000_0000;

        // 功能模式显示;
        public static string ModeName(int mode)
        {
            // Returns null for a mode missing from the English table, which Text turns into the
            // unknown-command message. A missing Chinese entry falls back to the English text key.
            if (StrFuntionMode.TryGetValue(mode, out string mTextEn))
            {
                if (!StrFuntionModeZh.TryGetValue(mode, out string mTextZh)) mTextZh = mTextEn;
                return ML.GetText(mTextEn, mTextZh);
            }

            return null;
        }

        // 快捷键功能显示;
        public static string KeyName(int code)
        {
            // Same lookup as ModeName, but keyed by the full 16-bit code rather than its top
            // nibble.
            if (StrKeyName.TryGetValue(code, out string mTextEn))
            {
                if (!StrKeyNameZh.TryGetValue(code, out string mTextZh)) mTextZh = mTextEn;
                return ML.GetText(mTextEn, mTextZh);
            }

            return null;
        }

        // 剪贴板数据锁定功能显示;
        public static string ClipLock(int dat)
        {
            // For example, 0x9105 has bit 0x100 set and reads as locked, while 0x9005 reads as
            // unlocked.
            return ((dat & iClipLock) > 0)
                ? ML.GetText("Fn_Locked", "已锁")
                : ML.GetText("Fn_Unlocked", "未锁");
        }

        // 屏幕显示;
        public static string Text
        {
            get
            {
                // 避免错误数据;
                if (nodeX == null || nodeX.Length != 4) return "...";

                int dat = KeyGet();  // 获得FuntionMode和FuntionCode;

                // Only the top nibble picks the mode, so 0x8E50 maps to 0x8000 and 0x0300 maps to
                // the system mode.
                string sMode = ModeName(dat & 0xF000);

                // 显示错误判断;
                if (sMode == null) return ML.GetText("Fn_Unknown", "未知指令!");

                sMode += " - ";

                // 快捷功能键;
                string sKey = KeyName(dat);
                if (sKey != null) return sMode + sKey;

                // 数字按键;
                if (dat >= 0x8000 && dat < 0x8120)
                {
                    // Subtracting 0x7FFF makes the number one-based: 0x8000 shows as 1 and 0x811F
                    // as 288.
                    dat -= 0x7FFF;
                    sMode += ML.GetText("Fn_NumKey", "数字键") + dat.ToString();
                    return sMode;
                }

                // 剪切板操作;
                // n：选择排号；[0-31]
                if (dat >= 0x9000 && dat < 0x9120)
                {
                    // Only the low five bits give the slot, shown one-based, and the lock bit does
                    // not change the number. For example, 0x9105 shows the locked text, then slot
                    // 6.
                    sMode += ClipLock(dat)
                        + ML.GetText("Fn_NumKey", "数字键")
                        + ((dat & 31) + 1).ToString();

                    return sMode;
                }
                // Codes in a known mode that match no table entry and neither range end here, for
                // example any 0xA000 code.
                return "...";
            }
        }

        // 所有功能集;

        // 模式;
        private static readonly Dictionary<int, string> StrFuntionMode = new Dictionary<int, string>()
        {
            { 0x_0000, "Fn_ModeSystem" }, { 0x_8000, "Fn_ModeSoft" },
            { 0x_9000, "Fn_ModeClip" }, { 0x_A000, "Fn_ModeCon" }
        };
        private static readonly Dictionary<int, string> StrFuntionModeZh = new Dictionary<int, string>()
        {
            { 0x_0000, "系统功能" }, { 0x_8000, "软件控制" },
            { 0x_9000, "剪贴控制" }, { 0x_A000, "专用代码" }
        };

        // 快捷键;
        public static Dictionary<int, string> StrKeyName = new Dictionary<int, string>()
        {
            { 0x_0300, "Fn_Next" }, { 0x_0301, "Fn_Prev" }, { 0x_0302, "Fn_Stop" }, { 0x_03FF, "Fn_Spare" },
            { 0x_0304, "Fn_PlayPause" }, { 0x_0305, "Fn_Mute" }, { 0x_0306, "Fn_VolUp" }, { 0x_0307, "Fn_VolDown" },
            { 0x_0308, "Fn_Player" }, { 0x_0309, "Fn_Mail" }, { 0x_030A, "Fn_Calc" }, { 0x_030B, "Fn_MyPC" },
            { 0x_030C, "Fn_Search" }, { 0x_030D, "Fn_Home" }, { 0x_030E, "Fn_Back" }, { 0x_030F, "Fn_Forward" },
            { 0x_0310, "Fn_Stop" }, { 0x_0311, "Fn_Refresh" },
            { 0x_0200, "Fn_Power" }, { 0x_0201, "Fn_Sleep" }, { 0x_0202, "Fn_Wake" },
            // 自建
            { 0x_8E50, "Fn_Boss" }, { 0x_8E60, "Fn_OneKey" },
            { 0x_9E90, "Fn_ClipSwitch" }, { 0x_9EA0, "Fn_ClipClearAll" }, { 0x_9EA2, "Fn_ClipClearLock" }, { 0x_9EA4, "Fn_ClipClearNoLock" }, { 0x_9EB0, "Fn_ClipPasteNoLock" },
        };
        private static readonly Dictionary<int, string> StrKeyNameZh = new Dictionary<int, string>()
        {
            { 0x_0300, "下一个" }, { 0x_0301, "上一个" }, { 0x_0302, "停止" }, { 0x_03FF, "出错备用" },
            { 0x_0304, "播放/暂停" }, { 0x_0305, "静音" }, { 0x_0306, "音量加" }, { 0x_0307, "音量减" },
            { 0x_0308, "播放器" }, { 0x_0309, "邮件" }, { 0x_030A, "计算器" }, { 0x_030B, "我的电脑" },
            { 0x_030C, "搜索" }, { 0x_030D, "主页" }, { 0x_030E, "后退" }, { 0x_030F, "前进" },
            { 0x_0310, "停止" }, { 0x_0311, "刷新" },
            { 0x_0200, "电源开关" }, { 0x_0201, "睡眠键" }, { 0x_0202, "唤醒键" },
            // 自建
            { 0x_8E50, "隐私保护" }, { 0x_8E60, "一键启动" },
            { 0x_9E90, "显示开关" }, { 0x_9EA0, "全部清除" }, { 0x_9EA2, "清除锁定" }, { 0x_9EA4, "清除未锁" }, { 0x_9EB0, "粘贴未锁" },
        };
    }
}
