/*
 * A dialog that takes a firmware image and a hexadecimal key, checks the image header, encrypts
 * one region of the image in place and saves the result. The Load handler reads the caller's Tag
 * to choose the UI language and an optional preset path. The encrypt handler checks its inputs in
 * a fixed order, reads the whole file, checks header words at fixed offsets, may rewrite the words
 * at 0x64 and 0x68, and runs do_encrypt over the region the header names. After saving, it decodes
 * the output with spv_app, patches in resource checksums from main_form, and rewrites the file
 * only if the decoded data changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace spv40_renrelor
{
    /// <summary>
    /// Tag must be set by the caller before the form loads, because encrypt_form_Load casts it
    /// without checking.
    /// </summary>
    public class encrypt_form : Form
    {
        private Label label1;
        private Label label2;
        private TextBox txb_input_file;
        private TextBox txb_seed;
        private Button btn_load_bin;
        private Button btn_encrypt;
        private Button btn_cancel;
        private IContainer components = null;

        /// <summary>
        /// Compared with the word at offset 0x60 of the loaded image to decide whether the words at
        /// 0x64 and 0x68 are rewritten.
        /// </summary>
        public static uint encrypted_header_const = 0xC3D8D4BF;
        /// <summary>
        /// Key passed to XorEncrypt32_new when the seed is stored in the header at offset 0x68.
        /// </summary>
        public static uint[] key_MASK_new = new uint[] { 0x00000000, 0x00000000 };
        public static uint[] key_MASK_old = new uint[] { 0x00000000, 0x00000000 };
        /// <summary>
        /// Zero selects the Chinese strings and any other value selects English, across every
        /// handler of the form.
        /// </summary>
        public int language_flag = 0;

        public encrypt_form()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The sixteen rounds XOR data with key elements in turn, wrapping through the key by index
        /// modulo its length, so the combined mask depends only on the key and not on data.
        /// </summary>
        public static uint XorEncrypt32_old(uint data, uint[] key)
        {
            if (key == null || key.Length == 0)
            {
                throw new ArgumentException("Key cannot be empty");
            }
            uint ret = data;
            for (int i = 0; i < 16; ++i)
            {
                ret = ret ^ key[i % key.Length];
            }
            return ret;
        }

        /// <summary>
        /// Decryption reuses encryption because XORing with the same key-only mask a second time
        /// restores the input.
        /// </summary>
        public static uint XorDecrypt32_old(uint data, uint[] key)
        {
            return XorEncrypt32_old(data, key);
        }

        /// <summary>
        /// Each round XORs in key[i % length] plus delta times i, in unsigned arithmetic that wraps
        /// on overflow; round 0 adds nothing to the key element, and round 1 adds delta once.
        /// </summary>
        public static uint XorEncrypt32_new(uint data, uint[] key)
        {
            if (key == null || key.Length == 0)
            {
                throw new ArgumentException("Key cannot be empty");
            }
            uint ret = data;
            uint delta = 0x9E3779B9;
            for (int i = 0; i < 16; ++i)
            {
                ret = ret ^ (key[i % key.Length] + delta * (uint)i);
            }
            return ret;
        }
        /// <summary>
        /// Works as its own inverse for the same reason as the old variant: the added terms depend
        /// only on the key and the round index.
        /// </summary>
        public static uint XorDecrypt32_new(uint data, uint[] key)
        {
            return XorEncrypt32_new(data, key);
        }


        /// <summary>
        /// Returns -1 and leaves datas untouched when its length is not a multiple of 32. Otherwise
        /// it replaces datas with an array of the same length, which the caller relies on when
        /// copying the result back into the image.
        /// </summary>
        private int do_encrypt(ref byte[] datas, int seed)
        {
            if (datas.Length % 32 != 0)
            {
                return -1;
            }

            List<byte> ret = new List<byte>();
            for (int i = 0; i < datas.Length; i += 32)
            {
                int[] bit_planes = new int[8];
                // Each 32-byte block is handled on its own, so a change in one block never affects
                // another.
                byte[] block = datas.Skip(i).Take(32).ToArray();
                for (int j = 0; j < 8; j++)
                {
                    for (int k = 0; k < 32; k++)
                    {
                        // Transposes the block: bit k of plane j is bit j of byte k. For example,
                        // if byte 3 is 0x05, bit 3 is set in planes 0 and 2. Byte 31 lands in the
                        // sign bit of the int.
                        bit_planes[j] |= ((block[k] & (1 << j)) == 0 ? 0 : (1 << k));
                    }

                }
                int[] chained_planes = new int[8];
                // Planes are chained: plane 0 is mixed with the seed, and each later plane is
                // XORed with the previous chained result. Decoding therefore has to undo them in
                // the same order, starting from plane 0.
                chained_planes[0] = bit_planes[0] ^ seed;
                chained_planes[1] = bit_planes[1] ^ chained_planes[0];
                chained_planes[2] = bit_planes[2] ^ chained_planes[1];
                chained_planes[3] = bit_planes[3] ^ chained_planes[2];
                chained_planes[4] = bit_planes[4] ^ chained_planes[3];
                chained_planes[5] = bit_planes[5] ^ chained_planes[4];
                chained_planes[6] = bit_planes[6] ^ chained_planes[5];
                chained_planes[7] = bit_planes[7] ^ chained_planes[6];

                for (int j = 0; j < 8; j++)
                {
                    // Each plane becomes four bytes in the platform's byte order, so eight planes
                    // again give 32 bytes per block.
                    ret.AddRange(BitConverter.GetBytes(chained_planes[j]));
                }
            }

            datas = ret.ToArray();

            return 0;
        }

        private void encrypt_form_Load(object sender, EventArgs e)
        {
            // Item1 is an optional path to prefill, and Item2 is the language selector. A Tag of
            // any other type makes the cast throw.
            var d = (Tuple<string, int>)this.Tag;
            language_flag = d.Item2;
            if (d.Item1 != null)
            {
                txb_input_file.Text = d.Item1;
            }
            if (d.Item2 == 0) /*中文*/
            {
                this.Text = "固件加密";
                this.label1.Text = "APP固件";
                this.label2.Text = "秘钥(HEX)";
                this.btn_encrypt.Text = "加密输出";
                this.btn_load_bin.Text = "载入";
                this.btn_cancel.Text = "取消";
            }
            else
            {
                this.Text = "SDK Encryption";
                this.label1.Text = "APP File";
                this.label2.Text = "CipherKey(HEX)";
                this.btn_encrypt.Text = "Proceed";
                this.btn_load_bin.Text = "Load File";
                this.btn_cancel.Text = "Cancel";
            }
        }

        /// <summary>
        /// Only fills the path box. The file itself is read later, when the encrypt button is
        /// pressed.
        /// </summary>
        private void btn_load_bin_Click(object sender, EventArgs e)
        {
            var open_d = new OpenFileDialog();
            if (language_flag == 0)
            {
                open_d.Title = "选择固件";
                open_d.Filter = "bin文件|*.bin";
            }
            else
            {
                open_d.Title = "Select APP File";
                open_d.Filter = "bin File|*.bin";
            }

            if (open_d.ShowDialog(this) == DialogResult.OK)
            {
                txb_input_file.Text = open_d.FileName;
            }
        }

        /// <summary>
        /// Each failed check shows a message in the chosen language and returns before any file is
        /// written.
        /// </summary>
        private void btn_encrypt_Click(object sender, EventArgs e)
        {
            if (txb_input_file.Text == string.Empty)
            {
                if (language_flag == 0)
                {
                    MessageBox.Show("请选择APP固件！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show("Select APP File In Advance！", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return;
            }

            var filename = txb_input_file.Text;

            if (File.Exists(filename) == false)
            {
                if (language_flag == 0) { 
                    MessageBox.Show("找不到APP固件！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show("Unable to Find APP File From Path！", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return;
            }

            if (txb_seed.Text == string.Empty)
            {
                if (language_flag == 0)
                {
                    MessageBox.Show("请填写秘钥！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show("Need A Valid CipherKey(Hex)！", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return;
            }

            // Accepts input with or without a 0x prefix. The ten-character limit on the box leaves
            // room for the prefix plus eight hex digits.
            var seed_str = txb_seed.Text.ToLower();
            if (seed_str.StartsWith("0x"))
            {
                seed_str = seed_str.Remove(0, 2);
            }

            // Hex parsing into an int keeps the bit pattern, so "FFFFFFFF" becomes -1 and is still
            // accepted.
            if (int.TryParse(seed_str, NumberStyles.HexNumber, null, out int seed) == false)
            {
                if (language_flag == 0)
                {
                    MessageBox.Show("秘钥格式错误！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show("Need A Valid CipherKey(Hex)!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return;
            }

            var fi = new FileInfo(filename);
            // Images under 4096 bytes are rejected. This keeps every later fixed-offset header
            // read, up to offset 0x6C, inside the buffer.
            if (fi.Length < 0x1000)
            {

                if (language_flag == 0)
                {
                    MessageBox.Show("固件长度过短，无法处理！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show("Invalid APP File Length！", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return;
            }
            byte[] datas = new byte[fi.Length];
            try
            {
                using (StreamReader sr = new StreamReader(filename))
                {
                    // Goes through the base stream so the bytes are read raw, with no text
                    // decoding.
                    sr.BaseStream.Read(datas, 0, (int)fi.Length);
                }
            }
            catch (Exception ex)
            {
                if (language_flag == 0)
                {
                    MessageBox.Show("加载固件时出错：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show("Fail To Load APP File：" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return;
            }
            const int file_head_magic = 0x40565053;

            //数据校验
            int magic = BitConverter.ToInt32(datas, 4);

            if (magic != file_head_magic)
            {
                if (language_flag == 0)
                {
                    MessageBox.Show("无法识别的固件！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show("Invalid APP File！", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return;
            }
            // When this word matches the constant, a fixed value is stored at 0x64 and the
            // key-masked seed at 0x68, before the region is encrypted.
            var bin_magic = BitConverter.ToUInt32(datas, 0x60);
            if (bin_magic == encrypted_header_const)
            {
                //change old to new
                uint mask = 0x01234560;
                BitConverter.GetBytes(mask).CopyTo(datas, 0x64);

                var encrypt_var = XorEncrypt32_new((uint)seed, key_MASK_new);
                BitConverter.GetBytes(encrypt_var).CopyTo(datas, 0x68);
            }

            //获取映像偏移及长度
            int encrypted_area_offset = BitConverter.ToInt32(datas, 8);
            // Only the low 24 bits are used as a file offset. For example, 0x08001000 becomes
            // 0x001000.
            int encrypted_area_offset_lower = encrypted_area_offset & 0x00FfFfFf;
            int encrypted_area_size = BitConverter.ToInt32(datas, 0x10);
            var compatible = BitConverter.ToInt32(datas, 0x0C);
            // Only the upper three bytes must match, so the low byte may hold any value.
            if ((compatible & 0xFFFFFF00) != 0x4F414D00)
            {
                //'O' 'A' 'M' 0
                if (language_flag == 0)
                {
                    MessageBox.Show("不兼容的固件！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show("Incompatible APP File！", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return;
            }
            // The size has to be a multiple of 32, as do_encrypt requires, and has to fit between
            // the region start and the end of the file.
            if (encrypted_area_size % 32 != 0 || encrypted_area_size > datas.Length - encrypted_area_offset_lower)
            {
                if (language_flag == 0)
                {
                    MessageBox.Show("加密区间长度错误，无法处理！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show("Invalid Encrypted Bin Size！", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return;
            }

            //加密区间
            byte[] encrypt_area = datas.Skip(encrypted_area_offset_lower).Take(encrypted_area_size).ToArray();
            // The return value is not needed here, because the size check above already met
            // do_encrypt's condition.
            do_encrypt(ref encrypt_area, seed);
            encrypt_area.CopyTo(datas, encrypted_area_offset_lower);

            var sf_d = new SaveFileDialog();
            if (language_flag == 0)
            {
                sf_d.Title = "选择固件";
                sf_d.Filter = "bin文件|*.bin";
            }
            else
            {
                sf_d.Title = "Select APP File";
                sf_d.Filter = "bin File|*.bin";
            }
            if (sf_d.ShowDialog(this) == DialogResult.OK)
            {
                try
                {
                    using (StreamWriter sw = new StreamWriter(sf_d.FileName, false))
                    {
                        // Writes to the base stream so the bytes are stored as-is, with no text
                        // encoding.
                        sw.BaseStream.Write(datas, 0, datas.Length);
                    }
                }
                catch (Exception ex)
                {
                    if (language_flag == 0)
                    {
                        MessageBox.Show("保存固件时出错：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        MessageBox.Show("Fail To Save APP File：" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return;
                }
                // Decodes the file just saved, so the checksums are computed from the encrypted
                // content.
                var app = new spv_app();
                if (app.try_decode(sf_d.FileName) != 0)
                {
                    return;//error message has been shown in the function
                }
                var new_datas = new byte[app.app_datas.Length];
                app.app_datas.CopyTo(new_datas, 0);
                var app2 = new spv_app();
                app2.try_decode(new_datas);
                int[] sums = main_form.calcu_resource_checksum(app2);
                for (int i = 0; i < sums.Length; i++)
                {
                    // The checksums sit in a table of 16-byte entries starting at offset 32, with
                    // each sum in the last four bytes of its entry. Entry 0 is written at offset
                    // 44 and entry 1 at offset 60.
                    BitConverter.GetBytes(sums[i]).CopyTo(new_datas, 32 + i * 16 + 12);
                }
                app2.try_decode(new_datas);
                // The file is rewritten only when the re-decoded patched copy differs from what
                // was saved.
                if (app.app_datas.SequenceEqual(app2.app_datas) == false)
                {
                    try
                    {
                        using (StreamWriter sw = new StreamWriter(sf_d.FileName, false))
                        {
                            sw.BaseStream.Write(new_datas, 0, new_datas.Length);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (language_flag == 0)
                        {
                            MessageBox.Show("加密后更新校验和失败：" + ex.Message, "tips");
                        }
                        else
                        {
                            MessageBox.Show("Fail To Write New CheckSum：" + ex.Message, "tips");
                        }
                        return;
                    }
                }
                if (language_flag == 0)
                {
                    MessageBox.Show("固件保存至：" + sf_d.FileName, "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("File Saved ：" + sf_d.FileName, "Inform", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        private void btn_cancel_Click(object sender, EventArgs e)
        {
            // Setting DialogResult closes the form when it is shown modally.
            this.DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Disposes the designer container only when called from Dispose, not from the finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls with Chinese captions and wires the button and Load handlers. The
        /// Load handler later replaces the captions according to the language flag.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.label2 = new Label();
            this.txb_input_file = new TextBox();
            this.txb_seed = new TextBox();
            this.btn_load_bin = new Button();
            this.btn_encrypt = new Button();
            this.btn_cancel = new Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(18, 15);
            this.label1.Name = "label1";
            this.label1.Size = new Size(47, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "APP固件";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(0, 42);
            this.label2.Name = "label2";
            this.label2.Size = new Size(59, 12);
            this.label2.TabIndex = 1;
            this.label2.Text = "密钥(HEX)";
            // 
            // txb_input_file
            // 
            this.txb_input_file.Location = new Point(84, 12);
            this.txb_input_file.Name = "txb_input_file";
            this.txb_input_file.Size = new Size(447, 21);
            this.txb_input_file.TabIndex = 2;
            // 
            // txb_seed
            // 
            this.txb_seed.Location = new Point(84, 39);
            this.txb_seed.MaxLength = 10;
            this.txb_seed.Name = "txb_seed";
            this.txb_seed.Size = new Size(100, 21);
            this.txb_seed.TabIndex = 3;
            // 
            // btn_load_bin
            // 
            this.btn_load_bin.Location = new Point(537, 10);
            this.btn_load_bin.Name = "btn_load_bin";
            this.btn_load_bin.Size = new Size(75, 23);
            this.btn_load_bin.TabIndex = 4;
            this.btn_load_bin.Text = "载入";
            this.btn_load_bin.UseVisualStyleBackColor = true;
            this.btn_load_bin.Click += new EventHandler(this.btn_load_bin_Click);
            // 
            // btn_encrypt
            // 
            this.btn_encrypt.Location = new Point(190, 39);
            this.btn_encrypt.Name = "btn_encrypt";
            this.btn_encrypt.Size = new Size(75, 23);
            this.btn_encrypt.TabIndex = 5;
            this.btn_encrypt.Text = "加密输出";
            this.btn_encrypt.UseVisualStyleBackColor = true;
            this.btn_encrypt.Click += new EventHandler(this.btn_encrypt_Click);
            // 
            // btn_cancel
            // 
            this.btn_cancel.Location = new Point(537, 42);
            this.btn_cancel.Name = "btn_cancel";
            this.btn_cancel.Size = new Size(75, 23);
            this.btn_cancel.TabIndex = 6;
            this.btn_cancel.Text = "取消";
            this.btn_cancel.UseVisualStyleBackColor = true;
            this.btn_cancel.Click += new EventHandler(this.btn_cancel_Click);
            // 
            // encrypt_form
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(624, 69);
            this.Controls.Add(this.btn_cancel);
            this.Controls.Add(this.btn_encrypt);
            this.Controls.Add(this.btn_load_bin);
            this.Controls.Add(this.txb_seed);
            this.Controls.Add(this.txb_input_file);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Name = "encrypt_form";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "固件加密";
            this.Load += new EventHandler(this.encrypt_form_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
