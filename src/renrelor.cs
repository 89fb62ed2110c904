using System;
using System.IO;

namespace spv40_renrelor
{
    /// <summary>
    /// The boot ROM's protocol. A command goes out on ep_out as byte 0 command, bytes 1-4 address,
    /// bytes 5-8 data length, then the data; the reply comes back on ep_in as byte 0 status
    /// (0 = done) and then the answer.
    /// </summary>
    public class renrelor
    {
        private TextWriter log;
        public IntPtr handle;
        private byte ep_in, ep_out;

        public void renrelor_init(TextWriter log, IntPtr handle, byte ep_in, byte ep_out)
        {
            this.log = log;
            this.handle = handle;
            this.ep_in = ep_in;
            this.ep_out = ep_out;
        }

        /// <summary>
        /// Sends one command and reads its reply: 0 when the board has done it, else non-zero.
        /// </summary>
        public int renrelor_command(byte cmd, uint addr, byte[] data, out byte[] answer)
        {
            answer = new byte[0];
            var packet = new byte[9 + data.Length];
            packet[0] = cmd;
            BitConverter.GetBytes(addr).CopyTo(packet, 1);
            BitConverter.GetBytes(data.Length).CopyTo(packet, 5);
            data.CopyTo(packet, 9);
            int transferred = 0;
            int err = spv40_hid.spv40_usb_bulk_transfer(handle, ep_out, packet, packet.Length, ref transferred, 1000);
            if (err == 0)
            {
                var reply = new byte[64];
                err = spv40_hid.spv40_usb_bulk_transfer(handle, ep_in, reply, reply.Length, ref transferred, 1000);
                if (err == 0)
                {
                    err = transferred < 1 ? -1 : reply[0];
                    answer = new byte[Math.Max(transferred - 1, 0)];
                    Array.Copy(reply, 1, answer, 0, answer.Length);
                }
            }
            log.WriteLine("cmd 0x{0:X2} addr 0x{1:X8} len {2}: {3}", cmd, addr, data.Length, err);
            return err;
        }
    }
}
