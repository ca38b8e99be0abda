/*
 * Reads a received data packet field by field to build a product-specific window. Run stores the
 * packet in shared static state, sets the read position past the first four bytes, and shows or
 * reuses the window chosen by the product number. GetByte, GetText and GetColor all read from that
 * packet at the same static Index. Because of this, the order of calls decides which bytes each
 * one reads.
 */
using LibZalrovo;
using LibZalrovo.Load;
using System;
using System.Drawing;
using System.Windows.Forms;
using Zalrovo.LibZalrovo;
using Zalrovo.Workdata;

namespace Zalrovo.FormTarget
{
    public class DisplayTarget
    {
        static byte[] PackageData = null;
        static string btnString = "";
        public static Color[] btnColor = {
        ColorTranslator.FromHtml("#3a90d1"),  // moderate_blue 适中蓝
        ColorTranslator.FromHtml("#55AA5E"),  // mint_sage 薄荷鼠尾草绿
        ColorTranslator.FromHtml("#3ac0d1"),  // medium_fresh_blue 适中鲜亮蓝
        ColorTranslator.FromHtml("#3a90d1"), // 复合
        ColorTranslator.FromHtml("#55AA5E") // 复合
    };

        static int Index = 0;
        static FormKS205 _ks205 = null;

        static int dollarIndex = 0;


        public static void Run(MainForm mf, byte[] dat)
        {
            if (mf == null || dat == null || mf.kvr == null || !KyState.IsMainFormActive) return;
            PackageData = dat;
            Index = 4; // PC=8FFF,成

            switch (mf.kvr.ProductNum)
            {
                case 8272:
                    ShowOrCreate(ref _ks205, () => new FormKS205(mf));
                    _ks205?.Rest();// A=f 重置按键
                    break;
            }
        }

        /// <summary>
        /// Reuses an existing window unless it has been disposed, bringing it back if hidden or
        /// minimized; BeginInvoke defers WinActivate.Run until the window's message loop processes
        /// it.
        /// </summary>
        private static void ShowOrCreate<T>(ref T form, Func<T> create) where T : Form
        {
            if (form != null && !form.IsDisposed)
            {
                if (!form.Visible)
                    form.Show();
                else if (form.WindowState == FormWindowState.Minimized)
                    form.WindowState = FormWindowState.Normal;
            }
            else
            {
                form = create();
                form.Show();
            }

            // 置顶 + 激活（所有窗体统一调用）
            var target = form;
            target.BringToFront();
            target.Activate();
            target.BeginInvoke(new MethodInvoker(() => WinActivate.Run(target)));
        }

        public static int GetByte()
        {
            // Returns -1 once the packet is used up or absent, so callers can tell the end apart
            // from a byte value of 0 to 255.
            if (PackageData == null || Index >= PackageData.Length) return -1;
            return PackageData[Index++];
        }

        /// <summary>
        /// 获取文本，同时提取 $ 后的提示文本（换行符 # -> \n）
        /// </summary>
        public static string GetText()
        {
            if (PackageData == null || Index >= PackageData.Length) return "";
            int size = Ksb.GetX(PackageData, Index);
            // When the stated length would run past the packet end, nothing is consumed and Index
            // stays put.
            if (Index + size > PackageData.Length) return "";

            // btnString and dollarIndex are kept for GetTips, which must therefore be called after
            // the GetText it belongs to. Example: "A#B$hint" yields "A\nB" here and "hint" from
            // GetTips.
            btnString = Ksb.UTF8X(PackageData, Index);
            Index += size;

            // 查找 $ 分割原文与提示
            dollarIndex = btnString.IndexOf('$');
            string text;
            if (dollarIndex >= 0)
                text = btnString.Substring(0, dollarIndex);
            else
                text = btnString;

            // 换行符还原
            return text.Replace('#', '\n');
        }

        /// <summary>
        /// 获取当前字符串中的提示文本（$ 后面的内容）
        /// </summary>
        public static string GetTips()
        {
            // A '$' as the last character, or no '$' at all, means there is no tip.
            if (dollarIndex < 0 || dollarIndex >= btnString.Length - 1)
                return "";
            return btnString.Substring(dollarIndex + 1);
        }

        public static Color GetColor()
        {
            int idx = GetByte();
            // Indexes 0 to 4 pick from btnColor; the -1 end marker and any larger byte fall back
            // to the system control colour.
            if (idx < 0 || idx >= btnColor.Length)
                return SystemColors.Control; // 默认按钮颜色
            return btnColor[idx];
        }
    }
}
