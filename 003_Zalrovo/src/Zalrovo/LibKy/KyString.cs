/*
 * Pads or truncates strings to a fixed display width so text lines up in columns. Characters in
 * U+4E00–U+9FFF count as two columns and every other char counts as one; GetDisplayWidth sums
 * these widths for FixedWidth. ToFileName reduces a path to its file name.
 */
using System.IO;

namespace Zalrovo.LibKy
{
    /// <summary>
    /// 为字符串扩展方法
    /// </summary>
    public static class KyString
    {
        /// <summary>
        /// 固定字符串长度,如果超出则截断
        /// </summary>
        /// <param name="input">源字符串</param>
        /// <param name="fixedLength">指定长度</param>
        /// <returns>经调整后的字符串</returns>
        public static string FixedWidth(this string input, int fixedLength)
        {
            if (string.IsNullOrEmpty(input))
            {
                // Null or empty input gives fixedLength spaces. A negative fixedLength makes the
                // string constructor throw.
                return new string(' ', fixedLength);
            }
            int inputLength = GetDisplayWidth(input);
            // 截断
            if (inputLength > fixedLength)
            {
                int currentWidth = 0;
                for (int i = 0; i < input.Length; i++)
                {
                    int charWidth = IsChineseChar(input[i]) ? 2 : 1;
                    // Characters are kept while the width fits in fixedLength-3, which leaves room
                    // for the dots. Example: with fixedLength 10, "abcdefghijkl" (width 12) keeps
                    // a–g (7 columns) and returns "abcdefg...". The loop always returns here, so a
                    // truncated string never reaches the padding step.
                    if (currentWidth + charWidth > fixedLength - 3)
                    {
                        return input.Substring(0, i) + "...";
                    }
                    currentWidth += charWidth;
                }
            }
            // 填充空格
            if (inputLength < fixedLength)
            {
                // Padding counts display width, so "中文" (width 4) with fixedLength 6 gains 2
                // spaces.
                int paddingLength = fixedLength - inputLength;
                return input + new string(' ', paddingLength);
            }
            return input;
        }
        private static bool IsChineseChar(char c)
        {
            // 简化判断：CJK汉字范围
            return c >= 0x4E00 && c <= 0x9FFF;
        }
        private static int GetDisplayWidth(string str)
        {
            int width = 0;
            foreach (var c in str)
            {
                width += IsChineseChar(c) ? 2 : 1;
            }
            return width;
        }
        /// <summary>
        /// 获得完整文件名
        /// </summary>
        /// <param name="input">可输入文件形式的字符串(包含路径)</param>
        public static string ToFileName(this string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return null;
            }
            // Input that ends with a directory separator yields an empty string.
            return Path.GetFileName(input);
        }
    }
}
