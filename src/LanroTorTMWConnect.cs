/*
 * Main window that runs the app from the tray: on load it hides itself and opens StartUpForm
 * modally, and OnLoginComplete then loads work-time machines, starts their timer, shows the tray
 * icon, applies the saved show-at-startup choice and fills in the user and company. Closing by the
 * user only hides the window, while Exit or a cancelled login quits the application. The static
 * instance lets other threads post status text.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaRel
{
    public partial class LanroTorTMWConnect : Form
    {
        /// <summary>
        /// Set by the constructor; ShowStatusAsync does nothing while it is null.
        /// </summary>
        public static LanroTorTMWConnect instance;
        private Task WebConnectorServerTask;
        private NotifyIcon trayIcon = null;
        private ContextMenuStrip trayMenu = null;
        private bool isClosing = false;
        public LanroTorTMWConnect()
        {
            InitializeComponent();
            instance = this;
            WebConnectorServer.mainForm = this;
        }

        /// <summary>
        /// Runs on the UI thread through Invoke, which waits for it to finish. The first line goes
        /// to status_0_lb and the second to status_1_lb, which is cleared when there is none;
        /// further lines are dropped, e.g. "A\nB\nC" shows A and B.
        /// </summary>
        public static void ShowStatusAsync(string statusText)
        {
            if (instance != null)
            {
                instance.Invoke(new MethodInvoker(() =>
                {
                    string[] lines = statusText.Split('\n');
                    instance.status_0_lb.Text = lines[0];
                    if (lines.Length > 1) instance.status_1_lb.Text = lines[1];
                    else instance.status_1_lb.Text = "";

                }));
            }

        }
        private void LanroTorTMWConnect_Load(object sender, EventArgs e)
        {
            this.Hide();
            StartUpForm f = new StartUpForm(this);
            f.ShowDialog();
            // Returning from Load shows the form, undoing a Hide that OnLoginComplete may already
            // have made while the dialogs ran, so the hidden state is put back once it is shown.
            if (!Visible) BeginInvoke((MethodInvoker)Hide);
        }

        private void setting_btn_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("http://localhost:8128");
        }

      
        private void LanroTorTMWConnect_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing the window by the user only hides it to the tray; Exit and login cancel set
            // isClosing so the app really quits, and a shutdown or log-off closes it as well.
            if (isClosing || e.CloseReason != CloseReason.UserClosing) return;

            e.Cancel = true;
            this.Hide();

            // The tray icon exists only after login has completed once.
            trayIcon?.ShowBalloonTip(1000, "RenlaRel", "The application is still running in the background.", ToolTipIcon.Info);
        }

        /// <summary>
        /// Restores the window only while the tray icon is visible, so requests during login, when
        /// OpenLoginForm hides the icon, are ignored.
        /// </summary>
        public void RequestShow()
        {
            if (trayIcon != null && trayIcon.Visible)
            {
                this.Show();
                this.WindowState = FormWindowState.Normal;
            }
        }

        private void OnSelectMenuOpen(object sender, EventArgs e)
        {
            this.Show();
            this.WindowState = FormWindowState.Normal;
        }


        private void OnSelectMenuSetting(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("http://localhost:8128");
        }

        /// <summary>
        /// isClosing is set first so FormClosing lets this close through; a failing device
        /// disconnect is ignored so the exit continues.
        /// </summary>
        private void OnSelectMenuExit(object sender, EventArgs e)
        {
            isClosing = true;
            try
            {
              ZKHelper.Disconnect();
              
            }catch(Exception zke)
            {
            }
            trayIcon.Visible = false;
            this.Close();
            Application.Exit();
        }

        /// <summary>
        /// Machines are loaded before the timer starts. The tray icon is created on the first login
        /// and reused afterwards. Only "1" or "true" shows the window; any other or missing value
        /// hides it.
        /// </summary>
        public async Task OnLoginComplete()
        {
            await WTMManager.LoadMachinesFromServer();
            WTMManager.InitTimer();

            if (trayIcon == null) InitializeTrayIcon();
            trayIcon.Visible = true;

            string showAfterLogin = LocalStorage.GetItem("show_startup_window");
            if (showAfterLogin == "1" || showAfterLogin == "true")
            {
                this.Show();
            }
            else
            {
                this.Hide();
            }

            ViewUserInfo();
        }

        public void OnLoginCancel()
        {
            if (trayIcon != null) trayIcon.Visible = false;

            isClosing = true;
            Close();
            Application.Exit();
        }

        void InitializeTrayIcon()
        {
            // Create a context menu for the tray icon
            trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Open", null, OnSelectMenuOpen);
            trayMenu.Items.Add("Setting", null, OnSelectMenuSetting);
            trayMenu.Items.Add("Exit", null, OnSelectMenuExit);

            // Create the tray icon
            trayIcon = new NotifyIcon();
            trayIcon.Text = "RenlaRel";
            trayIcon.Icon = RenlaRel.Properties.Resources.Icon_App_20x20_2x;
            trayIcon.ContextMenuStrip = trayMenu;
            trayIcon.Visible = true;

            trayIcon.DoubleClick += OnSelectMenuOpen;
        }

        /// <summary>
        /// Does nothing until a User is loaded; the images load in the background, and the logo's
        /// LoadCompleted handler resizes its box.
        /// </summary>
        public void ViewUserInfo()
        {
            if (KVCli.User == null) return;

            avatar_img.LoadAsync(KVCli.User.AvatarURL);
            username_lb.Text = KVCli.User.UserName;
            fullname_lb.Text = KVCli.User.FullName;

            Logger.LogInfo(KVCli.Company.Logo);
            company_img.LoadAsync(KVCli.Company.Logo);

        }

        /// <summary>
        /// Hides the window and the tray icon while the modal login dialog runs.
        /// </summary>
        public void OpenLoginForm()
        {
            this.Hide();

            if (trayIcon != null)
            {
                trayIcon.Visible = false;
            }

            LoginForm f = new LoginForm(this);
            f.ShowDialog();
        }

        private void logout_btn_Click(object sender, EventArgs e)
        {
           KVCli.Logout();
            OpenLoginForm();
        }

        /// <summary>
        /// Keeps the box height and scales the width to the image's aspect ratio, e.g. height 40
        /// with a 300x100 image gives width 120; nothing changes when Image is null.
        /// </summary>
        private void company_img_LoadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (company_img.Image == null) return;

            int h = company_img.Size.Height;
            int w = h * company_img.Image.Size.Width / company_img.Image.Size.Height;

            company_img.Size = new Size(w, h);
        }
    }
}
