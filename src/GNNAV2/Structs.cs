using System.Runtime.InteropServices;

namespace GNNAV2
{
    /// <summary>
    /// Configuration shared by every receiver; the wrappers tag it with the kind of source.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    public struct DevConfigs
    {
        public enum ReceiverType { Com, Usb, Log }
        public enum ReceiverBrand { HD, VCom, Panasonic, Ublox, NovAtel }

        public ReceiverType rcvrType;
        public ReceiverBrand rcvrbrand;
    }

    [StructLayout(LayoutKind.Sequential, Size = 132)]
    public struct ComConfigs { }

    [StructLayout(LayoutKind.Sequential, Size = 112)]
    public struct UsbConfigs { }

    [StructLayout(LayoutKind.Sequential, Size = 88)]
    public struct LogConfigs { }

    /// <summary>
    /// The COM and USB interfaces keep no state of their own: every call passes the port handle.
    /// </summary>
    public struct CCom_Interface { }

    public struct CUsb_Interface { }

    /// <summary>
    /// The modem input lines of a COM port.
    /// </summary>
    public struct test_info
    {
        public bool cts;
        public bool dsr;
        public bool ring;
        public bool rlsd;
    }

    public struct usb_info
    {
        /// <summary>
        /// The device release number the attached navigator reports; 0 when none is attached.
        /// </summary>
        public ushort version;
    }

    /// <summary>
    /// State of one YMODEM send, polled by the window to move its progress bar.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct Ymodem
    {
        [FieldOffset(0)] public int total;
        [FieldOffset(8)] public int remaining;
        [FieldOffset(14)] public byte ended;
    }
}
