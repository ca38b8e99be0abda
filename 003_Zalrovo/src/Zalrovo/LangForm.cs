using System.Drawing;
using System.Windows.Forms;

namespace Zalrovo
{
    /// <summary>
    /// 多语言窗体基类: DesignLanguageId is the language the designer texts are written in.
    /// </summary>
    public class LangForm : Form
    {
        public string DesignLanguageId { get; set; }

        /// <summary>
        /// 使用应用程序图标
        /// </summary>
        public void IconDefault()
        {
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? Icon;
            }
            catch
            {
                // 保留窗体原图标
            }
        }
    }
}
