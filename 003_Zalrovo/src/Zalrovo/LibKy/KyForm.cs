/*
 * Positions and sizes WinForms windows relative to a parent form or to the screen's working area.
 * The parent-based SetLocation centres the current form on the parent's centre point and clamps it
 * into the working area of the screen that shows the parent. The Point overload centres on the
 * primary screen for (-1,-1); otherwise it places the form and lets CheckLocation pull it back
 * onto the primary screen. SetSame copies the parent's size and then centres over it, after
 * setting StartPosition to Manual so the assigned Location is the one WinForms uses.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Zalrovo.LibKy
{
    public static class KyForm
    {
        public static void SetLocation(this Form formCurr, Form formParent)
        {
            if (formCurr == null || formParent == null)
            {
                return;
            }
            // Example: a parent at Left 100 with Width 800 has centrex 500, so a 400-wide form
            // gets formLeft 300.
            int centrex = formParent.Left + formParent.Width / 2;
            int centrey = formParent.Top + formParent.Height / 2;

            int formLeft = centrex - formCurr.Width / 2;
            int formTop = centrey - formCurr.Height / 2;

            // Left and top are clamped before right and bottom, so a form larger than the working
            // area ends with its right and bottom edges inside and its left or top edge outside.
            Rectangle screenArea = Screen.FromControl(formParent).WorkingArea;
            if (formLeft < screenArea.Left)
                formLeft = screenArea.Left;
            if (formTop < screenArea.Top)
                formTop = screenArea.Top;
            if (formLeft + formCurr.Width > screenArea.Right)
                formLeft = screenArea.Right - formCurr.Width;
            if (formTop + formCurr.Height > screenArea.Bottom)
                formTop = screenArea.Bottom - formCurr.Height;
            formCurr.Location = new Point(formLeft, formTop);
        }
        /// <summary>
        /// 设置窗口的定位
        /// </summary>
        /// <param name="formCurr">当前需要被设置的窗口</param>
        /// <param name="location">-1,-1则居中</param>
        public static void SetLocation(this Form formCurr, Point location)
        {
            if (formCurr == null)
            {
                return;
            }
            // (-1,-1) centres on the primary screen, not the parent's, and skips CheckLocation.
            // Example: a 0,0,1920x1040 area and an 800x600 form give (560,220).
            if (location.X == -1 && location.Y == -1)
            {
                Rectangle screenArea = Screen.PrimaryScreen.WorkingArea;
                formCurr.Location = new Point(
                    screenArea.Left + (screenArea.Width - formCurr.Width) / 2,
                    screenArea.Top + (screenArea.Height - formCurr.Height) / 2
                );
                return;
            }
            // Any other point, including one with only one coordinate at -1, is applied as given
            // and then clamped.
            formCurr.Location = location;
            CheckLocation(formCurr);
        }
        public static void SetLocation(this Form formCurr, int x, int y)
        {
            SetLocation(formCurr, new Point(x, y));
        }
        public static void SetSameSize(this Form formCurr, Form formParent)
        {
            if (formCurr == null || formParent == null)
            {
                return;
            }
            formCurr.Size = formParent.Size;
        }
        public static void SetSame(this Form formCurr, Form formParent)
        {
            formCurr.StartPosition = FormStartPosition.Manual;
            // Size is set first because SetLocation centres using formCurr's Width and Height.
            // With equal sizes the form lands exactly over the parent unless clamping moves it.
            formCurr.SetSameSize(formParent);
            formCurr.SetLocation(formParent);
        }
        /// <summary>
        /// 检查窗口是否在屏幕上,如果在屏幕外则调整窗口位置
        /// </summary>
        public static void CheckLocation(this Form sf)
        {
            if (sf == null)
            {
                return;
            }
            // Clamps against the primary screen only, so a form on another monitor is moved onto
            // the primary one. Because of the else-if, a form wider than the area is aligned to
            // the left edge.
            Rectangle screenArea = Screen.PrimaryScreen.WorkingArea;
            bool isOffScreen = false;
            int x = sf.Left;
            int y = sf.Top;
            if (x < screenArea.Left)
            {
                x = screenArea.Left;
                isOffScreen = true;
            }
            else if (x + sf.Width > screenArea.Right)
            {
                x = screenArea.Right - sf.Width;
                isOffScreen = true;
            }

            if (y < screenArea.Top)
            {
                y = screenArea.Top;
                isOffScreen = true;
            }
            else if (y + sf.Height > screenArea.Bottom)
            {
                y = screenArea.Bottom - sf.Height;
                isOffScreen = true;
            }
            // Location is assigned only when a clamp actually changed x or y.
            if (isOffScreen)
                sf.Location = new Point(x, y);
        }
    }
}
