namespace RenlaRel
{
	partial class StartUpForm
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose( bool disposing )
		{
			if( disposing && ( components != null ) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( StartUpForm ) );
			this.logo_img = new System.Windows.Forms.PictureBox();
			this.action_lb = new System.Windows.Forms.Label();
			( (System.ComponentModel.ISupportInitialize)( this.logo_img ) ).BeginInit();
			this.SuspendLayout();
			// 
			// logo_img
			// 
			this.logo_img.Image = global::RenlaRel.Properties.Resources.LorraTix;
			this.logo_img.InitialImage = global::RenlaRel.Properties.Resources.LorraTix;
			this.logo_img.Location = new System.Drawing.Point( 20, 20 );
			this.logo_img.Name = "logo_img";
			this.logo_img.Size = new System.Drawing.Size( 231, 46 );
			this.logo_img.TabIndex = 0;
			this.logo_img.TabStop = false;
			// 
			// action_lb
			// 
			this.action_lb.AutoSize = true;
			this.action_lb.Location = new System.Drawing.Point( 16, 88 );
			this.action_lb.Name = "action_lb";
			this.action_lb.Size = new System.Drawing.Size( 152, 19 );
			this.action_lb.TabIndex = 1;
			this.action_lb.Text = "Khởi tạo thiết lập ...";
			// 
			// StartUpForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF( 9F, 19F );
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size( 271, 116 );
			this.ControlBox = false;
			this.Controls.Add( this.action_lb );
			this.Controls.Add( this.logo_img );
			this.Font = new System.Drawing.Font( "Arial", 12.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Icon = ( (System.Drawing.Icon)( resources.GetObject( "$this.Icon" ) ) );
			this.Margin = new System.Windows.Forms.Padding( 4 );
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "StartUpForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "StartUpForm";
			this.Load += new System.EventHandler( this.StartUpForm_Load );
			( (System.ComponentModel.ISupportInitialize)( this.logo_img ) ).EndInit();
			this.ResumeLayout( false );
			this.PerformLayout();
		}

		private System.Windows.Forms.PictureBox logo_img;
		private System.Windows.Forms.Label action_lb;
	}
}
