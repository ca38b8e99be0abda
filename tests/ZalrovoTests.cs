/*
 * Tests the Zalrovo.dll classes: the shortcut-match window and ListMateData, the list types, text
 * helpers, DelayRunTask, the mouse acceleration switch and the shared dialogs. Most checks build
 * an object, call it and compare plain values. The window test reads private fields through
 * reflection and pumps the message loop with DoEvents. The dialog tests show a dialog modally
 * while a timer acts on it. ListMateData saves to dataMate.kyb through Kyf, and the mouse test
 * works on the mouse file in KY_STUB_DIR. The extern alias takes Ksb from the Zalrovo.dll
 * reference.
 */
extern alias ZalrovoDll;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Zalrovo;
using Zalrovo.FormShare;
using Zalrovo.LibKy;
using Zalrovo.LibSys;
using Zalrovo.LibSystem;
using Zalrovo.LibZalrovo;

namespace KyTests
{
    using Ksb = ZalrovoDll::LibZalrovo.Ksb;

    /// <summary>Zalrovo.dll: the shortcut-match window as the example program opens it.</summary>
    public class GroupMateTests
    {
        /// <summary>
        /// Reads a private instance field by name; a wrong name makes GetField return null, and the
        /// call then throws.
        /// </summary>
        static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        [Fact]
        public void OpeningHidesMainTheFocusedProgramIsShownChoosingAGroupAddsItAndClosingSaves()
        {
            // Removes the saved match list, so the reload at the end can only see what this run
            // saved.
            File.Delete(Zalrovo.KyFile.Kyf.GetPath("dataMate.kyb"));
            var main = new MainForm();
            main.Show();
            var mate = new ListMateData();
            mate.PushGroupName("1. 办公");
            mate.PushGroupName("2. 浏览器");
            var form = new FormGroupMate(main, mate);
            form.Show();
            Application.DoEvents();
            // Showing the match window hides the main window, and the list is still empty.
            Assert.False(main.Visible);
            Assert.Equal(0, mate.Count);

            string name;
            // With 90 s, StrMessage opens a window titled "focustest - 5秒后关闭", a separate program
            // that can take the focus.
            using (var popup = Process.Start("mono", $"\"{Path.Combine(Paths.Bin, "StrMessage.exe")}\" 90 focustest"))
            {
                // The user clicks another program's window: xdotool gives it the input focus.
                name = popup.ProcessName;
                // StandIn.WaitFor repeats the xdotool focus until the label shows the focused
                // program's process name; WaitShown pumps messages so the label can update.
                Assert.True(StandIn.WaitFor(() => Process.Start("xdotool", "search --name ^focustest windowfocus").WaitForExit(5000)
                    && WaitShown(() => Field<Label>(form, "LabName").Text == name)));
                // The picture box must hold an image.
                Assert.NotNull(Field<PictureBox>(form, "Pict").Image);
                Field<ComboBox>(form, "CmbSelect").SelectedIndex = 2;
                Assert.Equal(("2. 浏览器", name), mate[0]);
                // The text box lists the added program.
                Assert.Contains(name, Field<RichTextBox>(form, "RichDisp").Text);
                popup.Kill();
            }

            // Closing saves the list and shows the main window again.
            form.Close();
            Application.DoEvents();
            Assert.True(main.Visible);
            var again = new ListMateData();
            // A fresh list reads the saved entry back.
            Assert.True(again.Read());
            Assert.Equal(("2. 浏览器", name), again[0]);
            main.Dispose();
        }

        /// <summary>
        /// Pumps messages up to 10 times, 50 ms apart, about half a second, and returns a final
        /// check.
        /// </summary>
        static bool WaitShown(Func<bool> done)
        {
            for (int i = 0; i < 10 && !done(); i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            }
            return done();
        }
    }

    /// <summary>The match list's rules.</summary>
    public class ListMateDataTests
    {
        [Fact]
        public void AddReplacesAnExistingProgramsGroupAndAddGroupRefusesTheSameGroup()
        {
            var mate = new ListMateData();
            // Add returns the line index. A program already in the list moves to the new group and
            // keeps its line, 0 here, so the count stays 2.
            Assert.Equal(0, mate.Add("A", "notepad"));
            Assert.Equal(1, mate.Add("B", "calc"));
            Assert.Equal(0, mate.Add("B", "notepad"));
            Assert.Equal(2, mate.Count);
            // A null group is refused with -1.
            Assert.Equal(-1, mate.Add(null, "x"));
            Assert.Equal(-1, mate.AddGroup(0, "B"));
            Assert.Equal(1, mate.AddGroup(1, "A"));
            Assert.Equal(-1, mate.AddGroup(5, "A"));
        }

        [Fact]
        public void RemoveRangeTakesALineOrARangeAndRefusesOutside()
        {
            var mate = new ListMateData();
            foreach (var s in new[] { "a", "b", "c", "d" }) mate.Add("G", s);
            // Start 1 to Stop 2 removes both ends, b and c.
            var sel = new IntSelect { Start = 1, Stop = 2 };
            Assert.True(mate.RemoveRange(sel));
            Assert.Equal(new[] { "a", "d" }, mate.Select(x => x.Soft));
            // Setting Line selects a single line; 0 removes a.
            sel.Line = 0;
            Assert.True(mate.RemoveRange(sel));
            Assert.Equal("d", mate.GetSoft(0));
            sel.Line = 3;
            Assert.False(mate.RemoveRange(sel));
            sel.SetDisable();
            Assert.False(mate.RemoveRange(sel));
        }

        [Fact]
        public void UpAndDownMoveTheCurrentLineAndStopAtTheEnds()
        {
            var mate = new ListMateData();
            foreach (var s in new[] { "a", "b", "c" }) mate.Add("G", s);
            // currID marks the line that Up and Down move, and it follows that line.
            mate.currID = 0;
            Assert.False(mate.Up());
            Assert.True(mate.Down());
            Assert.Equal(1, mate.currID);
            Assert.True(mate.Down());
            // At the last line Down fails; a has moved from the top to the bottom.
            Assert.False(mate.Down());
            Assert.Equal(new[] { "b", "c", "a" }, mate.Select(x => x.Soft));
        }

        [Fact]
        public void SaveReadRoundTripAndGetRunMapsKnownGroupsToTheirIndex()
        {
            var mate = new ListMateData();
            mate.PushGroupName("A");
            mate.PushGroupName("B");
            // A group name pushed before is refused.
            Assert.False(mate.PushGroupName("A"));
            mate.Add("B", "calc");
            mate.Add("X", "paint");
            mate.Add("A", "notepad");
            Assert.True(mate.Save());
            var read = new ListMateData();
            Assert.True(read.Read());
            Assert.Equal(mate.Select(x => x), read.Select(x => x));
            var run = mate.GetRun();
            // GetRun keeps only lines whose group is known and gives that group's index: B is 1
            // and A is 0, while paint, in the unknown group X, is dropped.
            Assert.Equal(new[] { (1, "calc"), (0, "notepad") }, run.Select(x => x));
            // A group index out of range and an empty list give marker texts.
            Assert.Equal(">>目标不存在!<<", mate.GetGroupName(9));
            Assert.Equal(">>数据空!<<", new ListMateData().Text);
        }
    }

    /// <summary>The configurator's lists and helpers.</summary>
    public class ListTests
    {
        [Fact]
        public void ListXPacksEntriesBehindALengthPrefixAndReadsThemBack()
        {
            var list = new ListX();
            list.Add(new byte[] { 2, 0xAA, 0xBB });
            list.Add(new byte[] { 1, 0xCC });
            byte[] packed = list.Get();
            // 5 is the byte count of the entries after it, 3 plus 2.
            Assert.Equal(new byte[] { 5, 2, 0xAA, 0xBB, 1, 0xCC }, packed);
            var back = new ListX();
            Assert.True(back.Set(packed));
            Assert.Equal(2, back.Count);
            Assert.Equal(new byte[] { 1, 0xCC }, back[1]);
            Assert.Equal(2, ListX.CheckX(packed).Count);
            // The last entry claims 3 bytes where only 1 remains, so CheckX gives null.
            Assert.Null(ListX.CheckX(new byte[] { 5, 2, 0xAA, 0xBB, 3, 0xCC }));
        }

        [Fact]
        public void ListXSortsItsEntriesByteByByte()
        {
            var list = new ListX();
            list.Add(new byte[] { 2, 1 });
            list.Add(new byte[] { 1 });
            list.Add(new byte[] { 2, 0 });
            list.Sort();
            // Comparison starts at the first byte: 1 before 2, then 0 before 1.
            Assert.Equal(new[] { new byte[] { 1 }, new byte[] { 2, 0 }, new byte[] { 2, 1 } }, list);
        }

        [Fact]
        public void LengthPrefixedFieldsDecodeEmptyAndFull127ByteFieldsAndTheLastOneCanBeDeleted()
        {
            Assert.Equal("", Ksb.UTF8X(Ksb.UTF8X("")));
            string text = new string('a', 127);
            var kyb = new ZalrovoDll::LibZalrovo.Kyb();
            // A 127-character string encoded by Ksb comes back whole when Kyb decodes it from
            // offset 0.
            kyb.Bytes(Ksb.UTF8X(text));
            Assert.Equal(text, kyb.UTF8X(0));
            byte[] items = { 1, 0x41, 1, 0x42 };
            Assert.True(Ksb.DelectX(ref items, 2));
            Assert.Equal(new byte[] { 1, 0x41 }, items);
        }

        [Fact]
        public void HighlightingLinesUpToTheLastOneColoursThemToTheEnd()
        {
            using (var box = new RichTextBox { Text = "ab\ncd" })
            {
                box.CreateControl();
                KsSet.KyControl.KyRichTextBox.HighlightLine(box, new[] { 0, 1 });
                box.Select(4, 1);
                Assert.Equal(Color.Yellow, box.SelectionColor);
            }
        }

        [Fact]
        public void KyListKeepsItsMaximumAndRemovesTheSelection()
        {
            // Capacity 3, so the fourth Add is refused.
            var list = new KyList<int>(3) { };
            Assert.True(list.Add(1)); list.Add(2); list.Add(3);
            Assert.False(list.Add(4));
            list.SelectSet(new IntSelect { Start = 0, Stop = 1 });
            // Selection 0 to 1 removes 1 and 2; the second RemoveSel fails, as the selection no
            // longer applies.
            Assert.True(list.RemoveSel());
            Assert.Equal(new[] { 3 }, list);
            Assert.False(list.RemoveSel());
        }

        [Fact]
        public void ListStringRangesAndMoves()
        {
            var list = new ListString();
            foreach (var s in new[] { "a", "b", "c", "d" }) list.Add(s);
            var cut = list.CutRange(new IntSelect { Start = 1, Stop = 2 });
            Assert.Equal(new[] { "b", "c" }, cut);
            Assert.Equal(new[] { "a", "d" }, list);
            list.currID = 1;
            Assert.True(list.Up());
            Assert.Equal(new[] { "d", "a" }, list);
        }

        [Fact]
        public void ListStringInitHoldsBlanksAFullListInsertsAtItsEndAndOneLetterEntriesSave()
        {
            var blanks = new ListString();
            // Init(3) gives three empty strings.
            blanks.Init(3);
            Assert.Equal(new[] { "", "", "" }, blanks);
            var full = new ListString(2);
            full.Add("a");
            full.Add("b");
            // With capacity 2 and the list full, inserting at 2 is accepted and gives a then c, so
            // b is gone.
            Assert.True(full.Insert(2, "c"));
            Assert.Equal(new[] { "a", "c" }, full);
            var one = new ListString();
            one.Add("x");
            var back = new ListString();
            // A single one-letter entry survives Get and Set.
            back.Set(one.Get());
            Assert.Equal(new[] { "x" }, back);
        }

        [Fact]
        public void ListString2EvictsTheOldestAndNamesFromTheData()
        {
            var list = new ListString2(2);
            // An empty name is taken from the data.
            list.Add("", "  first line\nsecond");
            list.Add("n2", "x");
            // With capacity 2, the third Add drops the oldest entry, so n2 comes first.
            list.Add("n3", "y");
            Assert.Equal(2, list.Count);
            Assert.Equal("n2", list.GetName(0));
            // Adding y alone returns -1.
            Assert.Equal(-1, list.Add("y"));
            // The name is the first non-blank line, trimmed: z.
            list.Add("", "  \n  z");
            Assert.Equal("z", list.GetName(1));
            // TextData joins the stored data, each item followed by a newline.
            Assert.Equal("y\n  \n  z\n", list.TextData);
        }

        [Fact]
        public void FixedWidthPadsTruncatesAndCountsChineseAsTwo()
        {
            // Chinese characters count as two columns, and truncation fits the text plus ...
            // within the width. Seven letters plus ... fill 10. At width 8, 中文 (4 columns) plus
            // ... makes 7, while a third 中 would need 9.
            Assert.Equal("ab   ", "ab".FixedWidth(5));
            Assert.Equal("abcdefg...", "abcdefghijkl".FixedWidth(10));
            Assert.Equal("中文  ", "中文".FixedWidth(6));
            Assert.Equal("中文...", "中文中文中文".FixedWidth(8));
        }

        [Fact]
        public void DelayRunTaskRunsOnceAfterTheLastReset()
        {
            using (var form = new Form())
            {
                form.Show();
                int runs = 0;
                // The action runs once, 1 s after the last Reset; pumping DoEvents lets it fire.
                var task = new DelayRunTask(form, 1, () => runs++);
                task.Reset();
                System.Threading.Thread.Sleep(600);
                // The second Reset at 600 ms restarts the wait, so timing starts here; 800 ms
                // leaves slack below the 1 s delay.
                task.Reset();
                var sw = Stopwatch.StartNew();
                while (runs == 0 && sw.ElapsedMilliseconds < 3000) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                Assert.InRange(sw.ElapsedMilliseconds, 800, 3000);
                // A further 1.2 s of pumping shows that it ran only once.
                for (int i = 0; i < 60; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                Assert.Equal(1, runs);
                // A zero delay is out of range.
                Assert.Throws<ArgumentOutOfRangeException>(() => new DelayRunTask(form, 0, () => { }));
            }
        }

        [Fact]
        public void MouseAccelerationDisableEnableRestore()
        {
            // The mouse file holds the three acceleration values.
            File.WriteAllText(Path.Combine(StandIn.Dir, "mouse"), "6 10 1\n");
            // Clearing the backup means the first Disable starts from no saved values.
            MouseAccelSwitch.ClearBackup();
            Assert.True(MouseAccelSwitch.EnaSwitch);
            Assert.True(MouseAccelSwitch.Disable());
            Assert.Equal(new[] { 0, 0, 0 }, MouseAccelSwitch.GetMouseParams());
            Assert.False(MouseAccelSwitch.EnaSwitch);
            // A second Disable still succeeds but keeps the first backup, not the zeros.
            Assert.True(MouseAccelSwitch.Disable());
            Assert.Equal(new[] { 6, 10, 1 }, MouseAccelSwitch.GetBackupParams());
            Assert.True(MouseAccelSwitch.Enable());
            Assert.Equal(new[] { 6, 10, 1 }, MouseAccelSwitch.GetMouseParams());
            MouseAccelSwitch.Disable();
            // Restore writes the backed-up values back to the file.
            Assert.True(MouseAccelSwitch.Restore());
            Assert.Equal("6 10 1", File.ReadAllText(Path.Combine(StandIn.Dir, "mouse")).Trim());
        }
    }

    /// <summary>The shared dialogs' results, as their static Show returns them.</summary>
    public class DialogTests
    {
        /// <summary>
        /// Shows a MainForm as owner, then calls show, which blocks while the dialog is modal. The
        /// WinForms timer ticks inside that modal loop every 100 ms until a visible form other than
        /// the owner appears. It then stops and hands that form to act, whose clicks or Close end
        /// the dialog and let show return.
        /// </summary>
        static T Dialog<T>(Func<Form, T> show, Action<Form> act)
        {
            using (var owner = new MainForm())
            using (var timer = new Timer { Interval = 100 })
            {
                owner.Show();
                timer.Tick += (s, e) =>
                {
                    Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != owner && f.Visible);
                    if (dialog == null) return;
                    timer.Stop();
                    act(dialog);
                };
                timer.Start();
                return show(owner);
            }
        }

        /// <summary>
        /// Finds a control by name anywhere inside the form; exactly one must exist.
        /// </summary>
        static Control Find(Form f, string name) => f.Controls.Find(name, true).Single();
        static void Click(Form f, string name) => ((Button)Find(f, name)).PerformClick();

        [Fact]
        public void ConfirmIsTrueOnlyForConfirm()
        {
            Assert.True(Dialog(o => FormConfirm.Show(o, "确认?"), f => Click(f, "BtnConfirm")));
            Assert.False(Dialog(o => FormConfirm.Show(o, "确认?"), f => Click(f, "BtnCancel")));
            // Closing without pressing a button counts as not confirmed.
            Assert.False(Dialog(o => FormConfirm.Show(o, "确认?"), f => f.Close()));
        }

        [Fact]
        public void InputGivesTheTypedTextOrEmptyWhenCancelled()
        {
            Assert.Equal("新名称", Dialog(o => FormInput.Show(o, "旧"), f => { Find(f, "TextInput").Text = "新名称"; Click(f, "BtnConfirm"); }));
            Assert.Equal("", Dialog(o => FormInput.Show(o, "旧"), f =>
            {
                Find(f, "TextInput").Text = "改了";
                Click(f, "BtnCancel");
                // Cancel puts the original text back; the dialog, then closed by the test, gives
                // an empty string.
                Assert.Equal("旧", Find(f, "TextInput").Text);
                f.Close();
            }));
        }

        [Fact]
        public void StringGivesTheEditedTextAndHelpNothing()
        {
            Assert.Equal("改后", Dialog(o => FormString.ShowModify(o, "原文"), f => { Find(f, "RichText").Text = "改后"; f.Close(); }));
            // Unchanged text gives null, and the help dialog gives null even when its text was
            // edited.
            Assert.Null(Dialog(o => FormString.ShowModify(o, "原文"), f => f.Close()));
            Assert.Null(Dialog(o => FormString.ShowHelp(o, "帮助"), f => { Find(f, "RichText").Text = "x"; f.Close(); }));
        }

        [Fact]
        public void MessageAndTipsShowTheirTextAndClose()
        {
            string shown = null;
            // The text appears in the Rich box.
            Dialog(o => KyMessage.Show(o, "消息内容"), f => { shown = Find(f, "Rich").Text; Click(f, "BtnConfirm"); });
            Assert.Equal("消息内容", shown);
            Dialog(o => KyTips.Show(o, "提示内容"), f => { shown = Find(f, "Rich").Text; Click(f, "BtnConfirm"); });
            Assert.Equal("提示内容", shown);
        }
    }
}
