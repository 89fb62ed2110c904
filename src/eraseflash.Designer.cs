namespace spv40_renrelor
{
    partial class EraseFlash
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.btn_eraseflash = new System.Windows.Forms.Button();
            this.txb_start = new System.Windows.Forms.TextBox();
            this.lbl_startaddr = new System.Windows.Forms.Label();
            this.lbl_lenerase = new System.Windows.Forms.Label();
            this.txb_len = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // btn_eraseflash
            // 
            this.btn_eraseflash.Location = new System.Drawing.Point(141, 59);
            this.btn_eraseflash.Name = "btn_eraseflash";
            this.btn_eraseflash.Size = new System.Drawing.Size(75, 23);
            this.btn_eraseflash.TabIndex = 0;
            this.btn_eraseflash.Text = "擦除Flash";
            this.btn_eraseflash.UseVisualStyleBackColor = true;
            this.btn_eraseflash.Click += new System.EventHandler(this.btn_eraseflash_Click);
            // 
            // txb_start
            // 
            this.txb_start.Location = new System.Drawing.Point(77, 17);
            this.txb_start.Name = "txb_start";
            this.txb_start.Size = new System.Drawing.Size(92, 21);
            this.txb_start.TabIndex = 1;
            // 
            // lbl_startaddr
            // 
            this.lbl_startaddr.AutoSize = true;
            this.lbl_startaddr.Location = new System.Drawing.Point(5, 21);
            this.lbl_startaddr.Name = "lbl_startaddr";
            this.lbl_startaddr.Size = new System.Drawing.Size(59, 12);
            this.lbl_startaddr.TabIndex = 2;
            this.lbl_startaddr.Text = "起始地址:";
            // 
            // lbl_lenerase
            // 
            this.lbl_lenerase.AutoSize = true;
            this.lbl_lenerase.Location = new System.Drawing.Point(197, 21);
            this.lbl_lenerase.Name = "lbl_lenerase";
            this.lbl_lenerase.Size = new System.Drawing.Size(47, 12);
            this.lbl_lenerase.TabIndex = 4;
            this.lbl_lenerase.Text = "Length:";
            // 
            // txb_len
            // 
            this.txb_len.Location = new System.Drawing.Point(259, 17);
            this.txb_len.Name = "txb_len";
            this.txb_len.Size = new System.Drawing.Size(92, 21);
            this.txb_len.TabIndex = 3;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(64, 23);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(17, 12);
            this.label1.TabIndex = 5;
            this.label1.Text = "0x";
            // 
            // EraseFlash
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(363, 86);
            this.Controls.Add(this.lbl_lenerase);
            this.Controls.Add(this.txb_len);
            this.Controls.Add(this.txb_start);
            this.Controls.Add(this.btn_eraseflash);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lbl_startaddr);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "EraseFlash";
            this.Text = " ";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.EraseFlash_FormClosing);
            this.Load += new System.EventHandler(this.EraseFlash_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button btn_eraseflash;
        private System.Windows.Forms.TextBox txb_start;
        private System.Windows.Forms.Label lbl_startaddr;
        private System.Windows.Forms.Label lbl_lenerase;
        private System.Windows.Forms.TextBox txb_len;
        private System.Windows.Forms.Label label1;
    }
}
