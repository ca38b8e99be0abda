/*
 * Shows a read-only message with a single Confirm button in a modal box. The constructor loads the
 * language text, puts the message in the rich text box and wires the handlers. On Load, the box's
 * height is fitted to the text, kept between 76 pixels and half the primary screen's working-area
 * height, and the button and form move by the same amount. Show runs the form as a dialog centred
 * on the owner and disposes it afterwards.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zalrovo.FormShare
{
    public partial class KyMessage : LangForm
    {
        public KyMessage(string inputString)
        {
            InitializeComponent();
            Workdata.ML.LoadFormLanguage(this);
            Rich.Text = inputString;
            BtnConfirm.Click += BtnConfirm_Click;
            this.Load += KyMessage_Load;
        }

        private void KyMessage_Load(object sender, EventArgs e)
        {
            AdjustHeight();
        }

        private void AdjustHeight()
        {
            // Measures the text at the box's current width with unbounded height, so only the
            // height is fitted.
            Size preferred = Rich.GetPreferredSize(new Size(Rich.Width, int.MaxValue));
            int minHeight = 76;
            int maxHeight = Screen.PrimaryScreen.WorkingArea.Height / 2; // 最大高度限制
            // Example: a preferred height of 30 is raised to 76, the box's designed height, so
            // nothing moves. A preferred height of 150 gives a delta of 74.
            int newHeight = Math.Max(minHeight, Math.Min(preferred.Height, maxHeight));
            if (newHeight != Rich.Height)
            {
                int delta = newHeight - Rich.Height;
                Rich.Height = newHeight;
                // Moving the button and growing the form by the same delta keeps the layout below
                // the box unchanged.
                BtnConfirm.Top += delta;
                this.Height += delta;
            }
        }
        private void BtnConfirm_Click(object sender, EventArgs e)
        {
            Close();
        }
        public void ReloadLanguage()
        {
            Workdata.ML.LoadFormLanguage(this);
        }
        public static bool Show(Form owner, string inputString)
        {
            bool result = false;
            using (var formMessage = new KyMessage(inputString))
            {
                formMessage.StartPosition = FormStartPosition.CenterParent;
                formMessage.ShowDialog(owner);
            }
            return result;
        }
    }
}
