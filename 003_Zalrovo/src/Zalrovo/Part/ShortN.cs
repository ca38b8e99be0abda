using System.Linq;
using Zalrovo.Workdata;
using LibZalrovo;

namespace Zalrovo.Part
{
    /// <summary>
    /// Record base class. The high nibble of byte 0 is the type; the remaining bits and bytes
    /// depend on the type. Valid records are 2 to 4 bytes.
    /// </summary>
    public class ShortN
    {
        public byte[] _dat = new byte[4];
        public const int MaskType = 0xF0;

        public const int TyNone = 0x00;// 无
        public const int TyMouseS = 0x20;   // 0010 0000  鼠标
        public const int TyKey = 0x40 ;   // 0100 0000  键盘
        /// <summary>
        /// TyKey1 to TyKey4 cover every Type a key record can read, because NodeKey stores its
        /// random (0x10) and push (0x20) flags inside the type nibble.
        /// </summary>
        public const int TyKey1 = 0x40;   // 0100 0000  键盘
        public const int TyKey2 = 0x50;   // 0101 0000  键盘
        public const int TyKey3 = 0x60;   // 0110 0000
        public const int TyKey4 = 0x70;   // 0111 0000
        public const int TyLoop = 0x80;   // 1000 0000  循环  读取快捷键需要特殊处理
        public const int TyDelay = 0x90;  // 1001 0000  延迟  读取快捷键需要特殊处理
        public const int TyMouseB = 0xE0;   //  1110 0000  鼠标按钮
        public const int MaskMouseB = 0xE0;//掩码 1110 0000  鼠标

        public int Type
        {
            get => _dat[0] & MaskType;
            set
            {
                // Keeps the low nibble: loop count bits, the delay random flag or the key
                // modifiers.
                int msk = ~(MaskType);
                _dat[0] &= (byte)msk;
                _dat[0] |= (byte) ( value & MaskType);
            }
        }

        public byte[] Get()
        {
            // Returns the live array, not a copy, so caller changes alter this record.
            return _dat;
        }

        public virtual void Set(byte[] dat)
        {
            // Input shorter than 2 bytes is ignored and the old array stays. Longer input and the
            // type are not checked here.
            if (dat == null || dat.Length < 2) return;
            _dat =(byte[]) dat.Clone();
        }

        public static int ActiveNum(byte dat)
        {
            // Bits 7-6 map 00 and 01 to 2, 10 to 3, 11 to 4. So 0x40 gives 2 (key record length)
            // and 0x90 gives 3 (loop and delay length).
            int num = (dat >> 6) & 0x03;
            if (num == 0) num = 2;
            else num++;
            return num;
        }

        public static int GetShortType(byte[] dat)
        {
            if (dat == null || dat.Length < 2 || dat.Length>4) return ShortN.TyNone;
            return dat[0] & ShortN.MaskType;
        }
    }

    public class ShortN2 : ShortN
    {
        public virtual void Init()
        {
            this._dat = new byte[2];
            _dat[1] = 0;
        }
    }

    public class ShortN3 : ShortN
    {
        public virtual void Init()
        {
            this._dat = new byte[3];
            _dat[1] = 0;
            _dat[2] = 0;
        }
        
    }

    public class ShortN4 : ShortN
    {
        public void Init()
        {
            this._dat = new byte[4];
            _dat[1] = 0;
            _dat[2] = 0;
            _dat[3] = 0;

        }

    }

    public class NodeLoop : ShortN3
    {
        public NodeLoop()
        {
            Init();
            _dat[0] = TyLoop;
            NumStep = 1;
            NumCount = 1;
        }

        /// <summary>
        /// If Set rejects the data, the 4-byte array from ShortN remains and IsError reports it.
        /// </summary>
        public NodeLoop(byte[] dat)
        {
            Set(dat);
        }

        public const int MaskLoopStep = 0xFF;// 循环步长 0000 0000
        /// <summary>
        /// Read bytes 0-2 as one 24-bit big-endian value: the count is bits 8-19, the step bits
        /// 0-7.
        /// </summary>
        public const int MaskCount = 0x0FFF00;// 循环次数：0000 1111  1111 1111

        

        public bool IsError
        {
            get
            {
                if (_dat == null||_dat.Length!=3) return true;
                return (_dat[0] & 0xF0) != TyLoop;
            }
        }

        public int NumStep
        {
            get => _dat[2] ;
            // Truncated to one byte, so 256 stores 0. CheckStep keeps input within 1-255.
            set => _dat[2] = (byte) value;
        }

        public int NumCount
        {
            get
            {
                // 12-bit count, 0-4095. Example: 300 = 0x12C is stored as 0x1 in the low nibble of
                // byte 0 and 0x2C in byte 1.
                int num = ((_dat[0] & 0x0F) << 8);
                num |= _dat[1];
                return num;
            }
            set
            {
                // Keeps the type nibble. Values above 4095 lose their upper bits, so 4096 stores
                // 0.
                _dat[0] &= 0xF0;
                _dat[0] |= (byte)((value>>8)&0x0F);
                _dat[1] = (byte)value;
            }
        }

        public string Step
        {
            get=> NumStep.ToString();
            set {
                // Empty text, which the Check methods leave alone, makes int.Parse throw.
                int iStep = int.Parse(value);
                NumStep = iStep;
            }
        }
        public string Count
        {
            get => NumCount.ToString();
            set
            {
                int iCount = int.Parse(value);
                NumCount = iCount;
            }
        }

        public string Text
        {
            get
            {
                if (IsError)
                {
                    return ML.GetText("Sct_LoopErr", "循环=错误数据!");
                }
                return string.Format(ML.GetText("Sct_LoopFmt", "循环步长:{0},次数:{1}"), this.Step, this.Count);
            }
        }

        public static int GetStep(byte[] dat)
        {
            if (dat==null || dat.Length != 3) return 0;
            return dat[2];
        }

        public static int GetCount(byte[] dat)
        {
            if (dat == null || dat.Length != 3) return 0;
            int num = ((dat[0] & 0x0F) << 8);
            num |= dat[1];
            return num;
        }

        public static string GetText(byte[] dat)
        {
            if (dat == null || dat.Length != 3)
            {
                return ML.GetText("Sct_LoopDataErr", "循环错误数据!");
            }
            return string.Format(ML.GetText("Sct_LoopFmt", "循环步长:{0},次数:{1}"), GetStep(dat), GetCount(dat));
        }

        public static void CheckCount(System.Windows.Forms.TextBox tb)
        {
            // Empty text is accepted as is. Unparsable text beeps and resets to 1, and numbers are
            // clamped to 0-4095, the 12-bit count range.
            if(tb.Text=="") return;
            int num;
            if(!int.TryParse(tb.Text,out num))
            {
                KySound.Ng();
                tb.Text = "1";
                return;
            }
            if (num >= 4096) {
                KySound.Ng();
                tb.Text = "4095";
            }
            else if (num < 0)
            {
                KySound.Ng();
                tb.Text = "0";
            }
        }

        public static void CheckStep(System.Windows.Forms.TextBox tb)
        {
            // Clamps to 1-255. Zero is refused here even though NumStep can hold it.
            if (tb.Text == "") return;
            int num;
            if (!int.TryParse(tb.Text, out num))
            {
                LibZalrovo.KySound.Ng();
                tb.Text = "1";
                return;
            }
            if (num >= 256) 
            {
                
                LibZalrovo.KySound.Ng();
                tb.Text = "255";
            }
            else if (num < 1)
            {
                
                LibZalrovo.KySound.Ng();
                tb.Text = "1";
            }
        }


    }

    public class NodeDelay : ShortN3
    {
        public NodeDelay()
        {
            Init();
            _dat[0] = TyDelay; 
            NumDelay = 10;
        }

        public NodeDelay(byte[] dat)
        {
            Set(dat);
        }

        public const int MaskRandom = 0x01;

        public bool IsError
        {
            get
            {
                if (_dat == null || _dat.Length != 3) return true;
                return (_dat[0] & 0xF0) != TyDelay ;
            }
        }


        public bool Random
        {
            get => (_dat[0] & MaskRandom) > 0;
            set
            {
                // Clearing needs unchecked because ~MaskRandom is the constant -2, which cannot be
                // cast to byte otherwise.
                if (value) _dat[0] |= MaskRandom;
                else _dat[0] &= unchecked((byte)(~MaskRandom));
            }
        }

        public string Delay
        {
            get
            {
                float f = NumDelay;
                f /= 10;
                return f.ToString();
            }
            set
            {
                // Tenths of a second: "2.5" stores 25. The cast truncates, so digits after the
                // first decimal are dropped.
                int iNum =(int) (float.Parse(value) * 10);
                NumDelay = iNum;
            }
        }

        public int NumDelay
        {
            get
            {
                // 16-bit big-endian in bytes 1-2, in tenths of a second. 65535 means 6553.5 s.
                return (_dat[1] << 8) | _dat[2];
            }
            set
            {
                _dat[1] = (byte)((value >> 8) & 0xFF);
                _dat[2] = (byte)(value & 0xFF);
            }
        }

        public string Text
        {
            get
            {
                if (IsError)
                {
                    return ML.GetText("Sct_DelayErr", "延时=错误数据!");
                }
                return GetText(_dat);
            }
        }

        public static int GetNum(byte[] dat)
        {
            if (dat==null || dat.Length != 3) return 0;
            return (dat[1] << 8) | dat[2];
        }

        public static string GetText(byte[] dat)
        {
            string s;
            // No null or length check: null throws here, and a short array shows 0 s through
            // GetNum.
            if((dat[0] &0x01)>0) s= ML.GetText("Sct_DelayRandom","延时=随机"); 
            else s =ML.GetText("Sct_DelayFixed","延时=固定");
            float f = GetNum(dat) / 10.0f;
            s += ":" + f.ToString() + ML.GetText("Sct_Second","秒");
            return s;
        }

        private static int GetDecimalDigitCount(string numStr)
        {
            if (!numStr.Contains('.')) return 0;
            return numStr.Split('.')[1].Length;  // 小数部分长度
        }

        public static void CheckNum(System.Windows.Forms.TextBox tb)
        {
            
            if (tb.Text == "") return;
            
            if (!float.TryParse(tb.Text, out float d))
            {
                LibZalrovo.KySound.Ng();
                tb.Text = "0.1";
                return;
            }
            // Capped at 6500.0, below the 6553.5 s that 16 bits of tenths can hold.
            if (d > 6500.0f)
            {
                LibZalrovo.KySound.Ng();
                tb.Text = "6500.0";
                return;
            }
            // Only one decimal place fits in tenths. Negatives are also reset.
            if (GetDecimalDigitCount(tb.Text) > 1 ||  d < 0)
            {
                LibZalrovo.KySound.Ng();
                tb.Text = "0.1";
            }
        }

        

    }


    /// <summary>
    /// Two-byte key record. Byte 0 holds bit 0x40, push (0x20), random (0x10) and the
    /// Ctrl/Shift/Alt/Win bits; byte 1 is the key number.
    /// </summary>
    public class NodeKey : ShortN2
    {
        public NodeKey()
        {
            Init();
            _dat[0] = TyKey ;
        }

        public NodeKey(byte[] dat)
        {
            // Null gives two zero bytes, which IsError reports because bit 0x40 is clear. Other
            // lengths are cloned unchecked.
            _dat = dat == null? new byte[2] : (byte[])dat.Clone();
        }

        public const int MaskKeyComp = 0x0E; //0000 1110
        //  = 1 按键组合(一个键的衍生组合)  没有按键组合 =0    a  
                        //修饰符 不受 KeyComp 控制
        public const int iRandom = 0x10;  //0001 0000  随机按键    1=随机        0=指定按键
        public const int iPush = 0x20;    // 0010 0000  按下=1   按松=0
        public const int iCtrl = 0x01;    //00000   0001   同时按下 CTRL
        public const int iShift = 0x02;  //  00000  0010 同时按下 SHIFT
        public const int iAlt = 0x04;           //     00000  0100  同时按下Alt 
        public const int iWin = 0x08;     // 0000 1000  同时按下 Win
        public const int MaxRandomKey = 16;

        public bool IsError
        {
            get
            {
                if (_dat == null || _dat.Length != 2) return true;
                // Only bit 0x40 is tested, because the push and random flags share the type
                // nibble.
                return (_dat[0] & 0x40) < 0x40;
            }
        }

        public bool Random
        {            
            get => (_dat[0] & iRandom ) > 0;
            set { 
                if (value) _dat[0] |= iRandom ;
                else
                {
                    // Goes through an int variable because casting the constant ~iRandom straight
                    // to byte would not compile.
                    int n = ~(iRandom);
                    _dat[0] &= (byte)n;
                }
            }
        }
        
        public bool Push
        {
            get => (_dat[0] & iPush) > 0;
            set
            {
                if (value)
                {
                    _dat[0] |= (byte)iPush;
                }
                else
                {
                    int n = ~(iPush);
                    _dat[0] &= (byte)n;
                }
            }
        }

        public int NumKey
        {
            get => _dat[1];
            set => _dat[1] =(byte) value;
        }
        /// <summary>
        /// 键盘名
        /// </summary>
        public string Key
        {
            get => Zalrovo.Workdata.Keypad.Name((int)_dat[1]);
            set => _dat[1] = (byte)Zalrovo.Workdata.Keypad.Name(value);
        }

        public string Text
        {
            get
            {
                if (this.IsError) return ML.GetText("Sct_KeyErr","按键=错误数据!");
                string s = ML.GetText("Sct_Key","按键=");
                if (Random)
                {
                    s += ML.GetText("Sct_Random","随机");
                }
                else
                {
                    s += ML.GetText("Sct_Fixed", "固定");
                }
                if (Push)
                {
                    s += "+" + ML.GetText("Sct_Push", "按下");
                }
                else
                {
                    s += "+" + ML.GetText("Sct_Release", "按松");
                }
                // Fixed text order: random/fixed, push/release, Ctrl, Shift, Alt, Win, then the
                // key name.
                if ((_dat[0] & iCtrl) > 0) s += "+Ctrl";
                if ((_dat[0] & iShift) > 0) s += "+Shift";
                if ((_dat[0] & iAlt) > 0) s += "+Alt";
                if ((_dat[0] & iWin) > 0) s += "+Win";
                s += "+" + Zalrovo.Workdata.Keypad.Name(this.NumKey);
                return s;
            }
        }

        /// <summary>
        /// 动作键
        /// </summary>
        public bool Ctrl
        {
            get => (_dat[0] & iCtrl) > 0;
            set { 
                if (value) _dat[0] |= iCtrl; 
                else
                {
                    int n = ~(iCtrl);
                    _dat[0] &= (byte)n;
                }
            }
        }
        /// <summary>
        /// 动作键
        /// </summary>
        public bool Shift
        {
            get => (_dat[0] & iShift) > 0;
            set
            {
                if (value) _dat[0] |= iShift;
                else
                {
                    int n = ~(iShift);
                    _dat[0] &= (byte)n;
                }
            }
        }
        /// <summary>
        /// 动作键
        /// </summary>
        public bool Alt
        {
            get => (_dat[0] & iAlt) > 0;
            set
            {
                if (value) _dat[0] |= iAlt;
                else
                {
                    int n = ~(iAlt);
                    _dat[0] &= (byte)n;
                }
            }
        }
        /// <summary>
        /// 动作键
        /// </summary>
        public bool Win
        {
            get => (_dat[0] & iWin) > 0;
            set
            {
                if (value) _dat[0] |= iWin;
                else
                {
                    int n = ~(iWin);
                    _dat[0] &= (byte)n;
                }
            }
        }

        public bool IsNull()
        {
            // Bits 7-6 are ignored, so a record counts as empty when no flag, modifier or key
            // number is set.
            if ((_dat[0] & 0x3F) != 0x00) return false;
            if (_dat[1] != 0x00) return false;
            return true;
        }

        public static bool IsRandom(byte[] key)
        {
            if (key == null || key.Length != 2) return false;
            return (key[0] & NodeKey.iRandom)==NodeKey.iRandom;
        }

        public static bool IsPush(byte[] key)
        {
            if (key == null || key.Length != 2) return false;
            return (key[0] & NodeKey.iPush) == NodeKey.iPush;
        }
    }

    
}
