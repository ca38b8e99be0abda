namespace Zalrovo.LibZalrovo
{
    /// <summary>
    /// 选中的行: Start to Stop inclusive; Start −1 means nothing is selected.
    /// </summary>
    public class IntSelect
    {
        public int Start { get; set; } = -1;
        public int Stop { get; set; } = -1;

        public int Count => Stop - Start + 1;

        /// <summary>
        /// The line when exactly one is selected, else −1. Setting it selects that one line; −1 clears.
        /// </summary>
        public int Line
        {
            get { return IsSelect && Start == Stop ? Start : -1; }
            set { Start = Stop = value < 0 ? -1 : value; }
        }

        public bool IsDisable => Start < 0 || Stop < Start;
        public bool IsSelect => !IsDisable;

        public void SetDisable()
        {
            Start = Stop = -1;
        }
    }

    /// <summary>
    /// 变长数据检查结果
    /// </summary>
    public class IntCheck
    {
        public int LenX { get; set; }
        public int Count { get; set; }
        public int PackageMax { get; set; }
    }
}
