// STAND-IN for the LibUsbDotNet package, which the package registry here does not serve: only what
// EraseFlash calls, done on the stand-in board in spv40_device.cs. The vendor request 15
// (bmRequestType 0x40) asks the board's application to reset into its boot ROM.
using LibUsbDotNet.Main;
using spv40_board;

namespace LibUsbDotNet.Main
{
    public class UsbDeviceFinder
    {
        public readonly int vid, pid;

        public UsbDeviceFinder(int vid, int pid)
        {
            this.vid = vid;
            this.pid = pid;
        }
    }

    public struct UsbSetupPacket
    {
        public byte request_type, request;

        public UsbSetupPacket(byte request_type, byte request, short value, short index, short length)
        {
            this.request_type = request_type;
            this.request = request;
        }
    }
}

namespace LibUsbDotNet
{
    public class UsbDevice
    {
        private UsbDeviceFinder finder;

        /// <summary>
        /// null when no device answers to the finder's VID/PID.
        /// </summary>
        public static UsbDevice OpenUsbDevice(UsbDeviceFinder finder)
        {
            return spv40_device.answers(finder.vid, finder.pid) ? new UsbDevice { finder = finder } : null;
        }

        public bool ControlTransfer(ref UsbSetupPacket setup_packet, byte[] buffer, int buffer_length, out int length_transferred)
        {
            length_transferred = 0;
            if (finder == null || spv40_device.answers(finder.vid, finder.pid) == false)
            {
                return false;
            }
            if (setup_packet.request_type == 0x40 && setup_packet.request == 15)
            {
                spv40_device.in_boot_rom = true;
            }
            return true;
        }

        public void Close()
        {
            finder = null;
        }
    }
}
