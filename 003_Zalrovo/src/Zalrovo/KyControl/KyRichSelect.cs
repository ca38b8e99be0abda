/*
 * Adds line-based selection to RichTextBox controls, plus helpers around it. InitSelectEvent keeps
 * an IntSelect in the box's Tag, reached through GetState, and updates it in place on Ctrl+A and
 * left mouse-up. It repaints the selected lines and raises a callback only when the range changes,
 * while the mouse wheel moves a single selected line up or down through another callback.
 * KyRichSelectData wraps the same kind of selection with a byte-array list and a display caption.
 * KyRichTextBoxMouse tells a click from a drag, and MaxOfLine estimates how many characters fit on
 * one line.
 */
using LibZalrovo;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Zalrovo.LibZalrovo;
using Zalrovo.Workdata;
using KsSet.KyControl;

namespace Zalrovo.KyControl
{
    public class KyRichTextBoxMouse
    {
        /// <summary>
        /// Movement must exceed this many pixels on either axis: from a press at (5,5), a move to
        /// (16,5) counts as a drag but (15,5) does not.
        /// </summary>
        private const int DragThreshold = 10;
        private bool _leftMouseDown;
        private Point _mouseDownPos;
        private bool _isDragSelecting;

        public void Down(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                _leftMouseDown = true;
                _mouseDownPos = e.Location;
                _isDragSelecting = false;
            }
        }

        public void Move(MouseEventArgs e)
        {
            if (!_leftMouseDown || _isDragSelecting) return;

            var dx = Math.Abs(e.X - _mouseDownPos.X);
            var dy = Math.Abs(e.Y - _mouseDownPos.Y);

            if (dx > DragThreshold || dy > DragThreshold) _isDragSelecting = true;
        }

        /// <summary>
        /// Clears the pressed flag but keeps _isDragSelecting, which Down resets on the next left
        /// press.
        /// </summary>
        public bool Up()
        {
            _leftMouseDown = false;
            return _isDragSelecting
;
        }
    }

    /// <summary>
    /// RichTextBox 静态扩展（行级选择）
    /// </summary>
    public static class KyRichSelect
    {
        public static void InitSelectEvent(this RichTextBox rtb, Action SelectEna, Action<bool> WheelUp, IntSelect data)
        {
            // Passing null gives the box a fresh selection object; the one stored here is later
            // changed in place, so a caller-supplied object sees every update.
            rtb.Tag = data ?? new IntSelect();

            // 1. Ctrl+A 全选（仅行选择）
            rtb.KeyDown += (s, e) =>
            {
                if (e.Control && e.KeyCode == Keys.A)
                {
                    e.SuppressKeyPress = true; // 阻止默认文字全选
                    var o = rtb.GetState();
                    var n = new IntSelect();

                    // 有内容 → 全选所有行
                    if (rtb.Lines.Length != 0)
                    {
                        n.Start = 0;
                        n.Stop = rtb.Lines.Length - 1;
                    }
                    else
                    {
                        // 空内容 → 强制禁用
                        n.SetDisable();
                    }

                    // 状态变化才触发（避免重复在空文本框再次绘制）
                    if (o.Start != n.Start || o.Stop != n.Stop)
                    {
                        // Copying into o rather than replacing it keeps the same object in Tag and
                        // in any holder of the original reference.
                        o.Start = n.Start;
                        o.Stop = n.Stop;
                        if (rtb.Text != "")
                            KyRichTextBox.SetBackColor(rtb, o);
                        SelectEna?.Invoke();
                    }
                }
            };

            // 2. 鼠标松开：单击选中整行
            rtb.MouseUp += (s, e) =>
            {
                if (e.Button != MouseButtons.Left) return;

                var o = rtb.GetState();
                // An empty box gets a disabled selection; otherwise KyRichTextBox.GetCurrentLines
                // supplies the range to compare against the stored one.
                var n = rtb.Text == "" ? new IntSelect { } : KyRichTextBox.GetCurrentLines(rtb);

                // 空内容强制禁用
                if (rtb.Text == "")
                    n.SetDisable();

                // 状态变化才触发
                if (o.Start != n.Start || o.Stop != n.Stop)
                {
                    o.Start = n.Start;
                    o.Stop = n.Stop;
                    if (rtb.Text != "")
                        KyRichTextBox.SetBackColor(rtb, o);

                    SelectEna?.Invoke();
                }
            };

            // 3. 鼠标滚轮
            rtb.MouseWheel += (s, e) =>
            {
                var id = rtb.GetState();
                // Wheel moves need exactly one selected line and a neighbour in the scroll
                // direction: with five lines and line index 4 selected, scrolling down fails
                // because 4 is not less than 4.
                if (id.IsDisable || id.Count != 1)
                    KySound.Ng();

                else if (e.Delta > 0 && id.Start > 0)
                {
                    KySound.Beep();
                    WheelUp.Invoke(true);
                }
                else if (e.Delta < 0 && id.Start < rtb.Lines.Length - 1)
                {
                    KySound.Beep();
                    WheelUp.Invoke(false);
                }
                else
                {
                    KySound.Ng();
                }
            };
        }

        public static IntSelect GetState(this RichTextBox rtb)
        {
            if (!(rtb.Tag is IntSelect data))
            {
                data = new IntSelect();
                rtb.Tag = data;
            }
            return data;
        }
    }

    public class KyRichSelectData
    {
        public IntSelect id = new IntSelect { };
        public List<byte[]> data;
        public bool EnaDelect => id.IsSelect;
        public bool EnaPaste => data != null;

        public string Text
        {
            get
            {
                if (id.IsDisable) return ML.GetText("Rs_NoSelect", "未选择");
                if (id.Count == 1) return string.Format(ML.GetText("Rs_Single", "选择:第{0}行"), id.Start + 1);
                return string.Format(ML.GetText("Rs_Multi", "选择:第{0}行 - {1}行"), id.Start + 1, id.Stop + 1);
            }
        }

        public int Start { get { return id.Start; } set { id.Start = value; } }
        public int Stop { get { return id.Stop; } set { id.Stop = value; } }
        public int Line { get { return id.Line; } set { id.Line = value; } }
    }


    /// <summary>
    /// WinForms 控件通用功能静态扩展类
    /// 包含 TextBox / RichTextBox 的自动换行最大字符数计算等通用功能
    /// </summary>
    public static class KyControl
    {
        /// <summary>
        /// 计算当前字体下，单行纯 ASCII 字母能容纳的最大字符数（不换行）
        /// 扩展方法，可直接作为 TextBox 实例方法调用
        /// </summary>
        /// <param name="tb">当前操作的TextBox实例</param>
        /// <returns>单行最大字符数</returns>
        public static int MaxOfLine(this TextBox tb)
        {
            if (tb == null) return 0;

            using (Graphics g = tb.CreateGraphics())
            {
                // 单字母宽度
                var m = TextRenderer.MeasureText(g, "M", tb.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);

                // 安全系数
                int w = tb.ClientSize.Width - 4;

                // Example: a client width of 300 and an 'M' 10 pixels wide give (296 / 10) - 2 =
                // 27 characters; a zero-width measurement returns 0 instead of dividing by zero.
                return m.Width > 0 ? (w / m.Width) - 2 : 0;
            }

        }

        /// <summary>
        /// 计算当前字体下，单行纯 ASCII 字母能容纳的最大字符数（不换行）
        /// 扩展方法，可直接作为 RichTextBox 实例方法调用
        /// </summary>
        /// <param name="rb">当前操作的RichTextBox实例</param>
        /// <returns>单行最大字符数</returns>
        public static int MaxOfLine(this RichTextBox rb)
        {
            if (rb == null) return 0;

            using (Graphics g = rb.CreateGraphics())
            {
                // 单字母宽度
                var m = TextRenderer.MeasureText(g, "M", rb.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);

                // 安全系数
                int w = rb.ClientSize.Width - 4;

                // Same estimate as the TextBox overload, using the rich box's client width and
                // font.
                return m.Width > 0 ? (w / m.Width) - 2 : 0;
            }

        }
       
    }
}
