// Stand-in for the key-code type of the InputSimulator package (WindowsInput.Native), which the
// package feed does not serve. The Gamewarp key mapping stores keys as this type; its values are
// Windows virtual-key codes, the numbering that System.Windows.Forms.Keys uses too.
namespace WindowsInput.Native
{
    public enum VirtualKeyCode
    {
        LBUTTON = 0x01,
        RBUTTON = 0x02,
        MBUTTON = 0x04,
        XBUTTON1 = 0x05,
        XBUTTON2 = 0x06,
    }
}
