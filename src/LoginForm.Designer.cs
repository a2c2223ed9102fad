namespace RenlaRel
{
    partial class LoginForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LoginForm));
            this.code_txt = new System.Windows.Forms.Label();
            this.code_input = new System.Windows.Forms.TextBox();
            this.username_txt = new System.Windows.Forms.Label();
            this.password_txt = new System.Windows.Forms.Label();
            this.username_input = new System.Windows.Forms.TextBox();
            this.password_input = new System.Windows.Forms.TextBox();
            this.login_btn = new System.Windows.Forms.Button();
            this.error_message_lb = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // code_txt
            // 
            this.code_txt.AutoSize = true;
            this.code_txt.Font = new System.Drawing.Font("Arial", 12.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.code_txt.Location = new System.Drawing.Point(20, 20);
            this.code_txt.Name = "code_txt";
            this.code_txt.Size = new System.Drawing.Size(121, 19);
            this.code_txt.TabIndex = 1;
            this.code_txt.Text = "Mã khách hàng";
            // 
            // code_input
            // 
            this.code_input.Font = new System.Drawing.Font("Arial", 12.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.code_input.Location = new System.Drawing.Point(20, 42);
            this.code_input.Name = "code_input";
            this.code_input.Size = new System.Drawing.Size(300, 27);
            this.code_input.TabIndex = 2;
            this.code_input.TextChanged += new System.EventHandler(this.code_input_TextChanged);
            // 
            // username_txt
            // 
            this.username_txt.AutoSize = true;
            this.username_txt.Font = new System.Drawing.Font("Arial", 12.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.username_txt.Location = new System.Drawing.Point(20, 94);
            this.username_txt.Name = "username_txt";
            this.username_txt.Size = new System.Drawing.Size(119, 19);
            this.username_txt.TabIndex = 3;
            this.username_txt.Text = "Tên đăng nhập";
            // 
            // password_txt
            // 
            this.password_txt.AutoSize = true;
            this.password_txt.Font = new System.Drawing.Font("Arial", 12.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.password_txt.Location = new System.Drawing.Point(20, 168);
            this.password_txt.Name = "password_txt";
            this.password_txt.Size = new System.Drawing.Size(75, 19);
            this.password_txt.TabIndex = 4;
            this.password_txt.Text = "Mật khẩu";
            this.password_txt.Click += new System.EventHandler(this.password_txt_Click);
            // 
            // username_input
            // 
            this.username_input.Font = new System.Drawing.Font("Arial", 12.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.username_input.Location = new System.Drawing.Point(20, 116);
            this.username_input.Name = "username_input";
            this.username_input.Size = new System.Drawing.Size(300, 27);
            this.username_input.TabIndex = 5;
            // 
            // password_input
            // 
            this.password_input.Font = new System.Drawing.Font("Arial", 12.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.password_input.Location = new System.Drawing.Point(20, 190);
            this.password_input.Name = "password_input";
            this.password_input.PasswordChar = '*';
            this.password_input.Size = new System.Drawing.Size(300, 27);
            this.password_input.TabIndex = 6;
            this.password_input.KeyDown += new System.Windows.Forms.KeyEventHandler(this.password_input_KeyDown);
            // 
            // login_btn
            // 
            this.login_btn.Font = new System.Drawing.Font("Arial", 12.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.login_btn.Location = new System.Drawing.Point(105, 278);
            this.login_btn.Name = "login_btn";
            this.login_btn.Size = new System.Drawing.Size(117, 30);
            this.login_btn.TabIndex = 7;
            this.login_btn.Text = "Đăng nhập";
            this.login_btn.UseVisualStyleBackColor = true;
            this.login_btn.Click += new System.EventHandler(this.login_btn_Click);
            // 
            // error_message_lb
            // 
            this.error_message_lb.AutoSize = true;
            this.error_message_lb.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.error_message_lb.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(128)))), ((int)(((byte)(128)))));
            this.error_message_lb.Location = new System.Drawing.Point(20, 240);
            this.error_message_lb.Name = "error_message_lb";
            this.error_message_lb.Size = new System.Drawing.Size(0, 18);
            this.error_message_lb.TabIndex = 8;
            // 
            // LoginForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(341, 333);
            this.Controls.Add(this.error_message_lb);
            this.Controls.Add(this.login_btn);
            this.Controls.Add(this.password_input);
            this.Controls.Add(this.username_input);
            this.Controls.Add(this.password_txt);
            this.Controls.Add(this.username_txt);
            this.Controls.Add(this.code_input);
            this.Controls.Add(this.code_txt);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LoginForm";
            this.Text = "Đăng nhập";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.LoginForm_FormClosing);
            this.Load += new System.EventHandler(this.LoginForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label code_txt;
        private System.Windows.Forms.TextBox code_input;
        private System.Windows.Forms.Label username_txt;
        private System.Windows.Forms.Label password_txt;
        private System.Windows.Forms.TextBox username_input;
        private System.Windows.Forms.TextBox password_input;
        private System.Windows.Forms.Button login_btn;
        private System.Windows.Forms.Label error_message_lb;
    }
}
