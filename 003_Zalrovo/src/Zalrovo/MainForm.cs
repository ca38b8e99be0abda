namespace Zalrovo
{
    /// <summary>
    /// 配置程序主窗口: sub-windows hide it while they are open and bring it back when they close.
    /// </summary>
    public class MainForm : LangForm
    {
        public MainForm()
        {
            Name = "MainForm";
            Text = "Zalrovo";
        }

        public void HideMainForm()
        {
            Hide();
        }

        public void ShowMainForm()
        {
            Show();
            Activate();
        }
    }
}
