using Zalrovo.Workdata;

namespace Zalrovo.LibZalrovo
{
    /// <summary>
    /// Slots of the 0xEA timer frame [len][0xEA][sub][state][4][5][type][para...]; they are
    /// Comm's status slots, so the type sits at 6 and the parameters start at 7.
    /// </summary>
    public enum KsBuff
    {
        iType = Comm.iStaType,
        iPara = Comm.iStaPara
    }

    /// <summary>
    /// The key's two HID interfaces; Kyu.GetInterfaceParams gives each one's usage page and usage.
    /// </summary>
    public enum UsbInterface
    {
        faceMain,
        faceSub
    }
}
