/*
 * Erases a flash range on a USB device by writing 0xFF bytes over it, using the owning main_form
 * for the protocol calls and for logging. On a click, if the chosen VID/PID is not the boot-ROM
 * pair, the device is first sent a request: a LibUsbDotNet control transfer when the filter-driver
 * flag is set, otherwise main_form.read_staticdev. The form then polls until the boot-ROM device
 * opens through spv40_hid and claims interface 0. It hands the handle to my_renrelor, connects,
 * and reads the hex start address and decimal length. It then writes the 0xFF buffer and ends with
 * renrelor_end_and_reboot. The two static strings carry the field contents from one instance of
 * the form to the next.
 */
namespace spv40_renrelor
{
    using System;
    using System.Drawing;
    using System.Globalization;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Windows.Forms;
    using HidLibrary;
    using LibUsbDotNet;
    using LibUsbDotNet.Main;
    using System.Threading;

    public partial class EraseFlash : Form
    {
        /// <summary>
        /// Slice size of 0x100 (256), passed as the second argument to renrelor_write_flash.
        /// </summary>
        private readonly int data_slice = 0x100;
        /// <summary>
        /// Filled by spv40_usb_open_with_pid_vid and passed to renrelor_init; it is reset to Zero
        /// only when claiming the interface fails.
        /// </summary>
        private IntPtr spv40_handle = IntPtr.Zero;
        
        /// <summary>
        /// IDs of the device the user targets, set from outside before the click; compared with the
        /// boot-ROM IDs held by main_form.
        /// </summary>
        public ushort vid_short, pid_short;
        /// <summary>
        /// Static so the entered address and length survive closing the form; saved in FormClosing
        /// and restored in Load.
        /// </summary>
        public static string er_addr = "", er_len = "";
        public EraseFlash()
        {
            this.InitializeComponent();
        }

        private void btn_eraseflash_Click(object sender, EventArgs e)
        {
            // The form must be shown with a main_form as Owner; with no owner this is null and the
            // first member access throws.
            var main_form = (main_form)Owner;
            int err = 0;
            byte[] receive_data;
           
            // If either ID differs, the device is first sent a request; when both match it is
            // taken to be in boot ROM already and goes straight to connecting.
            if ((vid_short != main_form.dev_brom_vid) || (pid_short != main_form.dev_brom_pid))
            {
                try
                {
                    if (main_form.renrelor_config.flag_filter_driver)
                    {
                        UsbDeviceFinder usb_finder = new UsbDeviceFinder(vid_short, pid_short);
                        UsbDevice MyUsbDevice = UsbDevice.OpenUsbDevice(usb_finder);
                        if (MyUsbDevice == null)
                        {
                            if (main_form.renrelor_config.language_flag == 0)
                            {
                                String showinfo = string.Format("打开设备{0}:{1}失败！\r\n", vid_short.ToString("X4"), pid_short.ToString("X4"));
                                MessageBox.Show(showinfo);
                            }
                            else
                            {
                                String showinfo = string.Format("Unable To Open Device{0}:{1}！\r\n", vid_short.ToString("X4"), pid_short.ToString("X4"));
                                MessageBox.Show(showinfo);
                            }
                            return;
                        }

                        // Vendor-type, host-to-device request 15 with zero value, index and
                        // length, sent with an empty payload.
                        UsbSetupPacket setupPacketSP = new UsbSetupPacket(0x40, 15, 0,0, 0);
                        int bytesWritten = 0;
                        // On failure the device is closed before the message so it is not left
                        // open.
                        bool ret = MyUsbDevice.ControlTransfer(ref setupPacketSP, new byte[] { }, 0, out bytesWritten);
                        if (ret == false)
                        {
                            MyUsbDevice.Close();
                           
                            if (main_form.renrelor_config.language_flag == 0)
                            {
                                MessageBox.Show("发送升级请求失败！\r\n");
                            }
                            else
                            {
                                MessageBox.Show("Fail To Send Upgrade Request！\r\n");
                            }
                            return;
                        }
                        MyUsbDevice.Close();
                    }
                    else
                    {
                        // Without the filter driver, read_staticdev with a third argument of 0 is
                        // used instead; a negative result aborts the click.
                        err = main_form.read_staticdev(vid_short, pid_short, 0);

                        if (err < 0)
                        {
                            if (main_form.renrelor_config.language_flag == 0)
                            {
                                main_form.print_message("复位设备失败！\r\n", Color.Blue, true);
                            }
                            else
                            {
                                main_form.print_message("Fail To Reset Device！\r\n", Color.Blue, true);
                            }
                            return;
                        }
                    }
                }


                catch (Exception Exc)
                {
                    // Any exception from the request step is logged in dark red with the IDs in
                    // four-digit hex, and the click ends.
                    if (main_form.renrelor_config.language_flag == 0)
                    {
                        String info = string.Format("USB设备 {0}:{1}失败！\r\n", vid_short.ToString("X4"), pid_short.ToString("X4"));
                        main_form.print_message(info + Exc.Message + "\r\n", Color.DarkRed, true);
                    }
                    else
                    {
                        String info = string.Format("Fail To Connect Device {0}:{1}：", vid_short.ToString("X4"), pid_short.ToString("X4"));
                        main_form.print_message(info + Exc.Message + "\r\n", Color.DarkRed, true);
                    }
                    return;
                }
                // The 200 ms pause runs only after a request was sent, before the polling for the
                // boot-ROM device starts.
                Thread.Sleep(200);

                if (main_form.renrelor_config.language_flag == 0)
                {
                    main_form.print_message("等待设备连接...\r\n", Color.Blue, true);
                }
                else
                {
                    main_form.print_message("Waiting For Respond...\r\n", Color.Blue, true);
                }


            }
            else
            {
                if (main_form.renrelor_config.language_flag == 0)
                {
                    main_form.print_message("连接设备...\r\n", Color.Blue, true);
                }
                else
                {
                    main_form.print_message("Connecting Device...\r\n", Color.Blue, true);
                }
            }
            try
            {
                // Up to 51 open attempts with a 100 ms sleep after each failure, about 5 s in all;
                // err keeps the last result and only a negative value aborts.
                int count = 0;
                while (true)
                {
                    err = spv40_hid.spv40_usb_open_with_pid_vid(ref spv40_handle, main_form.dev_brom_vid, main_form.dev_brom_pid);
                    if (err == 0)
                    {
                        break;
                    }
                    Thread.Sleep(100);
                    count++;
                    if (count > 50)
                    {
                        break;
                    }
                }
                if (err < 0)
                {
                    if (main_form.renrelor_config.language_flag == 0)
                    {
                        main_form.print_message("打开设备失败：未能找到待升级设备！\r\n", Color.DarkRed, true);
                    }
                    else
                    {
                        main_form.print_message("Fail To Open：Unable To Find The Target Device！\r\n", Color.DarkRed, true);
                    }
                    return;
                }
              
                // Interface 0 is claimed; on failure the handle is closed and zeroed so no stale
                // handle remains in the field.
                err = spv40_hid.spv40_usb_claim_interface(spv40_handle, 0);
                if (err < 0)
                {
                    if (main_form.renrelor_config.language_flag == 0)
                    {
                        main_form.print_message("声明接口失败！\r\n", Color.DarkRed, true);
                    }
                    else
                    {
                        main_form.print_message("Fail To Claim Device Interface！\r\n", Color.DarkRed, true);
                    }
                    Debug.WriteLine("err = {0}", err);
                    spv40_hid.spv40_usb_close(this.spv40_handle);
                    this.spv40_handle = IntPtr.Zero;
                    return;
                }
                
            }

            catch (Exception Exc)
            {
                

                if (main_form.renrelor_config.language_flag == 0)
                {
                    main_form.print_message("USB设备操作失败：" + Exc.Message + "\r\n", Color.DarkRed, true);
                }
                else
                {
                    main_form.print_message("Unable To Connect USB Device：" + Exc.Message + "\r\n", Color.DarkRed, true);
                }
                return;
            }

            // The protocol object gets the log, the open handle and two fixed arguments; it must
            // be set up before renrelor_connect, which uses it.
            main_form.my_renrelor.renrelor_init(main_form.my_log, spv40_handle, 0x81, 2);
            if (main_form.renrelor_connect(out receive_data) != 0)
            {

                if (main_form.renrelor_config.language_flag == 0)
                {
                    main_form.print_message("连接失败！\r\n", Color.DarkRed, true);
                }
                else
                {
                    main_form.print_message("Unable To Connect Device！\r\n", Color.DarkRed, true);
                }
                return;
            }


         
            // The address is parsed only after the device is connected. It is read as hex without
            // a 0x prefix (the label supplies it), so "1000" gives 0x1000 = 4096. Empty, non-hex
            // or overflowing text lands in the catch; values above 0x400000 are rejected and
            // 0x400000 itself is accepted.
            UInt32 addr = 0;
            try
            {
                addr = UInt32.Parse(txb_start.Text, NumberStyles.HexNumber);
                if (addr > 0x400000)
                {
                    MessageBox.Show("起始地址不能大于4MB！");
                    return;
                }
            }
            catch
            {
                MessageBox.Show("请定义以4K对齐的起始地址！");
                return;
            }

            int erase_len;
            // The length is decimal, unlike the address; text that does not parse becomes 0 and is
            // then rejected by the check below.
            if (!int.TryParse(txb_len.Text, out erase_len))
            {
                erase_len = 0;
            }
            if (erase_len <= 0)
            {
                
                MessageBox.Show("请定义长度大于0的擦除区间！");
                return;
            }

            // Erasing is a plain write of erase_len bytes of 0xFF; for example, address 0x1000
            // with length 512 writes 512 bytes of 0xFF from 0x1000, passed with the 256-byte slice
            // size.
            List<byte> erase_data = new List<byte>();
            for (int i = 0; i < erase_len; i++)
            {
                erase_data.Add(0xFF);
            }
            if (main_form.renrelor_write_flash(addr, data_slice, erase_data.ToArray()) != 0)
            {
              
                if (main_form.renrelor_config.language_flag == 0)
                {
                    main_form.print_message("擦除数据失败！\r\n",  Color.DarkRed, true);

                }
                else
                {
                    main_form.print_message("Erase Data Incomplete！\r\n",  Color.DarkRed, true);
                }
                
               
                return;
            }

            // Runs only after a successful write; a non-zero result is logged, and the click ends
            // either way.
            if (main_form.renrelor_end_and_reboot() != 0)
            {
              
                if (main_form.renrelor_config.language_flag == 0)
                {
                    main_form.print_message("运行应用失败！\r\n", Color.DarkRed, true);
                }
                else
                {
                    main_form.print_message("Reboot And Run Unsuccessful...\r\n", Color.DarkRed, true);
                }
                return;
            }
        }

        /// <summary>
        /// Restores the last entered values, then sets the captions: language_flag 0 selects
        /// Chinese, any other value English, replacing the designer texts.
        /// </summary>
        private void EraseFlash_Load(object sender, EventArgs e)
        {
            txb_start.Text = er_addr;
            txb_len.Text = er_len;
            if (((main_form)Owner).renrelor_config.language_flag == 0)
            {
                this.Text = "擦除Flash";
                lbl_lenerase.Text = "长度:";
                lbl_startaddr.Text = "起始地址:";
                btn_eraseflash.Text = "擦除";
            }
            else
            {
                this.Text = "EraseFlash";
                lbl_lenerase.Text = "Length:";
                lbl_startaddr.Text = "StartAddr:";
                btn_eraseflash.Text = "Erase";
            }
        }

        /// <summary>
        /// Saves the field text on every close, whatever the close reason, for the next instance's
        /// Load.
        /// </summary>
        private void EraseFlash_FormClosing(object sender, FormClosingEventArgs e)
        {
            er_addr = txb_start.Text;
            er_len = txb_len.Text;
        }
    }
}
