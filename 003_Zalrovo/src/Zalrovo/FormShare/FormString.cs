/*
 * Shows a text in a modal window sized and placed like its owner, either for editing a string or
 * as a read-only help page. Show opens the dialog and records it in a static slot so Stop can
 * close it from elsewhere; the window also closes as soon as it loses focus. On close,
 * FormDisplay_FormClosed decides the result and raises OnClose, which Show captures and returns:
 * the edited text in modify mode if it differs from the original, otherwise null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Zalrovo.LibKy;

namespace Zalrovo.FormShare
{
    public class FormString : LangForm
    {
        /// <summary>
        /// Points at the dialog currently open through Show, and is cleared when it closes, so Stop
        /// has something to close only while one is showing.
        /// </summary>
        private static FormString _currentInstance;

        public enum DisplayMode
        {
            CharacterModify,
            HelpDocument
        }

        public event Action<string> OnClose;

        private readonly string _originalText;
        private readonly DisplayMode _displayMode; // 添加显示模式字段

        private System.ComponentModel.IContainer components;
        private RichTextBox RichText;
        private ContextMenuStrip MenuRich;
        private ToolStripMenuItem BtnRest;
        private ToolStripMenuItem BtnClean;

        public FormString(DisplayMode displayMode, string displayText)
        {
            InitializeComponent();

            _originalText = displayText;
            _displayMode = displayMode;
            Text = GetDisplayTitle(displayMode);

            Workdata.ML.LoadMenuLanguage(MenuRich, Name);

            RichText.Text = displayText;

            if (displayMode == DisplayMode.HelpDocument)
            {
                // 帮助文档模式：只读，禁用右键菜单
                RichText.ReadOnly = true;
                // Removing the menu also takes away the restore and clear items, so help text
                // cannot be reset or emptied from the window.
                RichText.ContextMenuStrip = null;
            }

            // 绑定右键菜单事件
            BtnRest.Click += BtnRest_Click;
            BtnClean.Click += BtnClean_Click;
            FormClosed += FormDisplay_FormClosed;

            // Losing focus to another window ends the dialog the same way as closing it, so the
            // result is decided at that moment.
            Deactivate += (s, e) => Close();
        }

        private static string GetDisplayTitle(DisplayMode displayMode)
        {
            switch (displayMode)
            {
                case DisplayMode.CharacterModify:
                    return Workdata.ML.GetText("Fst_CharModify", "字符修改");
                case DisplayMode.HelpDocument:
                    return Workdata.ML.GetText("Fst_HelpDoc", "帮助文档");
                default:
                    return Workdata.ML.GetText("Fst_Display", "显示");
            }
        }

        /// <summary>
        /// 复原按钮点击事件：将富文本框内容恢复为原始字符串
        /// </summary>
        private void BtnRest_Click(object sender, EventArgs e)
        {
            RichText.Text = _originalText;
        }

        /// <summary>
        /// 清除按钮点击事件：清空富文本框所有内容
        /// </summary>
        private void BtnClean_Click(object sender, EventArgs e)
        {
            // After clearing, the empty text differs from any non-empty original, so closing in
            // modify mode then returns an empty string rather than null.
            RichText.Clear();
        }

        /// <summary>
        /// 窗体关闭事件：根据显示模式处理返回数据
        /// </summary>
        private void FormDisplay_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Example in modify mode: original "abc" edited to "abd" returns "abd"; edited and
            // then restored to "abc" returns null, since only the final text is compared.
            string result = null;

            if (_displayMode == DisplayMode.HelpDocument)
            {
                // 帮助文档模式：直接返回null，无返回值
                result = null;
            }
            else
            {
                // 字符修改模式：比对富文本框内容与原始字符串
                // 有修改则返回修改后字符串，无修改/无返回值则返回null
                if (RichText.Text != _originalText)
                    result = RichText.Text;
            }

            // 触发关闭事件，传递返回值
            OnClose?.Invoke(result);
        }

        /// <summary>
        /// 静态显示方法（核心）：
        /// 支持字符修改/帮助文档两种模式
        /// 字符修改：返回值=修改后字符串（有修改）/null（无修改/无返回值）
        /// 帮助文档：无返回值，返回null
        /// </summary>
        public static string Show(Form sf, DisplayMode displayMode, string displayText)
        {
            string result = null;

            using (var form = new FormString(displayMode, displayText))
            {
                // Set before ShowDialog so Stop can reach this dialog while Show is blocked; the
                // FormClosed handler below clears it again.
                _currentInstance = form;

                // 基础窗口定位（与父窗口完全对齐）
                form.StartPosition = FormStartPosition.Manual;
                KyForm.SetSameSize(form, sf);
                KyForm.SetLocation(form, sf);

                form.OnClose += (value) => result = value;
                form.FormClosed += (s, e) => _currentInstance = null;

                // 模态显示弹窗
                form.ShowDialog(sf);
            }

            // 返回处理结果
            return result;
        }

        /// <summary>
        /// 便捷方法：打开字符修改窗口（有返回值）
        /// </summary>
        public static string ShowModify(Form owner, string displayText)
        {
            return Show(owner, DisplayMode.CharacterModify, displayText);
        }

        /// <summary>
        /// 便捷方法：打开帮助文档窗口（无返回值）
        /// 返回null，文本框只读，无右键菜单
        /// </summary>
        public static string ShowHelp(Form owner, string displayText)
        {
            return Show(owner, DisplayMode.HelpDocument, displayText);
        }

        public void ReloadLanguage()
        {
            Text = GetDisplayTitle(_displayMode);
            Workdata.ML.LoadMenuLanguage(MenuRich, Name);
        }

        public static void Stop()
        {
            if (_currentInstance != null && !_currentInstance.IsDisposed)
            {
                // Close raises FormClosed, so the caller of Show still gets the usual result and
                // the static slot is cleared.
                _currentInstance.Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            RichText = new RichTextBox();
            MenuRich = new ContextMenuStrip(components);
            BtnRest = new ToolStripMenuItem();
            BtnClean = new ToolStripMenuItem();
            MenuRich.SuspendLayout();
            SuspendLayout();

            RichText.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            RichText.ContextMenuStrip = MenuRich;
            RichText.Font = new Font("宋体", 10.5f, FontStyle.Regular, GraphicsUnit.Point, 134);
            RichText.Location = new Point(13, 12);
            RichText.Name = "RichText";
            RichText.Size = new Size(376, 405);
            RichText.TabIndex = 0;
            RichText.Text = "";

            MenuRich.Items.AddRange(new ToolStripItem[] { BtnRest, BtnClean });
            MenuRich.Name = "MenuRich";
            MenuRich.Size = new Size(101, 48);

            BtnRest.Name = "BtnRest";
            BtnRest.Size = new Size(100, 22);
            BtnRest.Text = "复原";

            BtnClean.Name = "BtnClean";
            BtnClean.Size = new Size(100, 22);
            BtnClean.Text = "清除";

            ClientSize = new Size(406, 431);
            Controls.Add(RichText);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FormString";
            MenuRich.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
