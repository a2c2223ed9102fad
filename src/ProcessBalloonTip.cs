/*
 * Shows a single progress popup, held in a static field, that any thread can update or close. The
 * first ShowTip creates the form on the main form's UI thread through Invoke, and later calls
 * marshal to that form; ShowTipInternal shows it and applies only the arguments given. CloseTip
 * clears the static field first, so the next ShowTip makes a new form, and then closes the old one
 * at once or after delaySC seconds.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaRel
{
    public partial class ProcessBalloonTip : Form
    {
        private static ProcessBalloonTip instance = null;
        public static void ShowTip(string title = null, string text = null, int value = -1)
        {
            if (instance == null)
            {
                // Without the main form the call does nothing, and instance stays null.
                if (LanroTorTMWConnect.instance != null)
                    LanroTorTMWConnect.instance.Invoke(new MethodInvoker(delegate
                    {
                        instance = new ProcessBalloonTip ();
                        if (instance.InvokeRequired)
                        {
                            instance.Invoke(new MethodInvoker(() =>
                            {
                                ShowTipInternal(title, text, value);
                            }));
                        }
                        else
                        {
                            ShowTipInternal(title, text, value);
                        }
                    }));
            }
            else
            {
                instance.Invoke(new MethodInvoker(() =>
                {
                    ShowTipInternal(title, text, value);
                }));
                
            }
        }
        public static void CloseTip(int delaySC = 0)
        {
            ProcessBalloonTip curInstance = instance;
            if (curInstance == null) return;
            // Cleared before closing, so a second CloseTip finds null and returns, and the form is
            // closed only once.
            instance = null;
            if (delaySC > 0)
            {
                // delaySC is in seconds, so 3 waits 3000 ms; the continuation runs off the UI
                // thread, hence the Invoke before Close.
                Task.Delay(delaySC * 1000 ).ContinueWith(t => {
                    curInstance.Invoke(new MethodInvoker(() => {
                        curInstance.Close();
                    }));
                });                
            }
            else
            {
                curInstance.Invoke(new MethodInvoker(() => {
                    curInstance.Close();
                }));
            }
        }

        private static void ShowTipInternal(string title = null, string text = null, int value = -1)
        {
            instance.Show();
            instance.Invoke(new MethodInvoker(() =>
            {
                if (title != null) instance.title_lb.Text = title;
                if (text != null) instance.message_lb.Text = text;
                // -1 leaves the bar unchanged; any other value must lie in the bar's range (0 to
                // 100 unless changed) or the setter throws.
                if (value != -1) instance.progress_bar.Value = value;
            }));
        }

        public ProcessBalloonTip()
        {
            InitializeComponent();
        }

        private void ProcessBalloonTip_Load(object sender, EventArgs e)
        {
            StartPosition = FormStartPosition.Manual;
            // Places the popup 10 pixels in from the bottom-right corner of the primary screen's
            // working area, which excludes the taskbar.
            Location = new Point(Screen.PrimaryScreen.WorkingArea.Right - Width - 10, Screen.PrimaryScreen.WorkingArea.Bottom - Height - 10);            
        }

        private void close_btn_Click(object sender, EventArgs e)
        {
            // Goes through CloseTip so the static instance is cleared along with the form.
            CloseTip(0);
        }

        private void title_lb_Click(object sender, EventArgs e)
        {
        }
    }
}
