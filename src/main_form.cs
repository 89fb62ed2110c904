/*
 * The main window loads its settings from renrelor_config.xml beside the exe and opens the log
 * file for appending. On Load it picks Chinese or English texts, and its buttons open the
 * encryption and erase dialogs. It also holds the helpers for the boot ROM commands 0x01 connect,
 * 0x02 write and 0x03 end-and-reboot, sent through my_renrelor. These need renrelor_init called
 * first, since each command writes to the log writer it sets. calcu_resource_checksum sums the
 * bytes of each resource of a decoded spv_app.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using HidLibrary;

namespace spv40_renrelor
{
    public class main_form : Form
    {
        /// <summary>
        /// The box print_message appends to; the tests read its Text.
        /// </summary>
        private RichTextBox txb_log;
        private Button btn_encrypt;
        private Button btn_eraseflash;
        private IContainer components = null;

        /// <summary>
        /// The boot ROM's VID/PID. No real numbers are known: these are test IDs.
        /// </summary>
        public ushort dev_brom_vid = 0x1209;
        public ushort dev_brom_pid = 0x0002;
        /// <summary>
        /// Load reads language_flag, so a change made here must come before the form is first
        /// shown.
        /// </summary>
        public renrelor_config renrelor_config;
        /// <summary>
        /// AutoFlush puts every write in the file at once; Dispose closes it.
        /// </summary>
        public TextWriter my_log;
        public renrelor my_renrelor = new renrelor();

        public main_form()
        {
            InitializeComponent();
            // A missing file gives the defaults; a file XmlSerializer can't read throws here and
            // the form is not built.
            renrelor_config = renrelor_config.load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "renrelor_config.xml"));
            my_log = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "renrelor.log"), true) { AutoFlush = true };
        }

        public void print_message(string text, Color color, bool to_log)
        {
            // The caret moves to the end with an empty selection, so the colour applies only to
            // the appended text and not to text already there.
            txb_log.SelectionStart = txb_log.TextLength;
            txb_log.SelectionLength = 0;
            txb_log.SelectionColor = color;
            txb_log.AppendText(text);
            if (to_log)
            {
                my_log.Write(text);
            }
        }

        /// <summary>
        /// Sends the output report { 0x00, cmd } to the HID device vid:pid; &lt; 0 when none answers
        /// or the write fails. cmd 0 resets the running application into the boot ROM.
        /// </summary>
        public int read_staticdev(ushort vid, ushort pid, int cmd)
        {
            // FirstOrDefault gives null when no device has this VID/PID.
            var device = HidDevices.Enumerate(vid, pid).FirstOrDefault();
            if (device == null)
            {
                return -1;
            }
            device.OpenDevice();
            // The leading 0x00 is the HID report ID, so cmd is the first data byte.
            bool ok = device.Write(new byte[] { 0x00, (byte)cmd });
            device.CloseDevice();
            // 0 sent, -1 no device, -2 write refused.
            return ok ? 0 : -2;
        }

        public int renrelor_connect(out byte[] receive_data)
        {
            // receive_data gets the reply bytes after the status byte.
            return my_renrelor.renrelor_command(0x01, 0, new byte[0], out receive_data);
        }

        /// <summary>
        /// Writes data at addr in pieces of slice bytes; stops at the first refused piece.
        /// </summary>
        public int renrelor_write_flash(uint addr, int slice, byte[] data)
        {
            // slice must be positive; with 0, i never advances. Example: 0x1001 bytes in slices of
            // 0x400 give pieces at addr, +0x400, +0x800 and +0xC00, then a 1-byte piece at
            // +0x1000.
            for (int i = 0; i < data.Length; i += slice)
            {
                var piece = new byte[Math.Min(slice, data.Length - i)];
                Array.Copy(data, i, piece, 0, piece.Length);
                if (my_renrelor.renrelor_command(0x02, addr + (uint)i, piece, out _) != 0)
                {
                    // Pieces already sent stay written.
                    return -1;
                }
            }
            return 0;
        }

        public int renrelor_end_and_reboot()
        {
            // The handle is closed even when the command fails, and the command's result is what
            // is returned.
            int err = my_renrelor.renrelor_command(0x03, 0, new byte[0], out _);
            spv40_hid.spv40_usb_close(my_renrelor.handle);
            return err;
        }

        /// <summary>
        /// One checksum per resource: the 32-bit sum of its bytes.
        /// </summary>
        public static int[] calcu_resource_checksum(spv_app app)
        {
            // One zero-based slot per table entry, each starting at 0; empty when the table has no
            // entries.
            var sums = new int[app.resources.Count];
            for (int i = 0; i < sums.Length; i++)
            {
                for (int j = 0; j < app.resources[i].size; j++)
                {
                    // Bytes add as 0 to 255, so a 0x400-byte resource sums to at most 0x400 * 255
                    // = 261120.
                    sums[i] += app.app_datas[app.resources[i].offset + j];
                }
            }
            return sums;
        }

        private void main_form_Load(object sender, EventArgs e)
        {
            // 0 gives Chinese, any other value English.
            if (renrelor_config.language_flag == 0) /*中文*/
            {
                this.Text = "SPV40 固件工具";
                this.btn_encrypt.Text = "固件加密";
                this.btn_eraseflash.Text = "擦除Flash";
            }
            else
            {
                this.Text = "SPV40 Firmware Tool";
                this.btn_encrypt.Text = "SDK Encryption";
                this.btn_eraseflash.Text = "EraseFlash";
            }
        }

        private void btn_encrypt_Click(object sender, EventArgs e)
        {
            using (var form = new encrypt_form())
            {
                form.Tag = new Tuple<string, int>(null, renrelor_config.language_flag);
                form.ShowDialog(this);
            }
        }

        private void btn_eraseflash_Click(object sender, EventArgs e)
        {
            using (var form = new EraseFlash())
            {
                // The erase dialog gets the application's VID/PID from the config, not
                // dev_brom_vid/dev_brom_pid.
                form.vid_short = renrelor_config.dev_vid;
                form.pid_short = renrelor_config.dev_pid;
                form.ShowDialog(this);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
                my_log.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.txb_log = new RichTextBox();
            this.btn_encrypt = new Button();
            this.btn_eraseflash = new Button();
            this.SuspendLayout();
            // 
            // txb_log
            // 
            this.txb_log.Location = new Point(12, 41);
            this.txb_log.Name = "txb_log";
            this.txb_log.ReadOnly = true;
            this.txb_log.Size = new Size(460, 300);
            this.txb_log.TabIndex = 2;
            // 
            // btn_encrypt
            // 
            this.btn_encrypt.Location = new Point(12, 12);
            this.btn_encrypt.Name = "btn_encrypt";
            this.btn_encrypt.Size = new Size(110, 23);
            this.btn_encrypt.TabIndex = 0;
            this.btn_encrypt.Text = "固件加密";
            this.btn_encrypt.UseVisualStyleBackColor = true;
            this.btn_encrypt.Click += new EventHandler(this.btn_encrypt_Click);
            // 
            // btn_eraseflash
            // 
            this.btn_eraseflash.Location = new Point(128, 12);
            this.btn_eraseflash.Name = "btn_eraseflash";
            this.btn_eraseflash.Size = new Size(110, 23);
            this.btn_eraseflash.TabIndex = 1;
            this.btn_eraseflash.Text = "擦除Flash";
            this.btn_eraseflash.UseVisualStyleBackColor = true;
            this.btn_eraseflash.Click += new EventHandler(this.btn_eraseflash_Click);
            // 
            // main_form
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(484, 353);
            this.Controls.Add(this.btn_eraseflash);
            this.Controls.Add(this.btn_encrypt);
            this.Controls.Add(this.txb_log);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "main_form";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "SPV40 固件工具";
            this.Load += new EventHandler(this.main_form_Load);
            this.ResumeLayout(false);
        }
    }
}
