// STAND-IN for the SPV40 USB library (a native library that can't be had here): the calls that
// the program makes, done on the stand-in board in spv40_device.cs. Each gives 0 or a negative
// error.
using System;
using spv40_board;

namespace spv40_renrelor
{
    public static class spv40_hid
    {
        private static byte[] reply;

        public static int spv40_usb_open_with_pid_vid(ref IntPtr handle, ushort vid, ushort pid)
        {
            if (spv40_device.answers(vid, pid) == false)
            {
                return -4; // no such device
            }
            handle = (IntPtr)1;
            return 0;
        }

        public static int spv40_usb_claim_interface(IntPtr handle, int interface_number)
        {
            return handle == IntPtr.Zero || interface_number != 0 ? -1 : 0;
        }

        public static int spv40_usb_close(IntPtr handle)
        {
            reply = null;
            return 0;
        }

        /// <summary>
        /// endpoint bit 0x80 set reads the board's reply into data, else sends data to the board.
        /// </summary>
        public static int spv40_usb_bulk_transfer(IntPtr handle, byte endpoint, byte[] data, int length, ref int transferred, int timeout)
        {
            if (handle == IntPtr.Zero)
            {
                return -1;
            }
            if ((endpoint & 0x80) == 0)
            {
                if (spv40_device.in_boot_rom == false)
                {
                    return -4; // the board has left the bus
                }
                var packet = new byte[length];
                Array.Copy(data, packet, length);
                reply = spv40_device.command(packet);
                transferred = length;
                return 0;
            }
            if (reply == null)
            {
                return -7; // timeout: nothing to read
            }
            transferred = Math.Min(length, reply.Length);
            Array.Copy(reply, data, transferred);
            reply = null;
            return 0;
        }
    }
}
