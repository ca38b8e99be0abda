/*
 * Asks the user for one line of text in a modal dialog and hands it back to the caller. Show
 * builds the form, places it over the owner and blocks in ShowDialog. The confirm button copies
 * the text box into _result and closes; the restore button only puts the starting value back. The
 * FormClosed handler passes _result to OnClose, which is how Show gets its return value.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zalrovo.FormShare
{
    public class FormInput : LangForm
    {
        private readonly string _originalValue;
        /// <summary>
        /// Stays empty unless confirm was pressed, so a close by any other route reports an empty
        /// string rather than the typed text.
        /// </summary>
        private string _result = string.Empty;

        private System.ComponentModel.IContainer components;
        private Button BtnConfirm;
        private Label LabTitle;
        private TextBox TextInput;
        private Button BtnCancel;

        public FormInput(string inputString)
        {
            InitializeComponent();
            Workdata.ML.LoadFormLanguage(this);
            _originalValue = inputString;
            TextInput.Text = inputString;

            FormClosed += FormInputString_FormClosed;
            BtnConfirm.Click += BtnConfirm_Click;
            BtnCancel.Click += BtnCancel_Click;
        }

        public event Action<string> OnClose;

        /// <summary>
        /// Reads the box live, unlike the value passed through OnClose, which is fixed at the
        /// moment of confirming.
        /// </summary>
        public string Result => TextInput.Text;

        private void BtnConfirm_Click(object sender, EventArgs e)
        {
            _result = TextInput.Text;
            Close();
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // Does not close the dialog; the user still has to confirm to return the restored
            // text.
            TextInput.Text = _originalValue;
        }

        private void FormInputString_FormClosed(object sender, FormClosedEventArgs e)
        {
            OnClose?.Invoke(_result);
        }

        public void ReloadLanguage()
        {
            Workdata.ML.LoadFormLanguage(this);
        }

        public static string Show(IWin32Window owner, string inputString)
        {
            string result = null;

            using (var form = new FormInput(inputString))
            {
                form.StartPosition = FormStartPosition.CenterParent;
                form.Location = CalculateCenterLocation(form, owner);

                // Subscribed before ShowDialog so the callback raised from FormClosed fills result
                // before the using block disposes the form.
                form.OnClose += (value) => result = value;
                form.ShowDialog(owner);
            }

            return result;
        }

        private static Point CalculateCenterLocation(Form form, IWin32Window owner)
        {
            // The working area of the owner's screen bounds the dialog; when the owner handle
            // belongs to no WinForms Form, the centre of that working area is used instead of the
            // owner's centre.
            IntPtr ownerHandle = owner.Handle;
            var screen = Screen.FromHandle(ownerHandle);
            var screenArea = screen.WorkingArea;

            var parentForm = Control.FromHandle(ownerHandle) as Form;
            Point centerPoint;

            if (parentForm != null)
                centerPoint = new Point(
                    parentForm.Left + parentForm.Width / 2,
                    parentForm.Top + parentForm.Height / 2
                );
            else
                centerPoint = new Point(
                    screenArea.Left + screenArea.Width / 2,
                    screenArea.Top + screenArea.Height / 2
                );

            // Example: an owner at Left 100 with Width 800 gives centre X 500, and a form 340 wide
            // starts at 330. An owner centred at X 100 would give -70, which the checks below
            // raise to the working area's Left (say 0); the other three edges are clamped the same
            // way.
            var left = centerPoint.X - form.Width / 2;
            var top = centerPoint.Y - form.Height / 2;

            if (left < screenArea.Left) left = screenArea.Left;
            if (top < screenArea.Top) top = screenArea.Top;
            if (left + form.Width > screenArea.Right)
                left = screenArea.Right - form.Width;
            if (top + form.Height > screenArea.Bottom)
                top = screenArea.Bottom - form.Height;

            return new Point(left, top);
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
            BtnConfirm = new Button();
            LabTitle = new Label();
            TextInput = new TextBox();
            BtnCancel = new Button();
            SuspendLayout();

            BtnConfirm.Font = new Font("宋体", 12f, FontStyle.Regular, GraphicsUnit.Point, 134);
            BtnConfirm.Location = new Point(222, 109);
            BtnConfirm.Name = "BtnConfirm";
            BtnConfirm.Size = new Size(75, 33);
            BtnConfirm.TabIndex = 0;
            BtnConfirm.Text = "确认";
            BtnConfirm.UseVisualStyleBackColor = true;

            LabTitle.AutoSize = true;
            LabTitle.Font = new Font("宋体", 12f, FontStyle.Regular, GraphicsUnit.Point, 134);
            LabTitle.Location = new Point(104, 22);
            LabTitle.Name = "LabTitle";
            LabTitle.Size = new Size(88, 16);
            LabTitle.TabIndex = 2;
            LabTitle.Text = "请输入字符";

            TextInput.Font = new Font("宋体", 12f, FontStyle.Regular, GraphicsUnit.Point, 134);
            TextInput.Location = new Point(33, 58);
            TextInput.Name = "TextInput";
            TextInput.Size = new Size(264, 26);
            TextInput.TabIndex = 3;

            BtnCancel.Font = new Font("宋体", 12f, FontStyle.Regular, GraphicsUnit.Point, 134);
            BtnCancel.Location = new Point(33, 109);
            BtnCancel.Name = "BtnCancel";
            BtnCancel.Size = new Size(75, 33);
            BtnCancel.TabIndex = 4;
            BtnCancel.Text = "复原";
            BtnCancel.UseVisualStyleBackColor = true;

            AutoScaleDimensions = new SizeF(6f, 12f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(332, 154);
            ControlBox = false;
            Controls.Add(BtnCancel);
            Controls.Add(TextInput);
            Controls.Add(LabTitle);
            Controls.Add(BtnConfirm);
            Name = "FormInputString";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
