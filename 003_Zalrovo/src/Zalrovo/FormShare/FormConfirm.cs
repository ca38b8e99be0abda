/*
 * Shows a modal yes/no prompt. The constructor loads the language text, then puts the caller's
 * message in the label. Each button stores its answer in _result and closes the form, and
 * FormClosed passes that answer to OnClose subscribers. The static Show creates the form, centres
 * it on the owner, captures the answer through OnClose and disposes the form once ShowDialog
 * returns.
 */
using System;
using System.Windows.Forms;

namespace Zalrovo.FormShare
{
    public partial class FormConfirm : LangForm
    {
        public event Action<bool> OnClose; // 回调
        /// <summary>
        /// Stays false unless Confirm is clicked, so any other way of closing reports false.
        /// </summary>
        private bool _result;

        public FormConfirm(string inputString)
        {
            InitializeComponent();
            Workdata.ML.LoadFormLanguage(this);
            // The message is set after the language load, so it is the label's text when the form
            // first opens.
            LabTips.Text = inputString;
            FormClosed += FormConfirm_FormClosed;
            BtnConfirm.Click += BtnConfirm_Click;
            BtnCancel.Click += BtnCancel_Click;
        }

        private void BtnConfirm_Click(object sender, EventArgs e)
        {
            _result = true;
            Close();
        }
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            _result = false;
            Close();
        }
        private void FormConfirm_FormClosed(object sender, FormClosedEventArgs e)
        {
            OnClose?.Invoke(_result);
        }
        public void ReloadLanguage()
        {
            Workdata.ML.LoadFormLanguage(this);
        }
        public static bool Show(Form owner, string inputString)
        {
            bool result = false;
            using (var formMessage = new FormConfirm(inputString))
            {
                formMessage.StartPosition = FormStartPosition.CenterParent;
                // FormClosed fires inside ShowDialog, before the using block disposes the form, so
                // result already holds the choice when Show returns it.
                formMessage.OnClose += (value) =>
                {
                    result = value;
                };
                formMessage.ShowDialog(owner);
            }
            return result;
        }        
    }
}
