/*
 * Sizes a Form or Button to a bitmap and clips it to the bitmap's non-background pixels, so only
 * the drawn shape shows and takes clicks. CreateControlRegion sets the size and look, then asks
 * CalculateControlGraphicsPath for the outline. That helper takes the top-left pixel's color as
 * the background and scans each row, adding a one-pixel-tall rectangle for every run of other
 * colors. Any other control type is only resized.
 */
using Zalrovo.LibZalrovo;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LibZalrovo
{
    public class BitmapRegion
    {
        /// <summary>
        /// 根据指定的bitmap创建窗体或者控件的正确
        /// </summary>
        /// <param name="control">Form或者Control控件</param>
        /// <param name="bitmap">要设置窗体或者控件的并且显示的图片 </param>
        public static void CreateControlRegion(Control control, Bitmap bitmap)
        {
            if (control == null || bitmap == null)
            {
                return;
            }
            control.Width = bitmap.Width;
            control.Height = bitmap.Height;
            if (control is Form)//如果control是一个form窗体
            {
                Form form = (Form)control;
                form.Width = control.Width;
                form.Height = control.Height;
                form.FormBorderStyle = FormBorderStyle.None;
                form.BackgroundImage = bitmap;
                // The path is disposed once the Region has been built from it.
                using (GraphicsPath graphicsPath = CalculateControlGraphicsPath(bitmap))
                    form.Region = new Region(graphicsPath);
            }
            else if (control is Button)//如果control是一个button按钮
            {
                Button button = (Button)control;
                button.Text = "";
                button.Cursor = Cursors.Hand;
                button.BackgroundImage = bitmap;
                using (GraphicsPath graphicsPath = CalculateControlGraphicsPath(bitmap))
                    button.Region = new Region(graphicsPath);
            }
        }
        /// <summary>
        /// 根据图片的透明区域计算出窗体或者控件的区域
        /// </summary>
        /// <param name="bitmap">bitmap图片</param>
        /// <returns></returns>
        private static GraphicsPath CalculateControlGraphicsPath(Bitmap bitmap)
        {
            GraphicsPath graphicsPath = new GraphicsPath();
            // Every pixel exactly equal to the top-left pixel counts as transparent, wherever it
            // appears, including inside the shape.
            Color colorTransparent = bitmap.GetPixel(0, 0);
            int colOpaquePixel = 0;
            for (int row = 0; row < bitmap.Height; row++)
            {
                for (int col = 0; col < bitmap.Width; col++)
                {
                    if (bitmap.GetPixel(col, row) != colorTransparent)
                    {
                        colOpaquePixel = col;
                        int colNext = colOpaquePixel;
                        // Extends the run until the next background pixel or the right edge;
                        // colNext ends one past the last opaque column.
                        for (colNext = colOpaquePixel; colNext < bitmap.Width; colNext++)
                        {
                            if (bitmap.GetPixel(colNext, row) == colorTransparent) { break; }
                        }
                        graphicsPath.AddRectangle(new Rectangle(colOpaquePixel, row, colNext - colOpaquePixel, 1));
                        // Example row B X X B X with background B: a run at column 1 of width 2,
                        // then col jumps to 3 and the loop's increment moves to 4, where a run of
                        // width 1 starts.
                        col = colNext;
                    }
                }
            }
            return graphicsPath;
        }
    }
}
