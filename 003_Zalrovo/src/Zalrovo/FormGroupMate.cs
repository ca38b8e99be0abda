/*
 * Edits the list of shortcut matches, where each row pairs a group name with a program, while
 * watching which window becomes active. On load the main form is hidden, both group combos are
 * filled and a window-activation monitor is started. Its callback writes the active process name
 * into LabName and enables CmbSelect, and picking a group there adds a row for that process. The
 * IntSelect `sel` is shared by the rich-text selection, the arrow moves, the context menu and both
 * combos. Closing the form saves the data, disposes the monitor, shows the main form again and
 * then runs OnFormClosedCallback.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using KsSet.KyControl;
using Zalrovo.KyControl;
using Zalrovo.KyFile;
using Zalrovo.LibKy;
using Zalrovo.LibSys;
using Zalrovo.Workdata;
using Zalrovo.LibZalrovo;
using LibZalrovo;

namespace Zalrovo
{
	/// <summary> Description of FormGroupMate. </summary>
	public class FormGroupMate : LangForm
	{
		/// <summary>
		/// Runs last in Form_FormClosed, after the data is saved and the main form is shown again.
		/// </summary>
		public Action OnFormClosedCallback { get; set; } = null;

		private readonly MainForm mf;
		private readonly ListMateData mate;
		/// <summary>
		/// Created at the end of Form_Load and disposed in Form_FormClosed. It stays null until
		/// Load, hence the null-conditional dispose.
		/// </summary>
		private WindowActivationMonitor wm;

		private IContainer components;
		private PictureBox Pict;
		private Label LabShortcut;
		private Label LabName;
		private ComboBox CmbSelect;
		private StatusStrip statusStrip1;
		private ToolStripStatusLabel Tips;
		private RichTextBox RichDisp;
		private ContextMenuStrip MuRich;
		private ToolStripMenuItem MuDelece;
		private GroupBox groupBox1;
		private ToolStripComboBox MuCmb;
		private ToolStripMenuItem MuReback;
		private ToolStripMenuItem MuCheck;

		/// <summary>
		/// Holds the current selection: a single row index in Line, or a Start–Stop range when Line
		/// is negative.
		/// </summary>
		private readonly IntSelect sel = new IntSelect();

		public FormGroupMate(MainForm imf, ListMateData imate)
		{
			InitializeComponent();
			this.IconDefault();
			ML.LoadFormLanguage(this);
			ML.LoadMenuLanguage(MuRich, this.Name);
			Shown += FormGroupMate_Shown;
			mf = imf;
			mate = imate;
		}

		private void FormGroupMate_Shown(object sender, EventArgs e)
		{
			ReloadLanguage();
		}

		private void Form_Load(object sender, EventArgs e)
		{
			// The monitor is created last, after CmbSelect already holds its prompt item, because
			// the callback sets SelectedIndex to 0.
			Ks.StartSub(this);
			mf.HideMainForm();
			RichDisp.ContextMenuStrip = MuRich;
			MuRich.Opening += MuRich_Opening;
			BtnCmbInit();
			MuCmbInit();
			DisplayMateName();
			InitRich();

			// 启动窗体激活监听
			wm = new WindowActivationMonitor(WindowMonitorCallback);
		}

		private void Form_FormClosed(object sender, FormClosedEventArgs e)
		{
			Ks.EndSub(this);
			// GetRun is only called when rows or groups changed, but Save runs on every close.
			if (mate.isChanged || mate.IsChangeGroup)
			{
				mate.GetRun();
			}
			mate.Save();
			wm?.Dispose();
			mf.ShowMainForm();
			OnFormClosedCallback?.Invoke();
		}


		// ==================================================================[窗体下部按键]

		public void BtnCmbInit()
		{
			// Stays disabled with an empty LabName until the monitor reports a window, so Add
			// always gets the process name shown in LabName.
			CmbSelect.Enabled = false;
			LabName.Text = "";
			CmbSelect.Items.Clear();
			CmbSelect.Items.Add(ML.GetText("Mate_CmbSelect", "点击选择"));
			for (int i = 0; i < mate.CountGruopName; i++)
			{
				CmbSelect.Items.Add(mate.GetGroupName(i));
			}
			CmbSelect.SelectedIndex = 0;
			// Subscribed after SelectedIndex is set to 0, so filling the list does not trigger an
			// Add.
			CmbSelect.SelectedIndexChanged += CmbSelect_SelectedIndexChanged;
		}

		private void CmbSelect_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Item 0 is the "click to select" prompt (and -1 no item), so group names start at index 1 and map to
			// GetGroupName(SelectedIndex - 1).
			if (CmbSelect.SelectedIndex <= 0) { return; }
			string group = mate.GetGroupName(CmbSelect.SelectedIndex - 1) ?? "";
			// Add returns the new row index, or -1 when nothing was added. On success the tip
			// shows that row's program, and the text is redrawn with the row highlighted.
			sel.Line = mate.Add(group, LabName.Text);
			if (sel.Line != -1)
			{
				DisplayTips(mate.GetSoft(sel.Line));
				DisplayMateName();
				RichDisp.SetBackColor(sel.Line, default);
			}
		}

		// ==================================================================[窗体右键菜单]

		public void MuCmbInit()
		{
			MuCmb.Items.Clear();
			MuCmb.Items.Add(ML.GetText("Mate_CmbSwitch", "点击切换"));
			for (int i = 0; i < mate.CountGruopName; i++)
			{
				MuCmb.Items.Add(mate.GetGroupName(i));
			}
			MuCmb.SelectedIndex = 0;
			MuCmb.SelectedIndexChanged += MuCmb_SelectedIndexChanged;
		}

		// [显示多组匹配]-----------------------------------------------------------------[开始]

		private void DisplayMateName()
		{
			// 为了实现线程安全调用UI
			if (RichDisp.InvokeRequired)
			{
				// Marshals the call to the UI thread and re-enters the method there. DisplaySelect
				// and DisplayTips use the same pattern.
				RichDisp.Invoke(new Action(DisplayMateName));
				return;
			}
			RichDisp.Text = mate.Text;
		}

		private void DisplaySelect()
		{
			// 为了实现线程安全调用UI
			if (RichDisp.InvokeRequired)
			{
				RichDisp.Invoke(new Action(DisplaySelect));
				return;
			}
			RichDisp.SetBackColor(sel, default);
		}

		private void DisplayTips(string str)
		{
			// 为了实现线程安全调用UI
			if (InvokeRequired)
			{
				Invoke(new Action<string>(DisplayTips), new object[] { str });
				return;
			}
			Tips.Text = str;
		}

		public void InitRich()
		{
			KyRichSelect.InitSelectEvent(RichDisp, () =>
			{
				RichDisp.SetBackColor(sel, default);
				// currID is what Up and Down move, so after a move sel.Line is read back from it.
				mate.currID = sel.Line;
				if (sel.IsDisable)
				{
					DisplayTips(ML.GetText("Mate_NoSelect", "未选中任何行!"));
					return;
				}
				if (sel.Line >= 0)
				{
					DisplayTips(ML.GetText("Mate_RowSel", "当前选中行:") + sel.Line);
					return;
				}
				DisplayTips(string.Format(ML.GetText("Mate_RowSelRange", "当前选中行:开始{0}-结束{1};"), sel.Start, sel.Stop));
			},
			flag =>
			{
				// true moves the current row up, false moves it down, and the text is then redrawn
				// with the new selection.
				if (flag) { mate.Up(); } else { mate.Down(); }
				sel.Line = mate.currID;
				DisplayMateName();
				DisplaySelect();
			}, sel);
		}

		// [显示多组匹配]-----------------------------------------------------------------[结束]

		// [菜单]-------------------------------------------------------------------------[开始]

		// 打开右键菜单之前
		private void MuRich_Opening(object sender, CancelEventArgs e)
		{
			// Delete works on any selection, but changing the group needs Line other than -1.
			MuDelece.Enabled = sel.IsSelect;
			MuCmb.Enabled = sel.Line != -1;
		}

		// 菜单-删除行
		private void MuDeleceLine_Click(object sender, EventArgs e)
		{
			if (sel.IsDisable) { return; }
			mate.RemoveRange(sel);
			DisplayMateName();
			KySound.Beep();
			DisplayTips(ML.GetText("Mate_Deleted", "已删除选中行!"));
			// Clearing the selection makes a second click return early through IsDisable.
			sel.SetDisable();
		}

		// 菜单-恢复
		private void MuReback_Click(object sender, EventArgs e)
		{
			// Reloads the stored data, replacing the edits made so far, and clears the selection.
			mate.Read();
			sel.SetDisable();
			DisplayMateName();
			KySound.Beep();
			DisplayTips(ML.GetText("Mate_Rebacked", "数据已复原!"));
		}

		// 菜单-检查
		private void MuCheck_Click(object sender, EventArgs e)
		{
			int count = 0;
			for (int i = 0; i < mate.Count; i++)
			{
				// Rows whose group is not among the known group names turn red, and the others
				// turn white. The count of red rows decides between the Ng and Ok result.
				if (mate.ContainsGroupNameS(mate.GetGroup(i)))
				{
					RichDisp.SetBackColor(i, Color.White);
					continue;
				}
				count++;
				RichDisp.SetBackColor(i, Color.Red);
			}
			if (count > 0)
			{
				KySound.Ng();
				DisplayTips(string.Format(ML.GetText("Mate_CheckNg", "确认失败,存在{0}行数据错误!"), count));
				return;
			}
			KySound.Ok();
			DisplayTips(ML.GetText("Mate_CheckOk", "确认成功!数据无错误!"));
		}

		// 菜单-更改归属
		private void MuCmb_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Index 0 is the prompt, and a negative Line means no single row is selected.
			if (MuCmb.SelectedIndex == 0 || sel.Line < 0)
			{
				KySound.Ng();
				return;
			}
			string group = mate.GetGroupName(MuCmb.SelectedIndex - 1) ?? "";
			sel.Line = mate.AddGroup(sel.Line, group);
			if (sel.Line != -1)
			{
				DisplayTips(mate.GetSoft(sel.Line));
				DisplayMateName();
				RichDisp.SetBackColor(sel.Line, default);
				// The handler is detached while resetting to the prompt, because otherwise setting
				// index 0 would re-enter this method and beep Ng.
				MuCmb.SelectedIndexChanged -= MuCmb_SelectedIndexChanged;
				MuCmb.SelectedIndex = 0;
				MuCmb.SelectedIndexChanged += MuCmb_SelectedIndexChanged;
			}
			MuRich.Close();
		}
		// [菜单]-------------------------------------------------------------------------[结束]

		public void ReloadLanguage()
		{
			ML.LoadFormLanguage(this);
			ML.LoadMenuLanguage(MuRich, this.Name);
			if (CmbSelect.Items.Count > 0)
			{
				CmbSelect.Items[0] = ML.GetText("Mate_CmbSelect", "点击选择");
				if (CmbSelect.SelectedIndex == 0)
				{
					// Going to -1 and back to 0 makes the combo redraw the renamed prompt.
					// CmbSelect's handler ignores both indices.
					CmbSelect.SelectedIndex = -1;
					CmbSelect.SelectedIndex = 0;
				}
			}
			if (MuCmb.Items.Count > 0)
			{
				MuCmb.Items[0] = ML.GetText("Mate_CmbSwitch", "点击切换");
			}
		}

		// 在回调函数中更新UI
		private void WindowMonitorCallback(Process process)
		{
			CmbSelect.Enabled = true;
			LabName.Text = process.ProcessName;
			Tips.Text = ML.GetText("Mate_FormFound", "发现窗体:") + process.ProcessName;
			// Resets the prompt, so a group must be picked again for each newly reported window.
			CmbSelect.SelectedIndex = 0;
			Pict.Image = WindowActivationMonitor.GetProcessIcon(process);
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
			components = new Container();
			Pict = new PictureBox();
			LabShortcut = new Label();
			LabName = new Label();
			CmbSelect = new ComboBox();
			statusStrip1 = new StatusStrip();
			Tips = new ToolStripStatusLabel();
			RichDisp = new RichTextBox();
			MuRich = new ContextMenuStrip(components);
			MuCmb = new ToolStripComboBox();
			MuDelece = new ToolStripMenuItem();
			MuCheck = new ToolStripMenuItem();
			MuReback = new ToolStripMenuItem();
			groupBox1 = new GroupBox();
			((ISupportInitialize)Pict).BeginInit();
			statusStrip1.SuspendLayout();
			MuRich.SuspendLayout();
			groupBox1.SuspendLayout();
			SuspendLayout();
			// Pict
			Pict.Location = new Point(86, 20);
			Pict.Margin = new Padding(3, 4, 3, 4);
			Pict.Name = "Pict";
			Pict.Size = new Size(55, 45);
			Pict.SizeMode = PictureBoxSizeMode.Zoom;
			Pict.TabIndex = 0;
			Pict.TabStop = false;
			// LabShortcut
			LabShortcut.AutoSize = true;
			LabShortcut.Location = new Point(451, 29);
			LabShortcut.Name = "LabShortcut";
			LabShortcut.Size = new Size(95, 12);
			LabShortcut.TabIndex = 1;
			LabShortcut.Text = "Shortcut Select";
			// LabName
			LabName.Location = new Point(6, 69);
			LabName.Name = "LabName";
			LabName.Size = new Size(207, 15);
			LabName.TabIndex = 2;
			LabName.Text = "我是程序名称";
			LabName.TextAlign = ContentAlignment.MiddleCenter;
			// CmbSelect
			CmbSelect.FormattingEnabled = true;
			CmbSelect.Items.AddRange(new object[] { "点击选择", "1. 测试快捷一", "2. 我是快捷方式二" });
			CmbSelect.Location = new Point(431, 53);
			CmbSelect.Margin = new Padding(3, 4, 3, 4);
			CmbSelect.Name = "CmbSelect";
			CmbSelect.Size = new Size(162, 20);
			CmbSelect.TabIndex = 3;
			// statusStrip1
			statusStrip1.ImageScalingSize = new Size(20, 20);
			statusStrip1.Items.AddRange(new ToolStripItem[] { Tips });
			statusStrip1.Location = new Point(0, 489);
			statusStrip1.Name = "statusStrip1";
			statusStrip1.Padding = new Padding(1, 0, 15, 0);
			statusStrip1.Size = new Size(709, 22);
			statusStrip1.TabIndex = 7;
			statusStrip1.Text = "statusStrip1";
			// Tips
			Tips.Name = "Tips";
			Tips.Size = new Size(0, 17);
			// RichDisp
			RichDisp.Font = new Font("Consolas", 10.5f, FontStyle.Regular, GraphicsUnit.Point, 0);
			RichDisp.Location = new Point(50, 140);
			RichDisp.Margin = new Padding(3, 4, 3, 4);
			RichDisp.Name = "RichDisp";
			RichDisp.ReadOnly = true;
			RichDisp.Size = new Size(613, 328);
			RichDisp.TabIndex = 8;
			RichDisp.Text = "";
			// MuRich
			MuRich.ImageScalingSize = new Size(20, 20);
			MuRich.Items.AddRange(new ToolStripItem[] { MuCmb, MuDelece, MuCheck, MuReback });
			MuRich.Name = "MuRich";
			MuRich.Size = new Size(221, 137);
			// MuCmb
			MuCmb.Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Regular, GraphicsUnit.Point, 134);
			MuCmb.Name = "MuCmb";
			MuCmb.Size = new Size(160, 29);
			// MuDelece
			MuDelece.Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Regular, GraphicsUnit.Point, 134);
			MuDelece.Name = "MuDelece";
			MuDelece.Size = new Size(181, 26);
			MuDelece.Text = "删除数据";
			MuDelece.Click += MuDeleceLine_Click;
			// MuCheck
			MuCheck.Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Regular, GraphicsUnit.Point, 134);
			MuCheck.Name = "MuCheck";
			MuCheck.Size = new Size(181, 26);
			MuCheck.Text = "数据检查";
			MuCheck.Click += MuCheck_Click;
			// MuReback
			MuReback.Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Regular, GraphicsUnit.Point, 134);
			MuReback.Name = "MuReback";
			MuReback.Size = new Size(181, 26);
			MuReback.Text = "数据读取";
			MuReback.Click += MuReback_Click;
			// groupBox1
			groupBox1.Controls.Add(Pict);
			groupBox1.Controls.Add(LabName);
			groupBox1.Controls.Add(LabShortcut);
			groupBox1.Controls.Add(CmbSelect);
			groupBox1.Location = new Point(50, 11);
			groupBox1.Margin = new Padding(3, 2, 3, 2);
			groupBox1.Name = "groupBox1";
			groupBox1.Padding = new Padding(3, 2, 3, 2);
			groupBox1.Size = new Size(613, 101);
			groupBox1.TabIndex = 11;
			groupBox1.TabStop = false;
			groupBox1.Text = "Active Window";
			// FormGroupMate
			AutoScaleDimensions = new SizeF(6f, 12f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(709, 511);
			Controls.Add(groupBox1);
			Controls.Add(RichDisp);
			Controls.Add(statusStrip1);
			DesignLanguageId = "ENG";
			FormBorderStyle = FormBorderStyle.FixedSingle;
			Margin = new Padding(3, 4, 3, 4);
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "FormGroupMate";
			Text = "Shortcut Match Settings";
			TopMost = true;
			FormClosed += Form_FormClosed;
			Load += Form_Load;
			((ISupportInitialize)Pict).EndInit();
			statusStrip1.ResumeLayout(false);
			statusStrip1.PerformLayout();
			MuRich.ResumeLayout(false);
			groupBox1.ResumeLayout(false);
			groupBox1.PerformLayout();
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
