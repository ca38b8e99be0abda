namespace Zalrovo.FormShare
{
    partial class KyMessage
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.BtnConfirm = new System.Windows.Forms.Button();
            this.Rich = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // BtnConfirm
            // 
            this.BtnConfirm.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.BtnConfirm.Location = new System.Drawing.Point(245, 109);
            this.BtnConfirm.Name = "BtnConfirm";
            this.BtnConfirm.Size = new System.Drawing.Size(75, 33);
            this.BtnConfirm.TabIndex = 0;
            this.BtnConfirm.Text = "Confirm";
            this.BtnConfirm.UseVisualStyleBackColor = true;
            // 
            // Rich
            // 
            this.Rich.Font = new System.Drawing.Font("Consolas", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Rich.Location = new System.Drawing.Point(12, 12);
            this.Rich.Name = "Rich";
            this.Rich.ReadOnly = true;
            this.Rich.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.None;
            this.Rich.Size = new System.Drawing.Size(308, 76);
            this.Rich.TabIndex = 1;
            this.Rich.Text = "";
            // 
            // KyMessage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(332, 154);
            this.ControlBox = false;
            this.Controls.Add(this.Rich);
            this.Controls.Add(this.BtnConfirm);
            this.DesignLanguageId = "ENG";
            this.Name = "KyMessage";
            this.Text = "Message";
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Button BtnConfirm;
        private System.Windows.Forms.RichTextBox Rich;
    }
}
