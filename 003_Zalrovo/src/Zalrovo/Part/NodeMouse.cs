/*
 * Encodes a mouse action as a two-byte node, or as a four-byte node that adds a pointer move, and
 * renders either one as text. Byte 0 holds the class id in its upper bits, plus a wheel direction
 * bit and a three-bit wheel step index. Byte 1 holds the button bits and the press/release flag.
 * NodeMouseB adds bytes 2 and 3 as X and Y offsets whose top bit marks the negative direction.
 * Button and wheel setters change only their own bits, but the X/Y direction setters overwrite the
 * whole byte.
 */
using System;
using LibZalrovo;
using Zalrovo.Workdata;

namespace Zalrovo.Part
{
    /********************************************************************
     * 
     * 鼠标数据点外部访问
     * 
     * NodeMouseS -
     * 			dat[2]
     * 			b seeDoc
     * 
     * NodeMouseB -
     * 			dat[4]
     * 			b seeDoc
     * 
     ********************************************************************/

    /// <summary>
    /// 说明： NodeMouse - 编辑组件的 [键值节点] - 鼠标按键类。
    /// </summary>
    public class NodeMouseS : ShortN4
    {
        // Wheel state/status;
        public const int iUp = 0b_1000;
        /// <summary>
        /// The low three bits of byte 0 hold an index into WheelTab, not the step count itself.
        /// </summary>
        public const int MaskWheel = 0b_111;

        // Button matrix & P1-key;
        public const int iLeft = 0b_0000_0001;
        public const int iRight = 0b_0000_0010;
        public const int iMiddle = 0b_0000_0100;

        public const int iX5 = 0b_0000_1000;
        public const int iX4 = 0b_0001_0000;

        public const int iPush1 = 0b_1000_0000; // 按下/抬起

        // Constructors;
        public NodeMouseS()
        {
            // Byte 0 starts as the class id with wheel index 0, and byte 1 starts released with no
            // buttons.
            _dat = new byte[] { 0b_0010_0000, 0}; // 类编号; "Class mouse" id;
        }
        public NodeMouseS(byte[] dat) { Set(dat); }

        // Readonly;
        public virtual bool IsError => !(_dat.Length == 2
            && (Type == 0b_0010_0000));

        // P1-key;
        public bool Push
        {
            // Bit 7 of byte 1; testing >= 0x80 is the same as testing that bit.
            get => _dat[1] >= 0x80;
            set
            {
                if (value) _dat[1] |= 0b_1000_0000;
                else _dat[1] &= 255 - 0b_1000_0000;
            }
        }

        // Button matrix;
        public bool Left
        {
            get => (_dat[1] & iLeft) > 0;
            set
            {
                if (value) _dat[1] |= iLeft;
                else _dat[1] &= 255 - iLeft;
            }
        }
        public bool Right
        {
            get => (_dat[1] & iRight) > 0;
            set
            {
                if (value) _dat[1] |= iRight;
                else _dat[1] &= 255 - iRight;
            }
        }
        public bool Middle
        {
            get => (_dat[1] & iMiddle) > 0;
            set
            {
                if (value) _dat[1] |= iMiddle;
                else _dat[1] &= 255 - iMiddle;
            }
        }
        public bool X4
        {
            get => (_dat[1] & iX4) > 0;
            set
            {
                if (value) _dat[1] |= iX4;
                else _dat[1] &= 255 - iX4;
            }
        }
        public bool X5
        {
            get => (_dat[1] & iX5) > 0;
            set
            {
                if (value) _dat[1] |= iX5;
                else _dat[1] &= 255 - iX5;
            }
        }

        // Wheel;
        // 滚轮方向
        public bool WheelIsUp
        {
            // Reports up whenever the wheel index is zero, whatever the direction bit says.
            get => ((_dat[0] & iUp) > 0 || Wheel == 0);
            set
            {
                if (value) _dat[0] |= iUp;
                else _dat[0] &= 255 - iUp;
            }
        }
        // 滚动幅度
        public int Wheel
        {
            get => _dat[0] & MaskWheel;
            set
            {
                // Clears the three index bits first so the new value replaces the old one instead
                // of merging with it. Values above 7 keep only their low three bits, so 9 is
                // stored as 1.
                _dat[0] &= 255 - MaskWheel;
                _dat[0] |= (byte)(value & MaskWheel);
            }
        }

        // Text;
        public string TextKey
        {
            get
            {
                string sKey = ML.GetText("Sct_Mouse", "鼠标");
                if (Push) sKey += "=" + ML.GetText("Sct_Push", "按下");
                else sKey += "=" + ML.GetText("Sct_Release", "按松");

                if (Left) sKey += "+" + ML.GetText("Sct_BtnLeft", "左键");
                if (Right) sKey += "+" + ML.GetText("Sct_BtnRight", "右键");
                if (Middle) sKey += "+" + ML.GetText("Sct_BtnMid", "中键");

                if (X4) sKey += "+" + ML.GetText("Sct_BtnX4", "X4键");
                if (X5) sKey += "+" + ML.GetText("Sct_BtnX5", "X5键");

                if (Wheel > 0)
                {
                    if (WheelIsUp) sKey += "+" + ML.GetText("Sct_WheelUp", "滚轮上移");
                    else sKey += "+" + ML.GetText("Sct_WheelDown", "滚轮下移");

                    // Appends the actual step from WheelTab, so index 4 appends 5. For example,
                    // pressed Left with wheel index 4 up gives mouse=pressed+left+wheel up5.
                    sKey += WheelTab[Wheel];
                }

                return sKey;
            }
        }

        public virtual string Text
        {
            get
            {
                if (IsError) return ML.GetText("Sct_MouseErr", "鼠标=错误数据!");

                return TextKey;
            }
        }

        /// <summary>
        /// Indexed by the three-bit Wheel value, so it needs exactly eight entries.
        /// </summary>
        public static int[] WheelTab = new int[] { 0, 1, 2, 3, 5, 10, 20, 40 };
    }

    public class NodeMouseB : NodeMouseS
    {
        public const int iDir = 0b_1000_0000;
        public const int MaskXY = 0b_0111_1111;

        // Constructors;
        public NodeMouseB()
        {
            // The assignment writes the whole of byte 0, so the wheel index and direction start at
            // zero alongside the four-byte class id.
            Init();
            _dat[0] = 0b_1110_0000; // 类编号; "Class mouse" id;
        }
        public NodeMouseB(byte[] dat) { Set(dat); }

        // Readonly;
        public override bool IsError => !(_dat.Length == 4
            && (Type == 0b_1110_0000));

        // XY Direction;
        public bool XIsLeft
        {
            // A zero offset also reads as left.
            get => _dat[2] >= 0x80 || NumX == 0;
            set
            {
                // Writes the whole byte, which discards any magnitude, so set the direction before
                // NumX.
                if (value) _dat[2] = 128; // "0b_1000_0000" or "0x80" or "128" is "移动-左" or "-X";
                else _dat[2] = 0; // "0b_0000_0000" or "0x00" or "0" is "移动-右" or "+X";
            }
        }
        public bool YIsUp
        {
            get => _dat[3] >= 0x80 || NumY == 0;
            set
            {
                if (value) _dat[3] = 128;
                else _dat[3] = 0;
            }
        }

        // XY -Coordinate;
        public int NumX
        {
            // Magnitude of a two's-complement byte: 0x05 gives 5, 0xFB gives 256-251=5, and 0x80
            // gives 128.
            get => (_dat[2] < 0x80) ? _dat[2] : (256 - _dat[2]);
            // Keeps the current direction and stores at most 127 (value & 0x7F), so 200 becomes
            // 72. Setting 0 while moving left gives 256, which the cast turns into 0, so the
            // direction bit is cleared.
            set => _dat[2] = (byte)((_dat[2] >= 0x80)
                ? (256 - (value & MaskXY)) : (value & MaskXY));
        }
        public int NumY
        {
            get => (_dat[3] < 0x80) ? _dat[3] : (256 - _dat[3]);
            set => _dat[3] = (byte)((_dat[3] >= 0x80)
                ? (256 - (value & MaskXY)) : (value & MaskXY));
        }

        // For textBox using use;
        // Hide areas "-, ++", absolute value display;
        public string X
        {
            get => Math.Abs(NumX).ToString();
            // int.Parse throws on non-numeric text, while negative input is masked by NumX rather
            // than rejected, so -1 becomes 127.
            set => NumX = int.Parse(value);
        }
        public string Y
        {
            get => Math.Abs(NumY).ToString();
            set => NumY = int.Parse(value);
        }

        // Text;
        public override string Text
        {
            get
            {
                if (IsError) return ML.GetText("Sct_MouseErr", "鼠标=错误数据!");

                string sKey = TextKey;
                // Moves are appended only for nonzero offsets, so the left and up readings that
                // XIsLeft and YIsUp give for zero never appear.
                if (NumX > 0)
                {
                    if (XIsLeft) sKey += "+" + ML.GetText("Sct_MoveLeft", "X左移");
                    else sKey += "+" + ML.GetText("Sct_MoveRight", "X右移");

                    sKey += X;
                }

                if (NumY > 0)
                {
                    if (YIsUp) sKey += "+" + ML.GetText("Sct_MoveUp", "Y上移");
                    else sKey += "+" + ML.GetText("Sct_MoveDown", "Y下移");

                    sKey += Y;
                }

                return sKey;
            }
        }

        // For user-UI "文本框状态匹配"
        public static void CheckXY(System.Windows.Forms.TextBox tb)
        {
            // Empty text is left as it is. Non-numbers and negatives become 0, and values over 127
            // become 127, each with the NG sound.
            if (tb.Text == "") return;

            if (!int.TryParse(tb.Text, out int num))
            {
                tb.Text = "0";
                KySound.Ng();
                return;
            }

            if (num > MaskXY)
            {
                tb.Text = "" + MaskXY;
                KySound.Ng();
                return;
            }

            if (num < 0)
            {
                tb.Text = "0";
                KySound.Ng();
            }
        }

        // 是否是大模式; 
        public static bool IsBigMode(string x, string y)
        {
            // True when either offset is above zero; both strings go through int.Parse.
            return (int.Parse(x) > 0 || int.Parse(y) > 0);
        }
    }
}
