/*
 * Login dialog that reads a customer code, username and password, checks them, then runs an async
 * sign-in through KVCli and reports the result to the main form. Submit checks the fields in order
 * and stops at the first empty one with a message. Login disables the button and awaits Login,
 * SaveSession and LoadDBConfiguration in turn, recording progress in loginState. FormClosing reads
 * that state to block closing while a login runs and to report a cancel after a failure.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaRel
{
    public partial class LoginForm : Form
    {
        const int LG_STATE_NONE = 0;
        const int LG_STATE_PROCESSING = 1;
        const int LG_STATE_COMPLETE = 2;
        const int LG_STATE_FAIL = 3;
        /// <summary>
        /// Moves from NONE to PROCESSING in Login, then to COMPLETE or FAIL; FormClosing and the
        /// Enter key both read it.
        /// </summary>
        int loginState = LG_STATE_NONE;
        private LanroTorTMWConnect MainForm;
        public LoginForm(LanroTorTMWConnect mainForm)
        {
            InitializeComponent();
            MainForm = mainForm;
        }
 
        private void code_input_TextChanged(object sender, EventArgs e)
        {
        }

        private void company_img_Click(object sender, EventArgs e)
        {
        }

        private void LoginForm_Load(object sender, EventArgs e)
        {
        }

        private void login_btn_Click(object sender, EventArgs e)
        {
            Submit();
        }

        void Submit()
        {
            string code = code_input.Text.Trim();
            if (code.Length == 0)
            {
                // Writes the trimmed text back so a field of only spaces is emptied, and puts the
                // caret at its end.
                code_input.Text = code;                
                code_input.Focus();
                code_input.SelectionStart = code.Length;
                error_message_lb.Text = "Vui lòng nhập mã khách hàng";
                return;
            }
            string username = username_input.Text.Trim();
            // Only ASCII letters and digits are kept, so " An.b 1 " becomes "Anb1"; input of only
            // punctuation ends up empty and is rejected below.
            username = Regex.Replace(username, "[^a-zA-Z0-9]", "");
            if (username.Length == 0)
            {
                username_input.Text = username;
                username_input.Focus();
                username_input.SelectionStart = username.Length;
                error_message_lb.Text = "Vui lòng nhập tên đăng nhập";
                return;
            }
            // The password is not trimmed, so leading or trailing spaces count as part of it.
            string password = password_input.Text;
            if (password.Length == 0)
            {                
                password_input.Focus();
                error_message_lb.Text = "Vui lòng nhập mật khẩu";
                return;
            }
            // Login is not awaited: Submit returns at its first await, and the rest continues
            // later on the UI thread; its own try/catch handles sign-in errors.
            Login(code, username, password);
        }
        private async Task Login(string code, string username, string password)
        {            
            error_message_lb.Text = "Đang đăng nhập ...";
            error_message_lb.ForeColor = Color.Blue;
            // The button stays disabled until the end of Login, so a click can't start a second
            // login meanwhile.
            login_btn.Enabled = false;
            loginState = LG_STATE_PROCESSING;
            // Stays false unless Login, SaveSession and LoadDBConfiguration all succeed. Every
            // other path ends in FAIL with the button enabled again.
            bool complete = false;
            try
            {                
                // Called from the UI thread, each await here resumes on that thread, so the
                // controls can be updated directly afterwards.
                object session = await KVCli.Login(code, username, password);                
                if (session != null)
                {
                    bool sessionSaved = await KVCli.SaveSession(session);
                    if (sessionSaved)
                        complete = await KVCli.LoadDBConfiguration();                    
                    if (!complete)
                    {
                        error_message_lb.ForeColor = Color.Red;
                        error_message_lb.Text = "Đăng nhập thất bại";
                    }
                } 
                else
                {                                        
                    error_message_lb.ForeColor = Color.Red;
                    login_btn.Enabled = true;
                    MessageBox.Show("Đăng nhập thất bại");
                }                
            }
            catch (Exception ex)
            {
                error_message_lb.ForeColor = Color.Red;
                // Known errors are told apart by message prefix; any other message is shown as it
                // is.
                if (ex.Message.StartsWith("username_incorrect"))
                {
                    error_message_lb.Text = "Tên đăng nhập không đúng";
                }
                else if (ex.Message.StartsWith("password_incorrect"))
                {
                    error_message_lb.Text = "Mật khẩu không đúng";
                }
                else
                    error_message_lb.Text = ex.Message;
            }
            if (complete)
            {
                // Set before Close so FormClosing neither cancels the close nor calls
                // OnLoginCancel.
                loginState = LG_STATE_COMPLETE;
                error_message_lb.Text = "Đăng nhập thành công";
                error_message_lb.ForeColor = Color.Blue;
                MainForm.OnLoginComplete();
                Close();
            }
            else
            {
                loginState = LG_STATE_FAIL;
                login_btn.Enabled = true;
            }                       
        }

        private void password_input_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter submits like the button, so not while a login is running.
            if (e.KeyCode == Keys.Enter && loginState != LG_STATE_PROCESSING)
            {
                Submit();
            }
        }

        private void password_txt_Click(object sender, EventArgs e)
        {
        }

        private void LoginForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (loginState == LG_STATE_PROCESSING)
            {
                // Closing is refused while a login is running.
                e.Cancel = true;
                return;
            }
            if (loginState == LG_STATE_FAIL)
            {
                // Only a failed attempt reports a cancel; closing before any attempt (state NONE)
                // reports nothing.
                MainForm.OnLoginCancel();
            }
        }
    }
}
