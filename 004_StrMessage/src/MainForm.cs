/*
 * Reads an integer number of seconds from the first command-line argument and uses it to pick the
 * message the form shows and how its single Timer closes it. Bad input, values of zero or below,
 * values above 60 and values from 11 to 60 each show a text, then close after five one-second
 * ticks while the title counts down. Values from 1 to 10 switch to a large red countdown of the
 * number itself. OnFormClosing stops and disposes the timer.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace StrMessage
{
    public partial class MainForm : Form
    {
        private int displayNum;
        private int displayTime;

        private Timer closeTimer;
        /// <summary>
        /// Seconds that the message-style paths stay open before closing.
        /// </summary>
        private readonly int TimerDelayDisplay = 5;
        private readonly string strTitle = "";

        public MainForm(string[] args)
        {
            InitializeComponent();

            // A missing argument or one that is not an integer both land here. Only the first
            // argument is parsed.
            if (args.Length == 0 || !int.TryParse(args[0], out displayNum))
            {
                // 参数格式错误
                strTitle = "错误信息";
                Message.Text = "数据格式错误";

                // 设置显示时间为5秒
                InitializeTimer(TimerDelayDisplay);
                return;
            }

            if (displayNum <= 0)
            {
                strTitle = "提示信息";
                Message.Text = args.Length >= 2 ? args[1] : "显示内容空...";

                // 设置显示时间
                InitializeTimer(TimerDelayDisplay);
                return;
            }
            else if (displayNum > 60)
            {
                // Here the optional second argument becomes the title. In the non-positive branch
                // it becomes the message text instead.
                strTitle = args.Length >= 2 ? args[1] : "提示信息";
                Message.Text = "本机将在" + FormatSeconds(displayNum) + "后关闭!";

                // 设置显示时间
                InitializeTimer(TimerDelayDisplay);
                return;
            }
            else if (displayNum > 10)
            {
                strTitle = args.Length >= 2 ? args[1] : "提示信息";
                Message.Text = "本机将在" + FormatSeconds(displayNum) + "后关闭!\r\n强制关机！尽快保存，未保存的数据将丢失！";

                // 设置显示时间
                InitializeTimer(TimerDelayDisplay);
                return;
            }
            else
            {
                // 设置超时显示
                InitializeTimer(0);
            }
        }

        /// <summary>
        /// 更新标题栏显示时间
        /// </summary>
        public void DisplayTitle()
        {
            this.Text = strTitle+string.Format(" - {0}秒后关闭", displayTime);
        }

        /// <summary>
        /// 时间格式化显示
        /// 02小时03分05秒
        /// </summary>
        public static string FormatSeconds(int seconds)
        {
            // Example: 3725 gives 3725/3600 = 1, then 3725%3600 = 125 and 125/60 = 2, then 3725%60
            // = 5, so the result is "01小时02分05秒".
            return (seconds / 3600).ToString("00") + "小时" + (seconds % 3600 / 60).ToString("00") + "分" + (seconds % 60).ToString("00") + "秒";
        }

        /// <summary>
        /// 初始化定时器
        /// </summary>
        private void InitializeTimer(int seconds)
        {
            // 创建定时器（1000毫秒 = 1秒）
            closeTimer = new Timer();

            // Zero selects countdown mode. Here the remaining count lives in displayNum, and the
            // title is set directly rather than through strTitle.
            if (seconds==0)
            {
                displayTime = seconds;
                this.Text = "警告";
                Message.Text = "关机倒计时:>> " + displayNum.ToString() + " <<秒";
                Message.Font = new Font("微软雅黑", 24, FontStyle.Bold);
                Message.ForeColor = Color.Red;
                closeTimer.Tick +=CountDownTimer_Tick;
            }
            else
            {
                displayTime = seconds;
                DisplayTitle();
                closeTimer.Tick += CloseTimer_Tick;
            }

            closeTimer.Interval = 1000;
            closeTimer.Start();
        }

        private void CloseTimer_Tick(object sender, EventArgs e)
        {
            // Starting from 5, the title shows 4, 3, 2 and 1, and the fifth tick closes the form.
            displayTime--;
            if (displayTime <= 0)
            {
                closeTimer.Stop();
                this.Close();
            }
            else
            {
                // 动态倒计时
                DisplayTitle();
            }

        }

        private void CountDownTimer_Tick(object sender, EventArgs e)
        {
            // Starting from 3, the ticks show 2, 1 and 0, and the fourth tick closes the form.
            if (displayNum == 0)
            {
                closeTimer.Stop();
                this.Close();
            }
            else
            {
                displayNum--;
                Message.Text = "关机倒计时:>> " + displayNum.ToString() + " <<秒";
                closeTimer.Start();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 窗体关闭时停止定时器
            if (closeTimer != null)
            {
                closeTimer.Stop();
                closeTimer.Dispose();
            }
            base.OnFormClosing(e);
        }
    }
}
