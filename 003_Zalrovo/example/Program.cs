using System;
using System.Windows.Forms;
using Zalrovo;
using Zalrovo.FormShare;
using Zalrovo.LibKy;

/// <summary>
/// Zalrovo.dll's caller: without an argument it opens the shortcut-match window over the main
/// window; with one (confirm, input, modify, help, message, tips) it opens that dialog and prints
/// what it returned.
/// </summary>
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        var main = new MainForm();
        if (args.Length > 0)
        {
            main.Show();
            Console.WriteLine(ShowDialog(main, args[0], args.Length > 1 ? args[1] : "示例文本"));
            return;
        }
        var mate = new ListMateData();
        mate.Read();
        foreach (string group in new[] { "1. 办公", "2. 浏览器", "3. 游戏" })
            mate.PushGroupName(group);
        main.Shown += (s, e) => new FormGroupMate(main, mate).Show();
        Application.Run(main);
    }

    static object ShowDialog(Form owner, string dialog, string text)
    {
        switch (dialog)
        {
            case "confirm": return FormConfirm.Show(owner, text);
            case "input": return FormInput.Show(owner, text);
            case "modify": return FormString.ShowModify(owner, text);
            case "help": return FormString.ShowHelp(owner, text);
            case "message": return KyMessage.Show(owner, text);
            case "tips": return KyTips.Show(owner, text);
            default: return "unknown dialog: " + dialog;
        }
    }
}
