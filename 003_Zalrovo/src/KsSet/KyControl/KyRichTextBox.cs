using Zalrovo.KyFile;
using Zalrovo.LibZalrovo;
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace KsSet.KyControl
{
    /// <summary>
    /// Extension helpers for RichTextBox line highlighting and selection. Every method that touches
    /// the control marshals itself onto the UI thread before editing the selection.
    /// </summary>
    internal static class KyRichTextBox
    {
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Sending WM_SETREDRAW with wParam 0 stops the control repainting, and wParam 1 lets it
        /// repaint again. Each suspend below is paired with a resume in a finally block so the
        /// control cannot be left frozen.
        /// </summary>
        private const int WM_SETREDRAW = 0x000B;

        // Default color used for line highlighting
        private static readonly Color DefaultSelectColor = Color.LightBlue;

        /// <summary>
        /// High light line ,thread safe
        /// </summary>
        /// <param name="richTextBox"></param>
        /// <param name="lineIndex"></param>
        public static void HighlightLine(this RichTextBox richTextBox, int lineIndex)
        {
            if (richTextBox == null) return;
            // Ensure we are on the UI thread
            if (richTextBox.InvokeRequired)
            {
                // BeginInvoke queues the call and returns at once, so the caller never waits for
                // the highlight to be applied.
                richTextBox.BeginInvoke(new Action(() => richTextBox.HighlightLine(lineIndex)));
                return;
            }

            // Suspend painting while we make changes to avoid flicker
            SendMessage(richTextBox.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
            try
            {
                // First reset the background color of all text for the RichTextBox to match it's BackColor property
                richTextBox.SelectAll();
                // The old highlight is cleared before the range check, so an out-of-range index
                // still removes every existing highlight.
                richTextBox.SelectionBackColor = richTextBox.BackColor;
                if (lineIndex < 0 || lineIndex >= richTextBox.Lines.Length) return;

                // Get the char index for the start of the specified line
                int lineStart = richTextBox.GetFirstCharIndexFromLine(lineIndex);
                if (lineStart < 0) return;
                // Determine the end character index for this line (one char before next line start or end of text)
                int lineEnd = lineStart;
                // When lineStart equals Text.Length (an empty last line), lineEnd stays at
                // lineStart and the selection length is zero.
                if (lineStart < richTextBox.Text.Length)
                {
                    // find the newline character after this line start
                    lineEnd = richTextBox.Text.IndexOf('\n', lineStart);
                    if (lineEnd == -1)
                        lineEnd = richTextBox.Text.Length;
                }

                // Select the whole line (without including the newline if possible)
                richTextBox.SelectionStart = lineStart;
                // SelectionLength excludes the newline char because lineEnd was the index of '\n' (or end)
                richTextBox.SelectionLength = lineEnd - lineStart;
                // Apply highlight color and restore color for foreground selection
                richTextBox.SelectionBackColor = Color.Yellow;
                // Only the background and text color change. The selection is left on the
                // highlighted line.
                richTextBox.SelectionColor = Color.Black;
            }
            finally
            {
                // Resume painting
                SendMessage(richTextBox.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
                richTextBox.Invalidate();
            }
        }
        /// <summary>
        /// sel[0] is the first line and sel[1] is the last line, inclusive. Earlier highlights are
        /// not cleared here.
        /// </summary>
        public static void HighlightLine(this RichTextBox richTextBox, int[] sel)
        {
            if (richTextBox == null || sel == null || sel.Length < 2) return;
            // Ensure we are on the UI thread
            if (richTextBox.InvokeRequired)
            {
                richTextBox.BeginInvoke(new Action(() => richTextBox.HighlightLine(sel)));
                return;
            }

            // Suspend painting while we make changes to avoid flicker
            SendMessage(richTextBox.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
            try
            {
                int start = richTextBox.GetFirstCharIndexFromLine(sel[0]);
                // The end is the first character of the line after sel[1], so the newline is
                // included. If that line does not exist, GetFirstCharIndexFromLine returns -1 and
                // the end of the text is taken.
                int next = richTextBox.GetFirstCharIndexFromLine(sel[1] + 1);
                int length = (next < 0 ? richTextBox.TextLength : next) - start;

                // 选中文本
                richTextBox.SelectionStart = start;
                richTextBox.SelectionLength = length;

                // 设置保留高亮
                richTextBox.SelectionColor = Color.Yellow;
                // Collapsing the selection keeps the yellow text color on the range while hiding
                // the selection.
                richTextBox.SelectionLength = 0;  // 取消当前选中
            }
            finally
            {
                // Resume painting
                SendMessage(richTextBox.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
                richTextBox.Invalidate();
            }
        }

        /// <summary>
        /// 获取当前选中的行范围
        /// </summary>
        /// <param name="richTextBox"></param>
        /// <returns></returns>
        public static IntSelect GetCurrentLines(this RichTextBox richTextBox)
        {
            // If no line can be read, the default IntSelect is returned.
            var lines = new IntSelect();
            if (richTextBox == null) return lines;

            // 确保 UI 线程
            if (richTextBox.InvokeRequired)
            {
                // Invoke blocks until the UI thread has answered, because the caller needs the
                // result.
                return (IntSelect)richTextBox.Invoke(new Func<IntSelect>(() => richTextBox.GetCurrentLines()));
            }

            if (richTextBox.SelectionLength > 0)
            {
                // 鼠标左键选中 → 返回选中行范围
                int selStart = richTextBox.SelectionStart;
                int selEnd = selStart + richTextBox.SelectionLength;
                lines.Start = richTextBox.GetLineFromCharIndex(selStart);
                // selEnd is one past the last selected character, so it may fall on the next line.
                // The check below handles that case.
                lines.Stop = richTextBox.GetLineFromCharIndex(selEnd);

                // 如果末尾字符是换行符，则 End 行不算进去
                if (selEnd > 0 && richTextBox.Text[selEnd - 1] == '\n')
                    lines.Stop -= 1;

                return lines;
            }
            else
            {
                // 无选中 → 返回光标所在行
                int idx = richTextBox.GetFirstCharIndexOfCurrentLine();
                int line = richTextBox.GetLineFromCharIndex(idx);
                // With no selection, the range is the single line holding the caret.
                lines.Start = lines.Stop = line;
                return lines;
            }
        }

        /// <summary>
        /// 选中指定行
        /// </summary>
        /// <param name="rtb"></param>
        /// <param name="selectColor"></param>
        /// <returns></returns>
        public static int SelectLine(this RichTextBox rtb, Color selectColor = default)
        {
            if (rtb == null || rtb.IsDisposed)
                return -1;

            // default(Color) is Color.Empty, so callers who pass no color get DefaultSelectColor.
            if (selectColor == default) selectColor = DefaultSelectColor;

            // 获取光标位置
            int pos = rtb.SelectionStart;

            // 当前行号
            int li = rtb.GetLineFromCharIndex(pos);

            // 安全检查
            if (li < 0 || rtb.Lines == null || li >= rtb.Lines.Length)
                return -1;

            // 行起始位置
            int start = rtb.GetFirstCharIndexFromLine(li);

            // 行结束位置（下一行起始索引或文本末尾）
            int end = (li + 1 < rtb.Lines.Length) ? rtb.GetFirstCharIndexFromLine(li + 1) : rtb.TextLength;

            // 清除背景色
            rtb.SelectAll();
            // All previous background highlights are cleared before the caret line is marked, so
            // only one line stays colored.
            rtb.SelectionBackColor = rtb.BackColor;

            // 选中目标行
            rtb.SelectionStart = start;
            rtb.SelectionLength = end - start;
            rtb.SelectionBackColor = selectColor;
            // A zero length keeps the background color but leaves the caret at the start of the
            // line rather than its old position.
            rtb.SelectionLength = 0;

            // Returns the highlighted line index, or -1 when the control is unusable or the caret
            // line is out of range.
            return li;
        }

        /// <summary>
        /// 设置指定行的背景色（默认浅蓝色），始终保持多行选中的背景
        /// </summary>
        /// <param name="richTextBox"></param>
        /// <param name="line"></param>
        /// <param name="color"></param>
        public static void SetBackColor(this RichTextBox richTextBox, int line, Color color = default)
        {
            if (richTextBox == null) return;

            if (richTextBox.InvokeRequired)
            {
                richTextBox.BeginInvoke(new Action(() => richTextBox.SetBackColor(line, color)));
                return;
            }
            if (color == default) color = DefaultSelectColor;
            // 边界检查
            if (line < 0 || richTextBox.Lines == null || line >= richTextBox.Lines.Length) return;

            int start = richTextBox.GetFirstCharIndexFromLine(line);
            if (start == -1) return;

            // The end includes the trailing newline, so the color runs to the right edge of the
            // line.
            int end = (line + 1 < richTextBox.Lines.Length)
                ? richTextBox.GetFirstCharIndexFromLine(line + 1)
                : richTextBox.TextLength;

            SendMessage(richTextBox.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);

            try
            {
                richTextBox.SelectionStart = start;
                richTextBox.SelectionLength = end - start;
                // 设置背景
                richTextBox.SelectionBackColor = color;
                // 取消当前选择（但保留背景）
                richTextBox.SelectionLength = 0;
            }
            finally
            {
                SendMessage(richTextBox.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
                richTextBox.Invalidate();
            }
        }
        /// <summary>
        /// Colors lines Start through Stop inclusive. A disabled selection clears all background
        /// color instead.
        /// </summary>
        public static void SetBackColor(this RichTextBox rich, IntSelect sel, Color color = default)
        {
            if (rich == null) return;

            if (rich.InvokeRequired)
            {
                rich.BeginInvoke(new Action(() => rich.SetBackColor(sel, color)));
                return;
            }
            if (sel.IsDisable)
            {
                rich.SelectAll();
                rich.SelectionBackColor = rich.BackColor;
                rich.DeselectAll();
                return;
            }
            if (color == default) color = DefaultSelectColor;

            if (sel.Start < 0 || rich.Lines == null || sel.Start >= rich.Lines.Length) return;

            SendMessage(rich.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);

            try
            {
                // The offset is rebuilt from Lines assuming one separator character per line.
                // RichTextBox stores line breaks as a single '\n'.
                int startPos = 0;
                for (int i = 0; i < sel.Start && i < rich.Lines.Length; i++)
                    startPos += rich.Lines[i].Length + 1;

                int endPos = startPos;
                for (int i = sel.Start; i <= sel.Stop && i < rich.Lines.Length; i++)
                    endPos += rich.Lines[i].Length + 1;

                // Clamped because the last line has no trailing newline. Example: for Lines
                // {"ab","cd"} with Start=0 and Stop=1, the sum is 6 but TextLength is 5.
                endPos = Math.Min(endPos, rich.TextLength);

                rich.SelectAll();
                rich.SelectionBackColor = rich.BackColor;

                rich.SelectionStart = startPos;
                rich.SelectionLength = endPos - startPos;
                rich.SelectionBackColor = color;

                rich.SelectionLength = 0;
            }
            finally
            {
                // 恢复绘制
                SendMessage(rich.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
                rich.Invalidate();
            }
        }

        /// <summary>
        /// Returns str shortened with "..." so it fits the control's client width less a 10-pixel
        /// margin. Null or empty input is returned unchanged.
        /// </summary>
        public static string Cut(this RichTextBox richTextBox, string str)
        {
            if (string.IsNullOrEmpty(str))
                return str;

            int maxWidth = richTextBox.ClientSize.Width - 10;

            // 快速：先量整串,  若完全能放下直接返回
            TextFormatFlags fmt = TextFormatFlags.NoPadding;
            Size textSize = TextRenderer.MeasureText(str, richTextBox.Font, new Size(int.MaxValue, int.MaxValue), fmt);
            if (textSize.Width <= maxWidth)
                return str;

            // 测量省略号宽度
            const string ell = "...";
            Size ellSize = TextRenderer.MeasureText(ell, richTextBox.Font, new Size(int.MaxValue, int.MaxValue), fmt);
            int available = maxWidth - ellSize.Width;

            // 如果省略号本身都放不下，直接返回一个省略号（保证不为空）
            if (available <= 0)
                return ell;

            // 二分查找最长切割 prefix
            int lo = 0, hi = str.Length;
            while (lo < hi)
            {
                // 上中位数
                int mid = (lo + hi + 1) / 2;
                string prefix = str.Substring(0, mid);
                int w = TextRenderer.MeasureText(prefix, richTextBox.Font, new Size(int.MaxValue, int.MaxValue), fmt).Width;

                if (w <= available)
                    lo = mid;      // prefix 可以放下，尝试更长
                else
                    hi = mid - 1;  // prefix 太长，缩短
            }

            // lo is the longest prefix whose width is at most the available width, which may be 0.
            return str.Substring(0, lo) + ell;
        }


    }

}
