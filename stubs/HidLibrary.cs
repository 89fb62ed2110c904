// STAND-IN for the HidLibrary package, which the package registry here does not serve: only what
// main_form.read_staticdev calls, done on the stand-in board in spv40_device.cs. The output
// report { 0x00, 0 } asks the board's application to reset into its boot ROM.
using System.Collections.Generic;
using System.Linq;
using spv40_board;

namespace HidLibrary
{
    public class HidDevice
    {
        private readonly int vendor_id, product_id;
        private bool is_open;

        public HidDevice(int vendor_id, int product_id)
        {
            this.vendor_id = vendor_id;
            this.product_id = product_id;
        }

        public void OpenDevice()
        {
            is_open = true;
        }

        public bool Write(byte[] data)
        {
            if (is_open == false || spv40_device.answers(vendor_id, product_id) == false)
            {
                return false;
            }
            if (data[1] == 0)
            {
                spv40_device.in_boot_rom = true;
            }
            return true;
        }

        public void CloseDevice()
        {
            is_open = false;
        }
    }

    public static class HidDevices
    {
        public static IEnumerable<HidDevice> Enumerate(int vendor_id, params int[] product_ids)
        {
            return product_ids.Where(pid => spv40_device.answers(vendor_id, pid)).Select(pid => new HidDevice(vendor_id, pid)).ToList();
        }
    }
}
