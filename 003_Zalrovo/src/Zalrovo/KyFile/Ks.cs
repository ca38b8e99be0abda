using System;
using System.IO;
using System.Windows.Forms;

namespace Zalrovo.KyFile
{
    /// <summary>
    /// 程序运行设置
    /// </summary>
    public static class Ks
    {
        /// <summary>KySound plays ok/ng only when this is true.</summary>
        public static bool IsMuteRun = true;
        /// <summary>KySound beeps only when this is true.</summary>
        public static bool IsMuteBeep = true;

        /// <summary>当前打开的子窗口</summary>
        public static Form SubForm { get; private set; }

        public static void StartSub(Form form)
        {
            SubForm = form;
        }

        public static void EndSub(Form form)
        {
            if (SubForm == form)
                SubForm = null;
        }
    }

    public static class Kyf
    {
        /// <summary>
        /// 数据文件路径: the base directory's Save folder, created if missing.
        /// </summary>
        public static string GetPath(string fileName)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Save");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, fileName);
        }
    }
}
