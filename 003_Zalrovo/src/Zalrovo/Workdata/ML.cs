using System.Collections.Generic;
using System.Windows.Forms;

namespace Zalrovo.Workdata
{
    /// <summary>
    /// 多语言文本: the current language's entries, keyed by text key, by form Name and by
    /// "formName.controlName". Without an entry the built-in (Chinese) text or the designer text
    /// stays as it is.
    /// </summary>
    public static class ML
    {
        public const string Mate_DataEmpty = nameof(Mate_DataEmpty);
        public const string Mate_NoTarget = nameof(Mate_NoTarget);

        private static readonly Dictionary<string, string> texts = new Dictionary<string, string>();

        /// <summary>
        /// 当前语言的文本, 没有则返回内置文本(从不返回null)
        /// </summary>
        public static string GetText(string key, string fallback)
        {
            return key != null && texts.TryGetValue(key, out string text) && text != null ? text : fallback ?? "";
        }

        /// <summary>
        /// 窗体及其控件的文本
        /// </summary>
        public static void LoadFormLanguage(Form form)
        {
            if (texts.TryGetValue(form.Name, out string text))
                form.Text = text;
            LoadControls(form.Controls, form.Name);
        }

        private static void LoadControls(Control.ControlCollection controls, string formName)
        {
            foreach (Control c in controls)
            {
                if (texts.TryGetValue(formName + "." + c.Name, out string text))
                    c.Text = text;
                LoadControls(c.Controls, formName);
            }
        }

        /// <summary>
        /// 菜单项的文本
        /// </summary>
        public static void LoadMenuLanguage(ToolStrip menu, string formName)
        {
            LoadItems(menu.Items, formName);
        }

        private static void LoadItems(ToolStripItemCollection items, string formName)
        {
            foreach (ToolStripItem item in items)
            {
                if (texts.TryGetValue(formName + "." + item.Name, out string text))
                    item.Text = text;
                if (item is ToolStripDropDownItem drop)
                    LoadItems(drop.DropDownItems, formName);
            }
        }
    }
}
