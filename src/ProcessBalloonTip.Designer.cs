namespace RenlaRel
{
    partial class ProcessBalloonTip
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
            this.message_lb = new System.Windows.Forms.Label();
            this.progress_bar = new System.Windows.Forms.ProgressBar();
            this.close_btn = new System.Windows.Forms.Button();
            this.title_lb = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // message_lb
            // 
            this.message_lb.AutoSize = true;
            this.message_lb.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.message_lb.Location = new System.Drawing.Point(12, 37);
            this.message_lb.Name = "message_lb";
            this.message_lb.Size = new System.Drawing.Size(113, 19);
            this.message_lb.TabIndex = 0;
            this.message_lb.Text = "Đang đồng bộ";
            // 
            // progress_bar
            // 
            this.progress_bar.Location = new System.Drawing.Point(12, 70);
            this.progress_bar.Name = "progress_bar";
            this.progress_bar.Size = new System.Drawing.Size(387, 16);
            this.progress_bar.TabIndex = 1;
            this.progress_bar.Value = 10;
            // 
            // close_btn
            // 
            this.close_btn.BackColor = System.Drawing.Color.Transparent;
            this.close_btn.Cursor = System.Windows.Forms.Cursors.Hand;
            this.close_btn.FlatAppearance.BorderSize = 0;
            this.close_btn.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.close_btn.Font = new System.Drawing.Font("Arial", 12.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.close_btn.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.close_btn.Location = new System.Drawing.Point(379, 8);
            this.close_btn.Margin = new System.Windows.Forms.Padding(0);
            this.close_btn.Name = "close_btn";
            this.close_btn.Size = new System.Drawing.Size(23, 23);
            this.close_btn.TabIndex = 2;
            this.close_btn.Text = "✕";
            this.close_btn.UseVisualStyleBackColor = false;
            this.close_btn.Click += new System.EventHandler(this.close_btn_Click);
            // 
            // title_lb
            // 
            this.title_lb.AutoSize = true;
            this.title_lb.Font = new System.Drawing.Font("Arial", 12.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.title_lb.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.title_lb.Location = new System.Drawing.Point(12, 8);
            this.title_lb.Name = "title_lb";
            this.title_lb.Size = new System.Drawing.Size(93, 19);
            this.title_lb.TabIndex = 3;
            this.title_lb.Text = "Thông báo";
            this.title_lb.Click += new System.EventHandler(this.title_lb_Click);
            // 
            // ProcessBalloonTip
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 19F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(411, 108);
            this.ControlBox = false;
            this.Controls.Add(this.title_lb);
            this.Controls.Add(this.close_btn);
            this.Controls.Add(this.progress_bar);
            this.Controls.Add(this.message_lb);
            this.Font = new System.Drawing.Font("Arial", 12.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.Name = "ProcessBalloonTip";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Notification";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.ProcessBalloonTip_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label message_lb;
        private System.Windows.Forms.ProgressBar progress_bar;
        private System.Windows.Forms.Button close_btn;
        private System.Windows.Forms.Label title_lb;
    }
}
