namespace RenlaRel
{
    partial class LanroTorTMWConnect
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LanroTorTMWConnect));
            this.company_img = new System.Windows.Forms.PictureBox();
            this.setting_btn = new System.Windows.Forms.Button();
            this.logout_btn = new System.Windows.Forms.Button();
            this.avatar_img = new System.Windows.Forms.PictureBox();
            this.username_lb = new System.Windows.Forms.Label();
            this.fullname_lb = new System.Windows.Forms.Label();
            this.status_0_lb = new System.Windows.Forms.Label();
            this.status_1_lb = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.company_img)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.avatar_img)).BeginInit();
            this.SuspendLayout();
            // 
            // company_img
            // 
            this.company_img.Image = global::RenlaRel.Properties.Resources.LorraTix;
            resources.ApplyResources(this.company_img, "company_img");
            this.company_img.InitialImage = global::RenlaRel.Properties.Resources.LorraTix;
            this.company_img.Name = "company_img";
            this.company_img.TabStop = false;
            this.company_img.LoadCompleted += new System.ComponentModel.AsyncCompletedEventHandler(this.company_img_LoadCompleted);
            // 
            // setting_btn
            // 
            resources.ApplyResources(this.setting_btn, "setting_btn");
            this.setting_btn.Name = "setting_btn";
            this.setting_btn.UseVisualStyleBackColor = true;
            this.setting_btn.Click += new System.EventHandler(this.setting_btn_Click);
            // 
            // logout_btn
            // 
            resources.ApplyResources(this.logout_btn, "logout_btn");
            this.logout_btn.Name = "logout_btn";
            this.logout_btn.UseVisualStyleBackColor = true;
            this.logout_btn.Click += new System.EventHandler(this.logout_btn_Click);
            // 
            // avatar_img
            // 
            resources.ApplyResources(this.avatar_img, "avatar_img");
            this.avatar_img.Name = "avatar_img";
            this.avatar_img.TabStop = false;
            // 
            // username_lb
            // 
            resources.ApplyResources(this.username_lb, "username_lb");
            this.username_lb.Name = "username_lb";
            // 
            // fullname_lb
            // 
            resources.ApplyResources(this.fullname_lb, "fullname_lb");
            this.fullname_lb.Name = "fullname_lb";
            // 
            // status_0_lb
            // 
            resources.ApplyResources(this.status_0_lb, "status_0_lb");
            this.status_0_lb.Name = "status_0_lb";
            // 
            // status_1_lb
            // 
            resources.ApplyResources(this.status_1_lb, "status_1_lb");
            this.status_1_lb.Name = "status_1_lb";
            // 
            // LanroTorTMWConnect
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.status_1_lb);
            this.Controls.Add(this.status_0_lb);
            this.Controls.Add(this.fullname_lb);
            this.Controls.Add(this.username_lb);
            this.Controls.Add(this.avatar_img);
            this.Controls.Add(this.logout_btn);
            this.Controls.Add(this.setting_btn);
            this.Controls.Add(this.company_img);
            this.Cursor = System.Windows.Forms.Cursors.Default;
            this.Name = "LanroTorTMWConnect";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.LanroTorTMWConnect_FormClosing);
            this.Load += new System.EventHandler(this.LanroTorTMWConnect_Load);
            ((System.ComponentModel.ISupportInitialize)(this.company_img)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.avatar_img)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.PictureBox company_img;
        private System.Windows.Forms.Button setting_btn;
        private System.Windows.Forms.Button logout_btn;
        private System.Windows.Forms.PictureBox avatar_img;
        private System.Windows.Forms.Label username_lb;
        private System.Windows.Forms.Label fullname_lb;
        private System.Windows.Forms.Label status_0_lb;
        private System.Windows.Forms.Label status_1_lb;
    }
}
