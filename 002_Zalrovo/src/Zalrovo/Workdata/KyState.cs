/*
 * Keeps process-wide authorisation status as bits in one shared four-byte array. Set loads the
 * array from a status report, Clean zeroes it, and each BitProperty reads or writes one bit of it.
 * IsMainFormActive is true when either the encrypt bit or the USB bit is set.
 */
namespace Zalrovo.Workdata
{
    public class KyState
    {
        public static bool isNull = true;

        /// <summary>
        /// Bit positions map to array bytes: position 5 is byte 0 with mask 0x20, position 7 is
        /// byte 0 with mask 0x80, and position 8 moves to byte 1 with mask 0x01.
        /// </summary>
        public static readonly BitProperty IsEncrypt = new BitProperty(5);//是否密匙锁表
        public static readonly BitProperty IsEmpowerPC = new BitProperty(7);//是否PC授权

        public static readonly BitProperty IsUSBActive = new BitProperty(8);	// UDisk Key软件服务是否启动，是则当作授权状态
        //主窗口是否有效,钥匙授权2_h3
        public static bool IsMainFormActive
        {
            get
            {
                //授权状态为准
                return IsEncrypt.Get() || IsUSBActive.Get();
            }
        }
        public static bool isGroupName = false;
        private static byte[] flagData = new byte[4];

        //加密、状态识别，24bit(isNull, isKeyFree, nUDisk ,Keypad ,isEncrypt)
        public class BitProperty
        {
            private readonly int position;
            public BitProperty(int position)
            {
                this.position = position;
            }
            public bool Get()
            {
                return (KyState.flagData[position / 8] & (1 << (position % 8))) != 0;
            }
            public void Set(bool value)
            {
                // If the bit already holds the requested value, the array is not written at all.
                if (value == Get())
                {
                    return;
                }
                if (value)
                {
                    KyState.flagData[position / 8] |= (byte)(1 << (position % 8));
                }
                else
                {
                    KyState.flagData[position / 8] &= (byte)~(1 << (position % 8));
                }
            }
        }

        public static void Clean()
        {
            for (int i = 0; i < 4; i++)
            {
                flagData[i] = 0;
            }
            isNull = true;
        }
        /// <summary>
        /// An array of the wrong length clears all flags and returns false. Otherwise true means
        /// the stored flags were replaced, and false means they already matched.
        /// </summary>
        public static bool Set(byte[] dat)
        {
            if (dat.Length != Comm.nEncryptState)
            {
                Clean();
                return false;
            }
            if (global::LibZalrovo.Ksb.Equa(flagData, dat, 3))
            {
                return false;
            }
            flagData = global::LibZalrovo.Ksb.Copy(dat, 3);
            isNull = false;
            return true;
        }
    }
}
