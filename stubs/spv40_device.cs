// STAND-IN for the SPV40 board, which is not here. It runs its application (VID:PID
// 0x1209:0x0001, the test IDs that the shipped renrelor_config.xml names) until it is reset, then
// its boot ROM (0x1209:0x0002). The boot ROM does the commands for real on 4 MiB of flash kept in
// spv40_flash.bin beside the exe (made, all zero, when missing); reboot returns it to the
// application. The stand-ins of the USB libraries in this folder reach the board through here.
using System;
using System.IO;

namespace spv40_board
{
    public static class spv40_device
    {
        public const ushort app_vid = 0x1209, app_pid = 0x0001, brom_vid = 0x1209, brom_pid = 0x0002;
        public const int flash_size = 0x400000;
        public static string flash_file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "spv40_flash.bin");
        public static bool in_boot_rom = false;

        /// <summary>
        /// Whether the board is on the bus under vid:pid now.
        /// </summary>
        public static bool answers(int vid, int pid)
        {
            return in_boot_rom ? vid == brom_vid && pid == brom_pid : vid == app_vid && pid == app_pid;
        }

        /// <summary>
        /// Does one boot ROM command packet: byte 0 command, 1-4 address, 5-8 length, then the
        /// data. Gives the reply: byte 0 status (0 = done), then the answer.
        /// </summary>
        public static byte[] command(byte[] packet)
        {
            uint addr = BitConverter.ToUInt32(packet, 1);
            int len = BitConverter.ToInt32(packet, 5);
            switch (packet[0])
            {
                case 0x01: // connect
                    return new byte[] { 0 };
                case 0x02: // write
                    if (addr + (long)len > flash_size)
                    {
                        return new byte[] { 1 };
                    }
                    using (var fs = new FileStream(flash_file, FileMode.OpenOrCreate))
                    {
                        if (fs.Length < flash_size)
                        {
                            fs.SetLength(flash_size);
                        }
                        fs.Position = addr;
                        fs.Write(packet, 9, len);
                    }
                    return new byte[] { 0 };
                case 0x03: // end and reboot into the application
                    in_boot_rom = false;
                    return new byte[] { 0 };
            }
            return new byte[] { 2 };
        }
    }
}
