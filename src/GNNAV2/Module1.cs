using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GNNAV2
{
    /// <summary>
    /// The native layer under the port and config wrappers: unmanaged memory, the config blocks,
    /// the COM port through the OS serial API and the USB device through its driver.
    /// </summary>
    public static class Module1
    {
        public static unsafe void* @new(uint size)
        {
            byte* p = (byte*)Marshal.AllocHGlobal((int)size);
            for (uint i = 0; i < size; i++)
                p[i] = 0;
            return p;
        }

        public static unsafe void delete(void* p)
        {
            Marshal.FreeHGlobal((IntPtr)p);
        }

        // The config blocks are constructed and destructed in place: both leave them cleared.
        static unsafe T* Clear<T>(T* p) where T : unmanaged
        {
            *p = default(T);
            return p;
        }

        public static unsafe DevConfigs* DevConfigs_InitSubpartInfo(DevConfigs* p) { return Clear(p); }
        public static unsafe ComConfigs* ComConfigs_InitSubpartInfo(ComConfigs* p) { return Clear(p); }
        public static unsafe UsbConfigs* UsbConfigs_InitSubpartInfo(UsbConfigs* p) { return Clear(p); }
        public static unsafe LogConfigs* LogConfigs_InitSubpartInfo(LogConfigs* p) { return Clear(p); }
        public static unsafe void ComConfigs_ComConfig(ComConfigs* p) { Clear(p); }
        public static unsafe void UsbConfigs_UsbConfig(UsbConfigs* p) { Clear(p); }
        public static unsafe void LogConfigs_LogConfig(LogConfigs* p) { Clear(p); }

        /// <summary>
        /// Destructs the block and, when bit 0 of flags is set, frees its memory.
        /// </summary>
        public static unsafe void DevConfigs_delete(DevConfigs* p, uint flags)
        {
            Clear(p);
            if ((flags & 1) != 0)
                delete(p);
        }

        // A COM handle is the file descriptor of the opened serial device.
        const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;
        const uint CSIZE = 0x30, CSTOPB = 0x40, CREAD = 0x80, PARENB = 0x100, PARODD = 0x200, CLOCAL = 0x800;
        const int TIOCMGET = 0x5415, TIOCMSET = 0x5418;
        const int TIOCM_DTR = 0x002, TIOCM_RTS = 0x004, TIOCM_CTS = 0x020, TIOCM_CAR = 0x040, TIOCM_RNG = 0x080, TIOCM_DSR = 0x100;

        [DllImport("libc")] static extern unsafe int open(sbyte* path, int flags);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc")] static extern unsafe IntPtr read(int fd, sbyte* buf, IntPtr count);
        [DllImport("libc")] static extern unsafe IntPtr write(int fd, sbyte* buf, IntPtr count);
        [DllImport("libc")] static extern unsafe int tcgetattr(int fd, byte* termios);
        [DllImport("libc")] static extern unsafe int tcsetattr(int fd, int action, byte* termios);
        [DllImport("libc")] static extern unsafe void cfmakeraw(byte* termios);
        [DllImport("libc")] static extern unsafe int cfsetspeed(byte* termios, uint speed);
        [DllImport("libc")] static extern unsafe int ioctl(int fd, UIntPtr request, int* arg);

        /// <summary>
        /// Opens the serial device at name with the given baud rate; null when it cannot be opened.
        /// </summary>
        public static unsafe void* Open_Com(CCom_Interface* com, sbyte* name, int baud)
        {
            int fd = open(name, O_RDWR | O_NOCTTY | O_NONBLOCK);
            if (fd < 0)
                return null;
            Set_Com(com, (void*)fd, baud, 8, 0, 1);
            return (void*)fd;
        }

        public static unsafe void Close_Com(CCom_Interface* com, void* hCom)
        {
            close((int)hCom);
        }

        /// <summary>
        /// Raw mode with reads that never wait. Parity is 0 none, 1 odd, 2 even; stopBits is 1 or 2.
        /// </summary>
        public static unsafe void Set_Com(CCom_Interface* com, void* hCom, int baud, int dataBits, int parity, int stopBits)
        {
            byte* termios = stackalloc byte[64];
            if (tcgetattr((int)hCom, termios) != 0)
                return;
            cfmakeraw(termios);
            uint* cflag = (uint*)(termios + 8);
            *cflag &= ~(CSIZE | CSTOPB | PARENB | PARODD);
            *cflag |= CREAD | CLOCAL | (uint)(dataBits - 5) << 4;
            if (stopBits == 2)
                *cflag |= CSTOPB;
            if (parity != 0)
                *cflag |= parity == 1 ? PARENB | PARODD : PARENB;
            // c_cc starts at byte 17: VTIME is its 5th entry, VMIN its 6th.
            termios[17 + 5] = 0;
            termios[17 + 6] = 0;
            cfsetspeed(termios, (uint)baud);
            tcsetattr((int)hCom, 0, termios);
        }

        /// <summary>
        /// Reads what has arrived, at most len bytes, without waiting; 0 or less when nothing has.
        /// </summary>
        public static unsafe int Read_Com(CCom_Interface* com, void* hCom, sbyte* buf, int len)
        {
            return (int)read((int)hCom, buf, (IntPtr)len);
        }

        public static unsafe bool Write_Com(CCom_Interface* com, void* hCom, sbyte* buf, int len)
        {
            return (int)write((int)hCom, buf, (IntPtr)len) == len;
        }

        /// <summary>
        /// Fills test with the modem input lines; all false when they cannot be read.
        /// </summary>
        public static unsafe void GetTest_Com(CCom_Interface* com, test_info* test, void* hCom)
        {
            int bits = 0;
            ioctl((int)hCom, (UIntPtr)TIOCMGET, &bits);
            test->cts = (bits & TIOCM_CTS) != 0;
            test->dsr = (bits & TIOCM_DSR) != 0;
            test->ring = (bits & TIOCM_RNG) != 0;
            test->rlsd = (bits & TIOCM_CAR) != 0;
        }

        public static unsafe void SetTest_Com(CCom_Interface* com, void* hCom, bool dtr, bool rts)
        {
            int bits = 0;
            if (ioctl((int)hCom, (UIntPtr)TIOCMGET, &bits) != 0)
                return;
            bits = dtr ? bits | TIOCM_DTR : bits & ~TIOCM_DTR;
            bits = rts ? bits | TIOCM_RTS : bits & ~TIOCM_RTS;
            ioctl((int)hCom, (UIntPtr)TIOCMSET, &bits);
        }

        // A USB handle is the driver's handle of the opened navigator, as NavigatorStandIn gives it.
        public static unsafe void* Init_USB(CUsb_Interface* usb)
        {
            return usb;
        }

        /// <summary>
        /// Opens the navigator with that connection name; null when no such device is attached.
        /// </summary>
        public static unsafe void* Init_USB(CUsb_Interface* usb, sbyte* name)
        {
            return (void*)NavigatorStandIn.Open(name == null ? null : new string(name));
        }

        public static unsafe void Close_Usb(CUsb_Interface* usb, void* hUsb)
        {
            NavigatorStandIn.Close((int)hUsb);
        }

        /// <summary>
        /// Whether a navigator is attached. An empty conName (room for 260 bytes) receives the
        /// attached navigator's connection name; any other name must be that one.
        /// </summary>
        public static unsafe bool Check_Device(CUsb_Interface* usb, sbyte* conName)
        {
            string name = NavigatorStandIn.Find();
            if (name == null || conName == null)
                return name != null;
            if (*conName != 0)
                return new string(conName) == name;
            byte[] bytes = Encoding.Default.GetBytes(name + "\0");
            Marshal.Copy(bytes, 0, (IntPtr)conName, bytes.Length);
            return true;
        }

        public static unsafe bool Write_Usb(CUsb_Interface* usb, void* hUsb, sbyte* buf, int len)
        {
            byte[] data = new byte[len];
            Marshal.Copy((IntPtr)buf, data, 0, len);
            return NavigatorStandIn.Write((int)hUsb, data);
        }

        /// <summary>
        /// Reads what the navigator has sent, at most len bytes, without waiting.
        /// </summary>
        public static unsafe int Read_Usb(CUsb_Interface* usb, void* hUsb, sbyte* buf, int len)
        {
            byte[] data = NavigatorStandIn.Read((int)hUsb, len);
            Marshal.Copy(data, 0, (IntPtr)buf, data.Length);
            return data.Length;
        }

        public static unsafe void Get_USBInfo(CUsb_Interface* usb, usb_info* info)
        {
            info->version = NavigatorStandIn.Version;
        }

        public static unsafe void Cancel_Packet(CUsb_Interface* usb, void* hUsb)
        {
            NavigatorStandIn.Purge((int)hUsb);
        }
    }
}
