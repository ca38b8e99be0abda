/*
 * Builds StrMessage.MainForm from the argument arrays Program.Main would pass, then reads back the
 * window title and the text and colour of its single label. The assembly attribute turns off
 * parallel runs for every test class, as they share the KY_STUB_DIR files, the Save folder and the
 * registry key.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KyTests
{
    /// <summary>StrMessage.exe's modes, through MainForm(args) as Program.Main builds it (needs a display).</summary>
    public class StrMessageTests
    {
        /// <summary>
        /// The form is disposed once it has been read, without ever being shown.
        /// </summary>
        static (string title, string message, Color color) Show(params string[] args)
        {
            using (var form = new StrMessage.MainForm(args))
            {
                Label label = form.Controls.OfType<Label>().Single();
                return (form.Text, label.Text, label.ForeColor);
            }
        }

        [Fact]
        public void MissingOrNonNumberArgumentShowsFormatError()
        {
            Assert.Equal("数据格式错误", Show().message);
            var bad = Show("abc");
            Assert.Equal("数据格式错误", bad.message);
            Assert.Equal("错误信息 - 5秒后关闭", bad.title);
        }

        [Fact]
        public void ZeroOrLessShowsTheMessageOrTheEmptyText()
        {
            Assert.Equal("本机自动关机功能关闭!", Show("0", "本机自动关机功能关闭!").message);
            Assert.Equal("显示内容空...", Show("-1").message);
        }

        [Fact]
        public void ElevenToSixtyAddsTheSaveWarning()
        {
            var s = Show("60", "提示!");
            // 60 s prints as 00 hours 01 minutes 00 seconds, plus a second line urging the user to
            // save.
            Assert.Equal("本机将在00小时01分00秒后关闭!\r\n强制关机！尽快保存，未保存的数据将丢失！", s.message);
            Assert.StartsWith("提示!", s.title);
        }

        [Fact]
        public void OverSixtyUsesTitleAndFormatsHours()
        {
            var s = Show("90", "提示!");
            Assert.Equal("本机将在00小时01分30秒后关闭!", s.message);
            Assert.Equal("提示! - 5秒后关闭", s.title);
            // Hours do not wrap at 24: 90000 s gives 25 hours.
            Assert.Equal("本机将在25小时00分00秒后关闭!", Show("90000").message);
        }

        [Fact]
        public void OneToTenIsARedCountdownThatClosesItself()
        {
            var form = new StrMessage.MainForm(new[] { "1" });
            Label label = form.Controls.OfType<Label>().Single();
            Assert.Equal("关机倒计时:>> 1 <<秒", label.Text);
            Assert.Equal(Color.Red, label.ForeColor);
            Assert.Equal("警告", form.Text);
            var started = DateTime.Now;
            // Run blocks until the form closes itself after counting 1 down to 0.
            Application.Run(form);
            Assert.Equal("关机倒计时:>> 0 <<秒", label.Text);
            Assert.InRange((DateTime.Now - started).TotalSeconds, 1.5, 6);
        }
    }
}
